using System;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

/// <summary>
/// Event args carrying a backup source.
/// </summary>
public class BackupSourceEventArgs : EventArgs
{
    /// <summary>
    /// The source this event refers to; the constructor does not check it for null.
    /// </summary>
    public IBackupSource Source { get; }

    public BackupSourceEventArgs(IBackupSource source) => Source = source;
}
