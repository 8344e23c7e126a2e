/*
 * WPF user control that holds a single FileCategory object in a bindable dependency property. The
 * icon itself is drawn by the XAML through bindings on Category, which is null until set.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für CategoryIconControl.xaml
/// </summary>
public partial class CategoryIconControl : UserControl
{
    public MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory Category
    {
        get => (MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory)GetValue(CategoryProperty);
        set => SetValue(CategoryProperty, value);
    }

    public static readonly DependencyProperty CategoryProperty =
        DependencyProperty.Register("Category", typeof(MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory), typeof(CategoryIconControl));

    public CategoryIconControl()
    {
        InitializeComponent();
    }
}
