using System.Windows;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// Attached properties driving the XAML column-filter UI without code-behind.
/// </summary>
public static class ColumnFilterProps
{
    /// <summary>True while the column has an active filter selection.</summary>
    public static readonly DependencyProperty IsFilterActiveProperty = DependencyProperty.RegisterAttached(
        "IsFilterActive", typeof(bool), typeof(ColumnFilterProps), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Tracks a non-empty selection on the column, so a header can be styled differently while it
    /// filters.
    /// </summary>
    public static bool GetIsFilterActive(DependencyObject element)
        => (bool)element.GetValue(IsFilterActiveProperty);

    public static void SetIsFilterActive(DependencyObject element, bool value)
        => element.SetValue(IsFilterActiveProperty, value);

    /// <summary>True while the filter popup of the column is open.</summary>
    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.RegisterAttached(
        "IsDropDownOpen", typeof(bool), typeof(ColumnFilterProps), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Tracks whether the popup is open, so the header's button state and the popup stay in step
    /// without code-behind.
    /// </summary>
    public static bool GetIsDropDownOpen(DependencyObject element)
        => (bool)element.GetValue(IsDropDownOpenProperty);

    public static void SetIsDropDownOpen(DependencyObject element, bool value)
        => element.SetValue(IsDropDownOpenProperty, value);

    /// <summary>
    /// Switch enabling column filtering; inherits down the element tree.
    /// </summary>
    public static readonly DependencyProperty AreColumnFiltersEnabledProperty = DependencyProperty.RegisterAttached(
        "AreColumnFiltersEnabled", typeof(bool), typeof(ColumnFilterProps),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Because the property inherits, setting it once on a list turns filtering on for every header
    /// inside it; the default is off.
    /// </summary>
    public static bool GetAreColumnFiltersEnabled(DependencyObject element)
        => (bool)element.GetValue(AreColumnFiltersEnabledProperty);

    public static void SetAreColumnFiltersEnabled(DependencyObject element, bool value)
        => element.SetValue(AreColumnFiltersEnabledProperty, value);
}
