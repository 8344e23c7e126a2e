namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

using System.Windows.Controls;
using System.Windows.Media.Animation;

/// <summary>
/// Interaction logic for WaitProgress.xaml
/// </summary>
public partial class WaitProgress : UserControl
{
	/// <summary>
	/// The waiting animation starts from the Loaded trigger in XAML, so no code here controls it.
	/// </summary>
	public WaitProgress()
	{
		InitializeComponent();
	}
}
