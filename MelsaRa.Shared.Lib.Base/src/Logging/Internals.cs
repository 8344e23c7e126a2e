namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// Holds the application log shared by every library. It stays null until the application
/// creates one, so callers write <c>Internals.Log?.Info(...)</c> and nothing is written before.
/// </summary>
public static class Internals
{
    /// <summary>
    /// The application log; set by the application at start (<c>Internals.Log = new Log()</c>)
    /// and set back to null to stop logging.
    /// </summary>
    public static Log? Log { get; set; }
}
