/*
 * Queries agent information by identifier; both the argument and the result are untyped variants
 * the caller must interpret.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("85713fa1-7796-4fa2-be3b-e2d6124dd373"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IWindowsUpdateAgentInfo {
    [DispId(1610743809)]
    object GetInfo(object varInfoIdentifier);
}
