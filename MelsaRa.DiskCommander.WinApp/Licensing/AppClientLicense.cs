/*
 * Stores the encrypted client license in the shared global settings and reads it back from there,
 * and hands the product ID and two shared configuration flags to the base license class.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.License.ClientLib;
using MelsaRa.DiskCommander.LibEngine;

namespace MelsaRa.DiskCommander.WinApp.Licensing
{
    internal class AppClientLicense : ClientLicense
    {
        internal AppClientLicense() : base(SharedGlobals.ProductID, SharedConfig.IsFortressMode, SharedConfig.IsValnoLio)
        {
        }

        protected override void SaveEncryptedLicense(string license)
        {
            SharedConfig.GlobalSettings.License = license;
            // The settings are saved as soon as the license is assigned.
            SharedConfig.GlobalSettings.Save(false);
        }

        protected override string LoadEncryptedLicense()
        {
            return SharedConfig.GlobalSettings.License;
        }
    }
}
