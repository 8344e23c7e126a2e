/*
 * Totals the files, folders and file types under a path and ranks the largest files, folders and
 * extensions, timing the whole run. The NTFS Master File Table is read directly only for an
 * elevated scan of a fixed NTFS drive root; a null result from that tier sends the scan to a
 * parallel recursive directory walk of the same path. Both tiers fill the same result shape:
 * counts, byte and allocated-size totals, and top lists cut to topCount. Cancellation is rethrown
 * from either tier instead of triggering the fallback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaRa.DiskCommander.LibEngine.MftScan;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic.Cli
{
    public static class CliScanner
    {
        /// <summary>
        /// NTFS keeps the volume's root directory at MFT record 5; it is left out of the counts and
        /// of the largest-folder list.
        /// </summary>
        private const ulong RootDirectoryFrn = 5;

        /// <summary>
        /// Scans a directory tree and aggregates file, folder and file type totals.
        /// </summary>
        public static CliScanResult Scan(string path, int topCount, CancellationToken cancellationToken = default)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string fullPath = Path.GetFullPath(path);

            // A failed or ineligible MFT attempt still counts toward Elapsed, because the
            // stopwatch started before it.
            CliScanResult result = TryScanViaMft(fullPath, topCount, cancellationToken)
                ?? ScanViaEnumeration(fullPath, topCount, cancellationToken);

            watch.Stop();
            result.Elapsed = watch.Elapsed;
            return result;
        }

        // ------------------------------------------------------------------
        // Tier 1: NTFS Master File Table fast path (elevated + fixed NTFS drive root)
        // ------------------------------------------------------------------

        private static CliScanResult? TryScanViaMft(string fullPath, int topCount, CancellationToken cancellationToken)
        {
            try
            {
                if (!MftScanIntegration.IsElevated)
                    return null;

                // "C:\" trims to "C:" and qualifies; "C:\Users" or "\\server\share" fail the
                // length or colon test, so only a whole drive letter takes this path.
                string root = fullPath.TrimEnd('\\', '/');
                if (root.Length != 2 || root[1] != ':')
                    return null;

                DriveInfo drive = new DriveInfo(root);
                // Drives that are not ready, removable or network drives, and non-NTFS formats
                // return null and go to enumeration.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed || !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                    return null;

                MftScanner scanner = new MftScanner();
                MftScanResult mft = scanner.Scan(root, cancellationToken, null);
                return BuildFromMft(mft, topCount);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so a cancelled scan stops instead of restarting as a full enumeration.
                throw;
            }
            catch (MftScanException ex)
            {
                // An MftScanException is logged at info level and any other exception as an error;
                // both return null, which triggers the fallback.
                Shared.Lib.Base.Logging.Internals.Log?.Info("CLI: MFT scan unavailable ({0}), falling back to enumeration: {1}", ex.Kind, ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error("CliScanner.TryScanViaMft", ex);
                return null;
            }
        }

        /// <summary>
        /// Turns the raw MFT entries into the result, taking file sizes from entries and folder
        /// sizes from the scanner's per-FRN folder totals.
        /// </summary>
        private static CliScanResult BuildFromMft(MftScanResult mft, int topCount)
        {
            CliScanResult result = new CliScanResult { Root = mft.VolumeRoot, UsedMftFastScan = true };

            List<CliEntry> files = new List<CliEntry>();
            Dictionary<string, (long Bytes, long OnDisk, long Count)> types = new Dictionary<string, (long, long, long)>(StringComparer.OrdinalIgnoreCase);

            foreach (MftEntry entry in mft.Entries)
            {
                // The root and NTFS metafiles are skipped before counting, so they add to neither
                // the directory nor the file count.
                if (entry.Frn == RootDirectoryFrn)
                    continue;
                if (mft.IsMetafile(entry))
                    continue;

                if (entry.IsDirectory)
                {
                    result.DirectoryCount++;
                    continue;
                }

                result.FileCount++;
                // Reparse points still count as files but add no size and never appear in the
                // largest-file or type lists.
                if (entry.IsReparsePoint)
                    continue;

                result.TotalSize += entry.Size;
                result.TotalSizeOnDisk += entry.AllocatedSize;

                files.Add(new CliEntry(mft.GetFullPath(entry), entry.Size, entry.AllocatedSize, entry.LastWriteTimeUtc.ToLocalTime()));

                string ext = Path.GetExtension(entry.Name);
                // "Report.PDF" becomes ".pdf"; a name with no extension, such as "Makefile", is
                // grouped under "(none)".
                ext = string.IsNullOrEmpty(ext) ? "(none)" : ext.ToLowerInvariant();
                // On a missing key t stays (0, 0, 0), so a first file gives (Size, AllocatedSize,
                // 1).
                types.TryGetValue(ext, out (long Bytes, long OnDisk, long Count) t);
                types[ext] = (t.Bytes + entry.Size, t.OnDisk + entry.AllocatedSize, t.Count + 1);
            }

            // A topCount of zero or less leaves every top list empty.
            result.LargestFiles = files.OrderByDescending(f => f.Size).Take(topCount).ToList();
            result.FileTypes = types
                .Select(t => new CliTypeEntry(t.Key, t.Value.Bytes, t.Value.OnDisk, t.Value.Count))
                .OrderByDescending(t => t.Size)
                .Take(topCount)
                .ToList();

            Dictionary<ulong, MftFolderTotals> folderTotals = mft.ComputeFolderTotals();
            // FRNs that FromFrn does not resolve to a valid entry are dropped before ranking, and
            // the root's own total is excluded.
            result.LargestFolders = folderTotals
                .Where(kv => kv.Key != RootDirectoryFrn && mft.FromFrn(kv.Key).IsValid)
                .OrderByDescending(kv => kv.Value.Size)
                .Take(topCount)
                .Select(kv =>
                {
                    MftEntry entry = mft.FromFrn(kv.Key);
                    return new CliEntry(mft.GetFullPath(entry), kv.Value.Size, kv.Value.AllocatedSize, entry.LastWriteTimeUtc.ToLocalTime());
                })
                .ToList();

            return result;
        }

        // ------------------------------------------------------------------
        // Fallback: parallel recursive NativeFiles enumeration
        // ------------------------------------------------------------------

        private static CliScanResult ScanViaEnumeration(string fullPath, int topCount, CancellationToken cancellationToken)
        {
            // Root here is the full path as given, not a volume root.
            CliScanResult result = new CliScanResult { Root = fullPath };

            // Concurrent collections and Interlocked counters are needed because Walk runs on
            // several threads at once through Parallel.For.
            ConcurrentBag<CliEntry> files = new ConcurrentBag<CliEntry>();
            ConcurrentDictionary<string, (long Bytes, long OnDisk, long Count)> types = new ConcurrentDictionary<string, (long, long, long)>(StringComparer.OrdinalIgnoreCase);
            ConcurrentDictionary<string, long[]> folderSizes = new ConcurrentDictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            long fileCount = 0, directoryCount = 0, totalSize = 0, totalOnDisk = 0, errors = 0;

            // Returns {size, onDisk} for everything under 'directory', recording each
            // directory's own total into folderSizes.
            long[] Walk(string directory)
            {
                // Checked on entry to each directory, so cancellation ends the walk by exception
                // at the next folder.
                cancellationToken.ThrowIfCancellationRequested();

                // own holds {bytes, on-disk} for this directory and later its descendants; it is
                // local to one call, so plain += needs no locking.
                long[] own = new long[2];
                List<string> subdirectories = new List<string>();

                try
                {
                    using (NativeFiles enumerator = new NativeFiles(directory, false))
                    {
                        NativeFile? item;
                        while ((item = enumerator.Find()) != null)
                        {
                            if (item.IsDirectory)
                            {
                                Interlocked.Increment(ref directoryCount);
                                // Reparse-point folders are counted but not descended, so
                                // junctions and symlinked folders are never followed, even when
                                // they point at an ancestor.
                                if (!item.FileAttributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                                    subdirectories.Add(item.FullPath);
                                continue;
                            }

                            Interlocked.Increment(ref fileCount);
                            if (!item.FileAttributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                            {
                                long size = item.Size;
                                long onDisk = item.SizeOnDisk;

                                Interlocked.Add(ref totalSize, size);
                                Interlocked.Add(ref totalOnDisk, onDisk);
                                own[0] += size;
                                own[1] += onDisk;

                                files.Add(new CliEntry(item.FullPath, size, onDisk, item.LastWriteTime.ToLocalTime()));

                                string ext = Path.GetExtension(item.Name);
                                ext = string.IsNullOrEmpty(ext) ? "(none)" : ext.ToLowerInvariant();
                                types.AddOrUpdate(ext, _ => (size, onDisk, 1), (_, t) => (t.Bytes + size, t.OnDisk + onDisk, t.Count + 1));
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception) when (!ReferenceEquals(directory, fullPath))
                {
                    // Inaccessible subfolders are counted rather than aborting the whole scan.
                    Interlocked.Increment(ref errors);
                    // Returning here skips both the fan-out and the folderSizes record, so a
                    // failed folder contributes only what it summed before the error and gets no
                    // folder row.
                    return own;
                }

                // Subdirectories fan out in parallel.
                if (subdirectories.Count > 0)
                {
                    long[][] childResults = new long[subdirectories.Count][];
                    // Each iteration writes only its own slot of childResults, and Parallel.For
                    // blocks until all children finish before their totals are summed. The
                    // enumerator is already disposed at this point, so no handle stays open during
                    // recursion.
                    System.Threading.Tasks.Parallel.For(0, subdirectories.Count, new System.Threading.Tasks.ParallelOptions { CancellationToken = cancellationToken },
                        i => childResults[i] = Walk(subdirectories[i]));
                    foreach (long[] child in childResults)
                    {
                        if (child != null)
                        {
                            // Folder A holding 10 bytes of files with subfolders B (5) and C (7)
                            // ends with own[0] = 22.
                            own[0] += child[0];
                            own[1] += child[1];
                        }
                    }
                }

                // Recorded *after* the recursion completes - only subfolders get a row
                // in LargestFolders, not the scanned root itself (that's already in the summary).
                folderSizes[directory] = own;
                return own;
            }

            // The returned total is not used; the summary comes from the Interlocked counters, and
            // the root's folderSizes entry is filtered out below.
            Walk(fullPath);

            result.FileCount = fileCount;
            result.DirectoryCount = directoryCount;
            result.TotalSize = totalSize;
            result.TotalSizeOnDisk = totalOnDisk;
            // Counts only subfolders whose enumeration threw; a failure on the root itself
            // propagates out of Scan.
            result.InaccessibleDirectories = errors;

            result.LargestFiles = files.OrderByDescending(f => f.Size).Take(topCount).ToList();

            result.FileTypes = types
                .Select(t => new CliTypeEntry(t.Key, t.Value.Bytes, t.Value.OnDisk, t.Value.Count))
                .OrderByDescending(t => t.Size)
                .Take(topCount)
                .ToList();

            // Ranked by byte size; the last-write time is left at default because the walk does
            // not read folder timestamps, unlike the MFT tier.
            result.LargestFolders = folderSizes
                .Where(kv => !string.Equals(kv.Key, fullPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(kv => kv.Value[0])
                .Take(topCount)
                .Select(kv => new CliEntry(kv.Key, kv.Value[0], kv.Value[1], default))
                .ToList();

            return result;
        }
    }
}
