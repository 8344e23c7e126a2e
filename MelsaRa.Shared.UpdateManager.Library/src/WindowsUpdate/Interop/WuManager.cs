/*
 * Declares the IDispatch views of the Windows Update objects that searching and installing read.
 * IUpdate exposes descriptive text, identity, categories, installation behavior, download sizes,
 * and the KB article, superseded and more-info ids as string collections. It also exposes flags
 * for EULA, download, hidden, installed, mandatory and uninstallable state. IsHidden is IUpdate's
 * only settable property and AcceptEula its only method. ISearchResult pairs a result code with
 * the found updates, and ISearchJob is the asynchronous search handle. The search completion
 * callback is an IUnknown interface like the download and installation callbacks.
 * ISystemInformation reports whether a reboot is pending.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop
{
  /// <summary>
  /// Read through IUpdate.InstallationBehavior; RebootBehavior stays a raw int here.
  /// </summary>
  [ComImport, Guid("d9a59339-e245-4dbd-9686-4d5763e39624"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IInstallationBehavior
  {
    /// <summary>The update can request user input.</summary>
    [DispId(1610743809)] bool CanRequestUserInput { get; }

    /// <summary>
    /// Restart behavior of the update.
    /// </summary>
    [DispId(1610743811)] int RebootBehavior { get; }
  }

  [ComImport, Guid("6a92b07a-d821-4682-b423-5c805022cc4d"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IUpdate
  {
    [DispId(0)] string Title { get; }
    [DispId(1610743812)] ICategoryCollection Categories { get; }
    [DispId(1610743816)] string Description { get; }
    [DispId(1610743817)] bool EulaAccepted { get; }
    [DispId(1610743818)] string EulaText { get; }
    [DispId(1610743820)] IUpdateIdentity Identity { get; }
    [DispId(1610743822)] IInstallationBehavior InstallationBehavior { get; }
    [DispId(1610743823)] bool IsBeta { get; }
    [DispId(1610743824)] bool IsDownloaded { get; }
    /// <summary>
    /// This is the only setter on IUpdate, so changing hidden state means writing this property on
    /// the COM object.
    /// </summary>
    [DispId(1610743825)] bool IsHidden { get; set; }
    [DispId(1610743826)] bool IsInstalled { get; }
    [DispId(1610743827)] bool IsMandatory { get; }
    [DispId(1610743828)] bool IsUninstallable { get; }
    [DispId(1610743830)] DateTime LastDeploymentChangeTime { get; }
    [DispId(1610743831)] decimal MaxDownloadSize { get; }
    [DispId(1610743832)] decimal MinDownloadSize { get; }
    [DispId(1610743833)] IStringCollection MoreInfoUrls { get; }
    [DispId(1610743834)] string MsrcSeverity { get; }
    [DispId(1610743841)] IStringCollection SupersededUpdateIDs { get; }
    [DispId(1610743842)] string SupportUrl { get; }
    /// <summary>
    /// Raw int; WuUpdateType names the values 1 and 2 as Software and Driver.
    /// </summary>
    [DispId(1610743843)] int Type { get; }
    [DispId(1610743848)] IStringCollection KBArticleIDs { get; }
    [DispId(1610743847)] void AcceptEula();
  }

  [ComImport, Guid("d40cff62-e08c-4498-941a-01e25f0fd33c"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface ISearchResult
  {
    [DispId(1610743809)] int ResultCode { get; }
    /// <summary>
    /// The result code and the update collection come from the same search result and are read
    /// together.
    /// </summary>
    [DispId(1610743811)] IUpdateCollection Updates { get; }
  }

  [ComImport, Guid("88aee058-d4b0-4725-a2f1-814a67ae964c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface ISearchCompletedCallback
  {
    void Invoke([MarshalAs(UnmanagedType.IUnknown)] object job, [MarshalAs(UnmanagedType.IUnknown)] object args);
  }

  [ComImport, Guid("7366ea16-7a1a-4ea2-b042-973d3e9cd99b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface ISearchJob
  {
    [DispId(1610743810)] bool IsCompleted { get; }
    [DispId(1610743811)] void CleanUp();
    [DispId(1610743812)] void RequestAbort();
  }

  [ComImport, Guid("eff90582-2ddc-480f-a06d-60f3fbc362c3"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface IStringCollection
  {
    [DispId(1610743809)] int Count { get; }
    [DispId(0)] string this[int index] { get; }
  }

  [ComImport, Guid("ade87bf7-7b56-4275-8fab-b9b0e591844b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface ISystemInformation
  {
    [DispId(1610743810)] bool RebootRequired { get; }
  }
}
