/*
 * Read-only list of history entries returned by a searcher's history query, read through Count and
 * the default indexer.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("a7f04f3c-a290-435b-aadf-a116c3357a5c"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateHistoryEntryCollection
{
    [DispId(0)]
    IUpdateHistoryEntry this[int index] { get; }

    [DispId(1610743809)]
    int Count { get; }
}
