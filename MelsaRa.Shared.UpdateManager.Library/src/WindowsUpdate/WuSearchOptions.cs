namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>Controls a <see cref="IWindowsUpdateApi.SearchAsync"/> request.</summary>
public sealed record WuSearchOptions {
    /// <summary>Which update class to query. Defaults to <see cref="WuSearchScope.InstalledAndUpdatable"/>.</summary>
    public WuSearchScope Scope { get; init; } = WuSearchScope.InstalledAndUpdatable;

    /// <summary>Include driver updates alongside software updates.</summary>
    public bool IncludeDrivers { get; init; }

    /// <summary>
    /// Overrides which server the request targets. <see langword="null"/> (the default) means
    /// "the currently configured server".
    /// </summary>
    public WuServer? Server { get; init; }

    /// <summary>Reach the update server over the network. Defaults to <see langword="true"/>.</summary>
    public bool Online { get; init; } = true;

    /// <summary>
    /// Extra query predicate. <see langword="null"/> by default.
    /// </summary>
    public string? Criteria { get; init; }

    /// <summary>Whether the request scans the installed updates; a search for updates to install leaves it false.</summary>
    public bool ScanningInstalled { get; init; }
}
