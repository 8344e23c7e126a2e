/*
 * Searches for updates and reads update history; BeginSearch takes a criteria string and returns a
 * job that EndSearch turns into the result.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("8f45abf1-f9ae-4b95-a933-f0f66e5056ea"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateSearcher
{
    [DispId(1610743811)]
    string ClientApplicationID { get; set; }

    [DispId(1610743812)]
    bool IncludePotentiallySupersededUpdates { get; set; }

    [DispId(1610743815)]
    int ServerSelection { get; set; }

    /// <summary>
    /// The completion callback is passed as IUnknown and may be null.
    /// </summary>
    [DispId(1610743816)]
    ISearchJob BeginSearch(string criteria,
        [MarshalAs(UnmanagedType.IUnknown)] object? onCompleted, object? state);

    [DispId(1610743817)]
    ISearchResult EndSearch(ISearchJob searchJob);

    /// <summary>
    /// History is read one page at a time; GetTotalHistoryCount gives the bound for startIndex and
    /// count.
    /// </summary>
    [DispId(1610743819)]
    IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);

    [DispId(1610743821)]
    bool Online { get; set; }

    [DispId(1610743822)]
    int GetTotalHistoryCount();

    [DispId(1610743823)]
    string ServiceID { get; set; }
}
