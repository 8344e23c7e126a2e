/*
 * WPF user control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für DiskUsageControlEx.xaml
/// </summary>
public partial class DiskUsageControlEx : UserControl
{
    public DiskUsageControlEx()
    {
        InitializeComponent();
    }
}
