using System.Globalization;
using System.Windows;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.MVVM;
using R = MelsaRa.Shared.Lib.Products.Properties.Resources;

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

/// <summary>
/// The program's update state for the status bar: a sentence, whether a staged version can be
/// installed, and the install itself, which asks the program to end (<see cref="ExitRequested"/>).
/// </summary>
public sealed class AppUpdateViewModel : ObservableObject
{
    private readonly Func<string> _productName;
    private readonly Func<bool> _canInstallNow;

    public AppUpdateViewModel(AppUpdater updater, Func<string>? productName, Func<bool>? canInstallNow)
    {
        Updater = updater ?? throw new ArgumentNullException(nameof(updater));
        _productName = productName ?? (() => string.Empty);
        _canInstallNow = canInstallNow ?? (() => true);
        Updater.StatusChanged += (_, _) => Refresh();
    }

    public AppUpdater Updater { get; }

    /// <summary>Raised when the staged version was started: the program must now end.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>The update state as a sentence; empty before the first check.</summary>
    public string StatusText => Describe() ?? string.Empty;

    /// <summary>Whether a staged version waits to be installed.</summary>
    public bool CanInstall => Updater.LastOutcome == AppUpdateOutcome.ReadyToInstall && Updater.State == AppUpdateState.Staged;

    /// <summary>Checks now and shows the result.</summary>
    public Task CheckNowAsync() => Updater.CheckNowAsync();

    /// <summary>The update state for the settings page; <paramref name="lastCheck"/> when no check ran in this session.</summary>
    public string? DescribeStatus(Func<string> lastCheck) => Describe() ?? lastCheck?.Invoke();

    /// <summary>Tells the bindings that the state may have changed.</summary>
    public void Refresh()
    {
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(CanInstall));
    }

    /// <summary>
    /// Installs the staged version: refused while the program is busy, asked for, then the staged
    /// version is started and the program asked to end.
    /// </summary>
    public void Install()
    {
        string name = _productName();
        if (!_canInstallNow())
        {
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, R.AppUpdate_Busy, name), name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, R.AppUpdate_ConfirmInstall, name, Updater.AvailableVersion), name,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        if (Updater.StartInstall())
        {
            ExitRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Refresh();
        }
    }

    private string? Describe()
    {
        string version = Updater.AvailableVersion?.ToString() ?? "-";
        string Format(string text, string value) => string.Format(CultureInfo.CurrentCulture, text, value);

        return Updater.State switch
        {
            AppUpdateState.Checking => R.AppUpdate_Checking,
            AppUpdateState.Downloading => Format(R.AppUpdate_Downloading, version),
            _ => Updater.LastOutcome switch
            {
                AppUpdateOutcome.AlreadyCurrent => R.AppUpdate_Current,
                AppUpdateOutcome.AvailableNotReady => Format(R.AppUpdate_AvailableNotReady, version),
                AppUpdateOutcome.ReadyToInstall => Format(R.AppUpdate_ReadyToInstall, version),
                AppUpdateOutcome.ManualUpdateRequired => Format(R.AppUpdate_ManualUpdateRequired, version),
                AppUpdateOutcome.CheckFailed => R.AppUpdate_CheckFailed,
                AppUpdateOutcome.FeedInvalid => R.AppUpdate_FeedInvalid,
                AppUpdateOutcome.UpdateFailed => R.AppUpdate_UpdateFailed,
                AppUpdateOutcome.Superseded => Format(R.AppUpdate_Superseded, Updater.SupersededBy ?? "-"),
                _ => null
            }
        };
    }
}
