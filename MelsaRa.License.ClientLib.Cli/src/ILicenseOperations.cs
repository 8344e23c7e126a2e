namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// Interface for license operations to support dependency injection and testing.
/// </summary>
public interface ILicenseOperations
{
    /// <summary>
    /// Other members are read after an operation runs, so their values depend on the state left by
    /// the last call.
    /// </summary>
    bool LicenseExists { get; }
    bool IsLicenseValid { get; }
    bool IsTrial { get; }
    void SetLicenseEntered(string serialNumber);
    void SetEmailEntered(string email);
    void CheckLicense();
    void ValidateLicense();
    void RevokeLicense();
    void RegisterLicense();
    string GetSerialNumber();
    string GetSerialNumberWithDashes();
    int GetTrialDaysLeft();
}
