using System;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Opaque private store entry that pairs WUA's live <c>IUpdate</c> with the search metadata.
/// </summary>
internal sealed class WuUpdateHandle
{
    /// <summary>
    /// Creates a store entry.
    /// </summary>
    /// <param name="data">The immutable search metadata.</param>
    /// <param name="comObject">The live WUA <c>IUpdate</c> COM object.</param>
    internal WuUpdateHandle(WuUpdate data, object comObject)
    {
        // Only the metadata is null-checked. Code reading Data can rely on a snapshot always being
        // present, while the live COM object is kept beside it untyped.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        // Held as object so the WuUpdate record stays free of COM types. This entry is the one
        // place that pairs the snapshot with its live update.
        ComObject = comObject;
    }

    /// <summary>
    /// Gets the immutable search metadata.
    /// </summary>
    internal WuUpdate Data { get; }

    /// <summary>
    /// Gets the live WUA <c>IUpdate</c> wrapped by this store entry.
    /// </summary>
    internal object ComObject { get; }
}
