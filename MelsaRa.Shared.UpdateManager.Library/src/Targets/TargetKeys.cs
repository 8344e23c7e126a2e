/*
 * Builds short, lowercase identity keys for update targets by normalizing a volume ID or a path
 * and hashing it, with a prefix for each target kind. The public Try* normalizers all go through
 * TryGetFullPath, and the key builders fall back to the trimmed raw text when it fails, so any
 * input still yields a key. IsValidKey accepts exactly the alphabet these builders emit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.Shared.UpdateManager.Library.Targets
{
    internal static class TargetKeys
    {
        /// <summary>
        /// Count of hex characters kept from the SHA-256 digest, which is the first 8 of its 32
        /// bytes.
        /// </summary>
        private const int HashLength = 16;

        internal static string ForOfflineWindows(string rootPath, string volumeId)
        {
            // A parsable volume ID wins over the path and is used unhashed, so the key stays
            // stable even if the drive letter changes.
            var normalizedVolumeId = NormalizeVolumeId(volumeId);
            if (normalizedVolumeId is not null)
            {
                return "windows-" + normalizedVolumeId;
            }

            // Null becomes empty, so this path never throws.
            var identity = TryNormalizeRootPath(rootPath, out var normalized) ? normalized : (rootPath ?? string.Empty).Trim();
            // Upper-casing makes the hash ignore the path's letter case.
            return "windows-" + Hash(identity.ToUpperInvariant());
        }

        internal static string ForMount(string mountPath, string imageFilePath, int? imageIndex)
        {
            // With both image file and index known, a mount gets the same key as an
            // ImageFileTarget for that image and index.
            if (!string.IsNullOrWhiteSpace(imageFilePath) && imageIndex.HasValue)
            {
                return ForImage(imageFilePath, imageIndex.Value);
            }

            var identity = TryNormalizeFolderPath(mountPath, out var normalized) ? normalized : (mountPath ?? string.Empty).Trim();
            return "mount-" + Hash(identity.ToLowerInvariant());
        }

        internal static string ForImage(string imageFilePath, int imageIndex)
        {
            var identity = TryNormalizeFilePath(imageFilePath, out var normalized) ? normalized : (imageFilePath ?? string.Empty).Trim();
            // For example, index 3 gives "image-" plus 16 hex characters plus "-3".
            return "image-" + Hash(identity.ToLowerInvariant()) + "-" + imageIndex.ToString(CultureInfo.InvariantCulture);
        }

        internal static string ForLegacyPath(string path)
        {
            var text = (path ?? string.Empty).Trim();
            var identity = TryGetFullPath(text, out var fullPath) ? TrimTrailingSeparator(fullPath) : text;
            return "legacy-" + Hash(identity.ToLowerInvariant());
        }

        internal static bool IsValidKey(string key)
        {
            // The longest key built here is "windows-" plus a 36-character GUID, well under this
            // limit; uppercase characters are rejected.
            if (string.IsNullOrEmpty(key) || key.Length > 120)
            {
                return false;
            }

            foreach (var character in key)
            {
                var valid = (character >= 'a' && character <= 'z')
                            || (character >= '0' && character <= '9')
                            || character == '-';
                if (!valid)
                {
                    return false;
                }
            }

            return true;
        }

        internal static ImageFileType GetImageFileType(string imageFilePath)
        {
            var extension = Path.GetExtension(imageFilePath ?? string.Empty);
            if (extension.Equals(".wim", StringComparison.OrdinalIgnoreCase))
            {
                return ImageFileType.Wim;
            }

            if (extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase))
            {
                return ImageFileType.Vhd;
            }

            if (extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase))
            {
                return ImageFileType.Vhdx;
            }

            if (extension.Equals(".esd", StringComparison.OrdinalIgnoreCase))
            {
                return ImageFileType.Esd;
            }

            return ImageFileType.Unknown;
        }

        internal static string? NormalizeVolumeId(string? volumeId)
        {
            if (string.IsNullOrWhiteSpace(volumeId))
            {
                return null;
            }

            var text = volumeId.Trim();
            // Only the first brace pair is used, so text outside it, such as a volume-name prefix,
            // is dropped before parsing.
            var open = text.IndexOf('{');
            var close = text.IndexOf('}');
            if (open >= 0 && close > open)
            {
                text = text.Substring(open + 1, close - open - 1);
            }

            // Format "D" gives the lowercase hyphenated form, so differently written IDs for one
            // volume map to one key.
            return Guid.TryParse(text, out var guid) ? guid.ToString("D", CultureInfo.InvariantCulture) : null;
        }

        internal static bool TryNormalizeRootPath(string path, [NotNullWhen(true)] out string? fullPath)
        {
            if (!TryGetFullPath(path, out var normalized))
            {
                fullPath = null;
                return false;
            }

            // Roots always end in a separator, e.g. "D:\Windows" becomes "D:\Windows\".
            fullPath = Path.EndsInDirectorySeparator(normalized)
                ? normalized
                : normalized + Path.DirectorySeparatorChar;
            return true;
        }

        internal static bool TryNormalizeFolderPath(string path, [NotNullWhen(true)] out string? fullPath)
        {
            if (!TryGetFullPath(path, out var normalized))
            {
                fullPath = null;
                return false;
            }

            // Folders lose the trailing separator except at a drive root.
            fullPath = TrimTrailingSeparator(normalized);
            return true;
        }

        internal static bool TryNormalizeFilePath(string path, [NotNullWhen(true)] out string? fullPath)
        {
            // A path ending in a separator names a folder and is rejected as a file.
            if (!TryGetFullPath(path, out var normalized) || Path.EndsInDirectorySeparator(normalized))
            {
                fullPath = null;
                return false;
            }

            fullPath = normalized;
            return true;
        }

        internal static string StripDevicePrefix(string path)
        {
            var text = (path ?? string.Empty).Trim();
            // Strips "\\?\" only before a drive letter and colon, e.g. "\\?\C:\x" becomes "C:\x";
            // volume-GUID and UNC forms are returned unchanged. The length check keeps the index
            // reads in range.
            return text.Length >= 6
                   && text.StartsWith(@"\\?\", StringComparison.Ordinal)
                   && text[5] == ':'
                   && char.IsAsciiLetter(text[4])
                ? text[4..]
                : text;
        }

        internal static string TrimTrailingSeparator(string path)
        {
            var trimmed = Path.TrimEndingDirectorySeparator(path);
            // A bare "C:" gets its separator back so it names the drive root, not that drive's
            // current directory.
            return trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + Path.DirectorySeparatorChar : trimmed;
        }

        private static bool TryGetFullPath(string path, [NotNullWhen(true)] out string? fullPath)
        {
            fullPath = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var text = path.Trim().Trim('"');
            // Without this, GetFullPath would resolve a bare "D:" to the current directory on D
            // rather than its root.
            if (text.Length == 2 && char.IsAsciiLetter(text[0]) && text[1] == ':')
            {
                text += Path.DirectorySeparatorChar;
            }

            try
            {
                fullPath = Path.GetFullPath(text);
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or SecurityException)
            {
                return false;
            }
        }

        private static string Hash(string text)
        {
            // Callers case-fold the text before hashing, so paths differing only in letter case
            // share a key.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexStringLower(bytes)[..HashLength];
        }
    }
}
