/*
 * Shows a row of numbered wizard steps whose look follows their state. Setting Steps rebuilds one
 * WizardStepItem per label, and setting CurrentIndex recomputes every item's state: steps before
 * the index are done, the one at it is current, and later ones pending. Items raise change
 * notifications, so the bound template updates in place without rebuilding the collection.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MelsaRa.DiskCommander.LibUI.Support;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.LibUI.UI.Controls;

public sealed class WizardStepItem(int number, string label, bool isFirst) : INotifyPropertyChanged
{
    private WizardStepState _state;

    public int Number { get; } = number;

    public string Label { get; } = label;

    public bool IsFirst { get; } = isFirst;

    public WizardStepState State
    {
        get => _state;
        set
        {
            if (value != _state)
            {
                _state = value;
                PropertyChanged?.Invoke(this, new(nameof(State)));
                // Glyph is computed from State, so its change is announced as well.
                PropertyChanged?.Invoke(this, new(nameof(Glyph)));
            }
        }
    }

    /// <summary>
    /// A finished step shows a check mark in place of its number.
    /// </summary>
    public string Glyph => State == WizardStepState.Done
        ? "✓"
        : Number.ToString(CultureInfo.CurrentCulture);

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class WizardStepIndicator : UserControl
{
    private readonly ObservableCollection<WizardStepItem> _items = new();

    public WizardStepIndicator()
    {
        InitializeComponent();
        // The same collection stays bound, so a rebuild clears and refills it instead of replacing
        // the source.
        StepsHost.ItemsSource = _items;
    }

    public static readonly DependencyProperty StepsProperty =
        DependencyProperty.Register(
            nameof(Steps),
            typeof(IEnumerable<string>),
            typeof(WizardStepIndicator),
            new PropertyMetadata(null, (d, _) => ((WizardStepIndicator)d).RebuildItems()));

    public IEnumerable<string>? Steps
    {
        get => (IEnumerable<string>?)GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }

    public static readonly DependencyProperty CurrentIndexProperty =
        DependencyProperty.Register(
            nameof(CurrentIndex),
            typeof(int),
            typeof(WizardStepIndicator),
            new PropertyMetadata(0, (d, _) => ((WizardStepIndicator)d).UpdateStates()));

    public int CurrentIndex
    {
        get => (int)GetValue(CurrentIndexProperty);
        set => SetValue(CurrentIndexProperty, value);
    }

    private void RebuildItems()
    {
        _items.Clear();
        var labels = Steps?.ToList() ?? new List<string>();
        for (var i = 0; i < labels.Count; i++)
            _items.Add(new(i + 1, labels[i], isFirst: i == 0));
        // New items start as Pending, so states must be applied right after the rebuild.
        UpdateStates();
    }

    private void UpdateStates()
    {
        var current = CurrentIndex;
        // An index outside the item range marks no step current: a negative one leaves all
        // pending, one past the end marks all done.
        for (var i = 0; i < _items.Count; i++)
            _items[i].State = i == current
                ? WizardStepState.Current
                : i < current
                    ? WizardStepState.Done
                    : WizardStepState.Pending;
    }
}
