/*
 * A user control that holds a whole FileCategory in a bindable dependency property; the
 * constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    public partial class CategoryIconControl : UserControl
    {
        /// <summary>
        /// Takes the FileCategory object itself, not its CategoryType; with no metadata it is null
        /// until set.
        /// </summary>
        public static readonly DependencyProperty CategoryProperty = DependencyProperty.Register("Category", typeof(FileCategory), typeof(CategoryIconControl));

        public FileCategory Category
        {
            get { return (FileCategory)GetValue(CategoryProperty); }
            set { SetValue(CategoryProperty, value); }
        }

        public CategoryIconControl()
        {
            InitializeComponent();
        }
    }
}
