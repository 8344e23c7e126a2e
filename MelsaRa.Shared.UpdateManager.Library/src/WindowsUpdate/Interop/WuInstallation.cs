/*
 * Declares the COM interfaces for an asynchronous Windows Update installation, mirroring the
 * download set. The job reports IsCompleted, supplies an IInstallationProgress snapshot with the
 * current update index and the per-update and overall percentages, and accepts RequestAbort and
 * CleanUp. The completion and progress callbacks take the job and arguments as plain objects.
 * IInstallationResult adds a RebootRequired flag to the overall result code and HRESULT, and
 * returns per-update results by index.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop
{
  /// <summary>
  /// Asynchronous installation job.
  /// </summary>
  [ComImport, Guid("5c209f0b-bad5-432a-9556-4699bed2638a"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IInstallationJob
  {
    [DispId(1610743810)] bool IsCompleted { get; }
    [DispId(1610743812)] void CleanUp();
    [DispId(1610743813)] IInstallationProgress GetProgress();
    [DispId(1610743814)] void RequestAbort();
  }

  // Both callbacks are plain IUnknown interfaces, see the note
  // in WuDownload.cs.
  [ComImport, Guid("45f4f6f3-d602-4f98-9a8a-3efa152ad2d3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IInstallationCompletedCallback
  {
    void Invoke([MarshalAs(UnmanagedType.IUnknown)] object job, [MarshalAs(UnmanagedType.IUnknown)] object args);
  }

  [ComImport, Guid("e01402D5-F8DA-43BA-A012-38894BD048F1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IInstallationProgressChangedCallback
  {
    void Invoke([MarshalAs(UnmanagedType.IUnknown)] object job, [MarshalAs(UnmanagedType.IUnknown)] object args);
  }

  [ComImport, Guid("345c8244-43a3-4e32-a368-65f073b76f36"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IInstallationProgress
  {
    [DispId(1610743809)] int CurrentUpdateIndex { get; }
    [DispId(1610743810)] int CurrentUpdatePercentComplete { get; }
    [DispId(1610743811)] int PercentComplete { get; }
  }

  [ComImport, Guid("a43c56d6-7451-48d4-af96-b6cd2d0d9b7a"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IInstallationResult
  {
    [DispId(1610743811)] int ResultCode { get; }
    [DispId(1610743809)] int HResult { get; }
    /// <summary>
    /// This flag covers the whole installation; per-update outcomes come from GetUpdateResult.
    /// </summary>
    [DispId(1610743810)] bool RebootRequired { get; }
    [DispId(1610743812)] IUpdateInstallationResult GetUpdateResult(int updateIndex);
  }
}
