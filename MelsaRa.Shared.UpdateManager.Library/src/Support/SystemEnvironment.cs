using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using Microsoft.Win32;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.UpdateManager.Library.Support;

/// <summary>The live <see cref="ISystemEnvironment"/>: the running Windows, its registry, volumes, files and processes.</summary>
internal sealed partial class SystemEnvironment : ISystemEnvironment
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string WindowsPEKey = @"SYSTEM\CurrentControlSet\Control\MiniNT";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    /// <summary>The start type of a disabled service.</summary>
    private const int ServiceDisabled = 4;

    private readonly Lazy<bool> _isElevated = new(ReadIsElevated);
    private readonly Lazy<bool> _isWindowsPE;

    internal SystemEnvironment()
    {
        _isWindowsPE = new Lazy<bool>(() => RegistryKeyExists(WindowsPEKey));
    }

    public bool IsElevated => _isElevated.Value;

    public bool IsWindowsPE => _isWindowsPE.Value;

    /// <summary>The root of the running installation, for example <c>C:\</c>.</summary>
    public string RunningSystemRoot
        => Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows, Environment.SpecialFolderOption.DoNotVerify))
           ?? string.Empty;

    public string CurrentOperator
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return identity.Name;
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or PlatformNotSupportedException)
            {
                return Environment.UserDomainName + "\\" + Environment.UserName;
            }
        }
    }

    /// <summary>The history folder of UpdateRemover 1.x, the predecessor whose records can be imported.</summary>
    public string LegacyHistoryDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "MelsaRa", "UpdateRemover", "History");

    public IReadOnlyList<FixedVolume> GetFixedVolumes()
    {
        var volumes = new List<FixedVolume>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    volumes.Add(new FixedVolume(drive.RootDirectory.FullName, GetVolumeId(drive.RootDirectory.FullName)));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log?.Info("The drive {0} is skipped: {1}", drive.Name, exception.Message);
            }
        }

        return volumes;
    }

    public string? GetVolumeId(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || !OperatingSystem.IsWindows())
        {
            return null;
        }

        // The volume of a folder is the one of its mount point; GetVolumePathName finds that.
        var mountPoint = new char[1024];
        if (!GetVolumePathName(rootPath, mountPoint, mountPoint.Length))
        {
            return null;
        }

        var path = FromBuffer(mountPoint);
        if (!path.EndsWith('\\'))
        {
            path += "\\";
        }

        var volumeName = new char[64];
        return GetVolumeNameForVolumeMountPoint(path, volumeName, volumeName.Length) ? FromBuffer(volumeName) : null;
    }

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public Version? GetFileVersion(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var info = FileVersionInfo.GetVersionInfo(path);
        if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
        {
            return null;
        }

        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    public OsVersionInfo? GetLiveOsVersion()
    {
        var buildText = ReadRegistryString(CurrentVersionKey, "CurrentBuildNumber") ?? ReadRegistryString(CurrentVersionKey, "CurrentBuild");
        if (!int.TryParse(buildText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var build))
        {
            return null;
        }

        var major = ReadRegistryDword(CurrentVersionKey, "CurrentMajorVersionNumber") ?? 10;
        var minor = ReadRegistryDword(CurrentVersionKey, "CurrentMinorVersionNumber") ?? 0;
        var ubr = ReadRegistryDword(CurrentVersionKey, "UBR");
        var displayVersion = ReadRegistryString(CurrentVersionKey, "DisplayVersion") ?? ReadRegistryString(CurrentVersionKey, "ReleaseId");
        var architecture = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.X64 => "amd64",
            Architecture.Arm => "arm",
            Architecture.Arm64 => "arm64",
            _ => null,
        };

        return new OsVersionInfo
        {
            Version = new Version(major, minor, build, Math.Max(ubr ?? 0, 0)),
            Ubr = ubr,
            ProductName = ReadRegistryString(CurrentVersionKey, "ProductName"),
            DisplayVersion = string.IsNullOrWhiteSpace(displayVersion) ? OsVersionDetector.GetDisplayVersion(build) : displayVersion,
            EditionId = ReadRegistryString(CurrentVersionKey, "EditionID"),
            Architecture = architecture,
            Source = OsVersionSource.LiveSystem,
        };
    }

    public bool IsProcessAlive(int processId, DateTimeOffset startedNoLaterThanUtc)
    {
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
            {
                return false;
            }

            // A process started after the given time reuses the id of the one that ended.
            return process.StartTime.ToUniversalTime() <= startedNoLaterThanUtc.UtcDateTime;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // A process whose start time cannot be read (another session, protected) is alive.
            return true;
        }
    }

    public bool RegistryKeyExists(string hklmSubKey)
    {
        using var key = OpenKey(hklmSubKey);
        return key is not null;
    }

    public string? ReadRegistryString(string hklmSubKey, string valueName)
    {
        using var key = OpenKey(hklmSubKey);
        return key?.GetValue(valueName) switch
        {
            string text => text,
            string[] lines => string.Join(Environment.NewLine, lines),
            _ => null,
        };
    }

    public int? ReadRegistryDword(string hklmSubKey, string valueName)
    {
        using var key = OpenKey(hklmSubKey);
        return key?.GetValue(valueName) is int value ? value : null;
    }

    public bool IsServiceDisabled(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        return ReadRegistryDword(ServicesKey + serviceName, "Start") == ServiceDisabled;
    }

    private static RegistryKey? OpenKey(string hklmSubKey)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return baseKey.OpenSubKey(hklmSubKey, false);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Log?.Info("The registry key HKLM\\{0} could not be opened: {1}", hklmSubKey, exception.Message);
            return null;
        }
    }

    private static string FromBuffer(char[] buffer)
    {
        var end = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, end < 0 ? buffer.Length : end);
    }

    private static bool ReadIsElevated()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetVolumePathName(string fileName, [Out] char[] volumePathName, int bufferLength);

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, [Out] char[] volumeName, int bufferLength);
}
