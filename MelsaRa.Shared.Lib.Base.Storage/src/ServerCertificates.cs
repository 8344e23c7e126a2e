using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// The TLS trust of a store's connection: the operating system's store, plus the one certificate whose
/// SHA-256 thumbprint the endpoint names (<see cref="StorageEndpoint.TrustedCertificateSha256" />), for a
/// server with a self-signed or private certificate.
/// </summary>
internal static class ServerCertificates
{
    public static void Apply(HttpClientHandler handler, StorageEndpoint endpoint)
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        var pinned = Normalize(endpoint?.TrustedCertificateSha256);
        // Without a pin the handler keeps the default validation.
        if (pinned.Length == 0) return;

        handler.ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) =>
            errors == SslPolicyErrors.None || IsPinned(certificate, chain, pinned);
    }

    /// <summary>True when the server's certificate, or one of its chain, has the pinned thumbprint.</summary>
    internal static bool IsPinned(X509Certificate2? certificate, X509Chain? chain, string pinned)
    {
        if (certificate is not null && Matches(certificate, pinned)) return true;
        if (chain is null) return false;
        foreach (var element in chain.ChainElements)
        {
            if (Matches(element.Certificate, pinned)) return true;
        }
        return false;
    }

    private static bool Matches(X509Certificate2 certificate, string pinned) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(certificate.RawData)), pinned, StringComparison.OrdinalIgnoreCase);

    /// <summary>A thumbprint as people copy it: with colons or spaces between the bytes, in either case.</summary>
    private static string Normalize(string? thumbprint) =>
        (thumbprint ?? string.Empty).Replace(":", string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
}
