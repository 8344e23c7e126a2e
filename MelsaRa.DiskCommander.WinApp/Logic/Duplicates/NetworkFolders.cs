using System.IO;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>A network folder (\\server\share\...) shown as a drive of its own under Network drives.</summary>
public sealed class NetworkFolderVolume : AbstractVolume
{
    public NetworkFolderVolume(AbstractObject parent, string path) : base(parent)
    {
        Name = path;
        AbstractType = AbstractType.Native;
        DriveType = DriveType.Network;
        IsReady = true;
        NetworkPath = path;
        NetworkShare = NetworkFolders.ShareOf(path);
    }

    /// <summary>"folder (\\server)".</summary>
    public string DisplayName
    {
        get
        {
            string name = Path.GetFileName(NetworkPath.TrimEnd('\\'));
            string server = @"\\" + NetworkPath.TrimStart('\\').Split('\\')[0];
            return string.IsNullOrEmpty(name) ? NetworkPath : $"{name} ({server})";
        }
    }
}

/// <summary>
/// Network folders by their UNC path: telling them apart, reaching them, and the tree node of each
/// (a <see cref="NetworkFolderVolume"/> under Network drives).
/// </summary>
public static class NetworkFolders
{
    private static readonly object Lock = new();

    /// <summary>\\server\share\..., but not the device forms \\?\ and \\.\.</summary>
    public static bool IsUncPath(string? path) =>
        path != null && path.StartsWith(@"\\", StringComparison.Ordinal)
        && !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal);

    /// <summary>A UNC path or a path on a mapped network drive.</summary>
    public static bool IsNetworkAddress(string? path) =>
        !string.IsNullOrWhiteSpace(path) && (IsUncPath(path.Trim()) || HomeFolders.IsNetworkPath(path.Trim()));

    /// <summary>The UNC path without trailing separators, when it names at least a share; else null.</summary>
    public static string? Normalize(string? path)
    {
        if (path == null)
            return null;
        path = path.Trim().Trim('"').Replace('/', '\\');
        if (!IsUncPath(path))
            return null;
        string trimmed = path.TrimEnd('\\');
        string[] parts = trimmed[2..].Split('\\');
        return parts.Length >= 2 && parts.All(part => part.Length > 0) ? trimmed : null;
    }

    internal static string ShareOf(string path)
    {
        string[] parts = path.TrimStart('\\').Split('\\');
        return parts.Length >= 2 ? parts[1] : string.Empty;
    }

    /// <summary>Whether the folder answers within <paramref name="timeout"/>.</summary>
    public static async Task<bool> IsReachableAsync(string path, TimeSpan timeout)
    {
        Task<bool> probe = Task.Run(() => Directory.Exists(path));
        return await Task.WhenAny(probe, Task.Delay(timeout)) == probe && probe.Result;
    }

    /// <summary>The node of a network folder once it answers; null when it does not (in time).</summary>
    public static async Task<FileObject?> FindAsync(string path, TimeSpan timeout)
    {
        string? normalized = Normalize(path);
        if (normalized == null)
            return Directory.Exists(path) ? FileObject.Computer?.Find(path) : null;
        return await IsReachableAsync(normalized, timeout) ? NodeFor(normalized) : null;
    }

    /// <summary>The node of a network folder, made and listed under Network drives the first time.</summary>
    public static FileObject? NodeFor(string path)
    {
        string? normalized = Normalize(path);
        FileObject? group = FileObject.NetworkDrives;
        if (normalized == null || group?.AbstractObject == null)
            return null;
        lock (Lock)
        {
            FileObject? existing = (group.LoadedChildren ?? (IEnumerable<FileObject>)[]).ToList()
                .FirstOrDefault(node => string.Equals(node.FullPath?.TrimEnd('\\'), normalized, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
            var node = new FileObject(new NetworkFolderVolume(group.AbstractObject, normalized), group);
            group.AddChild(node, false);
            return node;
        }
    }

    /// <summary>The network folders among the user's pinned and recent home folders.</summary>
    public static IEnumerable<string> FromHome() =>
        HomeFolders.Pinned.Concat(HomeFolders.Recent).Select(Normalize).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The group the network folders are listed in (its path is no folder).</summary>
    public static bool IsGroup(FileObject? node) => node?.IsNetworkDrives == true;

    public static bool IsNetworkFolder(FileObject? node) => node?.AbstractRootVolume is NetworkFolderVolume && node.IsVolume;

    /// <summary>Whether <paramref name="node"/> is <paramref name="other"/> or lies below it, by path.</summary>
    public static bool LiesIn(FileObject node, FileObject other)
    {
        if (ReferenceEquals(node, other))
            return false;
        string? path = node.FullPath?.TrimEnd('\\'), root = other.FullPath?.TrimEnd('\\');
        return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(root)
            && path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
