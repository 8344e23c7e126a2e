/*
 * Creates a COM update session inside WuaApartment, sets the caller's client application ID on it,
 * and wraps it in a ComWindowsUpdateAgent.
 */
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Default <see cref="IWindowsUpdateAgentFactory"/>: one fresh
/// <c>Microsoft.Update.Session</c> per call, created inside the
/// Windows Update Agent apartment.
/// </summary>
internal sealed class ComWindowsUpdateAgentFactory : IWindowsUpdateAgentFactory
{
    public IWindowsUpdateAgent Create(string clientApplicationId)
    {
        // Null, empty or whitespace-only IDs throw before any COM object is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApplicationId);

        return WuaApartment.Run<ComWindowsUpdateAgent>(() =>
        {
            IUpdateSession session = WuaComObjects.Create<IUpdateSession>(WuaClassIds.UpdateSession);
            try
            {
                session.ClientApplicationID = clientApplicationId;
                Internals.Log?.Debug("Windows Update Agent session created (ClientApplicationID {0}).", clientApplicationId);
                return new ComWindowsUpdateAgent(session, clientApplicationId);
            }
            catch
            {
                // If setting the ID or building the wrapper fails, nothing else holds the session,
                // so it is released before the original exception is rethrown.
                WuaComObjects.Release(session);
                throw;
            }
        });
    }
}
