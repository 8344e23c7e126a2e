using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace MelsaRa.Shared.UpdateManager.Library.Targets
{
    /// <summary>
    /// Identifies one safe update object: the running system, an inactive Windows
    /// installation, a writable mounted WIM or an image file owned by the caller.
    /// </summary>
    public abstract record UpdateTarget
    {
        private protected UpdateTarget()
        {
        }

        public static LiveTarget Live { get; } = new();

        public abstract UpdateTargetKind Kind { get; }

        /// <summary>
        /// Runtime-only lock/dialog identity. Do not write this token to logs,
        /// analytics or durable settings.
        /// </summary>
        public abstract string Key { get; }

        public abstract string DisplayPath { get; }

        /// <summary>
        /// Indicates whether DISM's general dependency, cleanup and pending-operation
        /// workflows can be used for the target. Managed full-image-update metadata
        /// remains a separate, fail-closed capability check.
        /// </summary>
        public virtual bool CanOpenSession => true;

        public bool SupportsWindowsUpdate => Kind == UpdateTargetKind.Live;

        /// <summary>
        /// Parses the normal targeting arguments. <paramref name="imageIndex"/>
        /// applies only to <c>image:</c> targets; mount folders describe their own
        /// image through DISM.
        /// </summary>
        public static bool TryParse(
            string? text,
            int? imageIndex,
            IReadOnlyList<TargetInfo>? known,
            [NotNullWhen(true)] out UpdateTarget? target,
            out string? errorTextKey)
        {
            target = null;
            // Starts from the generic error key so that every early false return reports it;
            // success clears it to null.
            errorTextKey = "Target_ParseFailed";
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var value = text.Trim();
            // "live" is matched before the prefixes and key lookup, so a known target whose key is
            // "live" resolves to the shared Live instance.
            if (value.Equals("live", StringComparison.OrdinalIgnoreCase))
            {
                target = Live;
                errorTextKey = null;
                return true;
            }

            if (TryGetArgument(value, "windows:", out var windows))
            {
                if (!TargetKeys.TryNormalizeRootPath(windows, out var root))
                {
                    return false;
                }

                target = new OfflineWindowsTarget(root);
                errorTextKey = null;
                return true;
            }

            if (TryGetArgument(value, "mount:", out var mount))
            {
                if (!TargetKeys.TryNormalizeFolderPath(mount, out var mountPath))
                {
                    return false;
                }

                target = new MountedImageTarget(mountPath);
                errorTextKey = null;
                return true;
            }

            if (TryGetArgument(value, "image:", out var image))
            {
                // A missing index means image 1; zero and negatives get their own error key,
                // before the path is checked.
                var index = imageIndex ?? 1;
                if (index < 1)
                {
                    errorTextKey = "Image_IndexInvalid";
                    return false;
                }

                if (!TargetKeys.TryNormalizeFilePath(image, out var filePath))
                {
                    return false;
                }

                target = new ImageFileTarget(filePath, index);
                errorTextKey = null;
                return true;
            }

            // Anything that is not a prefixed form is matched case-insensitively against the keys
            // of known targets, so a key from an earlier listing can be passed back.
            if (known is not null)
            {
                foreach (var info in known)
                {
                    // Null entries and entries without a target are skipped instead of failing the
                    // lookup.
                    if (info?.Target is not null
                        && info.Target.Key.Equals(value, StringComparison.OrdinalIgnoreCase))
                    {
                        target = info.Target;
                        errorTextKey = null;
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool TryGetArgument(string value, string prefix, [NotNullWhen(true)] out string? argument)
        {
            argument = null;
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Quotes are removed after trimming, so mount:"C:\m" works; the normalizers trim
            // again.
            var rest = value[prefix.Length..].Trim().Trim('"');
            if (rest.Length == 0)
            {
                return false;
            }

            argument = rest;
            return true;
        }
    }

    /// <summary>The running operating system represented as an atomic scope.</summary>
    public sealed record LiveTarget : UpdateTarget
    {
        internal const string LiveKey = "live";

        public override UpdateTargetKind Kind => UpdateTargetKind.Live;

        public override string Key => LiveKey;

        public override string DisplayPath
        {
            get
            {
                // Prefers %SystemDrive% and makes it end in exactly one separator, e.g. "C:"
                // becomes "C:\"; if unset, the root of the system directory is used.
                var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                return string.IsNullOrEmpty(systemDrive)
                    ? Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty
                    : systemDrive.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }
    }

    /// <summary>
    /// A non-running Windows installation, normally supplied as <c>/Windows</c>.
    /// The stable volume ID is preferred over a drive letter because letters can
    /// change or refer to unrelated media in WinRE.
    /// </summary>
    public sealed record OfflineWindowsTarget(string RootPath) : UpdateTarget
    {
        /// <summary>
        /// The positional parameter is checked again here so that construction with a blank root
        /// throws instead of making a target whose key hashes blank text.
        /// </summary>
        public string RootPath { get; init; } = !string.IsNullOrWhiteSpace(RootPath)
            ? RootPath
            : throw new ArgumentException("The root path of an offline Windows installation is required.", nameof(RootPath));

        /// <summary>
        /// When set to a parsable volume GUID, this replaces RootPath in Key.
        /// </summary>
        public string? VolumeId { get; init; }

        public override UpdateTargetKind Kind => UpdateTargetKind.OfflineWindows;

        /// <summary>
        /// Key is computed on every read, so a `with` change to VolumeId or RootPath changes the
        /// key.
        /// </summary>
        public override string Key => TargetKeys.ForOfflineWindows(RootPath, VolumeId);

        public override string DisplayPath => RootPath;
    }

    /// <summary>
    /// A writable image filesystem below an owned or unowned DISM mount folder.
    /// Recording the image identity catches stale mount folders reused for a
    /// different image before they can receive a package.
    /// </summary>
    public sealed record MountedImageTarget(string MountPath) : UpdateTarget
    {
        public string MountPath { get; init; } = !string.IsNullOrWhiteSpace(MountPath)
            ? MountPath
            : throw new ArgumentException("The mount folder is required.", nameof(MountPath));

        public string? ImageFilePath { get; init; }

        public int? ImageIndex { get; init; }

        public bool IsReadOnly { get; init; }

        public bool IsOwnedByEngine { get; init; }

        public bool IsReused { get; init; }

        public MountState State { get; init; }

        public override UpdateTargetKind Kind => UpdateTargetKind.MountedImage;

        /// <summary>
        /// Setting ImageFilePath together with ImageIndex switches the key from the mount folder to
        /// the image file.
        /// </summary>
        public override string Key => TargetKeys.ForMount(MountPath, ImageFilePath, ImageIndex);

        public override string DisplayPath => MountPath;
    }

    /// <summary>
    /// An image container selected for export or inspection, for example
    /// <c>image:install.wim</c>. It is not directly mounted until a later session
    /// factory has imported it.
    /// </summary>
    public sealed record ImageFileTarget(string ImageFilePath, int ImageIndex) : UpdateTarget
    {
        /// <summary>
        /// Not checked here; TryParse rejects indexes below 1, but direct construction accepts any
        /// value.
        /// </summary>
        public int ImageIndex { get; init; } = ImageIndex;

        public string ImageFilePath { get; init; } = !string.IsNullOrWhiteSpace(ImageFilePath)
            ? ImageFilePath
            : throw new ArgumentException(AppLocalization.Isolated(UpdateTargetLocalizationKeys.ImageFilePathRequired), nameof(ImageFilePath));

        public ImageFileType FileType => TargetKeys.GetImageFileType(ImageFilePath);

        public override UpdateTargetKind Kind => UpdateTargetKind.ImageFile;

        public override string Key => TargetKeys.ForImage(ImageFilePath, ImageIndex);

        /// <summary>
        /// Shows only the file name and index, e.g. "install.wim [1]", so two images with the same
        /// name in different folders look alike while their keys differ.
        /// </summary>
        public override string DisplayPath => string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileName(ImageFilePath)} [{ImageIndex}]");

        /// <summary>
        /// Image files go through later import rather than a direct DISM session.
        /// </summary>
        public override bool CanOpenSession => false;
    }
}
