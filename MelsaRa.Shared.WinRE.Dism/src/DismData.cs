namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>Progress of one DISM call: <see cref="Current"/> of <see cref="Total"/> units.</summary>
public readonly record struct DismProgress(uint Current, uint Total);

/// <summary>A package as DISM lists it.</summary>
public sealed record DismPackage
{
    public string PackageName { get; init; } = string.Empty;

    public DismPackageFeatureState PackageState { get; init; }

    public DismReleaseType ReleaseType { get; init; }

    /// <summary>The install time in UTC; <c>default</c> when DISM reports none.</summary>
    public DateTime InstallTime { get; init; }
}

/// <summary>A custom property of a package.</summary>
public sealed record DismCustomProperty(string? Name, string? Value, string? Path);

/// <summary>A feature of a package with its state.</summary>
public sealed record DismFeature(string? FeatureName, DismPackageFeatureState State);

/// <summary>The details of one package (DismGetPackageInfo, DismGetPackageInfoEx).</summary>
public sealed record DismPackageInfo
{
    public string PackageName { get; init; } = string.Empty;

    public DismPackageFeatureState PackageState { get; init; }

    public DismReleaseType ReleaseType { get; init; }

    public DateTime InstallTime { get; init; }

    /// <summary>Whether the package applies to the image.</summary>
    public bool Applicable { get; init; }

    public string? Company { get; init; }

    public string? DisplayName { get; init; }

    public string? Description { get; init; }

    public string? InstallClient { get; init; }

    public string? ProductName { get; init; }

    public string? ProductVersion { get; init; }

    public DismRestartType RestartRequired { get; init; }

    public string? SupportInformation { get; init; }

    /// <summary>The capability id; only DismGetPackageInfoEx reports it.</summary>
    public string? CapabilityId { get; init; }

    public IReadOnlyList<DismCustomProperty> CustomProperties { get; init; } = [];

    public IReadOnlyList<DismFeature> Features { get; init; } = [];

    /// <summary>Whether the details came from DismGetPackageInfoEx.</summary>
    public bool HasExtendedInfo { get; init; }
}

/// <summary>One image (index) of an image file.</summary>
public sealed record DismImageInfo
{
    public int ImageIndex { get; init; }

    public string? ImageName { get; init; }

    public string? ImageDescription { get; init; }

    public ulong ImageSize { get; init; }

    public DismProcessorArchitecture Architecture { get; init; }

    public string? EditionId { get; init; }

    public string? ProductName { get; init; }

    /// <summary>Major, minor and build of the Windows in the image.</summary>
    public Version? ProductVersion { get; init; }

    /// <summary>The service pack build, which carries the update build revision.</summary>
    public int SpBuild { get; init; }

    public IReadOnlyList<string>? Languages { get; init; }
}

/// <summary>An image mounted on this computer.</summary>
public sealed record DismMountedImageInfo
{
    public string MountPath { get; init; } = string.Empty;

    public string? ImageFilePath { get; init; }

    public int ImageIndex { get; init; }

    public DismMountMode MountMode { get; init; }

    public DismMountStatus MountStatus { get; init; }
}
