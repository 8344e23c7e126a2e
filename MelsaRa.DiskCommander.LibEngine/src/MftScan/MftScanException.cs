using System;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Thrown when the MFT scan fails; <see cref="Kind"/> tells the cause.
/// </summary>
public class MftScanException : Exception
{
    /// <summary>
    /// Lets callers tell failure causes apart without parsing the message.
    /// </summary>
    public MftScanErrorKind Kind { get; }

    public MftScanException(MftScanErrorKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
    }
}
