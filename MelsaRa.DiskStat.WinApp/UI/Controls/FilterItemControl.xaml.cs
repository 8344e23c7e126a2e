/*
 * A list entry for one filter. Its select and delete buttons pass the control's DataContext, cast
 * to FilterVM, to whichever callback the owner assigned. A click does nothing while its callback
 * is unset.
 */
using MelsaRa.DiskStat.WinApp.ViewModels;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

#pragma warning disable SA1636

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for FilterItemControl.xaml
    /// </summary>
    public partial class FilterItemControl : UserControl
    {
        #region Properties

        public Action<FilterVM>? SelectFilterCallback { get; set; } = null;

        public Action<FilterVM>? DeleteFilterCallback { get; set; } = null;

        #endregion Properties

        #region Constructors

        public FilterItemControl()
        {
            this.InitializeComponent();
        }

        #endregion Constructors

        #region Methods

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be a FilterVM here, or the cast throws.
            this.SelectFilterCallback?.Invoke((FilterVM)this.DataContext);
        }

        private void FilterDelete_Click(object sender, RoutedEventArgs e)
        {
            this.DeleteFilterCallback?.Invoke((FilterVM)this.DataContext);
        }

        #endregion Methods
    }
}
