using System.Security.Cryptography;
using System.Text.Json;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.License.SharedLib;
using LicenseType = MelsaRa.License.SharedLib.DraroRio.LicenseTypeEnum;
using Validity = MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum;

namespace MelsaRa.License.ClientLib.Tests;

/// <summary>
/// The licence rules of the client, behind the signature check: the check itself is tested only
/// by refusal (the program's public key, or none), and the rules over the fields of a licence that
/// passed it are tested through the library's own rule code.
/// </summary>
public sealed class LicenseRulesTests : IDisposable
{
    private static readonly Guid Product = new("f47200f1-2ac8-4f9f-baa2-6d57362ee674");
    private static readonly DateTime Now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>The public key the programs set at start (018's App and QuareTo).</summary>
    private const string ProgramKey = "<RSAKeyValue><Modulus>4ztWo+6NHkOHGkjL1mvSK5ep1gbTZH02wf/iMrVfTtXBhKx6xOv6vxSPBYeeYACKWyLTJJ8GagEYaYmawCnYjizZ9/oxJlJks08S5xrreWkGK4AQGB0Uq74p9PKIGMJXvQSvzT17xKVv0lwuTDnHZYC6M0qVbRWb2sdzYmT7TvKwhIQkjzKJcjZVLbWQZKHE0C300AmkAJRbX3QMoyofiScaGPVrst0S3e9diiAsvVe16Iu4Y9OE2DV/f2gYZ1MmL3dwfgwVmqWkUDmARh7GHBkO+kBiDgdK1RoBDTYx8rpDrxwQ9aIn+2twAkP2i+0FqFyazwAP0vG/xSb77gIPwt/k/bwQrpO7Ge0veAvnZqcX0NQ2E7WG9+EcmytKZuTIDnYD7lgLMSNwhr8MkgPe0duJUfQpPUJIGChUnmNQEoYXGjuhtaL4hz1nzEDdrjetyamcSIn5vEZMx9zxtQw9ATmbunJMUBjx9sASCLtab8vzbiDe103iFDh2sXLGtx2WOt9qFj9hkYW3JwZqL0rTMvB96lGnU8xO+zHTtSfGUjEQtJl2MBFcWyhgy65RlLy+1EurlW+RS/9Uj4fIndvpJf5xPFb5pxzDAAKI8apuQfLGzZ5zxjb9qLUtDL1KZqErXC9yycCnZPFWeEMmmfm6Xz/ymsbdE4pjzpCxHYLlsM0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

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
        CryptoClient.PK = ProgramKey;
    }

    public void Dispose()
    {
        CryptoClient.PK = null;
    }

    private AppLicense NewLicense() => new(_store, Product);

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
    public void LicenceNotSignedByTheIssuer_IsRefused_AndNothingIsStored()
    {
        // Any key the test makes is not the issuer's: its licences, altered or for another product, never pass.
        using var testKey = RSA.Create(2048);
        string signed = Sign(testKey, Product);
        string[] parts = signed.Split('.');
        string altered = Convert.ToBase64String(Convert.FromBase64String(parts[0]).Select(b => b == (byte)'A' ? (byte)'B' : b).ToArray()) + "." + parts[1];

        foreach (string? key in new[] { ProgramKey, null })
        {
            CryptoClient.PK = key;
            var license = NewLicense();
            Assert.False(license.StoreSignedLicense(signed));
            Assert.False(license.StoreSignedLicense(altered));
            Assert.False(license.StoreSignedLicense(Sign(testKey, Guid.NewGuid())));
            Assert.Null(_store.Value);
            Assert.False(license.HasLicense);

            // Put in the store some other way, it counts as none.
            license.WriteStored(new ClientLicense.StoredLicense(signed, null));
            license.ValidateLicense();
            Assert.False(license.HasLicense);
            Assert.False(license.IsLicenseValid);
            Assert.Equal(Validity.FeatureNotAvailable, license.GetLicenseValidity());
            Assert.Equal("", license.GetSerialNoWithDashes());
            _store.Value = null;
        }
    }

    [Fact]
    public void StoredLicence_IsEncrypted_KeepsItsRevocation_AndIsBoundToTheProduct()
    {
        DateTime revokedUtc = DateTime.UtcNow;
        NewLicense().WriteStored(new ClientLicense.StoredLicense("ABCDE12345FGHIJ67890", revokedUtc));

        Assert.DoesNotContain("ABCDE12345", _store.Value);
        Assert.Equal(revokedUtc, NewLicense().ReadStored()?.RevokedUtc);
        Assert.Null(new AppLicense(_store, Guid.NewGuid()).ReadStored());
    }

    [Theory]
    [InlineData(LicenseType.Trial, 240.0, false, true, 10, Validity.FeatureAvailable)]       // trial, 10 days left
    [InlineData(LicenseType.Trial, 5.0, false, true, 1, Validity.FeatureAvailable)]          // a started day counts
    [InlineData(LicenseType.Trial, -1.0, false, false, 0, Validity.Expired)]                 // trial over
    [InlineData(LicenseType.Trial, 480.0, true, false, 0, Validity.Revoked)]                 // given up here
    [InlineData(LicenseType.Subscription, 120.0, false, true, 0, Validity.LicenseAboutToExpire)]
    [InlineData(LicenseType.Subscription, -1.0, false, false, 0, Validity.Expired)]
    [InlineData(LicenseType.Full, null, false, true, 0, Validity.LicenseOk)]
    public void TypeEndAndRevocation_GiveValidityAndTrialDays(LicenseType type, double? hoursLeft, bool revoked, bool valid, int trialDays, Validity validity)
    {
        DateTime? endUtc = hoursLeft is { } hours ? Now.AddHours(hours) : null;

        Validity actual = DraroRio.GetValidity(type, endUtc, revoked, Now);
        Assert.Equal(validity, actual);
        Assert.Equal(valid, ClientLicense.IsUsable(actual));
        Assert.Equal(trialDays, ClientLicense.TrialDaysLeft(type, endUtc, revoked, Now));
    }

    [Fact]
    public void SerialNo_IsShownInGroupsOfFive_AndEnteredFormsAreNormalized()
    {
        Assert.Equal("ABCDE-12345-FGHIJ-67890", DraroRio.WithDashes("ABCDE12345FGHIJ67890"));
        Assert.Equal("ABCDE12345FGHIJ67890", DraroRio.NormalizeSerialNo(" abcde-12345-fghij 67890"));
    }

    /// <summary>A full licence in the server's signed form, signed with the given key.</summary>
    private static string Sign(RSA key, Guid product)
    {
        byte[] fields = JsonSerializer.SerializeToUtf8Bytes(new
        {
            serialNo = "ABCDE12345FGHIJ67890",
            productId = product,
            licenseType = "Full",
            endTimeUtc = (DateTime?)null
        });
        byte[] signature = key.SignData(fields, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(fields) + "." + Convert.ToBase64String(signature);
    }
}
