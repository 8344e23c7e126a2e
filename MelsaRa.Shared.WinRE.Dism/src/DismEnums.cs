namespace MelsaRa.Shared.WinRE.Dism;

// The values are the ones dismapi.h defines, so they pass to and from the native API unchanged.

/// <summary>How much DISM writes to its log file.</summary>
public enum DismLogLevel
{
    /// <summary>Errors only (DismLogErrors).</summary>
    ErrorsOnly = 0,

    /// <summary>Errors, warnings, information and debug output (DismLogErrorsWarningsInfoDebug).</summary>
    LogsAndDebug = 3,
}

/// <summary>The health of a mounted image.</summary>
public enum DismMountStatus
{
    /// <summary>The image is mounted and usable.</summary>
    Ok = 0,

    /// <summary>The image must be remounted, for example after a restart.</summary>
    NeedsRemount = 1,

    /// <summary>The mount is damaged.</summary>
    Invalid = 2,
}

/// <summary>How an image is mounted.</summary>
public enum DismMountMode
{
    /// <summary>Mounted for changes.</summary>
    ReadWrite = 0,

    /// <summary>Mounted read-only.</summary>
    ReadOnly = 1,
}

/// <summary>The state of a package or feature.</summary>
public enum DismPackageFeatureState
{
    NotPresent = 0,
    UninstallPending = 1,
    Staged = 2,
    Removed = 3,
    Installed = 4,
    InstallPending = 5,
    Superseded = 6,
    PartiallyInstalled = 7,
}

/// <summary>The release type of a package.</summary>
public enum DismReleaseType
{
    CriticalUpdate = 0,
    Driver = 1,
    FeaturePack = 2,
    Hotfix = 3,
    SecurityUpdate = 4,
    SoftwareUpdate = 5,
    Update = 6,
    UpdateRollup = 7,
    LanguagePack = 8,
    Foundation = 9,
    ServicePack = 10,
    Product = 11,
    LocalPack = 12,
    Other = 13,
    OnDemandPack = 14,
}

/// <summary>Whether a package needs a restart.</summary>
public enum DismRestartType
{
    /// <summary>No restart.</summary>
    No = 0,

    /// <summary>A restart may be needed.</summary>
    Possible = 1,

    /// <summary>A restart is needed.</summary>
    Reboot = 2,
}

/// <summary>The processor architecture of an image (the PROCESSOR_ARCHITECTURE values).</summary>
public enum DismProcessorArchitecture
{
    X86 = 0,
    Arm = 5,
    Amd64 = 9,
    Neutral = 11,
    Arm64 = 12,
}

/// <summary>Extra options of a mount, combined with the read-only or read/write mode.</summary>
[Flags]
public enum DismMountImageOptions
{
    /// <summary>No extra option.</summary>
    None = 0,
}
