using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic.Scan;

// Offers a non-elevated user the MFT fast scan by restarting elevated (UAC consent by the
// user). The restart passes the scan target as /RESUME:, so the scan continues elevated
// right after start.
public static class ElevationOffer
{
    /// <summary>
    /// Static, so a dismissal lasts until the process exits.
    /// </summary>
    private static bool _hintDismissedThisSession;

    public static bool RestartAsAdministrator()
    {
        return TryRestartElevated(null);
    }

    public static bool RestartAsAdministrator(FileObject resumeAt, string searchQuery = null)
    {
        return TryRestartElevated(resumeAt, searchQuery);
    }

    // Home screen hint: offered while elevation could enable the fast scan and the user has
    // not dismissed it in this session.
    public static bool ShouldShowHomeHint =>
        CanElevate && SharedConfig.UserSettings.OfferFastScanOnScan && !_hintDismissedThisSession;

    // Scan results screen: the hint is about the scan just performed, so it depends on its target.
    public static bool ShouldShowScanHint(FileObject scanTarget)
    {
        try
        {
            // Any failure to decide hides the hint rather than breaking the results screen.
            return !MftScanIntegration.IsElevated
                && SharedConfig.UserSettings.OfferFastScanOnScan
                && !_hintDismissedThisSession
                && WouldBenefitFromElevation(scanTarget);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("ElevationOffer.ShouldShowScanHint", ex);
            return false;
        }
    }

    public static void DismissScanHint()
    {
        _hintDismissedThisSession = true;
    }

    // An elevated restart only makes sense when not elevated yet and a fixed NTFS drive exists.
    public static bool CanElevate =>
        !MftScanIntegration.IsElevated && HasFixedNtfsDrive;

    private static bool HasFixedNtfsDrive
    {
        get
        {
            try
            {
                // Drives that are not ready or whose format cannot be read are skipped; any
                // failure reports no NTFS drive.
                return DriveInfo.GetDrives().Any(drive =>
                    drive.DriveType == DriveType.Fixed
                    && drive.IsReady
                    && string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
    }

    // Whether scanning scanTarget would profit from the MFT fast scan: a local NTFS drive, or
    // the computer / a sub-root when any fixed NTFS drive exists.
    private static bool WouldBenefitFromElevation(FileObject scanTarget)
    {
        if (scanTarget == null)
        {
            return false;
        }

        // A target on a volume is judged by that volume alone: a local, non-network NTFS drive.
        MelsaRa.Shared.FileSystem.AbstractVolume rootVolume = scanTarget.AbstractRootVolume;
        if (rootVolume != null)
        {
            return rootVolume.AbstractType == MelsaRa.Shared.FileSystem.AbstractType.Native
                   && !rootVolume.IsNetwork
                   && IsNtfs(rootVolume.Name);
        }

        // The computer or a sub-root spans drives, so any fixed NTFS drive is enough.
        if (scanTarget.IsComputer || scanTarget.IsSubRoot)
        {
            try
            {
                return DriveInfo.GetDrives().Any(d =>
                    d.DriveType == DriveType.Fixed && d.IsReady
                    && string.Equals(d.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private static bool IsNtfs(string driveName)
    {
        try
        {
            // An unreadable or invalid drive counts as not NTFS.
            return string.Equals(new DriveInfo(driveName).DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // Launches a new instance of this executable as administrator (UAC prompt) with the
    // current scan target and shuts this instance down. False: the user declined the
    // UAC prompt (the caller offers alternatives) or the process could not be started.
    private static bool TryRestartElevated(FileObject scanTarget, string searchQuery = null)
    {
        // Without the executable path nothing can be relaunched, so the current instance stays
        // open.
        string processPath = Environment.ProcessPath;
        if (processPath == null)
        {
            Logging.Internals.Log?.Error("TryRestartElevated: process path unavailable");
            return false;
        }

        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = processPath,
                Arguments = BuildRestartArguments(scanTarget, searchQuery),
                UseShellExecute = true,
                Verb = "runas",
            };
            Process.Start(startInfo);
        }
        catch (Win32Exception)
        {
            Logging.Internals.Log?.Info("Elevated restart declined by user (UAC)");
            return false;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("ElevationOffer.TryRestartElevated", ex);
            return false;
        }

        Logging.Internals.Log?.Info("Restarting with administrator privileges for the MFT fast scan");
        // This instance shuts down only after the elevated one was started.
        if (Application.Current is App app)
        {
            app.ShutdownApp();
        }
        else
        {
            Application.Current?.Shutdown();
        }

        return true;
    }

    // The elevated instance takes over the scan target, the selected page and a pending
    // search input; the other arguments are passed on.
    private static string BuildRestartArguments(FileObject scanTarget, string searchQuery)
    {
        // Arguments this restart sets are dropped first, so they are never passed twice with stale
        // values.
        List<string> kept = Environment.GetCommandLineArgs().Skip(1)
            .Where(argument =>
                !argument.StartsWith("/SCAN:", StringComparison.OrdinalIgnoreCase)
                && !argument.StartsWith("/RESUME:", StringComparison.OrdinalIgnoreCase)
                && !argument.StartsWith("/RESUMETAB:", StringComparison.OrdinalIgnoreCase)
                && !argument.StartsWith("/SEARCH:", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            kept.Add("/SEARCH:" + searchQuery);
        }

        string resume = ScanResumeTarget.Encode(scanTarget);
        if (resume != null)
        {
            kept.Add("/RESUME:" + resume);
        }

        string page = ScanResumeTarget.EncodePage(MainWindow.Instance?.DiskCommanderContent?.CurrentDestination);
        if (page != null)
        {
            kept.Add("/RESUMETAB:" + page);
        }

        // Every argument is quoted, so paths and queries with spaces arrive intact.
        return string.Join(" ", kept.Select(Quote));
    }

    // CommandLineToArgvW quoting: backslashes before a quote (or the closing quote) are doubled.
    internal static string Quote(string argument)
    {
        StringBuilder builder = new(argument.Length + 2);
        builder.Append('"');
        int backslashes = 0;
        foreach (char character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
                // Backslashes are held back until it is known whether a quote follows them.
                continue;
            }

            if (character == '"')
            {
                // Before a quote: for example, 2 backslashes become 5, so the quote stays literal.
                builder.Append('\\', backslashes * 2 + 1);
            }
            else
            {
                builder.Append('\\', backslashes);
            }

            backslashes = 0;
            builder.Append(character);
        }

        // Trailing backslashes are doubled so they do not escape the closing quote; "C:\" becomes
        // "\"C:\\\\\"".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}
