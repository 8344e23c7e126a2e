/*
 * WPF user control whose code-behind exposes a file category value and two display switches as
 * bindable dependency properties, plus two read-only properties derived from them. Any layout or
 * drawing comes from the XAML loaded by InitializeComponent. None of the registrations supply
 * metadata, so both flags start as false until a binding or setter changes them.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für CategoryControl.xaml
/// </summary>
public partial class CategoryControl : UserControl
{
    public MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory.CategoryType Category
    {
        get => (MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory.CategoryType)GetValue(CategoryProperty);
        set => SetValue(CategoryProperty, value);
    }

    public bool ShowCategory
    {
        get => (bool)GetValue(ShowCategoryProperty);
        set => SetValue(ShowCategoryProperty, value);
    }

    public bool ShowCategoryColorAlways
    {
        get => (bool)GetValue(ShowCategoryColorAlwaysProperty);
        set => SetValue(ShowCategoryColorAlwaysProperty, value);
    }

    /// <summary>
    /// Recomputed on every read, so a change to the shared user setting shows only when a binding
    /// reads it again. The ellipse is visible if either the local flag or the global setting is
    /// true.
    /// </summary>
    public bool IsCategoryEllipseVisible
        => ShowCategoryColorAlways || SharedConfig.UserSettings.ShowCategoriesWithFileTypes;

    /// <summary>
    /// Plain pass-through of ShowCategory, giving the XAML a read-only name to bind to.
    /// </summary>
    public bool IsCategoryVisible => ShowCategory;

    public static readonly DependencyProperty CategoryProperty =
        DependencyProperty.Register("Category", typeof(MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory.CategoryType), typeof(CategoryControl));

    public static readonly DependencyProperty ShowCategoryProperty =
        DependencyProperty.Register("ShowCategory", typeof(bool), typeof(CategoryControl));

    public static readonly DependencyProperty ShowCategoryColorAlwaysProperty =
        DependencyProperty.Register("ShowCategoryColorAlways", typeof(bool), typeof(CategoryControl));

    public CategoryControl()
    {
        InitializeComponent();
    }
}
