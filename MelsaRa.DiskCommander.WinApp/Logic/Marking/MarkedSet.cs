namespace MelsaRa.DiskCommander.WinApp.Logic.Marking;

/// <summary>
/// Coverage state of a FileObject in the mark "set". The set is a "set of sets": an entry that is
/// not explicitly in the set but below a set entry still counts as covered.
/// </summary>
public enum MarkState
{
	/// <summary>Nothing in the set above or below.</summary>
	None,
	/// <summary>Not covered itself, but descendants are explicitly in the set.</summary>
	Partial,
	/// <summary>The object itself or one of its ancestors is explicitly in the set (counts as marked).</summary>
	Full
}

/// <summary>
/// Metrics of the mark set, see <see cref="MarkedSet.GetStatistics"/>.
/// </summary>
public readonly record struct MarkedSetStatistics(long Files, long Folders, long Volumes, long Size, bool SizeIsMinimum)
{
	/// <summary>
	/// Number of explicitly marked entries.
	/// </summary>
	public long Count => Files + Folders + Volumes;

	/// <summary>
	/// Number of files covered by the marks.
	/// </summary>
	public long CoveredFiles { get; init; }
}

/// <summary>
/// Global, single-instance mark set holding the set of explicitly marked (Explicit) entries
/// of all open file systems.  All mutations are serialized via a lock and reported
/// through the <see cref="Changed"/> event, so the UI can react exclusively to changes.
/// </summary>
public sealed class MarkedSet
{
	#region Singleton

	/// <summary>
	/// The one and only mark set of the application.
	/// </summary>
	public static MarkedSet Instance { get; } = new MarkedSet();

	private MarkedSet()
	{
	}

	#endregion

	private readonly object _lock = new();
	/// <summary>
	/// Reference equality: two nodes with equal paths in different trees (e.g. both tabs) stay
	/// distinct entries.
	/// </summary>
	private readonly HashSet<FileObject> _explicit = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Maps each ancestor to the number of explicit entries below it; a key is removed at zero, so
	/// presence means Partial.
	/// </summary>
	private readonly Dictionary<FileObject, int> _explicitDescendants = new(ReferenceEqualityComparer.Instance);
	private readonly FileObjectCollection _items = new();
	// Metric cache (CountEntryNoLock): _fileCount/_folderCount count the Explicit entries and
	// are adjusted by +-1 in Add/Remove under _lock — never more full folder walks.
	private long _fileCount;
	private long _folderCount;
	private long _volumeCount;
	private long _fileSize;

	// Path index: rebuilt only when Version has changed since the last build.
	private HashSet<string>? _pathIndex;
	/// <summary>
	/// -1 never equals Version, which starts at 0, so the first call always builds.
	/// </summary>
	private int _pathIndexVersion = -1;

	// all Explicit directories (folders, volumes, root) in the set — GetStatistics walks
	// along loaded descendants from these instead of all Explicit branches
	private readonly HashSet<FileObject> _containers = new(ReferenceEqualityComparer.Instance);

	// -------- notification suspension (no event storm) --------
	// While suspended, mutations run as usual but raise NO event and do NOT yet update
	// _items; only the end of the outermost suspension does a single rebuild + the accumulated
	// event. A bulk edit over thousands of entries thus runs in O(n) instead of O(n²).
	private int _suspendDepth;
	private List<FileObject>? _suspendedAdded;
	private List<FileObject>? _suspendedRemoved;
	private bool _suspendedClear;

	/// <summary>
	/// Read-only view onto the explicitly marked entries.  Updated with every change; while
	/// notifications are suspended it is brought up to date once at the end of the suspension.
	/// </summary>
	public FileObjectCollection Items => _items;

	/// <summary>
	/// Version counter of the set.  Starts at 0 and is incremented with
	/// every mutation (Add, Remove, Clear, Set, Toggle, RemoveSubtree that
	/// actually changes something) – external code can poll the
	/// version instead of subscribing to events and detect a change in O(1).
	/// </summary>
	public int Version { get; private set; }

	/// <summary>
	/// Raised for every mutation, containing the exactly affected nodes.
	/// </summary>
	public event EventHandler<MarkedSetChangedEventArgs>? Changed;

	/// <summary>
	/// Suspends the <see cref="Changed"/> events (and the update of <see cref="Items"/>) for
	/// the duration of the returned scope. Bulk jobs (restore, reset, clear of thousands of marks)
	/// would otherwise raise one event and one update per edit. Dispose only after the last edit to
	/// raise the event once with the merged lists; <see cref="Version"/> is still bumped on every edit.
	/// </summary>
	public IDisposable SuspendNotifications()
	{
		lock (_lock)
		{
			_suspendDepth++;
			_suspendedAdded ??= new List<FileObject>();
			_suspendedRemoved ??= new List<FileObject>();
		}

		return new NotificationScope(this);
	}

	private void EndSuspend()
	{
		List<FileObject> added;
		List<FileObject> removed;
		bool wasClear;
		lock (_lock)
		{
			// Unbalanced disposes at depth 0 are ignored; only the outermost scope ends the batch.
			if (_suspendDepth == 0 || --_suspendDepth > 0)
			{
				return;
			}

			added = _suspendedAdded ?? new List<FileObject>();
			removed = _suspendedRemoved ?? new List<FileObject>();
			wasClear = _suspendedClear;
			_suspendedAdded = null;
			_suspendedRemoved = null;
			_suspendedClear = false;
		}

		// A batch without any edit raises nothing and leaves Items untouched.
		if (added.Count == 0 && removed.Count == 0 && !wasClear)
		{
			return;
		}

		// once, in O(n): only now does Items become consistent again with the set
		RebuildItems();
		RaiseChange(added, removed, wasClear);
	}

	private sealed class NotificationScope : IDisposable
	{
		private MarkedSet? _owner;

		public NotificationScope(MarkedSet owner) => _owner = owner;

		public void Dispose()
		{
			MarkedSet? o = _owner;
			_owner = null;
			// Clearing _owner first makes a second Dispose a no-op, so the depth is not
			// decremented twice.
			o?.EndSuspend();
		}
	}

	/// <summary>
	/// Number of explicitly marked entries.
	/// </summary>
	public long Count
	{
		get
		{
			lock (_lock)
			{
				return _explicit.Count;
			}
		}
	}

	/// <summary>
	/// Returns <see langword="true"/> when the given entry is explicitly in the mark set.
	/// </summary>
	public bool Contains(FileObject? fileObject)
	{
		if (fileObject is null)
		{
			return false;
		}

		lock (_lock)
		{
			return _explicit.Contains(fileObject);
		}
	}

	/// <summary>
	/// Returns <see langword="true"/> when the given entry lies in the coverage tree, i.e.
	/// it or one of its ancestors (including itself) is explicitly in the set.
	/// </summary>
	public bool Covers(FileObject? fileObject)
	{
		if (fileObject is null)
		{
			return false;
		}

		lock (_lock)
		{
			return IsCoveredNoLock(fileObject);
		}
	}

	/// <summary>
	/// Returns the full paths of the explicitly marked entries (case-insensitive).
	/// </summary>
	public IReadOnlySet<string> GetMarkedPaths()
	{
		lock (_lock)
		{
			// The cached index is returned as the live instance until the next mutation bumps
			// Version.
			if (_pathIndex is not null && _pathIndexVersion == Version)
			{
				return _pathIndex;
			}

			var index = new HashSet<string>(_explicit.Count, StringComparer.OrdinalIgnoreCase);
			foreach (FileObject entry in _explicit)
			{
				string path = entry.FullPath;
				if (!string.IsNullOrEmpty(path))
				{
					index.Add(path);
				}
			}

			_pathIndex = index;
			_pathIndexVersion = Version;
			return index;
		}
	}

	/// <summary>
	/// Returns the coverage state of the given entry.
	/// <see cref="MarkState.Full"/> when the entry itself or one of its ancestors
	/// is explicitly in the set; <see cref="MarkState.Partial"/> when descendants are explicit;
	/// otherwise <see cref="MarkState.None"/>.
	/// </summary>
	public MarkState StateOf(FileObject? fileObject)
	{
		if (fileObject is null)
		{
			return MarkState.None;
		}

		lock (_lock)
		{
			if (IsCoveredNoLock(fileObject))
			{
				return MarkState.Full;
			}

			// Covered wins over Partial: a marked folder with explicit children still reports
			// Full, though Add keeps the set disjoint.
			return _explicitDescendants.TryGetValue(fileObject, out int descendants) && descendants > 0
				? MarkState.Partial
				: MarkState.None;
		}
	}

	// Preserve metric cache: Explicit entries count as 1× their direct
	// File footprint (file → itself, folder → its subtree). The
	// Explicit set is disjoint by construction (Add/Remove keep the invariant),
	// so the manual metrics correspond exactly to what a Items-enumerating routine computed.
	private void CountEntryNoLock(FileObject fileObject, int delta)
	{
		if (fileObject.IsFile)
		{
			_fileCount += delta;
			// A file's Size enters the cache at Add; a later size change is not reflected until it
			// is removed and added again.
			_fileSize += delta * fileObject.Size;
		}
		else
		{
			if (fileObject.IsVolume)
			{
				_volumeCount += delta;
			}
			else
			{
				_folderCount += delta;
			}

			// Container index: the Explicit directories (folders, volumes, root) in the
			// set — the statistics walk along loaded descendants from these; plain file
			// entries need no index entry, their size flows in ready-made above
			if (delta > 0)
			{
				_containers.Add(fileObject);
			}
			else
			{
				_containers.Remove(fileObject);
			}
		}
	}

	/// <summary>
	/// Metrics of the entire mark set: the explicit files, folders and volumes are counted
	/// incrementally in Add/Remove; size and covered files add up the explicit files and the
	/// marked containers. <see cref="MarkedSetStatistics.SizeIsMinimum"/> is set when a marked
	/// folder is not analyzed yet.
	/// </summary>
	public MarkedSetStatistics GetStatistics()
	{
		lock (_lock)
		{
			// Files come from the incremental cache, folders and volumes contribute their current
			// Size and FileCount; disjointness keeps this free of double counting.
			long size = _fileSize, count = _fileCount;
			bool sizeIsMinimum = false;
			foreach (FileObject cont in _containers)
			{
				size += cont.Size;
				count += cont.FileCount;
				// Volumes are excluded from the minimum flag; only unanalyzed folders make the
				// size a lower bound.
				if (!cont.IsVolume && !cont.IsFolderAnalyzed)
				{
					sizeIsMinimum = true;
				}
			}

			return new MarkedSetStatistics(_fileCount, _folderCount, _volumeCount, size, sizeIsMinimum)
			{
				CoveredFiles = count
			};
		}
	}

	/// <summary>
	/// Expands the set to the explicit entries plus all their descendants that are actually loaded
	/// into the tree at the time of the call, over several levels. The set itself does NOT change.
	/// </summary>
	public FileObjectCollection ExpandToLoadedDescendants() => new(ExpandToLoadedDescendantsList());

	/// <summary>Plain-list variant of <see cref="ExpandToLoadedDescendants"/> without quadratic <c>Add</c> rebind (restore path).</summary>
	public List<FileObject> ExpandToLoadedDescendantsList()
	{
		List<FileObject> result = new();
		List<FileObject> explicitSnapshot;
		lock (_lock)
		{
			// Snapshot under the lock so the tree walk runs without holding it.
			explicitSnapshot = new List<FileObject>(_explicit);
		}

		Stack<FileObject> stack = new();
		foreach (FileObject entry in explicitSnapshot)
		{
			result.Add(entry);
			if (entry.IsFolderVolumeSubRoot)
			{
				stack.Push(entry);
			}
		}

		while (stack.Count > 0)
		{
			FileObject node = stack.Pop();
			if (node.LoadedChildren is not FileObjectCollection children)
			{
				continue;
			}

			foreach (FileObject child in children)
			{
				result.Add(child);
				if (child.IsFolderVolumeSubRoot)
				{
					stack.Push(child);
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Sets or removes the explicit mark for a single entry.
	/// </summary>
	public void Set(FileObject? fileObject, bool marked)
	{
		if (fileObject is null)
		{
			return;
		}

		if (marked)
		{
			Add(new[] { fileObject });
		}
		else
		{
			// removing a marked root means: resetting the set
			if (fileObject.IsRoot)
			{
				Clear();
			}
			else
			{
				Remove(new[] { fileObject });
			}
		}
	}

	/// <summary>
	/// Toggles the mark for the given entry, taking the coverage state
	/// into account: entries that are already covered are unmarked, everything else
	/// is marked.
	/// </summary>
	public void Toggle(FileObject? fileObject)
	{
		if (fileObject is null)
		{
			return;
		}

		// already covered (state Full) means: unmark; everything else is marked
		Set(fileObject, !Covers(fileObject));
	}

	/// <summary>
	/// Adds entries to the mark set in one single operation (one event).
	/// </summary>
	public void Add(IEnumerable<FileObject> fileObjects)
	{
		List<FileObject> added = new();
		List<FileObject> removed = new();

		lock (_lock)
		{
			foreach (FileObject candidate in fileObjects)
			{
				// Already covered candidates are skipped, keeping the explicit set free of nested
				// entries.
				if (candidate is null || candidate.IsRoot || IsCoveredNoLock(candidate))
				{
					continue;
				}

				// if Explicit descendants exist, the new entry swallows them on purpose
				if (_explicitDescendants.TryGetValue(candidate, out int descendants) && descendants > 0)
				{
					// ExplicitDescendantsNoLock returns a copy, so removing from _explicit while
					// iterating is allowed.
					foreach (FileObject descendant in ExplicitDescendantsNoLock(candidate))
					{
						RemoveExplicitNoLock(descendant, removed);
					}
				}

				AddExplicitNoLock(candidate, added);
			}
		}

		Commit(added, removed, isClear: false);
	}

	/// <summary>
	/// Removes the explicit mark; for a mark covered via an ancestor,
	/// instead of the ancestor only the branch is excluded from the mark.
	/// </summary>
	public void Remove(IEnumerable<FileObject> fileObjects)
	{
		List<FileObject> added = new();
		List<FileObject> removed = new();

		lock (_lock)
		{
			foreach (FileObject candidate in fileObjects)
			{
				if (candidate is null)
				{
					continue;
				}

				if (_explicit.Contains(candidate))
				{
					RemoveExplicitNoLock(candidate, removed);
					continue;
				}

				// via an ancestor covered: branch expansion
				FileObject? ancestor = NearestExplicitAncestorNoLock(candidate);
				if (ancestor is not null)
				{
					// Unmarking below a marked ancestor replaces the ancestor by the siblings
					// along the path, e.g. marked A, unmark A/B/C: A goes, A's other children and
					// B's other children are added.
					ExpandNoLock(ancestor, candidate, added, removed);
				}
			}
		}

		Commit(added, removed, isClear: false);
	}

	/// <summary>
	/// Drops all entries of the set.
	/// </summary>
	public void Clear()
	{
		List<FileObject> removed;
		lock (_lock)
		{
			removed = new List<FileObject>(_explicit);
			_explicit.Clear();
			_explicitDescendants.Clear();
			_containers.Clear();
			_fileCount = 0;
			_folderCount = 0;
			_volumeCount = 0;
			_fileSize = 0;
		}

		// the removed entries are still reported
		Commit(new List<FileObject>(), removed, isClear: true);
	}

	/// <summary>
	/// Removes all entries of the given branch from the mark set
	/// (e.g. when a volume is closed) – independent of coverage ancestors.
	/// </summary>
	public void RemoveSubtree(FileObject? root, bool includeSelf)
	{
		if (root is null)
		{
			return;
		}

		List<FileObject> removed = new();
		lock (_lock)
		{
			// Explicit entries below are removed even when the root is only covered through an
			// ancestor; that ancestor stays.
			bool hasDescendants = _explicitDescendants.TryGetValue(root, out int descendants) && descendants > 0;
			bool hasSelf = includeSelf && _explicit.Contains(root);
			if (!hasDescendants && !hasSelf)
			{
				return;
			}

			if (hasDescendants)
			{
				foreach (FileObject descendant in ExplicitDescendantsNoLock(root))
				{
					RemoveExplicitNoLock(descendant, removed);
				}
			}

			if (hasSelf)
			{
				RemoveExplicitNoLock(root, removed);
			}
		}

		Commit(new List<FileObject>(), removed, isClear: false);
	}

	private bool IsCoveredNoLock(FileObject fileObject)
	{
		FileObject? current = fileObject;
		while (current is not null)
		{
			if (_explicit.Contains(current))
			{
				return true;
			}

			current = current.Parent;
		}

		return false;
	}

	private FileObject? NearestExplicitAncestorNoLock(FileObject fileObject)
	{
		FileObject? current = fileObject.Parent;
		while (current is not null)
		{
			if (_explicit.Contains(current))
			{
				return current;
			}

			current = current.Parent;
		}

		return null;
	}

	private List<FileObject> ExplicitDescendantsNoLock(FileObject root)
	{
		List<FileObject> result = new();
		foreach (FileObject entry in _explicit)
		{
			if (IsDescendantOf(entry, root))
			{
				result.Add(entry);
			}
		}

		return result;
	}

	private static bool IsDescendantOf(FileObject fileObject, FileObject root)
	{
		FileObject? current = fileObject.Parent;
		while (current is not null)
		{
			if (ReferenceEquals(current, root))
			{
				return true;
			}

			current = current.Parent;
		}

		return false;
	}

	private void AddExplicitNoLock(FileObject fileObject, List<FileObject> added)
	{
		if (!_explicit.Add(fileObject))
		{
			return;
		}

		added.Add(fileObject);
		CountEntryNoLock(fileObject, 1);
		FileObject? current = fileObject.Parent;
		while (current is not null)
		{
			_explicitDescendants.TryGetValue(current, out int count);
			_explicitDescendants[current] = count + 1;
			current = current.Parent;
		}
	}

	private void RemoveExplicitNoLock(FileObject fileObject, List<FileObject> removed)
	{
		if (!_explicit.Remove(fileObject))
		{
			return;
		}

		removed.Add(fileObject);
		CountEntryNoLock(fileObject, -1);
		FileObject? current = fileObject.Parent;
		while (current is not null)
		{
			if (_explicitDescendants.TryGetValue(current, out int count))
			{
				if (count <= 1)
				{
					_explicitDescendants.Remove(current);
				}
				else
				{
					_explicitDescendants[current] = count - 1;
				}
			}

			current = current.Parent;
		}
	}

	private void ExpandNoLock(FileObject ancestor, FileObject target, List<FileObject> added, List<FileObject> removed)
	{
		// path from ancestor down to target (exclusive)
		List<FileObject> path = new();
		FileObject? current = target;
		while (current is not null && !ReferenceEquals(current, ancestor))
		{
			path.Add(current);
			current = current.Parent;
		}

		path.Reverse();

		// the ancestor no longer covers things, instead its siblings along the path downwards
		RemoveExplicitNoLock(ancestor, removed);
		FileObject? node = ancestor;
		foreach (FileObject step in path)
		{
			// Uses Children rather than LoadedChildren, so siblings are taken from whatever that
			// property yields at this point.
			FileObjectCollection? children = node.Children;
			if (children is not null)
			{
				foreach (FileObject child in children)
				{
					if (!ReferenceEquals(child, step))
					{
						AddExplicitNoLock(child, added);
					}
				}
			}

			node = step;
		}
	}

	private void Commit(List<FileObject> added, List<FileObject> removed, bool isClear)
	{
		if (added.Count == 0 && removed.Count == 0 && !isClear)
		{
			return;
		}

		bool suspended;
		lock (_lock)
		{
			// Version is bumped even while suspended, so FileTypeMarkIndex and GetMarkedPaths
			// notice every edit.
			Version++;
			suspended = _suspendDepth > 0;
			if (suspended)
			{
				// merge into the scope's batch — at the end ONE rebuild + event
				if (isClear)
				{
					_suspendedClear = true;
					// A clear discards earlier batched adds, though entries added later in the
					// same batch are still merged below.
					_suspendedAdded!.Clear();
				}

				_suspendedRemoved!.AddRange(removed);
				_suspendedAdded!.AddRange(added);
			}
		}

		if (suspended)
		{
			return;
		}

		if (isClear)
		{
			_items.Clear();
		}
		else
		{
			foreach (FileObject entry in removed)
			{
				_items.Remove(entry);
			}
		}

		foreach (FileObject entry in added)
		{
			_items.Add(entry);
		}

		RaiseChange(added, removed, isClear);
	}

	// once at the end of a suspension: bring Items into line with the accumulated set state
	private void RebuildItems()
	{
		List<FileObject> snapshot;
		lock (_lock)
		{
			snapshot = new List<FileObject>(_explicit);
		}

		_items.ReplaceAll(snapshot);
	}

	private void RaiseChange(List<FileObject> added, List<FileObject> removed, bool isClear)
	{
		HashSet<FileObject> dirty = new(ReferenceEqualityComparer.Instance);
		foreach (FileObject f in added)
		{
			dirty.Add(f);
		}

		foreach (FileObject f in removed)
		{
			dirty.Add(f);
		}

		// affected ancestors = proper ancestors of the changed entries that did not change themselves,
		// each listed once
		List<FileObject> affectedAncestors = new();
		HashSet<FileObject> seenAncestors = new(ReferenceEqualityComparer.Instance);
		foreach (FileObject changed in dirty)
		{
			FileObject? ancestor = changed.Parent;
			while (ancestor is not null)
			{
				// Each ancestor is visited only once, but a dirty ancestor is never reported again
				// as affected, since it is already notified as changed.
				if (seenAncestors.Add(ancestor) && !dirty.Contains(ancestor))
				{
					affectedAncestors.Add(ancestor);
				}

				ancestor = ancestor.Parent;
			}
		}

		foreach (FileObject entry in dirty)
		{
			entry.NotifyMarkedChanged();
		}

		foreach (FileObject ancestor in affectedAncestors)
		{
			ancestor.NotifyMarkedChanged();
		}

		Changed?.Invoke(this, new MarkedSetChangedEventArgs(added, removed, affectedAncestors, isClear));
	}
}

/// <summary>
/// Event arguments of <see cref="MarkedSet.Changed"/>.
/// Contains the exactly mutated nodes as well as the ancestors of the
/// changed nodes whose coverage effect changes implicitly.
/// </summary>
public sealed class MarkedSetChangedEventArgs : EventArgs
{
	/// <summary>
	/// Creates the event arguments for a mark-set change.
	/// </summary>
	public MarkedSetChangedEventArgs(
		IReadOnlyList<FileObject> added,
		IReadOnlyList<FileObject> removed,
		IReadOnlyList<FileObject> affectedAncestors,
		bool isClear)
	{
		Added = added;
		Removed = removed;
		AffectedAncestors = affectedAncestors;
		IsClear = isClear;
	}

	/// <summary>
	/// Entries that have been explicitly added.
	/// </summary>
	public IReadOnlyList<FileObject> Added { get; }

	/// <summary>
	/// Entries that have been explicitly removed.
	/// </summary>
	public IReadOnlyList<FileObject> Removed { get; }

	/// <summary>
	/// All proper ancestors of the changed entries, whose coverage effect may
	/// change implicitly. They must be notified as well.
	/// </summary>
	public IReadOnlyList<FileObject> AffectedAncestors { get; }

	/// <summary>
	/// Indicates whether the set was fully cleared.
	/// </summary>
	public bool IsClear { get; }

	/// <summary>
	/// <see langword="true"/> when the change may affect descendants of the changed entries:
	/// the set was cleared, or a folder, volume or subroot was added or removed.
	/// </summary>
	public bool AffectsDescendants
	{
		get
		{
			if (IsClear)
			{
				return true;
			}

			foreach (FileObject entry in Added)
			{
				if (entry.IsFolderVolumeSubRoot)
				{
					return true;
				}
			}

			foreach (FileObject entry in Removed)
			{
				if (entry.IsFolderVolumeSubRoot)
				{
					return true;
				}
			}

			return false;
		}
	}
}
