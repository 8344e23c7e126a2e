/*
 * Keeps the list of remembered drives in the user settings and recognises a physical local drive
 * by serial number plus total size. A drive is marked pending before its analysis; when the
 * analysis ends, WriteCatalog saves its catalog file and then creates or updates the entry on the
 * UI thread. Enumerated compares the stored entries with the connected drives and returns the
 * catalog paths of absent ones, which appear as virtual volumes that GhostDriveOf and
 * FindByCatalog locate through their database path. Bus checks run in the background and are
 * cached, and the Changed event is always raised on the UI thread when an application dispatcher
 * exists.
 */
namespace MelsaRa.DiskCommander.WinApp.Logic
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;

    using MelsaRa.DiskCommander.LibEngine.Configuration;
    using MelsaRa.DiskCommander.LibEngine.DataStructures;
    using MelsaRa.DiskCommander.WinApp.Properties;
    using MelsaRa.Shared.FileSystem;
    using MelsaRa.Shared.FileSystem.Abstraction.System;
    using MelsaRa.Shared.Lib.Base.FileEx;
    using MelsaRa.Shared.Lib.Base.Logging;

    // WHY: Die Liste der vertrauten Datentraeger liegt in den Benutzer-
    // einstellungen. Sie wird auf dem UI-Thread gepflegt, die Analyse-
    // Ergebnisse kommen aber von Worker-Threads - daher Pending als
    // ConcurrentDictionary.
    internal static class RememberedDriveStore
    {
        /// <summary>
        /// Presence of a key (from KeyOf) marks a live drive whose next finished analysis must
        /// write a catalog; the bool value itself is never read. Set by MarkPending and removed by
        /// ClearPending, WriteCatalog and Forget.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> Pending =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached bus result per drive key. A false placeholder is stored before the background
        /// check starts, so TryAdd lets only one check run per key; entries are only added or
        /// overwritten.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> ExternalBus =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static event EventHandler Changed;

        /// <summary>
        /// Creates and stores an empty list in the settings the first time it is null, so callers
        /// never receive null.
        /// </summary>
        private static RememberedDrives List
        {
            get
            {
                var settings = SharedConfig.UserSettings;
                return settings.RememberedDrives ??= new RememberedDrives();
            }
        }

        public static IReadOnlyList<RememberedDrive> All => List;

        public static string CatalogFolder => Path.Combine(SharedConfig.LocalApplicationData, "RememberedDrives");
        /// <summary>
        /// Invariant formatting keeps the size free of group separators: serial "1A2B" with
        /// 500107862016 bytes gives "1A2B|500107862016". The dictionaries compare keys
        /// case-insensitively, matching the serial comparison in Matches.
        /// </summary>
        private static string KeyOf(AbstractVolume volume) =>
            volume.SerialNo + "|" + volume.TotalSize.ToString(CultureInfo.InvariantCulture);

        private static string KeyOf(RememberedDrive drive) =>
            drive.SerialNo + "|" + drive.TotalSize.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Null, virtual, image, backup and network volumes and volumes without a serial number are
        /// excluded, so only attached physical local drives can be remembered or matched.
        /// </summary>
        private static bool IsLiveLocal(AbstractVolume volume) =>
            volume != null
            && !volume.IsVirtual
            && !volume.IsImageDriveOrContainer
            && !volume.IsBackupDriveOrContainer
            && !volume.IsNetwork
            && !string.IsNullOrWhiteSpace(volume.SerialNo);

        // WHY: Ein Laufwerk gilt als wiedererkannt, wenn Seriennummer und
        // Gesamtgroesse uebereinstimmen.
        private static bool Matches(RememberedDrive drive, AbstractVolume volume) =>
            IsLiveLocal(volume)
            && string.Equals(drive.SerialNo, volume.SerialNo, StringComparison.OrdinalIgnoreCase)
            && drive.TotalSize == volume.TotalSize;

        public static RememberedDrive Find(AbstractVolume volume)
        {
            return IsLiveLocal(volume)
                ? List.FirstOrDefault(drive => Matches(drive, volume))
                : null;
        }

        // Katalogpfad als Identität des vertrauten Laufwerks.
        public static RememberedDrive FindByCatalog(string path)
        {
            // An empty path never matches; otherwise the first entry whose CatalogPath equals the
            // path, ignoring case, is returned.
            return string.IsNullOrEmpty(path)
                ? null
                : List.FirstOrDefault(drive =>
                    string.Equals(drive.CatalogPath, path, StringComparison.OrdinalIgnoreCase));
        }

        public static FileObject GhostVolumeOf(FileObject place)
        {
            var volume = place?.GetVolume;
            // Returns the place's own volume only when it is virtual and its database file belongs
            // to a remembered drive; otherwise null.
            return volume is { IsVirtual: true }
                && FindByCatalog(volume.AbstractRootVolume?.DatabasePath) is not null
                ? volume
                : null;
        }

        public static RememberedDrive Of(FileObject place)
        {
            var volume = place?.GetVolume;
            // Virtual volumes are resolved through their catalog path, live ones through serial
            // and size of the root volume.
            return volume is null
                ? null
                : volume.IsVirtual
                    ? FindByCatalog(volume.AbstractRootVolume?.DatabasePath)
                    : Find(volume.AbstractRootVolume);
        }

        public static FileObject LiveDriveOf(RememberedDrive drive)
        {
            // Searches all drives for a non-virtual volume with the entry's serial and size; null
            // while the drive is not connected.
            return FileObject.AllDrives.FirstOrDefault(candidate =>
                candidate.IsVolume
                && !candidate.IsVirtual
                && Matches(drive, candidate.AbstractRootVolume));
        }

        public static FileObject GhostDriveOf(RememberedDrive drive)
        {
            return FileObject.AllDrives.FirstOrDefault(candidate =>
                candidate.IsVolume
                && candidate.IsVirtual
                && string.Equals(
                    candidate.AbstractRootVolume?.DatabasePath,
                    drive.CatalogPath,
                    StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPending(FileObject place)
        {
            var volume = place?.GetVolume?.AbstractRootVolume;
            return IsLiveLocal(volume) && Pending.ContainsKey(KeyOf(volume));
        }

        public static bool CanRemember(FileObject place)
        {
            var volume = place?.GetVolume?.AbstractRootVolume;
            // The first call for a fixed USB disk returns false because IsExternal only starts the
            // bus check; once that check finds an external bus, Changed fires and a later call
            // returns true.
            return IsLiveLocal(volume) && volume.IsReady && Find(volume) == null && IsExternal(volume);
        }
        // WHY: Bustyp einmalig im Hintergrund pruefen; bis das Ergebnis
        // vorliegt, gilt das Laufwerk als intern.
        private static bool IsExternal(AbstractVolume volume)
        {
            // Removable media count as external without any bus check.
            if (volume.IsRemovable)
            {
                return true;
            }

            var key = KeyOf(volume);
            if (ExternalBus.TryGetValue(key, out var remembered))
            {
                return remembered;
            }

            var letter = LetterOf(volume.Name);
            // No letter means no hardware query is possible; a failed TryAdd means another call
            // already stored the placeholder and started the check.
            if (string.IsNullOrEmpty(letter) || !ExternalBus.TryAdd(key, false)) // already being checked
            {
                return false;
            }

            _ = Task.Run(() =>
            {
                var known = false;
                try
                {
                    var bus = DiskHardwareInfo.GetHardwareInfo(letter)?.BusType ?? string.Empty;
                    // USB, SD, MMC and 1394 count as external; any other bus, or an empty one
                    // after a failed query, counts as internal.
                    known = bus.Contains("USB", StringComparison.OrdinalIgnoreCase)
                        || bus.Equals("SD", StringComparison.OrdinalIgnoreCase)
                        || bus.Contains("MMC", StringComparison.OrdinalIgnoreCase)
                        || bus.Contains("1394", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    // bus unknown - treat as internal
                    Internals.Log?.Debug($"RememberedDriveStore: bus of {letter} unknown", ex);
                }

                // Replaces the placeholder; Changed is raised only for external drives, since the
                // internal answer is what callers already received.
                ExternalBus[key] = known;
                if (known)
                {
                    RaiseChanged();
                }
            });
            return false;
        }

        public static string LetterOf(string root) =>
            string.IsNullOrEmpty(root)
                ? null
                : System.IO.Path.GetPathRoot(root).RemoveLastDirectorySeparator();

        public static void MarkPending(FileObject volume)
        {
            var abstractVolume = volume.AbstractRootVolume;
            if (IsLiveLocal(abstractVolume))
            {
                // Only live local volumes are marked; the key persists until a catalog is written,
                // the pending state is cleared or the drive is forgotten.
                Pending[KeyOf(abstractVolume)] = true;
                RaiseChanged();
            }
        }

        public static void ClearPending(FileObject volume)
        {
            var abstractVolume = volume?.AbstractRootVolume;
            // Changed is raised only when a key was actually removed.
            if (abstractVolume != null && Pending.TryRemove(KeyOf(abstractVolume), out _))
            {
                RaiseChanged();
            }
        }

        public static void AnalysisFinished(FileObject volume)
        {
            if (!volume.IsVolume || volume.AbstractRootVolume is not { } abstractVolume || !IsLiveLocal(abstractVolume))
            {
                return;
            }

            // Skips volumes that are neither remembered (a refresh) nor pending (a first
            // remember).
            if (Find(abstractVolume) == null && !Pending.ContainsKey(KeyOf(abstractVolume)))
            {
                return;
            }

            WriteCatalog(volume);
        }

        public static bool WriteCatalog(FileObject volume)
        {
            var abstractVolume = volume.AbstractRootVolume;
            if (abstractVolume == null || !IsLiveLocal(abstractVolume))
            {
                return false;
            }

            var key = KeyOf(abstractVolume);
            var remembered = Find(abstractVolume);
            // Characters not allowed in file names are dropped by splitting on them and joining
            // the pieces: serial "AB:12" and size 64000 give "AB12_64000.oodc".
            var fileName = string.Concat(abstractVolume.SerialNo.Split(System.IO.Path.GetInvalidFileNameChars())) + "_" + abstractVolume.TotalSize.ToString(CultureInfo.InvariantCulture) + ".oodc";

            // An existing catalog is overwritten under the same name - the
            // remembered entry and every .lnk written in the meantime keep
            // working; only an entry without a catalog path gets a new name.
            var target = !string.IsNullOrEmpty(remembered?.CatalogPath)
                ? remembered.CatalogPath
                : System.IO.Path.Combine(CatalogFolder, fileName);

            // WHY: Geschrieben wird zuerst der .writing-Bruder und erst danach
            // mit File.Move unter Ersetzen des alten Namens umbenannt; eine
            // Unterbrechung hinterlaesst so kein halbes .oodc unter dem Zielnamen.
            var directory = System.IO.Path.GetDirectoryName(target) ?? CatalogFolder;
            // For a target "AB12_64000.oodc" the temporary file is "AB12_64000.writing.oodc" in
            // the same folder; a leftover from an earlier attempt is deleted first.
            var inProgress = System.IO.Path.Combine(
                directory,
                System.IO.Path.GetFileNameWithoutExtension(target) + ".writing.oodc");
            try
            {
                System.IO.Directory.CreateDirectory(directory);
                if (System.IO.File.Exists(inProgress))
                {
                    inProgress.Delete();
                }

                var success = volume.TryWriteCatalogFile(inProgress);
                // The pools are cleared whether or not writing succeeded, before the temporary
                // file is deleted or moved.
                ReleaseDatabaseFiles();
                if (!success)
                {
                    inProgress.Delete();
                    return false;
                }

                System.IO.File.Move(inProgress, target, overwrite: true);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"Writing the catalog of remembered drive {abstractVolume.Name} to '{target}' failed", ex);
                if (System.IO.File.Exists(inProgress))
                {
                    inProgress.Delete();
                }

                return false;
            }

            // Counts and label are read before the hop, because with BeginInvoke the UI action may
            // run later.
            var fileCount = volume.FileCount;
            var folderCount = volume.FolderCount;
            var usedBytes = volume.Size;
            var volumeLabel = abstractVolume.VolumeLabel;
            var letter = LetterOf(abstractVolume.Name) ?? string.Empty;
            OnUiThread(() =>
            {
                // The entry is looked up again inside the UI action; a drive not yet in the list
                // gets a new entry with its serial and size.
                var entry = Find(abstractVolume) ?? new RememberedDrive
                {
                    SerialNo = abstractVolume.SerialNo,
                    TotalSize = abstractVolume.TotalSize
                };

                entry.VolumeLabel = volumeLabel;
                entry.LastLetter = letter;
                entry.LastSeenUtc = DateTime.UtcNow;
                entry.CatalogPath = target;
                entry.CatalogWrittenUtc = DateTime.UtcNow;
                entry.FileCount = fileCount;
                entry.FolderCount = folderCount;
                entry.UsedBytes = usedBytes;
                // Contains keeps an existing entry from being added a second time.
                if (!List.Contains(entry))
                {
                    List.Add(entry);
                }

                Pending.TryRemove(key, out _);

                // Changed only after the entry is complete: the shell reads
                // Find(volume) synchronously and must not catch a half-built one
                volume.RaiseRememberedChanged();
                Changed?.Invoke(null, EventArgs.Empty);

                if (entry.KeepThumbnails)
                {
                    _ = RefreshThumbnailsAsync(volume, entry);
                }
            });

            // True means the file is in place; the entry update may still be queued on the UI
            // thread.
            Internals.Log?.Info("Catalog of remembered drive {0} written to {1}", abstractVolume.Name, target);
            return true;
        }
        public static void Forget(RememberedDrive drive)
        {
            // Removes the entry, its thumbnails, the search cache and the pending mark, and clears
            // the SQLite pools before the catalog file is deleted.
            List.Remove(drive);
            RememberedThumbnails.Delete(drive);
            CatalogSearch.Evict(drive.CatalogPath);
            Pending.TryRemove(KeyOf(drive), out _);
            ReleaseDatabaseFiles();

            try
            {
                if (drive.CatalogPath.Length > 0 && File.Exists(drive.CatalogPath) && !drive.CatalogPath.Delete())
                {
                    Internals.Log?.Warning("Could not delete the catalog {0} of a forgotten drive", drive.CatalogPath);
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Deleting the catalog of a forgotten drive failed", ex);
            }

            // LiveDriveOf matches by serial and size, not by list membership, so it still finds
            // the connected drive after removal.
            LiveDriveOf(drive)?.RaiseRememberedChanged();
            RaiseChanged();
        }

        private static async Task RefreshThumbnailsAsync(FileObject volume, RememberedDrive drive)
        {
            var count = await RememberedThumbnails.BuildAsync(volume, drive, null, CancellationToken.None);
            OnUiThread(() =>
            {
                // BuildAsync reports -1 for an unreadable source; any value of zero or more
                // replaces ThumbnailCount.
                if (count >= 0) // an unreadable source keeps the old store (-1)
                {
                    drive.ThumbnailCount = count;
                }

                Changed?.Invoke(null, EventArgs.Empty); // the drive preview in the properties may now exist
            });
        }

        // Catalogs are written under fixed names (<serial>_<size>.oodc), so an
        // entry that was overwritten in place stays referenced; only files left
        // behind without remembered drive are deleted.
        public static int RemoveOrphans()
        {
            var removed = 0;
            try
            {
                if (!Directory.Exists(CatalogFolder))
                {
                    return 0;
                }

                // Full paths of every catalog and thumbnail store still in use; GetFullPath makes
                // differently spelled paths compare equal.
                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var drive in List)
                {
                    if (drive.CatalogPath.Length > 0)
                    {
                        referenced.Add(System.IO.Path.GetFullPath(drive.CatalogPath));
                        referenced.Add(System.IO.Path.GetFullPath(RememberedThumbnails.StorePathOf(drive)));
                    }
                }

                var extension = ".oodc";

                // .thumbnails stores of forgotten drives are orphans too
                foreach (var file in Directory.GetFiles(CatalogFolder))
                {
                    // Only files directly in the catalog folder ending in .oodc or .thumbnails are
                    // candidates, so a leftover ".writing.oodc" is deleted as well. An exception
                    // stops the sweep and the count reached so far is returned.
                    if ((file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                            || file.EndsWith(".thumbnails", StringComparison.OrdinalIgnoreCase))
                        && !referenced.Contains(System.IO.Path.GetFullPath(file)))
                    {
                        if (file.Delete())
                        {
                            removed++;
                            Internals.Log?.Info("Removed the orphaned remembered-drive file {0}", file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Removing orphaned remembered-drive files failed", ex);
            }

            return removed;
        }

        public static void SetRefreshOnConnect(RememberedDrive drive, bool refresh)
        {
            drive.RefreshOnConnect = refresh;
            RaiseChanged();
        }

        // Called when the drive tree gets its live list: refreshes LastSeenUtc
        // for connected drives (id+size) and returns the remembered catalogs
        // whose drive is not connected - they get mounted without scanning.
        public static List<string> Enumerated(IEnumerable<AbstractVolume> liveDrives)
        {
            // Image, network, virtual and serial-less volumes are dropped before matching.
            var live = liveDrives.Where(IsLiveLocal).ToList();
            var ghostPaths = new List<string>();
            foreach (var drive in List)
            {
                var volume = live.FirstOrDefault(volume => Matches(drive, volume));
                if (volume != null)
                {
                    drive.LastSeenUtc = DateTime.UtcNow;
                    // A null letter keeps the last known one, and an empty label keeps the stored
                    // label.
                    drive.LastLetter = LetterOf(volume.Name) ?? drive.LastLetter;
                    if (!string.IsNullOrEmpty(volume.VolumeLabel))
                    {
                        drive.VolumeLabel = volume.VolumeLabel;
                    }
                }
                else if (drive.CatalogPath.Length > 0 && File.Exists(drive.CatalogPath))
                {
                    ghostPaths.Add(drive.CatalogPath);
                }
            }

            return ghostPaths;
        }
        public static bool IsCatalog(string path) => FindByCatalog(path) is not null;

        /// <summary>
        /// An empty label falls back to the formatted name containing the last drive letter.
        /// </summary>
        public static string DisplayName(RememberedDrive drive) =>
            drive.VolumeLabel.Length > 0
                ? drive.VolumeLabel
                : string.Format(CultureInfo.CurrentCulture, Resources.Remembered_UnnamedDrive, drive.LastLetter);

        public static string LastSeenLong(RememberedDrive drive) =>
            drive.LastSeenUtc.ToLocalTime().ToString(Resources.Remembered_DateLong, CultureInfo.CurrentCulture);

        // WHY: Der SQLite-Verbindungspool haelt Katalogdateien geoeffnet;
        // vor dem Umbenennen oder Loeschen eines .oodc werden die Pools geleert.
        private static void ReleaseDatabaseFiles()
        {
            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug("RememberedDriveStore: clearing the SQLite pools failed", ex);
            }
        }

        // Changed can be raised from a worker thread: hop to the UI thread.
        internal static void RaiseChanged() => OnUiThread(() => Changed?.Invoke(null, EventArgs.Empty));

        private static void OnUiThread(Action action)
        {
            // Without an application or dispatcher, or when already on the UI thread, the action
            // runs inline; otherwise it is queued with BeginInvoke and the caller does not wait.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
