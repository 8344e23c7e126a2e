using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// The update feed: one JSON entry per product or tool (<c>{base}{name}.json</c>) naming the newest
/// version, the address of its file (absolute or relative to the entry), the file's SHA-256, the
/// lowest version that may update itself to it, and the product that supersedes this one, if any.
/// </summary>
internal sealed record UpdateFeedEntry(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("minimumVersion")] string? MinimumVersion = null,
    [property: JsonPropertyName("supersededBy")] string? SupersededBy = null)
{
    /// <summary>The version offered; null when the entry does not hold a version.</summary>
    [JsonIgnore]
    public Version? OfferedVersion => System.Version.TryParse(Version, out var v) ? v : null;

    [JsonIgnore]
    public Version? MinimumSelfUpdateVersion => System.Version.TryParse(MinimumVersion, out var v) ? v : null;

    /// <summary>Where the file is read from.</summary>
    [JsonIgnore]
    internal Uri? FileUri { get; init; }
}

/// <summary>Reads feed entries and downloads the files they name.</summary>
internal static class UpdateFeed
{
    /// <summary>Why reading an entry or its file did not succeed.</summary>
    public enum FeedFailure
    {
        None,
        /// <summary>The feed or the file could not be reached or written.</summary>
        Unreachable,
        /// <summary>The entry is unreadable, or the file does not match it.</summary>
        Invalid
    }

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>The address of a feed entry.</summary>
    public static Uri EntryUri(Uri feedBase, string name)
    {
        string text = feedBase.ToString();
        return new Uri(new Uri(text.EndsWith('/') ? text : text + "/"), Uri.EscapeDataString(name) + ".json");
    }

    /// <summary>Reads an entry; the entry, or why there is none.</summary>
    public static async Task<(UpdateFeedEntry? Entry, FeedFailure Failure)> ReadAsync(Uri feedBase, string name, CancellationToken cancellationToken = default)
    {
        Uri uri = EntryUri(feedBase, name);
        byte[] json;
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (null, FeedFailure.Unreachable);
            }
            json = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return (null, FeedFailure.Unreachable);
        }

        try
        {
            UpdateFeedEntry? entry = JsonSerializer.Deserialize<UpdateFeedEntry>(json);
            if (entry is null || entry.OfferedVersion is null || string.IsNullOrWhiteSpace(entry.File)
                || entry.Sha256 is not { Length: 64 } || !Uri.TryCreate(uri, entry.File, out Uri? fileUri))
            {
                return (null, FeedFailure.Invalid);
            }
            return (entry with { FileUri = fileUri }, FeedFailure.None);
        }
        catch (JsonException)
        {
            return (null, FeedFailure.Invalid);
        }
    }

    /// <summary>
    /// Downloads the entry's file to <paramref name="targetFile"/> (through a temporary file, so the
    /// target only appears complete); why it did not succeed otherwise.
    /// </summary>
    public static async Task<FeedFailure> DownloadAsync(UpdateFeedEntry entry, string targetFile, CancellationToken cancellationToken = default)
    {
        if (entry.FileUri is null)
        {
            return FeedFailure.Invalid;
        }

        string partial = targetFile + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFile))!);
            using (HttpResponseMessage response = await Http.GetAsync(entry.FileUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return FeedFailure.Unreachable;
                }
                await using var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            if (!HashMatches(partial, entry.Sha256))
            {
                File.Delete(partial);
                return FeedFailure.Invalid;
            }

            File.Move(partial, targetFile, true);
            return FeedFailure.None;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            TryDelete(partial);
            return FeedFailure.Unreachable;
        }
    }

    /// <summary>Whether the file's SHA-256 is the given one (hex, any case).</summary>
    public static bool HashMatches(string file, string sha256)
    {
        using var stream = File.OpenRead(file);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    internal static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
