using System.Windows.Controls;

namespace MelsaRa.DiskCommander.LibUI.UI.Controls;

/// <summary>
/// Interaction logic for WaitProgress.xaml
/// </summary>
public partial class WaitProgress : UserControl
{
    /// <summary>
    /// The dot animation starts from the Loaded trigger in XAML and repeats forever.
    /// </summary>
    public WaitProgress()
    {
        InitializeComponent();
    }
}
