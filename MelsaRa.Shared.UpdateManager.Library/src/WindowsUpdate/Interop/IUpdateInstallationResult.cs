/*
 * Read-only outcome of an install: the raw result code and HRESULT, plus a flag telling the caller
 * a reboot is needed to finish.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("d940f0f8-3cbb-4fd0-993f-471e7f2328ad"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateInstallationResult
{
    [DispId(1610743809)]
    int HResult { get; }

    [DispId(1610743810)]
    bool RebootRequired { get; }

    [DispId(1610743811)]
    int ResultCode { get; }
}
