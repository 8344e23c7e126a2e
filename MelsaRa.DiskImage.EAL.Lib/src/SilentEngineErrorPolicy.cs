namespace MelsaRa.DiskImage.EAL.Lib
{
    // Policy controlling how SilentEngine handles internal errors and logging.
    public enum SilentEngineErrorPolicy
    {
        /// <summary>Suppress all error reporting (silent). Default behavior.</summary>
        Ignore = 0,
        /// <summary>Report errors via the logging subsystem but continue execution.</summary>
        Report = 1,
        /// <summary>Fail fast: propagate errors as exceptions instead of suppressing.</summary>
        Fail = 2
    }
}
