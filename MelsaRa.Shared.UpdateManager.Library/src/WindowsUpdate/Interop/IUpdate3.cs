/*
 * Adds a read-only flag read by casting an existing update COM object to this interface.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("112EDA6B-95B3-476F-9D90-AEE82C6B8181"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdate3
{
    [DispId(1610874881)]
    bool BrowseOnly { get; }
}
