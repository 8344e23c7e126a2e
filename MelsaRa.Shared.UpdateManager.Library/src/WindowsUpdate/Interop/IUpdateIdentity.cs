/*
 * Identifies an update revision by its string ID plus a revision number, which separates revisions
 * that share one ID.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("46297823-9940-4c09-aed9-cd3ea6d05968"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateIdentity
{
    [DispId(1610743810)]
    int RevisionNumber { get; }

    [DispId(1610743811)]
    string UpdateID { get; }
}
