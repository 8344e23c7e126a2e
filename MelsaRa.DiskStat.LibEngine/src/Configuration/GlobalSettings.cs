/*
 * Holds the global-scope settings, serialized under an XML "Settings" root. The constructor fixes
 * the scope to Global, so the config file is placed in the global app-data folder. Load casts the
 * base loader's result back to this type. ResetUserSettings is only written out when the static
 * SaveAdvancedSettings switch is on.
 */
using System;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.License.SharedLib.Data;

namespace MelsaRa.DiskStat.LibEngine.Configuration
{
    [System.Serializable]
    [XmlRoot("Settings")]
    public class GlobalSettings : CommonSettings
    {
        /// <summary>
        /// Settings on change into created folder
        /// </summary>
        public bool ChangeIntoCreatedFolder { get; set; }
        public UpdateCheck UpdateCheck { get; set; } = new UpdateCheck();
        /// <summary>
        /// Setting for license information
        /// </summary>
        public string License { get; set; }
        public bool EULAWasAcceptedByUser { get; set; } = false;
        public bool ResetUserSettings { get; set; }
        /// <summary>
        /// This follows XmlSerializer's ShouldSerialize{Property} convention. The flag is written
        /// only when it is true and SaveAdvancedSettings is on; otherwise the element is left out
        /// of the file.
        /// </summary>
        public bool ShouldSerializeResetUserSettings()
        {
            return this.ResetUserSettings && SaveAdvancedSettings;
        }
        /// <summary>
        /// This is static, so switching it on affects the serialization of every GlobalSettings
        /// instance, not just one.
        /// </summary>
        [XmlIgnore]
        public static bool SaveAdvancedSettings { get; set; } = false;


        public GlobalSettings() : base(SettingsTypeEnum.Global)
        {
            
        }

        /// <summary>
        /// The 'new' keyword hides the base Load so callers get a typed GlobalSettings back instead
        /// of casting themselves.
        /// </summary>
        public static new GlobalSettings Load(string filename)
        {
            return (GlobalSettings)SettingsBase.Load(typeof(GlobalSettings), filename);
        }
    }
}
