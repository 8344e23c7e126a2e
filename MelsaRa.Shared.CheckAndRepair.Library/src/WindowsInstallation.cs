namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>A Windows installation other than the running one, as the finder describes it.</summary>
public sealed class WindowsInstallation
{
    /// <summary>The folder that holds the installation's Windows folder: a drive root ("D:\") or a folder.</summary>
    public required string Root { get; init; }

    /// <summary>The drive ("D:") when <see cref="Root"/> is a drive root; otherwise null.</summary>
    public string? Drive { get; init; }

    public string? VolumeLabel { get; init; }

    /// <summary>The build with its update revision ("19045.3803"); null when the SOFTWARE hive cannot be read.</summary>
    public string? Version { get; init; }

    public string? ProductName { get; init; }

    public string? FileSystem { get; init; }

    /// <summary>For logs: "D:\ (Windows 10 Pro 19045.3803), NTFS".</summary>
    public override string ToString()
    {
        string name = ProductName ?? "Windows";
        string text = Version is null ? $"{Root} ({name})" : $"{Root} ({name} {Version})";
        return FileSystem is null ? text : $"{text}, {FileSystem}";
    }
}
