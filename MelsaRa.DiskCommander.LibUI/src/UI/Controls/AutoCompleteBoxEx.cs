using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.LibUI.UI.Controls;

/// <summary>
/// AutoCompleteBox that can put the keyboard focus into its text, caret at the end.
/// </summary>
public class AutoCompleteBoxEx : AutoCompleteBox
{
    public void SetFocus()
    {
        TextBox.Focus();
        Keyboard.Focus(TextBox);
        TextBox.CaretIndex = TextBox.Text.Length;
    }
}
