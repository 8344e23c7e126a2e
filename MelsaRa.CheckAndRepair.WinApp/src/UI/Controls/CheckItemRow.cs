/*
 * Holds the bindable data of one row in the check list: fixed texts set at construction, plus
 * checkbox flags and a state that raise PropertyChanged through the shared Set helper. ResultState
 * turns a library CheckResult into a CheckItemState. Setting State also notifies StateText,
 * HasState and NeedsAttention, because all three are derived from it.
 */
using MelsaRa.Shared.CheckAndRepair.Library;

using MelsaRa.CheckAndRepair.WinApp.Properties;

using System.ComponentModel;
using System.Runtime.CompilerServices;

using System.Windows;

namespace MelsaRa.CheckAndRepair.WinApp.UI.Controls;

/// <summary>
/// The state of one check item in the check list.
/// </summary>
public enum CheckItemState
{
	/// <summary>
	/// None is the default value of _state, so a new row has HasState false and an empty StateText
	/// until a state is assigned.
	/// </summary>
	None,		// Not started, shows nothing
	Running,
	Passed,
	Failed,
	Repaired,
	NotRepaired,
	Error
}

/// <summary>
/// One check item in the check list.
/// </summary>
public sealed class CheckItemRow : INotifyPropertyChanged
{
	#region ctor

	public CheckItemRow(CheckItemKind kind, string title, string explanation, string progressText, string repairProgressText)
	{
		Kind					= kind;
		Title					= title;
		Explanation				= explanation;
		ProgressText			= progressText;
		RepairProgressText		= repairProgressText;
	}

	#endregion


	#region IOT Properties

	public CheckItemKind Kind { get; }

	public string Title { get; }

	public string Explanation { get; }

	public string ProgressText { get; }

	public string RepairProgressText { get; }

	/// <summary>
	/// Only Failed and Error count here; NotRepaired does not raise attention.
	/// </summary>
	public bool NeedsAttention => State is CheckItemState.Failed or CheckItemState.Error;

	#endregion

	#region Mapping

	/// <summary>
	/// Maps a component result to the state shown in the control.
	/// </summary>
	public static CheckItemState ResultState(CheckResult result, bool repair)
	{
		// In check mode, Success wins: a result with Success true maps to Passed even if
		// HasInconsistencies is also set. A failed result without inconsistencies maps to Error.
		if (!repair)
		{
			if (result.Success)
				return CheckItemState.Passed;
			if (result.HasInconsistencies)
				return CheckItemState.Failed;
			return CheckItemState.Error;
		}

		// In repair mode HasInconsistencies is not consulted; only Success decides between
		// Repaired and NotRepaired.
		return result.Success
			? CheckItemState.Repaired
			: CheckItemState.NotRepaired;
	}

	#endregion

	//*********************************

	#region Bindable properties

	private bool _isChecked = true;
	public bool IsChecked
	{
		get => _isChecked;
		set => Set(ref _isChecked, value);
	}


	private bool _canToggle = true;
	public bool CanToggle
	{
		get => _canToggle;
		set => Set(ref _canToggle, value);
	}


	/// <summary>
	/// Left at default, this is Visibility.Visible, the enum's zero value.
	/// </summary>
	private Visibility _checkBoxVisibility;
	public Visibility CheckBoxVisibility
	{
		get => _checkBoxVisibility;
		set => Set(ref _checkBoxVisibility, value);
	}

	private CheckItemState _state;
	public CheckItemState State
	{
		get => _state;
		set
		{
			// Set returns false for an unchanged value, so the derived properties are notified
			// only on a real change.
			if (!Set(ref _state, value)) return;

			Raise(nameof(StateText));
			Raise(nameof(HasState));
			Raise(nameof(NeedsAttention));
		}
	}

	public bool HasState => State != CheckItemState.None;

	public string StateText => State switch
	{
		CheckItemState.Running		=> Resources.State_Running,
		CheckItemState.Passed		=> Resources.State_Passed,
		CheckItemState.Failed		=> Resources.State_Failed,
		CheckItemState.Repaired		=> Resources.State_Repaired,
		CheckItemState.NotRepaired	=> Resources.State_NotRepaired,
		CheckItemState.Error		=> Resources.State_Error,
		_							=> string.Empty
	};

	#endregion


	#region INotifyPropertyChanged

	public event PropertyChangedEventHandler PropertyChanged;


	/// <summary>
	/// CallerMemberName supplies the calling property's name, so setters need not pass it.
	/// </summary>
	private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return false;

		field = value;
		Raise(propertyName);

		return true;
	}


	private void Raise(string propertyName) =>	PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

	#endregion
}
