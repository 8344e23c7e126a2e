using System.ComponentModel;
using System.Windows;


namespace MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>
/// The rules every row shares.
/// Keeps the property notification rules for all row types in one place.<br />
///
/// Every view model row derives from this, so the property notification rules live in one place.
/// </summary>
internal abstract class RowBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Stores the value and raises the change, but only on an actual change, returning whether it changed.</summary>
    /// <param name="field">The field in the class.</param>
    /// <param name="value">The field new value.</param>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // Uses the default comparer, so setting the same value again raises nothing and returns
        // false.
        if ( EqualityComparer<T>.Default.Equals(field, value))
            return false;

        // The field is stored before the event, so a handler that reads the property sees the new
        // value.
        field = value;
        Raise(propertyName);
        return true;
    }

    /// <summary>
    /// Copying the handler through ?. means a row with no listeners raises nothing and does not
    /// throw.
    /// </summary>
    protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs( propertyName));
}

/// <summary>State plus detail for one item in the operation.</summary>
internal abstract class OperationRowBase : RowBase,IOperationRow
{
    // <Section> Backing fields. </Section>

    private bool _isChecked,_canToggle,_isActive;
    /// <summary>
    /// Its default is Visible, the first enum value, until a page sets it.
    /// </summary>
    private Visibility _checkBoxVisibility;
    private OperationItemState _opState;
    private string _opDetailText;
    // </Section>



    /// <summary>The key that identifies the item.</summary>
    public abstract string ItemKey { get; }

    // <Section> Drawn by the shared row template. </Section>

    public abstract string Title { get; }

    /// <summary>The row's KB number, where it has one.</summary>
    public abstract string KbNumber { get; }

    /// <summary>True when the item can be selected.</summary>
    public abstract bool IsSelectable { get; }

    /// <summary>The operation the row's resting text describes, and its state text while an outcome is shown.</summary>
    protected abstract Support.ItemVerb Verb { get; }

    /// <summary>The row's text between operations.</summary>
    protected virtual string RestingText => string.Empty;

    /// <summary>The resting state's colour, where the row has one to give.</summary>
    protected virtual StateTone RestingTone => StateTone.Neutral;
    // </Section>

    // <Section> Selection. </Section>

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked , value, nameof(IsChecked));
    }

    public bool CanToggle
    {
        get => _canToggle;
        set
        {
            // The hook runs only on a real change, so a page sees each change once.
            if (!Set(ref _canToggle, value, nameof(CanToggle)))
                return;

            OnCanToggleChanged();
        }
    }

    /// <summary>The checkbox's <see cref="Visibility"/>.</summary>
    public Visibility CheckBoxVisibility
    {
        get => _checkBoxVisibility;
        set => Set(ref _checkBoxVisibility , value, nameof(CheckBoxVisibility));
    }
    // </Section>

    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive , value, nameof(IsActive));
    }

    // <Section> Operation state. </Section>

    public OperationItemState OpState
    {
        get => _opState;
        set
        {
            // StateTone, StateText and AccessibleName all read the state, so they are raised with
            // it.
            if (Set(ref _opState , value, nameof(OpState)))
                RaiseState();
        }
    }

    /// <summary>The item's own words on its outcome.
    ///          Null on a row the operation did not touch, which shows what it always showed.</summary>
    public string OpDetailText
    {
        get => _opDetailText;
        set
        {
            // HasOpDetail treats an empty string like null, so "" and null both hide the detail.
            if (Set(ref _opDetailText , value, nameof(OpDetailText)))
                Raise(nameof(HasOpDetail));
        }
    }

    public bool HasOpDetail => !string.IsNullOrEmpty(_opDetailText);

    /// <summary>
    /// None stands for no outcome, and the row falls back to its resting tone.
    /// </summary>
    public StateTone StateTone => _opState is OperationItemState.None ? RestingTone : Support.ItemTexts.ToneOf(_opState);

    /// <summary>The row's own voice: its resting text, or the operation state text.</summary>
    public string StateText => _opState is OperationItemState.None ? RestingText : Support.ItemTexts.StateText(_opState, Verb);

    /// <summary>Title, KB number, and state text as one line, for accessibility.</summary>
    public string AccessibleName => Support.ItemTexts.AccessibleName(Title, KbNumber, StateText);
    // </Section>

    /// <summary>Moves the row to its outcome, including the item's own words on it.</summary>
    public void ApplyResult(MelsaRa.Shared.UpdateManager.Library.Results.OperationItemResult result, bool liveTarget)
    {
        ArgumentNullException.ThrowIfNull(result);

        IsActive  = false;

        // The state is set before the detail text, so listeners that watch OpState do not yet see
        // the new detail.
        OpState       = Support.ItemTexts.ToState(result, liveTarget);
        OpDetailText  = Support.ItemTexts.DetailText(result);
    }

    public void ResetOperation()
    {
        IsActive  = false;
        // Going back to None lets StateText and StateTone return to the resting values.
        OpState       = OperationItemState.None;
        OpDetailText  = null;
    }

    /// <summary>
    /// AccessibleName joins StateText, so all three are raised together whenever the state or the
    /// resting text moves.
    /// </summary>
    protected void RaiseState()
    {
        Raise(nameof(StateTone));
        Raise(nameof(StateText));
        Raise(nameof(AccessibleName));
    }

    /// <summary>Runs after <see cref="CanToggle"/> changes, so a page can keep the binding
    ///          in step with anything else it must agree with.</summary>
    protected virtual void OnCanToggleChanged() { }
}
