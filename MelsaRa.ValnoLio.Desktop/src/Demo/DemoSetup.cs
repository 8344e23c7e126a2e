using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.ValnoLio.Desktop.Demo;

/// <summary>
/// A fictional installation the desktop can be used against, read from the data <c>demo</c> makes.
/// </summary>
public sealed record DemoInstallation(string WindowsDirectory, string Label);

/// <summary>
/// The switch `OOBC-Desktop /DEMO` / the <c>OOBC_DEMO</c> variable switches the desktop to a
/// fictional installation. A run takes a copy of the generated tree (`%TEMP%\OOBC-Demo\<stamp>\`)
/// and edits only the copy, so every run of the same data starts in the same state.
/// </summary>
public sealed class DemoSetup
{
    public const string Switch = "/DEMO";
    public const string Variable = "OOBC_DEMO";
    public const string Marker = "OOBC-DEMO";
    public const string RegistryFileName = "demo-registry.txt";
    public const string LabelFileName = "DEMO-LABEL.txt";

    private DemoSetup(string medium, string runFolder, string? pristine)
    {
        this.Medium = medium;
        this.RunFolder = runFolder;
        this.PristineData = pristine;
    }

    /// <summary>Root of the OOBC medium, two folders above the desktop's own folder.</summary>
    public string Medium { get; }

    /// <summary>The run's own copy of the data; everything a run changes is under here.</summary>
    public string RunFolder { get; }

    /// <summary>The generated data a run was copied from, or null if there is none.</summary>
    public string? PristineData { get; }

    public string StartMenu => Path.Combine(this.Medium, "Users", "Default", "Start Menu");
    public string ProductShortcuts => Path.Combine(this.Medium, "Users", "Default", "Desktop");
    public string ToolFolder => Path.Combine(this.Medium, "Program Files", "OOBC");
    public string RegistryFile => Path.Combine(this.Medium, RegistryFileName);
    public string TargetFile => Path.Combine(this.RunFolder, "TARGET_ROOT");
    public string Disks => Path.Combine(this.RunFolder, "Disks");

    public static DemoSetup? FromArguments(IEnumerable<string> args, string desktopFolder, string? tempRoot = null)
    {
        string? switchArg = args.FirstOrDefault(a =>
            a.Equals(Switch, StringComparison.OrdinalIgnoreCase) || a.StartsWith("/DEMO:", StringComparison.OrdinalIgnoreCase));

        if (switchArg is null)
        {
            return null;
        }

        // The desktop folder sits two levels below the medium root, so "..\.." reaches it.
        string medium = Path.GetFullPath(Path.Combine(desktopFolder, "..", ".."));

        // The generated data lives in a sibling of the medium
        string dataDefault = Path.GetFullPath(Path.Combine(medium, "..", "data"));
        // The sibling data folder only counts as generated data when it carries the marker file.
        string? generated = File.Exists(Path.Combine(dataDefault, Marker)) ? dataDefault : null;

        // Anything longer than "/DEMO:" names a folder; "/DEMO:" alone falls through to a fresh
        // copy.
        if (switchArg.Length > Switch.Length + 1)
        {
            // Skips "/DEMO:" and drops quotes, so /DEMO:"C:\run" gives C:\run.
            string folder = Path.GetFullPath(switchArg[(Switch.Length + 1)..].Trim('"'));

            // An explicit run folder is taken as-is: a person may want to keep what they changed
            return !File.Exists(Path.Combine(folder, Marker))
                ? throw new InvalidOperationException($"'{folder}' is not a demo run folder (it has no {Marker} file).")
                : new DemoSetup(medium, folder, generated);
        }

        if (generated is null)
        {
            throw new InvalidOperationException(
                "There is no demo data at '" + dataDefault + "' - run the demo generator first (oobc-complete\\demo).");
        }

        // tempRoot is only supplied when a caller wants runs somewhere other than the system temp
        // folder.
        string tempBase = tempRoot ?? Path.Combine(Path.GetTempPath(), "OOBC-Demo");
        // Old runs go first so the new run folder is never among those deleted.
        DeleteOldRuns(tempBase);
        // Stamp plus process id, e.g. 20240101-120000-4312, keeps two runs started in the same
        // second apart.
        string run = Path.Combine(tempBase, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Environment.ProcessId);
        CopyFolder(generated, run);

        DemoSetup setup = new(medium, run, generated);
        // The copied TARGET_ROOT still names the generated folder until it is redirected here.
        setup.PointTargetAtRun();
        return setup;
    }

    /// <summary>The disk-root directories that look like an offline Windows installation.</summary>
    public IReadOnlyList<DemoInstallation> Installations()
    {
        if (!Directory.Exists(this.Disks))
        {
            return [];
        }

        List<DemoInstallation> found = [];

        foreach (string disk in Directory.GetDirectories(this.Disks).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            string windows = Path.Combine(disk, "Windows");
            string config = Path.Combine(windows, "System32", "config");

            // A disk counts as an installation only when both SYSTEM and SOFTWARE hives exist.
            if (File.Exists(Path.Combine(config, "SYSTEM")) && File.Exists(Path.Combine(config, "SOFTWARE")))
            {
                string labelFile = Path.Combine(disk, LabelFileName);
                string label = File.Exists(labelFile) ? File.ReadAllText(labelFile).Trim() : "";
                // Without a label file, or with a blank one, disk folder C gives "C:\Windows".
                found.Add(new DemoInstallation(windows, label.Length > 0 ? label : Path.GetFileName(disk) + ":\\Windows"));
            }
        }

        return found;
    }

    /// <summary>
    /// The root held in the run's TARGET_ROOT file. Written atomically; null clears the root.
    /// </summary>
    public string? Target
    {
        get
        {
            try
            {
                string? value = File.Exists(this.TargetFile) ? File.ReadAllText(this.TargetFile).Trim() : null;
                // An empty or whitespace-only file reads as no target.
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch (IOException)
            {
                return null;
            }
        }
        set
        {
            // Written beside the target and moved over it, so a reader never sees a half-written
            // file.
            string temp = this.TargetFile + ".new";
            File.WriteAllText(temp, value ?? "");
            File.Move(temp, this.TargetFile, overwrite: true);
        }
    }

    /// <summary>
    /// Whether a program's image is an existing file under the medium. Launch of the shipped tools
    /// is restricted to it.
    /// </summary>
    public bool IsDemoProgram(string program)
    {
        // Relative paths are refused, so the current directory can never decide what is launched.
        if (string.IsNullOrWhiteSpace(program) || !Path.IsPathRooted(program))
        {
            return false;
        }

        string full;

        try
        {
            full = Path.GetFullPath(program);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // The separator is appended so a sibling folder such as "MediumX" does not match "Medium".
        return full.StartsWith(this.Medium + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && File.Exists(full);
    }

    /// <summary>
    /// Starts the run over from the generated data: a fresh copy of Disks and the pristine target
    /// again. Refused unless the run folder is a demo run folder.
    /// </summary>
    public void Reset()
    {
        if (this.PristineData is null)
        {
            throw new InvalidOperationException("There is no generated demo data to start over from.");
        }

        // Checked before anything is deleted, so a folder without the marker is never emptied.
        if (!File.Exists(Path.Combine(this.RunFolder, Marker)))
        {
            throw new InvalidOperationException("'" + this.RunFolder + "' is not a demo run folder.");
        }

        if (Directory.Exists(this.Disks))
        {
            // Deleting first removes files the run added that the pristine copy does not have.
            Directory.Delete(this.Disks, recursive: true);
        }

        CopyFolder(Path.Combine(this.PristineData, "Disks"), this.Disks);

        string pristineTarget = Path.Combine(this.PristineData, "TARGET_ROOT");
        this.Target = File.Exists(pristineTarget) ? File.ReadAllText(pristineTarget).Trim() : null;

        // The generated TARGET_ROOT names the pristine copy's Disks
        this.PointTargetAtRun();
    }

    /// <summary>
    /// A TARGET_ROOT under the pristine copy names the same path under the run's own copy - the
    /// generated folder must never be edited.
    /// </summary>
    public void PointTargetAtRun()
    {
        if (this.Target is not { } target || this.PristineData is null)
        {
            return;
        }

        if (target.StartsWith(this.PristineData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // Replaces only the pristine prefix; data\Disks\C becomes <run>\Disks\C.
            this.Target = Path.Combine(this.RunFolder, target[(this.PristineData.Length + 1)..]);
        }
    }

    /// <summary>Removes earlier runs, but only the folders that carry the marker file.</summary>
    private static void DeleteOldRuns(string root)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (string folder in Directory.GetDirectories(root))
        {
            // Folders without the marker are left alone, even under the demo temp root.
            if (File.Exists(Path.Combine(folder, Marker)))
            {
                try
                {
                    Directory.Delete(folder, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Still in use by a running demo: it goes on a later run
                }
            }
        }
    }

    private static void CopyFolder(string source, string target)
    {
        _ = Directory.CreateDirectory(target);

        foreach (string file in Directory.GetFiles(source))
        {
            // Overwrites files but leaves extra files already in the target in place.
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }

        foreach (string folder in Directory.GetDirectories(source))
        {
            CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}

/// <summary>Reads the registry-file format that <c>oobc-complete\demo</c> writes.</summary>
public sealed class FileRegistryValues : Registry.IRegistryValues
{
    private readonly Dictionary<(string Path, string Name), (bool Dword, string Value)> _values = new(new KeyComparer());

    public FileRegistryValues(string file)
    {
        if (!File.Exists(file))
        {
            return;
        }

        foreach (string line in File.ReadAllLines(file))
        {
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            string[] fields = line.Split('\t');

            if (fields.Length == 4)
            {
                // Leading and trailing backslashes are dropped so \A\B\ and A\B match; lines
                // without exactly four tab fields are skipped, and a later duplicate replaces an
                // earlier one.
                this._values[(fields[0].Trim('\\'), fields[1])] = (fields[2].Equals("dword", StringComparison.OrdinalIgnoreCase), fields[3]);
            }
        }
    }

    public int Count => this._values.Count;

    /// <summary>
    /// A value stored as dword gives null here, not its text.
    /// </summary>
    public string? GetString(string keyPath, string valueName) =>
        this._values.TryGetValue((keyPath.Trim('\\'), valueName), out (bool Dword, string Value) value) && !value.Dword ? value.Value : null;

    public int? GetDword(string keyPath, string valueName)
    {
        // A dword whose text is not a valid int gives null.
        return this._values.TryGetValue((keyPath.Trim('\\'), valueName), out (bool Dword, string Value) value)
            && value.Dword
            && int.TryParse(value.Value, out int number)
                ? number
                : null;
    }

    private sealed class KeyComparer : IEqualityComparer<(string Path, string Name)>
    {
        /// <summary>
        /// Key paths and value names compare without regard to case, as registry names do.
        /// </summary>
        public bool Equals((string Path, string Name) x, (string Path, string Name) y) =>
            string.Equals(x.Path, y.Path, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Path, string Name) obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Path),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name));
    }
}
