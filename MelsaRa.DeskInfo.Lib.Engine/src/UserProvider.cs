namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Reads the machine name and the current user's name from the process environment.
/// </summary>
public sealed class UserProvider
{
    private readonly IEngineLogger _log;

    public UserProvider(EngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _log = options.Logger;
    }

    /// <summary>A name that cannot be read stays <c>null</c>.</summary>
    public UserSnapshot GetSnapshot()
    {
        return new UserSnapshot
        {
            MachineName = Read(() => Environment.MachineName),
            UserName = Read(() => Environment.UserName),
        };
    }

    private string? Read(Func<string> read)
    {
        try
        {
            string value = read();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (InvalidOperationException ex)
        {
            _log.Debug("UserProvider: " + ex.Message);
            return null;
        }
    }
}
