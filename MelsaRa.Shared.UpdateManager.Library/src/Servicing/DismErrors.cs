using System.Runtime.InteropServices;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>What a DISM error code means for an item: its outcome, its text and whether it stops the batch.</summary>
/// <param name="Outcome">The outcome of the item that failed with the code.</param>
/// <param name="TextKey">The key of the engine text.</param>
/// <param name="TextArguments">The arguments of the text.</param>
/// <param name="IsFatalForBatch">Whether the remaining items cannot succeed either.</param>
internal sealed record DismErrorMapping(ItemOutcome Outcome, string TextKey, IReadOnlyList<string> TextArguments, bool IsFatalForBatch);

/// <summary>Maps DISM and CBS error codes to the engine's outcomes and texts.</summary>
internal static class DismErrors
{
    /// <summary>ERROR_ACCESS_DENIED.</summary>
    internal const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>ERROR_CANCELLED.</summary>
    internal const int Cancelled = unchecked((int)0x800704C7);

    /// <summary>ERROR_DISK_FULL.</summary>
    internal const int DiskFull = unchecked((int)0x80070070);

    /// <summary>ERROR_SXS_COMPONENT_STORE_CORRUPT.</summary>
    internal const int ComponentStoreCorrupt = unchecked((int)0x80073712);

    /// <summary>CBS_E_PENDING: a pending operation blocks the change.</summary>
    internal const int Pending = unchecked((int)0x800F0806);

    /// <summary>CBS_E_NOT_APPLICABLE.</summary>
    internal const int NotApplicable = unchecked((int)0x800F081E);

    /// <summary>CBS_E_SOURCE_MISSING.</summary>
    internal const int SourceMissing = unchecked((int)0x800F081F);

    /// <summary>CBS_E_CANCEL.</summary>
    internal const int CbsCancel = unchecked((int)0x800F0820);

    /// <summary>CBS_E_NEW_SERVICING_STACK_REQUIRED.</summary>
    internal const int NewServicingStackRequired = unchecked((int)0x800F0823);

    /// <summary>CBS_E_CANNOT_UNINSTALL: the package is permanent.</summary>
    internal const int CannotUninstall = unchecked((int)0x800F0825);

    /// <summary>CBS_E_PENDING_VICTIM: the package is waiting for a pending operation.</summary>
    internal const int PendingVictim = unchecked((int)0x800F0826);

    /// <summary>CBS_E_INSUFFICIENT_DISK_SPACE.</summary>
    internal const int InsufficientDiskSpace = unchecked((int)0x800F0828);

    /// <summary>CBS_E_NOT_ALLOWED_OFFLINE.</summary>
    internal const int NotAllowedOffline = unchecked((int)0x800F082E);

    /// <summary>CBS_E_STORE_CORRUPTION.</summary>
    internal const int StoreCorruption = unchecked((int)0x800F0831);

    /// <summary>CBS_E_STORE_TOO_MUCH_CORRUPTION.</summary>
    internal const int StoreTooMuchCorruption = unchecked((int)0x800F0832);

    /// <summary>CBS_E_BUSY: the servicing stack is busy.</summary>
    internal const int Busy = unchecked((int)0x800F0902);

    /// <summary>CBS_E_DOWNLOAD_FAILURE: the source files could not be downloaded.</summary>
    internal const int DownloadFailure = unchecked((int)0x800F0906);

    /// <summary>CBS_E_INSTALLERS_FAILED.</summary>
    internal const int InstallersFailed = unchecked((int)0x800F0922);

    /// <summary>DISMAPI_E_INVALID_DISM_SESSION.</summary>
    internal const int InvalidSession = unchecked((int)0xC0040004);

    /// <summary>The outcome, text and fatality of a DISM error code; unknown codes get the generic text with the code.</summary>
    internal static DismErrorMapping Describe(int errorCode) => errorCode switch
    {
        NotApplicable => new(ItemOutcome.NotApplicable, "Install_NotApplicable", [], false),
        CannotUninstall => new(ItemOutcome.NotRemovable, "Remove_Permanent", [], false),
        NewServicingStackRequired => new(ItemOutcome.Failed, "Install_NewServicingStackRequired", [], false),
        SourceMissing or DownloadFailure => new(ItemOutcome.Failed, "Dism_SourceMissing", [], false),
        NotAllowedOffline => new(ItemOutcome.Failed, "Dism_NotAllowedOffline", [], false),
        InstallersFailed => new(ItemOutcome.Failed, "Dism_InstallersFailed", [], false),
        Pending or PendingVictim => new(ItemOutcome.Failed, "Dism_PendingOperations", [], true),
        StoreCorruption or StoreTooMuchCorruption or ComponentStoreCorrupt => new(ItemOutcome.Failed, "Dism_StoreCorruption", [], true),
        Busy => new(ItemOutcome.Failed, "Dism_Busy", [], true),
        Cancelled or CbsCancel => new(ItemOutcome.Cancelled, "Operation_Cancelled", [], true),
        AccessDenied => new(ItemOutcome.Failed, "Servicing_AccessDenied", [], true),
        InvalidSession => new(ItemOutcome.Failed, "Dism_SessionLost", [], true),
        DiskFull or InsufficientDiskSpace => new(ItemOutcome.Failed, "Dism_Failed", [EngineTextCatalog.FormatErrorCode(errorCode)], true),
        _ => new(ItemOutcome.Failed, "Dism_Failed", [EngineTextCatalog.FormatErrorCode(errorCode)], false),
    };

    /// <summary>
    /// The error code behind an exception of the DISM layer: the code of a DISM exception anywhere
    /// in the chain of inner exceptions, else that of a COM error; null when there is none.
    /// </summary>
    internal static int? TryGetErrorCode(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is DismLayerException dism && dism.ErrorCode != 0)
            {
                return dism.ErrorCode;
            }
        }

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is COMException com && com.HResult != 0)
            {
                return com.HResult;
            }
        }

        return null;
    }
}
