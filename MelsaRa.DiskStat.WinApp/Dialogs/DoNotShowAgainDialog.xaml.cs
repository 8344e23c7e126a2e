using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.Dialogs;

public partial class DoNotShowAgainDialog : Window
{
    public DoNotShowAgainDialog()
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);
    }

    /// <summary>
    /// This button always gives a true result. The checkbox state is read afterwards through
    /// IsDoNotShowAgainChecked.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }

    /// <summary>
    /// The message to display
    /// </summary>
    public string Message
    {
        get => this.MessageText.Text;
        set => this.MessageText.Text = value;
    }

    /// <summary>
    /// Whether the "Do not show again" checkbox is checked
    /// </summary>
    public bool IsDoNotShowAgainChecked => this.DoNotShowAgain.IsChecked.GetValueOrDefault();
}
