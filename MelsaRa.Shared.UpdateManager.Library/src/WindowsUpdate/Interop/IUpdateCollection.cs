/*
 * Late-bound view of a COM list of updates: read it with Count and the indexer, grow it with Add.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("07f7438c-7709-4ca5-b518-91279288134e"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateCollection
{
    [DispId(0)]
    IUpdate this[int index] { get; }

    [DispId(1610743809)]
    int Count { get; }

    [DispId(1610743811)]
    int Add(IUpdate value);
}
