namespace MelsaRa.UpdateManager.WinApp.UI.Dialogs;

using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>
/// Dialog listing the licenses of the components shipped with the application.
/// </summary>
public partial class LicenseDialog
{
    /// <summary>
    /// Creates the dialog showing the given license entries. Internal because only the
    /// host application instantiates it.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="entries"/> is
    /// <see langword="null"/>.</exception>
    internal LicenseDialog(IReadOnlyList<LicenseEntry> entries)
    {
        // Checked before InitializeComponent so a null list fails fast, before any window state is
        // built or bound.
        ArgumentNullException.ThrowIfNull(entries);

        // Must run before LicenseList is touched; the named controls from the XAML are only
        // assigned here.
        InitializeComponent();

        // Center on the screen first, then on the owner once the window is loaded.
        this.CenterWindow();

        // The owner's position is only reliable once the window is loaded, so the owner-centred
        // placement is deferred to this event.
        Loaded += (_, _) => this.CenterOnOwner(false);

        LicenseList.ItemsSource = entries;
    }

    /// <summary>
    /// Closes the dialog when the Close button is activated.
    /// </summary>
    /// <param name="sender">The button that raised the event.</param>
    /// <param name="e">Unused event data.</param>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
