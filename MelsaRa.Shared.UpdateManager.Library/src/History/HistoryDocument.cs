/*
 * Defines the persisted shape of one target's operation history: a document with schema version,
 * product label, target record and entry list. HistoryTargetRecord.From builds that record from an
 * UpdateTarget, copying the coordinates its concrete subtype carries.
 */
using System.Text.Json.Serialization;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>The on-disk history envelope: one offline target, its operations oldest-first.</summary>
internal sealed class HistoryDocument
{
    public int SchemaVersion { get; set; } = 1;

    public string Product { get; set; } = "GalteVia";

    public HistoryTargetRecord Target { get; set; } = new();

    /// <summary>
    /// Starts empty rather than null, so a new document can take entries without a null check.
    /// </summary>
    public List<OperationHistoryEntry> Entries { get; set; } = [];
}

/// <summary>The target identity one history file belongs to: key, kind, display path and — for .wim/.esd
/// targets — the image coordinates, so a recorded row can be re-targeted exactly.</summary>
internal sealed record HistoryTargetRecord
{
    public string Key { get; init; } = string.Empty;

    public UpdateTargetKind Kind { get; init; }

    public string DisplayPath { get; init; } = string.Empty;

    /// <summary>
    /// Null unless From saw an image target: VolumeId is set only for offline Windows targets,
    /// image path and index only for mounted or file image targets.
    /// </summary>
    public string? ImageFilePath { get; init; }

    public int? ImageIndex { get; init; }

    public string? VolumeId { get; init; }

    internal static HistoryTargetRecord From(UpdateTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Arms are tested top to bottom; any other target type reaches the last arm, recording
        // only key, kind and display path.
        return target switch
        {
            OfflineWindowsTarget offline => new()
            {
                Key = target.Key,
                Kind = target.Kind,
                DisplayPath = target.DisplayPath,
                VolumeId = offline.VolumeId
            },
            MountedImageTarget mounted => new()
            {
                Key = target.Key,
                Kind = target.Kind,
                DisplayPath = target.DisplayPath,
                ImageFilePath = mounted.ImageFilePath,
                ImageIndex = mounted.ImageIndex
            },
            ImageFileTarget image => new()
            {
                Key = target.Key,
                Kind = target.Kind,
                DisplayPath = target.DisplayPath,
                ImageFilePath = image.ImageFilePath,
                ImageIndex = image.ImageIndex
            },
            _ => new()
            {
                Key = target.Key,
                Kind = target.Kind,
                DisplayPath = target.DisplayPath
            }
        };
    }
}
