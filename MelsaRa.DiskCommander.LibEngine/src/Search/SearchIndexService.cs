using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using MelsaRa.DiskCommander.LibEngine.MftScan;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.LibEngine.Search;

// The state of one volume's index.
public readonly record struct VolumeIndexStatus(
	string VolumeRoot,
	VolumeIndexState State,
	double Progress,
	int EntryCount,
	DateTime BuiltUtc,
	long SizeInBytes,
	string UnavailableReason)
{
	/// <summary>
	/// Age is zero for any state other than Ready, so it cannot be used to tell how long a build
	/// has run.
	/// </summary>
	public bool IsReady => State == VolumeIndexState.Ready;

	public TimeSpan Age => State == VolumeIndexState.Ready ? DateTime.UtcNow - BuiltUtc : TimeSpan.Zero;
}

// A claim on an index for the duration of one operation (a search, a scan, an export).
// Taken by the caller, returned with Dispose.
public sealed class SearchIndexLease : IDisposable
{
	private readonly SearchIndexService Service;
	private int Released;

	internal SearchIndexLease(SearchIndexService service, string volumeRoot, MftScanResult result, DateTime builtUtc)
	{
		Service = service;
		VolumeRoot = volumeRoot;
		Result = result;
		BuiltUtc = builtUtc;
	}

	public string VolumeRoot { get; }
	public MftScanResult Result { get; }
	public DateTime BuiltUtc { get; }

	public void Dispose()
	{
		// Exchange makes Dispose idempotent: a second call, from any thread, does not release the
		// volume twice.
		if (Interlocked.Exchange(ref Released, 1) == 0)
		{
			Service.Release(VolumeRoot);
		}
	}
}

// Owns the search index of every NTFS volume. One per process. State is resolved per volume from
// what has actually been built here, and a build is only started on demand.
public sealed class SearchIndexService
{
	public static SearchIndexService Instance { get; } = new();

	// 512 MB of hot indexes. Idle indexes are dropped, least recently used first.
	public const long DefaultMemoryBudgetInBytes = 536870912L;

	private readonly ConcurrentDictionary<string, VolumeEntry> Volumes = new ConcurrentDictionary<string, VolumeEntry>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Checked once per process; a failure to read the identity counts as not elevated.
	/// </summary>
	private readonly Lazy<bool> ElevatedProcess = new Lazy<bool>(delegate()
	{
		try
		{
			using WindowsIdentity identity = WindowsIdentity.GetCurrent();
			return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
		}
		catch
		{
			return false;
		}
	});

	public long MemoryBudgetInBytes { get; set; } = DefaultMemoryBudgetInBytes;

	public bool IsElevated => ElevatedProcess.Value;

	// Tests substitute this for the volume scan, which needs a real NTFS volume and administrator rights.
	internal Func<string, MftScanResult> ScanForTest;

	public event EventHandler<VolumeIndexStatus> StatusChanged;

	public long TotalSizeInBytes
	{
		get
		{
			long total = 0;
			foreach (VolumeEntry entry in Volumes.Values)
			{
				// Entries being built or dropped count as zero, so the total only covers resident
				// indexes.
				total += entry.Result?.ApproximateIndexSizeInBytes ?? 0;
			}
			return total;
		}
	}

	// Whether this volume may be indexed at all, and if not, why. The one place that knows the rules.
	public bool CanIndex(string volumeRoot, out string reason)
	{
		reason = null;
		if (!IsElevated)
		{
			reason = "no administrator rights";
			return false;
		}
		try
		{
			// Network is checked before IsReady, so a disconnected network drive reports as a
			// network drive rather than not ready.
			DriveInfo drive = new DriveInfo(volumeRoot);
			if (drive.DriveType == DriveType.Network)
			{
				reason = "network drive";
				return false;
			}
			if (!drive.IsReady)
			{
				reason = "drive not ready";
				return false;
			}
			if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
			{
				reason = drive.DriveFormat + " is not NTFS";
				return false;
			}
		}
		catch (Exception ex)
		{
			reason = ex.Message;
			return false;
		}
		return true;
	}

	public VolumeIndexStatus GetStatus(string volumeRoot)
	{
		string key = Normalize(volumeRoot);
		if (!Volumes.TryGetValue(key, out VolumeEntry entry))
		{
			// An unknown volume is reported as NotStarted without creating an entry, so polling
			// status never allocates.
			return new VolumeIndexStatus(key, VolumeIndexState.NotStarted, 0, 0, default, 0, null);
		}
		return entry.ToStatus();
	}

	public IReadOnlyList<VolumeIndexStatus> GetStatuses()
	{
		List<VolumeIndexStatus> list = new List<VolumeIndexStatus>(Volumes.Count);
		foreach (VolumeEntry entry in Volumes.Values)
		{
			list.Add(entry.ToStatus());
		}
		return list;
	}

	// Claims the ready index of a volume, or null when there is none. Never builds.
	public SearchIndexLease TryAcquire(string volumeRoot)
	{
		string key = Normalize(volumeRoot);
		if (!Volumes.TryGetValue(key, out VolumeEntry entry))
		{
			return null;
		}
		lock (entry.Gate)
		{
			if (entry.Result == null || entry.Stale)
			{
				return null;
			}
			// The lease count keeps TrimToBudget and Invalidate from dropping this result while
			// the caller uses it.
			entry.Leases++;
			entry.LastUsedUtc = DateTime.UtcNow;
			return new SearchIndexLease(this, key, entry.Result, entry.BuiltUtc);
		}
	}

	// Claims a ready index, building it first when there is none. Returns null when the volume cannot
	// be indexed (not administrator, network, error) or when the wait was cancelled.
	//
	// builtSinceUtc turns an index that is ready but too old into a rebuild: an analysis result carries
	// the time it was made, and an index built later already reflects every operation done since, so it
	// is the current snapshot of the volume. Without it an index built before those operations would be
	// handed over as if it still described the volume.
	public async Task<SearchIndexLease> AcquireAsync(string volumeRoot, IProgress<VolumeIndexStatus> progress = null, CancellationToken cancellationToken = default, DateTime? builtSinceUtc = null)
	{
		string key = Normalize(volumeRoot);
		// The fast path: a ready index is handed over without touching the build machinery.
		SearchIndexLease lease = TryAcquire(key);
		if (lease != null)
		{
			// A null builtSinceUtc accepts any ready index; equal times count as fresh.
			if (builtSinceUtc == null || lease.BuiltUtc >= builtSinceUtc)
			{
				return lease;
			}
			// Too old: drop it so that the next build is not refused by the freshness check.
			lease.Dispose();
			Invalidate(key);
			Internals.Log?.Info("Search index of {0} from {1:u} is older than the analysis; it is read again", key, lease.BuiltUtc);
		}
		VolumeEntry entry = Volumes.GetOrAdd(key, delegate(string root) { return new VolumeEntry(root); });
		string reason = null;
		// With a test scan set the rights and drive checks are skipped, so tests run on any
		// machine.
		if (ScanForTest == null && !CanIndex(key, out reason))
		{
			SetUnavailable(entry, reason);
			return null;
		}
		Task<MftScanResult> build = null;
		lock (entry.Gate)
		{
			// Concurrent callers share one build task; only the first starts it, with its own
			// progress sink.
			build = entry.Build ?? (entry.Build = StartBuild(entry, progress));
		}
		try
		{
			// Cancelling abandons only this wait; the build itself keeps running for other
			// callers.
			MftScanResult result = await build.WaitAsync(cancellationToken).ConfigureAwait(false);
			if (result == null)
			{
				return null;
			}
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		// Acquired again after the build, because the result may already be dropped by Invalidate
		// or the budget, in which case null is returned.
		return TryAcquire(key);
	}

	// Adopts an index an operation built for itself (a scan): no rebuild, and the data is there at once.
	public void Adopt(string volumeRoot, MftScanResult result)
	{
		string key = Normalize(volumeRoot);
		VolumeEntry entry = Volumes.GetOrAdd(key, delegate(string root) { return new VolumeEntry(root); });
		lock (entry.Gate)
		{
			// Replaces any existing result unconditionally, even one leased out; leases keep their
			// own reference.
			entry.Result = result;
			entry.BuiltUtc = DateTime.UtcNow;
			entry.EntryCount = result.Count;
			entry.Progress = 1;
			entry.State = VolumeIndexState.Ready;
			entry.Stale = false;
			entry.UnavailableReason = null;
			entry.LastUsedUtc = DateTime.UtcNow;
		}
		Internals.Log?.Info("Search index of {0} adopted from a scan: {1:N0} entries, {2:N0} KB", key, result.Count, result.ApproximateIndexSizeInBytes / 1024);
		RaiseStatusChanged(entry);
		TrimToBudget();
	}

	// Drops an index that no longer matches the volume. Existing leases keep the old index.
	public void Invalidate(string volumeRoot)
	{
		string key = Normalize(volumeRoot);
		if (!Volumes.TryGetValue(key, out VolumeEntry entry))
		{
			return;
		}
		bool dropped = false;
		lock (entry.Gate)
		{
			// Forgetting the build task makes the next acquire start a fresh build instead of
			// joining the outdated one.
			entry.Build = null;
			entry.Generation++;
			if (entry.Leases > 0)
			{
				// With leases out the result stays; Release drops it when the last lease returns.
				entry.Stale = true;
			}
			else if (entry.Result != null)
			{
				entry.Result = null;
				entry.State = VolumeIndexState.NotStarted;
				entry.Progress = 0;
				entry.EntryCount = 0;
				dropped = true;
			}
		}
		if (dropped)
		{
			RaiseStatusChanged(entry);
		}
	}

	public void InvalidateAll()
	{
		foreach (string key in Volumes.Keys)
		{
			Invalidate(key);
		}
	}

	internal void Release(string volumeRoot)
	{
		if (!Volumes.TryGetValue(volumeRoot, out VolumeEntry entry))
		{
			return;
		}
		bool dropped = false;
		bool idle;
		lock (entry.Gate)
		{
			// Clamped at zero so an unmatched release cannot drive the count negative.
			entry.Leases = Math.Max(0, entry.Leases - 1);
			entry.LastUsedUtc = DateTime.UtcNow;
			idle = entry.Leases == 0;
			if (entry.Leases == 0 && entry.Stale)
			{
				entry.Result = null;
				entry.Stale = false;
				entry.State = VolumeIndexState.NotStarted;
				entry.Progress = 0;
				entry.EntryCount = 0;
				dropped = true;
			}
		}
		if (dropped)
		{
			RaiseStatusChanged(entry);
		}
		// Trimming only when an index just became idle, since a busy index cannot be dropped
		// anyway.
		if (idle && !dropped)
		{
			TrimToBudget();
		}
	}

	// Drops idle indexes until the resident total is back under the budget. Indexes in use are never touched.
	public void TrimToBudget()
	{
		TrimToBudget(null);
	}

	/// <summary>
	/// spare is excluded so a freshly built index is not dropped at once to make room for itself.
	/// </summary>
	private void TrimToBudget(VolumeEntry spare)
	{
		// Example: a 512 MB budget with indexes of 300, 200 and 100 MB drops the oldest idle ones
		// until at most 512 MB remain.
		long total = TotalSizeInBytes;
		if (total <= MemoryBudgetInBytes)
		{
			return;
		}
		List<VolumeEntry> idle = new List<VolumeEntry>();
		foreach (VolumeEntry entry in Volumes.Values)
		{
			if (entry.Result != null && entry.Leases == 0 && !ReferenceEquals(entry, spare))
			{
				idle.Add(entry);
			}
		}
		idle.Sort(delegate(VolumeEntry left, VolumeEntry right) { return left.LastUsedUtc.CompareTo(right.LastUsedUtc); });
		foreach (VolumeEntry entry in idle)
		{
			if (total <= MemoryBudgetInBytes)
			{
				break;
			}
			long dropped = 0;
			lock (entry.Gate)
			{
				// Checked again under the lock: a lease may have been taken since the list was
				// made.
				if (entry.Leases > 0 || entry.Result == null)
				{
					continue;
				}
				dropped = entry.Result.ApproximateIndexSizeInBytes;
				entry.Result = null;
				entry.Build = null;
				entry.State = VolumeIndexState.NotStarted;
				entry.Progress = 0;
				entry.EntryCount = 0;
			}
			total -= dropped;
			Internals.Log?.Debug("Search index of {0} dropped to stay within the memory budget ({1:N0} KB freed)", entry.VolumeRoot, dropped / 1024);
			RaiseStatusChanged(entry);
		}
	}

	// Must be called under entry.Gate.
	private Task<MftScanResult> StartBuild(VolumeEntry entry, IProgress<VolumeIndexStatus> progress)
	{
		entry.State = VolumeIndexState.Building;
		entry.Progress = 0;
		entry.UnavailableReason = null;
		DateTime startedUtc = DateTime.UtcNow;
		int generation = entry.Generation;
		RaiseStatusChanged(entry);
		return Task.Run(delegate()
		{
			try
			{
				MftScanner scanner = new MftScanner();
				// The scan ignores cancellation; only waiting on it can be cancelled.
				MftScanResult result = ScanForTest?.Invoke(entry.VolumeRoot) ?? scanner.Scan(entry.VolumeRoot, CancellationToken.None, new BuildProgress(this, entry, progress));
				lock (entry.Gate)
				{
					// An index adopted or built later than this build started is kept; only a
					// missing or older one is replaced.
					if (generation == entry.Generation && (entry.Result == null || startedUtc >= entry.BuiltUtc))
					{
						entry.Result = result;
						// The start time, not the end, is recorded, so changes made during the
						// scan make the index count as older than them.
						entry.BuiltUtc = startedUtc;
						entry.EntryCount = result.Count;
						entry.Progress = 1;
						entry.State = VolumeIndexState.Ready;
						entry.Stale = false;
					}
					else if (entry.Result == null && entry.Build == null)
					{
						// A build outdated by Invalidate leaves no index, and no newer build runs.
						entry.State = VolumeIndexState.NotStarted;
						entry.Progress = 0;
						entry.EntryCount = 0;
					}
					entry.LastUsedUtc = DateTime.UtcNow;
				}
				Internals.Log?.Info("Search index of {0}: {1:N0} entries in {2:N0} ms, {3:N0} KB", entry.VolumeRoot, result.Count, result.Elapsed.TotalMilliseconds, result.ApproximateIndexSizeInBytes / 1024);
				RaiseStatusChanged(entry);
				progress?.Report(entry.ToStatus());
				TrimToBudget(entry);
				return result;
			}
			catch (MftScanException ex)
			{
				SetUnavailable(entry, ex.Message);
				Internals.Log?.Info("Search index of {0} not available ({1}): {2}", entry.VolumeRoot, ex.Kind, ex.Message);
				return null;
			}
			catch (Exception ex)
			{
				SetUnavailable(entry, ex.Message);
				Internals.Log?.Error("SearchIndexService.StartBuild", ex);
				return null;
			}
			finally
			{
				// Cleared on every outcome so a failed build can be retried by the next acquire.
				lock (entry.Gate)
				{
					entry.Build = null;
				}
			}
		});
	}

	private void SetUnavailable(VolumeEntry entry, string reason)
	{
		lock (entry.Gate)
		{
			entry.State = VolumeIndexState.Unavailable;
			entry.UnavailableReason = reason;
			entry.Progress = 0;
		}
		RaiseStatusChanged(entry);
	}

	private void RaiseStatusChanged(VolumeEntry entry)
	{
		StatusChanged?.Invoke(this, entry.ToStatus());
	}

	private static string Normalize(string volumeRoot)
	{
		// Null and empty map to the empty key, which CanIndex then rejects.
		if (string.IsNullOrEmpty(volumeRoot))
		{
			return string.Empty;
		}
		string trimmed = volumeRoot.Trim();
		// Example: "c" becomes "c:\", "c:" becomes "c:\", and "D:\data" becomes "D:\data\".
		if (trimmed.Length == 1)
		{
			return trimmed + ":\\";
		}
		if (trimmed.Length == 2 && trimmed[1] == ':')
		{
			return trimmed + "\\";
		}
		return trimmed.EndsWith('\\') ? trimmed : trimmed + "\\";
	}

	private sealed class BuildProgress : IProgress<MftScanProgress>
	{
		private readonly SearchIndexService Service;
		private readonly VolumeEntry Entry;
		private readonly IProgress<VolumeIndexStatus> Downstream;
		private int LastPercent = -1;

		public BuildProgress(SearchIndexService service, VolumeEntry entry, IProgress<VolumeIndexStatus> downstream)
		{
			Service = service;
			Entry = entry;
			Downstream = downstream;
		}

		public void Report(MftScanProgress value)
		{
			double fraction = value.TotalBytes > 0 ? (double)value.BytesProcessed / value.TotalBytes : 0;
			int percent = (int)(fraction * 100);
			// Reports only when the whole percent changes, at most about 101 events per build.
			if (percent == LastPercent)
			{
				return;
			}
			LastPercent = percent;
			// Written without the gate; readers may see progress and count from different reports.
			Entry.Progress = fraction;
			Entry.EntryCount = value.EntryCount;
			VolumeIndexStatus status = Entry.ToStatus();
			Service.StatusChanged?.Invoke(Service, status);
			Downstream?.Report(status);
		}
	}

	private sealed class VolumeEntry
	{
		public readonly object Gate = new object();

		public VolumeEntry(string volumeRoot) { VolumeRoot = volumeRoot; }

		public string VolumeRoot { get; }
		public MftScanResult Result;
		public DateTime BuiltUtc;
		public DateTime LastUsedUtc = DateTime.UtcNow;
		public int Leases;
		public bool Stale;
		public int Generation;
		public Task<MftScanResult> Build;
		public double Progress;
		public int EntryCount;
		public VolumeIndexState State;
		public string UnavailableReason;

		public VolumeIndexStatus ToStatus()
		{
			return new VolumeIndexStatus(VolumeRoot, State, Progress, EntryCount, BuiltUtc, Result?.ApproximateIndexSizeInBytes ?? 0, UnavailableReason);
		}
	}
}
