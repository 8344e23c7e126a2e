using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// The checklist panel shown in a header filter popup: one checkbox per bucket
/// plus a "Clear selection" button. Raises <see cref="SelectionChanged"/> on
/// every change so the owning view re-applies the filter.
/// </summary>
public partial class ColumnFilterPopup : UserControl
{
    /// <summary>
    /// Single callback rather than an event; assigning it replaces any earlier handler.
    /// </summary>
    public Action SelectionChanged;

    public ColumnFilterPopup()
    {
        InitializeComponent();
    }

    public void Show(ColumnFilterDefinition definition)
    {
        BucketList.ItemsSource = definition.Buckets;
        // With no buckets the clear button would have nothing to clear, so it is hidden.
        ClearArea.Visibility = definition.Buckets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Bucket_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.DataContext is ColumnFilterBucket bucket)
        {
            // Sets the value again for clarity; the two-way binding normally has already updated
            // it.
            bucket.IsSelected = checkBox.IsChecked == true;
        }
        // Fires for every single check change; the owner is expected to re-apply the filter each
        // time.
        SelectionChanged?.Invoke();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (BucketList.ItemsSource is IEnumerable items)
        {
            foreach (object item in items)
            {
                if (item is ColumnFilterBucket bucket)
                {
                    bucket.IsSelected = false;
                }
            }
        }
        // Buckets raise no change notification, so the list is refreshed to
        // show the cleared checkmarks.
        BucketList.Items.Refresh();
        SelectionChanged?.Invoke();
    }
}
