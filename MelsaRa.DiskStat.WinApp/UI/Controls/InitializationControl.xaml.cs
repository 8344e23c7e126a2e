using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Shown in the main window while the engine starts; the window collapses it once the content is
/// ready. Joined from DiskCommander's InitializationControl.
/// </summary>
public partial class InitializationControl : UserControl
{
    public InitializationControl()
    {
        InitializeComponent();
    }
}
