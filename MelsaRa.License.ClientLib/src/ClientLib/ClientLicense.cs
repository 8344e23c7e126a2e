using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LicenseServer;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.License.ClientLib;

/// <summary>
/// The licence of one product on this machine: the licence the licence server issued, stored
/// encrypted, checked against the program's public key (<see cref="CryptoClient.PK"/>), and read
/// as licence, trial, validity and end date. Activation, trial, registration and release go to the
/// licence server. A program keeps the encrypted licence where it likes by overriding
/// <see cref="SaveEncryptedLicense"/> and <see cref="LoadEncryptedLicense"/>; by default it is a
/// file in the local application data folder.
/// </summary>
public class ClientLicense
{
    /// <summary>What is stored (encrypted): the signed licence, and when it was given up here.</summary>
    internal sealed record StoredLicense(string License, DateTime? RevokedUtc);

    /// <summary>The state found by the last check; replaced as a whole, so readers on other threads see one check.</summary>
    private sealed record State(DraroRio? License, bool Revoked, OOLicenseResult.LicenseValidityEnum Validity);

    private State? _state;

    /// <param name="productId">The product the licence is for.</param>
    /// <param name="fortress">Fortress Mode (a portable run): the stored licence is not bound to this machine.</param>
    /// <param name="valnoLio">Running in ValnoLio (the recovery environment): likewise not bound to this machine.</param>
    public ClientLicense(Guid productId, bool fortress, bool valnoLio)
    {
        ProductId = productId;
        IsPortable = fortress || valnoLio;
    }

    public Guid ProductId { get; }

    private bool IsPortable { get; }

    #region Storage

    /// <summary>The file that keeps the encrypted licence when the program does not keep it itself.</summary>
    private string DefaultLicenseFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaRa", "License", ProductId.ToString("D") + ".lic");

    /// <summary>Stores the encrypted licence (empty: none).</summary>
    protected virtual void SaveEncryptedLicense(string license)
    {
        string file = DefaultLicenseFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, license);
    }

    /// <summary>The encrypted licence as last stored; null or empty when there is none.</summary>
    protected virtual string? LoadEncryptedLicense()
    {
        string file = DefaultLicenseFile;
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    internal StoredLicense? ReadStored()
    {
        string? encrypted = LoadEncryptedLicense();
        if (string.IsNullOrWhiteSpace(encrypted))
        {
            return null;
        }

        string? json = CryptoClient.Decrypt(encrypted.Trim(), CryptoClient.StorageKey(ProductId, IsPortable));
        if (json is null)
        {
            Internals.Log?.Warning("The stored licence cannot be decrypted on this machine");
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<StoredLicense>(json);
        }
        catch (JsonException ex)
        {
            Internals.Log?.Warning(ex, "The stored licence is unreadable");
            return null;
        }
    }

    internal void WriteStored(StoredLicense stored)
    {
        SaveEncryptedLicense(CryptoClient.Encrypt(JsonSerializer.Serialize(stored), CryptoClient.StorageKey(ProductId, IsPortable)));
    }

    /// <summary>
    /// Stores a licence the licence server signed, when its signature passes and it is for this
    /// product, and checks it; false (nothing stored) otherwise.
    /// </summary>
    internal bool StoreSignedLicense(string signedText)
    {
        if (DraroRio.FromSignedText(signedText) is not { } license || license.ProductId != ProductId)
        {
            return false;
        }

        WriteStored(new StoredLicense(license.SignedText, null));
        ValidateLicense();
        return true;
    }

    #endregion

    #region Check

    /// <summary>Reads the stored licence again and checks its signature, product, end and revocation.</summary>
    public void ValidateLicense()
    {
        DraroRio? license = null;
        bool revoked = false;

        if (ReadStored() is { } stored)
        {
            license = DraroRio.FromSignedText(stored.License);
            if (license is null)
            {
                Internals.Log?.Warning("The stored licence does not pass the signature check");
            }
            else if (license.ProductId != ProductId)
            {
                Internals.Log?.Warning("The stored licence is for another product ({0})", license.ProductId);
                license = null;
            }
            revoked = stored.RevokedUtc.HasValue;
        }

        var validity = license?.GetValidity(ProductId, revoked, DateTime.UtcNow) ?? OOLicenseResult.LicenseValidityEnum.FeatureNotAvailable;
        _state = new State(license, license is not null && revoked, validity);
    }

    /// <summary>The last check; the first reader runs it.</summary>
    private State Current
    {
        get
        {
            if (_state is null)
            {
                ValidateLicense();
            }
            return _state!;
        }
    }

    /// <summary>Whether a licence for this product is stored that passes the signature check (valid or not).</summary>
    public bool HasLicense => Current.License is not null;

    /// <summary>Whether the licence may be used now: a licence or a trial with days left, neither ended nor revoked.</summary>
    public bool IsLicenseValid => IsUsable(Current.Validity);

    /// <summary>Whether a licence of this validity may be used.</summary>
    internal static bool IsUsable(OOLicenseResult.LicenseValidityEnum validity) => validity is OOLicenseResult.LicenseValidityEnum.Okay
        or OOLicenseResult.LicenseValidityEnum.LicenseAboutToExpire
        or OOLicenseResult.LicenseValidityEnum.FeatureAvailable;

    /// <summary>Whether the licence is a trial licence (also when it has run out).</summary>
    public bool IsTrial => Current.License?.IsTrial == true;

    /// <summary>The days left of a trial (0 when it has run out); 0 for any other licence.</summary>
    public int GetTrialDaysLeft()
    {
        State state = Current;
        return state.License is { } license ? TrialDaysLeft(license.LicenseType, license.EndTimeUtc, state.Revoked, DateTime.UtcNow) : 0;
    }

    /// <summary><see cref="GetTrialDaysLeft"/> over the type and end date of a licence whose signature passed.</summary>
    internal static int TrialDaysLeft(DraroRio.LicenseTypeEnum licenseType, DateTime? endTimeUtc, bool revoked, DateTime nowUtc)
    {
        return licenseType == DraroRio.LicenseTypeEnum.Trial && !revoked ? DraroRio.DaysLeft(endTimeUtc, nowUtc) : 0;
    }

    public DraroRio.LicenseValidityEnum GetLicenseValidity() => Current.Validity;

    public DateTime? GetLicenseEndTimeUtc() => Current.License?.EndTimeUtc;

    /// <summary>The serial number of the licence; empty without licence.</summary>
    public string GetSerialNo() => Current.License?.SerialNo ?? string.Empty;

    /// <summary>The serial number in groups of five; empty without licence.</summary>
    public string GetSerialNoWithDashes() => Current.License is { } license ? DraroRio.WithDashes(license.SerialNo) : string.Empty;

    #endregion

    #region Licence server

    /// <summary>Activates the licence of a serial number with the licence server; the server's answer and whether a valid licence is stored.</summary>
    public (bool Accepted, string Message) ActivateLicense(string serialNo, string? email = null)
    {
        return Accept(Send(LicenseRequestKind.Activate, DraroRio.NormalizeSerialNo(serialNo), email));
    }

    /// <summary>Asks the licence server for a trial licence.</summary>
    public (bool Accepted, string Message) StartTrial(string? email = null)
    {
        return Accept(Send(LicenseRequestKind.Trial, string.Empty, email));
    }

    /// <summary>Registers the owner (e-mail address) of a serial number with the licence server.</summary>
    public (bool Accepted, string Message) RegisterLicense(string serialNo, string email)
    {
        LicenseReply reply = Send(LicenseRequestKind.Register, DraroRio.NormalizeSerialNo(serialNo), email);
        return (reply.Accepted, reply.Message);
    }

    /// <summary>
    /// Gives up the licence on this machine: the licence server is told to release it, and the
    /// stored licence is marked revoked, so it is no longer valid here, whatever the server answers.
    /// </summary>
    public void RevokeLicense()
    {
        ValidateLicense();
        if (_state?.License is not { } license)
        {
            return;
        }

        LicenseReply reply = Send(LicenseRequestKind.Release, license.SerialNo, null);
        if (!reply.Accepted)
        {
            Internals.Log?.Warning("Releasing the licence: {0}", reply.Message);
        }

        WriteStored(new StoredLicense(license.SignedText, DateTime.UtcNow));
        ValidateLicense();
    }

    private LicenseReply Send(LicenseRequestKind kind, string serialNo, string? email)
    {
        var request = new LicenseRequest(kind, ProductId, serialNo, email, MachineId, Product.VersionString);
        LicenseReply reply = LicenseService.Send(request);
        Internals.Log?.Info("Licence server, {0}: {1}", kind, reply.Accepted ? "accepted" : reply.Message);
        return reply;
    }

    private (bool Accepted, string Message) Accept(LicenseReply reply)
    {
        if (!reply.Accepted || reply.SignedLicense is null)
        {
            return (false, reply.Message);
        }

        if (!StoreSignedLicense(reply.SignedLicense))
        {
            return (false, "The licence from the licence server does not pass the signature check.");
        }

        return (IsLicenseValid, reply.Message);
    }

    /// <summary>This machine as the licence server knows it (a hash of its name); empty for a portable run.</summary>
    private string MachineId => IsPortable
        ? string.Empty
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())), 0, 16);

    #endregion
}
