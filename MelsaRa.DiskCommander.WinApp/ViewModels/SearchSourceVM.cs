using System;

using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{

/// <summary>
/// The search box's sources panel: one row per volume across the source list, mirroring the
/// <see cref="SearchSourceStatus"/> snapshot – whether the index was used or the volume walked,
/// and why it could not be searched.
/// </summary>
public sealed class SearchSourceVM : ObservableObject
{
	public SearchSourceVM(SearchSourceStatus status, string? description = null)
	{
		// VolumeRoot must be set before Update, because Update rejects a status whose root does
		// not match.
		VolumeRoot = status.VolumeRoot;
		Description = description;
		Update(status);
	}


	/// <summary>The volume, or the source's name when it has no volume to index – the row's identity for updates.</summary>
	public string VolumeRoot { get; }

	/// <summary>What a named source is, shown as its state text. Null for volumes.</summary>
	public string? Description { get; }

	public VolumeIndexState IndexState
	{
		get => IndexStateValue;
		private set
		{
			if (IndexStateValue == value)
				return;

			IndexStateValue = value;
			RaisePropertyChanged(nameof(IndexState));
			RaisePropertyChanged(nameof(IsIndexed));
			RaisePropertyChanged(nameof(IsIndexing));
			RaisePropertyChanged(nameof(IsWalking));
		}
	}
	private VolumeIndexState IndexStateValue;

	/// <summary>The live build's 0–1 fraction: the pane's completion bar. 0 while idle.</summary>
	public double IndexProgress
	{
		get => IndexProgressValue;
		private set
		{
			// Only a bar-visible change is a notification, so tiny progress ticks
			// do not re-render the row for nothing
			if (Math.Abs(IndexProgressValue - value) < 0.005)
				return;

			IndexProgressValue = value;
			RaisePropertyChanged(nameof(IndexProgress));
			RaisePropertyChanged(nameof(IndexPercent));
		}
	}
	private double IndexProgressValue;

	/// <summary>The percent the state line shows while the build runs.</summary>
	public int IndexPercent => (int)Math.Round(IndexProgressValue * 100);

	public bool Searched
	{
		get => SearchedValue;
		private set
		{
			if (SearchedValue == value)
				return;

			SearchedValue = value;
			RaisePropertyChanged(nameof(Searched));
		}
	}
	private bool SearchedValue;

	public int Matched
	{
		get => MatchedValue;
		private set
		{
			if (MatchedValue == value)
				return;

			MatchedValue = value;
			RaisePropertyChanged(nameof(Matched));
		}
	}
	private int MatchedValue;

	public string? UnavailableReason
	{
		get => ReasonValue;
		private set
		{
			if (ReasonValue == value)
				return;

			ReasonValue = value;
			RaisePropertyChanged(nameof(UnavailableReason));
		}
	}
	private string? ReasonValue;

	private DateTime IndexBuiltUtc;

	public bool IsIndexed => IndexStateValue == VolumeIndexState.Indexed;
	public bool IsIndexing => IndexStateValue == VolumeIndexState.Indexing;
	public bool IsWalking => IndexStateValue == VolumeIndexState.Walking;

	/// <summary>
	/// How long ago the index was completed. Zero while it is not indexed or has no build date.
	/// </summary>
	public TimeSpan IndexAge
		=> IsIndexed && IndexBuiltUtc != default
			? DateTime.UtcNow - IndexBuiltUtc
			: TimeSpan.Zero;

	/// <summary>
	/// The row's readable state: a named source's description, or the text for its index state.
	/// </summary>
	public string StateText
	{
		get
		{
			// A named source's state IS its description – no index state
			if (Description != null)
				return Description;

			switch (IndexStateValue)
			{
				case VolumeIndexState.Indexed:
					return string.Format(Properties.Resources.Search_Source_Indexed,
						Helpers.TimeFormatter.FormatCompletionTime(
							IsIndexed && IndexBuiltUtc != default ? IndexBuiltUtc : DateTime.UtcNow));

				case VolumeIndexState.Indexing:
					return string.Format(Properties.Resources.Search_Source_Indexing, IndexPercent);

				case VolumeIndexState.Walking:
					// Walking yields empty text rather than the not-started text.
					return string.Empty;           // the walk has no state text

				default:
					return Properties.Resources.Search_Source_NotStarted;
			}
		}
	}

	/// <summary>
	/// Folds in one status from the engine: a status for some other volume is logged rather
	/// than applied to the wrong row.
	/// </summary>
	public void Update(SearchSourceStatus status)
	{
		// Roots are compared case-insensitively, so "c:\" and "C:\" address the same row.
		if (!string.Equals(VolumeRoot, status.VolumeRoot, StringComparison.OrdinalIgnoreCase))
		{
			Internals.Log?.Error("SearchSourceVM: status for {0} applied to the row of {1} — ignored",
				status.VolumeRoot, VolumeRoot);

			return;
		}

		IndexState = status.IndexState;
		IndexProgress = status.IndexProgress;
		Searched = status.Searched;
		Matched = status.Matched;
		UnavailableReason = status.UnavailableReason;

		// A reported date replaces the last one; without one, a volume that is not indexed
		// loses its date while an indexed volume keeps the last known date.

		if (status.IndexBuiltUtc != default)
			IndexBuiltUtc = status.IndexBuiltUtc;
		else if (status.IndexState != VolumeIndexState.Indexed)
			IndexBuiltUtc = default;

		// IndexAge and StateText are computed values with no setter, so they are re-announced
		// after every update.
		RaisePropertyChanged(nameof(IndexAge));
		RaisePropertyChanged(nameof(StateText));
	}

	/// <summary>
	/// The live build's report: progress and state move while the volume is still unsearched.
	/// Reports for other volumes are ignored.
	/// </summary>
	public void Update(VolumeIndexStatus status)
	{
		// Unlike the status overload, a mismatched build report is dropped silently, since builds
		// for other volumes are expected.
		if (!string.Equals(VolumeRoot, status.VolumeRoot, StringComparison.OrdinalIgnoreCase))
			return;

		IndexState = status.State;
		IndexProgress = status.Progress;
		UnavailableReason = status.UnavailableReason;

		// The build's report restamps the date
		IndexBuiltUtc = status.BuiltUtc;

		RaisePropertyChanged(nameof(IndexAge));
		RaisePropertyChanged(nameof(StateText));
	}

	public override string ToString()
		=> $"{VolumeRoot} {IndexState} {Matched}";
}
}
