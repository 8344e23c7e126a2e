using System.Windows;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.Base.Help;

/// <summary>A window with a help page: F1 opens it (see <see cref="BaseHelp"/>).</summary>
public class BaseHelpWindow : Window
{
    /// <summary>The help page of the window; 0 lets the application choose.</summary>
    public int HelpID { get; set; }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F1 && !e.Handled)
        {
            e.Handled = true;
            BaseHelp.ShowOnlineHelp(HelpID);
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
