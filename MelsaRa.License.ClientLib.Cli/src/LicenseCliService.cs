/*
 * Turns calls on an ILicenseOperations object into CommandResult values for the CLI's license
 * commands. Input checks return errors before any operation is called. The calls that perform each
 * action sit in a try block, and its catch turns the exception message into an Error result with
 * exit code 1. The order of calls matters: values are set on the shared operations object first,
 * then the action runs, then state such as IsLicenseValid is read.
 */
using System;

namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// Service class that encapsulates license operations for CLI tools.
/// </summary>
public class LicenseCliService
{
    private readonly ILicenseOperations _operations;

    public LicenseCliService(ILicenseOperations operations)
    {
        // A null operations object fails at construction instead of on the first command.
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
    }

    /// <summary>
    /// Activates a license with the given serial number.
    /// </summary>
    public CommandResult Activate(string serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return CommandResult.Error("Serial number is required.");
        }

        try
        {
            // The serial is set before CheckLicense runs, and validity is read only after it. This
            // way the result reflects the serial just entered.
            _operations.SetLicenseEntered(serialNumber);
            _operations.CheckLicense();

            if (_operations.IsLicenseValid)
            {
                string serialNumberWithDashes = _operations.GetSerialNumberWithDashes();
                return CommandResult.Ok($"License activated successfully: {serialNumberWithDashes}");
            }
            else
            {
                // The causes listed in this message are fixed text. No reason is obtained from the
                // operations object.
                return CommandResult.Error("License activation failed. The serial number may be invalid or has reached its activation limit.");
            }
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License activation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates an existing license on this machine.
    /// </summary>
    public CommandResult Validate()
    {
        try
        {
            // Unlike Activate, no serial is entered before validating.
            _operations.ValidateLicense();

            if (_operations.IsLicenseValid)
            {
                string serialNumberWithDashes = _operations.GetSerialNumberWithDashes();
                return CommandResult.Ok($"License is valid: {serialNumberWithDashes}");
            }
            else
            {
                return CommandResult.Error("License validation failed. No valid license found.");
            }
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License validation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Revokes the existing license.
    /// </summary>
    public CommandResult Revoke()
    {
        // This existence check runs outside the try block. An exception from LicenseExists
        // therefore reaches the caller instead of becoming an Error result.
        if (!_operations.LicenseExists)
        {
            return CommandResult.Error("No license to revoke.");
        }

        try
        {
            _operations.RevokeLicense();
            return CommandResult.Ok("License revoked successfully.");
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License revocation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Registers the license with the given serial number and email address.
    /// </summary>
    public CommandResult Register(string serialNumber, string email)
    {
        // Both inputs are checked before anything is set, so a missing email leaves the operations
        // object untouched.
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return CommandResult.Error("Serial number is required.");
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return CommandResult.Error("Email address is required.");
        }

        try
        {
            // Success is assumed when RegisterLicense returns without throwing, because no
            // validity state is checked afterwards.
            _operations.SetLicenseEntered(serialNumber);
            _operations.SetEmailEntered(email);
            _operations.RegisterLicense();
            return CommandResult.Ok("License registered successfully.");
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License registration error: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the current license status as a formatted string.
    /// </summary>
    public CommandResult Status()
    {
        try
        {
            // GetStatusInfo has no try block of its own, so exceptions from its getters are caught
            // here.
            var info = GetStatusInfo();

            if (!info.LicenseExists)
            {
                // A missing license is reported as success with exit code 0.
                return CommandResult.Ok("No license installed.");
            }

            string status = info.IsValid ? "Valid" : "Invalid";
            string type = info.IsTrial ? "Trial" : "Full";
            string serialNumber = !string.IsNullOrEmpty(info.SerialNumber) ? info.SerialNumber : "(none)";

            // For example, a valid trial with 5 days left gives the lines "Status: Valid", "Type:
            // Trial", "Serial: …" and then "Trial days left: 5".
            string result = $"Status: {status}\nType: {type}\nSerial: {serialNumber}";

            if (info.IsTrial)
            {
                result += $"\nTrial days left: {info.TrialDaysLeft}";
            }

            // An invalid license still returns the full status text, but as an Error. This gives
            // exit code 1, and CliOutput.WriteResult would prefix the text with "Error: ".
            return info.IsValid ? CommandResult.Ok(result) : CommandResult.Error(result);
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"Error retrieving license status: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets detailed license status information.
    /// </summary>
    public LicenseStatusInfo GetStatusInfo()
    {
        // IsTrial, the serial and the trial days are queried only when a license exists.
        // IsLicenseValid is read in every case. With no license, the other fields stay false,
        // empty and 0.
        return new LicenseStatusInfo
        {
            LicenseExists = _operations.LicenseExists,
            IsValid = _operations.IsLicenseValid,
            IsTrial = _operations.LicenseExists && _operations.IsTrial,
            SerialNumber = _operations.LicenseExists ? _operations.GetSerialNumberWithDashes() : string.Empty,
            TrialDaysLeft = _operations.LicenseExists && _operations.IsTrial ? _operations.GetTrialDaysLeft() : 0
        };
    }
}

/// <summary>
/// Encapsulates license status information.
/// </summary>
public class LicenseStatusInfo
{
    public bool LicenseExists { get; set; }
    public bool IsValid { get; set; }
    public bool IsTrial { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
    public int TrialDaysLeft { get; set; }
}
