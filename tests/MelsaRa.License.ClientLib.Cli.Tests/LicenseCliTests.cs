using MelsaRa.License.ClientLib.Cli;
using MelsaRa.License.ClientLib.Cli.Cli;

namespace MelsaRa.License.ClientLib.Cli.Tests;

public class LicenseCliTests
{
    /// <summary>A licence layer the test drives: what the caller of LicenseCliService hands in.</summary>
    private sealed class FakeOperations : ILicenseOperations
    {
        public bool LicenseExists { get; set; }
        public bool IsLicenseValid { get; set; }
        public bool IsTrial { get; set; }
        public string Entered = "";
        public string Email = "";
        public bool ValidOnCheck;
        public Exception? ThrowOnRegister;
        public bool Revoked;

        public void SetLicenseEntered(string serialNumber) => Entered = serialNumber;
        public void SetEmailEntered(string email) => Email = email;
        /// <summary>
        /// CheckLicense copies ValidOnCheck into both flags, so a refused activation also leaves no
        /// licence behind.
        /// </summary>
        public void CheckLicense() { IsLicenseValid = ValidOnCheck; LicenseExists = ValidOnCheck; }
        public void ValidateLicense() { }
        public void RevokeLicense() { Revoked = true; LicenseExists = false; }
        public void RegisterLicense() { if (ThrowOnRegister != null) throw ThrowOnRegister; }
        public string GetSerialNumber() => Entered;
        public string GetSerialNumberWithDashes() => "ABCD-EFGH";
        public int GetTrialDaysLeft() => 12;
    }

    [Fact]
    public void CommandParser_ReadsCommandAndOptions_AndSkipsHarmlessMistakes()
    {
        // The parser ignores case in commands and option names and keeps everything after the
        // first "=". A single-dash "-x" is dropped, and a bare "--" does not end option parsing.
        var p = CommandParser.Parse(["Register", "--Serial", "K1", "--email=a=b@c", "-x", "--", "--force"]);
        Assert.Equal("register", p.Command);
        Assert.Equal("K1", p.GetOption("serial"));
        Assert.Equal("a=b@c", p.GetOption("EMAIL"));
        Assert.True(p.HasOption("force"));
        // A flag given without a value returns "", not the default.
        Assert.Equal("", p.GetOption("force", "dflt"));
        Assert.False(p.HasOption("x"));
        Assert.Equal("dflt", p.GetOption("missing", "dflt"));

        var noCommand = CommandParser.Parse(["--serial", "K1"]);
        Assert.False(noCommand.HasCommand);
        Assert.Equal("K1", noCommand.GetOption("serial"));
        Assert.False(CommandParser.Parse([]).HasCommand);
    }

    [Fact]
    public void Commands_TurnLicenceResultIntoMessageAndExitCode()
    {
        var ops = new FakeOperations();
        var cli = new LicenseCliService(ops);

        // activate: missing serial, refused, accepted
        Assert.Equal(1, cli.Activate(" ").ExitCode);
        // The serial reaches the licence layer even when the check then refuses it.
        var refused = cli.Activate("K1");
        Assert.False(refused.Success);
        Assert.Equal(1, refused.ExitCode);
        Assert.Equal("K1", ops.Entered);
        ops.ValidOnCheck = true;
        var ok = cli.Activate("K1");
        Assert.Equal(0, ok.ExitCode);
        Assert.Equal("License activated successfully: ABCD-EFGH", ok.Message);

        // status: trial licence shows days left; an invalid one is an error with the same text
        ops.IsTrial = true;
        var status = cli.Status();
        Assert.True(status.Success);
        // The lines are joined with "\n", not Environment.NewLine.
        Assert.Equal("Status: Valid\nType: Trial\nSerial: ABCD-EFGH\nTrial days left: 12", status.Message);
        // Here the licence is invalid while LicenseExists is still true from the activation.
        ops.IsLicenseValid = false;
        Assert.False(cli.Status().Success);
        Assert.False(cli.Validate().Success);

        // revoke, then nothing left: status succeeds with "no license", revoke fails
        Assert.True(cli.Revoke().Success);
        // The fake's revoke clears LicenseExists, so status reports no licence and a second revoke
        // fails.
        Assert.True(ops.Revoked);
        Assert.Equal("No license installed.", cli.Status().Message);
        Assert.Equal("No license to revoke.", cli.Revoke().Message);

        // register: both values are required; an exception becomes an error result
        Assert.Equal("Email address is required.", cli.Register("K1", "").Message);
        // Register hands the email to the licence layer before registering.
        Assert.True(cli.Register("K1", "me@example.org").Success);
        Assert.Equal("me@example.org", ops.Email);
        ops.ThrowOnRegister = new InvalidOperationException("server refused");
        // The exception is caught and its message becomes the error text.
        Assert.Equal("License registration error: server refused", cli.Register("K1", "me@example.org").Message);
    }

    [Fact]
    public void CliOutput_WritesResultsToTheirStreamAndTheUsage()
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        var output = new CliOutput(stdout, stderr);

        output.WriteResult(CommandResult.Ok("fine"));
        output.WriteResult(CommandResult.Error("bad", 3));
        output.WriteUsage("lic", ["status", "revoke"]);

        var nl = Environment.NewLine;
        // Ok results go to stdout and errors to stderr with an "Error: " prefix. The exit code 3
        // is not printed.
        Assert.Equal($"fine{nl}Usage: lic <command> [options]{nl}{nl}Commands:{nl}  status{nl}  revoke{nl}", stdout.ToString());
        Assert.Equal($"Error: bad{nl}", stderr.ToString());
    }
}
