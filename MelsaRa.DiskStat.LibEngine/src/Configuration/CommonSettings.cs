/*
 * Provides settings whose config file location depends on whether they are user-scoped or global.
 * The path is built from the shared app-data folder for that scope plus a fixed file name, cached
 * after the first call, and logged once together with whether the file already exists.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Logging;
using System.IO;

namespace MelsaRa.DiskStat.LibEngine.Configuration
{
    [XmlRoot("Settings")]
    public class CommonSettings : SettingsBase
    {
        public enum SettingsTypeEnum
        {
            User,
            Global
        }
        /// <summary>
        /// Set only by the constructor; the parameterless constructor leaves it at User, the first
        /// enum member and so its default value.
        /// </summary>
        private SettingsTypeEnum SettingsType;
        public CommonSettings(SettingsTypeEnum settingsType)
        {
            this.SettingsType = settingsType;
        }
        public CommonSettings() : base() { }
        
        private string _ConfigFilename;
        public override string GetConfigFilename()
        {
            // The path is computed and logged only on the first call; every later call returns the
            // cached string without touching the file system.
            if (_ConfigFilename == null)
            {
                _ConfigFilename = Path.Combine(
                    SharedConfig.GetAppDataFolder(this.SettingsType),
                    "OODiskCommander.cfg");
                Internals.Log?.Info($"Configuration filename: {_ConfigFilename} - exists: {File.Exists(_ConfigFilename)}");
            }
            return _ConfigFilename;
        }
    }
}
