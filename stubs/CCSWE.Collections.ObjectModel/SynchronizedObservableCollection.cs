// Stand-in for SynchronizedObservableCollection<T> of the package "CCSWE.Collections.ObjectModel":
// a list that many threads may change, every access under one lock, whose change events are raised
// on the synchronization context (the UI thread) that created it.
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CCSWE.Collections.ObjectModel;

/// <summary>A thread-safe observable list.</summary>
public class SynchronizedObservableCollection<T> : IList<T>, IReadOnlyList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
{
    private readonly List<T> _items;
    private readonly object _lock = new();
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public SynchronizedObservableCollection() => _items = new List<T>();

    public SynchronizedObservableCollection(IEnumerable<T> collection) => _items = new List<T>(collection);

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Count
    {
        get { lock (_lock) return _items.Count; }
    }

    public bool IsReadOnly => false;

    public T this[int index]
    {
        get { lock (_lock) return _items[index]; }
        set
        {
            T old;
            lock (_lock)
            {
                old = _items[index];
                _items[index] = value;
            }
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, old, index), false);
        }
    }

    public void Add(T item)
    {
        int index;
        lock (_lock)
        {
            index = _items.Count;
            _items.Add(item);
        }
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index), true);
    }

    public void Insert(int index, T item)
    {
        lock (_lock) _items.Insert(index, item);
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index), true);
    }

    public bool Remove(T item)
    {
        int index;
        lock (_lock)
        {
            index = _items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            _items.RemoveAt(index);
        }
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index), true);
        return true;
    }

    public void RemoveAt(int index)
    {
        T item;
        lock (_lock)
        {
            item = _items[index];
            _items.RemoveAt(index);
        }
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index), true);
    }

    public void Move(int oldIndex, int newIndex)
    {
        T item;
        lock (_lock)
        {
            item = _items[oldIndex];
            _items.RemoveAt(oldIndex);
            _items.Insert(newIndex, item);
        }
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex), false);
    }

    public void Clear()
    {
        lock (_lock) _items.Clear();
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
    }

    /// <summary>Replaces every item at once, with one reset notification.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        var copy = items.ToList();
        lock (_lock)
        {
            _items.Clear();
            _items.AddRange(copy);
        }
        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
    }

    /// <summary>Refills <paramref name="target"/> with the items, copied under the lock.</summary>
    public void CopyItemsTo(List<T> target)
    {
        target.Clear();
        lock (_lock) target.AddRange(_items);
    }

    public bool Contains(T item)
    {
        lock (_lock) return _items.Contains(item);
    }

    public int IndexOf(T item)
    {
        lock (_lock) return _items.IndexOf(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        lock (_lock) _items.CopyTo(array, arrayIndex);
    }

    /// <summary>Enumerates a copy, so other threads may change the list meanwhile.</summary>
    public IEnumerator<T> GetEnumerator()
    {
        T[] copy;
        lock (_lock) copy = _items.ToArray();
        return ((IEnumerable<T>)copy).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e) => CollectionChanged?.Invoke(this, e);

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

    private void Raise(NotifyCollectionChangedEventArgs e, bool countChanged)
    {
        void Send()
        {
            if (countChanged)
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(e);
        }

        // A list view must hear of changes on its own thread; a change made elsewhere is handed
        // over as a reset, since the index it names may be stale by then (posted, so a worker never
        // waits for a busy UI thread).
        if (_context == null || SynchronizationContext.Current == _context)
        {
            Send();
        }
        else
        {
            e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            _context.Post(_ => Send(), null);
        }
    }

    // Non-generic IList, for bindings.
    bool IList.IsFixedSize => false;
    bool ICollection.IsSynchronized => true;
    object ICollection.SyncRoot => _lock;
    object? IList.this[int index] { get => this[index]; set => this[index] = (T)value!; }
    int IList.Add(object? value) { Add((T)value!); return Count - 1; }
    bool IList.Contains(object? value) => value is T t && Contains(t);
    int IList.IndexOf(object? value) => value is T t ? IndexOf(t) : -1;
    void IList.Insert(int index, object? value) => Insert(index, (T)value!);
    void IList.Remove(object? value) { if (value is T t) Remove(t); }
    void ICollection.CopyTo(Array array, int index) { lock (_lock) ((ICollection)_items).CopyTo(array, index); }
}
