/*
 * Lets the user edit a working copy of the application's user settings and write the edits back
 * into that copy. The constructor takes the copy from the result of Clone on
 * SharedConfig.UserSettings and hands the same reference to the file-group and excluded-folder
 * controls, so their edits land in the object this dialog later reads. When the window loads,
 * LoadSettings fills the controls from the copy. OK runs UpdateSettings, which writes control
 * values back, raises the public change flags and invokes the caller's callback before closing.
 * Cancel closes without writing anything back.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base.Help;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskStat.WinApp.Dialogs
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : BaseHelpWindow
    {
        /// <summary>
        /// Set by dialog and if set the method will be called when settings are updated
		/// Here the settings will be saved.
        /// </summary>
        public Action SettingsUpdatedCallback = null;

        /// <summary>
        /// Temp settings used and modified in the dialog.
        /// </summary>
        public UserSettings UserSettings;


        /// <summary>
        /// Return true if the view mode setting was changed
        /// </summary>
        public bool AppViewModeChanged { get; private set; }

        /// <summary>
        /// Return true if the language setting was changed
        /// </summary>
        public bool LanguageChanged { get; private set; }

        /// <summary>
        /// Return true if the list of drives has to be refreshed
        /// </summary>
        public bool RefreshOfDrivesRequired { get; private set; }

        /// <summary>
        /// Return true if the view has to be refreshed
        /// </summary>
        public bool RefreshOfViewRequired { get; private set; }


        /// <summary>
        /// Used to prevent recursion when updating settings
        /// </summary>
        bool UpdatingSettings = false;


        /// <summary>
        /// The minimum-size control does not wait for OK: it pushes each value straight into the
        /// working copy through UpdateSettingsCallback. UserSettings must be assigned here, before
        /// the Loaded event runs LoadSettings, because LoadSettings returns early when it is null.
        /// </summary>
        public SettingsDialog(Action settingsUpdatedCallback)
        {
            InitializeComponent();

            SettingsUpdatedCallback = settingsUpdatedCallback;
            Settings_Duplicates_MinimumFileSizeForDuplicatesControl.UpdateSettingsCallback = UpdateSettingsCallback;

            UserSettings = (UserSettings) SharedConfig.UserSettings.Clone();
            Settings_FileGroups.UserSettings = UserSettings;
            Settings_Duplicates_ExcludedFolders.UserSettings = UserSettings;

            WindowEx.CenterWindow(this);
        }


        /// <summary>
        /// UpdateSettings runs before DialogResult is set and the window closes, so the change
        /// flags and the callback are already settled when the caller reads the result.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettings();
            DialogResult = true;
            Close();
        }


        /// <summary>
        /// Writes into the working copy at once instead of during UpdateSettings. The null check
        /// covers the public UserSettings field having been cleared.
        /// </summary>
        private void UpdateSettingsCallback(long value)
        {
            if (UserSettings != null)
            {
                UserSettings.MinimumFileSizeForDuplicateCheckInBytes = value;
            }
        }

        /// <summary>
        /// Enables the loaded-drives panel only when the checkbox is exactly true; an unchecked or
        /// indeterminate (null) state disables it.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            Settings_EnableLoadedDrives_Panel.IsEnabled = Settings_EnableLoadedDrives.IsChecked == true;
        }


        /// <summary>
        /// Copies every setting from the working copy into the controls, with UpdatingSettings
        /// raised so UpdateSettings ignores calls during the load. InitLanguages must run before
        /// LanguageCode is set, because the setter selects by index among the items it adds. Each
        /// call appends another full set of language items, so this relies on running once, from
        /// Window_Loaded.
        /// </summary>
        private void LoadSettings()
        {
            if (UserSettings == null) { return; }

            UpdatingSettings = true;

            InitLanguages();

            // The setter selects IndexOf + 1 because item 0 is the default entry. A code not found
            // in Localizations gives IndexOf -1, so index 0, the default item, is selected.
            LanguageCode = UserSettings.Language;
            // The enum value is used directly as the list index, so the combo box entries must be
            // in enum order.
            Settings_AppViewMode.SelectedIndex = (int) UserSettings.AppViewMode;

            Settings_ShowCategoriesWithFileTypes.IsChecked = UserSettings.ShowCategoriesWithFileTypes;

            Settings_Analysis_AutoStartAnalysis.IsChecked = UserSettings.AutoStartAnalysis;

            Settings_Drives_ShowRemovableDrives.IsChecked = UserSettings.ShowRemovableDrives;
            Settings_Drives_HideDrivesNotReady.IsChecked = UserSettings.HideDrivesNotReady;

            Settings_View_ShowPercentageOfUsedSpaceRelativeToParent.IsChecked = UserSettings.ShowPercentageOfUsedSpaceRelativeToParent;
            Settings_View_ShowNavigationPane.IsChecked = UserSettings.ShowNavigationPane;
            Settings_View_ShowToolbar.IsChecked = UserSettings.ShowToolbar;
            Settings_View_ShowThumbnailPreviews.IsChecked = UserSettings.ShowThumbnailPreviews;

            Settings_FileOperation_AskBeforeDeletion.IsChecked = UserSettings.AskBeforeDeletion;

            Settings_Duplicates_MinimumFileSizeForDuplicatesControl.SetFileSize(UserSettings.MinimumFileSizeForDuplicateCheckInBytes);
            Settings_Duplicates_ExcludedFolders.Update();

            // Loaded drives

            Settings_EnableLoadedDrives.IsChecked = UserSettings.LoadedDrivesEnabled;
            Settings_EnabledAutomaticLoadAnalysisData.IsChecked = UserSettings.LoadedDrivesAutomaticLoadEnabled;
            Settings_EnableAutomaticSaveOfAnalysisData.IsChecked = UserSettings.LoadedDrivesAutomaticSaveEnabled;

            Settings_EnableLoadedDrives_Panel.IsEnabled = UserSettings.LoadedDrivesEnabled;

            // The checkbox is the inverse of the stored flag: checked means cloud folders are not
            // excluded.
            Settings_EnableOneDriveCloudFolders.IsChecked = !UserSettings.CloudFolders.IsExcluded;

            // Log

            Settings_AppLogEnabled.IsChecked = UserSettings.LogEnabled;

            // Advanced

            Settings_Advanced_EnablePreviewFeature.IsChecked = UserSettings.EnablePreviewFeature;

            // A negative value means no limit and is shown as the first list entry; any other
            // value is shown as editable text.
            if (UserSettings.MaxLargestItems < 0)
            {
                Settings_Advanced_MaxLargestItems.SelectedIndex = 0;
            }
            else
            {
                Settings_Advanced_MaxLargestItems.Text = UserSettings.MaxLargestItems.ToString();
            }

            // F0 shows whole numbers, so 85.6 appears as "86"; if the user leaves it alone, OK
            // parses the text back and stores 86.
            Settings_Advanced_FillLevelWarning.Text = UserSettings.FillLevelForWarningInPercent.ToString("F0");
            Settings_Advanced_FillLevelCritical.Text = UserSettings.FillLevelForCriticalInPercent.ToString("F0");

            Settings_Advanced_MaxDaysToExtrapolate.Text = UserSettings.MaxDaysToExtrapolateStorageUsage.ToString();

            Settings_FileGroups.Update();

            UpdatingSettings = false;
        }

        /// <summary>
        /// Writes control values back into the working copy and records what changed. Each
        /// SharedConfig.UpdateSetting result that is true is treated as a change. The flags are
        /// only ever set to true here, never cleared, so they stay raised across calls. The
        /// UpdatingSettings guard makes a call that arrives during a load or an update return at
        /// once.
        /// </summary>
        private void UpdateSettings()
        {
            if (UpdatingSettings) { return; }

            UpdatingSettings = true;

            SharedConfig.UpdateSetting(Settings_AppLogEnabled.IsChecked, UserSettings, nameof(UserSettings.LogEnabled));
            SharedConfig.UpdateSetting(Settings_ShowCategoriesWithFileTypes.IsChecked, UserSettings, nameof(UserSettings.ShowCategoriesWithFileTypes));

            SharedConfig.UpdateSetting(Settings_Analysis_AutoStartAnalysis.IsChecked, UserSettings, nameof(UserSettings.AutoStartAnalysis));

            // Changes to the drive filters mark the drive list for a refresh.
            if (SharedConfig.UpdateSetting(Settings_Drives_ShowRemovableDrives.IsChecked, UserSettings, nameof(UserSettings.ShowRemovableDrives)))
            { RefreshOfDrivesRequired = true; }

            if (SharedConfig.UpdateSetting(Settings_Drives_HideDrivesNotReady.IsChecked, UserSettings, nameof(UserSettings.HideDrivesNotReady)))
            { RefreshOfDrivesRequired = true; }

            // These display options and the preview feature below mark the view for a refresh
            // instead.
            if (SharedConfig.UpdateSetting(Settings_View_ShowPercentageOfUsedSpaceRelativeToParent.IsChecked, UserSettings, nameof(UserSettings.ShowPercentageOfUsedSpaceRelativeToParent)))
            { RefreshOfViewRequired = true; }

            if (SharedConfig.UpdateSetting(Settings_View_ShowNavigationPane.IsChecked, UserSettings, nameof(UserSettings.ShowNavigationPane)))
            { RefreshOfViewRequired = true; }

            if (SharedConfig.UpdateSetting(Settings_View_ShowToolbar.IsChecked, UserSettings, nameof(UserSettings.ShowToolbar)))
            { RefreshOfViewRequired = true; }

            if (SharedConfig.UpdateSetting(Settings_View_ShowThumbnailPreviews.IsChecked, UserSettings, nameof(UserSettings.ShowThumbnailPreviews)))
            { RefreshOfViewRequired = true; }

            SharedConfig.UpdateSetting(Settings_FileOperation_AskBeforeDeletion.IsChecked, UserSettings, nameof(UserSettings.AskBeforeDeletion));

            SharedConfig.UpdateSetting(Settings_EnableLoadedDrives.IsChecked, UserSettings, nameof(UserSettings.LoadedDrivesEnabled));
            SharedConfig.UpdateSetting(Settings_EnabledAutomaticLoadAnalysisData.IsChecked, UserSettings, nameof(UserSettings.LoadedDrivesAutomaticLoadEnabled));
            SharedConfig.UpdateSetting(Settings_EnableAutomaticSaveOfAnalysisData.IsChecked, UserSettings, nameof(UserSettings.LoadedDrivesAutomaticSaveEnabled));

            // Stored inverted, as in LoadSettings: an unchecked or null checkbox sets IsExcluded
            // to true.
            if (UserSettings != null)
            {
                UserSettings.CloudFolders.IsExcluded = Settings_EnableOneDriveCloudFolders.IsChecked != true;
            }

            if (SharedConfig.UpdateSetting(Settings_Advanced_EnablePreviewFeature.IsChecked, UserSettings, nameof(UserSettings.EnablePreviewFeature)))
            { RefreshOfViewRequired = true; }

            if (UserSettings != null)
            {
                // Picking the first entry ("All") wins over any typed text and stores -1.
                // Otherwise the trimmed text must be a positive int. Input such as "0" or "abc"
                // leaves the earlier value in place.
                string inputStr = Settings_Advanced_MaxLargestItems.Text?.Trim() ?? "";
                if (Settings_Advanced_MaxLargestItems.SelectedIndex == 0) // All
                {
                    UserSettings.MaxLargestItems = -1;
                }
                else if (ValidatePositiveInteger(inputStr, out int maxLargestItems))
                {
                    UserSettings.MaxLargestItems = maxLargestItems;
                }

                // Both texts must parse to 0..100, and warning must be strictly below critical;
                // otherwise neither value is changed. For example, 90 and 80, or 80 and 80, keep
                // both old values. Because && short-circuits, the critical text is not parsed when
                // the warning text is invalid.
                if (ValidatePercentage(Settings_Advanced_FillLevelWarning.Text, out double warningLevel) &&
                    ValidatePercentage(Settings_Advanced_FillLevelCritical.Text, out double criticalLevel))
                {
                    if (warningLevel < criticalLevel)
                    {
                        UserSettings.FillLevelForWarningInPercent = warningLevel;
                        UserSettings.FillLevelForCriticalInPercent = criticalLevel;
                    }
                }

                // Only a positive whole number of days is stored; anything else keeps the previous
                // value.
                if (ValidatePositiveLong(Settings_Advanced_MaxDaysToExtrapolate.Text, out long maxDays))
                {
                    UserSettings.MaxDaysToExtrapolateStorageUsage = maxDays;
                }
            }

            if (UpdateAppViewMode())
            {
                AppViewModeChanged = true;
            }

            if (UpdateLanguage())
            {
                LanguageChanged = true;
            }

            // Runs after every value has been written into the working copy and the flags set, so
            // the callback sees the final state.
            SettingsUpdatedCallback?.Invoke();

            UpdatingSettings = false;
        }

        /// <summary>
        /// Returns true only when the selected language code differs from the stored one. The
        /// default item yields the empty string, so choosing it after a specific language also
        /// counts as a change.
        /// </summary>
        private bool UpdateLanguage()
        {
            if (UserSettings != null && LanguageCode != UserSettings.Language)
            {
                UserSettings.Language = LanguageCode;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the code from the selected item's Tag. It returns the empty string when nothing is
        /// selected or the Tag is not a string.
        /// </summary>
        private string LanguageCode
        {
            get
            {
                if (Settings_Language.SelectedItem is ComboBoxItem item) // "Auto selected" item
                {
                    // Saved in Tag
                    if (item.Tag is string code)
                    {
                        return code;
                    }
                }
                return string.Empty;
            }
            set
            {
                Settings_Language.SelectedIndex = SharedGlobals.Localizations.IndexOf(value) + 1;
            }
        }

        /// <summary>
        /// Adds the default entry with an empty Tag first, then one entry per localization in the
        /// order of SharedGlobals.Localizations. The LanguageCode setter's +1 offset depends on
        /// that order.
        /// </summary>
        private void InitLanguages()
        {
            ComboBoxItem defaultItem = new()
            {
                Content = Shared.Lib.UI.Properties.Resources.LanguageUsed_Default,
                Tag = string.Empty
            };
            Settings_Language.Items.Add(defaultItem);
            foreach (string language in SharedGlobals.Localizations)
            {
                // The display text is the culture name with its first letter capitalized, while
                // Tag keeps the raw localization code that is stored in the settings.
                string culture = SettingsBase.GetCultureName(language);

                ComboBoxItem item = new()
                {
                    Content = SettingsBase.CapitalizeFirstLetter(culture),
                    Tag = language
                };
                Settings_Language.Items.Add(item);
            }
        }

        private bool UpdateAppViewMode()
        {
            // Casts the selected index straight to the enum and reports true only when it differs
            // from the stored mode.
            SettingsBase.AppViewModeEnum viewMode = (SettingsBase.AppViewModeEnum) Settings_AppViewMode.SelectedIndex;
            if (UserSettings != null && UserSettings.AppViewMode != viewMode)
            {
                UserSettings.AppViewMode = viewMode;
                return true;
            }
            return false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        /// <summary>
        /// Skips UpdateSettings, so no control value reaches the working copy and the callback is
        /// not invoked.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// TryParse with the current culture; zero and negative numbers fail validation even when
        /// they parse.
        /// </summary>
        private bool ValidatePositiveInteger(string text, out int result)
        {
            return int.TryParse(text, out result) && result > 0;
        }

        /// <summary>
        /// The range is inclusive, so both 0 and 100 pass. Decimal separators follow the current
        /// culture.
        /// </summary>
        private bool ValidatePercentage(string text, out double result)
        {
            return double.TryParse(text, out result) && result >= 0 && result <= 100;
        }

        private bool ValidatePositiveLong(string text, out long result)
        {
            return long.TryParse(text, out result) && result > 0;
        }
    }
}
