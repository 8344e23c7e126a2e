/*
 * Entry point for the other interfaces: a session creates the searcher, downloader and installer
 * used for search, download and install.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport]
[Guid("816858a4-260d-4260-933a-2585f1abc76b")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateSession
{
    [DispId(1610743809)]
    string ClientApplicationID { get; set; }

    [DispId(1610743812)]
    IUpdateSearcher CreateUpdateSearcher();

    [DispId(1610743813)]
    IUpdateDownloader CreateUpdateDownloader();

    [DispId(1610743814)]
    IUpdateInstaller CreateUpdateInstaller();
}
