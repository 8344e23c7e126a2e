using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaRa.Shared.Lib.Base;

namespace MelsaRa.DiskCommander.WinApp.Logic.SystemFiles;

/// <summary>
/// Catalogue of well-known Windows situations that accumulate reclaimable junk:
/// user / system temp folders, browser caches, Explorer thumbnail & icon caches,
/// installer and Windows-Update download caches, prefetch, WER crash reports,
/// crash dumps, old downloads, and per-drive upgrade leftovers such as
/// Windows.old, $WINDOWS.~BT and chkdsk salvage.
/// </summary>
public static class SystemFileLocations
{
    /// <summary>Enumerates one path per temp or cache folder, in the priority
    /// order produced by <see cref="Build"/>.  For wildcard entries we emit the
    /// parent directory.</summary>
    internal static IEnumerable<(SystemFileKind Kind, string Path)> TempAndCacheFolders()
    {
        // Build is recomputed on every call, so the folder paths reflect the current environment
        // and user.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var loc in Build())
        {
            if (loc.Kind is not (SystemFileKind.Temp or SystemFileKind.Cache))
            {
                continue;
            }

            if (loc.IsDirectory)
            {
                if (loc.Pattern.IndexOfAny(['*', '?']) < 0)
                {
                    yield return (loc.Kind, loc.Pattern);
                    continue;
                }

                if (Path.GetFileName(loc.Pattern).IndexOfAny(['*', '?']) < 0)
                {
                    foreach (var folder in ExpandWildcards(loc.Pattern, isDirectory: true))
                    {
                        yield return (loc.Kind, folder);
                    }

                    continue;
                }
            }

            // Remaining entries are emitted as their parent only when the file part holds a
            // wildcard. A fixed file such as MEMORY.DMP or setupapi.dev.log is therefore never
            // listed.
            var fileName = Path.GetFileName(loc.Pattern);
            var dir = Path.GetDirectoryName(loc.Pattern);
            if (dir is not null && (fileName.IndexOf('*') >= 0 || fileName.IndexOf('?') >= 0) && emitted.Add(dir))
            {
                yield return (loc.Kind, dir);
            }
        }
    }

    private sealed record Location(
        SystemFileKind Kind,
        string Pattern,
        bool IsDirectory,
        bool IsDriveRelative = false,
        Func<string, bool>? Matcher = null);

    // ------------------------------------------------------------------ static catalogue

    // "FOUND.000".."FOUND.999" folders written by chkdsk when it recovers lost clusters.
    private static readonly System.Text.RegularExpressions.Regex ChkDskFolderName =
        new(@"^FOUND\.[0-9]{3}$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // "FILE0000.CHK".."FILE9999.CHK" files chkdsk salvages from bad cluster chains.
    private static readonly System.Text.RegularExpressions.Regex ChkDskFileName =
        new(@"^FILE[0-9]{4}\.CHK$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static List<Location> Build()
    {
        var temp = Path.GetTempPath();
        var windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var programData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

        var list = new List<Location>();

        // ---- short-to-temp -------------------------------------------------
        // %TEMP% — current user's scratch space, files and subfolders.
        Add(SystemFileKind.Temp, Path.Combine(temp, "*"), isDirectory: false);
        // The same "*" pattern is added twice, once for files and once for subfolders. Each
        // resolves only its own kind, so nothing is counted twice.
        Add(SystemFileKind.Temp, Path.Combine(temp, "*"), isDirectory: true);
        // %SystemRoot%\Temp — machine-wide scratch space.
        Add(SystemFileKind.Temp, Path.Combine(windows, "Temp", "*"), isDirectory: false);
        Add(SystemFileKind.Temp, Path.Combine(windows, "Temp", "*"), isDirectory: true);

        // ---- short-to-cache -------------------------------------------------
        // Browser disk caches.  We clean only the cache subfolders, never the whole
        // profile, and only pick the caches of profiles actually present.
        Add(SystemFileKind.Cache, Path.Combine(localAppData, "Google", "Chrome", "User Data", "*", "Cache"), isDirectory: true);
        Add(SystemFileKind.Cache, Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "*", "Cache"), isDirectory: true);
        Add(SystemFileKind.Cache, Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles", "*", "cache2"), isDirectory: true);

        // Windows Explorer
        Add(SystemFileKind.Cache, Path.Combine(localAppData, "Microsoft", "Windows", "INetCache"), isDirectory: true);

        // SoftwareDistribution — WUA download cache; rebuilt by Windows on demand.
        Add(SystemFileKind.Cache, Path.Combine(windows, "SoftwareDistribution", "Download"), isDirectory: true);

        // CBS / DISM servicing logs
        Add(SystemFileKind.Cache, Path.Combine(windows, "Logs", "CBS", "*.log"), isDirectory: false);
        Add(SystemFileKind.Cache, Path.Combine(windows, "Logs", "DISM", "*.log"), isDirectory: false);

        // Panther
        Add(SystemFileKind.Cache, Path.Combine(windows, "Panther", "*.log"), isDirectory: false);

        // Device-Manager setup log grows with every driver install
        Add(SystemFileKind.Cache, Path.Combine(windows, "inf", "setupapi.dev.log"), isDirectory: false);

        // Full/Kernel crash dumps
        Add(SystemFileKind.Cache, Path.Combine(windows, "MEMORY.DMP"), isDirectory: false);
        Add(SystemFileKind.Cache, Path.Combine(windows, "Minidump", "*.dmp"), isDirectory: false);
        Add(SystemFileKind.Cache, Path.Combine(windows, "LiveKernelReports", "*.dmp"), isDirectory: false);

        // ---- per-user application crash dumps --------------------------------
        Add(SystemFileKind.Cache, Path.Combine(localAppData, "CrashDumps"), isDirectory: true);

        // ---- thumbnail / icon caches (%LocalAppData%) -----------------------
        // Shell recreates these on demand.
        Add(SystemFileKind.Cache,
            Path.Combine(localAppData, "Microsoft", "Windows", "Explorer", "thumbcache_*.db"),
            isDirectory: false);
        Add(SystemFileKind.Cache,
            Path.Combine(localAppData, "Microsoft", "Windows", "Explorer", "iconcache_*.db"),
            isDirectory: false);

        // ---- Windows Error Reporting queues ---------------------------------
        Add(SystemFileKind.Cache,
            Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"),
            isDirectory: true);
        Add(SystemFileKind.Cache,
            Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"),
            isDirectory: true);
        Add(SystemFileKind.Cache,
            Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"),
            isDirectory: true);
        Add(SystemFileKind.Cache,
            Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
            isDirectory: true);

        // ---- downloaded controls / Delivery Optimization caches -------------
        Add(SystemFileKind.Cache, Path.Combine(windows, "Downloaded Program Files"), isDirectory: true);
        Add(SystemFileKind.Cache,
            Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Local",
                "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
            isDirectory: true);

        // ---- DirectX / shader pre-compilation caches ------------------------
        // %LocalAppData%\D3DSCache; the runtime rebuilds entries on demand.
        Add(SystemFileKind.Cache, Path.Combine(localAppData, "D3DSCache"), isDirectory: true);

        // ---- Prefetch (%SystemRoot%\Prefetch) -------------------------------
        // Windows Prefetch folder — holds *.pf files used to speed up application
        // launches.
        Add(SystemFileKind.Cache, Path.Combine(windows, "Prefetch", "*.pf"), isDirectory: false);

        // ---- old downloads (user Downloads folder) --------------------------
        // Only entries last written more than 90 days ago are listed, to avoid
        // flagging active work.
        Add(SystemFileKind.OldDownloads,
            Path.Combine(userProfile, "Downloads", "*"),
            isDirectory: false,
            matcher: path => IsOlderThan(path, TimeSpan.FromDays(90)));

        // ---- Package Cache (WiX Burn) ---------------------------------------
        // Microsoft installers (Visual C++ Redist, .NET Runtime, SQL Server)
        // cache per-package data here.
        Add(SystemFileKind.Cache, Path.Combine(programData, "Package Cache"), isDirectory: true);

        // ---- drive-relative entries -----------------------------------------
        // Upgrade / servicing leftovers.
        Add(SystemFileKind.DriveLeftover, "Windows.old", isDirectory: true, isDriveRelative: true);
        // Drive-relative patterns carry no root. They are joined to the scanned drive root in
        // ResolvePaths and checked on every drive.
        Add(SystemFileKind.DriveLeftover, "$WINDOWS.~BT", isDirectory: true, isDriveRelative: true);
        Add(SystemFileKind.DriveLeftover, "$WINDOWS.~WS", isDirectory: true, isDriveRelative: true);
        Add(SystemFileKind.DriveLeftover, Path.Combine("ESD", "Download"), isDirectory: true, isDriveRelative: true);

        // chkdsk /f salvage — FOUND.000 … FOUND.999 folders at each drive root.
        Add(SystemFileKind.DriveLeftover, "found.???", isDirectory: true, isDriveRelative: true,
            matcher: path => ChkDskFolderName.IsMatch(Path.GetFileName(path)));

        // chkdsk salvage files — FILE0000.CHK … FILE9999.CHK at the drive root.
        Add(SystemFileKind.DriveLeftover, "FILE????.CHK", isDirectory: false, isDriveRelative: true,
            matcher: path => ChkDskFileName.IsMatch(Path.GetFileName(path)));

        return list;

        void Add(
            SystemFileKind kind,
            string pattern,
            bool isDirectory,
            bool isDriveRelative = false,
            Func<string, bool>? matcher = null) =>
            list.Add(new Location(kind, pattern, isDirectory, isDriveRelative, matcher));
    }

    // ------------------------------------------------------------ scanning / measuring

    /// <summary>
    /// Finds the real items on the drive rooted at <paramref name="rootPath"/> that are
    /// covered by the catalogue, pairing each one with its actual on-disk size.  Patterns
    /// are expanded relative to the root and wildcards are resolved against the filesystem.
    /// </summary>
    public static IEnumerable<(SystemFileKind Kind, string Path, long Bytes)> Find(
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath))
        {
            yield break;
        }

        // Patterns and root are compared after NormalizePath lowercases both, so "C:\Users" and
        // "c:/users" match. A bare root such as "C:" gains a trailing backslash, so "C:" never
        // prefix-matches "C:Foo" forms.
        var normalizedRoot = NormalizePath(rootPath);

        foreach (var location in Build())
        {
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            // Catalogue paths resolved from the current user's folders only count when they sit
            // under this root. For example, %LocalAppData% on C: is skipped when scanning D:\.
            // Drive-relative entries always apply because they are joined to the root.
            var measureIntoRoot =
                location.IsDriveRelative || NormalizePath(location.Pattern).StartsWith(normalizedRoot, StringComparison.Ordinal);
            if (!measureIntoRoot)
            {
                continue;
            }

            // Matches are buffered per location so an exception thrown mid-enumeration still lets
            // the items gathered so far be yielded. A yield cannot appear inside a try block that
            // has a catch clause.
            var paths = new List<(string Path, long Bytes)>();
            try
            {
                foreach (var path in ResolvePaths(location, rootPath))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // The matcher narrows a coarse wildcard. "found.???" also matches "found.abc",
                    // and the regex then keeps only three-digit names.
                    if (location.Matcher is not null && !location.Matcher(path))
                    {
                        continue;
                    }

                    // A null size means the entry vanished or could not be opened. Such items are
                    // dropped rather than reported as zero bytes.
                    var bytes = location.IsDirectory ? SizeOfFolder(path) : SizeOfFile(path);
                    if (bytes is not null)
                    {
                        paths.Add((path, bytes.Value));
                    }
                }
            }
            catch (Exception)
            {
                // report what was collected so far
            }

            foreach (var (path, bytes) in paths)
            {
                yield return (location.Kind, path, bytes);
            }
        }
    }

    /// <summary>
    /// Sum of every space the cleaner would reclaim on the drive rooted at
    /// <paramref name="rootPath"/>: the Recycle Bin and those catalogue-listed
    /// items actually present.
    /// </summary>
    public static long MeasureDrive(string rootPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath))
        {
            return 0;
        }

        long total = 0;

        // [Recycle.Bin] — the OS knows its real size.
        try
        {
            // Negative values from the bin query are clamped to zero so they cannot lower the
            // total.
            var binBytes = MelsaRa.Shared.Lib.Base.FileEx.RecycleBin.Query(rootPath).Item1;
            total += Math.Max(0, binBytes);
        }
        catch (Exception)
        {
            // fall through
        }

        // The Recycle Bin is not in the catalogue, so adding it here does not count it twice.
        // Cancellation stops Find early and returns a partial sum.
        foreach (var (_, _, bytes) in Find(rootPath, cancellationToken))
        {
            total += bytes;
        }

        return total;
    }

    internal static bool IsReparsePoint(FileSystemInfo entry)
    {
        try
        {
            return (entry.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // An entry whose attributes cannot be read is treated as a reparse point, so callers
            // skip it instead of following a possible link.
            return true;
        }
    }

    private static IEnumerable<string> ResolvePaths(Location location, string rootPath)
    {
        var fullPattern = location.IsDriveRelative
            ? Path.Combine(rootPath, location.Pattern)
            : location.Pattern;

        if (fullPattern.IndexOf('*') < 0 && fullPattern.IndexOf('?') < 0)
        {
            var exists = location.IsDirectory
                ? Directory.Exists(fullPattern)
                : File.Exists(fullPattern);
            // A literal path yields at most one result and only when it exists as the kind the
            // location expects. A file named like an expected directory is not returned.
            return exists ? new[] { fullPattern } : [];
        }

        return ExpandWildcards(fullPattern, location.IsDirectory);
    }

    private static IEnumerable<string> ExpandWildcards(string fullPattern, bool isDirectory)
    {
        // A pattern without a root, such as a relative path, expands to nothing.
        var root = Path.GetPathRoot(fullPattern) ?? string.Empty;
        if (string.IsNullOrEmpty(root))
        {
            return [];
        }

        var segments = fullPattern.Substring(root.Length)
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);

        // The frontier holds every directory matched so far. Each segment replaces it with the
        // matches one level deeper, so "User Data\*\Cache" first lists every profile folder and
        // then keeps the ones that contain "Cache". The loop ends early once nothing is left.
        var frontier = new List<string> { root };
        for (var i = 0; i < segments.Length && frontier.Count > 0; i++)
        {
            var segment = segments[i];
            var isLast = i == segments.Length - 1;
            var hasWildcard = segment.IndexOf('*') >= 0 || segment.IndexOf('?') >= 0;

            var next = new List<string>();
            foreach (var dir in frontier)
            {
                try
                {
                    if (hasWildcard)
                    {
                        // Only the last segment can name files, and only for file locations.
                        // Earlier segments always resolve to directories.
                        if (isLast && !isDirectory)
                        {
                            next.AddRange(Directory.GetFiles(dir, segment, SearchOption.TopDirectoryOnly));
                        }
                        else if (isLast)
                        {
                            // Final directory matches that are reparse points are dropped, so a
                            // junction never gets measured or offered as junk.
                            next.AddRange(new DirectoryInfo(dir)
                                .EnumerateDirectories(segment, SearchOption.TopDirectoryOnly)
                                .Where(folder => !IsReparsePoint(folder))
                                .Select(folder => folder.FullName));
                        }
                        else
                        {
                            // Intermediate wildcard segments are not filtered for reparse points.
                            next.AddRange(Directory.GetDirectories(dir, segment, SearchOption.TopDirectoryOnly));
                        }
                    }
                    else
                    {
                        var combined = Path.Combine(dir, segment);
                        // Read as (isLast && !isDirectory) ? File.Exists : Directory.Exists. Every
                        // non-final segment must therefore be an existing directory.
                        if (isLast && !isDirectory ? File.Exists(combined) : Directory.Exists(combined))
                        {
                            next.Add(combined);
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // no access — skip
                }
                catch (IOException)
                {
                    // skip
                }
            }

            frontier = next;
        }

        return frontier;
    }

    // ----------------------------------------------------------------- measurement

    private static long? SizeOfFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A file that disappeared between enumeration and measuring yields null, not zero.
            return info.Exists ? info.Length : null;
        }
        catch
        {
            return null;
        }
    }

    private static long? SizeOfFolder(string path)
    {
        try
        {
            var root = new DirectoryInfo(path);
            if (!root.Exists)
            {
                return null;
            }

            long total = 0;
            // The total accumulates by reference, so files counted before a failure deeper in the
            // tree are kept.
            AddFolderSize(root, ref total);
            return total;
        }
        catch
        {
            return null;
        }
    }

    private static void AddFolderSize(DirectoryInfo directory, ref long total)
    {
        try
        {
            // GetFiles and GetDirectories read the whole listing at once, so one unreadable
            // listing skips that level entirely. The outer catch keeps whatever was already added.
            foreach (var file in directory.GetFiles())
            {
                try
                {
                    total += file.Length;
                }
                catch
                {
                    // unreadable entry — skip
                }
            }

            foreach (var sub in directory.GetDirectories())
            {
                // Junctions and symlinked folders are not descended, which keeps links such as
                // those in Windows.old from being counted twice or looping.
                if (IsReparsePoint(sub))
                {
                    continue;
                }

                try
                {
                    AddFolderSize(sub, ref total);
                }
                catch
                {
                    // subtree unreadable — skip it rather than the whole folder
                }
            }
        }
        catch
        {
            // directory unreadable — the caller reports partial totals
        }
    }

    private static bool IsOlderThan(string path, TimeSpan age)
    {
        try
        {
            if (File.Exists(path))
            {
                // Local time is used on both sides. Ninety days means strictly more than 90 × 24
                // hours since the last write.
                return DateTime.Now - File.GetLastWriteTime(path) > age;
            }

            if (Directory.Exists(path))
            {
                return DateTime.Now - Directory.GetLastWriteTime(path) > age;
            }
        }
        catch
        {
            // unreadable time — treat as not old enough
        }

        // A path that is neither a file nor a directory, or whose time cannot be read, never
        // counts as old, so it is kept out of OldDownloads.
        return false;
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Case is folded with the invariant culture and forward slashes are unified to
        // backslashes. The result is only used for ordinal prefix tests, never for file access.
        var normalized = path.ToLowerInvariant().Replace('/', '\\');
        if (Path.IsPathRooted(normalized) && !normalized.EndsWith("\\", StringComparison.Ordinal))
        {
            var root = Path.GetPathRoot(normalized) ?? string.Empty;
            if (normalized.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                normalized += "\\";
            }
        }

        return normalized;
    }
}
