using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>
/// Checks and repairs a Windows installation with the tools Windows has for it: DISM for the
/// component store, SFC for the system files, chkdsk for the volume and reagentc for the recovery
/// environment. It runs against the running Windows, or against the offline installation that
/// <see cref="Globals.CheckAndRepairParameters"/> names. Each call runs its tools to their end on
/// the calling thread and reports through the callbacks; <see cref="AbortRequested"/> stops it
/// before its next tool.
/// </summary>
public sealed partial class CheckAndRepairEngine
{
    /// <summary>Runs a tool, hands on each line it prints and returns its exit code.</summary>
    internal delegate int ToolRunner(string fileName, string arguments, Encoding? encoding, string? input, Action<string> onLine);

    private readonly ICheckAndRepairCallbacks _callbacks;
    private readonly ToolRunner _runner;
    private volatile bool _abortRequested;

    public CheckAndRepairEngine(ICheckAndRepairCallbacks callbacks)
        : this(callbacks, ProcessRunner.Run)
    {
    }

    internal CheckAndRepairEngine(ICheckAndRepairCallbacks callbacks, ToolRunner runner)
    {
        _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
        _runner = runner;
    }

    public bool AbortRequested
    {
        get => _abortRequested;
        set => _abortRequested = value;
    }

    /// <summary>Where SFC writes its log for an offline installation (the running Windows keeps its CBS.log).</summary>
    public static string OfflineSystemFileLogPath => Path.Combine(Path.GetTempPath(), "MelsaRa.CheckAndRepair", "sfc-offline.log");

    private static CheckAndRepairParameters Parameters => Globals.CheckAndRepairParameters ?? new CheckAndRepairParameters();

    // |======================================================================
    // | Checks
    // |======================================================================

    /// <summary>The component store: DISM /ScanHealth, or /RestoreHealth to repair.</summary>
    public CheckResult CheckComponents(bool repair)
    {
        var watch = Stopwatch.StartNew();
        if (AbortRequested)
        {
            return Cancelled(watch);
        }

        // An offline image gets its scratch space on its own volume: in Windows PE the default one
        // on the RAM disk is too small for a repair.
        string target = Parameters.OfflineWindowsRoot is { } root
            ? $"/Image:{Quote(root)} /ScratchDir:{Quote(Path.Combine(root, "Windows", "Temp"))}"
            : "/Online";
        var (exitCode, output) = Run("dism.exe", $"/English {target} /Cleanup-Image {(repair ? "/RestoreHealth" : "/ScanHealth")}");
        return ToolOutput.ReadDism(output, exitCode, watch.Elapsed);
    }

    /// <summary>The protected system files: sfc /verifyonly, or /scannow to repair.</summary>
    public CheckResult CheckSystemFiles(bool repair)
    {
        var watch = Stopwatch.StartNew();
        if (AbortRequested)
        {
            return Cancelled(watch);
        }

        string arguments = repair ? "/scannow" : "/verifyonly";
        if (Parameters.OfflineWindowsRoot is { } root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OfflineSystemFileLogPath)!);
            arguments += $" /offbootdir={Quote(root)} /offwindir={Quote(Path.Combine(root, "Windows"))} /offlogfile={Quote(OfflineSystemFileLogPath)}";
        }
        // SFC prints UTF-16 into a pipe.
        var (exitCode, output) = Run("sfc.exe", arguments, Encoding.Unicode);
        return ToolOutput.ReadSfc(output, exitCode, watch.Elapsed);
    }

    /// <summary>
    /// The volume of the installation: chkdsk /scan (NTFS; other file systems read-only), or /f /x
    /// to repair. A volume in use is repaired at the next restart: the question whether to
    /// schedule it is answered with yes.
    /// </summary>
    public CheckResult CheckDisk(bool repair)
    {
        var watch = Stopwatch.StartNew();
        if (AbortRequested)
        {
            return Cancelled(watch);
        }

        CheckAndRepairParameters parameters = Parameters;
        string volume;
        string fileSystem;
        if (parameters.OfflineWindowsRoot is { } root)
        {
            // An installation without a drive of its own is checked through its root.
            volume = parameters.TargetDrive ?? root;
            fileSystem = parameters.FileSystemType ?? "NTFS";
        }
        else
        {
            volume = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
            fileSystem = new DriveInfo(volume).DriveFormat;
        }

        string arguments = repair ? $"{Quote(volume)} /f /x"
            : fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) ? $"{Quote(volume)} /scan"
            : Quote(volume);
        var (exitCode, output) = Run("chkdsk.exe", arguments, input: repair ? "Y" : null);
        return ToolOutput.ReadChkdsk(output, exitCode, repair, watch.Elapsed);
    }

    // |======================================================================
    // | Running the tools
    // |======================================================================

    /// <summary>Runs a tool from the system folder; its messages go to the status text, its progress to the bar.</summary>
    private (int ExitCode, string Output) Run(string tool, string arguments, Encoding? encoding = null, string? input = null)
    {
        _callbacks.OnStatusTextChanged($"{tool} {arguments}");
        _callbacks.OnProgressChanged(0);
        var output = new StringBuilder();
        int exitCode = _runner(ToolPath(tool), arguments, encoding, input, line =>
        {
            output.AppendLine(line);
            if (ToolOutput.ReadProgress(line) is { } progress)
            {
                _callbacks.OnProgressChanged(progress);
            }
            if (ToolOutput.StatusText(line) is { Length: > 0 } text)
            {
                _callbacks.OnStatusTextChanged(text);
            }
        });
        _callbacks.OnStatusTextChanged(string.Format(CultureInfo.InvariantCulture, "{0}: exit code {1} (0x{1:X8})", tool, exitCode));
        return (exitCode, output.ToString());
    }

    /// <summary>A 32-bit process on 64-bit Windows reaches the 64-bit tools through Sysnative.</summary>
    private static string ToolPath(string tool)
    {
        string system = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
            : Environment.SystemDirectory;
        return Path.Combine(system, tool);
    }

    /// <summary>A path as one argument: quoted when it holds a space (without a trailing backslash, which would escape the quote).</summary>
    private static string Quote(string path)
    {
        return path.Contains(' ') ? "\"" + path.TrimEnd('\\') + "\"" : path;
    }

    private static CheckResult Cancelled(Stopwatch watch)
    {
        return CheckResult.Failed(watch.Elapsed, "Cancelled by the user.", null);
    }

    /// <summary>The application's text for the key, else the engine's own; formatted with the arguments.</summary>
    private string Text(string key, string fallback, params object[] args)
    {
        string text = _callbacks.Localize(key, fallback) ?? fallback;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
