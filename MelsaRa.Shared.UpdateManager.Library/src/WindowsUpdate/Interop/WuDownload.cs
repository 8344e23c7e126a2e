/*
 * Declares the COM interfaces for watching an asynchronous Windows Update download. The job
 * reports IsCompleted, supplies an IDownloadProgress snapshot with overall and per-update
 * percentages and the current update index, and accepts RequestAbort and CleanUp. The completion
 * and progress callbacks are IUnknown interfaces, each with a single Invoke that takes the job and
 * its arguments as plain objects. IDownloadResult gives the overall result code and HRESULT, plus
 * a per-update result by index.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop
{
  /// <summary>
  /// Asynchronous download job.
  /// </summary>
  [ComImport, Guid("c574de85-7358-43f6-aae8-8697e62d8ba7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IDownloadJob
  {
    [DispId(1610743810)] bool IsCompleted { get; }
    [DispId(1610743812)] void CleanUp();
    [DispId(1610743813)] IDownloadProgress GetProgress();
    [DispId(1610743814)] void RequestAbort();
  }

  // The progress and completed callbacks are plain IUnknown interfaces.
  [ComImport, Guid("77254866-9F5B-4C8E-B9E2-C77A8530D64B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IDownloadCompletedCallback
  {
    void Invoke([MarshalAs(UnmanagedType.IUnknown)] object job, [MarshalAs(UnmanagedType.IUnknown)] object args);
  }

  [ComImport, Guid("8C3F1CDD-6173-4591-AEBD-A56A53CA77C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IDownloadProgressChangedCallback
  {
    void Invoke([MarshalAs(UnmanagedType.IUnknown)] object job, [MarshalAs(UnmanagedType.IUnknown)] object args);
  }

  [ComImport, Guid("d31a5bac-f719-4178-9dbb-5e2cb47fd18a"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IDownloadProgress
  {
    /// <summary>
    /// Members are dispatched by DispId, not by vtable slot, so their order here need not follow
    /// the ids.
    /// </summary>
    [DispId(1610743812)] int PercentComplete { get; }
    [DispId(1610743811)] int CurrentUpdateIndex { get; }
    [DispId(1610743817)] int CurrentUpdatePercentComplete { get; }
  }

  [ComImport, Guid("daa4fdd0-4727-4dbe-a1e7-745dca317144"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IDownloadResult
  {
    [DispId(1610743810)] int ResultCode { get; }
    [DispId(1610743809)] int HResult { get; }
    [DispId(1610743811)] IUpdateDownloadResult GetUpdateResult(int updateIndex);
  }
}
