using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// A result grid's rows when the page's own collection is shown unchanged. Unlike an
/// <c>ObservableCollection.Reset</c>, a change moves and replaces single rows, so what is
/// already shown is not thrown away.
///
/// What is shown is a private row collection that stays in step with the page's collection by
/// every step the page reports.
/// </summary>
public sealed class ReusedRows : ObservableCollection<FileObject>
{
    /// <summary>From this many changes per notification on, the rows are exchanged as a whole
    /// instead of changed one at a time.</summary>
    public const int MostReplacements = 10_000;

    /// <summary>
    /// From this many entries on, a result ordered by a <see cref="TypedSortComparer"/> is
    /// sorted on a background thread.
    /// </summary>
    public const int FewestSortedInBackground = 20_000;

    /// <summary>Whose sort is being delivered right now: a later one supersedes it.</summary>
    private int _sortGeneration;

    /// <summary>
    /// The page changed while the current background sort was running.
    /// </summary>
    private bool _changedDuringSort;

    /// <summary>A background sort's result has not been delivered yet.</summary>
    private bool _sortRunning;

    /// <summary>
    /// How many rows a result is first shown with, and how many each early step adds.
    /// </summary>
    public const int RowsPerStep = 8;

    /// <summary>
    /// Up to this many shown rows every step is <see cref="RowsPerStep"/> rows; above it each
    /// step is <see cref="EntriesPerLaterStep"/> rows.
    /// </summary>
    public const int RowsInSmallSteps = 160;

    /// <summary>
    /// How many rows each step adds once <see cref="RowsInSmallSteps"/> rows are shown.
    /// </summary>
    public const int EntriesPerLaterStep = 1_000;

    /// <summary>
    /// The entries of a gradual build in the order they are shown — including those already
    /// out — or null when nothing is pending.
    /// </summary>
    private List<FileObject>? _pending;

    /// <summary>Where in <see cref="_pending"/> the next step starts: everything before it is already shown.</summary>
    private int _pendingAt;

    /// <summary>Lets a step of an earlier build see that it was superseded.</summary>
    private int _fillGeneration;

    /// <summary>Where every later change comes from: the page's own collection when it is one.</summary>
    private INotifyCollectionChanged? _observed;

    /// <summary>
    /// Every object currently shown or pending, compared by reference.
    /// </summary>
    private readonly HashSet<FileObject> _present = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// What the screen shows right now: the page's entries in the order the screen puts
    /// them, or <c>null</c> until something has been shown.
    /// </summary>
    public IEnumerable? Source { get; private set; }

    /// <summary>The order the screen puts the entries it shows in; null shows them as they come.</summary>
    public IComparer? Comparer { get; private set; }

    /// <summary>Shows <paramref name="source"/> in the order <paramref name="comparer"/> puts it in.</summary>
    public void Show(IEnumerable source, IComparer? comparer, bool gradually = false)
    {
        // Unsubscribes first so the old source cannot report changes into rows being rebuilt for
        // the new one.
        Observe(null);
        Source = source;
        Comparer = comparer;

        var items = Snapshot(source);

        // Large sorts start from an empty grid; the sorted rows arrive in one reset when the
        // worker finishes.
        if (SortsInBackground(items))
        {
            // Shown empty while the worker sorts.
            ResetTo(new List<FileObject>());
            SortInBackground(items);
        }
        else if (gradually && Count == 0)
        {
            CancelBackgroundSort();
            FillGradually(Sorted(items));
        }
        else
        {
            CancelBackgroundSort();
            Fill(Sorted(items));
        }

        // Subscribed only after the rows match the snapshot, so every later notification applies
        // to a consistent state.
        Observe(source as INotifyCollectionChanged);
    }

    /// <summary>Orders what is shown by another rule.</summary>
    public void Reorder(IComparer? comparer)
    {
        Comparer = comparer;

        var items = Snapshot(Source);

        if (SortsInBackground(items))
        {
            SortInBackground(items);
            return;
        }

        CancelBackgroundSort();
        ResetTo(Sorted(items));
    }

    /// <summary>
    /// Whether these items are sorted on a background thread: there are enough of them and the
    /// order is a <see cref="TypedSortComparer"/>.
    /// </summary>
    private bool SortsInBackground(List<FileObject> items) =>
        items.Count >= FewestSortedInBackground && Comparer is TypedSortComparer;

    /// <summary>
    /// Whether the shown rows, ordered with <paramref name="comparer"/>, would be sorted on a
    /// background thread.
    /// </summary>
    public bool SortsInBackground(IComparer? comparer) =>
        Count >= FewestSortedInBackground && comparer is TypedSortComparer;

    private void CancelBackgroundSort()
    {
        // Whatever is still running must not land on top of what comes now — and its finish
        // must not announce a sort that has already ended.
        _sortGeneration++;
        // Without clearing it, changes arriving now would still mark a merge for a sort whose
        // result is discarded.
        _sortRunning = false;
    }

    /// <summary>
    /// Sorts <paramref name="items"/> on a background thread and delivers the result on the
    /// dispatcher, unless a later sort supersedes it.
    /// </summary>
    private void SortInBackground(List<FileObject> items)
    {
        // The generation is captured before the thread starts, so a later Show, Reorder or cancel
        // makes this result stale.
        var generation = ++_sortGeneration;
        var comparer = (TypedSortComparer) Comparer!;
        // Captured on the calling thread; the worker needs it to hand the result back where the
        // collection lives.
        var front = Dispatcher.CurrentDispatcher;
        _changedDuringSort = false;
        _sortRunning = true;

        var thread = new Thread(() =>
        {
            List<FileObject>? sorted = null;
            Exception? failure = null;
            try { sorted = comparer.Sort(items); }
            catch (Exception ex) { failure = ex; }

            // Delivered on the dispatcher even on failure, so the running flag is cleared and rows
            // are restored there.
            front.BeginInvoke(() => TakeBackgroundSort(generation, sorted, failure));
        })
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "ReusedRows sort",
        };
        thread.Start();
    }

    private void TakeBackgroundSort(int generation, List<FileObject>? sorted, Exception? failure)
    {
        // Superseded by a later Show/Reorder, which delivers its own order: landing this one
        // now would undo what the user has just chosen.
        if (generation != _sortGeneration)
        {
            return;
        }

        _sortRunning = false;

        if (sorted is null)
        {
            Internals.Log?.Error($"ReusedRows: sorting {Count} entries failed: {failure?.Message}");
            // On a failed sort the rows fall back to the source in its current, unsorted order.
            ResetTo(Snapshot(Source));
            return;
        }

        // The page changed while the worker sorted: what it returned is merged with every
        // change the page reported since.
        if (_changedDuringSort)
        {
            sorted = Merged(sorted);
            if (sorted is null)
            {
                // Another background sort was started in its place, which exchanges what is
                // shown again when it is delivered.
                return;
            }
        }

        ResetTo(sorted);
    }

    /// <summary>
    /// <paramref name="sorted"/> with every change the page reported while it was being
    /// sorted: entries no longer in the page are dropped, new ones are placed by a binary
    /// search.
    /// </summary>
    /// <returns>The rows to exchange, or null when too many entries came in: then they are
    /// shown appended and another background sort is started for them.</returns>
    private List<FileObject>? Merged(List<FileObject> sorted)
    {
        // Re-read from the page because the copy handed to the worker is stale by now.
        var source = Snapshot(Source);

        var present = new HashSet<FileObject>(source, ReferenceEqualityComparer.Instance);
        // Keeps the worker's order for entries still in the page; removed ones vanish without
        // touching the order.
        var merged = sorted.Where(present.Contains).ToList();
        var inMerged = new HashSet<FileObject>(merged, ReferenceEqualityComparer.Instance);

        var added = source.Where(entry => !inMerged.Contains(entry)).ToList();

        // Over 10,000 new entries, one binary-search insert each would cost too much on the
        // dispatcher, so a fresh background sort takes over.
        if (added.Count > MostReplacements)
        {
            // Shows the new entries after the sorted ones and sorts the whole page again.
            merged.AddRange(added);
            ResetTo(merged);
            SortInBackground(source);
            return null;
        }

        var comparer = Comparer!;

        foreach (var entry in added)
        {
            int low = 0, high = merged.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                // Using <= puts a new entry after equal ones, so ties keep the entries already
                // placed first.
                if (comparer.Compare(merged[middle], entry) <= 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            merged.Insert(low, entry);
        }

        return merged;
    }

    /// <summary>
    /// Whether a gradual build is still putting rows on the screen.
    /// </summary>
    public bool IsFilling => _pending is not null;

    /// <summary>
    /// Shows <paramref name="target"/> in steps: <see cref="RowsPerStep"/> rows each until
    /// <see cref="RowsInSmallSteps"/> rows are shown, <see cref="EntriesPerLaterStep"/> after that.
    /// </summary>
    private void FillGradually(List<FileObject> target)
    {
        // Up to 16 rows are shown at once, since two steps add little; above 10,000 the build is
        // skipped and the rows are exchanged whole.
        if (target.Count <= 2 * RowsPerStep || target.Count > MostReplacements)
        {
            ResetTo(target);
            return;
        }

        ResetTo(target.GetRange(0, RowsPerStep));

        // The entries still to come count as present, so a change to them during the build
        // finds them among the pending ones.
        _pending = target;
        _pendingAt = RowsPerStep;
        // The shown first 8 were already added to the present set by ResetTo.
        for (int i = _pendingAt; i < target.Count; i++) _present.Add(target[i]);

        // The current generation, not an increment: ResetTo above already cancelled any earlier
        // build.
        var generation = _fillGeneration;
        var dispatcher = Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(DispatcherPriority.Background, Tick);

        void Tick()
        {
            // A later build or reset raised the generation; this tick then stops rescheduling
            // itself.
            if (generation != _fillGeneration || _pending is null)
            {
                return;
            }

            // One notification per row, no collection reset: the screen keeps what it has
            // already shown.
            int step = Count < RowsInSmallSteps ? RowsPerStep : EntriesPerLaterStep;
            int last = Math.Min(_pendingAt + step, _pending.Count);

            while (_pendingAt < last)
            {
                InsertItem(Count, _pending[_pendingAt]);
                _pendingAt++;
            }

            if (_pendingAt >= _pending.Count)
            {
                _pending = null;
                return;
            }

            // Each tick queues the next at background priority, so input and rendering run between
            // steps.
            dispatcher.BeginInvoke(DispatcherPriority.Background, Tick);
        }
    }

    /// <summary>
    /// Stops a gradual build: its remaining entries are no longer present.
    /// </summary>
    private void CancelGradualFill()
    {
        _fillGeneration++;

        if (_pending is null)
        {
            return;
        }

        // Only the entries not yet shown are removed; shown rows stay in the set until the
        // collection itself changes.
        for (int i = _pendingAt; i < _pending.Count; i++)
        {
            _present.Remove(_pending[i]);
        }

        _pending = null;
    }

    /// <summary>
    /// Brings what is shown to <paramref name="target"/> by single replacements, removals and
    /// additions; exchanges it whole when either side is empty, too large, or
    /// <paramref name="target"/> holds an object already shown.
    /// </summary>
    private void Fill(List<FileObject> target)
    {
        CancelGradualFill();

        var widest = Math.Max(Count, target.Count);

        // A target holding an already shown object would make position-by-position replacement
        // show it twice for a moment, so the rows are exchanged whole.
        if (Count == 0 || target.Count == 0 || widest > MostReplacements || target.Any(_present.Contains))
        {
            ResetTo(target);
            return;
        }

        for (int i = 0, overlap = Math.Min(Count, target.Count); i < overlap; i++)
        {
            // Set before SetItem so the set never lists a row both under its old and new position.
            _present.Remove(base[i]);
            _present.Add(target[i]);
            SetItem(i, target[i]);
        }

        while (Count > target.Count)
        {
            _present.Remove(base[Count - 1]);
            RemoveItem(Count - 1);
        }

        for (int i = Count; i < target.Count; i++)
        {
            _present.Add(target[i]);
            InsertItem(i, target[i]);
        }
    }

    /// <summary>
    /// Exchanges every shown row for <paramref name="target"/> with a single reset notification.
    /// </summary>
    private void ResetTo(List<FileObject> target)
    {
        CancelGradualFill();

        // Items is changed directly so the whole exchange raises one reset, not one event per row.
        Items.Clear();
        _present.Clear();
        _present.EnsureCapacity(target.Count);

        foreach (var entry in target)
        {
            Items.Add(entry);
            _present.Add(entry);
        }

        // These are the notifications ObservableCollection itself raises for a reset, so bindings
        // to Count and the indexer refresh.
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Every object of the source, copied at once.</summary>
    private static List<FileObject> Snapshot(IEnumerable? source)
    {
        var items = new List<FileObject>();

        // A synchronized collection copies itself, so a worker may keep filling the page's
        // entries while they are read.
        if (source is CCSWE.Collections.ObjectModel.SynchronizedObservableCollection<FileObject> concurrent)
        {
            concurrent.CopyItemsTo(items);
        }
        else if (source is not null)
        {
            items.AddRange(source.OfType<FileObject>());
        }

        return items;
    }

    /// <summary>
    /// <paramref name="items"/> in the order of <see cref="Comparer"/>: a
    /// <see cref="TypedSortComparer"/> sorts them itself, any other comparer sorts their
    /// indices, ties keeping their original order.
    /// </summary>
    private List<FileObject> Sorted(List<FileObject> items)
    {
        var comparer = Comparer;

        if (comparer is null || items.Count < 2)
        {
            return items;
        }

        if (comparer is TypedSortComparer typed)
        {
            return typed.Sort(items);
        }

        var keys = items.ToArray();
        var order = Enumerable.Range(0, keys.Length).ToArray();
        // The index tie-break keeps equal entries in source order, which Array.Sort alone does
        // not.
        Array.Sort(order, (first, second) =>
        {
            var result = comparer.Compare(keys[first], keys[second]);
            return result != 0 ? result : first.CompareTo(second);
        });

        return order.Select(index => keys[index]).ToList();
    }

    /// <summary>Follows the source's change notifications, dropping those of the previous one.</summary>
    private void Observe(INotifyCollectionChanged? source)
    {
        if (_observed is not null)
        {
            _observed.CollectionChanged -= Source_CollectionChanged;
        }

        _observed = source;

        if (_observed is not null)
        {
            _observed.CollectionChanged += Source_CollectionChanged;
        }
    }

    /// <summary>Mirrors changes from the source into the shown rows, item by item.</summary>
    private void Source_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A notification queued by a source that is no longer observed is ignored.
        if (!ReferenceEquals(sender, _observed))
        {
            return;
        }

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                AddFromSource(e.NewItems, e.NewStartingIndex);
                break;

            case NotifyCollectionChangedAction.Remove:
                RemoveFromSource(e.OldItems);
                break;

            case NotifyCollectionChangedAction.Replace:
                // A replace is handled as a removal and an addition, so the new entry is placed by
                // the current order.
                RemoveFromSource(e.OldItems);
                AddFromSource(e.NewItems, e.NewStartingIndex);
                break;

            case NotifyCollectionChangedAction.Move:
                if (Comparer is null)
                {
                    // Without an order the rows follow the source's positions, so a move re-reads
                    // the source.
                    ResetTo(Snapshot(Source));
                }
                // else: the rows keep their position under their own sort key.
                break;

            default:
                // A renewed collection arrives as a reset: exchanged whole instead of
                // diffed, going through the sorted delivery again.
                var all = Snapshot(Source);
                if (SortsInBackground(all))
                {
                    // The rows are shown in source order first, then replaced by the sorted
                    // result.
                    ResetTo(all);
                    SortInBackground(all);
                }
                else if (Count == 0)
                {
                    CancelBackgroundSort();
                    FillGradually(Sorted(all));
                }
                else
                {
                    CancelBackgroundSort();
                    ResetTo(Sorted(all));
                }
                // Returns so the exchange does not mark the running sort as changed; that sort was
                // just restarted or cancelled.
                return;
        }

        if (_sortRunning)
        {
            // Only additions, removals and replacements reach here; a running sort then merges
            // them on delivery.
            _changedDuringSort = true;
        }
    }

    private void AddFromSource(IList? items, int sourceIndex)
    {
        if (items is null)
        {
            return;
        }

        foreach (var item in items.OfType<FileObject>())
        {
            // Already shown or pending: a duplicate notification must not put the entry on the
            // screen twice.
            if (!_present.Add(item))
            {
                continue;
            }

            var place = PlaceOf(item, sourceIndex);
            // While a gradual build runs, an entry that lands past what is shown joins the
            // pending entries instead.
            if (!AddToPending(item, place, sourceIndex)) InsertItem(place, item);
            // Consecutive new items take consecutive source positions; -1 means no position and
            // stays so.
            if (sourceIndex >= 0) sourceIndex++;
        }
    }

    private void RemoveFromSource(IList? items)
    {
        if (items is null)
        {
            return;
        }

        foreach (var item in items.OfType<FileObject>())
        {
            // A pending entry is only dropped from the pending list; only a shown one needs the
            // linear search over the rows.
            if (_present.Remove(item) && !RemoveFromPending(item))
            {
                for (int i = 0; i < Count; i++)
                {
                    if (ReferenceEquals(base[i], item))
                    {
                        RemoveItem(i);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a change to what the gradual build is still putting on the screen, reporting
    /// whether it took the change over: in that case it is inserted when its step comes.
    /// </summary>
    private bool AddToPending(FileObject item, int place, int sourceIndex)
    {
        // An entry that belongs among the shown rows goes onto the screen at once, even during a
        // build.
        if (_pending is null || place < Count)
        {
            // Done building, or the entry belongs among what is already shown.
            return false;
        }

        int low = _pendingAt, high = _pending.Count;

        if (Comparer is { } comparer)
        {
            while (low < high)
            {
                int middle = (low + high) / 2;

                if (comparer.Compare(_pending[middle], item) <= 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
        }
        else
        {
            // Without an order the source position past the shown rows maps into the pending list;
            // e.g. 40 shown, _pendingAt 40, source index 45 gives 45; an earlier index appends.
            low = sourceIndex >= Count ? Math.Min(_pendingAt + sourceIndex - Count, _pending.Count) : _pending.Count;
        }

        _pending.Insert(low, item);
        return true;
    }

    private bool RemoveFromPending(FileObject item)
    {
        if (_pending is null)
        {
            return false;
        }

        for (int i = _pendingAt; i < _pending.Count; i++)
        {
            if (ReferenceEquals(_pending[i], item))
            {
                _pending.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Where an added entry goes: by a binary search over what the screen already shows
    /// when it has an order, by where the entry is in the source otherwise — what the
    /// grid did when it projected the source itself.
    /// </summary>
    private int PlaceOf(FileObject item, int sourceIndex)
    {
        var comparer = Comparer;

        if (comparer is null)
        {
            // An out-of-range or missing source index appends the entry at the end.
            return sourceIndex >= 0 && sourceIndex <= Count ? sourceIndex : Count;
        }

        int low = 0, high = Count;

        while (low < high)
        {
            int middle = (low + high) / 2;

            // Using <= places a new entry after its equals, as the merge does.
            if (comparer.Compare(base[middle], item) <= 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }
}
