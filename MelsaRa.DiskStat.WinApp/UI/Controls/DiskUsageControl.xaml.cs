/*
 * WPF user control that carries disk usage state as four bindable dependency properties: a long
 * Value and the IsIndeterminate, IsVolume and IsAnalyzed flags. The code-behind has no logic of
 * its own; the XAML reads these properties to pick and fill its visuals.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für DiskUsageControl.xaml
/// </summary>
public partial class DiskUsageControl : UserControl
{
    public long Value
    {
        get => (long)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public bool IsVolume
    {
        get => (bool)GetValue(IsVolumeProperty);
        set => SetValue(IsVolumeProperty, value);
    }

    public bool IsAnalyzed
    {
        get => (bool)GetValue(IsAnalyzedProperty);
        set => SetValue(IsAnalyzedProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so Value starts at 0 and each flag at false, and setting a
    /// property raises no callback here.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(long), typeof(DiskUsageControl));

    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(DiskUsageControl));

    public static readonly DependencyProperty IsVolumeProperty =
        DependencyProperty.Register("IsVolume", typeof(bool), typeof(DiskUsageControl));

    public static readonly DependencyProperty IsAnalyzedProperty =
        DependencyProperty.Register("IsAnalyzed", typeof(bool), typeof(DiskUsageControl));

    public DiskUsageControl()
    {
        InitializeComponent();
    }
}
