namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>
/// Progress of a running duplicate compare: the current phase, bytes read so
/// far out of the estimated total, and which round runs and how many are
/// expected.
/// </summary>
public readonly struct DuplicateScanProgress(
    DuplicateScanPhase phase,
    long bytesRead,
    long totalBytesToRead,
    int round = 0,
    int estimatedRounds = 0,
    int filesDone = 0,
    int filesInRound = 0,
    bool checkingHardLinks = false)
{
    /// <summary>
    /// Phase says which step of the compare this report belongs to.
    /// </summary>
    public DuplicateScanPhase Phase { get; } = phase;
    public long BytesRead { get; } = bytesRead;
    /// <summary>
    /// An estimate, so BytesRead may not end exactly at it.
    /// </summary>
    public long TotalBytesToRead { get; } = totalBytesToRead;
    /// <summary>
    /// Round and EstimatedRounds default to 0 when no rounds are reported.
    /// </summary>
    public int Round { get; } = round;
    public int EstimatedRounds { get; } = estimatedRounds;
    /// <summary>
    /// Files finished in the running round.
    /// </summary>
    public int FilesDone { get; } = filesDone;
    /// <summary>
    /// FilesDone counts against this; both are 0 unless given.
    /// </summary>
    public int FilesInRound { get; } = filesInRound;
    /// <summary>True while the hard-link check runs.</summary>
    public bool CheckingHardLinks { get; } = checkingHardLinks;
}
