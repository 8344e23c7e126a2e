using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls {

  /// <summary>
  /// Observable backing for one row in a wizard's phase checklist. Each row has a fixed
  /// label and a <see cref="WizardPhaseState"/>. A change to that state raises a change
  /// notification.
  /// </summary>
  public sealed class WizardPhaseRow : ObservableObject {

    private WizardPhaseState _state;

    /// <summary>
    /// The label is set once here and never changes afterwards.
    /// </summary>
    public WizardPhaseRow(string label) {
      Label = label;
    }

    public string Label { get; }

    public WizardPhaseState State {
      get => _state;
      set {
        // Assigning the current state again raises no notification, so bound checklist rows do not
        // refresh needlessly.
        if (value != _state) {
          _state = value;
          RaisePropertyChanged(nameof(State));
        }
      }
    }

  } // Class

} // Namespace
