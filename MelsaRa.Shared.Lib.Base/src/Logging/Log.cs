using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// A plain text log file: one timestamped line per message. A message is written only when its
/// level is at or above the level passed to <see cref="Initialize"/> (Debug 10, Info 20,
/// Warning 30, Error 40, as the settings store it). Nothing is written before Initialize or
/// after DeInitialize, and writing never throws.
/// </summary>
public partial class Log
{
    public const int LevelDebug = 10;
    public const int LevelInfo = 20;
    public const int LevelWarning = 30;
    public const int LevelError = 40;

    private readonly object _sync = new();
    private StreamWriter? _writer;
    private EventHandler? _processExitHandler;

    /// <summary>The lowest level that is written.</summary>
    public int Level { get; set; } = LevelInfo;

    /// <summary>
    /// Opens (appends to) the log file and writes a start line. With
    /// <paramref name="appCanBeShutDown"/> the file is closed when the process exits.
    /// <paramref name="loadNativeLanguageResources"/> and <paramref name="progressMeter"/> are
    /// accepted as the callers pass them: this log writes its lines as given and shows no
    /// progress meter. Returns false when the file cannot be opened.
    /// </summary>
    public bool Initialize(string fileName, string applicationName, int level, bool loadNativeLanguageResources = false, bool progressMeter = false, bool appCanBeShutDown = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);

        lock (_sync)
        {
            CloseWriter();
            try
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                System.Diagnostics.Debug.WriteLine($"Log file '{fileName}' cannot be opened: {ex.Message}");
                _writer = null;
                return false;
            }

            Level = level;

            if (appCanBeShutDown && _processExitHandler == null)
            {
                _processExitHandler = (_, _) => DeInitialize();
                AppDomain.CurrentDomain.ProcessExit += _processExitHandler;
            }
        }

        WriteLine(int.MaxValue, "START", string.Format(CultureInfo.InvariantCulture,
            "{0} log started (process {1}, level {2})", applicationName, Environment.ProcessId, level));
        return true;
    }

    /// <summary>Writes a closing line and closes the file; later messages are dropped.</summary>
    public void DeInitialize()
    {
        WriteLine(int.MaxValue, "STOP", "Log closed");
        lock (_sync)
        {
            CloseWriter();
            if (_processExitHandler != null)
            {
                AppDomain.CurrentDomain.ProcessExit -= _processExitHandler;
                _processExitHandler = null;
            }
        }
    }

    public void Debug(string message) => Write(LevelDebug, message, null);
    public void Debug(string format, params object?[]? args) => Write(LevelDebug, Format(format, args), null);
    public void Debug(string message, Exception? exception) => Write(LevelDebug, message, exception);
    public void Debug(Exception exception) => Write(LevelDebug, null, exception);
    public void Debug(Exception? exception, string format, params object?[]? args) => Write(LevelDebug, Format(format, args), exception);

    public void Info(string message) => Write(LevelInfo, message, null);
    public void Info(string format, params object?[]? args) => Write(LevelInfo, Format(format, args), null);

    public void Warning(string message) => Write(LevelWarning, message, null);
    public void Warning(string format, params object?[]? args) => Write(LevelWarning, Format(format, args), null);
    public void Warning(Exception? exception, string format, params object?[]? args) => Write(LevelWarning, Format(format, args), exception);

    public void Error(string message) => Write(LevelError, message, null);
    public void Error(string format, params object?[]? args) => Write(LevelError, Format(format, args), null);
    public void Error(string message, Exception? exception) => Write(LevelError, message, exception);
    public void Error(Exception exception) => Write(LevelError, null, exception);
    public void Error(Exception? exception, string format, params object?[]? args) => Write(LevelError, Format(format, args), exception);

    private void Write(int level, string? message, Exception? exception)
    {
        if (level < Level)
        {
            return;
        }

        string text = (message, exception) switch
        {
            (null, null) => string.Empty,
            (null, _) => exception!.ToString(),
            (_, null) => message!,
            _ => message + ": " + exception
        };
        WriteLine(level, LevelName(level), text);
    }

    private void WriteLine(int level, string levelName, string text)
    {
        string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} [{2}] {3}",
            DateTime.Now, levelName, Environment.CurrentManagedThreadId, text);
        lock (_sync)
        {
            if (_writer == null || level < Level)
            {
                return;
            }
            try
            {
                _writer.WriteLine(line);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                System.Diagnostics.Debug.WriteLine(line);
            }
        }
    }

    private void CloseWriter()
    {
        try
        {
            _writer?.Dispose();
        }
        catch (IOException)
        {
        }
        _writer = null;
    }

    private static string LevelName(int level) => level switch
    {
        >= LevelError => "ERROR",
        >= LevelWarning => "WARNING",
        >= LevelInfo => "INFO",
        _ => "DEBUG"
    };

    /// <summary>
    /// Formats with composite format holes ({0}); a message written with named holes
    /// ({FolderPath}) gets its arguments in the order of the holes. A format that fits neither
    /// is written as it is, followed by the arguments.
    /// </summary>
    internal static string Format(string format, object?[]? args)
    {
        if (args == null || args.Length == 0)
        {
            return format;
        }
        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
        catch (FormatException)
        {
        }

        int index = 0;
        bool named = false;
        string result = NamedHole().Replace(format, match =>
        {
            named = true;
            return index < args.Length ? Convert.ToString(args[index++], CultureInfo.InvariantCulture) ?? string.Empty : match.Value;
        });
        if (named && index == args.Length)
        {
            return result;
        }
        return format + " [" + string.Join(", ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))) + "]";
    }

    [GeneratedRegex(@"\{[A-Za-z_][A-Za-z0-9_]*(?::[^{}]*)?\}")]
    private static partial Regex NamedHole();
}
