namespace MelsaRa.DiskCommander.WinApp.Logic.Cli;

/// <summary>Exit codes reported by the command line mode.</summary>
public enum CliExitCode
{
    /// <summary>
    /// Explicit numbers. Any nonzero code means the run did not succeed.
    /// </summary>
    Success = 0,
    InvalidArguments = 1,
    PathNotFound = 2,
    ExportFailed = 3,
    ScanFailed = 4,
    Cancelled = 5,
    PremiumRequired = 6,
    NotInThisEdition = 7,
}
