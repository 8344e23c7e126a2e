using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>
/// A checkable grid of drives and their partitions: one row per <see cref="IDriveRow"/> in
/// <see cref="ItemsSource"/>, in the order given (partitions indented under their drive, hidden
/// rows left out). A check box writes the row's <see cref="IDriveRow.Selected"/>; what that means
/// for the other rows is the model's business, which they report through their own change
/// notifications. <see cref="CheckedChanged"/> tells the host after each user click.
/// </summary>
public partial class DriveSelectionControl : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DriveSelectionControl),
            new PropertyMetadata(null));

    public DriveSelectionControl()
    {
        InitializeComponent();
    }

    /// <summary>The rows: <see cref="IDriveRow"/> models, drives before their partitions.</summary>
    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Raised after the user checked or cleared a row.</summary>
    public event EventHandler? CheckedChanged;

    private void CheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The binding has written the row's Selected before Click is raised.
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }
}
