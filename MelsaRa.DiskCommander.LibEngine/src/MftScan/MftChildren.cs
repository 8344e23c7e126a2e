namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Lesezugriff auf die direkten Kinder eines Verzeichnisses.
/// </summary>
/// <remarks>
/// Liste plus Enumerator liefern <see cref="MftEntry"/>-Handles auf die Einträge des
/// Index, ohne sie zu kopieren.
/// </remarks>
public readonly ref struct MftChildren
{
    private readonly MftEntryStore _store;

    /// <summary>
    /// The span views the store's child list without copying, so this view cannot outlive that
    /// list.
    /// </summary>
    private readonly ReadOnlySpan<int> _indices;

    internal MftChildren(MftEntryStore store, ReadOnlySpan<int> indices)
    {
        _store = store;
        _indices = indices;
    }

    /// <summary>Anzahl der Kinder.</summary>
    public int Count => _indices.Length;

    /// <summary>Indizierter Zugriff auf ein Kind (0..<see cref="Count"/>).</summary>
    public MftEntry this[int i] => new(_store, _indices[i]);

    /// <summary>Iteration über alle Kinder.</summary>
    public Enumerator GetEnumerator() => new(_store, _indices);

    /// <summary>Enumerator über die Kinder.</summary>
    public ref struct Enumerator
    {
        private readonly MftEntryStore _store;

        private readonly ReadOnlySpan<int> _indices;
        private int _position;
        internal Enumerator(MftEntryStore store, ReadOnlySpan<int> indices)
        {
            _store = store;
            _indices = indices;
            // The enumerator starts before the first element, as foreach expects, so the first
            // MoveNext moves to index 0.
            _position = -1;
        }

        /// <summary>Schreitet zum nächsten Kind voran; <see langword="false"/> am Ende.</summary>
        public bool MoveNext() => ++_position < _indices.Length;

        /// <summary>Aktuelles Kind während der Iteration.</summary>
        public MftEntry Current => new(_store, _indices[_position]);
    }
}
