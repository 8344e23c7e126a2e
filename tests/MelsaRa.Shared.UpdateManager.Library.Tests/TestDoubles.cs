using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

/// <summary>A temporary folder removed after the test.</summary>
internal sealed class TempFolder : IDisposable
{
    internal TempFolder()
    {
        // Each instance gets its own folder under the system temp path. Ten hex characters of a
        // GUID keep the path short.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "um-tests-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(Path);
    }

    internal string Path { get; }

    /// <summary>
    /// An absolute part would replace the root, as Path.Combine does.
    /// </summary>
    internal string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    /// <summary>
    /// Parent folders are created so nested relative paths work. The default content makes every
    /// file non-empty.
    /// </summary>
    internal string File(string relative, string content = "x")
    {
        var file = Combine(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, content);
        return file;
    }

    /// <summary>
    /// Only IOException is swallowed: a file still open leaves the folder behind instead of failing
    /// the test. Other exceptions still propagate.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>An engine over the test's services: the image as DISM, the data folder inside the temporary folder.</summary>
internal static class TestEngine
{
    /// <summary>
    /// Every service not given defaults to a harmless double. The data folder lies inside the temp
    /// folder, so tests can inspect what the engine leaves there.
    /// </summary>
    internal static UpdateManagerEngine Create(TempFolder temp, FakeImage image, IUpdateManagerCallbacks? callbacks = null,
        ISystemEnvironment? environment = null, IPackageExpander? expander = null, IWindowsUpdateAgentFactory? windowsUpdate = null)
        => new(callbacks ?? new RecordingCallbacks(), new UpdateManagerOptions { DataDirectory = temp.Combine("data") }, new EngineServices
        {
            SystemEnvironment = environment ?? new FakeSystemEnvironment(),
            DismHosts = new FakeDismHost(image),
            ServicingLock = new FreeLock(),
            PackageExpander = expander ?? new NoExpander(),
            WindowsUpdate = windowsUpdate ?? new NoWindowsUpdate(),
            TrustedBaseForTests = temp.Path,
            ProtectDataDirectoriesForTests = false,
        });
}

/// <summary>The system facts of a test: the file system as it is, everything else as set.</summary>
internal sealed class FakeSystemEnvironment : ISystemEnvironment
{
    /// <summary>
    /// Defaults are elevated and not WinPE; tests change them through the setters.
    /// </summary>
    public bool IsElevated { get; set; } = true;
    public bool IsWindowsPE { get; set; }
    public string RunningSystemRoot { get; set; } = "/running-system/";
    public string CurrentOperator { get; set; } = @"TEST\Operator";
    public string LegacyHistoryDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Volume, version, registry and service queries report nothing. IsProcessAlive is false, so
    /// any recorded process counts as gone.
    /// </summary>
    public IReadOnlyList<FixedVolume> GetFixedVolumes() => [];
    public string? GetVolumeId(string rootPath) => null;
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public Version? GetFileVersion(string path) => null;
    public OsVersionInfo? GetLiveOsVersion() => null;
    public bool IsProcessAlive(int processId, DateTimeOffset startedNoLaterThanUtc) => false;
    public bool RegistryKeyExists(string hklmSubKey) => false;
    public string? ReadRegistryString(string hklmSubKey, string valueName) => null;
    public int? ReadRegistryDword(string hklmSubKey, string valueName) => null;
    public bool IsServiceDisabled(string serviceName) => false;
}

/// <summary>One image's package store: package files add their packages, removals take them out.</summary>
internal sealed class FakeImage
{
    /// <summary>The package each package file (by file name) holds.</summary>
    internal Dictionary<string, string> PackageOfFile { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// GetPackages hands out a copy, so callers see the list as it was when they asked.
    /// </summary>
    internal List<DismPackage> Packages { get; } = [];

    internal void Add(string name, DismPackageFeatureState state = DismPackageFeatureState.Installed)
        => Packages.Add(new DismPackage { PackageName = name, PackageState = state, ReleaseType = DismReleaseType.Update });
}

/// <summary>
/// All sessions, online or offline, read and change this one image.
/// </summary>
internal sealed class FakeDismSession(FakeImage image) : IDismImageSession
{
    public bool RebootRequired => false;
    public bool LastOperationRebootRequired => false;

    public IReadOnlyList<DismPackage> GetPackages() => image.Packages.ToArray();

    public DismPackageInfo GetPackageInfoByName(string packageName, bool extendedInfo = false)
    {
        // An unknown name throws as DISM does, instead of returning null.
        var package = image.Packages.FirstOrDefault(item => item.PackageName == packageName)
            ?? throw new DismLayerException("not found", unchecked((int)0x800F080C));
        return new DismPackageInfo { PackageName = package.PackageName, PackageState = package.PackageState, ReleaseType = package.ReleaseType, Applicable = true };
    }

    public DismPackageInfo GetPackageInfoByPath(string packagePath, bool ignoreCheck = false)
    {
        // Only the file name is looked up, ordinally; the folder it sits in plays no part. An
        // unmapped file throws.
        if (!image.PackageOfFile.TryGetValue(Path.GetFileName(packagePath), out var name))
        {
            throw new DismLayerException("not applicable", unchecked((int)0x800F081E));
        }

        // The state follows the image: Installed when the package is present, NotPresent
        // otherwise.
        var installed = image.Packages.Any(package => package.PackageName == name);
        return new DismPackageInfo
        {
            PackageName = name,
            PackageState = installed ? DismPackageFeatureState.Installed : DismPackageFeatureState.NotPresent,
            ReleaseType = DismReleaseType.Update,
            Applicable = true,
            DisplayName = "Update " + Path.GetFileNameWithoutExtension(packagePath),
        };
    }

    /// <summary>
    /// One progress report at the halfway mark. An unmapped file throws KeyNotFoundException from
    /// the indexer.
    /// </summary>
    public void AddPackage(string packagePath, bool ignoreCheck, bool preventPending, IProgress<DismProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new DismProgress(50, 100));
        image.Add(image.PackageOfFile[Path.GetFileName(packagePath)]);
    }

    /// <summary>
    /// Every package of that name is removed; a missing one is no error.
    /// </summary>
    public void RemovePackageByName(string packageName, IProgress<DismProgress>? progress, CancellationToken cancellationToken)
        => image.Packages.RemoveAll(package => package.PackageName == packageName);

    public void CommitImage(bool append, IProgress<DismProgress>? progress, CancellationToken cancellationToken = default)
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Create returns this host, so every caller shares the same image. Mount operations throw because
/// no test here mounts.
/// </summary>
internal sealed class FakeDismHost(FakeImage image) : IDismHost, IDismHostFactory
{
    public IDismHost Create(DismLogLevel logLevel, string logFilePath, string scratchDirectory) => this;
    public DismMountedImageInfo[] GetMountedImages() => [];
    public IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath) => [];
    public void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismMountImageOptions options, IProgress<DismProgress>? progress, CancellationToken cancellationToken) => throw new NotSupportedException();
    public void UnmountImage(string mountPath, bool commitChanges, IProgress<DismProgress>? progress, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void RemountImage(string mountPath) => throw new NotSupportedException();
    public void CleanupMountpoints() => throw new NotSupportedException();
    public string? GetLastErrorMessage() => null;
    public IDismImageSession OpenOnlineSession(bool cachePackageList) => new FakeDismSession(image);
    public IDismImageSession OpenOfflineSession(string rootPath, bool cachePackageList) => new FakeDismSession(image);

    public void Dispose()
    {
    }
}

internal sealed class FreeLock : IServicingLock
{
    /// <summary>
    /// A lock is always granted. Disposing the MemoryStream releases nothing, so holders may
    /// overlap.
    /// </summary>
    public IDisposable? TryAcquire(TimeSpan timeout, CancellationToken cancellationToken) => new MemoryStream();
}

internal sealed class NoExpander : IPackageExpander
{
    /// <summary>
    /// Every file fails to list, so any .msu comes out Invalid.
    /// </summary>
    public IReadOnlyList<string> List(string msuPath, CancellationToken cancellationToken) => throw new IOException("not a cabinet");
    public string ExtractFile(string msuPath, string fileName, string destinationDirectory, CancellationToken cancellationToken) => throw new IOException("not a cabinet");
}

/// <summary>Cabinets whose file lists the test gives; extracting writes a small file.</summary>
internal sealed class ListedExpander : IPackageExpander
{
    /// <summary>
    /// Keyed by file name, ignoring case.
    /// </summary>
    internal Dictionary<string, string[]> Payloads { get; } = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> List(string msuPath, CancellationToken cancellationToken)
        => Payloads.TryGetValue(Path.GetFileName(msuPath), out var files) ? files : throw new IOException("not a cabinet");

    /// <summary>
    /// Nothing checks that fileName is in the payload list. The written file is what the engine
    /// must clean up afterwards.
    /// </summary>
    public string ExtractFile(string msuPath, string fileName, string destinationDirectory, CancellationToken cancellationToken)
    {
        var extracted = Path.Combine(destinationDirectory, fileName);
        File.WriteAllText(extracted, "inner");
        return extracted;
    }
}

internal sealed class NoWindowsUpdate : IWindowsUpdateAgentFactory
{
    /// <summary>
    /// Any attempt to reach Windows Update throws.
    /// </summary>
    public IWindowsUpdateAgent Create(string clientApplicationId) => throw new NotSupportedException();
}

internal sealed class RecordingCallbacks : IUpdateManagerCallbacks
{
    internal List<string> Errors { get; } = [];
    public void OnProgressChanged(double fraction) { }
    public void OnStatusTextChanged(string text) { }
    public void OnStepChanged(int currentStep, int totalSteps, string stepDescription) { }
    public void OnError(string message, string title) => Errors.Add(message);
    /// <summary>
    /// Every confirmation is declined.
    /// </summary>
    public bool OnConfirmation(string message, string title) => false;
    public void OnItemCompleted(OperationItemResult result) { }
}
