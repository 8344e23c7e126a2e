using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Cli;

namespace LicenseCli;

/// <summary>The licence operations of the command line, over the licence client of one product.</summary>
internal sealed class ClientLicenseOperations(ClientLicense license) : ILicenseOperations
{
    private string _serialNumber = string.Empty;
    private string? _email;

    /// <summary>The licence server's answer to the last activation or registration.</summary>
    public string LastServerMessage { get; private set; } = string.Empty;

    public bool LicenseExists => license.HasLicense;
    public bool IsLicenseValid => license.IsLicenseValid;
    public bool IsTrial => license.IsTrial;

    public void SetLicenseEntered(string serialNumber) => _serialNumber = serialNumber;
    public void SetEmailEntered(string email) => _email = email;

    /// <summary>Activates the entered key with the licence server; validity is read afterwards.</summary>
    public void CheckLicense() => LastServerMessage = license.ActivateLicense(_serialNumber, _email).Message;

    public void ValidateLicense() => license.ValidateLicense();
    public void RevokeLicense() => license.RevokeLicense();

    /// <summary>Registers the entered key and e-mail address; a refusal is an error.</summary>
    public void RegisterLicense()
    {
        var (accepted, message) = license.RegisterLicense(_serialNumber, _email ?? string.Empty);
        LastServerMessage = message;
        if (!accepted)
        {
            throw new InvalidOperationException(message);
        }
    }

    public string GetSerialNumber() => license.GetSerialNo();
    public string GetSerialNumberWithDashes() => license.GetSerialNoWithDashes();
    public int GetTrialDaysLeft() => license.GetTrialDaysLeft();
}
