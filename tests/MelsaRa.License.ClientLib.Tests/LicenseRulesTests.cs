using System.Security.Cryptography;
using System.Text.Json;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.License.SharedLib;
using Validity = MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum;

namespace MelsaRa.License.ClientLib.Tests;

/// <summary>
/// The licence rules of the client. Licences are signed with a key pair this test makes itself;
/// its public key stands in the place of the one a program sets at start.
/// </summary>
public sealed class LicenseRulesTests : IDisposable
{
    private static readonly Guid Product = new("f47200f1-2ac8-4f9f-baa2-6d57362ee674");
    private readonly RSA _issuer = RSA.Create(2048);
    private readonly Store _store = new();

    /// <summary>Where a program keeps the encrypted licence (its settings).</summary>
    private sealed class Store
    {
        public string? Value;
    }

    /// <summary>A program's licence, kept in its settings as AppClientLicense does.</summary>
    private sealed class AppLicense(Store store, Guid productId) : ClientLicense(productId, false, false)
    {
        protected override void SaveEncryptedLicense(string license) => store.Value = license;
        protected override string? LoadEncryptedLicense() => store.Value;
    }

    public LicenseRulesTests()
    {
        CryptoClient.PK = _issuer.ToXmlString(false);
    }

    public void Dispose()
    {
        CryptoClient.PK = null;
        _issuer.Dispose();
    }

    private AppLicense NewLicense() => new(_store, Product);

    private static string Sign(RSA key, string type, DateTime? endUtc, Guid? product = null, string serial = "ABCDE12345FGHIJ67890")
    {
        byte[] fields = JsonSerializer.SerializeToUtf8Bytes(new
        {
            serialNo = serial,
            productId = product ?? Product,
            licenseType = type,
            endTimeUtc = endUtc
        });
        byte[] signature = key.SignData(fields, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(fields) + "." + Convert.ToBase64String(signature);
    }

    [Fact]
    public void FreshInstall_HasNoLicence_AndTheLicenceServerRefusesActivationAndTrial()
    {
        var license = NewLicense();

        Assert.False(license.HasLicense);
        Assert.False(license.IsLicenseValid);
        Assert.False(license.IsTrial);
        Assert.Equal(0, license.GetTrialDaysLeft());
        Assert.Equal(Validity.FeatureNotAvailable, license.GetLicenseValidity());
        Assert.Equal("", license.GetSerialNoWithDashes());

        var activation = license.ActivateLicense("abcde-12345-fghij-67890", "user@example.com");
        Assert.False(activation.Accepted);
        Assert.Contains("refused", activation.Message);
        Assert.False(license.StartTrial().Accepted);
        Assert.False(license.RegisterLicense("ABCDE12345FGHIJ67890", "user@example.com").Accepted);
        Assert.Null(_store.Value);
        Assert.False(license.IsLicenseValid);

        // The licence-bound update check goes to the same server: no update becomes known.
        var liveUpdate = new LiveUpdate(license);
        Assert.False(liveUpdate.CheckForLiveUpdateAfterExit());
        Assert.False(liveUpdate.LastCheck!.IsUpdateAvailable);
        Assert.False(liveUpdate.LastCheck.IsProductCurrent);
    }

    [Fact]
    public void SignedFullLicence_IsStoredEncrypted_AndValidAfterReload()
    {
        Assert.True(NewLicense().StoreSignedLicense(Sign(_issuer, "Full", null)));
        Assert.DoesNotContain("ABCDE12345", _store.Value);

        var license = NewLicense();
        Assert.True(license.HasLicense);
        Assert.True(license.IsLicenseValid);
        Assert.False(license.IsTrial);
        Assert.Equal(Validity.Okay, license.GetLicenseValidity());
        Assert.Equal(Validity.LicenseOk, license.GetLicenseValidity());
        Assert.Null(license.GetLicenseEndTimeUtc());
        Assert.Equal("ABCDE-12345-FGHIJ-67890", license.GetSerialNoWithDashes());
        Assert.Equal(0, license.GetTrialDaysLeft());
    }

    [Theory]
    [InlineData("Trial", 240.0, true, 10, Validity.FeatureAvailable)]   // trial, 10 days left
    [InlineData("Trial", 5.0, true, 1, Validity.FeatureAvailable)]      // a started day counts
    [InlineData("Trial", -1.0, false, 0, Validity.Expired)]             // trial over
    [InlineData("Subscription", 120.0, true, 0, Validity.LicenseAboutToExpire)]
    [InlineData("Subscription", -1.0, false, 0, Validity.Expired)]
    public void EndOfLicence_GivesTrialDaysAndValidity(string type, double hoursLeft, bool valid, int trialDays, Validity validity)
    {
        var license = NewLicense();
        Assert.True(license.StoreSignedLicense(Sign(_issuer, type, DateTime.UtcNow.AddHours(hoursLeft))));

        Assert.True(license.HasLicense);
        Assert.Equal(type == "Trial", license.IsTrial);
        Assert.Equal(valid, license.IsLicenseValid);
        Assert.Equal(trialDays, license.GetTrialDaysLeft());
        Assert.Equal(validity, license.GetLicenseValidity());
        Assert.NotNull(license.GetLicenseEndTimeUtc());
    }

    [Fact]
    public void RevokedLicence_StaysRevokedAfterReload()
    {
        var license = NewLicense();
        Assert.True(license.StoreSignedLicense(Sign(_issuer, "Trial", DateTime.UtcNow.AddDays(20))));

        // The licence server (stand-in) refuses the release; the licence is given up here anyway.
        license.RevokeLicense();

        Assert.False(license.IsLicenseValid);
        Assert.Equal(Validity.Revoked, license.GetLicenseValidity());
        Assert.Equal(0, license.GetTrialDaysLeft());

        var reloaded = NewLicense();
        Assert.True(reloaded.HasLicense);
        Assert.False(reloaded.IsLicenseValid);
        Assert.Equal(Validity.Revoked, reloaded.GetLicenseValidity());
    }

    [Fact]
    public void LicenceThatFailsTheSignatureCheck_CountsAsNone()
    {
        using var forger = RSA.Create(2048);
        var license = NewLicense();

        // Signed with another key, for another product, or altered after signing: not stored.
        Assert.False(license.StoreSignedLicense(Sign(forger, "Full", null)));
        Assert.False(license.StoreSignedLicense(Sign(_issuer, "Full", null, Guid.NewGuid())));
        string genuine = Sign(_issuer, "Full", null);
        string[] parts = genuine.Split('.');
        string altered = Convert.ToBase64String(Convert.FromBase64String(parts[0]).Select(b => b == (byte)'A' ? (byte)'B' : b).ToArray()) + "." + parts[1];
        Assert.False(license.StoreSignedLicense(altered));
        Assert.Null(_store.Value);
        Assert.False(license.HasLicense);

        // A stored licence no longer passes once the program's key is another one, or none.
        Assert.True(license.StoreSignedLicense(genuine));
        CryptoClient.PK = forger.ToXmlString(false);
        license.ValidateLicense();
        Assert.False(license.HasLicense);
        Assert.False(license.IsLicenseValid);
        Assert.Equal(Validity.FeatureNotAvailable, license.GetLicenseValidity());
        CryptoClient.PK = null;
        license.ValidateLicense();
        Assert.False(license.IsLicenseValid);

        // Another product's program cannot read this product's stored licence.
        CryptoClient.PK = _issuer.ToXmlString(false);
        Assert.False(new AppLicense(_store, Guid.NewGuid()).HasLicense);
        Assert.True(NewLicense().IsLicenseValid);
    }
}
