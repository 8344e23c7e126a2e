using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MelsaRa.ValnoLio.DeviceManager;

/// <summary>
/// The Windows directory of the installation given, and the translation of the paths recorded in
/// its SYSTEM hive - which name a drive by its letter - into paths on the disk given.
/// </summary>
public sealed partial class TargetPaths
{
    private readonly Dictionary<string, string> _variables;

    /// <param name="windowsDirectory">The Windows directory of the offline installation - <i>C:\WINDOWS</i>.</param>
    /// <param name="programFilesDir">The recorded Program Files directory; <c>Program Files</c> beside the Windows directory when absent.</param>
    /// <param name="programFilesX86Dir">The recorded Program Files (x86) directory; <c>Program Files (x86)</c> beside the Windows directory when absent.</param>
    public TargetPaths(string windowsDirectory, string? programFilesDir = null, string? programFilesX86Dir = null)
    {
        // The trailing backslash is trimmed so that "E:\Windows\" and "E:\Windows" give the same
        // prefix for the StartsWith tests.
        WindowsDirectory = Path.GetFullPath(windowsDirectory).TrimEnd('\\');
        // GetDirectoryName gives null only for a drive root, so a Windows directory of "E:\" is
        // its own root.
        Root = Path.GetDirectoryName(WindowsDirectory) ?? Path.GetPathRoot(WindowsDirectory)!;

        // A recorded directory that does not start with a drive letter is ignored, and the default
        // beside the Windows directory is used.
        string programFiles = MapDrive(programFilesDir) ?? Path.Combine(Root, "Program Files");
        string programFilesX86 = MapDrive(programFilesX86Dir) ?? Path.Combine(Root, "Program Files (x86)");

        _variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SystemRoot"] = WindowsDirectory,
            ["windir"] = WindowsDirectory,
            ["SystemDrive"] = Root.TrimEnd('\\'),
            ["ProgramFiles"] = programFiles,
            ["ProgramW6432"] = programFiles,
            ["ProgramFiles(x86)"] = programFilesX86,
            ["CommonProgramFiles"] = Path.Combine(programFiles, "Common Files"),
            ["CommonProgramW6432"] = Path.Combine(programFiles, "Common Files"),
            ["CommonProgramFiles(x86)"] = Path.Combine(programFilesX86, "Common Files"),
            ["ProgramData"] = Path.Combine(Root, "ProgramData"),
            ["ALLUSERSPROFILE"] = Path.Combine(Root, "ProgramData"),
        };
    }

    /// <summary>The full path of the Windows directory, without a trailing backslash: <c>C:\WINDOWS</c>.</summary>
    public string WindowsDirectory { get; }

    /// <summary>The directory the Windows directory is in - the drive of the installation, <c>C:\</c>, or wherever it is mounted.</summary>
    public string Root { get; }

    /// <summary>
    /// Expands the environment variables that point into the installation;
    /// leaves any it does not know of alone.
    /// </summary>
    public string Expand(string value)
        => Variable().Replace(value, match => _variables.TryGetValue(match.Groups[1].Value, out string? expansion) ? expansion : match.Value);

    /// <summary>
    /// Turns a service's or driver's recorded <c>ImagePath</c> into the path of its file on the disk given,
    /// or <see langword="null"/> when there is none.
    /// </summary>
    public string ImageFile(string? imagePath, string name, EntryKind kind)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            // A driver with no ImagePath loads System32\drivers\<the key name>.sys; a service without
            // one names no file.
            return kind == EntryKind.Driver ? Path.Combine(WindowsDirectory, "System32", "drivers", name + ".sys") : null;
        }

        string value = Expand(imagePath.Trim());

        string program;

        if (value.StartsWith('"'))
        {
            int close = value.IndexOf('"', 1);
            // Without a closing quote the rest of the value is taken as the program.
            program = close > 0 ? value[1..close] : value[1..];
        }
        else
        {
            // Unquoted: up to the first ".exe" / ".sys" / ".dll" / ".com" that is followed by a space
            // or the end, so that the arguments are dropped.
            Match executable = ProgramName().Match(value);
            program = executable.Success ? executable.Value : value;
        }

        return MapRecorded(program);
    }

    /// <summary>
    /// Turns a path the way the hive names it into a path on the disk, or <see langword="null"/> when
    /// the value names nothing this tool must translate.
    /// </summary>
    public string MapRecorded(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string value = Expand(path.Trim().Trim('"'));

        // The native path prefixes a file may be recorded with: "\??\" and "\\?\".
        if (value.StartsWith(@"\??\", StringComparison.Ordinal) || value.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // Both prefixes are four characters long, so one cut removes either of them.
            value = value[4..];
        }

        // Already this installation's path.
        if (value.StartsWith(WindowsDirectory, StringComparison.OrdinalIgnoreCase) || value.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // A native path that starts with \SystemRoot\ is resolved against the Windows directory
        // and not against the root of the drive.
        if (value.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(WindowsDirectory, value[@"\SystemRoot\".Length..]);
        }

        string mapped = MapDrive(value);

        if (mapped is not null)
        {
            return mapped;
        }

        if (value.StartsWith('\\'))
        {
            // A UNC path is not this installation's file; any other rooted path is on the
            // installation's drive.
            return value.StartsWith(@"\\", StringComparison.Ordinal) ? null : Path.Combine(Root, value.TrimStart('\\'));
        }

        // A relative path is relative to the Windows directory.
        return Path.Combine(WindowsDirectory, value);
    }

    /// <summary>
    /// Moves a path that starts with a drive letter onto the installation's drive, or
    /// <see langword="null"/> when the value is not such a path.
    /// </summary>
    private string MapDrive(string? recorded)
    {
        if (string.IsNullOrWhiteSpace(recorded))
        {
            return null;
        }

        string trimmed = recorded.Trim();

        // Only a "X:\" form is mapped; "C:foo", which is relative to a drive, and a bare "C:" are
        // left to the caller.
        if (trimmed.Length < 3 || !char.IsAsciiLetter(trimmed[0]) || trimmed[1] != ':' || trimmed[2] != '\\')
        {
            return null;
        }

        // "D:\Tools\a.exe" becomes Root + "Tools\a.exe": every drive letter is read as the
        // installation's drive.
        return Path.Combine(Root, trimmed[3..]);
    }

    /// <summary>
    /// Matches the shortest %name% pair; "%a%b%" expands %a% and leaves "b%" for the next match.
    /// </summary>
    [GeneratedRegex(@"%([^%]+)%")]
    private static partial Regex Variable();

    /// <summary>
    /// Lazy up to the first extension followed by a space or the end, so "C:\x.exe -k y" gives
    /// "C:\x.exe", while "a.sys.bak" matches nothing and is kept whole.
    /// </summary>
    [GeneratedRegex(@"^.*?\.(exe|sys|dll|com)(?=\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ProgramName();
}
