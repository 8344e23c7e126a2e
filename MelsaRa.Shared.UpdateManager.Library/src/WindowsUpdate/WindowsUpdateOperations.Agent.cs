namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

internal sealed partial class WindowsUpdateOperations
{
    /// <summary>
    /// Runs one call on the agent. When the call fails because the agent's connection to its
    /// service is gone, the session is forgotten, so the next call starts a new one; the failure
    /// itself is passed on.
    /// </summary>
    private T CallAgent<T>(Func<T> call)
    {
        ArgumentNullException.ThrowIfNull(call);
        try
        {
            return call();
        }
        catch (Exception exception) when (WuaErrors.TryGetErrorCode(exception) is { } errorCode && WuaErrors.IsAgentDisconnected(errorCode))
        {
            ForgetAgent(errorCode);
            throw;
        }
    }
}
