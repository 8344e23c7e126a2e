using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>One step of a process: a numbered button in the tab strip with a detail line under it.</summary>
public sealed class ResultStep : INotifyPropertyChanged
{
    internal ResultStep(int index, string label, bool isFirst, Action<int> pick)
    {
        Index = index;
        Label = label;
        IsFirst = isFirst;

        // The command reads this step's IsEnabled for CanExecute and hands back its Index when
        // executed.
        Pick = new StepCommand(this, pick);
    }

    public int Index { get; }
    public string Label { get; }
    public bool IsFirst { get; }

    public ICommand Pick { get; }

    private bool _isCurrent;
    private string _detail = string.Empty;
    private bool _isEnabled = true;

    /// <summary>One line under the button: what was chosen, in short.</summary>
    public string Detail { get => _detail; set => Set(ref _detail, value, nameof(Detail)); }

    /// <summary>The option whose page is in the body area right now.</summary>
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value, nameof(IsCurrent)); }

    /// <summary>An option whose result is not ready yet cannot be picked into the body area.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        // The command is told only when the value actually changed, so bound buttons re-query
        // CanExecute and grey out or come back.
        set { if (Set(ref _isEnabled, value, nameof(IsEnabled))) ((StepCommand)Pick).RaiseCanExecuteChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, string name)
    {
        // An equal value raises nothing and returns false, which also keeps IsEnabled from raising
        // CanExecuteChanged for no reason.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private sealed class StepCommand(ResultStep step, Action<int> pick) : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => step.IsEnabled;
        public void Execute(object? parameter) => pick(step.Index);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// The process bar at the top: one button per step of whatever process is in charge, the
/// current step marked and a detail line under each.
/// </summary>
public partial class ResultStepBar : UserControl
{
    private readonly ObservableCollection<ResultStep> _steps = [];

    public ResultStepBar()
    {
        InitializeComponent();
        StepsHost.ItemsSource = _steps;
    }

    /// <summary>Fires when the user picks an option by clicking its button.</summary>
    public event EventHandler<int>? StepPicked;

    public IReadOnlyList<ResultStep> Steps => _steps;

    public int CurrentIndex
    {
        get
        {
            for (int i = 0; i < _steps.Count; i++)
            {
                if (_steps[i].IsCurrent) return i;
            }
            // -1 when no step is current, including an empty strip.
            return -1;
        }
        set
        {
            // Every step is set, so exactly one is marked; a value out of range clears all marks.
            for (int i = 0; i < _steps.Count; i++)
            {
                _steps[i].IsCurrent = i == value;
            }
        }
    }

    /// <summary>Builds the strip for the given process: one button per step, the first one marked as first.</summary>
    public void SetSteps(params string[] labels)
    {
        // Old steps are dropped with their details and enabled state; the new ones start enabled,
        // not current, with an empty detail.
        _steps.Clear();
        for (int i = 0; i < labels.Length; i++)
        {
            _steps.Add(new ResultStep(i, labels[i], i == 0, Pick));
        }
    }

    /// <summary>What was chosen for one step, shown as its detail line under the strip.</summary>
    public void SetDetail(int index, string detail)
    {
        // An index outside the strip is ignored rather than thrown on.
        if (index >= 0 && index < _steps.Count) _steps[index].Detail = detail;
    }

    /// <summary>Whether a step can be picked right now.</summary>
    public void SetEnabled(int index, bool enabled)
    {
        if (index >= 0 && index < _steps.Count) _steps[index].IsEnabled = enabled;
    }

    private void Pick(int index) => StepPicked?.Invoke(this, index);
}
