/*
 * Resolves where a settings object is stored. The file name is fixed, and the folder comes from
 * SharedConfig.GetAppDataFolder for the chosen settings type, user or global. The resulting path
 * is built once per instance, cached, and logged together with whether the file existed at that
 * moment.
 */
using System.IO;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;

#pragma warning disable CS8602 // Dereference of a possibly null reference.

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
    [System.Xml.Serialization.XmlRoot("Settings")]
    public class CommonSettings : SettingsBase
    {
        private SettingsTypeEnum SettingsType;
        private string? _ConfigFilename;

        /// <summary>
        /// Initializes a new instance of the CommonSettings class for the given settings type
        /// </summary>
        public CommonSettings(SettingsTypeEnum settingsType)
        {
            SettingsType = settingsType;
        }

        /// <summary>
        /// SettingsType keeps its default value, User, so an instance created this way resolves to
        /// the user folder.
        /// </summary>
        public CommonSettings()
        {
        }

        #region Public Methods

        public override string GetConfigFilename()
        {
            if (_ConfigFilename == null)
            {
                _ConfigFilename = Path.Combine(SharedConfig.GetAppDataFolder(SettingsType), "OODiskCommander.cfg");
                Internals.Log?.Info($"Configuration filename: {_ConfigFilename} - exists: {File.Exists(_ConfigFilename)}");
            }
            return _ConfigFilename;
        }

        #endregion Public Methods

        public enum SettingsTypeEnum
        {
            User,
            Global
        }
    }
}
