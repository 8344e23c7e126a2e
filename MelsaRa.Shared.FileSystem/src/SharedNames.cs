namespace MelsaRa.Shared.FileSystem;

/// <summary>
/// Canonicalizes the names of the objects on cloud storage. Equal names that repeat many times share one
/// string instance instead of each object holding its own copy.
/// </summary>
public static class SharedNames
{
    /// <summary>
    /// The size of the table. A power of two, so the index is a bit mask.
    /// </summary>
    private const int SlotCount = 1 << 18;

    /// <summary>
    /// Names longer than this are not canonicalized.
    /// </summary>
    private const int MaxLength = 128;

    private static readonly string[] Slots = new string[SlotCount];

    /// <summary>
    /// Returns the canonical instance of a name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>The instance of an equal name that is still held in the table; otherwise the name itself.</returns>
    public static string Share(string name)
    {
        if ( string.IsNullOrEmpty(name) )
            return string.Empty;

        if ( name.Length > MaxLength )
            return name;

        // Masking with int.MaxValue clears the sign bit and the slot mask keeps the low 18 bits,
        // e.g. hash -5 becomes an index below 262144.
        int index = name.GetHashCode(StringComparison.Ordinal) & int.MaxValue & (SlotCount - 1);

        // No lock: two threads may race on a slot, the worst outcome being a name not shared.
        string canonical = Slots[index];
        if ( string.Equals(canonical, name, StringComparison.Ordinal) )
            return canonical;

        // A different name in the slot is replaced, so only the latest name per slot is canonical.
        Slots[index] = name;
        return name;
    }
}
