using System;
using System.Linq;
using MelsaRa.License.SharedLib.Data;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot("Settings")]
    public class GlobalSettings : CommonSettings
    {
        #region Constructors

        /// <summary>
        /// Initializes the Global Settings
        /// </summary>
        public GlobalSettings() : base(SettingsTypeEnum.Global)
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Change into a folder which has just been created
        /// </summary>
        public bool ChangeIntoCreatedFolder { get; set; }

        /// <summary>
        /// Never null after construction; a missing XML element keeps the default instance.
        /// </summary>
        public UpdateCheck UpdateCheck { get; set; } = new UpdateCheck();

        /// <summary>
        /// License key
        /// </summary>
        public string? License { get; set; }

        /// <summary>
        /// true, if User has accepted the EULA
        /// </summary>
        public bool EULAWasAcceptedByUser { get; set; }

        /// <summary>
        /// true, if the user settings should be reset
        /// </summary>
        public bool ResetUserSettings { get; set; }

        /// <summary>
        /// Determines whether the ResetUserSettings should be serialized. Enabled only if SaveAdvancedSettings is true.
        /// </summary>
        public bool ShouldSerializeResetUserSettings()
        {
            return ResetUserSettings && SaveAdvancedSettings;
        }

        /// <summary>
        /// Save advanced settings must be set from Application's Main to true.
        /// Only for internal use. Not stored in config file.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public static bool SaveAdvancedSettings { get; set; }

        #endregion Properties

        /// <summary>
        /// Loads the Global Settings
        /// </summary>
        /// <param name="filename">File containing the default settings (must contain full path)</param>
        public static GlobalSettings? Load(string filename)
        {
            // Returns null when loading fails, as the nullable return type allows.
            return (GlobalSettings?)Load(typeof(GlobalSettings), filename);
        }

    }
}
