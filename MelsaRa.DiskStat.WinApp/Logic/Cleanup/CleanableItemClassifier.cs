/*
 * Finds files and folders beneath a chosen root that can be cleaned up, using a fixed list of path
 * patterns built once in the constructor. Each pattern is tagged with a category, a risk level and
 * a description. A scan first drops the patterns whose path lies outside the root. It then
 * resolves each remaining pattern either as a direct path or by expanding its first wildcard
 * segment, and builds an item holding the size, file count and last-write time. An item is kept
 * only if the pattern's optional extra test also passes. One scan form collects items into a list;
 * the other hands each item to a callback as it is found and stops between items when cancelled.
 * Errors are swallowed at every level, so one unreadable path does not end the scan.
 */
using MelsaRa.DiskStat.WinApp.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskStat.WinApp.Logic.Cleanup;

/// <summary>
/// Each scan reads the disk afresh; the only state kept between scans is the pattern list built in
/// the constructor.
/// </summary>
public class CleanableItemClassifier
{
    /// <summary>
    /// Only read after construction; its order sets the order in which items are found and the
    /// steps of the progress percentages.
    /// </summary>
    private readonly List<CleanableItemPattern> _patterns = new();

    public CleanableItemClassifier()
    {
        InitializePatterns();
    }

    /// <summary>
    /// Adds the patterns in a fixed order. Absolute patterns later pass IsPatternInScope only when
    /// the scan root contains them, so most apply only to a root such as the system drive or the
    /// user profile.
    /// </summary>
    private void InitializePatterns()
    {
        // Get common system paths
        var tempPath = Path.GetTempPath();
        // These folders are resolved once at construction, so every pattern holds an absolute path
        // for the current user and machine, except the recycle bin, log and Thumbs.db patterns,
        // which are relative to the scanned root.
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // windowsPath2 holds the all-users application data folder (CommonApplicationData), which
        // is the base of the error report and package cache patterns.
        var windowsPath2 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // 1. Temporary Files
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.TemporaryFiles,
            RiskLevel = RiskLevel.Safe,
            PathPattern = Path.Combine(tempPath, "*"),
            IsDirectory = false,
            Description = Resources.CleanupCategory_TemporaryFiles_Description
        });

        // Only files directly in the temp folders are listed; their subfolders are never searched,
        // because file patterns are matched one folder level deep.
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.TemporaryFiles,
            RiskLevel = RiskLevel.Safe,
            PathPattern = Path.Combine(windowsPath, "Temp", "*"),
            IsDirectory = false,
            Description = Resources.CleanupCategory_TemporaryFiles_Description
        });

        // 2. Browser Cache
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.BrowserCache,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(localAppData, "Google", "Chrome", "User Data", "*", "Cache"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_BrowserCache_Description
        });

        // The '*' segment is expanded to each folder under Profiles, and cache2 is appended to
        // each one; a folder without cache2 produces no item.
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.BrowserCache,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles", "*", "cache2"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_BrowserCache_Description
        });

        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.BrowserCache,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "*", "Cache"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_BrowserCache_Description
        });

        // 3. Windows Update Files
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.WindowsUpdateFiles,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(windowsPath, "SoftwareDistribution", "Download"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_WindowsUpdateFiles_Description
        });

        // 4. Recycle Bin
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.RecycleBin,
            RiskLevel = RiskLevel.Medium,
            PathPattern = "$Recycle.Bin",
            IsDirectory = true,
            Description = Resources.CleanupCategory_RecycleBin_Description
        });

        // 5. Log Files
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.LogFiles,
            RiskLevel = RiskLevel.Safe,
            PathPattern = "*.log",
            IsDirectory = false,
            CustomMatcher = path => IsOlderThan(path, TimeSpan.FromDays(30)),
            Description = Resources.CleanupCategory_LogFiles_Description
        });

        // 6. Memory Dump Files
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.MemoryDumps,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(windowsPath, "MEMORY.DMP"),
            IsDirectory = false,
            Description = Resources.CleanupCategory_MemoryDumps_Description
        });

        // Only .dmp files directly in Minidump match, while MEMORY.DMP above has no wildcard and
        // is found by a plain existence check.
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.MemoryDumps,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(windowsPath, "Minidump", "*.dmp"),
            IsDirectory = false,
            Description = Resources.CleanupCategory_MemoryDumps_Description
        });

        // 7. Thumbnail Cache
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.ThumbnailCache,
            RiskLevel = RiskLevel.Safe,
            PathPattern = "Thumbs.db",
            IsDirectory = false,
            Description = Resources.CleanupCategory_ThumbnailCache_Description
        });

        // Here the wildcard sits inside a file name, so the search pattern is 'thumbcache_*.db'
        // applied to the Explorer folder.
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.ThumbnailCache,
            RiskLevel = RiskLevel.Safe,
            PathPattern = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer", "thumbcache_*.db"),
            IsDirectory = false,
            Description = Resources.CleanupCategory_ThumbnailCache_Description
        });

        // 8. Error Reports
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.ErrorReports,
            RiskLevel = RiskLevel.Safe,
            PathPattern = Path.Combine(windowsPath2, "Microsoft", "Windows", "WER", "ReportQueue"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_ErrorReports_Description
        });

        // 9. Downloaded Program Files
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.DownloadedProgramFiles,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(windowsPath, "Downloaded Program Files"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_DownloadedProgramFiles_Description
        });

        // 10. Delivery Optimization
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.DeliveryOptimization,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(windowsPath, "ServiceProfiles", "NetworkService", "AppData", "Local",
                "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_DeliveryOptimization_Description
        });

        // 11. Prefetch Files
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.PrefetchFiles,
            RiskLevel = RiskLevel.Medium,
            PathPattern = Path.Combine(windowsPath, "Prefetch", "*.pf"),
            IsDirectory = false,
            Description = Resources.CleanupCategory_PrefetchFiles_Description
        });

        // 12. Old Downloads
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.OldDownloads,
            RiskLevel = RiskLevel.Medium,
            PathPattern = Path.Combine(userProfilePath, "Downloads", "*"),
            IsDirectory = false,
            CustomMatcher = path => IsOlderThan(path, TimeSpan.FromDays(90)),
            Description = Resources.CleanupCategory_OldDownloads_Description
        });

        // 13. Package Cache
        _patterns.Add(new CleanableItemPattern
        {
            Category = CleanableItemCategory.PackageCache,
            RiskLevel = RiskLevel.Low,
            PathPattern = Path.Combine(windowsPath2, "Package Cache"),
            IsDirectory = true,
            Description = Resources.CleanupCategory_PackageCache_Description
        });
    }

    // Helper method to check if a file is older than a specified time
    private bool IsOlderThan(string path, TimeSpan age)
    {
        // Age runs from the local last-write time to now, and the test is strictly greater: a file
        // last written 31 days ago passes a 30-day limit, but one written exactly 30 days ago does
        // not.
        try
        {
            if (File.Exists(path))
            {
                var lastWriteTime = File.GetLastWriteTime(path);
                return DateTime.Now - lastWriteTime > age;
            }
            else if (Directory.Exists(path))
            {
                var lastWriteTime = Directory.GetLastWriteTime(path);
                return DateTime.Now - lastWriteTime > age;
            }
        }
        catch
        {
            // If we can't access the file/directory, skip it
        }

        // A missing path and any access error both count as not old, so the pattern rejects them.
        return false;
    }

    /// <summary>
    ///     Scan a file system tree to find cleanable items
    /// </summary>
    /// <param name="rootPath">The root path to scan</param>
    /// <param name="progressCallback">Optional callback for reporting progress</param>
    /// <returns>List of items that can be cleaned up</returns>
    public List<CleanableItem> ScanForCleanableItems(string rootPath, Action<int, string> progressCallback = null)
    {
        var cleanableItems = new List<CleanableItem>();

        // A null, empty or nonexistent root gives an empty list and triggers no progress callbacks
        // at all.
        if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath))
            return cleanableItems;

        // Normalize the root path for comparison
        var normalizedRootPath = NormalizePath(rootPath);

        // processedPatterns counts both the skipped and the searched patterns, so the percentages
        // step evenly across the whole list.
        var processedPatterns = 0;
        var totalPatterns = _patterns.Count;

        // Process each cleanup pattern that falls within the root path
        foreach (var pattern in _patterns)
        {
            try
            {
                // Skip patterns that are outside the specified root path
                if (!IsPatternInScope(pattern, normalizedRootPath))
                {
                    // A pattern outside the scope still counts toward progress, but nothing is
                    // reported to the callback for it.
                    processedPatterns++;
                    continue;
                }

                // Progress is reported before the pattern is searched, so the value is the share
                // already done. With 18 patterns, the tenth reports 9 * 100 / 18 = 50, and integer
                // division truncates.
                progressCallback?.Invoke(processedPatterns * 100 / totalPatterns, pattern.Description);

                // The raw root, not the lowercased one, is combined with relative patterns, so
                // paths found under it keep the caller's casing.
                var items = FindMatchingItems(pattern, rootPath);
                // Paths are not de-duplicated across patterns. With the user temp folder as root,
                // a .log file there is listed by the temp pattern and, once it is older than 30
                // days, again by the log pattern.
                cleanableItems.AddRange(items);
            }
            catch (Exception)
            {
                // Continue with other patterns
            }

            // This line is reached after a success and after a swallowed exception, so a failing
            // pattern still advances progress.
            processedPatterns++;
        }

        // This is sent even when no pattern was in scope or every pattern failed.
        progressCallback?.Invoke(100, Resources.CleanupScan_Complete);

        return cleanableItems;
    }

    /// <summary>
    ///     Scan a file system tree to find cleanable items with cancellation support and progressive discovery
    /// </summary>
    /// <param name="rootPath">The root path to scan</param>
    /// <param name="progressCallback">Optional callback for reporting progress</param>
    /// <param name="itemFoundCallback">Optional callback for reporting found items as they are discovered</param>
    /// <param name="cancellationToken">Cancellation token to stop scanning</param>
    public void ScanForCleanableItems(string rootPath, Action<int, string> progressCallback,
        Action<CleanableItem> itemFoundCallback, System.Threading.CancellationToken cancellationToken = default)
    {
        // A missing root returns with no callbacks at all, not even the final 100.
        if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath))
            return;

        // Normalize the root path for comparison
        var normalizedRootPath = NormalizePath(rootPath);

        var processedPatterns = 0;
        var totalPatterns = _patterns.Count;

        // Process each cleanup pattern that falls within the root path
        foreach (var pattern in _patterns)
        {
            // The token is checked before each pattern and again before each listed entry in the
            // wildcard search, so a stop takes effect between items. A directory whose size is
            // already being summed still finishes its full walk.
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                // Skip patterns that are outside the specified root path
                if (!IsPatternInScope(pattern, normalizedRootPath))
                {
                    processedPatterns++;
                    continue;
                }

                progressCallback?.Invoke(processedPatterns * 100 / totalPatterns, pattern.Description);

                // Items reach itemFoundCallback as soon as they are built, so the caller sees
                // results before the scan ends; nothing is gathered here.
                FindMatchingItems(pattern, rootPath, itemFoundCallback, cancellationToken);
            }
            catch (Exception)
            {
                // Continue with other patterns
            }

            processedPatterns++;
        }

        // After cancellation the final 100 and the completion message are withheld, so a stopped
        // scan ends on its last partial percentage.
        if (!cancellationToken.IsCancellationRequested)
            progressCallback?.Invoke(100, Resources.CleanupScan_Complete);
    }

    /// <summary>
    /// Chooses between wildcard expansion and a direct existence check. Only
    /// UnauthorizedAccessException is caught here; other errors reach the scan loop, which drops
    /// the rest of this pattern and moves on.
    /// </summary>
    private List<CleanableItem> FindMatchingItems(CleanableItemPattern pattern, string rootPath)
    {
        var items = new List<CleanableItem>();

        try
        {
            // Handle wildcard patterns differently
            if (pattern.PathPattern.Contains("*"))
            {
                items.AddRange(FindWildcardMatches(pattern, rootPath));
            }
            else
            {
                // For direct paths, just check if they exist; a relative one lies in the root
                var path = Path.Combine(rootPath, pattern.PathPattern);
                // IsDirectory decides which kind of entry must exist: a file at a directory
                // pattern's path, or a folder at a file pattern's path, yields nothing.
                if (pattern.IsDirectory && Directory.Exists(path))
                {
                    var directoryInfo = CreateCleanableItemFromDirectory(path, pattern.Category,
                        pattern.RiskLevel, pattern.Description);
                    // The item is built before CustomMatcher runs, and for a directory that
                    // includes the full recursive size count, so a directory the matcher rejects
                    // still costs the whole walk.
                    if (directoryInfo != null && (pattern.CustomMatcher == null ||
                                                  pattern.CustomMatcher(path)))
                        items.Add(directoryInfo);
                }
                else if (!pattern.IsDirectory && File.Exists(path))
                {
                    var fileInfo = CreateCleanableItemFromFile(path, pattern.Category, pattern.RiskLevel,
                        pattern.Description);
                    if (fileInfo != null && (pattern.CustomMatcher == null ||
                                             pattern.CustomMatcher(path)))
                        items.Add(fileInfo);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Skip inaccessible paths
        }

        return items;
    }

    /// <summary>
    /// Makes the same choice as the list version, but each accepted item goes to itemFoundCallback,
    /// which may be null, and every exception is swallowed here instead of reaching the scan loop.
    /// </summary>
    private void FindMatchingItems(CleanableItemPattern pattern, string rootPath, Action<CleanableItem> itemFoundCallback,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // Handle wildcard patterns differently
            if (pattern.PathPattern.Contains("*"))
            {
                FindWildcardMatches(pattern, rootPath, itemFoundCallback, cancellationToken);
            }
            else
            {
                // For direct paths, just check if they exist; a relative one lies in the root
                var path = Path.Combine(rootPath, pattern.PathPattern);
                if (pattern.IsDirectory && Directory.Exists(path))
                {
                    var directoryInfo = CreateCleanableItemFromDirectory(path, pattern.Category,
                        pattern.RiskLevel, pattern.Description);
                    if (directoryInfo != null && (pattern.CustomMatcher == null ||
                                                  pattern.CustomMatcher(path)))
                        itemFoundCallback?.Invoke(directoryInfo);
                }
                else if (!pattern.IsDirectory && File.Exists(path))
                {
                    var fileInfo = CreateCleanableItemFromFile(path, pattern.Category, pattern.RiskLevel,
                        pattern.Description);
                    if (fileInfo != null && (pattern.CustomMatcher == null ||
                                             pattern.CustomMatcher(path)))
                        itemFoundCallback?.Invoke(fileInfo);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Skip inaccessible paths
        }
        catch (Exception)
        {
            // Continue
        }
    }

    /// <summary>
    /// Expands the first '*' segment one level deep. Directory patterns list the matching
    /// subfolders and append the remainder to each. File patterns list only the matching files in
    /// the base folder, never those in subfolders.
    /// </summary>
    private List<CleanableItem> FindWildcardMatches(CleanableItemPattern pattern, string rootPath)
    {
        var items = new List<CleanableItem>();

        try
        {
            // The pattern splits at its wildcard segment. Example: "...\Prefetch\*.pf" gives base
            // "...\Prefetch" and search "*.pf"; segments after the wildcard are appended to each
            // match. A pattern with no directory part, like "*.log", has the scanned root as base.
            SplitWildcardPattern(Path.Combine(rootPath, pattern.PathPattern), out var basePath, out var searchPattern, out var remainder);

            // A pattern whose base folder is absent, such as Chrome's User Data folder on a
            // machine without it, yields an empty list.
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
                return items;

            if (pattern.IsDirectory)
            {
                // Find matching directories
                var directories = Directory.GetDirectories(basePath, searchPattern, SearchOption.TopDirectoryOnly);
                foreach (var match in directories)
                {
                    // For ...\Profiles\*\cache2 the base is ...\Profiles, the search is '*' and
                    // the remainder is 'cache2', so a folder named abc.default becomes
                    // ...\Profiles\abc.default\cache2. A folder lacking cache2 makes the create
                    // step return null, and the folder is skipped.
                    var dir = string.IsNullOrEmpty(remainder) ? match : Path.Combine(match, remainder);
                    var directoryInfo = CreateCleanableItemFromDirectory(dir, pattern.Category, pattern.RiskLevel,
                        pattern.Description);
                    if (directoryInfo != null && (pattern.CustomMatcher == null || pattern.CustomMatcher(dir)))
                        items.Add(directoryInfo);
                }
            }
            else
            {
                // Find matching files
                var files = Directory.GetFiles(basePath, searchPattern, SearchOption.TopDirectoryOnly);
                // The remainder is not used for file patterns; every file pattern here ends in its
                // wildcard segment, so the remainder would be empty anyway.
                foreach (var file in files)
                {
                    var fileInfo = CreateCleanableItemFromFile(file, pattern.Category, pattern.RiskLevel,
                        pattern.Description);
                    // For old downloads and log files, CustomMatcher reads the last-write time
                    // from disk again. For example, a download last written 100 days ago passes
                    // the 90-day limit.
                    if (fileInfo != null && (pattern.CustomMatcher == null || pattern.CustomMatcher(file)))
                        items.Add(fileInfo);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Skip inaccessible paths
        }
        catch (Exception)
        {
            // Continue
        }

        // An error while listing ends the expansion, but any items added before the error are
        // still returned.
        return items;
    }

    /// <summary>
    /// Callback twin of the method above, with the same split and matching. It checks the token
    /// before each listed entry, though GetDirectories or GetFiles finishes the whole listing
    /// before the first check.
    /// </summary>
    private void FindWildcardMatches(CleanableItemPattern pattern, string rootPath, Action<CleanableItem> itemFoundCallback,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            SplitWildcardPattern(Path.Combine(rootPath, pattern.PathPattern), out var basePath, out var searchPattern, out var remainder);

            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
                return;

            if (pattern.IsDirectory)
            {
                // Find matching directories
                var directories = Directory.GetDirectories(basePath, searchPattern, SearchOption.TopDirectoryOnly);
                foreach (var match in directories)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var dir = string.IsNullOrEmpty(remainder) ? match : Path.Combine(match, remainder);
                    var directoryInfo = CreateCleanableItemFromDirectory(dir, pattern.Category, pattern.RiskLevel,
                        pattern.Description);
                    if (directoryInfo != null && (pattern.CustomMatcher == null || pattern.CustomMatcher(dir)))
                        itemFoundCallback?.Invoke(directoryInfo);
                }
            }
            else
            {
                // Find matching files
                var files = Directory.GetFiles(basePath, searchPattern, SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var fileInfo = CreateCleanableItemFromFile(file, pattern.Category, pattern.RiskLevel,
                        pattern.Description);
                    if (fileInfo != null && (pattern.CustomMatcher == null || pattern.CustomMatcher(file)))
                        itemFoundCallback?.Invoke(fileInfo);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Skip inaccessible paths
        }
        catch (Exception)
        {
            // Continue
        }
    }

    /// <summary>
    /// Requires at least one segment containing '*', and callers test for one first; with none,
    /// index is -1 and segments[index] throws. Splitting uses only the platform separator, and only
    /// the first wildcard segment is expanded, so a wildcard left in the remainder stays literal.
    /// </summary>
    private static void SplitWildcardPattern(string pathPattern, out string basePath, out string searchPattern,
        out string remainder)
    {
        var separator = Path.DirectorySeparatorChar.ToString();
        var segments = pathPattern.Split(Path.DirectorySeparatorChar);
        var index = Array.FindIndex(segments, s => s.Contains("*"));
        // Taking the parent of the path up to and including the wildcard gives the folder before
        // it and keeps a drive root's separator. For root C:\ and '*.log', the segments are 'C:'
        // and '*.log', the join is C:\*.log and the base is C:\, while joining only the earlier
        // segments would give 'C:'.
        basePath = Path.GetDirectoryName(string.Join(separator, segments.Take(index + 1))) ?? string.Empty;
        searchPattern = segments[index];
        remainder = string.Join(separator, segments.Skip(index + 1));
    }

    /// <summary>
    /// Returns null instead of throwing when the file is gone or unreadable, so callers just skip
    /// it; the size passed is FileInfo.Length in bytes.
    /// </summary>
    private CleanableItem CreateCleanableItemFromFile(string filePath, CleanableItemCategory category,
        RiskLevel riskLevel, string description)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return null;

            return new CleanableItem(filePath, fileInfo.Length, category, riskLevel, false)
            {
                Description = description,
                FileCount = 1,
                LastModified = fileInfo.LastWriteTime
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Works like the file version but sizes the whole tree first; a directory that has vanished or
    /// that fails returns null.
    /// </summary>
    private CleanableItem CreateCleanableItemFromDirectory(string dirPath, CleanableItemCategory category,
        RiskLevel riskLevel, string description)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(dirPath);
            if (!directoryInfo.Exists)
                return null;

            long totalSize = 0;
            long fileCount = 0;
            // Both totals start at zero and are filled by the recursive walk. A folder with files
            // of 10 and 20 bytes and a subfolder holding one 5-byte file gives totalSize 35 and
            // fileCount 3.
            CalculateDirectorySize(directoryInfo, ref totalSize, ref fileCount);

            return new CleanableItem(dirPath, totalSize, category, riskLevel, true)
            {
                Description = description,
                FileCount = fileCount,
                LastModified = directoryInfo.LastWriteTime
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first walk that adds file lengths and counts into the caller's ref accumulators.
    /// Failures are swallowed per file, per subfolder and per folder listing, so unreadable parts
    /// just leave the totals short instead of ending the walk.
    /// </summary>
    private void CalculateDirectorySize(DirectoryInfo directory, ref long totalSize, ref long fileCount)
    {
        try
        {
            // Add size of files in this directory
            foreach (var file in directory.GetFiles())
                try
                {
                    totalSize += file.Length;
                    fileCount++;
                }
                catch
                {
                    // Skip files we can't access
                }

            // Recursively process subdirectories
            foreach (var subDir in directory.GetDirectories())
                try
                {
                    CalculateDirectorySize(subDir, ref totalSize, ref fileCount);
                }
                catch
                {
                    // Skip directories we can't access
                }
        }
        catch
        {
            // Skip directories we can't enumerate
        }
    }

    /// <summary>
    ///     Get total cleanable size from a collection of items
    /// </summary>
    public long GetTotalSize(IEnumerable<CleanableItem> items)
    {
        // Empty input gives 0. Enumerable.Sum over long uses checked arithmetic, so a total beyond
        // long.MaxValue throws OverflowException.
        return items.Sum(item => item.SizeOnDisk);
    }

    /// <summary>
    ///     Get cleanable size grouped by category
    /// </summary>
    public Dictionary<CleanableItemCategory, long> GetSizeByCateogry(IEnumerable<CleanableItem> items)
    {
        // Only categories present in the items get a key, and empty input gives an empty
        // dictionary. For example, BrowserCache items of 100 and 50 and one LogFiles item of 10
        // give BrowserCache 150 and LogFiles 10.
        return items.GroupBy(item => item.Category)
            .ToDictionary(g => g.Key, g => g.Sum(item => item.SizeOnDisk));
    }

    /// <summary>
    ///     Normalizes a path for consistent comparison, handling drive root paths properly
    /// </summary>
    private string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        // Convert to lowercase for case-insensitive comparison
        var normalized = path.ToLowerInvariant().Replace('/', '\\');

        // Special handling for drive root paths like "C:" to be "C:\"
        if (Path.IsPathRooted(normalized) && !normalized.EndsWith("\\"))
        {
            var root = Path.GetPathRoot(normalized) ?? string.Empty;
            // Only a bare drive gets a separator. 'C:' lowercases to 'c:' and its trimmed root is
            // also 'c:', so the result is 'c:\'. 'D:\Data' becomes 'd:\data' and stays without
            // one, because its root 'd:\' trims to 'd:', which differs.
            if (normalized.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                normalized += "\\";
        }

        return normalized;
    }

    /// <summary>
    ///     Determines if a cleanup pattern falls within the specified root path scope
    /// </summary>
    private bool IsPatternInScope(CleanableItemPattern pattern, string normalizedRootPath)
    {
        if (string.IsNullOrEmpty(pattern.PathPattern))
            return false;

        // Normalize both paths for comparison; a relative pattern lies in the root
        var patternPath = Path.Combine(normalizedRootPath, pattern.PathPattern);
        // Path.Combine returns an absolute pattern unchanged and puts a relative one under the
        // root. Relative patterns such as '$Recycle.Bin' therefore always pass the prefix test,
        // while absolute ones pass only when they lie under the root.
        var normalizedPattern = NormalizePath(patternPath);

        // For wildcard patterns, check the directory part only
        if (pattern.PathPattern.Contains("*"))
        {
            var basePath = Path.GetDirectoryName(patternPath) ?? string.Empty;
            normalizedPattern = NormalizePath(basePath);
        }

        // Check if the pattern path starts with the root path (meaning it's within scope)
        var isInScope = normalizedPattern.StartsWith(normalizedRootPath);

        return isInScope;
    }

    /// <summary>
    /// One cleanup rule. PathPattern is absolute or relative to the scan root and may contain '*',
    /// of which only the first segment holding one is expanded. IsDirectory chooses folder or file
    /// matching, and CustomMatcher, when set, must also return true for a match to be kept.
    /// </summary>
    private class CleanableItemPattern
    {
        public CleanableItemCategory Category { get; set; }
        public RiskLevel RiskLevel { get; set; }
        public string PathPattern { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Null means every existing match is accepted; when set, it receives the full path of the
        /// candidate.
        /// </summary>
        public Func<string, bool> CustomMatcher { get; set; }
    }
}
