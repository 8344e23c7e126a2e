using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>
/// Thumbnails of picture files: decoded down to the wanted size in the background, kept in a cache, and
/// handed to the caller on the UI thread once ready.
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
    private static readonly ConcurrentDictionary<(string, ThumbnailSize), bool> Queued = new();
    private static readonly SemaphoreSlim Decoders = new(2);

    public static bool IsImageFile(string? path) =>
        !string.IsNullOrEmpty(path) && ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>Decodes the picture at the width of <paramref name="size"/>; null when it cannot be read.</summary>
    public static ImageSource? GenerateUncached(string path, ThumbnailSize size)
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

    /// <summary>
    /// The cached thumbnail; else null, and the thumbnail is made in the background and passed to
    /// <paramref name="ready"/> on the UI thread.
    /// </summary>
    public static ImageSource? GetThumbnailOrQueue(string path, ThumbnailSize size, Action<ImageSource> ready)
    {
        var key = (path, size);
        if (Cache.TryGetValue(key, out WeakReference<ImageSource>? reference) && reference.TryGetTarget(out ImageSource? cached))
            return cached;
        if (!Queued.TryAdd(key, true))
            return null;
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            await Decoders.WaitAsync();
            try
            {
                if (GenerateUncached(path, size) is { } thumbnail)
                {
                    Cache[key] = new WeakReference<ImageSource>(thumbnail);
                    dispatcher?.BeginInvoke(() => ready(thumbnail));
                }
            }
            finally
            {
                Decoders.Release();
                Queued.TryRemove(key, out _);
            }
        });
        return null;
    }
}
