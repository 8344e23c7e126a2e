using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.License.ClientLib.Crypto;

namespace MelsaRa.License.SharedLib;

/// <summary>
/// A licence as the licence server issues it: its fields as signed text
/// (<c>base64(JSON fields).base64(RSA SHA-256 signature)</c>). Only a text whose signature passes
/// the check with the program's public key (<see cref="CryptoClient.PK"/>) becomes a licence.
/// </summary>
public sealed class DraroRio : OOLicenseResult
{
    public enum LicenseTypeEnum
    {
        Full,
        Trial,
        Subscription
    }

    private sealed record Fields(
        [property: JsonPropertyName("serialNo")] string SerialNo,
        [property: JsonPropertyName("productId")] Guid ProductId,
        [property: JsonPropertyName("licenseType")] LicenseTypeEnum LicenseType,
        [property: JsonPropertyName("endTimeUtc")] DateTime? EndTimeUtc);

    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    private DraroRio(Fields fields, string signedText)
    {
        SerialNo = fields.SerialNo;
        ProductId = fields.ProductId;
        LicenseType = fields.LicenseType;
        EndTimeUtc = fields.EndTimeUtc is { } end ? DateTime.SpecifyKind(end, DateTimeKind.Utc) : null;
        SignedText = signedText;
    }

    /// <summary>The serial number, without dashes.</summary>
    public string SerialNo { get; }

    public Guid ProductId { get; }

    public LicenseTypeEnum LicenseType { get; }

    /// <summary>When the licence ends; null for a full licence without end.</summary>
    public DateTime? EndTimeUtc { get; }

    /// <summary>The licence as the server signed it.</summary>
    public string SignedText { get; }

    public bool IsTrial => LicenseType == LicenseTypeEnum.Trial;

    /// <summary>
    /// The licence in a signed text, or null when the text is malformed or its signature does not
    /// pass the check with <see cref="CryptoClient.PK"/> (also when no key is set).
    /// </summary>
    public static DraroRio? FromSignedText(string? signedText)
    {
        if (string.IsNullOrWhiteSpace(signedText))
        {
            return null;
        }

        string[] parts = signedText.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            byte[] payload = Convert.FromBase64String(parts[0]);
            byte[] signature = Convert.FromBase64String(parts[1]);
            if (!CryptoClient.VerifySignature(payload, signature))
            {
                return null;
            }

            Fields? fields = JsonSerializer.Deserialize<Fields>(payload, JsonOptions);
            return fields is null || string.IsNullOrEmpty(fields.SerialNo) ? null : new DraroRio(fields, signedText.Trim());
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whole days until the end, a started day counting as one; 0 when the licence has ended or
    /// has no end date.
    /// </summary>
    internal static int DaysLeft(DateTime? endTimeUtc, DateTime nowUtc)
    {
        if (endTimeUtc is not { } end || end <= nowUtc)
        {
            return 0;
        }

        return (int)Math.Ceiling((end - nowUtc).TotalDays);
    }

    /// <summary>The validity of this licence for the product at the given time.</summary>
    public LicenseValidityEnum GetValidity(Guid productId, bool revoked, DateTime nowUtc)
    {
        if (ProductId != productId)
        {
            return LicenseValidityEnum.FeatureNotAvailable;
        }

        return GetValidity(LicenseType, EndTimeUtc, revoked, nowUtc);
    }

    /// <summary>
    /// <see cref="GetValidity(Guid, bool, DateTime)"/> over the type and end date of a licence
    /// whose signature passed and that is for the product.
    /// </summary>
    internal static LicenseValidityEnum GetValidity(LicenseTypeEnum licenseType, DateTime? endTimeUtc, bool revoked, DateTime nowUtc)
    {
        if (revoked)
        {
            return LicenseValidityEnum.Revoked;
        }

        if (licenseType == LicenseTypeEnum.Trial)
        {
            // A trial without end date is not a usable trial.
            return DaysLeft(endTimeUtc, nowUtc) > 0 ? LicenseValidityEnum.FeatureAvailable : LicenseValidityEnum.Expired;
        }

        if (endTimeUtc is { } end)
        {
            if (end <= nowUtc)
            {
                return LicenseValidityEnum.Expired;
            }

            if (end - nowUtc <= TimeSpan.FromDays(AboutToExpireDays))
            {
                return LicenseValidityEnum.LicenseAboutToExpire;
            }
        }

        return LicenseValidityEnum.Okay;
    }

    /// <summary>The serial number in groups of five, joined by dashes.</summary>
    public static string WithDashes(string serialNo)
    {
        var sb = new StringBuilder(serialNo.Length + serialNo.Length / 5);
        for (int i = 0; i < serialNo.Length; i++)
        {
            if (i > 0 && i % 5 == 0)
            {
                sb.Append('-');
            }
            sb.Append(serialNo[i]);
        }
        return sb.ToString();
    }

    /// <summary>A serial number as entered (with dashes, spaces, lower case), in its plain form.</summary>
    public static string NormalizeSerialNo(string? entered)
    {
        return string.Concat((entered ?? string.Empty).Where(c => c != '-' && !char.IsWhiteSpace(c))).ToUpper(CultureInfo.InvariantCulture);
    }
}
