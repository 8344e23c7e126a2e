using System.Globalization;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Builds the search criteria the engine uses and stores.
/// </summary>
/// <remarks>
/// A caller's own criteria are used as given, only trimmed; otherwise the
/// criteria follow from the requested scope.
/// </remarks>
internal static class WuCriteria
{
    // ---------------------------------------------------------------------------
    // Update services
    // ---------------------------------------------------------------------------

    /// <summary>The well-known id of Microsoft Update.</summary>
    internal const string MicrosoftUpdateServiceId = "7971f918-a847-4430-9279-4a52d1efe18d";

    // ---------------------------------------------------------------------------
    // Server selection codes
    // ---------------------------------------------------------------------------

    internal const int ServerSelectionDefault = 0;
    /// <summary>
    /// These values are passed to the agent as its server selection codes. Changing them changes
    /// which server is searched.
    /// </summary>
    internal const int ServerSelectionManagedServer = 1;
    internal const int ServerSelectionWindowsUpdate = 2;
    /// <summary>
    /// ServerSelectionOthers stands for Microsoft Update only together with
    /// MicrosoftUpdateServiceId. On the way back, "others" with any other service id reads as
    /// Default.
    /// </summary>
    internal const int ServerSelectionOthers = 3;

    /// <summary>
    /// The default scope: software updates that are neither installed nor
    /// hidden.
    /// </summary>
    private const string AvailableSoftware = "IsInstalled=0 and IsHidden=0 and Type='Software'";
    /// <summary>
    /// This text is repeated inline in Build's driver branch rather than referenced. A change here
    /// must be mirrored there.
    /// </summary>
    private const string AvailableDrivers = "IsInstalled=0 and IsHidden=0 and Type='Driver'";

    /// <summary>
    /// Resolves the criteria the searcher stores and sends.
    /// </summary>
    internal static string Build(WuSearchOptions options)
    {
        // Options are required. A null options object is a caller error, not an empty search.
        ArgumentNullException.ThrowIfNull(options);

        // The caller's criteria wins and is only trimmed; an explicit
        // criteria carries no implicit install filter.
        if (!string.IsNullOrWhiteSpace(options.Criteria))
        {
            // Trimming happens only after the whitespace check. So blank or whitespace-only
            // criteria fall back to the scope instead of sending an empty string to the agent.
            return options.Criteria.Trim();
        }

        // Scopes other than Hidden and Installed, including unknown enum values, fall to the
        // not-installed, not-hidden default. IncludeDrivers affects only that default.
        return options.Scope switch
        {
            WuSearchScope.Hidden => "IsHidden=1",
            WuSearchScope.Installed => "IsInstalled=1",
            _ => options.IncludeDrivers
                ? "IsInstalled=0 and IsHidden=0 and Type='Software' or IsInstalled=0 and IsHidden=0 and Type='Driver'"
                : AvailableSoftware,
        };
    }

    /// <summary>
    /// The criteria covering only the given update id.
    /// </summary>
    internal static string ForUpdateId(string updateId)
    {
        if (!Guid.TryParse(updateId, out Guid id))
        {
            throw new ArgumentException("An update id is a GUID.", nameof(updateId));
        }

        // Going through Guid parsing rejects anything that could break out of the quoted literal.
        // The "D" format gives one canonical form, so "{ABC...}" and "abc..." produce the same
        // criteria.
        return $"UpdateID='{id:D}'";
    }

    /// <summary>
    /// An update id in its canonical form; an id that is not a GUID is only
    /// trimmed.
    /// </summary>
    internal static string NormalizeUpdateId(string updateId)
    {
        ArgumentNullException.ThrowIfNull(updateId);

        // A GUID in any accepted form comes back lowercase and hyphenated, so ids compare equal as
        // strings. Anything else is kept apart from GUIDs and is only trimmed.
        return Guid.TryParse(updateId, out Guid id)
            ? id.ToString("D", CultureInfo.InvariantCulture)
            : updateId.Trim();
    }

    /// <summary>
    /// The agent's server selection code for a server.
    /// </summary>
    internal static int ToServerSelection(WuServer server) => server switch
    {
        WuServer.ManagedServer => ServerSelectionManagedServer,
        WuServer.WindowsUpdate => ServerSelectionWindowsUpdate,
        WuServer.MicrosoftUpdate => ServerSelectionOthers,
        _ => ServerSelectionDefault,
    };

    /// <summary>
    /// The server an agent server selection code stands for; the "others"
    /// selection counts as Microsoft Update only with its service id.
    /// </summary>
    internal static WuServer FromServerSelection(int serverSelection, string serviceId) => serverSelection switch
    {
        ServerSelectionManagedServer => WuServer.ManagedServer,
        ServerSelectionWindowsUpdate => WuServer.WindowsUpdate,
        ServerSelectionOthers when string.Equals(serviceId, MicrosoftUpdateServiceId, StringComparison.OrdinalIgnoreCase)
            => WuServer.MicrosoftUpdate,
        _ => WuServer.Default,
    };
}
