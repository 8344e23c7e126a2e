namespace MelsaRa.UpdateManager.WinApp.UI.Models;

using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>The support information view's data.</summary>
internal sealed record SupportInfo(
    string TargetText,
    bool IsReadOnly,
    string SessionMountPath,
    string DataDirectory,
    bool DataDirectoryTrusted,
    string WuSource,
    string DismLog,
    string CbsLog);

/// <summary>One target row for the target picker.</summary>
internal sealed class TargetItem
{
    /// <summary>Wraps a target without loaded information.</summary>
    public TargetItem(UpdateTarget target, bool isSessionMount = false)
        : this(target ?? throw new ArgumentNullException(nameof(target)), info: null, isSessionMount) { }

    /// <summary>Wraps an inspected target with its information.</summary>
    public TargetItem(TargetInfo info, bool isSessionMount = false)
        : this((info ?? throw new ArgumentNullException(nameof(info))).Target, info, isSessionMount) { }

    /// <summary>
    /// Every copy goes through here, so the derived flags are recomputed from the target and the
    /// given information rather than carried over from the source item.
    /// </summary>
    private TargetItem(UpdateTarget target, TargetInfo? info, bool isSessionMount)
    {
        Target = target;
        Info = info;
        // Only a mounted image can be the session's mount.
        IsSessionMount = isSessionMount && target is MountedImageTarget;
        // A target whose information is not loaded yet counts as available, so it stays selectable
        // until inspection says otherwise.
        IsAvailable = info?.IsAvailable ?? true;
        UnavailableReason = info?.UnavailableReason;
        var mounted = target as MountedImageTarget;
        IsReadOnly = mounted?.IsReadOnly ?? false;
        // A session mount is never foreign, even when the engine does not own it.
        IsForeignMount = mounted is not null && !mounted.IsOwnedByEngine && !IsSessionMount;
        // The path locates image files for the .vhd warning; unknown is not a file's.
        var path = mounted?.ImageFilePath ?? (target as ImageFileTarget)?.ImageFilePath;
        // An empty or unknown path yields an empty extension, so IsVhd is false; for example
        // "disk.VHDX" gives ".VHDX", which matches ignoring case.
        var extension = string.IsNullOrEmpty(path) ? string.Empty : Path.GetExtension(path);
        IsVhd = extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase);
        DisplayText = TargetTexts.DisplayText(target, info?.Os, IsSessionMount, IsAvailable);
        InSentenceName = TargetTexts.InSentence(target, IsSessionMount);
    }

    public UpdateTarget Target { get; }

    public TargetInfo? Info { get; }

    public UpdateTargetKind Kind => Target.Kind;

    /// <summary>Version and architecture, when the target was inspected.</summary>
    public OsVersionInfo? Os => Info?.Os;

    /// <summary>What the picker shows.</summary>
    public string DisplayText { get; }

    /// <summary>The name in sentences such as "... from <c>name</c>.".</summary>
    public string InSentenceName { get; }

    /// <summary>The display text as a line of the flow.</summary>
    public string FlowLine => TargetTexts.FlowLine(DisplayText);

    /// <summary>The running installation, not a mount.</summary>
    public bool IsLive => Kind == UpdateTargetKind.Live;

    public bool IsReadOnly { get; }

    /// <summary>The mount the session manages, shown distinct from foreign mounts.</summary>
    public bool IsSessionMount { get; }

    /// <summary>A mount neither owned by the engine nor made by the session.</summary>
    public bool IsForeignMount { get; }

    /// <summary>The mount's (or image file's) path ends in <c>.vhd</c> or <c>.vhdx</c>.</summary>
    public bool IsVhd { get; }

    /// <summary>False when the target cannot be used; <see cref="UnavailableReason"/> says why.</summary>
    public bool IsAvailable { get; }

    public string? UnavailableReason { get; }

    /// <summary>
    /// Keys compare ignoring case, so "C:\Mount" and "c:\mount" name the same target; a null target
    /// never matches.
    /// </summary>
    public bool Matches(UpdateTarget? other)
        => other is not null && string.Equals(Target.Key, other.Key, StringComparison.OrdinalIgnoreCase);

    /// <summary>A copy carrying the loaded information.</summary>
    public TargetItem WithInfo(TargetInfo info) => new(Target, info, IsSessionMount);

    /// <summary>A copy reporting the given operating system, with the target's own
    /// information when it is already loaded.</summary>
    public TargetItem WithOs(OsVersionInfo os)
        => new(Target, (Info ?? new TargetInfo { Target = Target, IsAvailable = true }) with { Os = os }, IsSessionMount);

    public override string ToString() => DisplayText;
}

/// <summary>The target a parsed command line or an open request names.</summary>
internal sealed record TargetRequest(TargetRequestKind Kind, string? Path, int? ImageIndex, bool ReadOnly);
