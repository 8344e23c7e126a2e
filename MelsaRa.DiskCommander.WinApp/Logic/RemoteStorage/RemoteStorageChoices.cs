namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>How a conflict of a remotely edited file is resolved.</summary>
internal enum RemoteConflictChoice
{
    /// <summary>
    /// Overwrite is 0, the default of an unset choice.
    /// </summary>
    Overwrite,
    SaveAsCopy,
    Discard
}

/// <summary>State of a remotely edited file.</summary>
internal enum RemoteEditState
{
    Synced,
    Uploading,
    Conflict,
    Failed
}

/// <summary>How a transfer resolves a file that already exists at the destination.</summary>
internal enum TransferConflictChoice
{
    Replace,
    Skip,
    KeepBoth,
    Cancel
}

/// <summary>How a transfer continues after an error.</summary>
internal enum TransferErrorChoice
{
    /// <summary>
    /// Retry is 0, the default of an unset choice.
    /// </summary>
    Retry,
    Skip,
    Cancel
}
