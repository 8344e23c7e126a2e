using System.Globalization;
using System.IO;
using System.Runtime.Versioning;

using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;

using MelsaRa.UpdateManager.WinApp.Properties;

// TargetTexts — all target texts.
//
// The display name, the notification text and the export label all describe
// the same target — and they must not drift apart. Which Windows shows for a
// target lives here, once, so the target header, the notification and the
// "copy as text" export always agree.
namespace MelsaRa.UpdateManager.WinApp.UI.Support;

internal static class TargetTexts
{
    // The marketing name of the Windows the target boots under. A record
    // without a product name is named from the version instead — Windows 11
    // shares major version 10, so the number alone would name it Windows 10.
    public static string OsName(OsVersionInfo os)
    {
        ArgumentNullException.ThrowIfNull(os);

        // Trimmed first so a padded product name still matches the "Windows" prefix and is shown
        // without its spaces; a null name becomes null and falls through to the version-based
        // naming.
        var productName = os.ProductName?.Trim();
        if (!string.IsNullOrEmpty(productName)
            && productName.StartsWith("Windows", StringComparison.OrdinalIgnoreCase))
        {
            // For a Windows 11 record a "Windows 10" product name is rewritten:
            // only the marketing prefix changes, family and edition are kept.
            const string Prefix = "Windows 10";
            // Example: a Windows 11 record with product name "Windows 10 Pro" reads "Windows 11
            // Pro"; a name already starting "Windows 11" is returned unchanged.
            return os.IsWindows11
                && productName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                ? "Windows 11" + productName[Prefix.Length..]
                : productName;
        }

        if (os.IsWindows11)
        {
            return "Windows 11";
        }

        // Any major version other than 10 gets the bare family name rather than a guessed number.
        return os.Version.Major == 10 ? "Windows 10" : "Windows";
    }

    // The build number, with its UBR where the record carries one; a record
    // without a UBR shows the bare build.
    public static string BuildText(OsVersionInfo os)
    {
        ArgumentNullException.ThrowIfNull(os);

        var text = os.Build.ToString(CultureInfo.InvariantCulture);
        // A UBR of zero or less counts as absent, so build 22631 with UBR 4317 reads "22631.4317"
        // and with UBR 0 reads "22631". Invariant culture keeps digit grouping out of the number.
        return os.Ubr is int { } ubr && ubr > 0
            ? text + "." + ubr.ToString(CultureInfo.InvariantCulture)
            : text;
    }

    // The name with its display version (24H2, 21H2, ...) and build; without a
    // display version the name and build only. Unknown when nothing was read
    // at all.
    public static string OsText(OsVersionInfo? os)
    {
        // A record whose major version is zero or negative counts as unread, the same as null.
        if (os is null || os.Version.Major <= 0)
        {
            return Resources.Target_OsUnknown;
        }

        return string.IsNullOrWhiteSpace(os.DisplayVersion)
            ? string.Format(
                CultureInfo.CurrentCulture, Resources.Target_OsBuildOnly_Format, OsName(os), BuildText(os))
            : string.Format(
                CultureInfo.CurrentCulture, Resources.Target_Os_Format, OsName(os), os.DisplayVersion, BuildText(os));
    }

    // -- Display (short form, e.g. the status badge) -------------------------

    // A short human-readable form of a target. Falls back to the target's own
    // display path for kinds this switch does not know. A mounted image shows
    // its image file and index only for a session mount, else its mount folder.
    public static string DisplayText(UpdateTarget target, OsVersionInfo? os, bool isSessionMount, bool isAvailable)
    {
        ArgumentNullException.ThrowIfNull(target);

        var osText = OsText(os);
        var display = target switch
        {
            LiveTarget => os is null || os.Version.Major <= 0
                // No version record was read: the system is unknown, but the
                // target itself is still exactly right.
                ? Resources.Target_Live
                : Format(Resources.Target_Live_Format, osText),
            OfflineWindowsTarget offline => Format(Resources.Target_OfflineRoot_Format, offline.RootPath, osText),
            MountedImageTarget { ImageFilePath: { Length: > 0 } imageFile, ImageIndex: { } index } when isSessionMount =>
                Format(Resources.Target_ImageFile_Format, Path.GetFileName(imageFile), index, osText),
            MountedImageTarget mounted =>
                Format(Resources.Target_MountedFolder_Format, mounted.MountPath, osText),
            ImageFileTarget imageFile =>
                Format(Resources.Target_ImageFile_Format, Path.GetFileName(imageFile.ImageFilePath), imageFile.ImageIndex, osText),
            _ => target.DisplayPath
        };

        // Suffixes are appended in a fixed order, read-only before unavailable, so one target
        // always gets the same string.
        if (target is MountedImageTarget { IsReadOnly: true })
        {
            display += " " + Resources.Target_ReadOnly_Suffix;
        }

        return isAvailable ? display : display + " " + Resources.Target_Unavailable_Suffix;
    }

    // -- In sentences (the notification text) -------------------------------

    // The target as it reads inside a sentence, e.g. "the system C:", "the
    // image (install.wim @ 4)", "the mounted image in C:\mnt\img".
    public static string InSentence(UpdateTarget target, bool isSessionMount)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Arm order matters: the guarded mounted-image arm must stay above the plain one, which
        // would otherwise catch every mount.
        return target switch
        {
            LiveTarget => Resources.Target_Live_InSentence,
            OfflineWindowsTarget offline => Format(Resources.Target_OfflineRoot_InSentence_Format, offline.RootPath),
            // Image before folder: a session mount has both.
            MountedImageTarget { ImageFilePath: { Length: > 0 } imageFile, ImageIndex: { } index } mounted when isSessionMount =>
                ImageInSentence(imageFile, index),
            MountedImageTarget mounted =>
                Format(Resources.Target_Mounted_InSentence_Format, mounted.MountPath),
            ImageFileTarget imageFile => ImageInSentence(imageFile.ImageFilePath, imageFile.ImageIndex),
            _ => target.DisplayPath
        };
    }

    // The image-file reading, shared with InSentence so both spellings cannot
    // drift apart.
    public static string ImageInSentence(string imageFilePath, int imageIndex) =>
        Format(Resources.Target_ImageFile_InSentence_Format, Path.GetFileName(imageFilePath), imageIndex);

    // -- The target flow line -------------------------------------------------

    // The target as a flow-line segment; the Unavailable marker travels inside
    // the text (DisplayText bakes it in).
    public static string FlowLine(string displayText) => Format(Resources.Target_FlowLine_Format, displayText);

    // -- Export label (text export, diagnostics dump) -------------------------

    // A short human label for a target, e.g. "Live", "C", "install". Used
    // inside the text export so the plain-text file is self-describing without
    // the menu at hand. Sanitised to be safe as a path segment too.
    public static string ExportShortName(UpdateTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Unlike DisplayText, a mounted image is labelled by its image file whenever the path is
        // non-empty, regardless of session mount.
        var shortName = target switch
        {
            LiveTarget => Resources.Export_ShortName_Live,
            OfflineWindowsTarget offline => DriveOrFolderName(offline.RootPath),
            MountedImageTarget { ImageFilePath: { Length: > 0 } imageFile } => Path.GetFileNameWithoutExtension(imageFile),
            MountedImageTarget mounted => DriveOrFolderName(mounted.MountPath),
            ImageFileTarget imageFile => Path.GetFileNameWithoutExtension(imageFile.ImageFilePath),
            _ => target.Key
        };

        // The key is the fallback when sanitising leaves nothing, so the label is never empty as
        // long as the key is not.
        return SafeFileName(shortName, target.Key);
    }

    // Restored history data carries only the display path; the label is taken
    // from it, falling back to the key when there is none.
    public static string ExportShortName(HistoryTargetSummary history)
    {
        ArgumentNullException.ThrowIfNull(history);

        var display = history.DisplayPath ?? string.Empty;
        // Split takes the part before the first " [", so "install.wim [10.0...]" yields "install";
        // a path without the marker is used whole.
        var shortName = display.Length == 0
            ? history.Key
            : history.Kind switch
            {
                UpdateTargetKind.Live => Resources.Export_ShortName_Live,
                // An image file reads as "<file> [<version>...]".
                UpdateTargetKind.ImageFile => Path.GetFileNameWithoutExtension(display.Split(" [")[0]),
                _ => DriveOrFolderName(display)
            };

        return SafeFileName(shortName, history.Key);
    }

    private static string SafeFileName(string name, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trimmed before and after replacement so surrounding blanks never become underscores and
        // a name that is all blanks falls back.
        var chars = name.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }

        var safe = new string(chars).Trim();
        return safe.Length > 0 ? safe : fallback;
    }

    private static string DriveOrFolderName(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A bare drive root such as "C:\" or "c:" becomes its upper-cased letter "C"; the
        // separators were stripped first so both spellings match.
        if (trimmed.Length == 2 && trimmed[1] == ':' && char.IsLetter(trimmed[0]))
        {
            return char.ToUpperInvariant(trimmed[0]).ToString();
        }

        var leaf = Path.GetFileName(trimmed);
        // When there is no leaf, the trimmed path itself is returned.
        return leaf.Length > 0 ? leaf : trimmed;
    }

    private static string Format(string format, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);
}
