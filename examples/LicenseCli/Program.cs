// Example: the licence command line (011) over the licence client of a product.
//   LicenseCli status | validate | activate KEY | register KEY EMAIL | revoke   [--product GUID]
// KEY and EMAIL may also be given as --serial and --email. The product defaults to DiskCommander.
// The licence is stored where the licence client keeps it by default (the local application data
// folder, MelsaRa/License); it is checked with the public key the programs set at start.
// Activation, registration and release go to the licence server, in this build its stand-in
// (stubs/LicenseServer), which refuses them.
using LicenseCli;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Cli;
using MelsaRa.License.ClientLib.Cli.Cli;
using MelsaRa.License.ClientLib.Crypto;

string[] commands = ["status", "validate", "activate KEY", "register KEY EMAIL", "revoke"];
var output = new CliOutput();
var parser = CommandParser.Parse(args);
string[] positional = args.Skip(1).TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();

if (!Guid.TryParse(parser.GetOption("product", "f47200f1-2ac8-4f9f-baa2-6d57362ee674"), out Guid productId))
{
    output.WriteError("--product needs a GUID.");
    return 2;
}

CryptoClient.PK = "<RSAKeyValue><Modulus>4ztWo+6NHkOHGkjL1mvSK5ep1gbTZH02wf/iMrVfTtXBhKx6xOv6vxSPBYeeYACKWyLTJJ8GagEYaYmawCnYjizZ9/oxJlJks08S5xrreWkGK4AQGB0Uq74p9PKIGMJXvQSvzT17xKVv0lwuTDnHZYC6M0qVbRWb2sdzYmT7TvKwhIQkjzKJcjZVLbWQZKHE0C300AmkAJRbX3QMoyofiScaGPVrst0S3e9diiAsvVe16Iu4Y9OE2DV/f2gYZ1MmL3dwfgwVmqWkUDmARh7GHBkO+kBiDgdK1RoBDTYx8rpDrxwQ9aIn+2twAkP2i+0FqFyazwAP0vG/xSb77gIPwt/k/bwQrpO7Ge0veAvnZqcX0NQ2E7WG9+EcmytKZuTIDnYD7lgLMSNwhr8MkgPe0duJUfQpPUJIGChUnmNQEoYXGjuhtaL4hz1nzEDdrjetyamcSIn5vEZMx9zxtQw9ATmbunJMUBjx9sASCLtab8vzbiDe103iFDh2sXLGtx2WOt9qFj9hkYW3JwZqL0rTMvB96lGnU8xO+zHTtSfGUjEQtJl2MBFcWyhgy65RlLy+1EurlW+RS/9Uj4fIndvpJf5xPFb5pxzDAAKI8apuQfLGzZ5zxjb9qLUtDL1KZqErXC9yycCnZPFWeEMmmfm6Xz/ymsbdE4pjzpCxHYLlsM0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

var operations = new ClientLicenseOperations(new ClientLicense(productId, false, false));
var service = new LicenseCliService(operations);
string serial = parser.GetOption("serial", positional.ElementAtOrDefault(0) ?? string.Empty);
string email = parser.GetOption("email", positional.ElementAtOrDefault(1) ?? string.Empty);

CommandResult? result = parser.Command switch
{
    "status" => service.Status(),
    "validate" => service.Validate(),
    "activate" => service.Activate(serial),
    "register" => service.Register(serial, email),
    "revoke" => service.Revoke(),
    _ => null
};

if (result is null)
{
    output.WriteUsage("LicenseCli", commands);
    return 2;
}

output.WriteResult(result);
if (!result.Success && operations.LastServerMessage.Length > 0 && !result.Message.Contains(operations.LastServerMessage))
{
    output.WriteInfo(operations.LastServerMessage);
}
return result.ExitCode;
