using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for WaitProgress.xaml
    /// </summary>
    public partial class WaitProgress : UserControl
    {
        /// <summary>
        /// The dot animation starts on Loaded from the XAML trigger and repeats forever.
        /// </summary>
        public WaitProgress()
        {
            InitializeComponent();
        }
    }
}
