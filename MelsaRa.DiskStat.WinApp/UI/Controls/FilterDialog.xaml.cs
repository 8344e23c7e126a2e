/*
 * A modal dialog for editing a FilterVM that is passed in as its DataContext. When the dialog
 * loads, and again after a reset, the date-modified, size and path-length enum values are copied
 * into their combo boxes by position. The category combo box is rebuilt as an "All" entry followed
 * by the names of the configured file categories. Picking a category writes it back to the view
 * model. OK and Cancel set DialogResult and close the dialog. TagConverter turns the two enum
 * types into integers and returns a control's Tag on the way back.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.ViewModels;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

#pragma warning disable SA1636

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for FilterDialog.xaml
    /// </summary>
    public partial class FilterDialog : Window
    {
        #region Properties

        /// <summary>
        /// Null when the DataContext is not a FilterVM, for example after the parameterless
        /// constructor, so every handler checks it first.
        /// </summary>
        public FilterVM FilterContext => this.DataContext as FilterVM;

        #endregion Properties

        #region Constructors

        public FilterDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so InitializeComponent runs before the
        /// DataContext is assigned.
        /// </summary>
        public FilterDialog(FilterVM filterVM)
            : this()
        {
            this.DataContext = filterVM;
        }

        #endregion Constructors

        #region Methods

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateComboBoxes();
        }

        /// <summary>
        /// Selection is by position, so the combo items must be in the same order as the enum's
        /// integer values: a value of 2 selects the third item. A value outside the item range
        /// leaves the current selection as it is.
        /// </summary>
        private void UpdateComboBoxes()
        {
            if (this.FilterContext == null) return;

            // Each named element is null-checked before use.
            if (this.FilterDialog_DateModified != null)
            {
                var index = (int)this.FilterContext.DateModified;
                if (index >= 0 && index < this.FilterDialog_DateModified.Items.Count)
                {
                    this.FilterDialog_DateModified.SelectedItem = this.FilterDialog_DateModified.Items[index];
                }
            }

            if (this.FilterDialog_Size != null)
            {
                var index = (int)this.FilterContext.Size;
                if (index >= 0 && index < this.FilterDialog_Size.Items.Count)
                {
                    this.FilterDialog_Size.SelectedItem = this.FilterDialog_Size.Items[index];
                }
            }

            if (this.FilterDialog_PathLength != null)
            {
                var index = (int)this.FilterContext.PathLength;
                if (index >= 0 && index < this.FilterDialog_PathLength.Items.Count)
                {
                    this.FilterDialog_PathLength.SelectedItem = this.FilterDialog_PathLength.Items[index];
                }
            }

            if (this.FilterDialog_Category != null)
            {
                // "All" always sits at position 0, so a category shows at its configured index
                // plus one. Categories whose view model has a null name are not added.
                List<string> options = [MelsaRa.DiskStat.WinApp.Properties.Resources.FilterOptionsControl_Category_All];

                if (SharedConfig.UserSettings.FileCategories != null)
                {
                    foreach (var fileCategory in SharedConfig.UserSettings.FileCategories)
                    {
                        FileCategoryVM fileCategoryVM = new FileCategoryVM(fileCategory);
                        if (fileCategoryVM.Name != null)
                        {
                            options.Add(fileCategoryVM.Name);
                        }
                    }
                }

                int index;
                this.FilterDialog_Category.ItemsSource = options;
                // -1 when there is no category, no category list, or no match. A category at index
                // 3 selects position 4, and -1 falls back to position 0 ("All").
                index = this.FilterContext.FileCategory != null ? SharedConfig.UserSettings.FileCategories?.GetIndex(this.FilterContext.FileCategory) ?? -1 : -1;
                this.FilterDialog_Category.SelectedIndex = index >= 0 ? index + 1 : 0;
            }
        }

        private void FilterDialog_Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.FilterContext != null)
            {
                // Position 0 is "All" and maps to null. Position n maps back to category n - 1.
                if (this.FilterDialog_Category.SelectedIndex > 0)
                {
                    this.FilterContext.FileCategory = SharedConfig.UserSettings.FileCategories?.GetItem(this.FilterDialog_Category.SelectedIndex - 1);
                }
                else
                {
                    this.FilterContext.FileCategory = null;
                }
            }
        }

        /// <summary>
        /// UpdateComboBoxes sets the selections from the view model values in code, so it must run
        /// again after Reset changes them.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            this.FilterContext?.Reset();
            this.UpdateComboBoxes();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        #endregion Methods
    }

    /// <summary>
    /// Convert gives the integer value of a FilterDateModifiedEnum or FilterSizeEnum and null for
    /// any other type. ConvertBack ignores the target type and returns the Tag of the control it
    /// receives, or null when the value is not a Control.
    /// </summary>
    public class TagConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is FilterDateModifiedEnum)
            {
                return (int?)(value as FilterDateModifiedEnum?) ?? 0;
            }
            else if (value is FilterSizeEnum)
            {
                return (int?)(value as FilterSizeEnum?) ?? 0;
            }

            return null;
        }
        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value as Control)?.Tag;
        }
    }
}
