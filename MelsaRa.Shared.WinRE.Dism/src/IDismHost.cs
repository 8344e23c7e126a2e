namespace MelsaRa.Shared.WinRE.Dism;

/// <summary>
/// An initialized DISM API: image files, mounts and sessions. Disposing it shuts DISM down once the
/// last host of the process is gone.
/// </summary>
public interface IDismHost : IDisposable
{
    /// <summary>The images mounted on this computer.</summary>
    DismMountedImageInfo[] GetMountedImages();

    /// <summary>The images (indexes) of a .wim, .esd or .vhd(x) file.</summary>
    IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath);

    /// <summary>Mounts one image of an image file on an empty folder.</summary>
    void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly,
        DismMountImageOptions options, IProgress<DismProgress>? progress, CancellationToken cancellationToken);

    /// <summary>Unmounts an image, committing or discarding its changes.</summary>
    void UnmountImage(string mountPath, bool commitChanges, IProgress<DismProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>Remounts an image that needs it.</summary>
    void RemountImage(string mountPath);

    /// <summary>Removes the files of damaged or abandoned mounts.</summary>
    void CleanupMountpoints();

    /// <summary>DISM's text of the last failure on this thread, or null.</summary>
    string? GetLastErrorMessage();

    /// <summary>Opens a session on the running Windows.</summary>
    IDismImageSession OpenOnlineSession(bool cachePackageList);

    /// <summary>Opens a session on an offline Windows folder or a mounted image.</summary>
    IDismImageSession OpenOfflineSession(string rootPath, bool cachePackageList);
}

/// <summary>An open DISM session on one image.</summary>
public interface IDismImageSession : IDisposable
{
    /// <summary>Whether any change made through this session needs a restart.</summary>
    bool RebootRequired { get; }

    /// <summary>Whether the last change made through this session needs a restart.</summary>
    bool LastOperationRebootRequired { get; }

    /// <summary>The packages of the image.</summary>
    IReadOnlyList<DismPackage> GetPackages();

    /// <summary>The details of an installed package; with <paramref name="extendedInfo"/> the capability id too.</summary>
    DismPackageInfo GetPackageInfoByName(string packageName, bool extendedInfo = false);

    /// <summary>
    /// The details of a package file. Unless <paramref name="ignoreCheck"/> is set, a package DISM
    /// reports as not applicable to the image fails with CBS_E_NOT_APPLICABLE (0x800F081E).
    /// </summary>
    DismPackageInfo GetPackageInfoByPath(string packagePath, bool ignoreCheck = false);

    /// <summary>Adds a package file (.cab or .msu) to the image.</summary>
    void AddPackage(string packagePath, bool ignoreCheck, bool preventPending,
        IProgress<DismProgress>? progress, CancellationToken cancellationToken);

    /// <summary>Removes an installed package by its name.</summary>
    void RemovePackageByName(string packageName, IProgress<DismProgress>? progress, CancellationToken cancellationToken);

    /// <summary>Writes the changes of a mounted image back to its file; <paramref name="append"/> adds them as a new image.</summary>
    void CommitImage(bool append, IProgress<DismProgress>? progress, CancellationToken cancellationToken = default);
}
