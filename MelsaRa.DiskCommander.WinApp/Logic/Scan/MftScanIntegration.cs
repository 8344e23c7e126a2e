using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.MftScan;
using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic.Scan;

public static class MftScanIntegration {
  private const int CancellationPollInterval = 50;

  public static bool IsElevated => SearchIndexService.Instance.IsElevated;

  public static bool IsMftIndexActive(FileObject fileObject) => GetIndex(fileObject) != null;

  /// <summary>
  /// Acquires the shared MFT index of the scan root's volume for a scan. Several scan roots of one
  /// volume share the same index. Returns <c>true</c> when the index is held for this scan root,
  /// <c>false</c> when the volume can't be indexed, the lease failed or the scan was cancelled.
  /// </summary>
  public static bool TryPrepareIndex(FileObject scanRoot, FileObject.ScanTracker scanTracker) {
    var volume = scanRoot?.AbstractRootVolume;
    if (volume is not { AbstractType: AbstractType.Native, IsNetwork: false }) {
      return false;
    }

    if (!SearchIndexService.Instance.CanIndex(volume.Name, out _)) {
      return false;
    }

    return AcquireIndex(scanRoot, volume.Name, scanTracker);
  }

  private static bool AcquireIndex(FileObject scanRoot, string volumeKey, FileObject.ScanTracker scanTracker) {
    // A second call for a scan root already holding the index returns without counting again, so
    // one release per root balances it.
    if (Holders.ContainsKey(scanRoot)) {
      return true;
    }

    var entry = Indexes.GetOrAdd(volumeKey, _ => new VolumeIndexEntry());
    lock (entry.Gate) {
      if (!Indexes.TryGetValue(volumeKey, out var current) || !ReferenceEquals(current, entry)) {
        // A last release dropped this entry after it was fetched; start over with a live entry.
        return AcquireIndex(scanRoot, volumeKey, scanTracker);
      }

      // Only the first holder of a volume leases and builds the index; later holders reuse it
      // under the same gate.
      if (entry.Index == null && !TryLeaseIndex(entry, volumeKey, scanTracker)) {
        // The entry is dropped on failure only when nobody holds it, so a concurrent holder's
        // index is not discarded.
        if (entry.RefCount == 0) {
          // Removing by key and value leaves alone a newer entry another thread may have added for
          // the same key.
          Indexes.TryRemove(new KeyValuePair<string, VolumeIndexEntry>(volumeKey, entry));
        }

        return false;
      }

      entry.RefCount++;
      Holders[scanRoot] = volumeKey;
      Internals.Log?.Debug("MFT index of {0} acquired (references: {1})", volumeKey, entry.RefCount);
    }

    // Set outside the gate; the engine flag reflects that at least one index is live.
    ApplicationStateManager.Instance.SetScanEngine(true);

    return true;
  }

  private static bool TryLeaseIndex(VolumeIndexEntry entry, string volumeKey, FileObject.ScanTracker scanTracker) {
    SearchIndexLease lease = null;
    try {
      lease = WaitForLease(volumeKey, scanTracker);
      if (lease == null) {
        // Cancelled while waiting - nothing built, nothing to release.
        return false;
      }

      entry.Lease = lease;
      entry.Index = new MftVolumeIndex(lease.Result);
      Internals.Log?.Info("MFT index of {0}: {1:N0} entries, {2:N0} KB — building tree from MFT index", lease.Result.VolumeRoot, lease.Result.Count, lease.Result.ApproximateIndexSizeInBytes / 1024);
      return true;
    } catch (Exception ex) {
      lease?.Dispose();
      entry.Lease = null;
      entry.Index = null;
      Internals.Log?.Error(nameof(MftScanIntegration) + "." + nameof(TryLeaseIndex), ex);
      return false;
    }
  }

  /// <summary>
  /// Wait for the service lease, but give up promptly on a cancelled scan.
  /// </summary>
  private static SearchIndexLease WaitForLease(string volumeKey, FileObject.ScanTracker scanTracker) {
    var acquire = SearchIndexService.Instance.AcquireAsync(volumeKey, null, default, DateTime.UtcNow);
    // Polls every 50 ms so a cancelled scan stops waiting within about that time; the lease task
    // itself keeps running.
    while (!acquire.Wait(CancellationPollInterval)) {
      if (scanTracker?.IsCancelled == true) {
        // Nobody takes the lease once the wait is given up, so it is returned when it arrives.
        acquire.ContinueWith(t => t.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        return null;
      }
    }

    return acquire.GetAwaiter().GetResult();
  }

  public static void ReleaseIndex(FileObject scanRoot) {
    // Only roots recorded in Holders are released, so a second release of the same root does
    // nothing.
    if (scanRoot == null || !Holders.TryRemove(scanRoot, out var volumeKey)) {
      return;
    }

    if (!Indexes.TryGetValue(volumeKey, out var entry)) {
      return;
    }

    lock (entry.Gate) {
      // The last holder drops the index and returns the lease; earlier releases only lower the
      // count.
      entry.RefCount--;
      if (entry.RefCount > 0) {
        Internals.Log?.Debug("MFT index of {0} still in use (references: {1})", volumeKey, entry.RefCount);
        return;
      }

      entry.Index = null;
      entry.Lease?.Dispose();
      entry.Lease = null;
      Indexes.TryRemove(new KeyValuePair<string, VolumeIndexEntry>(volumeKey, entry));
      Internals.Log?.Debug("MFT index lease of {0} returned", volumeKey);
    }

    // Recomputed across all volumes, since another volume may still have a live index.
    ApplicationStateManager.Instance.SetScanEngine(HasActiveIndex);
  }

  private static bool HasActiveIndex {
    get {
      foreach (var entry in Indexes.Values) {
        if (entry.Index != null) {
          return true;
        }
      }

      return false;
    }
  }

  public static bool TryFindFilesFromIndex(FileObjectCollection target, FileObject folder, FileObject.ScanTracker scanTracker) {
    var index = GetIndex(folder);
    return index != null && index.FillChildren(target, folder, scanTracker);
  }

  private static MftVolumeIndex GetIndex(FileObject fileObject) {
    var volume = fileObject?.AbstractRootVolume;
    if (volume == null || volume.AbstractType != AbstractType.Native) {
      return null;
    }

    return Indexes.TryGetValue(volume.Name, out var entry) ? entry.Index : null;
  }

  // === Per-volume state (keyed by volume root name, guarded by VolumeIndexEntry.Gate) ===
  private static readonly ConcurrentDictionary<string, VolumeIndexEntry> Indexes = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Which volume a scan root currently holds the shared MFT index for — keyed by the scan root,
  /// since any number of scans (the same root or other roots of the volume) can use it.
  /// </summary>
  private static readonly ConcurrentDictionary<FileObject, string> Holders = new();

  private sealed class VolumeIndexEntry {
    public readonly object Gate = new();
    public MftVolumeIndex Index;
    public SearchIndexLease Lease;
    public int RefCount;
  }
}
