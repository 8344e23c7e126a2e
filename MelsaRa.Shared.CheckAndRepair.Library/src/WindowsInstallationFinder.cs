using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ValnoLio.Offline;
using MelsaRa.ValnoLio.Offline.Target;

namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>
/// Finds the Windows installations on the attached drives other than the running one (in the
/// demo, those of the demo medium), through <see cref="TargetRoot"/>, and describes each from its
/// volume and its own SOFTWARE hive.
/// </summary>
public sealed class WindowsInstallationFinder
{
    private const string CurrentVersionKey = @"Microsoft\Windows NT\CurrentVersion";

    public IReadOnlyList<WindowsInstallation> FindInstallations()
    {
        return TargetRoot.FindInstallations().Select(Describe).ToList();
    }

    /// <summary>
    /// The installation the published TARGET_ROOT names; without one, the first installation;
    /// null for an empty list.
    /// </summary>
    public static WindowsInstallation? ChooseDefault(IReadOnlyList<WindowsInstallation> installations)
    {
        string? published = TargetRoot.ReadPublished();
        return installations.FirstOrDefault(i => published is not null && SamePath(Path.Combine(i.Root, "Windows"), published))
            ?? installations.FirstOrDefault();
    }

    private static bool SamePath(string a, string b)
    {
        return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Describes the installation whose Windows folder is <paramref name="windowsDirectory"/>.</summary>
    internal static WindowsInstallation Describe(string windowsDirectory)
    {
        string root = Path.GetDirectoryName(windowsDirectory.TrimEnd('\\', '/')) ?? windowsDirectory;
        // "D:\" is a drive; a folder on a drive (the demo medium, a mounted image) is not.
        string? drive = root.Length == 3 && root[1] == ':' && root[2] == '\\' ? root[..2] : null;

        string? label = null;
        string? fileSystem = null;
        if (drive is not null)
        {
            try
            {
                var info = new DriveInfo(root);
                label = string.IsNullOrEmpty(info.VolumeLabel) ? null : info.VolumeLabel;
                fileSystem = info.DriveFormat;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Internals.Log?.Warning("{0}: the volume cannot be read: {1}", root, ex.Message);
            }
        }

        string? productName = null;
        string? version = null;
        try
        {
            var warnings = new List<string>();
            var software = HiveFile.Load(Path.Combine(windowsDirectory, "System32", "config", "SOFTWARE"), warnings,
                "SOFTWARE hive", "the installation is incomplete.", "Another program holds it open.");
            var values = software.GetKey(CurrentVersionKey)?.Values ?? new List<Registry.Abstractions.KeyValue>();
            string? Text(string name) => values.FirstOrDefault(v => v.ValueName.Equals(name, StringComparison.OrdinalIgnoreCase))?.ValueData;

            productName = Text("ProductName");
            version = Text("CurrentBuild") ?? Text("CurrentBuildNumber");
            if (version is not null && Text("UBR") is { } revision)
            {
                version += "." + revision;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Internals.Log?.Warning("{0}: the SOFTWARE hive cannot be read: {1}", windowsDirectory, ex.Message);
        }

        return new WindowsInstallation
        {
            Root = root,
            Drive = drive,
            VolumeLabel = label,
            Version = version,
            ProductName = productName,
            FileSystem = fileSystem
        };
    }
}
