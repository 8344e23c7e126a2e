// Stand-in for the vendor's licence server (activation, trial, registration, release of a
// licence, and the licence-bound update check). That server cannot be reached from this build,
// so this stand-in answers every request with a refusal and never issues a licence. The licence
// client (MelsaRa.License.ClientLib) sends its requests here.

namespace LicenseServer;

/// <summary>What the licence client asks the licence server.</summary>
public enum LicenseRequestKind
{
    Activate,
    Trial,
    Register,
    Release,
    UpdateCheck
}

/// <summary>One request of the licence client.</summary>
/// <param name="Kind">What is asked.</param>
/// <param name="ProductId">The product the licence is for.</param>
/// <param name="SerialNo">The serial number, without dashes; empty for a trial or an update check without licence.</param>
/// <param name="Email">The e-mail address given by the user, if any.</param>
/// <param name="MachineId">The hashed identity of this machine (empty for a portable run).</param>
/// <param name="ProductVersion">The version of the program that asks.</param>
public sealed record LicenseRequest(
    LicenseRequestKind Kind,
    Guid ProductId,
    string SerialNo,
    string? Email,
    string MachineId,
    string ProductVersion);

/// <summary>The server's answer: accepted or not, a text for the user, and the signed licence when one is issued.</summary>
public sealed record LicenseReply(bool Accepted, string Message, string? SignedLicense);

/// <summary>The licence server as the client reaches it.</summary>
public static class LicenseService
{
    /// <summary>Answers a request. This stand-in refuses every request and issues no licence.</summary>
    public static LicenseReply Send(LicenseRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        string what = request.Kind switch
        {
            LicenseRequestKind.Activate => "activation of the licence",
            LicenseRequestKind.Trial => "trial licence",
            LicenseRequestKind.Register => "registration of the licence",
            LicenseRequestKind.Release => "release of the licence",
            _ => "update check"
        };
        return new LicenseReply(false, $"The licence server refused the {what}.", null);
    }
}
