/*
 * Builds and shows the application settings dialog. It works on a copy of the caller's
 * UserSettings and reports what changed. Show clones the settings and gives the copy its own
 * collections. Each page builder binds getter and setter closures to that copy, so the original is
 * never written. Cloud-folder inclusion and remote-storage credentials wait in local state until
 * the model's Committing event applies them. After a confirmed close, Show compares the copy with
 * the original field by field to set the flags that tell the caller which refreshes to run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;
using Res = MelsaRa.DiskCommander.WinApp.Properties.Resources;
namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    public static class AppSettingsDialog
    {
        /// <summary>
        /// Outcome of Show. NewUserSettings is always the edited copy, even when Confirmed is
        /// false, so callers must check Confirmed before adopting it.
        /// </summary>
        public sealed class Result
        {
            public bool Confirmed { get; init; }
            public UserSettings NewUserSettings { get; init; } = default!;
            /// <summary>
            /// Taken from the general page's own tracking, not from comparing the two settings
            /// objects.
            /// </summary>
            public bool LanguageChanged { get; init; }
            public bool AppViewModeChanged { get; init; }
            /// <summary>
            /// Set when ShowRemovableDrives or HideDrivesNotReady differs from the original.
            /// </summary>
            public bool RefreshOfDrivesRequired { get; init; }
            public bool RefreshOfViewRequired { get; init; }
            public bool TreeSyncRequired { get; init; }
            public bool HomeFoldersChanged { get; init; }
            /// <summary>
            /// Reported by the remote storages control; it stays false whenever that page was not
            /// built.
            /// </summary>
            public bool RemoteStoragesChanged { get; init; }
        }

        /// <summary>
        /// Builds the page model from the edited copy, runs the dialog modally, and derives the
        /// change flags from edited-versus-original comparisons. initialPage is passed through as
        /// the model's InitialPageKey and may be null.
        /// </summary>
        public static Result Show(Window owner, UserSettings settings, string initialPage = null)
        {
            // Clone alone is not relied on for the collections below; each one is replaced with a
            // fresh instance filled from the original.
            var edited = (UserSettings)settings.Clone();
            // the edited copy owns its collections, independent of the original's
            if (settings.ExcludedFileObjects != null)
            {
                // Only replaced when the original has the collection; a null original leaves
                // whatever Clone produced.
                edited.ExcludedFileObjects = new ExcludedFileObjectCollection();
                edited.ExcludedFileObjects.AddRange(settings.ExcludedFileObjects);
            }

            if (settings.FileCategories != null)
            {
                edited.FileCategories = new FileCategoryCollection();
                edited.FileCategories.AddRange(settings.FileCategories);
            }

            // Unlike the two collections above, RemoteStorages is always rebuilt. A null original
            // yields an empty collection rather than null.
            edited.RemoteStorages = new RemoteStorageConnections();
            edited.RemoteStorages.AddRange(settings.RemoteStorages ?? new RemoteStorageConnections());
            // Held in a local variable instead of on the copy, so the cloud-folders toggle edits
            // this bool through closures. It reaches edited.CloudFolders only in the Committing
            // handler. The original's CloudFolders is read without a null check.
            var cloudFoldersIncluded = !settings.CloudFolders.IsExcluded;

            var model = new SettingsModel
            {
                Title = Res.SettingsDialog_Title,
                InitialPageKey = initialPage,
                Height = 710,
                MinHeight = 710
            };

            // The returned page is kept because its LanguageChanged and ViewModeChanged flags feed
            // the Result after the dialog closes.
            var generalPage = model.AddGeneralPage(edited, SharedGlobals.Localizations);

            if (!Edition.IsValnoLio)
                model.Pages.Add(CreateAnalysisPage(edited));

            model.Pages.Add(CreateDrivesPage(edited));
            model.Pages.Add(CreateViewPage(edited));
            model.Pages.Add(CreateFileOperationsPage(edited));
            if (!Edition.IsValnoLio)
                model.Pages.Add(CreateLoadedDrivesPage(edited));
            model.Pages.Add(CreateCloudFoldersPage(() => cloudFoldersIncluded, v => cloudFoldersIncluded = v));
            // Stays null when Edition.IsValnoLio is true, because the page that would assign it is
            // skipped. Both later uses go through the null-conditional operator for that reason.
            RemoteStoragesControl remoteStorages = null;
            if (!Edition.IsValnoLio)
                model.Pages.Add(CreateRemoteStoragesPage(edited, out remoteStorages));
            if (!Edition.IsValnoLio)
            {
                model.Pages.Add(CreateDuplicatesPage(edited));
                model.Pages.Add(CreateFileGroupsPage(edited));
            }

            model.AddLogPage(edited, new LogSettingsPageOptions
            {
                Header = Res.Settings_Tab_Log,
                LogTitle = Res.Settings_EnableLogging,
                LogDescription = Res.Settings_EnableLogging_Info
            });
            model.Pages.Add(CreateAdvancedPage(edited));

            // Handlers run in subscription order when the model commits. The cloud-folder flag is
            // written back inverted, because the local tracks inclusion while the setting stores
            // exclusion.
            model.Committing += (_, _) =>
            {
                edited.CloudFolders.IsExcluded = !cloudFoldersIncluded;
            };

            // Pushes the control's credential edits only on commit, so cancelling leaves them
            // unapplied.
            model.Committing += (_, _) => remoteStorages?.ApplyCredentialChanges();

            // A false return from the dialog means cancelled. The copy may still hold edits made
            // on the pages, but Confirmed = false tells the caller to discard it.
            if (!SettingsDialog.Show(model, owner))
                return new Result { Confirmed = false, NewUserSettings = edited };

            // Each flag compares the copy with the untouched original. Toggling a setting and
            // toggling it back therefore yields no refresh.
            return new Result
            {
                Confirmed = true,
                NewUserSettings = edited,
                LanguageChanged = generalPage.LanguageChanged,
                AppViewModeChanged = generalPage.ViewModeChanged,
                RefreshOfDrivesRequired = edited.ShowRemovableDrives != settings.ShowRemovableDrives
                    || edited.HideDrivesNotReady != settings.HideDrivesNotReady,
                RefreshOfViewRequired = edited.ShowPercentageOfUsedSpaceRelativeToParent != settings.ShowPercentageOfUsedSpaceRelativeToParent
                    || edited.ShowNavigationPane != settings.ShowNavigationPane
                    || edited.ShowThumbnailPreviews != settings.ShowThumbnailPreviews
                    || edited.DoNotShowHomePage != settings.DoNotShowHomePage
                    || edited.EnablePreviewFeature != settings.EnablePreviewFeature,
                TreeSyncRequired = edited.ExpandTreeToCurrentFolder != settings.ExpandTreeToCurrentFolder,
                HomeFoldersChanged = edited.MaxHomeFolders != settings.MaxHomeFolders,
                RemoteStoragesChanged = remoteStorages?.HasChanges ?? false
            };
        }

        // --- pages --------------------------------------------------------------------

        private static SettingsPage CreateAnalysisPage(UserSettings edited)
        {
            var page = new SettingsPage("analysis", Res.Settings_Tab_Analysis, GlyphAnalysis);
            page.AddParagraph(Res.Settings_Tab_Analysis_Info);

            // AutoStartAnalysis is nullable; null shows as off, and any user change stores an
            // explicit value.
            page.AddGroup(
                Toggle(Res.Settings_Analysis_AutoStartAnalysis, Res.Settings_Analysis_AutoStartAnalysis_Info,
                    () => edited.AutoStartAnalysis ?? false, v => edited.AutoStartAnalysis = v),
                Toggle(Res.Settings_Analysis_OfferFastScan, Res.Settings_Analysis_OfferFastScan_Info,
                    () => edited.OfferFastScanOnScan, v => edited.OfferFastScanOnScan = v,
                    visibleWhen: () => ElevationOffer.CanElevate));

            return page;
        }

        private static SettingsPage CreateDrivesPage(UserSettings edited)
        {
            var page = new SettingsPage("drives", Res.Settings_Tab_Drives, GlyphDrives);
            page.AddParagraph(Res.Settings_Tab_Drives_Info);

            page.AddGroup(
                Toggle(Res.Settings_Drives_ShowRemovableDrives, Res.Settings_Drives_ShowRemovableDrives_Info,
                    () => edited.ShowRemovableDrives, v => edited.ShowRemovableDrives = v),
                Toggle(Res.Settings_Drives_HideDrivesNotReady, Res.Settings_Drives_HideDrivesNotReady_Info,
                    () => edited.HideDrivesNotReady, v => edited.HideDrivesNotReady = v));

            return page;
        }

        private static SettingsPage CreateViewPage(UserSettings edited)
        {
            var page = new SettingsPage("view", Res.Settings_Tab_View, GlyphView);
            page.AddParagraph(Res.Settings_Tab_View_Info);

            // In the IsValnoLio edition only two toggles are offered. The other view settings
            // cannot change, so their parts of RefreshOfViewRequired stay false.
            if (Edition.IsValnoLio)
            {
                page.AddGroup(
                    Toggle(Res.Settings_View_ShowNavigationPane, Res.Settings_View_ShowNavigationPane_Info,
                        () => edited.ShowNavigationPane, v => edited.ShowNavigationPane = v),
                    Toggle(Res.Settings_View_ExpandTreeToCurrentFolder, Res.Settings_View_ExpandTreeToCurrentFolder_Info,
                        () => edited.ExpandTreeToCurrentFolder, v => edited.ExpandTreeToCurrentFolder = v));

                return page;
            }

            page.AddGroup(
                Toggle(Res.Settings_View_ShowPercentageOfUsedSpaceRelativeToParent, Res.Settings_View_ShowPercentageOfUsedSpaceRelativeToParent_Info,
                    () => edited.ShowPercentageOfUsedSpaceRelativeToParent, v => edited.ShowPercentageOfUsedSpaceRelativeToParent = v),
                Toggle(Res.Settings_View_ShowNavigationPane, Res.Settings_View_ShowNavigationPane_Info,
                    () => edited.ShowNavigationPane, v => edited.ShowNavigationPane = v),
                Toggle(Res.Settings_View_ShowThumbnailPreviews, Res.Settings_View_ShowThumbnailPreviews_Info,
                    () => edited.ShowThumbnailPreviews, v => edited.ShowThumbnailPreviews = v),
                Toggle(Res.Settings_View_ExpandTreeToCurrentFolder, Res.Settings_View_ExpandTreeToCurrentFolder_Info,
                    () => edited.ExpandTreeToCurrentFolder, v => edited.ExpandTreeToCurrentFolder = v),
                NumberChoice(Res.Settings_View_MaxHomeFolders, Res.Settings_View_MaxHomeFolders_Info,
                    new[] { 0, 3, 5, 10, 20 },
                    () => edited.MaxHomeFolders, v => edited.MaxHomeFolders = v),
                Toggle(Res.Settings_View_ShowHomePage, Res.Settings_View_ShowHomePage_Info,
                    () => !edited.DoNotShowHomePage, v => edited.DoNotShowHomePage = !v));

            return page;
        }

        private static SettingsPage CreateFileOperationsPage(UserSettings edited)
        {
            var page = new SettingsPage("fileoperations", Res.Settings_Tab_FileOperations, GlyphFileOperations);
            page.AddParagraph(Res.Settings_Tab_FileOperations_Info);

            page.AddGroup(
                Toggle(Res.Settings_FileOperation_AskBeforeDeletion, Res.Settings_FileOperation_AskBeforeDeletion_Info,
                    () => edited.AskBeforeDeletion, v => edited.AskBeforeDeletion = v));
            return page;
        }

        private static SettingsPage CreateLoadedDrivesPage(UserSettings edited)
        {
            var page = new SettingsPage("loadeddrives", Res.Settings_Tab_LoadedDrives, GlyphLoadedDrives);
            page.AddParagraph(Res.Settings_Tab_LoadedDrives_Info);

            // Reads the copy at call time, not a snapshot, so the three dependent options follow
            // whatever the first toggle currently holds.
            Func<bool> isEnabled = () => edited.LoadedDrivesEnabled;
            page.AddGroup(
                Toggle(Res.Settings_EnableLoadedDrives, Res.Settings_EnableLoadedDrives_Info,
                    () => edited.LoadedDrivesEnabled, v => edited.LoadedDrivesEnabled = v),
                Toggle(Res.Settings_EnabledAutomaticLoadAnalysisData, Res.Settings_EnabledAutomaticLoadAnalysisData_Info,
                    () => edited.LoadedDrivesAutomaticLoadEnabled, v => edited.LoadedDrivesAutomaticLoadEnabled = v,
                    enabledWhen: isEnabled),
                Toggle(Res.Settings_EnableAutomaticSaveOfAnalysisData, Res.Settings_EnableAutomaticSaveOfAnalysisData_Info,
                    () => edited.LoadedDrivesAutomaticSaveEnabled, v => edited.LoadedDrivesAutomaticSaveEnabled = v,
                    enabledWhen: isEnabled),
                NumberChoice(Res.Settings_KeepAnalysisFiles, Res.Settings_KeepAnalysisFiles_Info,
                    new[] { 3, 5, 10, 20, 50 },
                    () => edited.LoadedDrivesKeepCount, v => edited.LoadedDrivesKeepCount = v,
                    enabledWhen: isEnabled));

            (int Count, long Size, long Bytes) usage = Logic.RememberedThumbnails.Usage();
            // Action row for remembered thumbnails. The button is disabled while usage.Count is 0,
            // and the description switches to the "none" text in that case.
            page.AddGroup(new SettingsAction
            {
                Key = "loadeddrives.thumbnails",
                Title = Res.Settings_RememberedThumbnails,
                Describe = () => DescribeThumbnailUsage(usage),
                ButtonText = Res.Settings_RemoveAllThumbnails,
                EnabledWhen = () => usage.Count > 0,
                Invoke = host =>
                {
                    // Any answer other than Yes leaves the thumbnails and the shown usage
                    // untouched.
                    if (MessageBoxEx.Show(Res.Settings_RemoveAllThumbnails_Question, Res.Settings_RememberedThumbnails,
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    Logic.RememberedThumbnails.RemoveAll();
                    // Re-queries into the captured variable before host.Refresh. Refreshing first
                    // would redraw the description and button state from the old counts.
                    usage = Logic.RememberedThumbnails.Usage();
                    host.Refresh();
                }
            });

            return page;
        }

        private static SettingsPage CreateCloudFoldersPage(Func<bool> getIncluded, Action<bool> setIncluded)
        {
            var page = new SettingsPage("cloudfolders", Res.Settings_Tab_CloudFolders, GlyphCloudFolders);
            page.AddParagraph(Res.Settings_Tab_CloudFolders_Info);

            // The toggle works on the bool local to Show through the passed delegates, not on a
            // UserSettings field.
            page.AddGroup(Toggle(Res.Settings_EnableOneDriveCloudFolders, Res.Settings_EnableOneDriveCloudFolders_Info, getIncluded, setIncluded));
            return page;
        }

        /// <summary>
        /// Returns the control through the out parameter so Show can apply its credential changes
        /// on commit and read HasChanges afterwards.
        /// </summary>
        private static SettingsPage CreateRemoteStoragesPage(UserSettings edited, out RemoteStoragesControl control)
        {
            var page = new SettingsPage("remotestorages", Res.Settings_Tab_RemoteStorages, GlyphRemoteStorages);
            page.AddParagraph(Res.Settings_Tab_RemoteStorages_Info);

            control = new RemoteStoragesControl { UserSettings = edited };
            // Update is called once the UserSettings is assigned, so the control's content comes
            // from the edited copy's data.
            control.Update();
            page.Add(new SettingsContentBlock(WithTitle(Res.Settings_RemoteStorages_Title, control), fillsHeight: true));
            return page;
        }

        private static SettingsPage CreateDuplicatesPage(UserSettings edited)
        {
            var page = new SettingsPage("duplicates", Res.Settings_Tab_Duplicates, GlyphDuplicates);
            page.AddParagraph(Res.Settings_Tab_Duplicates_Info);

            // Values are boxed longs. The setter ignores anything that is not a long, and
            // FallbackValue is 0L.
            var minimumSize = new SettingsChoice
            {
                Key = "duplicates.minimumsize",
                Title = Res.Settings_MinimumFileSizeForDuplicateCheck,
                Description = Res.Settings_MinimumFileSizeForDuplicateCheck_Info,
                FallbackValue = 0L,
                Getter = () => edited.MinimumFileSizeForDuplicateCheckInBytes,
                Setter = v => { if (v is long size) edited.MinimumFileSizeForDuplicateCheckInBytes = size; }
            };
            // The stored minimum is merged into the fixed sizes, so a value such as 3,000,000
            // bytes gets its own option between 1,048,576 and 10,485,760.
            foreach (var step in WithStoredValue(DuplicateFileSizes, edited.MinimumFileSizeForDuplicateCheckInBytes))
            {
                minimumSize.Add(step,
                    step != 0 ? Converter.ConvertBytes((ulong)step, 2, true) ?? string.Empty : Res.FileSizeControl_NotDefined);
            }
            page.AddGroup(minimumSize);

            var excludedFolders = new ExcludedFoldersControl { UserSettings = edited };
            excludedFolders.Update();
            // Unlike the remote-storages and file-groups blocks, this block does not fill the
            // remaining height, because the minimum-size choice sits above it.
            page.Add(new SettingsContentBlock(WithTitle(Res.Settings_Duplicates_ExcludedFolders_Title, excludedFolders), fillsHeight: false));
            return page;
        }

        private static SettingsPage CreateFileGroupsPage(UserSettings edited)
        {
            var page = new SettingsPage("filegroups", Res.Settings_Tab_FileGroups, GlyphFileGroups);

            // Built directly instead of through Toggle, so this toggle carries a Key.
            page.AddGroup(new SettingsToggle
            {
                Key = "filegroups.showcategories",
                Title = Res.Settings_ShowCategoriesWithFileTypes,
                Description = Res.Settings_ShowCategoriesWithFileTypes_Info,
                Getter = () => edited.ShowCategoriesWithFileTypes,
                Setter = v => edited.ShowCategoriesWithFileTypes = v
            });

            var fileGroups = new FileCategoryControl { UserSettings = edited };
            fileGroups.Update();
            page.Add(new SettingsContentBlock(WithTitle(Res.Settings_FileGroups_Title, fileGroups), fillsHeight: true));
            return page;
        }

        private static SettingsPage CreateAdvancedPage(UserSettings edited)
        {
            var page = new SettingsPage("advanced", Res.Settings_Tab_Advanced, GlyphAdvanced);
            page.AddParagraph(Res.Settings_Tab_Advanced_Info);

            // The getter clamps any negative stored value to -1, so -5 shows as the -1 option and
            // WithStoredValue adds no extra step for it.
            var largest = NumberChoice(Res.Settings_Advanced_MaxLargestItems, Res.Settings_Advanced_MaxLargestItems_Info,
                new[] { -1, 10, 100, 1000, 10000 },
                () => Math.Max(-1, edited.MaxLargestItems), v => edited.MaxLargestItems = v);
            // Renames the -1 option, which would otherwise read "-1", to the localized "unlimited"
            // label.
            largest.FindOption(-1).Text = Res.Settings_Advanced_MaxLargestItems_Unlimited;

            // The fill levels are rounded to whole percentages for display. A stored 79.6 shows as
            // 80, and a value off the 5-step grid, such as 82, appears as an extra option.
            var warning = NumberChoice(Res.Settings_Advanced_FillLevelWarning, Res.Settings_Advanced_FillLevelWarning_Info,
                FillLevels, () => (int)Math.Round(edited.FillLevelForWarningInPercent),
                v => edited.FillLevelForWarningInPercent = v,
                optionEnabledWhen: v => v < edited.FillLevelForCriticalInPercent);
            var critical = NumberChoice(Res.Settings_Advanced_FillLevelCritical, Res.Settings_Advanced_FillLevelCritical_Info,
                FillLevels, () => (int)Math.Round(edited.FillLevelForCriticalInPercent),
                v => edited.FillLevelForCriticalInPercent = v,
                optionEnabledWhen: v => v > edited.FillLevelForWarningInPercent);
            var horizon = NumberChoice(Res.Settings_Advanced_MaxDaysToExtrapolate, Res.Settings_Advanced_MaxDaysToExtrapolate_Info,
                new[] { 30, 60, 90, 120, 180, 365 },
                () => (int)edited.MaxDaysToExtrapolateStorageUsage, v => edited.MaxDaysToExtrapolateStorageUsage = v);

            // The IsValnoLio edition leaves out the largest-items and extrapolation choices; their
            // stored values are kept unchanged.
            if (Edition.IsValnoLio)
            {
                page.AddGroup(
                    Toggle(Res.Settings_Advanced_EnablePreviewFeature, Res.Settings_Advanced_EnablePreviewFeature_Info,
                        () => edited.EnablePreviewFeature, v => edited.EnablePreviewFeature = v),
                    warning, critical);
            }
            else
            {
                page.AddGroup(
                    Toggle(Res.Settings_Advanced_EnablePreviewFeature, Res.Settings_Advanced_EnablePreviewFeature_Info,
                        () => edited.EnablePreviewFeature, v => edited.EnablePreviewFeature = v),
                    largest, warning, critical, horizon);
            }
            return page;
        }

        // --- builders -----------------------------------------------------------------

        // one glyph per category page identifies it in the dialog
        private static readonly string GlyphAnalysis = char.ConvertFromUtf32(0xE9D9);
        /// <summary>
        /// Each page's icon is a single character built from a code point.
        /// </summary>
        private static readonly string GlyphDrives = char.ConvertFromUtf32(0xEDA2);
        private static readonly string GlyphView = char.ConvertFromUtf32(0xE7B3);
        private static readonly string GlyphFileOperations = char.ConvertFromUtf32(0xE74D);
        private static readonly string GlyphLoadedDrives = char.ConvertFromUtf32(0xE74E);
        private static readonly string GlyphCloudFolders = char.ConvertFromUtf32(0xE753);
        private static readonly string GlyphRemoteStorages = char.ConvertFromUtf32(0xE774);
        private static readonly string GlyphDuplicates = char.ConvertFromUtf32(0xE8C8);
        private static readonly string GlyphFileGroups = char.ConvertFromUtf32(0xE8FD);
        private static readonly string GlyphAdvanced = char.ConvertFromUtf32(0xE9E9);

        // "Minimum file size" options: none, then growing sizes
        private static readonly long[] DuplicateFileSizes =
            [0, 100 * KByte, 500 * KByte, 1024 * KByte, 10 * 1024 * KByte,
             32 * 1024 * KByte, 64 * 1024 * KByte, 100 * 1024 * KByte, 200 * 1024 * KByte, 512 * 1024 * KByte];

        // "Fill level for warning/critical": whole percentages from 5 to 95
        private static readonly int[] FillLevels = Enumerable.Range(1, 19).Select(step => step * 5).ToArray();

        /// <summary>
        /// A compile-time constant, so the arrays above can use it even though it is declared after
        /// them.
        /// </summary>
        private const long KByte = 1024L;

        /// <summary>
        /// Builds an unkeyed toggle row. enabledWhen and visibleWhen stay null when they are
        /// omitted.
        /// </summary>
        private static SettingsToggle Toggle(string title, string description, Func<bool> getter, Action<bool> setter,
            Func<bool> enabledWhen = null, Func<bool> visibleWhen = null) =>
            new()
            {
                Title = title,
                Description = description,
                Getter = getter,
                Setter = setter,
                EnabledWhen = enabledWhen,
                VisibleWhen = visibleWhen
            };

        // a number choice stepping through fixed values
        private static SettingsChoice NumberChoice(string title, string description, IEnumerable<int> steps,
            Func<int> getter, Action<int> setter, Func<bool> enabledWhen = null, Func<int, bool> optionEnabledWhen = null)
        {
            // Getter boxes the int for the generic choice. Setter passes on only values that unbox
            // as int and silently drops anything else.
            var choice = new SettingsChoice
            {
                Title = title,
                Description = description,
                Getter = () => getter(),
                Setter = v => { if (v is int value) setter(value); },
                EnabledWhen = enabledWhen,
                ControlMinWidth = 150
            };

            // a stored value outside the usual steps keeps a separate, selected choice
            foreach (var step in WithStoredValue(steps, getter()))
            {
                // The label uses current-culture grouping, so 10000 reads as "10,000" under an
                // English culture.
                var option = new SettingsChoiceOption(step, step.ToString("N0", CultureInfo.CurrentCulture));
                if (optionEnabledWhen != null)
                    option.EnabledWhen = () => optionEnabledWhen(step);
                choice.Options.Add(option);
            }

            return choice;
        }

        /// <summary>
        /// Adds the stored value, drops duplicates and sorts ascending. With steps {0, 3, 5, 10,
        /// 20}, a stored 7 gives {0, 3, 5, 7, 10, 20}, while a stored 5 leaves the list unchanged.
        /// The sequence is built lazily, when the caller enumerates it.
        /// </summary>
        private static IEnumerable<T> WithStoredValue<T>(IEnumerable<T> steps, T stored) =>
            steps.Append(stored).Distinct().OrderBy(step => step);

        /// <summary>
        /// A zero count selects the "none" text. Otherwise the resource format gets three arguments
        /// in this order: the Bytes value converted to a size string, then Size and Count, both
        /// with culture grouping.
        /// </summary>
        private static string DescribeThumbnailUsage(
            (int Count, long Size, long Bytes) usage)
        {
            var (count, size, bytes) = usage;
            var culture = CultureInfo.CurrentCulture;
            return count == 0
                ? Res.Settings_RememberedThumbnails_None
                : string.Format(culture, Res.Settings_RememberedThumbnails_Usage,
                    Converter.ConvertBytes(bytes, 2, true), size.ToString("N0", culture), count.ToString("N0", culture));
        }

        // a page title above a block that fills the remaining height
        private static FrameworkElement WithTitle(string title, FrameworkElement content)
        {
            var heading = new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 6) };
            // The style is attached by resource key rather than looked up once, so it resolves
            // from the resources in scope when the element is shown.
            heading.SetResourceReference(FrameworkElement.StyleProperty, "SettingsDlgRowTitleStyle");

            var panel = new Grid();
            // The Auto row sizes to the heading. The star row gives the content all remaining
            // space, which blocks marked fillsHeight depend on.
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(heading, 0);
            Grid.SetRow(content, 1);
            panel.Children.Add(heading);
            panel.Children.Add(content);
            return panel;
        }
    }
}
