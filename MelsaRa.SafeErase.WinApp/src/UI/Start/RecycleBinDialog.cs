using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using UiStrings = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>Asks before the recycle bin is erased, with its content and the method.</summary>
public class RecycleBinDialog : Window
{
    public RecycleBinDialog((long Items, long Bytes)? info, EraseMethod method)
    {
        DialogLayout.Setup(this, Strings.Tools_RecycleBin_MenuText);
        var body = new StackPanel { Margin = new Thickness(20), MinWidth = 340, MaxWidth = 480 };
        body.Children.Add(DialogLayout.Text(Strings.Status_Row_RecycleBin, true));
        // When the query gave no result, the content line is left out and the dialog still asks.
        if (info is { } content)
        {
            body.Children.Add(DialogLayout.Text(string.Format(Strings.Quick_RecycleBin_Content,
                content.Items.ToString("#,##0"), EraseJobInfo.FormatSize(content.Bytes))));
        }

        body.Children.Add(DialogLayout.Text("Method: " + new Constants.TMethod(method).Name));
        // Setting DialogResult closes the window and ends ShowDialog with that value.
        var erase = DialogLayout.Button(Strings.Tools_RecycleBin_MenuText, (_, _) => DialogResult = true, true);
        var cancel = DialogLayout.Button(UiStrings.Button_Cancel, (_, _) => DialogResult = false, false, true);
        Content = DialogLayout.Frame(body, erase, cancel);
    }
}
