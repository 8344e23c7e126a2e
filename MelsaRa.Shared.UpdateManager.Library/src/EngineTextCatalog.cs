/*
 * Holds the engine's English fallback texts and looks them up by key. The dictionary is filled
 * with indexer assignments, so a repeated key would silently keep the later text instead of
 * throwing, and it is then frozen with an ordinal comparer. Lookups are therefore exact and
 * case-sensitive: "Error_Title" matches, but "error_title" does not. Get returns the stored text
 * unchanged, so any "{0}" placeholder and any "#...#" token is still in it, and the caller must
 * substitute them. FormatErrorCode turns a numeric error code into fixed-width hexadecimal text.
 */
using System.Collections.Frozen;
using System.Globalization;
using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// The engine's English fallback texts. Text-free callers map
/// <see cref="OperationResult"/> error codes here. The dictionary is a stable
/// frozen fallback layer: UI hosts may localize the same keys independently.
/// </summary>
public static class EngineTextCatalog
{
    /// <summary>English texts keyed by <see cref="EngineTextKeys"/>.</summary>
    public static IReadOnlyDictionary<string, string> EnglishTexts { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Error_Title"] = "Error",
            ["Information_Title"] = "Information",
            ["OperationFailed"] = "The operation could not be completed. Check the log file for details.",
            ["Operation_Cancelled"] = "The operation was cancelled.",
            ["Operation_Skipped_AfterCancel"] = "Not processed because the operation was stopped.",
            ["Servicing_Busy"] = "Another servicing operation is running. Try again when it has finished.",
            ["Servicing_NotElevated"] = "Administrator rights are required.",
            ["Servicing_DismInitFailed"] = "The Windows servicing interface (DISM) could not be started.",
            ["Servicing_AccessDenied"] = "Access was denied.",
            ["Target_Unavailable"] = "The selected Windows installation or image is not available.",
            ["Target_RunningSystemIsLive"] = "This is the running Windows. Select the running system instead.",
            ["Target_NoWindowsFound"] = "No Windows installation was found at {0}.",
            ["Target_SessionFailed"] = "The Windows installation or image could not be opened for servicing.",
            ["Target_ParseFailed"] = "The target \"{0}\" is not valid.",
            ["Target_ImageFilePathRequired"] = "The path of the image file is required.",
            ["Discovery_MountsUnavailable"] = "Mounted images could not be listed because another servicing operation is running.",
            ["Image_EsdNotSupported"] = "ESD images cannot be mounted. Convert the image to WIM first.",
            ["Image_UnsupportedFile"] = "{0} is not a WIM, VHD or VHDX image file.",
            ["Image_IndexInvalid"] = "The image file does not contain index {0}.",
            ["Image_MountFailed"] = "The image could not be mounted.",
            ["Image_MountDirectoryUntrusted"] = "The mount folder is not protected against other users. The image was not mounted.",
            ["Image_UnmountFailed"] = "The image could not be unmounted. It remains mounted at {0}.",
            ["Image_ReadOnlyMount"] = "The image is mounted read-only. Updates can only be listed.",
            ["Image_NeedsRemount"] = "The image must be mounted again before it can be serviced.",
            ["Image_NotOwned"] = "This image was not mounted by #APPNAME#. Commit or unmount it with the tool that mounted it.",
            ["Image_VhdDiscardMayNotRevert"] = "Changes to a virtual hard disk may be written immediately and cannot always be discarded.",
            ["Step_ReadingDetails"] = "Reading update details",
            ["Step_Mounting"] = "Mounting {0}",
            ["Step_Unmounting"] = "Unmounting {0}",
            ["Step_Committing"] = "Saving the changes to {0}",
            ["Step_Remounting"] = "Mounting {0} again",
            ["Step_Checking"] = "Checking {0}",
            ["Step_Installing"] = "Installing {0}",
            ["Step_Removing"] = "Removing {0}",
            ["Step_Downloading"] = "Downloading {0}",
            ["Step_Searching"] = "Searching for updates",
            ["Step_Hiding"] = "Hiding {0}",
            ["Step_Unhiding"] = "Showing {0} again",
            ["Remove_NotPresent"] = "The update is not installed.",
            ["Remove_AlreadyPending"] = "The update will already be removed at the next restart.",
            ["Remove_NotRemovable"] = "This package is part of Windows and cannot be removed.",
            ["Remove_Permanent"] = "This update is permanent and cannot be removed.",
            ["Remove_NoChange"] = "The update is still installed after the removal.",
            ["Install_FileNotFound"] = "The file {0} was not found.",
            ["Install_UnsupportedFileType"] = "{0} is not a CAB or MSU update package.",
            ["Install_AlreadyInstalled"] = "This update is already installed.",
            ["Install_NoChange"] = "Windows reported success, but nothing was changed. The update is probably already installed.",
            ["Install_NotApplicable"] = "This update is not applicable: it is already installed, has been superseded, or is for another Windows version.",
            ["Install_ApplicabilityUnknown_Prompt"] = "Whether {0} applies to this Windows cannot be checked in advance. Install it anyway?",
            ["Install_NewServicingStackRequired"] = "A newer servicing stack update must be installed first.",
            ["Dism_SourceMissing"] = "Required source files are missing.",
            ["Dism_PendingOperations"] = "Pending changes block this operation. Restart Windows and try again.",
            ["Dism_NotAllowedOffline"] = "This update can only be installed on the running Windows.",
            ["Dism_StoreCorruption"] = "The Windows component store is damaged. Repair it, for example with #COMPANY# CheckAndRepair, and try again.",
            ["Dism_Busy"] = "Windows is servicing itself at the moment (for example Windows Update). Try again later.",
            ["Dism_InstallersFailed"] = "An installer inside the update failed.",
            ["Dism_SessionLost"] = "The servicing session was lost.",
            ["Dism_BatchStopped"] = "Not processed because the operation had to stop.",
            ["Dism_Failed"] = "Windows servicing reported error {0}.",
            ["Rollback_NoSource"] = "The package file is not known. Reinstall the update from Windows Update or the Microsoft Update Catalog.",
            ["Rollback_SourceChanged"] = "The package file {0} is missing or has changed since it was installed.",
            ["Rollback_Permanent"] = "Servicing stack updates are permanent and stay installed.",
            ["Rollback_NoPackageIdentities"] = "It is not known which packages this item installed.",
            ["Rollback_Driver"] = "Driver updates cannot be rolled back here.",
            ["Rollback_LegacyEntry"] = "Entries from #COMPANY# UpdateRemover 1.x cannot be rolled back.",
            ["Rollback_OfRollback"] = "A rollback cannot itself be rolled back.",
            ["Rollback_ImageOperation"] = "Committing or discarding an image cannot be rolled back.",
            ["Rollback_AlreadyRolledBack"] = "This operation has already been rolled back.",
            ["Rollback_WrongTarget"] = "This operation belongs to a different Windows installation or image.",
            ["Rollback_Changed"] = "The update has changed since then (superseded, removed or waiting for a restart).",
            ["Rollback_NothingToUndo"] = "Nothing to undo: this entry did not change anything.",
            ["History_Unavailable"] = "The history cannot be saved because its folder is not protected.",
            ["History_Recovered"] = "The history file was damaged and has been restored from its backup.",
            ["History_StartedEmpty"] = "The history file was damaged and could not be restored. A copy was kept as {0}.",
            ["History_NewerSchema"] = "The history was written by a newer version and is shown read-only.",
            ["Export_Failed"] = "The file {0} could not be written.",
            ["Wu_NotSupportedForTarget"] = "Windows Update is only available for the running Windows.",
            ["Wu_ServiceUnavailable"] = "The Windows Update service is not available.",
            ["Wu_ServiceDisabled"] = "The Windows Update service is disabled.",
            ["Wu_ServiceStopping"] = "The Windows Update service is stopping.",
            ["Wu_DisabledByPolicy"] = "Windows Update is disabled by policy.",
            ["Wu_NoConnection"] = "The update service could not be reached. Check the internet connection.",
            ["Wu_InstallerBusy"] = "Windows Update is installing updates. Try again when it has finished.",
            ["Wu_RebootRequiredBeforeInstall"] = "Restart Windows before installing further updates.",
            ["Wu_RestartInProgress"] = "Windows is restarting.",
            ["Wu_SetupInProgress"] = "Windows Update is being set up. Try again later.",
            ["Wu_LicenseDeclined"] = "The license terms were not accepted.",
            ["Wu_LicenseTitle"] = "License terms for {0}",
            ["Wu_InteractiveSkipped"] = "Skipped because this update requires user input during installation.",
            ["Wu_NeedsInteractiveUser"] = "This update requires a signed-in user.",
            ["Wu_UpdateNotFound"] = "The update {0} was not found.",
            ["Wu_CannotHideMandatory"] = "Mandatory updates cannot be hidden.",
            ["Wu_NotApplicable"] = "This update is not applicable to this computer.",
            ["Wu_NothingToInstall"] = "There are no updates to install.",
            ["Wu_AllFailed"] = "None of the updates could be installed.",
            ["Wu_UninstallNotAllowed"] = "This update cannot be uninstalled.",
            ["Wu_InvalidCriteria"] = "The search criteria are not valid.",
            ["Wu_InstallerFailed"] = "The installer of the update failed.",
            ["Wu_NeedsAnotherDownload"] = "The update must be downloaded again.",
            ["Wu_NotDownloaded"] = "The update has not been downloaded.",
            ["Wu_BitsUnavailable"] = "The download service (BITS) is not available.",
            ["Wu_Failed"] = "Windows Update reported error {0}.",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Returns the English fallback text for a key, or the key itself when the key is unknown.</summary>
    public static string Get(string key)
    {
        // A null key is rejected with ArgumentNullException before the lookup, so a null never
        // reaches the frozen dictionary. An empty or unknown key is not an error and falls through
        // to the fallback on the next line.
        ArgumentNullException.ThrowIfNull(key);
        // The lookup never throws for an unknown key; it returns the key itself, so a missing
        // entry shows up as its raw key text in the UI. For example, Get("Wu_Failed") returns
        // "Windows Update reported error {0}." with the placeholder still in it.
        // Get("Unknown_Key") returns "Unknown_Key", and so does Get("wu_failed"), because the
        // ordinal comparer does not ignore case.
        return EnglishTexts.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>
    /// The "X8" format gives uppercase hexadecimal padded to eight digits, so every value takes the
    /// form "0x" plus eight digits. For example, 255 gives "0x000000FF". Negative values print
    /// their two's-complement bits rather than a minus sign, so -1 gives "0xFFFFFFFF". The
    /// invariant culture keeps the output the same whatever the current thread culture is.
    /// </summary>
    internal static string FormatErrorCode(int errorCode) =>
        "0x" + errorCode.ToString("X8", CultureInfo.InvariantCulture);
}
