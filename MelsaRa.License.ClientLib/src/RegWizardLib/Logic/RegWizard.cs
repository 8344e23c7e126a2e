using MelsaRa.License.RegWizardLib.UIElements;

namespace MelsaRa.License.RegWizardLib.Logic;

/// <summary>
/// The registration wizard: shows the licence state and lets the user activate a licence key (or
/// start a trial, or go to the shop). After a licence was stored the program's main window is
/// refreshed through the callback.
/// </summary>
public class RegWizard
{
    private readonly RegWizardInfo _info;
    private readonly Action? _refreshMainWindow;

    public RegWizard(RegWizardInfo info, Action? refreshMainWindow)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _refreshMainWindow = refreshMainWindow;
    }

    /// <summary>
    /// Shows the wizard modally and returns once it is closed; true when a valid licence is
    /// stored then.
    /// </summary>
    /// <param name="topmost">Keep the wizard above other windows (when it is shown before the main window).</param>
    public bool ShowDialog(bool topmost)
    {
        var window = new RegWizardWindow(_info, _refreshMainWindow) { Topmost = topmost };
        window.ShowDialog();
        return _info.License.IsLicenseValid;
    }
}
