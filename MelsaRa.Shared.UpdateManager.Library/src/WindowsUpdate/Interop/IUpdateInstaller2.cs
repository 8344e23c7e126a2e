/*
 * Adds a quiet-install switch that is reached by casting an installer COM object to this
 * interface.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("3442d4fe-224d-4cee-98cf-30e0c4d229e6"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateInstaller2
{
    [DispId(1610809345)]
    bool ForceQuiet { get; set; }
}
