using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace MelsaRa.Shared.CheckAndRepair.Library;

// The recovery environment (WinRE) of the running Windows: checked with reagentc /info, repaired by
// enabling it, on the Windows partition when the recovery partition is too small, and, when its
// image (Winre.wim) is gone, with the image taken from a Windows ISO file of the same version.
public sealed partial class CheckAndRepairEngine
{
    private const long MB = 1024 * 1024;

    /// <summary>A recovery partition: GPT type, or MBR type 0x27.</summary>
    private const string RecoveryPartitionQuery =
        "$d = (Get-Partition -DriveLetter $env:SystemDrive[0]).DiskNumber; " +
        "$p = Get-Partition -DiskNumber $d | Where-Object { $_.GptType -eq '{de94bba4-06d1-4d40-a16a-bfd50179d6ac}' -or $_.MbrType -eq 39 } | Select-Object -Last 1; " +
        "if ($p) { $v = $p | Get-Volume; '{0} {1}' -f $p.Size, $v.SizeRemaining }";

    private string Title => Parameters.ProductName;

    /// <summary>The place of the image while the recovery environment is disabled.</summary>
    private static string DisabledImage => Path.Combine(Environment.SystemDirectory, "Recovery", "Winre.wim");

    public CheckResult CheckAndRepairWinRE(bool repair)
    {
        var watch = Stopwatch.StartNew();
        if (AbortRequested)
        {
            return Cancelled(watch);
        }
        // reagentc reports on the running Windows only, so an offline installation is refused.
        if (Parameters.OfflineWindowsRoot is not null)
        {
            return CheckResult.Failed(watch.Elapsed, Text("OfflineNotSupported", "The recovery environment can only be checked for the running Windows."), null);
        }

        var (exitCode, output) = Run("reagentc.exe", "/info");
        if (exitCode != 0)
        {
            // The tool's last message is preferred; the exit code is used only when there is none.
            return CheckResult.Failed(watch.Elapsed, ToolOutput.LastMessage(output) ?? $"reagentc ended with exit code {exitCode}.", null);
        }
        if (ToolOutput.ReadReAgentInfo(output).Enabled)
        {
            return new CheckResult { Success = true, Duration = watch.Elapsed };
        }
        if (!repair)
        {
            return new CheckResult { HasInconsistencies = true, Duration = watch.Elapsed, ErrorMessage = "The Windows recovery environment is disabled." };
        }

        // A disabled recovery environment keeps its image here; without it, enabling cannot work,
        // so the image is taken from an ISO first.
        if (!File.Exists(DisabledImage))
        {
            _callbacks.OnStatusTextChanged(Text("RecoveryNotFound", "The image of the recovery environment (Winre.wim) was not found on this computer."));
            if (InstallImageFromIso() is { } failure)
            {
                return CheckResult.Failed(watch.Elapsed, failure, null);
            }
        }
        return EnableWinRE(watch);
    }

    private bool WinREEnabled()
    {
        return ToolOutput.ReadReAgentInfo(Run("reagentc.exe", "/info").Output).Enabled;
    }

    /// <summary>Enables the recovery environment; where its partition is too small, on the Windows partition if the user agrees.</summary>
    private CheckResult EnableWinRE(Stopwatch watch)
    {
        if (AbortRequested)
        {
            return Cancelled(watch);
        }

        // The size is read before /enable, because enabling moves the image off this path.
        long needed = new FileInfo(DisabledImage).Length;
        var (exitCode, output) = Run("reagentc.exe", "/enable");
        // The exit code of /enable is not relied on; a fresh /info decides. The exit code and
        // output are kept for the failure message.
        if (WinREEnabled())
        {
            return new CheckResult { Success = true, Duration = watch.Elapsed };
        }

        // The Windows partition is offered only when a recovery partition exists and is too small.
        // Without one, or with enough space, this goes straight to the failure message.
        if (RecoveryPartitionSpace() is { } space && space.Free < needed)
        {
            if (!_callbacks.OnConfirmation(Text("RecoveryPartitionTooSmallPrompt",
                    "The recovery partition is too small for the recovery environment ({0} MB free, {1} MB needed).\n\nDo you want to set up the recovery environment on the Windows partition instead?",
                    space.Free / MB, (needed + MB - 1) / MB), Title))
            {
                return Cancelled(watch);
            }

            // The root of the Windows drive, for example C:\Recovery\WindowsRE.
            string folder = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Recovery", "WindowsRE");
            try
            {
                Directory.CreateDirectory(folder);
                File.Copy(DisabledImage, Path.Combine(folder, "Winre.wim"), true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return CheckResult.Failed(watch.Elapsed, SetupFailed(ex.Message), ex);
            }
            // The result of /setreimage is not checked; the /info after the second /enable
            // decides.
            Run("reagentc.exe", $"/setreimage /path {Quote(folder)}");
            (exitCode, output) = Run("reagentc.exe", "/enable");
            if (WinREEnabled())
            {
                return new CheckResult { Success = true, Duration = watch.Elapsed };
            }
        }

        string message = Text("RecoveryEnableFailed", "The recovery environment could not be enabled: {0}",
            ToolOutput.LastMessage(output) ?? $"reagentc ended with exit code {exitCode}.");
        _callbacks.OnError(message, Title);
        return CheckResult.Failed(watch.Elapsed, message, null);
    }

    /// <summary>
    /// Puts the recovery image of a Windows ISO file the user chooses in place of the missing one.
    /// Returns null when it is in place, otherwise why not.
    /// </summary>
    private string? InstallImageFromIso()
    {
        // Only major, minor and build go into the version the ISO must match.
        Version running = new(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build);
        if (!_callbacks.OnConfirmation(Text("RecoveryIsoPrompt",
                "The image of the recovery environment is missing. It can be taken from a Windows installation ISO file of the same version as this Windows ({0}).\n\nDo you want to select an ISO file now?",
                running), Title))
        {
            // Declining still offers the download page, and the result is a failure either way.
            OfferDownload();
            return "No Windows ISO file was chosen.";
        }
        string? iso = _callbacks.OnBrowseForFile(Text("WindowsIsoFilter", "Windows ISO files (*.iso)|*.iso|All files (*.*)|*.*"),
            Text("WindowsIsoTitle", "Select a Windows installation ISO file"));
        if (iso is null)
        {
            return "No Windows ISO file was chosen.";
        }

        // The folder name holds the process id, so two running processes do not share a work
        // folder. It is deleted in the finally.
        string work = Path.Combine(Path.GetTempPath(), "MelsaRa.CheckAndRepair", "WinRE-" + Environment.ProcessId);
        // Single quotes are doubled inside the PowerShell string. The output must be exactly one
        // drive letter.
        string? drive = PowerShell($"(Mount-DiskImage -ImagePath '{iso.Replace("'", "''")}' -PassThru | Get-Volume).DriveLetter")?.Trim();
        if (string.IsNullOrEmpty(drive) || drive.Length != 1)
        {
            return SetupFailed("The ISO file could not be mounted.");
        }

        try
        {
            Directory.CreateDirectory(work);
            string wim = Path.Combine(drive + @":\", "sources", "install.wim");
            string esd = Path.ChangeExtension(wim, ".esd");
            // The ESD is used only when the ISO has no install.wim.
            if (!File.Exists(wim) && File.Exists(esd))
            {
                // An ESD cannot be mounted: its first image is exported into a WIM first.
                wim = Path.Combine(work, "install.wim");
                // The export's exit code is not checked; the File.Exists check below catches an
                // export that produced nothing.
                Run("dism.exe", $"/English /Export-Image /SourceImageFile:{Quote(esd)} /SourceIndex:1 /DestinationImageFile:{Quote(wim)} /Compress:max");
            }
            if (!File.Exists(wim))
            {
                return SetupFailed("The ISO file holds no Windows image (sources\\install.wim or install.esd).");
            }

            // Only the version of image index 1 is read. A version that cannot be read (null) also
            // counts as a mismatch.
            Version? version = ToolOutput.ReadWimVersion(Run("dism.exe", $"/English /Get-WimInfo /WimFile:{Quote(wim)} /Index:1").Output);
            if (version != running)
            {
                string mismatch = Text("RecoveryVersionMismatch",
                    "The ISO file holds Windows {0}, but this computer runs Windows {1}. Please select an ISO file of the same Windows version.",
                    version?.ToString() ?? "?", running);
                _callbacks.OnError(mismatch, Title);
                return mismatch;
            }

            // The image goes where a disabled recovery environment keeps it; enabling it moves it
            // onto the recovery partition, in place of what is there.
            bool partition = RecoveryPartitionSpace() is not null;
            // The abort flag is read only after the user agrees, so an abort requested during the
            // question stops here.
            if (!_callbacks.OnConfirmation(partition
                    ? Text("RecoveryPartitionReplacePrompt", "The recovery environment on the recovery partition will be replaced by the one from the ISO file.\n\nDo you want to continue?")
                    : Text("RecoverySetupPrompt", "The recovery environment will be set up from the ISO file.\n\nDo you want to continue?"), Title)
                || AbortRequested)
            {
                return "Cancelled by the user.";
            }

            string mount = Path.Combine(work, "mount");
            Directory.CreateDirectory(mount);
            // The image is mounted read-only and unmounted with /Discard, so the WIM is never
            // changed. The unmount runs even when the mount failed.
            var (exitCode, output) = Run("dism.exe", $"/English /Mount-Image /ImageFile:{Quote(wim)} /Index:1 /MountDir:{Quote(mount)} /ReadOnly");
            try
            {
                if (exitCode != 0)
                {
                    return SetupFailed(ToolOutput.LastMessage(output) ?? $"DISM ended with exit code 0x{exitCode:X8}.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(DisabledImage)!);
                File.Copy(Path.Combine(mount, "Windows", "System32", "Recovery", "Winre.wim"), DisabledImage, true);
                return null;
            }
            finally
            {
                // This runs before the outer finally, because the mount folder lies inside the
                // work folder that is deleted there.
                Run("dism.exe", $"/English /Unmount-Image /MountDir:{Quote(mount)} /Discard");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SetupFailed(ex.Message);
        }
        finally
        {
            PowerShell($"Dismount-DiskImage -ImagePath '{iso.Replace("'", "''")}' | Out-Null");
            try
            {
                // A folder that cannot be deleted is left in the temp folder without an error.
                Directory.Delete(work, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Without an ISO file: offers Microsoft's download page for this Windows.</summary>
    private void OfferDownload()
    {
        if (!_callbacks.OnConfirmation(Text("RecoveryDownloadPrompt",
                "Without a Windows ISO file the recovery environment cannot be repaired.\n\nDo you want to open Microsoft's download page for Windows installation media?"), Title))
        {
            return;
        }

        int build = Environment.OSVersion.Version.Build;
        // Builds from 22000 get the Windows 11 page, builds from 10240 the Windows 10 page, and
        // older builds no page.
        string? page = build >= 22000 ? "https://www.microsoft.com/software-download/windows11"
            : build >= 10240 ? "https://www.microsoft.com/software-download/windows10"
            : null;
        try
        {
            if (page is not null)
            {
                // UseShellExecute is needed to open a URL. A Win32Exception, when nothing handles
                // it, falls through to the error below.
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
                return;
            }
        }
        catch (Win32Exception)
        {
        }
        _callbacks.OnError(Text("RecoveryDownloadUnavailable",
            "The download of Windows installation media is not available here. Please get a Windows ISO file of the same version on another computer and repair again."), Title);
    }

    private string SetupFailed(string detail)
    {
        string message = Text("RecoverySetupFailed", "The recovery environment could not be set up: {0}", detail);
        _callbacks.OnError(message, Title);
        return message;
    }

    /// <summary>Size and free space of the recovery partition on the Windows disk; null when it has none.</summary>
    private (long Size, long Free)? RecoveryPartitionSpace()
    {
        // The query prints "size free" in bytes, for example "524288000 104857600", using the last
        // recovery partition of the Windows disk. It prints nothing when there is none.
        return PowerShell(RecoveryPartitionQuery) is { } output ? ToolOutput.ReadPartitionSpace(output) : null;
    }

    /// <summary>Runs a PowerShell command and returns what it printed; null when it failed.</summary>
    private string? PowerShell(string command)
    {
        // -EncodedCommand takes Base64 of UTF-16LE, so quotes in the command need no escaping on
        // the command line.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        // Resolved below the system folder: System32\WindowsPowerShell\v1.0\powershell.exe.
        var (exitCode, output) = Run(Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded);
        return exitCode == 0 ? output : null;
    }
}
