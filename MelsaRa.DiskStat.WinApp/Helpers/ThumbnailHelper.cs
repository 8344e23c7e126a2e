using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>
/// Thumbnails of picture files, decoded down to the wanted size and kept in a cache while they are
/// in use. Joined from DiskCommander's ThumbnailHelper; DiskStat decodes on the calling thread.
/// </summary>
internal static class ThumbnailHelper
{
    /// <summary>The width in pixels of each thumbnail size.</summary>
    public enum ThumbnailSize
    {
        Small = 48,
        Medium = 96,
        Large = 256,
    }

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp", ".tif", ".tiff", ".ico", ".webp", ".heic", ".jxr", ".wdp",
    };

    private static readonly ConcurrentDictionary<(string, ThumbnailSize), WeakReference<ImageSource>> Cache = new();

    public static bool IsImageFile(string? path) =>
        !string.IsNullOrEmpty(path) && ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>The thumbnail of the picture at <paramref name="path"/>; null when it cannot be read.</summary>
    public static ImageSource? GetThumbnail(string path, ThumbnailSize size)
    {
        var key = (path, size);
        if (Cache.TryGetValue(key, out WeakReference<ImageSource>? reference) && reference.TryGetTarget(out ImageSource? cached))
            return cached;

        ImageSource? thumbnail = GenerateUncached(path, size);
        if (thumbnail != null)
            Cache[key] = new WeakReference<ImageSource>(thumbnail);
        return thumbnail;
    }

    /// <summary>Decodes the picture at the width of <paramref name="size"/>; null when it cannot be read.</summary>
    private static ImageSource? GenerateUncached(string path, ThumbnailSize size)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.DecodePixelWidth = (int)size;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
