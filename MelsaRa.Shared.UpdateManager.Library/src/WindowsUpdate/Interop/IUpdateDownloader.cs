/*
 * Downloads the updates assigned to Updates asynchronously: BeginDownload returns a job that must
 * be passed back to EndDownload to get the result.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("68f1c6f9-7ecc-4666-a464-247fe12496c3"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateDownloader
{
    [DispId(1610743809)]
    string ClientApplicationID { get; set; }

    [DispId(1610743812)]
    IUpdateCollection Updates { get; set; }

    /// <summary>
    /// Callbacks are marshaled as bare IUnknown pointers and may be null.
    /// </summary>
    [DispId(1610743813)]
    IDownloadJob BeginDownload(
        [MarshalAs(UnmanagedType.IUnknown)] object? onProgressChanged,
        [MarshalAs(UnmanagedType.IUnknown)] object? onCompleted,
        object? state);

    [DispId(1610743815)]
    IDownloadResult EndDownload(IDownloadJob value);
}
