using System.Security.Cryptography;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>SHA-256 of package files, as lowercase hex.</summary>
internal static class FileHash
{
    /// <summary>The SHA-256 of a file.</summary>
    internal static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="destination"/> and returns the SHA-256 of
    /// the bytes copied, read once, so the hash describes exactly the copy.
    /// </summary>
    internal static string CopyAndComputeSha256(string source, string destination)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
        }

        output.Flush(true);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Whether a file still has the recorded SHA-256; an unreadable file does not match.</summary>
    internal static bool Matches(string path, string sha256)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sha256))
        {
            return false;
        }

        try
        {
            return string.Equals(ComputeSha256(path), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
