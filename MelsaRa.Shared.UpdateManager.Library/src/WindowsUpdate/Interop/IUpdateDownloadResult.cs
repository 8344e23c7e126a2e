/*
 * Read-only download outcome that exposes the result code and the HRESULT as raw integers, not
 * enums.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("bf99af76-b575-42ad-8aa4-33cbb5477af1"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateDownloadResult
{
    [DispId(1610743809)]
    int HResult { get; }

    [DispId(1610743810)]
    int ResultCode { get; }
}
