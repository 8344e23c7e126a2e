/*
 * Keeps the encrypted license string in the shared global settings: saving writes the string there
 * and calls Save on the settings, and loading reads the same setting back. The base client is
 * built with the product ID and two shared configuration flags.
 */
using MelsaRa.License.ClientLib;
using Lib = MelsaRa.DiskCommander.LibEngine.Configuration;

namespace MelsaRa.DiskStat.WinApp.Licensing;

internal class AppClientLicense : ClientLicense
{
    internal AppClientLicense() : base(Lib.SharedGlobals.ProductID, Lib.SharedConfig.IsFortressMode, Lib.SharedConfig.IsValnoLio)
    {
    }

    protected override void SaveEncryptedLicense(string license)
    {
        Lib.SharedConfig.GlobalSettings.License = license;
        Lib.SharedConfig.GlobalSettings.Save(false);
    }

    protected override string LoadEncryptedLicense()
    {
        return Lib.SharedConfig.GlobalSettings.License;
    }
}
