using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.License.ClientLib.Crypto;

/// <summary>
/// The licence client's cryptography: the signature check of a licence with the public key the
/// program sets at start, and the encryption of the licence as it is stored on this machine.
/// </summary>
public static class CryptoClient
{
    /// <summary>
    /// The public RSA key (XML form, <c>&lt;RSAKeyValue&gt;</c>) that a licence's signature must pass.
    /// Set by the program at start; without it no licence passes.
    /// </summary>
    public static string? PK { get; set; }

    /// <summary>Whether the signature (RSA, SHA-256, PKCS#1 v1.5) of the data passes with <see cref="PK"/>.</summary>
    internal static bool VerifySignature(byte[] data, byte[] signature)
    {
        string? key = PK;
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(key);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The key that encrypts the stored licence: bound to the product and, unless portable, to this machine.</summary>
    internal static byte[] StorageKey(Guid productId, bool portable)
    {
        string machine = portable ? string.Empty : Environment.MachineName.ToUpperInvariant();
        return SHA256.HashData(Encoding.UTF8.GetBytes($"MelsaRa.License.ClientLib|{productId:D}|{machine}"));
    }

    /// <summary>Encrypts a text (AES-GCM); the result is base64 of nonce, tag and cipher text.</summary>
    internal static string Encrypt(string text, byte[] key)
    {
        byte[] plain = Encoding.UTF8.GetBytes(text);
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] cipher = new byte[plain.Length];
        using (var aes = new AesGcm(key, tag.Length))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>Decrypts what <see cref="Encrypt"/> made; null when the text is not such or the key does not fit.</summary>
    internal static string? Decrypt(string encrypted, byte[] key)
    {
        try
        {
            byte[] all = Convert.FromBase64String(encrypted);
            int nonceSize = AesGcm.NonceByteSizes.MaxSize;
            int tagSize = AesGcm.TagByteSizes.MaxSize;
            if (all.Length < nonceSize + tagSize)
            {
                return null;
            }

            byte[] plain = new byte[all.Length - nonceSize - tagSize];
            using (var aes = new AesGcm(key, tagSize))
            {
                aes.Decrypt(all.AsSpan(0, nonceSize), all.AsSpan(nonceSize + tagSize), all.AsSpan(nonceSize, tagSize), plain);
            }
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
