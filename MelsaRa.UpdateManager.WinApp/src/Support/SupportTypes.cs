/*
 * Holds the support types for the update manager window: records for preview entries and busy
 * state, an in-memory session log, shell helpers and a registry watcher. The session log can be
 * written to a UTF-8 file that lists log file locations and then opened. SessionDiagnostics.Show
 * calls Write and then ShellLaunch.OpenTextFile, and shows an error box if either one fails.
 * TargetRootWatcher reads the value in its constructor. A background thread then re-arms a
 * registry change notification, compares the value, and calls the callback when it changes. This
 * goes on until Dispose sets the stop event or the key cannot be opened or watched.
 */
namespace MelsaRa.UpdateManager.WinApp.UI.Support;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.Configuration;

/// <summary>
/// One entry of a package preview.
/// </summary>
internal sealed record PreviewQueueFile(string Path, long SizeBytes, PackageFileInfo Check);

/// <summary>
/// What the main window shows while an engine call is running.
/// </summary> 
internal sealed record PreviewBusy(BusyKind Kind, string Status)
{
    /// <summary>Item currently being processed.</summary>
    public string? RunningItem { get; init; }
    /// <summary>Already processed items.</summary>
    public int CurrentStep { get; init; }
    /// <summary>Item count.</summary>
    public int TotalSteps { get; init; }
    /// <summary>What happens in the current step.</summary>
    public string? StepDescription { get; init; }
    /// <summary>Progress in percent.</summary>
    public int? Percent { get; init; }
}

/// <summary>
/// Log lines of the current session - they can be written to a file.
/// </summary>
internal sealed class SessionDiagnostics
{
    /// <summary>
    /// Once the cap is reached, the oldest tenth is removed and a marker is inserted. For example,
    /// 20000 lines become 18000, then 18001 with the marker, then 18002 after the new line is
    /// added.
    /// </summary>
    private const int MaxLines = 20000;

    /// <summary>
    /// Record and Write may run on different threads, so every access locks on this list.
    /// </summary>
    private readonly List<string> _lines = new();

    /// <summary>Adds a line - with the time of day.</summary>
    public void Record(string? text)
    {
        // Null or empty text is ignored, so no line ever holds only a timestamp.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The timestamp is built outside the lock, in local time and invariant culture, for
        // example "14:03:07.512  text" with two spaces.
        var line = $"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}  {text}";
        lock (_lines)
        {
            if (_lines.Count >= MaxLines)
            {
                _lines.RemoveRange(0, MaxLines / 10);
                _lines.Insert(0, "(earlier entries dropped)");
            }
            _lines.Add(line);
        }
    }

    /// <summary>Marks the start of a new operation.</summary>
    public void BeginRun(string operation, string? target)
    {
        // The separator gets its own timestamp like any other line.
        Record(new string('-', 40));
        // For example, operation "Install" with target "D:\" gives "Install - target D:\", and an
        // empty target records the operation alone.
        Record(string.IsNullOrEmpty(target) ? operation : $"{operation} - target {target}");
    }

    /// <summary>
    /// Writes the diagnostic file and opens it.
    /// </summary>
    public bool Show(string engineDismLog, string? cbsLog)
    {
        // An exception from Write or OpenTextFile lands in the catch. A false return from
        // OpenTextFile also falls through to the message box.
        try
        {
            if (ShellLaunch.OpenTextFile(Write(engineDismLog, cbsLog)))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Writing the session diagnostics failed");
        }

        // This is reached only when writing threw or opening failed. It returns false so the
        // caller knows nothing was shown.
        _ = MessageBoxEx.Show(Properties.Resources.LogFileUnavailable, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
    }

    /// <summary>
    /// Writes the diagnostic file, returns its path.
    /// </summary>
    public string Write(string engineDismLog, string? cbsLog)
    {
        var path = AppGlobals.GetSessionDiagnosticsFilename();
        var dir = System.IO.Path.GetDirectoryName(path);
        // The directory comes from the configured filename. CreateDirectory does nothing if the
        // directory already exists.
        if (!string.IsNullOrEmpty(dir))
        {
            _ = Directory.CreateDirectory(dir);
        }

        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var sb = new StringBuilder();
        _ = sb.AppendLine($"ALRITRA UpdateManager {MelsaRa.Shared.Lib.Base.Config.Product.VersionString} - session diagnostics");
        _ = sb.AppendLine($"Written: {DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)}");
        _ = sb.AppendLine($"Process: {Environment.ProcessId.ToString(CultureInfo.InvariantCulture)}, OS {Environment.OSVersion.VersionString}");
        // An empty engine log path prints a placeholder. A missing CBS path falls back to
        // Windows\Logs\CBS\CBS.log.
        _ = sb.AppendLine($"DISM log of ALRITRA UpdateManager: {(string.IsNullOrEmpty(engineDismLog) ? "(DISM default)" : engineDismLog)}");
        _ = sb.AppendLine($"DISM log of Windows: {System.IO.Path.Combine(windowsDir, "Logs", "DISM", "dism.log")}");
        _ = sb.AppendLine($"CBS log: {(string.IsNullOrEmpty(cbsLog) ? System.IO.Path.Combine(windowsDir, "Logs", "CBS", "CBS.log") : cbsLog)}");
        _ = sb.AppendLine();
        // The lines are enumerated under the lock because a concurrent Record would otherwise
        // change the list during the loop and make enumeration throw.
        lock (_lines)
        {
            foreach (var line in _lines)
            {
                _ = sb.AppendLine(line);
            }
        }

        // The file is written with a UTF-8 BOM and replaces any earlier file at this path. IO
        // errors propagate to the caller.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return path;
    }
}

/// <summary>
/// Opens files, links and folders with the matching association.
/// </summary>
internal static class ShellLaunch
{
    /// <summary>Full path of File Explorer.</summary>
    private static string ExplorerPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>Opens a link with the default browser.</summary>
    public static void OpenUrl(string? url)
    {
        // Null or blank links are ignored.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // Failures are logged as warnings and not rethrown, and the result of OpenURI is
            // discarded.
            _ = Browser.OpenURI(url);
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning(ex, "Opening '{0}' failed", url);
        }
    }

    /// <summary>
    /// Opens File Explorer on the folder and, when the file is there, marks it.
    /// </summary>
    public static void OpenFolderAndSelect(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            // An existing file is selected in Explorer. Otherwise its folder is opened if that
            // exists, and if neither exists nothing happens.
            if (File.Exists(filePath))
            {
                // The path is quoted after /select so spaces survive. The process handle is
                // released at once while Explorer keeps running.
                using var process = ProcessManager.StartProcess(ExplorerPath, new ProcessManager.Parameters { Args = new[] { $"/select,\"{filePath}\"" } });
                return;
            }

            var dir = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                using var process = ProcessManager.StartProcess(ExplorerPath, new ProcessManager.Parameters { Args = new[] { $"\"{dir}\"" } });
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning(ex, "Opening the folder of '{0}' failed", filePath);
        }
    }

    /// <summary>Opens the file with its associated program - falls back to Notepad when that fails.</summary>
    public static bool OpenTextFile(string filePath)
    {
        try
        {
            // With shell execute, the associated program opens the file.
            using var process = Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            return true;
        }
        catch (Win32Exception ex)
        {
            Internals.Log?.Warning("Opening '{0}' with its associated program failed ({1}) - trying Notepad.", filePath, ex.Message);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Opening '{0}' failed", filePath);
            return false;
        }

        try
        {
            // Notepad is started directly from the Windows folder with the path quoted.
            using var process = Process.Start(new ProcessStartInfo { FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"), Arguments = $"\"{filePath}\"", UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Opening '{0}' with Notepad failed", filePath);
            return false;
        }
    }
}

/// <summary>
/// Watches the TARGET_ROOT registry value and reports when it changes.
/// </summary>
internal sealed class TargetRootWatcher : IDisposable
{
    private const string ValueName = "TARGET_ROOT";

    /// <summary>
    /// This filter reports changes to values of the key, not to its subkeys.
    /// </summary>
    private const int RegNotifyChangeLastSet = 0x00000004;

    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, bool bWatchSubtree, int dwNotifyFilter, Microsoft.Win32.SafeHandles.SafeWaitHandle? hEvent, bool fAsynchronous);

    private readonly Action _changed;
    private readonly Microsoft.Win32.RegistryKey _baseKey;
    private readonly string _subKey;
    private readonly Thread _thread;
    private readonly ManualResetEvent _stop = new(false);
    /// <summary>
    /// The last value seen; after the constructor, only the watcher thread writes it.
    /// </summary>
    private string? _last;

    /// <summary>Default is the SYSTEM key of the local machine.</summary>
    public TargetRootWatcher(Action changed)
        : this(changed, Microsoft.Win32.Registry.LocalMachine, "SYSTEM")
    {
    }

    internal TargetRootWatcher(Action changed, Microsoft.Win32.RegistryKey baseKey, string subKey)
    {
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _baseKey = baseKey ?? throw new ArgumentNullException(nameof(baseKey));
        _subKey = subKey ?? throw new ArgumentNullException(nameof(subKey));
        // The value is read before the thread starts, so an already present value does not fire
        // the callback.
        _last = Read();
        // As a background thread, it does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "GalteVia.TargetRootWatcher" };
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            // The key is opened with query and notify rights. A missing subkey ends the thread
            // quietly.
            using var key = _baseKey.OpenSubKey(_subKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.Notify);
            using var signal = new AutoResetEvent(false);
            if (key is null)
            {
                return;
            }

            while (true)
            {
                // The notification fires once, so it is re-armed on every pass before the value is
                // read, which keeps a change between read and wait from being lost. A non-zero
                // result ends watching.
                if (RegNotifyChangeKeyValue(key.Handle, bWatchSubtree: false, RegNotifyChangeLastSet, signal.SafeWaitHandle, fAsynchronous: true) != 0)
                {
                    return;
                }

                var now = Read();
                // The comparison ignores case, so a change only in case does not fire. A change
                // between null and a value does count. The callback runs on this thread.
                if (!string.Equals(now, _last, StringComparison.OrdinalIgnoreCase))
                {
                    _last = now;
                    _changed();
                }

                // Index 1 is the stop event, and index 0 means the key changed.
                if (WaitHandle.WaitAny(new WaitHandle[] { signal, _stop }) == 1)
                {
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException or ObjectDisposedException)
        {
            // Access and IO failures, or a disposed handle, end the watch with an info log.
            Internals.Log?.Info("TARGET_ROOT is not watched: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the key is missing, the value is absent or not a string, or access fails.
    /// </summary>
    private string? Read()
    {
        try
        {
            using var key = _baseKey.OpenSubKey(_subKey);
            return key?.GetValue(ValueName) as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets stop and waits up to two seconds. The event is disposed only if the thread has ended,
    /// so a thread still running never waits on a disposed handle.
    /// </summary>
    public void Dispose()
    {
        _stop.Set();
        if (_thread.Join(TimeSpan.FromSeconds(2)))
        {
            _stop.Dispose();
        }
    }
}
