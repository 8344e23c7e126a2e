using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.Logic.Marking;

/// <summary>
/// Computes the mark coverage of every extension group (<see cref="FileObjectType"/>) of a volume.
/// The global <see cref="MarkedSet"/> does not know per volume: a mark on one volume, or the mark
/// set of the other open tab, must not be counted for this row. The computation therefore walks
/// the tree of the volume explicitly instead of using the set-level helpers, and the result is
/// cached per tree and set version. The build runs off the UI thread; until the first result is
/// there, the display simply shows no highlight.
/// </summary>
internal static class FileTypeMarkIndex
{
	private static readonly object _lock = new();

	// the cached result: which tree (weak, so the cached tree may be collected), which set state
	// and which per type (Files in a marked folder, all Files) counts
	private static WeakReference<FileObject>? _root;
	private static int _version = -1;
	private static Dictionary<string, (int Marked, int Total)> _counts = new(StringComparer.OrdinalIgnoreCase);

	// which computation is already running, to avoid starting duplicates
	private static WeakReference<FileObject>? _scheduledRoot;
	private static int _scheduledVersion = -1;

	/// <summary>
	/// A collected tree counts as a mismatch, so the caller treats it like a new root and schedules
	/// a build.
	/// </summary>
	private static bool Is(WeakReference<FileObject>? held, FileObject root)
		=> held is not null && held.TryGetTarget(out FileObject? c) && ReferenceEquals(c, root);

	/// <summary>
	/// Returns the counts of the type group; 0/0 if they are still to be computed (a new rebuild is
	/// then started), so the highlight appears once the result is there.
	/// Once counts already exist for `root` they are served even across a <see cref="MarkedSet.Version"/>
	/// bump: the Version is global and is also bumped by mutations outside this volume (a mark happening
	/// on another volume, or the mark set of the other open tab). A stale result is instead corrected
	/// once a rebuild stamped for the live version completes, and the row is re-notified then.
	/// </summary>
	public static (int Marked, int Total) Get(FileObject root, string extension)
	{
		if (root is null)
		{
			return (0, 0);
		}

		lock (_lock)
		{
			int version = MarkedSet.Instance.Version;
			bool sameRoot = Is(_root, root);
			// rebuild whenever the cache is missing OR stale -- a stale-but-present value is still
			// served below, it is just queued to be refreshed
			if (!sameRoot || version != _version)
			{
				// A stale version still serves the old counts below; only a different root answers
				// 0/0 until the build lands.
				ScheduleBuild(root, version);
				if (!sameRoot)
				{
					return (0, 0);
				}
			}

			// A null extension shares the empty-string key, matching how Build files extensionless
			// entries.
			return _counts.TryGetValue(extension ?? string.Empty, out (int Marked, int Total) v) ? v : (0, 0);
		}
	}

	/// <summary>
	/// Sets the cached count of the type group right away to fully marked or to unmarked, so the row
	/// reacts without waiting, and queues a rebuild that corrects the value. Does nothing when no
	/// result for this tree is cached (another volume or the other tab owns that highlight).
	/// </summary>
	public static void Apply(FileObject root, string extension, bool marked)
	{
		if (root is null)
		{
			return;
		}

		lock (_lock)
		{
			if (!Is(_root, root))
			{
				return;
			}

			// re-stamp to the live version; a fresher build may already be queued (new key), in
			// which case it overwrites this adjusted value shortly
			string key = extension ?? string.Empty;
			if (_counts.TryGetValue(key, out (int Marked, int Total) v))
			{
				// Total is kept; only Marked jumps to 0 or Total, e.g. (3, 10) becomes (10, 10) on
				// mark or (0, 10) on unmark.
				_counts[key] = (marked ? v.Total : 0, v.Total);
			}

			// Stamping the live version keeps Get from scheduling a second build for the same
			// state.
			_version = MarkedSet.Instance.Version;
			ScheduleBuild(root, _version);
		}

		// Called outside the lock because it may run row notifications synchronously on the UI
		// thread.
		NotifyRows(root);
	}

	// a rebuild already running for the same (tree, version) is never started twice --
	// identical input yields identical output
	private static void ScheduleBuild(FileObject root, int version)
	{
		// Caller holds _lock, so the scheduled pair is read and written consistently.
		if (Is(_scheduledRoot, root) && version == _scheduledVersion)
		{
			return;
		}

		_scheduledRoot = new WeakReference<FileObject>(root);
		_scheduledVersion = version;
		_ = Task.Run(delegate
		{
			// the walk traverses large trees; the rows must only refresh once the result is there instead
			Dictionary<string, (int Marked, int Total)> built = Build(root);
			bool latest;
			lock (_lock)
			{
				// A build that was overtaken by a newer schedule is dropped, so an older walk
				// never overwrites a newer result.
				latest = Is(_scheduledRoot, root) && version == _scheduledVersion;
				if (latest)
				{
					_counts = built;
					_root = new WeakReference<FileObject>(root);
					_version = version;
				}
			}

			if (latest)
			{
				// Notified outside the lock; the row getters call Get, which takes _lock again.
				NotifyRows(root);
			}
		});
	}

	// once the result is in, the group rows are told to take the new value -- on the UI thread
	private static void NotifyRows(FileObject root)
	{
		// During shutdown no dispatcher work is queued; the rows are going away anyway.
		if (Application.Current?.Dispatcher is not Dispatcher dispatcher || dispatcher.HasShutdownStarted)
		{
			return;
		}

		if (dispatcher.CheckAccess())
		{
			NotifyRowsOnUIThread(root);
		}
		else
		{
			_ = dispatcher.BeginInvoke(() => NotifyRowsOnUIThread(root), DispatcherPriority.Background);
		}
	}

	private static void NotifyRowsOnUIThread(FileObject root)
	{
		if (!root.HasFileTypeStats)
		{
			return;
		}

		if (root.FileTypeStats is not FileObjectTypeCollection types)
		{
			return;
		}

		foreach (FileObjectType t in types)
		{
			t.NotifyMarkedChanged();
		}
	}

	// one walk over the volume: for each extension group the number of all files and of the files
	// that lie in a covered branch or carry an explicit mark. Only the loaded children are walked,
	// so the walk loads nothing.
	private static Dictionary<string, (int Marked, int Total)> Build(FileObject root)
	{
		Dictionary<string, (int Marked, int Total)> result = new(StringComparer.OrdinalIgnoreCase);
		MarkedSet set = MarkedSet.Instance;
		Stack<(FileObject Node, bool Covered)> stack = new();
		// The root's own coverage seeds the walk, so a marked volume counts every file below it.
		stack.Push((root, set.Covers(root)));
		while (stack.Count > 0)
		{
			(FileObject node, bool covered) = stack.Pop();
			if (!node.IsFolderAnalyzed)
			{
				continue;
			}

			if (node.LoadedChildren is not FileObjectCollection children)
			{
				continue;
			}

			foreach (FileObject child in children)
			{
				if (child.IsFile)
				{
					string key = child.Extension ?? string.Empty;
					result.TryGetValue(key, out (int Marked, int Total) count);
					// Covered files count once, even if a covering ancestor and the file itself
					// are both explicit.
					bool isMarked = covered || set.Contains(child);
					result[key] = (count.Marked + (isMarked ? 1 : 0), count.Total + 1);
					continue;
				}

				// Unanalyzed plain folders are skipped here, while subroots and volumes are still
				// pushed and then filtered by IsFolderAnalyzed when popped.
				if (!child.IsFolderAnalyzed && !child.IsSubRoot && !child.IsVolume)
				{
					continue;
				}

				if (child.IsRemoteStorages)
				{
					// remote storage branches are not walked
					continue;
				}

				// Coverage is inherited downward: once a branch is covered, everything under it
				// stays covered.
				stack.Push((child, covered || set.Contains(child)));
			}
		}

		return result;
	}
}
