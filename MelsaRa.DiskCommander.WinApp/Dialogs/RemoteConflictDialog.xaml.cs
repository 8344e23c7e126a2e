using System.Globalization;
using System.Windows;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskCommander.WinApp.Dialogs;

/// <summary>
/// Asks what to do about a remote object that changed since it was last opened.
/// </summary>
public partial class RemoteConflictDialog : Window
{
  /// <summary>
  /// The decision the user made, or <c>null</c> if the dialog was dismissed.
  /// </summary>
  internal RemoteConflictChoice? Choice { get; private set; }

  internal RemoteConflictDialog(string name, string address)
  {
    InitializeComponent();
    WindowEx.CenterWindow(this);

    MessageText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteConflict_Message, name);
    AddressText.Text = address;
  }

  private void SaveAsCopy_Click(object sender, RoutedEventArgs e)
  {
    Decide(RemoteConflictChoice.SaveAsCopy);
  }

  private void Overwrite_Click(object sender, RoutedEventArgs e)
  {
    Decide(RemoteConflictChoice.Overwrite);
  }

  private void Discard_Click(object sender, RoutedEventArgs e)
  {
    Decide(RemoteConflictChoice.Discard);
  }

  private void Decide(RemoteConflictChoice choice)
  {
    // Choice is set before DialogResult, because setting DialogResult closes a modal dialog.
    Choice = choice;
    // Dismissing the window leaves Choice null and DialogResult not true.
    DialogResult = true;
    Close();
  }
}
