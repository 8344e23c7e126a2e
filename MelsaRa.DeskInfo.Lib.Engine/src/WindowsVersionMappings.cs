namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One Windows 10/11 release: the first build number that belongs to it, its release id and its
/// codename.
/// </summary>
internal sealed record WindowsVersionMapping(int Build, WindowsVersion WindowsVersion, string? Version, string? Codename);

/// <summary>
/// Maps Windows 10 and 11 build numbers to <see cref="WindowsVersion"/> members, and members to
/// their release id and codename.
/// </summary>
internal static class WindowsVersionMappings
{
    /// <summary>
    /// Ordered by build. A Windows 10 release keeps its build number through all its updates (only
    /// the UBR grows), so a build between two releases is a preview of the later one.
    /// </summary>
    private static readonly WindowsVersionMapping[] Mappings =
    [
        new(9841, WindowsVersion.Win10_1507_Threshold1_InsiderPreview, null, "Threshold 1"),
        new(10240, WindowsVersion.Win10_1507_Threshold1, "1507", "Threshold 1"),
        new(10241, WindowsVersion.Win10_1511_Threshold2_InsiderPreview, null, "Threshold 2"),
        new(10586, WindowsVersion.Win10_1511_Threshold2, "1511", "Threshold 2"),
        new(10587, WindowsVersion.Win10_1607_Redstone1_InsiderPreview, null, "Redstone 1"),
        new(14393, WindowsVersion.Win10_1607_Redstone1, "1607", "Redstone 1"),
        new(14394, WindowsVersion.Win10_1703_Redstone2_InsiderPreview, null, "Redstone 2"),
        new(15063, WindowsVersion.Win10_1703_Redstone2, "1703", "Redstone 2"),
        new(15064, WindowsVersion.Win10_1709_Redstone3_InsiderPreview, null, "Redstone 3"),
        new(16299, WindowsVersion.Win10_1709_Redstone3, "1709", "Redstone 3"),
        new(16300, WindowsVersion.Win10_1803_Redstone4_InsiderPreview, null, "Redstone 4"),
        new(17134, WindowsVersion.Win10_1803_Redstone4, "1803", "Redstone 4"),
        new(17135, WindowsVersion.Win10_1809_Redstone5_InsiderPreview, null, "Redstone 5"),
        new(17763, WindowsVersion.Win10_1809_Redstone5, "1809", "Redstone 5"),
        new(17764, WindowsVersion.Win10_1809_19H1_InsiderPreview, null, "19H1"),
        new(18362, WindowsVersion.Win10_1903_19H1, "1903", "19H1"),
        new(18363, WindowsVersion.Win10_1909_19H2, "1909", "19H2"),
        new(18364, WindowsVersion.Win10_1909_20H1_InsiderPreview, null, "Vibranium"),
        new(19041, WindowsVersion.Win10_2004_20H1, "2004", "Vibranium"),
        new(19042, WindowsVersion.Win10_2009_20H2, "20H2", "Vibranium"),
        new(19043, WindowsVersion.Win10_2105_21H1, "21H1", "Vibranium"),
        new(19044, WindowsVersion.Win10_2111_21H2, "21H2", "Vibranium"),
        new(19045, WindowsVersion.Win10_22H2, "22H2", "Vibranium"),
        new(19046, WindowsVersion.Win10_22H1_InsiderPreview, null, null),
        new(21996, WindowsVersion.Win11_21H2, "21H2", "Sun Valley"),
        new(21999, WindowsVersion.Win11_21H2_21999, "21H2", "Sun Valley"),
        new(22000, WindowsVersion.Win11_21H2_22000, "21H2", "Sun Valley"),
        new(22621, WindowsVersion.Win11_22H2, "22H2", "Sun Valley 2"),
        new(22631, WindowsVersion.Win11_23H2, "23H2", "Sun Valley 3"),
        new(26100, WindowsVersion.Win11_24H2, "24H2", "Germanium"),
    ];

    /// <summary>
    /// The release a Windows 10/11 build belongs to: the last mapping whose first build is not
    /// above it; <c>null</c> for builds older than the first Windows 10 preview.
    /// </summary>
    public static WindowsVersionMapping? GetWindowsVersionMapping(int build)
    {
        WindowsVersionMapping? match = null;
        foreach (WindowsVersionMapping mapping in Mappings)
        {
            if (mapping.Build > build)
                break;
            match = mapping;
        }
        return match;
    }

    /// <summary>The release id ("1909", "22H2"); <c>null</c> for previews and older Windows.</summary>
    public static string? GetVersion(WindowsVersion version)
        => Find(version)?.Version;

    /// <summary>The development codename of the release, or <c>null</c> when it has none.</summary>
    public static string? GetCodename(WindowsVersion version)
        => version switch
        {
            WindowsVersion.WinXP => "Whistler",
            WindowsVersion.WinVista => "Longhorn",
            WindowsVersion.Win7 => "Windows 7",
            WindowsVersion.Win8 => "Windows 8",
            WindowsVersion.Win81 => "Blue",
            _ => Find(version)?.Codename
        };

    private static WindowsVersionMapping? Find(WindowsVersion version)
        => Array.Find(Mappings, m => m.WindowsVersion == version);
}

/// <summary>
/// Maps the <c>EditionID</c> registry value to a <see cref="WindowsEdition"/>.
/// </summary>
internal static class WindowsEditionMapper
{
    /// <summary>
    /// The order matters: "ProfessionalEducation" is an Education edition and
    /// "IoTEnterprise" an IoT one, so those prefixes are tested before Professional and Enterprise.
    /// </summary>
    public static WindowsEdition Map(string? editionId)
    {
        if (string.IsNullOrWhiteSpace(editionId))
            return WindowsEdition.Unknown;

        string id = editionId.Trim();
        if (id.StartsWith("IoT", StringComparison.OrdinalIgnoreCase))
            return WindowsEdition.IoT;
        if (id.StartsWith("Server", StringComparison.OrdinalIgnoreCase))
            return WindowsEdition.Server;
        if (id.StartsWith("Education", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("ProfessionalEducation", StringComparison.OrdinalIgnoreCase))
            return WindowsEdition.Education;
        if (id.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase))
            return WindowsEdition.Enterprise;
        if (id.StartsWith("Professional", StringComparison.OrdinalIgnoreCase))
            return WindowsEdition.Pro;
        if (id.StartsWith("Core", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("Home", StringComparison.OrdinalIgnoreCase))
            return WindowsEdition.Home;
        return WindowsEdition.Unknown;
    }
}
