/*
 * Holds the FileObject items of one listing in a synchronized observable collection and builds
 * them from the file system. FindFiles first tries a prebuilt index; otherwise it enumerates the
 * folder item by item, dropping excluded cloud objects and stopping on cancellation. SetDirectory
 * applies a ready listing, either replacing the items or merging in new names. Static helpers turn
 * the current marked set into collections, lists or sorted path strings, quoting paths that
 * contain spaces.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using CCSWE.Collections.ObjectModel;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskCommander.WinApp.Logic;

public class FileObjectCollection : SynchronizedObservableCollection<FileObject>
{
    public FileObjectCollection()
    {
    }

    public FileObjectCollection(IEnumerable<FileObject> collection) : base(collection)
    {
    }

    /// <summary>
    /// Items are appended as they are found, and nothing is cleared beforehand. When the index
    /// supplies the listing, no enumeration happens.
    /// </summary>
    public void FindFiles(FileObject folder, FileObject.ScanTracker scanTracker)
    {
        // Eine bereits im Voraus eingelesene Ordnerliste (vom Index) schlaegt jede Suche.
        if (MftScanIntegration.TryFindFilesFromIndex(this, folder, scanTracker))
            return;

        // Cloud folders are excluded per item, not just at the roots.
        var applyCloudExcludes = !folder.IsRemote && SharedConfig.UserSettings.CloudFolders.IsExcluded;

        // The using declaration disposes the enumeration when the method returns, including the
        // early return on cancellation.
        using var files = new AbstractFilesDb(folder.AnchorObject, false, FileObject.IsAnyScanRunningOrScheduled);
        while (files.Find() is { } file)
        {
            // Cancellation keeps the items already added and skips the error log below.
            if (scanTracker?.IsCancelled == true)
            {
                return;
            }
            if (applyCloudExcludes && SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(file.FullPath, file.IsDirectory))
            {
                continue;
            }
            var fileObject = new FileObject(file, folder);
            Add(fileObject);
        }

        // An enumeration error is only logged as a warning, and items read before it stay in the
        // collection.
        if (files.Error is { } findError)
            Logging.Internals.Log?.Warning(findError, "Reading {0} failed", folder.FullName);
    }

    /// <summary>
    /// Returns null when the path is not found or is an excluded cloud object. Otherwise it wraps
    /// the found item with the given parent.
    /// </summary>
    public static FileObject? CreateNewFileObjectFromPath(string fullPath, FileObject parentFolder)
    {
        var file = AbstractFiles.FindOneFile(fullPath, parentFolder.AnchorObject, false);
        if (file is null)
        {
            return null;
        }
        if (SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(fullPath, file.IsDirectory))
        {
            return null;
        }
        return new FileObject(file, parentFolder);
    }

    /// <summary>
    /// Returns the full paths of the native listing. It gives an empty list for an empty folder,
    /// and null for a null path or any exception.
    /// </summary>
    public static List<string>? FindFiles(string path)
    {
        try
        {
            if (path is null)
            {
                return null;
            }
            var files = new List<string>();
            using NativeFiles nativeFiles = new NativeFiles(path, false);
            while (nativeFiles.Find() is { } file)
            {
                files.Add(file.FullPath);
            }
            return files;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes a fresh listing of the folder. With <paramref name="keepSizes"/> (the listing only has
    /// placeholders without sizes) the items there stay as they are and only entries not there yet
    /// are added; otherwise the listing replaces the items.
    /// </summary>
    public void SetDirectory(List<FileObject> entries, bool keepSizes)
    {
        if (!keepSizes)
        {
            ReplaceAll(entries);
            return;
        }
        // Names are compared case-insensitively, and duplicates within entries are dropped too.
        // Example: with a.txt present, the entries A.TXT, b and B add only b.
        var present = new HashSet<string>(this.Select(p => p.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        foreach (FileObject entry in entries)
        {
            if (present.Add(entry.Name ?? string.Empty))
                Add(entry);
        }
    }

    /// <summary>
    /// Sums over the direct items only, each of which supplies its own count.
    /// </summary>
    public long FileCount => this.Sum(p => p.FileCount);

    public long Size => this.Sum(p => p.Size);

    /// <summary>
    /// With the default, only explicitly marked items are returned. Passing false also adds the
    /// loaded descendants of marked folders.
    /// </summary>
    public static FileObjectCollection GetMarkedFiles(bool skipMarkedChildren = true)
    {
        if (!skipMarkedChildren)
        {
            // Explicitly selected items plus those reached via a selected folder.
            return MarkedSet.Instance.ExpandToLoadedDescendants();
        }
        // Shallow: explicitly selected items only.
        var result = new FileObjectCollection();
        foreach (var item in MarkedSet.Instance.Items)
        {
            result.Add(item);
        }
        return result;
    }

    public static List<string> GetPaths(IEnumerable<FileObject> fileObjects, bool pathEnclosed = false)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        using (var enumerator = fileObjects.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var current = enumerator.Current;
                // Roots, sub-roots and computer nodes are skipped, as are items whose path is
                // null.
                if (!current.IsSubRoot && !current.IsComputer && !current.IsRoot)
                {
                    string fullPath = current.FullPath;
                    if (fullPath is not null)
                    {
                        pairs.Add(new KeyValuePair<string, string>(fullPath, (pathEnclosed ? EnclosePath(fullPath, current.IsFolder) : fullPath)));
                    }
                }
            }
        }
        // Sorting uses the raw path as the key, so quotes and trailing separators do not change
        // the order. Example: C:\b and "C:\a x" come out as "C:\a x", then C:\b.
        pairs.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.CurrentCultureIgnoreCase));
        var paths = new List<string>(pairs.Count);
        foreach (var pair in pairs)
        {
            paths.Add(pair.Value);
        }
        return paths;
    }

    private static string EnclosePath(string path, bool isFolder)
    {
        // Folders get a trailing separator. If that helper returns null, the plain path is used.
        var pathSuffix = isFolder ? FileOps.AddMissingDirectorySeparator(path) : path;
        if (pathSuffix is null)
        {
            pathSuffix = path;
        }
        var pathSuffix2 = pathSuffix;
        // Quotes are added only for a space after the first character. C:\a b.txt becomes "C:\a
        // b.txt", while C:\ab.txt, or a path starting with a space, stays as it is.
        if (pathSuffix2.IndexOf(' ') <= 0)
        {
            return pathSuffix2;
        }
        return "\"" + pathSuffix2 + "\"";
    }

    /// <summary>
    /// Gives the same selection as GetMarkedFiles, but as a plain list.
    /// </summary>
    public static List<FileObject> GetMarkedFileObjects(bool skipMarkedChildren = true)
    {
        if (!skipMarkedChildren)
        {
            // Delete/compare/scan use the full selection: explicit + things reached via a selected folder.
            return MarkedSet.Instance.ExpandToLoadedDescendantsList();
        }
        var result = new List<FileObject>();
        foreach (var item in MarkedSet.Instance.Items)
        {
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// The paths always come back enclosed and sorted by GetPaths.
    /// </summary>
    public static List<string> GetPathsOfMarkedFiles(bool skipMarkedChildren = true)
    {
        return GetPaths(GetMarkedFileObjects(skipMarkedChildren), true);
    }
}
