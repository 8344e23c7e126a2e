/*
 * Keeps the search page's criteria object, its search view model and this panel's controls in step
 * with each other. The Type, Size and Date drops build a list of entries and open a context menu.
 * The item the user picks goes back through the LastMenuPick callback, which writes either to
 * Criteria or to the size and extension boxes. Text boxes, checkboxes and attribute buttons write
 * straight through to Criteria or ViewModel. Many of these write paths end in UpdateActiveChips,
 * which hands the page a freshly built chip list with a removal action per chip. Besides the
 * controls, the shared state is LastMenuPick, which only the most recently opened menu uses, and
 * AttributeStates, which holds the tri-state value of each attribute chip.
 */
namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using MelsaRa.DiskCommander.WinApp.ViewModels;
    using P = MelsaRa.DiskCommander.WinApp.Properties.Resources;

    /// <summary>
    /// The advanced options panel of the search page: three button-drops (Type, Size, Date) whose faces
    /// carry the current value, a 'More options' disclosure holding the content, name-matching, size,
    /// extension, path, attribute and archive options, and a list of recent searches. Every option that
    /// is set is mirrored on the page as a removable chip.
    /// </summary>
    public partial class SearchOptionsFlyout : UserControl
    {
        /// <summary>
        /// The owning search page. It supplies Criteria and ViewModel, receives the chip list
        /// through ShowActiveChips, and receives a recent query through SetQuery.
        /// </summary>
        private readonly SearchControl Page;

        /// <summary>
        /// The setter handed to the last <see cref="ShowMenu"/> call - the shared menu used by the
        /// Type / Size / Date drops invokes it with the key of the picked item.
        /// </summary>
        private Action<string> LastMenuPick;

        /// <summary>
        /// The state picked per attribute chip, keyed by attribute name; cycled by Attribute_Click
        /// (not set, then true, then false, then not set again).
        /// </summary>
        private readonly Dictionary<string, bool?> AttributeStates = new Dictionary<string, bool?>();

        /// <summary>
        /// File kinds offered by the Type drop, with the extension list each one stands for.
        /// </summary>
        private static readonly ValueTuple<string, Func<string>, string>[] TypeCategories =
        {
            ("documents", () => P.Search_Type_Documents, "pdf,doc,docx,xls,xlsx,ppt,pptx,odt,ods,odp,rtf,txt,md,epub"),
            ("pictures", () => P.Search_Type_Pictures, "jpg,jpeg,png,gif,bmp,tif,tiff,webp,heic,svg,psd,cr2,nef,raw"),
            ("music", () => P.Search_Type_Music, "mp3,flac,wav,aac,m4a,ogg,wma,opus,aiff"),
            ("video", () => P.Search_Type_Video, "mp4,mkv,avi,mov,wmv,m4v,mpg,mpeg,webm,flv"),
            ("archives", () => P.Search_Type_Archives, "zip,rar,7z,tar,gz,bz2,xz,iso,cab,arj"),
            ("code", () => P.Search_Type_Code, "cs,cpp,c,h,hpp,js,ts,py,java,go,rs,rb,php,xaml,xml,json,yaml,yml,sql,sh,ps1"),
        };

        public SearchOptionsFlyout(SearchControl page)
        {
            // Page is assigned before the markup loads because every handler reaches Criteria and
            // ViewModel through it.
            this.Page = page;
            this.InitializeComponent();
            // The recent list is bound to the page's static RecentSearches collection rather than
            // to a per-instance copy.
            this.RecentList.ItemsSource = SearchControl.RecentSearches;

            // AttributeStates starts empty, which Attribute_Click reads as "not set". Each
            // attribute button whose Tag is a string is painted to match that: plain label and
            // normal text brush.
            foreach (UIElement child in this.AttributeChips.Children)
            {
                if (child is Button button && button.Tag is string name)
                    this.UpdateAttributeChip(button, name, null);
            }

            // Paints the drop faces and the chip row from whatever the criteria already hold.
            this.Refresh();
        }

        /// <summary>
        /// Read through Page on every access, so these always follow the page's current objects.
        /// </summary>
        private SearchCriteriaVM Criteria => this.Page.Criteria;

        private SearchVM ViewModel => this.Page.ViewModel;

        /// <summary>
        /// Raised only by ShowAdvanced, and only when the advanced panel's visibility really flips.
        /// </summary>
        public event EventHandler ExpandedChanged;

        /// <summary>
        /// Raised by RecentSearch_Click just before the picked query is handed to the page.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// There is no separate expanded flag; the panel's visibility is the state, and
        /// ShowAdvanced compares against it.
        /// </summary>
        public bool IsExpanded => this.AdvancedPanel.Visibility == Visibility.Visible;

        /// <summary>
        /// Write-only; it caps the advanced area's scroll viewer, so longer content scrolls inside
        /// the cap.
        /// </summary>
        public double AdvancedMaxHeight
        {
            set => this.AdvancedScroll.MaxHeight = value;
        }

        /// <summary>
        /// Syncs the panel with the backing criteria and shows the recent list, unless the advanced
        /// criteria are expanded or there are no recent searches.
        /// </summary>
        public void PrepareForShow()
        {
            this.Refresh();
            // Same rule ShowAdvanced applies when it collapses the panel: recents appear only when
            // the panel is collapsed and the list is non-empty.
            this.RecentPanel.Visibility = (!this.IsExpanded && (SearchControl.RecentSearches.Count > 0))
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Syncs the drop faces and the chips to the backing search criteria.
        /// </summary>
        public void Refresh()
        {
            this.UpdateDropButtons();
            this.UpdateActiveChips();
        }

        /// <summary>
        /// One item of the shared drop-down menu (ShowMenu).
        /// </summary>
        private readonly struct MenuEntry
        {
            /// <summary>
            /// Key is what the pick callback receives and what ShowMenu compares with the current
            /// value; Label is the menu item text.
            /// </summary>
            public MenuEntry(string key, string label)
            {
                this.Key = key;
                this.Label = label;
                this.IsSeparator = false;
            }

            /// <summary>
            /// Reached only through Separator. ShowMenu skips separators before reading Key or
            /// Label, so their empty values are never used.
            /// </summary>
            private MenuEntry(bool separator)
            {
                this.Key = string.Empty;
                this.Label = string.Empty;
                this.IsSeparator = separator;
            }

            public string Key { get; }

            public string Label { get; }

            public bool IsSeparator { get; }

            public static MenuEntry Separator { get; } = new MenuEntry(true);
        }

        /// <summary>
        /// Type drop - 'Any', files, folders, or one of the file kinds of <see cref="TypeCategories"/>.
        /// </summary>
        private void TypeDrop_Click(object sender, RoutedEventArgs e)
        {
            // These keys are the same ones PickType handles and CurrentTypeKey returns, so the
            // item for the current value gets the check mark. When CurrentTypeKey reports
            // "custom", no entry matches and nothing is checked.
            var entries = new List<MenuEntry>
            {
                new MenuEntry("any", P.Search_Any),
                new MenuEntry("files", P.Search_Criteria_Kind_Files),
                new MenuEntry("folders", P.Search_Criteria_Kind_Folders),
                MenuEntry.Separator,
            };

            foreach ((string key, Func<string> label, _) in TypeCategories)
                entries.Add(new MenuEntry(key, label()));

            this.ShowMenu(this.TypeDropButton, entries, this.CurrentTypeKey(), this.PickType);
        }

        /// <summary>
        /// A pick writes Kind and the extension box. The box's text then reaches
        /// Criteria.Extensions through Criteria_TextChanged.
        /// </summary>
        private void PickType(string key)
        {
            switch (key)
            {
                case "any":
                    this.Criteria.Kind = "any";
                    this.ExtensionsBox.Text = string.Empty;
                    break;

                case "files":
                case "folders":
                    this.Criteria.Kind = key;
                    this.ExtensionsBox.Text = string.Empty;
                    break;

                // A file-kind pick means "files" restricted to that kind's extension list. A key
                // that matches no category leaves Kind and the box untouched.
                default:
                    foreach ((string groupKey, _, string extensions) in TypeCategories)
                    {
                        if (groupKey == key)
                        {
                            this.Criteria.Kind = "files";
                            this.ExtensionsBox.Text = extensions;
                            // This break leaves only the foreach; the break below leaves the
                            // switch.
                            break;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// The type is derived from the extension box rather than stored. The normalized text is
        /// compared, ignoring case, with each category's full list in its own order; for example "
        /// .MP3,.FLAC,.WAV,.AAC,.M4A,.OGG,.WMA,.OPUS,.AIFF" gives "music", while "pdf, doc" gives
        /// "custom". An empty box falls back to Criteria.Kind.
        /// </summary>
        private string CurrentTypeKey()
        {
            string currentExtensions = NormalizeExtensions(this.ExtensionsBox.Text);
            if (currentExtensions.Length > 0)
            {
                foreach ((string key, _, string extensions) in TypeCategories)
                {
                    if (string.Equals(currentExtensions, extensions, StringComparison.OrdinalIgnoreCase))
                        return key;
                }

                return "custom";
            }

            return this.Criteria.Kind;
        }

        /// <summary>
        /// Strips every space and dot and trims commas at either end: " .jpg, .png," becomes
        /// "jpg,png". It neither reorders nor dedupes, and inner empty entries such as ",," stay.
        /// </summary>
        private static string NormalizeExtensions(string value) => value.Replace(" ", string.Empty).Replace(".", string.Empty).Trim(',');

        /// <summary>
        /// Size drop - 'Any' (clears the size), the "at least" presets, or 'Custom...' (opens the
        /// advanced panel so a range or another unit can be entered).
        /// </summary>
        private void SizeDrop_Click(object sender, RoutedEventArgs e)
        {
            // Preset keys pack amount and unit as "amount|unit"; for example ("100", "MB") becomes
            // key "100|MB" with label "≥ 100 MB". PickSize and SizeLabel split them back on '|'.
            var entries = new List<MenuEntry> { new MenuEntry("any", P.Search_Any) };
            foreach ((string amount, string unit) in SizePresets)
                entries.Add(new MenuEntry(amount + "|" + unit, "≥ " + amount + " " + unit));

            entries.Add(MenuEntry.Separator);
            entries.Add(new MenuEntry("custom", P.Search_Custom));

            this.ShowMenu(this.SizeDropButton, entries, this.CurrentSizeKey(), this.PickSize);
        }

        private void PickSize(string key)
        {
            if (key == "any")
            {
                this.SizeFromBox.Text = string.Empty;
                this.SizeToBox.Text = string.Empty;
                return;
            }

            // "Custom" changes no value; it only expands the advanced panel and puts the caret in
            // the From box with its text selected.
            if (key == "custom")
            {
                this.ShowAdvanced(true);
                this.SizeFromBox.Focus();
                this.SizeFromBox.SelectAll();
                return;
            }

            // For key "1|GB": From becomes "1", To is cleared so the range is open-ended, and the
            // unit box is moved to GB.
            string[] parts = key.Split('|');
            this.SizeFromBox.Text = parts[0];
            this.SizeToBox.Text = string.Empty;
            this.SelectSizeUnit(parts[1]);
        }

        /// <summary>
        /// Looks for a unit combo item whose content string equals the unit exactly (ordinal
        /// comparison). If none matches, the current selection stays. Changing the selection is
        /// what lets SizeUnit_Changed carry the unit into Criteria.SizeUnit.
        /// </summary>
        private void SelectSizeUnit(string unit)
        {
            foreach (object item in this.SizeUnitBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem && string.Equals(comboBoxItem.Content?.ToString(), unit, StringComparison.Ordinal))
                {
                    this.SizeUnitBox.SelectedItem = comboBoxItem;
                    break;
                }
            }
        }

        private string CurrentSizeKey()
        {
            // Emptiness is tested on the raw text, so a box holding only spaces counts as set, and
            // its key ends up as "custom".
            if ((this.SizeFromBox.Text.Length == 0) && (this.SizeToBox.Text.Length == 0))
                return "any";

            // A preset is recognized only when To is empty, the trimmed From equals a preset
            // amount, and Criteria.SizeUnit equals that preset's unit. From "100" with MB gives
            // "100|MB"; From "2", or From "100" with To "200", gives "custom".
            if (this.SizeToBox.Text.Length == 0)
            {
                string from = this.SizeFromBox.Text.Trim();
                foreach ((string amount, string unit) in SizePresets)
                {
                    if ((from == amount) && (this.Criteria.SizeUnit == unit))
                        return amount + "|" + unit;
                }
            }

            return "custom";
        }

        /// <summary>
        /// Date drop - every modified-date range of <see cref="DateRanges"/>.
        /// </summary>
        private void DateDrop_Click(object sender, RoutedEventArgs e)
        {
            // The key of the checked item is Criteria.Modified itself, and the callback writes the
            // picked key straight back to it.
            var entries = new List<MenuEntry>(DateRanges.Length);
            foreach ((string key, Func<string> label) in DateRanges)
                entries.Add(new MenuEntry(key, label()));

            this.ShowMenu(this.DateDropButton, entries, this.Criteria.Modified, value => this.Criteria.Modified = value);
        }

        /// <summary>
        /// One shared ContextMenu for all three drops, placed under the drop that was clicked, with a
        /// checkable item per entry; the item of the current value is checked.
        /// </summary>
        private void ShowMenu(Button target, IReadOnlyList<MenuEntry> entries, string currentKey, Action<string> onPick)
        {
            // Overwritten on every call, so a click always goes to the setter of the drop that
            // opened the latest menu. A new ContextMenu and new items are built each time.
            this.LastMenuPick = onPick;
            var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
            foreach (MenuEntry entry in entries)
            {
                if (entry.IsSeparator)
                {
                    menu.Items.Add(new Separator());
                    continue;
                }

                var item = new MenuItem
                {
                    Header = entry.Label,
                    Tag = entry.Key,
                    IsCheckable = true,
                    IsChecked = entry.Key == currentKey,
                };

                // Every item shares one handler; the item's Tag carries its key back.
                item.Click += this.MenuEntry_Click;

                menu.Items.Add(item);
            }

            // Opening returns at once. The pick arrives later through MenuEntry_Click, or never if
            // the menu is dismissed.
            menu.IsOpen = true;
        }

        private void MenuEntry_Click(object sender, RoutedEventArgs e)
        {
            // Only menu items with a string Tag get here; separators are not MenuItems and raise
            // no clicks.
            if ((sender is MenuItem item) && (item.Tag is string key))
                this.LastMenuPick?.Invoke(key);
        }

        /// <summary>
        /// Reflects the three current values into the drop faces - a set drop gets Tag="set" and its
        /// value the Win11AccentBrush, an unset one gets Tag=null and the normal text brush.
        /// </summary>
        private void UpdateDropButtons()
        {
            // For example, with the extension box holding the full pictures list, the Type face
            // shows the pictures label in the accent brush. A size of From 10, To 20 in MB shows
            // "10…20 MB".
            string typeKey = this.CurrentTypeKey();
            this.TypeValueRun.Text = TypeLabel(typeKey);
            SetDropState(this.TypeDropButton, this.TypeValueRun, typeKey != "any");

            string sizeKey = this.CurrentSizeKey();
            this.SizeValueRun.Text = this.SizeLabel(sizeKey);
            SetDropState(this.SizeDropButton, this.SizeValueRun, sizeKey != "any");

            this.DateValueRun.Text = DateLabel(this.Criteria.Modified);
            SetDropState(this.DateDropButton, this.DateValueRun, this.Criteria.Modified != "any");
        }

        private static void SetDropState(System.Windows.Controls.Button button, Run value, bool isSet)
        {
            button.Tag = isSet ? "set" : null;
            // A resource reference rather than a fixed brush, so the face follows a later change
            // of either resource. The two keys are of different kinds: a string key and a
            // SystemColors key.
            value.SetResourceReference(TextElement.ForegroundProperty, isSet ? "Win11AccentBrush" : SystemColors.ControlTextBrushKey);
        }

        /// <summary>
        /// "custom" shows the extensions caption instead of the list itself. Any key not listed,
        /// including an unexpected Kind value, falls back to the 'Any' label.
        /// </summary>
        private static string TypeLabel(string key)
        {
            switch (key)
            {
                case "any":
                    return P.Search_Any;

                case "files":
                    return P.Search_Criteria_Kind_Files;

                case "folders":
                    return P.Search_Criteria_Kind_Folders;

                case "custom":
                    return P.Search_Criteria_Extensions;

                default:
                    foreach ((string groupKey, Func<string> label, _) in TypeCategories)
                    {
                        if (groupKey == key)
                            return label();
                    }

                    return P.Search_Any;
            }
        }

        /// <summary>
        /// The "at least" presets offered by the Size drop.
        /// </summary>
        private static readonly ValueTuple<string, string>[] SizePresets =
        {
            ("1", "MB"),
            ("100", "MB"),
            ("1", "GB"),
            ("4", "GB"),
        };

        /// <summary>
        /// Preset keys are rendered from the key alone. "custom" reads the trimmed boxes and
        /// Criteria.SizeUnit: both set gives "10…20 MB", only From gives "≥ 10 MB", otherwise "≤ 20
        /// MB".
        /// </summary>
        private string SizeLabel(string key)
        {
            if (key == "any")
                return P.Search_Any;

            if (key != "custom")
            {
                string[] parts = key.Split('|');
                return "≥ " + parts[0] + " " + parts[1];
            }

            string unit = this.Criteria.SizeUnit;
            string from = this.SizeFromBox.Text.Trim();
            string to = this.SizeToBox.Text.Trim();
            if ((from.Length > 0) && (to.Length > 0))
                return from + "…" + to + " " + unit;

            if (from.Length > 0)
                return "≥ " + from + " " + unit;

            return "≤ " + to + " " + unit;
        }

        /// <summary>
        /// The modified-date ranges offered by the Date drop.
        /// </summary>
        private static readonly ValueTuple<string, Func<string>>[] DateRanges =
        {
            ("any", () => P.Search_Criteria_Modified_Any),
            ("today", () => P.Search_Criteria_Modified_Today),
            ("last7days", () => P.Search_Criteria_Modified_Last7),
            ("last30days", () => P.Search_Criteria_Modified_Last30),
            ("thisyear", () => P.Search_Criteria_Modified_ThisYear),
            ("older2y", () => P.Search_Criteria_Modified_Older2y),
        };

        /// <summary>
        /// An unknown Modified key is labelled as 'Any' rather than shown raw.
        /// </summary>
        private static string DateLabel(string key)
        {
            foreach ((string rangeKey, Func<string> label) in DateRanges)
            {
                if (rangeKey == key)
                    return label();
            }

            return P.Search_Criteria_Modified_Any;
        }

        /// <summary>
        /// An indeterminate toggle state (null) is treated as collapsed.
        /// </summary>
        private void MoreOptions_Changed(object sender, RoutedEventArgs e) => this.ShowAdvanced(this.MoreOptionsButton.IsChecked.GetValueOrDefault());

        /// <summary>
        /// The panel's own close button - collapses the advanced criteria.
        /// </summary>
        private void CriteriaClose_Click(object sender, RoutedEventArgs e) => this.ShowAdvanced(false);

        /// <summary>
        /// Shows or hides the advanced criteria - the recent list, if there is one, takes their place when
        /// hidden - and raises <see cref="ExpandedChanged"/> when the visibility actually changes.
        /// </summary>
        public void ShowAdvanced(bool show)
        {
            // When visibility already matches, only the toggle is re-synced; chips are not rebuilt
            // and ExpandedChanged is not raised.
            if (this.IsExpanded == show)
            {
                this.MoreOptionsButton.IsChecked = show;
                return;
            }

            this.MoreOptionsButton.IsChecked = show;
            this.AdvancedPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.RecentPanel.Visibility = (!show && (SearchControl.RecentSearches.Count > 0)) ? Visibility.Visible : Visibility.Collapsed;
            // Chips are rebuilt here as well as after value changes; this call repaints the page
            // chip row and the toggle's badge after the flip.
            this.UpdateActiveChips();
            this.ExpandedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// One handler for the size, extension and path fields - writes them through to the criteria.
        /// </summary>
        private void Criteria_TextChanged(object sender, TextChangedEventArgs e)
        {
            // All four fields are copied whichever box changed, which is what lets one handler
            // serve every box. The unit travels separately through SizeUnit_Changed.
            this.Criteria.SizeFrom = this.SizeFromBox.Text;
            this.Criteria.SizeTo = this.SizeToBox.Text;
            this.Criteria.Extensions = this.ExtensionsBox.Text;
            this.Criteria.PathContains = this.PathContainsBox.Text;
        }

        private void SizeUnit_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (this.SizeUnitBox.SelectedItem is ComboBoxItem item)
            {
                // An item without content falls back to "MB".
                this.Criteria.SizeUnit = item.Content?.ToString() ?? "MB";
            }
        }

        /// <summary>
        /// The three name-matching option checkboxes write straight through to the view model.
        /// </summary>
        private void OptionBox_Click(object sender, RoutedEventArgs e) => this.ApplyNameOptions(this.MatchCaseBox.IsChecked.GetValueOrDefault(), this.WholePathBox.IsChecked.GetValueOrDefault(), this.RegexBox.IsChecked.GetValueOrDefault());

        /// <summary>
        /// The checkboxes are set as well as the view model because chip removal calls this
        /// directly, and the boxes must show the new state. Setting IsChecked in code raises no
        /// Click, so this does not re-enter OptionBox_Click.
        /// </summary>
        private void ApplyNameOptions(bool matchCase, bool wholePath, bool regex)
        {
            this.MatchCaseBox.IsChecked = matchCase;
            this.WholePathBox.IsChecked = wholePath;
            this.RegexBox.IsChecked = regex;
            this.ViewModel.CaseSensitive = matchCase;
            this.ViewModel.MatchFullPath = wholePath;
            this.ViewModel.UseRegex = regex;
            this.UpdateActiveChips();
        }

        /// <summary>
        /// Unchecking the contents checkbox leaves the view model's ContentQuery empty.
        /// </summary>
        private void ContentEnable_Click(object sender, RoutedEventArgs e)
        {
            bool on = this.ContentEnableBox.IsChecked.GetValueOrDefault();
            this.ContentQueryBox.IsEnabled = on;
            // The query text stays in the box while disabled, so checking the box again restores
            // the same query into ContentQuery.
            this.ViewModel.ContentQuery = on ? this.ContentQueryBox.Text : string.Empty;
            if (on)
                this.ContentQueryBox.Focus();
            this.UpdateActiveChips();
        }

        private void ContentQueryBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignored while the option is off. This also covers ResetOptions, which unchecks the
            // box before clearing its text and then clears ContentQuery itself.
            if (!this.ContentEnableBox.IsChecked.GetValueOrDefault())
                return;

            this.ViewModel.ContentQuery = this.ContentQueryBox.Text;
            this.UpdateActiveChips();
        }

        /// <summary>
        /// Enter starts the search; Esc cancels a running one and is left alone otherwise.
        /// </summary>
        private void QueryBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    this.ViewModel.Search();
                    e.Handled = true;
                    break;

                case Key.Escape:
                    // With no search running, Escape is not marked handled, so it stays available
                    // to other handlers.
                    if (this.ViewModel.IsRunning)
                    {
                        this.ViewModel.Cancel();
                        e.Handled = true;
                    }

                    break;
            }
        }

        private void Attribute_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string name)
                return;

            // A missing name leaves current null. The cycle is then null → true → false → null,
            // and the same value is written to Criteria and to the button.
            this.AttributeStates.TryGetValue(name, out bool? current);
            bool? next = current == null ? true : current == true ? false : (bool?)null;
            this.AttributeStates[name] = next;
            this.Criteria.SetAttribute(name, next);
            this.UpdateAttributeChip(button, name, next);
        }

        private void UpdateAttributeChip(Button button, string name, bool? state)
        {
            string label = AttributeLabel(name);
            // A set attribute is prefixed "✓ " and drawn in the accent brush; false is prefixed "✕
            // " and drawn with ValidationErrorBrush.
            button.Content = state == null ? label : (state == true ? "✓ " + label : "✕ " + label);
            button.SetResourceReference(
                Control.ForegroundProperty,
                state == null ? SystemColors.ControlTextBrushKey : (state == true ? "Win11AccentBrush" : "ValidationErrorBrush"));
        }

        /// <summary>
        /// Any name not listed is shown as it stands.
        /// </summary>
        private static string AttributeLabel(string name)
        {
            switch (name)
            {
                case "hidden":
                    return P.Search_Attr_Hidden;

                case "system":
                    return P.Search_Attr_System;

                case "readonly":
                    return P.Search_Attr_ReadOnly;

                case "archive":
                    return P.Search_Attr_Archive;

                case "compressed":
                    return P.Search_Attr_Compressed;

                case "encrypted":
                    return P.Search_Attr_Encrypted;

                default:
                    return name;
            }
        }

        /// <summary>
        /// Copies the checkbox into Criteria.LongPathsOnly, treating an indeterminate state as
        /// false.
        /// </summary>
        private void LongPaths_Click(object sender, RoutedEventArgs e) => this.Criteria.LongPathsOnly = this.LongPathsBox.IsChecked.GetValueOrDefault();

        /// <summary>
        /// 'Skip archives' - the negation of the view model's SearchInsideArchives.
        /// </summary>
        private void SkipArchives_Click(object sender, RoutedEventArgs e) => this.SetSkipArchives(this.SkipArchivesBox.IsChecked.GetValueOrDefault());

        /// <summary>
        /// Like ApplyNameOptions, it also sets the checkbox, because the Skip archives chip clears
        /// the option by calling this directly. The view model stores the opposite sense.
        /// </summary>
        private void SetSkipArchives(bool skip)
        {
            this.SkipArchivesBox.IsChecked = skip;
            this.ViewModel.SearchInsideArchives = !skip;
            this.UpdateActiveChips();
        }

        /// <summary>
        /// The panel's footer action - back to every option's default.
        /// </summary>
        private void CriteriaReset_Click(object sender, RoutedEventArgs e) => this.ResetOptions();

        /// <summary>
        /// Text boxes are cleared first; their text-change handlers write the empty values through,
        /// and the content box is unchecked before its text is cleared. SelectedIndex 1 picks the
        /// unit box's second item. Name options and Skip archives go through their setters, which
        /// rebuild the chips. Criteria.Reset runs last, after everything the earlier steps wrote
        /// into the criteria.
        /// </summary>
        public void ResetOptions()
        {
            this.SizeFromBox.Text = string.Empty;
            this.SizeToBox.Text = string.Empty;
            this.ExtensionsBox.Text = string.Empty;
            this.PathContainsBox.Text = string.Empty;
            this.LongPathsBox.IsChecked = false;
            this.SizeUnitBox.SelectedIndex = 1;
            this.ContentEnableBox.IsChecked = false;
            this.ContentQueryBox.Text = string.Empty;
            this.ContentQueryBox.IsEnabled = false;
            this.ViewModel.ContentQuery = string.Empty;
            this.ApplyNameOptions(false, false, false);
            this.SetSkipArchives(false);
            // Clearing the dictionary matches the later repaint of every attribute button to "not
            // set".
            this.AttributeStates.Clear();
            foreach (UIElement child in this.AttributeChips.Children)
            {
                if (child is Button button && button.Tag is string name)
                    this.UpdateAttributeChip(button, name, null);
            }

            this.Criteria.Reset();
        }

        /// <summary>
        /// Rebuilds the page's row of removable chips - one per currently-set option - and the count
        /// badge on the 'More options' toggle. The drops' own values are not repeated here.
        /// </summary>
        private void UpdateActiveChips()
        {
            // The badge shows the number of chips, for example "2" when both Regex and a path
            // filter are set, and it is hidden at zero.
            List<SearchControl.ActiveChip> chips = this.CollectActiveChips();
            this.Page.ShowActiveChips(chips);
            this.MoreOptionsBadge.Visibility = chips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            this.MoreOptionsBadgeText.Text = chips.Count.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// One chip per currently-set option: what it is (Key), what it is set to (Value), and what
        /// clearing it does.
        /// </summary>
        private List<SearchControl.ActiveChip> CollectActiveChips()
        {
            var chips = new List<SearchControl.ActiveChip>();

            // Only an enabled, non-blank content query counts. Its trimmed text is shown in curly
            // quotes.
            if (this.ContentEnableBox.IsChecked.GetValueOrDefault() && (this.ContentQueryBox.Text.Trim().Length > 0))
                chips.Add(new SearchControl.ActiveChip(P.Search_Chip_Contents, "“" + this.ContentQueryBox.Text.Trim() + "”", this.RemoveContent));

            // Each removal lambda reads the other two checkboxes when the chip is clicked, not
            // when the chips are built. Clearing one name option therefore leaves the other two as
            // they are at that moment.
            if (this.MatchCaseBox.IsChecked.GetValueOrDefault())
                chips.Add(new SearchControl.ActiveChip(P.Search_Options_NameGroup, P.Search_Option_MatchCase, () => this.ApplyNameOptions(false, this.WholePathBox.IsChecked.GetValueOrDefault(), this.RegexBox.IsChecked.GetValueOrDefault())));

            if (this.WholePathBox.IsChecked.GetValueOrDefault())
                chips.Add(new SearchControl.ActiveChip(P.Search_Options_NameGroup, P.Search_Option_WholePath, () => this.ApplyNameOptions(this.MatchCaseBox.IsChecked.GetValueOrDefault(), false, this.RegexBox.IsChecked.GetValueOrDefault())));

            if (this.RegexBox.IsChecked.GetValueOrDefault())
                chips.Add(new SearchControl.ActiveChip(P.Search_Options_NameGroup, P.Search_Option_Regex, () => this.ApplyNameOptions(this.MatchCaseBox.IsChecked.GetValueOrDefault(), this.WholePathBox.IsChecked.GetValueOrDefault(), false)));

            string extensions = NormalizeExtensions(this.ExtensionsBox.Text);
            // A category's extension list is already shown on the Type drop, so only a
            // hand-entered list gets a chip; "pdf" alone becomes a chip reading "pdf".
            if ((extensions.Length > 0) && (this.CurrentTypeKey() == "custom"))
                chips.Add(new SearchControl.ActiveChip(P.Search_Criteria_Extensions, extensions, this.RemoveExtensions));

            if (this.PathContainsBox.Text.Trim().Length > 0)
                chips.Add(new SearchControl.ActiveChip(P.Search_Criteria_Path, this.PathContainsBox.Text.Trim(), this.RemovePathContains));

            // Entries set back to null stay in the dictionary and are skipped here. A false state
            // gets the "✕ " prefix, true gets none.
            foreach (var pair in this.AttributeStates)
            {
                if (pair.Value != null)
                {
                    // Copied to a local so each removal lambda captures its own attribute name.
                    string name = pair.Key;
                    string prefix = pair.Value == true ? string.Empty : "✕ ";
                    chips.Add(new SearchControl.ActiveChip(P.Search_Criteria_Attributes, prefix + AttributeLabel(name), () => this.RemoveAttribute(name)));
                }
            }

            if (this.LongPathsBox.IsChecked.GetValueOrDefault())
                chips.Add(new SearchControl.ActiveChip(P.Search_Options_EdgeGroup, P.Search_Criteria_LongPaths, this.RemoveLongPaths));

            if (this.SkipArchivesBox.IsChecked.GetValueOrDefault())
                chips.Add(new SearchControl.ActiveChip(P.Search_Options_EdgeGroup, P.Search_Option_SkipArchives, () => this.SetSkipArchives(false)));

            return chips;
        }

        /// <summary>
        /// All set criteria - the drops' values and every chip - as one " · "-joined line.
        /// </summary>
        public string SummaryLine()
        {
            // Each set drop contributes its caption plus face text, and each chip contributes "Key
            // Value". The parts are joined with " · ", so two set items read "A · B", and nothing
            // set gives an empty string.
            var parts = new List<string>();
            string typeKey = this.CurrentTypeKey();
            if (typeKey != "any")
                parts.Add(P.Search_Options_Type + " " + TypeLabel(typeKey));

            string sizeKey = this.CurrentSizeKey();
            if (sizeKey != "any")
                parts.Add(P.Search_Criteria_Size + " " + this.SizeLabel(sizeKey));

            if (this.Criteria.Modified != "any")
                parts.Add(P.Search_Criteria_Modified + " " + DateLabel(this.Criteria.Modified));

            foreach (SearchControl.ActiveChip chip in this.CollectActiveChips())
                parts.Add(chip.Key + " " + chip.Value);

            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Like unchecking the contents box, this keeps the typed query in the box while turning it
        /// off in the view model.
        /// </summary>
        private void RemoveContent()
        {
            this.ContentEnableBox.IsChecked = false;
            this.ContentQueryBox.IsEnabled = false;
            this.ViewModel.ContentQuery = string.Empty;
            this.UpdateActiveChips();
        }

        /// <summary>
        /// Only the box is cleared; Criteria_TextChanged carries the empty value to the criteria.
        /// </summary>
        private void RemoveExtensions() => this.ExtensionsBox.Text = string.Empty;

        private void RemovePathContains() => this.PathContainsBox.Text = string.Empty;

        /// <summary>
        /// The entry is set to null rather than removed; both CollectActiveChips and
        /// Attribute_Click treat null as "not set". Only the button whose Tag equals the name is
        /// repainted.
        /// </summary>
        private void RemoveAttribute(string name)
        {
            this.AttributeStates[name] = null;
            this.Criteria.SetAttribute(name, null);
            foreach (UIElement child in this.AttributeChips.Children)
            {
                if ((child is Button button) && (button.Tag is string label) && (label == name))
                {
                    this.UpdateAttributeChip(button, name, null);
                    break;
                }
            }
        }

        /// <summary>
        /// Both the box and the criteria are written here, because setting IsChecked in code does
        /// not raise LongPaths_Click.
        /// </summary>
        private void RemoveLongPaths()
        {
            this.LongPathsBox.IsChecked = false;
            this.Criteria.LongPathsOnly = false;
        }

        private void RecentSearch_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Tag is not a RecentSearch are ignored. For a recent search, the panel
            // asks to close before the page receives the query.
            if ((sender is Button button) && (button.Tag is SearchControl.RecentSearch recent))
            {
                this.CloseRequested?.Invoke(this, EventArgs.Empty);
                this.Page.SetQuery(recent.Query);
            }
        }
    }
}
