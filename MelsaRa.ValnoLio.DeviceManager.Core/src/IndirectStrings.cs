using System.Globalization;
using System.Runtime.InteropServices;

namespace MelsaRa.ValnoLio.DeviceManager;

/// <summary>
/// Resolves display names and descriptions that are indirect strings - '@file.dll,-4711'
/// references into a foreign system's binaries.
///
/// The SYSTEM hive stores such references instead of the localized text. This feature works
/// across systems, so a reference is resolved against the target's files, not against those
/// of the running system.
///
/// The text is looked up in the language-specific .mui copies of the file first and in the
/// binary itself last.
/// </summary>
public sealed class IndirectStrings : System.IDisposable
{
    /// <summary>
    /// Module handles keyed by full path, case-insensitive; a failed load is cached as IntPtr.Zero,
    /// so a file that will not load is tried only once per instance.
    /// </summary>
    private readonly Dictionary<string, System.IntPtr> _modules = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Language folder names per directory, listed once, because every reference into the same
    /// directory would otherwise enumerate it again.
    /// </summary>
    private readonly Dictionary<string, string[]> _languageFolders = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly TargetPaths _paths;
    private readonly IReadOnlyList<string> _languages;

    /// <param name="languages">
    /// resource languages to look for, in order; defaults to the current UI culture
    /// followed by en-US.
    /// </param>
    public IndirectStrings(TargetPaths paths, IEnumerable<string>? languages = null)
    {
        _paths     = paths;
        // Empty names are dropped because the invariant culture's name is empty and would point at
        // the directory itself; duplicates go, so en-US is not probed twice under an en-US UI.
        _languages = ((languages ?? new[ ] { CultureInfo.CurrentUICulture.Name, "en-US" })
            .Where(l => l.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <param name="value">a literal string or an indirect reference</param>
    public static bool IsReference(string? value) => value?.StartsWith('@') == true;

    /// <summary>The text, or null if it cannot be resolved.</summary>
    public string? Resolve(string? value)
    {
        if(!IsReference(value)) return value;

        var body = value!.Substring(1);
        // The text after the first ';' is ignored, so a string reads the same with or without a
        // fallback part.
        var bang = body.IndexOf(';');
        if(bang >= 0) body = body.Substring(0, bang);                  // '@file.dll,-4711;fallback'

        // '@file.dll,-4711' - the id is negative
        var comma = body.LastIndexOf(',');
        // LastIndexOf, since a path may itself hold commas; a comma at index 0 means no file part,
        // and a missing or non-numeric id gives null rather than a guess.
        if(comma <= 0 ||
           !int.TryParse(body.Substring(comma + 1).Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id))
            return null;

        // Environment variables are expanded against the target's paths, and surrounding quotes go
        // before the separator test below.
        var where = _paths.Expand(body.Substring(0, comma).Trim().Trim('"'));
        // A bare file name is taken from the target's System32; anything with a backslash is a
        // recorded path and must be rebased, and MapRecorded may refuse it with null.
        var file  = where.Contains('\\')
                  ? _paths.MapRecorded(where)                          // recorded: rebased onto the target
                  : System.IO.Path.Combine(_paths.WindowsDirectory, "System32", where);
        if(file is null) return null;

        // the localized copy first, the binary itself second - see Candidates
        foreach(var candidate in Candidates(file))
        {
            // The sign is dropped: '@file.dll,-4711' and '@file.dll,4711' both look up string
            // 4711. int.MinValue would overflow Abs, but TryParse can still yield it.
            var text = Load(candidate, (uint)System.Math.Abs(id));
            if(text is not null) return text;
        }
        return null;
    }

    // Where the text comes from, in order: the .mui copies in the language folders beside
    // the file - the requested languages first, then those present - and the binary last.
    private IEnumerable<string> Candidates(string path)
    {
        var dir  = System.IO.Path.GetDirectoryName(path);
        var name = System.IO.Path.GetFileName(path);
        // A missing directory yields nothing at all, not even the binary, so Resolve returns null.
        if(dir is null || !System.IO.Directory.Exists(dir)) yield break;

        // Requested languages come first, then every folder found, so some localized text is still
        // found when none of the requested languages is installed.
        var langs = _languages.Concat(LanguageFolders(dir));
        var seen  = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach(var lang in langs)
        {
            var sidecar = System.IO.Path.Combine(dir, lang, name + ".mui");
            // The set stops a requested language that also exists as a folder from being tried
            // twice.
            if(seen.Add(sidecar) && System.IO.File.Exists(sidecar)) yield return sidecar;
        }
        if(System.IO.File.Exists(path)) yield return path;
    }

    private string[] LanguageFolders(string dir)
    {
        if(!_languageFolders.TryGetValue(dir, out var folders))
        {
            try
            {
                // The '??-*' pattern matches culture folders like 'en-US' or 'de-DE' and leaves
                // out others such as 'drivers'.
                folders = System.IO.Directory.GetDirectories(dir, "??-*")
                                             .Select(System.IO.Path.GetFileName)
                                             .OfType<string>().ToArray();
            }
            catch(System.Exception exception) when(exception is System.IO.IOException ||
                                                    exception is System.UnauthorizedAccessException)
            {
                // An unreadable directory is cached as having no languages, so only the requested
                // ones and the binary are tried.
                folders = System.Array.Empty<string>();
            }
            _languageFolders[dir] = folders;
        }
        return folders;
    }

    private string? Load(string file, uint id)
    {
        if(!_modules.TryGetValue(file, out var module))
        {
            // as a data file and image resource, not as an executable: strings are data,
            // and an executable image may refuse to load as one
            module       = LoadLibraryEx(file, System.IntPtr.Zero,
                                         LoadLibraryAsDatafile | LoadLibraryAsImageResource);
            _modules[file] = module;
        }
        // Covers both a fresh failure and a cached one.
        if(module == System.IntPtr.Zero) return null;

        // With bufferMax 0, LoadString returns a read-only pointer into the resource and its
        // length in characters, with no copy and no terminator guaranteed.
        var length = LoadString(module, id, out var buffer, 0);
        // The pointer is valid only while the module stays loaded, so the text is copied out here;
        // modules are freed only in Dispose.
        var text = length > 0 ? Marshal.PtrToStringUni(buffer, length)?.TrimEnd('\0') : null;
        return string.IsNullOrEmpty(text) ? null : text;
    }

    public void Dispose()
    {
        // The zero handles cached for failed loads are skipped; Clear afterwards makes a second
        // Dispose free nothing twice.
        foreach(var module in _modules.Values.Where(m => m != System.IntPtr.Zero))
            FreeLibrary(module);
        _modules.Clear();
    }

    private const uint LoadLibraryAsDatafile      = 0x00000002;
    private const uint LoadLibraryAsImageResource = 0x00000020;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern System.IntPtr LoadLibraryEx(string fileName, System.IntPtr file, uint flags);
    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(System.IntPtr module);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int LoadString(System.IntPtr instance, uint id, out System.IntPtr buffer, int bufferMax);
}
