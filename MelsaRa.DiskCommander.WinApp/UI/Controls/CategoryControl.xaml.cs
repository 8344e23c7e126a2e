/*
 * A user control that shows a file category, with three dependency properties for markup to bind:
 * the category type and two display switches. Two read-only properties derive visibility from
 * those switches.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for CategoryControl.xaml
    /// </summary>
    public partial class CategoryControl : UserControl
    {
        /// <summary>
        /// All three properties are registered without metadata, so they start at their type's
        /// default value (false for the two flags) and have no change callback.
        /// </summary>
        public static readonly DependencyProperty CategoryProperty = DependencyProperty.Register("Category", typeof(FileCategory.CategoryType), typeof(CategoryControl));
        public static readonly DependencyProperty ShowCategoryProperty = DependencyProperty.Register("ShowCategory", typeof(bool), typeof(CategoryControl));
        public static readonly DependencyProperty ShowCategoryColorAlwaysProperty = DependencyProperty.Register("ShowCategoryColorAlways", typeof(bool), typeof(CategoryControl));

        public FileCategory.CategoryType Category
        {
            get { return (FileCategory.CategoryType)GetValue(CategoryProperty); }
            set { SetValue(CategoryProperty, value); }
        }

        public bool ShowCategory
        {
            get { return (bool)GetValue(ShowCategoryProperty); }
            set { SetValue(ShowCategoryProperty, value); }
        }

        public bool ShowCategoryColorAlways
        {
            get { return (bool)GetValue(ShowCategoryColorAlwaysProperty); }
            set { SetValue(ShowCategoryColorAlwaysProperty, value); }
        }

        public bool IsCategoryEllipseVisible
        {
            get
            {
                // True when this instance asks for the color always, or when the user setting
                // shows categories with file types; read afresh on each get, not stored.
                return ShowCategoryColorAlways || SharedConfig.UserSettings.ShowCategoriesWithFileTypes;
            }
        }

        public bool IsCategoryVisible
        {
            get
            {
                // Mirrors ShowCategory unchanged.
                return ShowCategory;
            }
        }

        public CategoryControl()
        {
            InitializeComponent();
        }
    }
}
