/*
 * Installs the updates assigned to Updates: BeginInstall starts a job that is passed back to
 * EndInstall to get the result.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

[ComImport, Guid("7b929c68-ccdc-4226-96b1-8724600b54c2"),
 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IUpdateInstaller
{
    [DispId(1610743809)]
    string ClientApplicationID { get; set; }

    [DispId(1610743813)]
    IUpdateCollection Updates { get; set; }

    /// <summary>
    /// Progress and completion callbacks travel as IUnknown pointers; null means no callback.
    /// </summary>
    [DispId(1610743814)]
    IInstallationJob BeginInstall(
        [MarshalAs(UnmanagedType.IUnknown)] object? onProgressChanged,
        [MarshalAs(UnmanagedType.IUnknown)] object? onCompleted,
        object? state);

    [DispId(1610743816)]
    IInstallationResult EndInstall(IInstallationJob value);

    /// <summary>
    /// IsBusy and RebootRequiredBeforeInstallation can be checked before starting an install.
    /// </summary>
    [DispId(1610743820)]
    bool IsBusy { get; }

    [DispId(1610743822)]
    bool AllowSourcePrompts { get; set; }

    [DispId(1610743823)]
    bool RebootRequiredBeforeInstallation { get; }
}
