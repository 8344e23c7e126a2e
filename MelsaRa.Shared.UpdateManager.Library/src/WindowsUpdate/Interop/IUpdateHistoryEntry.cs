/*
 * Describes one recorded update operation as read from a history collection; every member is a
 * read-only late-bound property.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("be56a644-af0e-4e0e-a311-c1d8e695cbff"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateHistoryEntry
{
    /// <summary>
    /// Operation, result and server selection codes are raw integers rather than enums.
    /// </summary>
    [DispId(1610743809)]
    int Operation { get; }

    [DispId(1610743810)]
    int ResultCode { get; }

    [DispId(1610743811)]
    int HResult { get; }

    /// <summary>
    /// The COM date value is marshaled to a DateTime.
    /// </summary>
    [DispId(1610743812)]
    DateTime Date { get; }

    /// <summary>
    /// Links this entry back to a specific update revision.
    /// </summary>
    [DispId(1610743813)]
    IUpdateIdentity UpdateIdentity { get; }

    [DispId(1610743814)]
    string Title { get; }

    [DispId(1610743815)]
    string Description { get; }

    [DispId(1610743816)]
    int UnmappedResultCode { get; }

    [DispId(1610743817)]
    string ClientApplicationID { get; }

    [DispId(1610743818)]
    int ServerSelection { get; }

    [DispId(1610743819)]
    string ServiceID { get; }

    [DispId(1610743822)]
    string SupportUrl { get; }
}
