using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.Shared.Lib.UI.MVVM;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>A column of a list that the user can show or hide.</summary>
public class ColumnItem : ObservableObject
{
    private bool? _isActive;

    /// <param name="key">The column's key in the visibility dictionary.</param>
    /// <param name="displayName">The column header.</param>
    /// <param name="isActive">Shown, hidden, or null for "automatic".</param>
    /// <param name="isDefault">The state "Reset" returns to.</param>
    /// <param name="isAlwaysVisible">A column that cannot be hidden.</param>
    /// <param name="isAutomatic">A column that may be left to the program (a third state).</param>
    public ColumnItem(string key, string displayName, bool? isActive, bool? isDefault, bool isAlwaysVisible = false, bool isAutomatic = false)
    {
        Key = key;
        DisplayName = displayName;
        IsDefault = isDefault;
        IsAlwaysVisible = isAlwaysVisible;
        IsAutomatic = isAutomatic;
        _isActive = isAlwaysVisible ? true : isActive is null && !isAutomatic ? isDefault ?? false : isActive;
    }

    public string Key { get; }

    public string DisplayName { get; }

    public bool? IsDefault { get; }

    public bool IsAlwaysVisible { get; }

    public bool IsAutomatic { get; }

    /// <summary>Whether the user may change the state.</summary>
    public bool IsEditable => !IsAlwaysVisible;

    public bool? IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, IsAlwaysVisible ? true : value is null && !IsAutomatic ? false : value);
    }

    /// <summary>Returns the column to its default state.</summary>
    public void Reset()
    {
        if (!IsAlwaysVisible)
        {
            IsActive = IsDefault;
        }
    }
}

/// <summary>Lets the user choose the visible columns of a list; <see cref="ColumnVisibility"/> holds the choice after OK.</summary>
public class ColumnCustomizationDialog : Window
{
    public ColumnCustomizationDialog(IEnumerable<ColumnItem> columns, string? description, string? automaticNote)
    {
        ArgumentNullException.ThrowIfNull(columns);
        Columns = new ObservableCollection<ColumnItem>(columns);
        ColumnVisibility = Columns.ToDictionary(c => c.Key, c => c.IsActive);
        DialogParts.Setup(this, R.ColumnCustomization_Title);
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Width = 420;
        Height = 480;

        var body = new DockPanel { Margin = new Thickness(16) };
        if (!string.IsNullOrEmpty(description))
        {
            TextBlock top = DialogParts.Text(description);
            DockPanel.SetDock(top, Dock.Top);
            body.Children.Add(top);
        }

        if (!string.IsNullOrEmpty(automaticNote) && Columns.Any(c => c.IsAutomatic))
        {
            TextBlock note = DialogParts.Text(automaticNote, muted: true);
            note.Margin = new Thickness(0, 8, 0, 0);
            DockPanel.SetDock(note, Dock.Bottom);
            body.Children.Add(note);
        }

        var list = new ListBox { ItemsSource = Columns, ItemTemplate = ItemTemplate() };
        body.Children.Add(list);

        Content = DialogParts.Frame(body, DialogParts.ButtonRow(
            DialogParts.Button(R.ColumnCustomization_Reset, (_, _) => ResetAll()),
            DialogParts.Button(R.Button_OK, (_, _) => Accept(), true),
            DialogParts.Button(R.Button_Cancel, (_, _) => DialogResult = false, false, true)));
    }

    public ObservableCollection<ColumnItem> Columns { get; }

    /// <summary>The state of every column by its key: true shown, false hidden, null automatic.</summary>
    public Dictionary<string, bool?> ColumnVisibility { get; private set; }

    private void ResetAll()
    {
        foreach (ColumnItem column in Columns)
        {
            column.Reset();
        }
    }

    private void Accept()
    {
        ColumnVisibility = Columns.ToDictionary(c => c.Key, c => c.IsActive);
        DialogResult = true;
    }

    private static DataTemplate ItemTemplate()
    {
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetBinding(ToggleButtonIsCheckedProperty, new Binding(nameof(ColumnItem.IsActive)) { Mode = BindingMode.TwoWay });
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsThreeStateProperty, new Binding(nameof(ColumnItem.IsAutomatic)));
        check.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ColumnItem.IsEditable)));
        check.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ColumnItem.DisplayName)));
        check.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        return new DataTemplate { VisualTree = check };
    }

    private static DependencyProperty ToggleButtonIsCheckedProperty => System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;
}
