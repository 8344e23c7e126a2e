/*
 * Builds the display models for the update manager's lists and dialogs: history source rows,
 * Windows image-index choices, installed-update rows with expandable details, detail label/value
 * rows and license entries. InstalledUpdateRow wraps an InstalledUpdate and derives its title,
 * subtitle, selectability, tone and detail lines from it. Apply swaps in a fresh object for the
 * same package, rebuilds the cached details and raises a change for every derived property. All
 * visible text comes from resources formatted with the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>Read-only row in the History source list.</summary>
internal sealed record HistorySourceItem(HistorySourceKind Kind, string Text, HistoryTargetSummary? Other = null)
{
	/// <summary>
	/// The list shows only Text; Kind and Other stay with the row for the code that handles a
	/// selection.
	/// </summary>
	public override string ToString() => Text;
}

/// <summary>One selectable Windows image index in the target dialog.</summary>
internal sealed class ImageIndexItem
{
	public ImageIndexItem(ImageIndexInfo info)
	{
		Info = info ?? throw new ArgumentNullException(nameof(info));
		Index = info.Index;
		// Takes the first of Name, Description and EditionId that is not blank, trimmed. For
		// example, Name "  " and Description " Pro " give "Pro", and all blank gives "Windows".
		Name = FirstNonEmpty(info.Name, info.Description, info.EditionId) ?? "Windows";
		VersionText = info.Version?.ToString() ?? Resources.Target_OsUnknown;
		// DisplayText is fixed here: the format resource receives Index, Name and VersionText as
		// arguments 0, 1 and 2.
		DisplayText = string.Format(CultureInfo.CurrentCulture, Resources.TargetDialog_ImageIndex_Format, Index, Name, VersionText);
	}

	public ImageIndexInfo Info { get; }
	public int Index { get; }
	public string Name { get; }
	public string VersionText { get; }
	public string DisplayText { get; }

	public override string ToString() => DisplayText;

	#region Helpers
	/// <summary>
	/// Returns the first value that is not null, empty or whitespace, trimmed, or null when none
	/// qualifies so callers can chain a fallback with ??.
	/// </summary>
	private static string? FirstNonEmpty(params string?[] values) =>
		values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim();
	#endregion Helpers
}

/// <summary>An installed update row, operable with Check-Repair and Remove.</summary>
internal sealed class InstalledUpdateRow : OperationRowBase
{
	private readonly bool _liveTarget;
	/// <summary>
	/// Lookup by package name, used only to turn a SupersededBy package name into a readable label;
	/// may be null.
	/// </summary>
	private Func<string, InstalledUpdate?>? _findPackage;
	private InstalledUpdate _update;
	private bool _isHiddenByView;
	private bool _canExpand;
	private bool _isExpanded;
	/// <summary>
	/// Cached detail lines, built in the constructor and in Apply; they must be rebuilt whenever
	/// _update changes.
	/// </summary>
	private IReadOnlyList<KeyValueRow> _detailLines = Array.Empty<KeyValueRow>();

	public InstalledUpdateRow(InstalledUpdate update, bool liveTarget, Func<string, InstalledUpdate?>? findPackage = null)
	{
		_update = update ?? throw new ArgumentNullException(nameof(update));
		_liveTarget = liveTarget;
		_findPackage = findPackage;
		// Runs after _update and _findPackage are assigned because BuildDetailLines reads both.
		_detailLines = BuildDetailLines();
	}

	public InstalledUpdate Update => _update;

	/// <summary>
	/// Apply rejects an update whose package name differs, ignoring case, so this key stays the
	/// same for the row's life.
	/// </summary>
	public override string ItemKey => _update.PackageName;
	/// <summary>
	/// Falls back from DisplayName to the KB id to the package name.
	/// </summary>
	public override string Title => FirstNonEmpty(_update.DisplayName, _update.KbArticleId) ?? _update.PackageName;
	public override string? KbNumber => string.IsNullOrWhiteSpace(_update.KbArticleId) ? null : _update.KbArticleId;

	/// <summary>Secondary text of the row.</summary>
	public string Subtitle
	{
		get
		{
			// A blocking reason replaces the normal subtitle. Otherwise the KB number (left out
			// when it equals the title, ignoring case), the release type and, for a few kinds
			// only, the kind are joined.
			var text = NotSelectableReason ?? ItemTexts.Join(
				KbNumber != null && !string.Equals(KbNumber, Title, StringComparison.OrdinalIgnoreCase) ? KbNumber : null,
				EnumTexts.Text(_update.ReleaseType), ShowsKind ? EnumTexts.Text(_update.Kind) : null);
			// Setting IsHiddenByView raises Subtitle, so this suffix appears and disappears with
			// the flag.
			return _isHiddenByView ? ItemTexts.Join(text, Resources.Review_HiddenByFilter) : text;
		}
	}

	public PackageState PackageState => _update.State;
	public string PackageStateText => EnumTexts.Text(_update.State, _liveTarget);
	public DateTime? InstallTimeLocal => _update.InstalledUtc?.ToLocalTime().DateTime;
	/// <summary>Date of installation as a localized short date; empty when unknown.</summary>
	public string InstallTimeDisplay => InstallTimeLocal?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;

	/// <summary>
	/// The package must be present, not removed, and have no blocking reason. In that reason, the
	/// removal hint wins; only when it matches none of the three listed hints does a Staged or
	/// Superseded state give the pending text. So a Staged package is never selectable.
	/// </summary>
	public override bool IsSelectable => _update.State is not (PackageState.NotPresent or PackageState.Removed)
		&& NotSelectableReason is null;

	/// <summary>Reason the package cannot be operated on; <c>null</c> when it is selectable.</summary>
	public string? NotSelectableReason =>
		_update.Removal switch
		{
			RemovalHint.ProbablyPermanent => Resources.Installed_NotRemovable_Permanent,
			RemovalHint.NotRemovable => Resources.Remove_NotRemovable,
			RemovalHint.PendingRestart => Resources.Installed_NotRemovable_Pending,
			_ => _update.State is PackageState.Staged or PackageState.Superseded
				? Resources.Installed_NotRemovable_Pending : null
		};

	/// <summary>The update is still installed but currently hidden by the filter text.</summary>
	public bool IsHiddenByView
	{
		get => _isHiddenByView;
		// Subtitle reads this flag, so it is re-raised only when the value actually changes.
		set { if (Set(ref _isHiddenByView, value)) Raise(nameof(Subtitle)); }
	}

	/// <summary>The update is security-relevant – security rollup or cumulative package.</summary>
	public bool IsSecurityRelevant => _update.ReleaseType
		is PackageReleaseType.SecurityUpdate or PackageReleaseType.CriticalUpdate
		|| IsCumulative;
	public bool IsCumulative => _update.Kind == UpdateKind.CumulativeUpdate;

	public bool CanExpand
	{
		get => _canExpand;
		// CanRemoveThis depends on CanExpand and CanToggle; this covers the first, and
		// OnCanToggleChanged covers the second.
		set { if (Set(ref _canExpand, value)) Raise(nameof(CanRemoveThis)); }
	}

	public bool IsExpanded
	{
		get => _isExpanded;
		// Both the expand text and the glyph are derived from IsExpanded.
		set { if (Set(ref _isExpanded, value)) { Raise(nameof(ExpandText)); Raise(nameof(ExpandGlyph)); } }
	}

	public string ExpandText => _isExpanded ? Resources.Installed_Details_Hide : Resources.Installed_Details_Show;
	public string ExpandGlyph => _isExpanded ? "\uE70E" : "\uE70D";

	public bool HasDetails => _update.HasDetails;

	/// <summary>Technical details of the package as label/value pairs for the normal UI.</summary>
	public IReadOnlyList<KeyValueRow> DetailLines => _detailLines;

	/// <summary>URL of the Microsoft Support page for this package; <c>null</c> when there is none.</summary>
	public string? KbUrl => KbNumber is not null ? KbArticle.GetSupportUri(KbNumber).ToString() : null;

	/// <summary>Whether a Microsoft Support link can be opened for the package.</summary>
	public bool HasKbLink => KbNumber is not null;

	/// <summary>Remove action bound to the details.</summary>
	public bool CanRemoveThis => CanExpand && CanToggle;

	protected override ItemVerb Verb => ItemVerb.Remove;
	protected override string RestingText => PackageStateText;

	/// <summary>
	/// Tone shown when no operation state is active: Installed is success, Staged or Superseded is
	/// pending, everything else is neutral.
	/// </summary>
	protected override StateTone RestingTone => _update.State switch
	{
		PackageState.Installed => StateTone.Success,
		PackageState.Staged or PackageState.Superseded => StateTone.Pending,
		_ => StateTone.Neutral
	};

	/// <summary>Replaces the update object with that of the fresh package database query.</summary>
	public void Apply(InstalledUpdate update, Func<string, InstalledUpdate?>? findPackage = null)
	{
		ArgumentNullException.ThrowIfNull(update);
		// The row is keyed by package name, so only data for the same package may replace it.
		if (!string.Equals(update.PackageName, _update.PackageName, StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("The update belongs to a different package.", nameof(update));

		_update = update;
		// A null lookup keeps the previous one, so a refresh without a lookup still resolves
		// superseding packages.
		_findPackage = findPackage ?? _findPackage;
		// Must follow the assignments above, since the details read both the new update and the
		// lookup.
		_detailLines = BuildDetailLines();
		// A package that stopped being selectable is unchecked so it does not stay part of a
		// pending operation.
		if (!IsSelectable)
			IsChecked = false;

		// Any property derived from _update may have changed, so each one is raised; RaiseState
		// then lets the base class refresh its state text and tone.
		Raise(nameof(Update));
		Raise(nameof(Title));
		Raise(nameof(KbNumber));
		Raise(nameof(Subtitle));
		Raise(nameof(PackageState));
		Raise(nameof(PackageStateText));
		Raise(nameof(InstallTimeLocal));
		Raise(nameof(InstallTimeDisplay));
		Raise(nameof(IsSelectable));
		Raise(nameof(NotSelectableReason));
		Raise(nameof(IsSecurityRelevant));
		Raise(nameof(IsCumulative));
		Raise(nameof(HasDetails));
		Raise(nameof(DetailLines));
		Raise(nameof(KbUrl));
		Raise(nameof(HasKbLink));
		RaiseState();
	}

	/// <summary>Technical details as plain text for copying.</summary>
	public string GetDetailsText()
	{
		// Produces the title line followed by one "Label: Value" line per detail row; with no
		// details only the title is returned.
		var builder = new System.Text.StringBuilder();
		builder.AppendLine(Title);
		foreach (var line in _detailLines)
			builder.Append(line.Label).Append(": ").AppendLine(line.Value);
		return builder.ToString();
	}

	protected override void OnCanToggleChanged() => Raise(nameof(CanRemoveThis));

	/// <summary>
	/// Only these four kinds add their kind to the subtitle.
	/// </summary>
	private bool ShowsKind => _update.Kind is UpdateKind.CumulativeUpdate or UpdateKind.ServicingStack
		or UpdateKind.EnablementPackage or UpdateKind.LanguagePack;

	private IReadOnlyList<KeyValueRow> BuildDetailLines()
	{
		// Without details the list is empty, and so is the copied text apart from the title.
		if (!_update.HasDetails)
			return Array.Empty<KeyValueRow>();

		var notSpecified = Resources.Details_NotSpecified;
		// Each entry holds label, raw value and whether it should be shown as code; only the
		// package name is. A superseded state gets an explanation appended.
		var pairs = new List<(string Label, string? Value, bool Code)>
		{
			(Resources.Details_Package, _update.PackageName, true),
			(Resources.Details_Kb, KbNumber, false),
			(Resources.Details_Type, EnumTexts.Text(_update.ReleaseType), false),
			(Resources.Details_Kind, EnumTexts.Text(_update.Kind), false),
			(Resources.Details_State, _update.IsSuperseded ? PackageStateText + " – " + Resources.Details_Superseded_Explanation : PackageStateText, false)
		};
		// The successor row is added only when a successor name is given.
		if (!string.IsNullOrWhiteSpace(_update.SupersededBy))
			pairs.Add((Resources.Details_SupersededBy, SupersededByText(_update.SupersededBy), false));
		pairs.Add((Resources.Details_InstalledOn, InstallTimeLocal?.ToString("g", CultureInfo.CurrentCulture), false));
		pairs.Add((Resources.Details_Restart, EnumTexts.Text(_update.Restart), false));
		pairs.Add((Resources.Details_InstalledBy, _update.InstallClient, false));
		pairs.Add((Resources.Details_ProductVersion, _update.ProductVersion, false));
		pairs.Add((Resources.Details_Description, _update.Description, false));
		// Shows the blocking reason, or a "possible" text when the package can be operated on.
		pairs.Add((Resources.Details_Removal, NotSelectableReason ?? Resources.Details_Removal_Possible, false));

		var rows = new List<KeyValueRow>(pairs.Count);
		for (var i = 0; i < pairs.Count; i++)
		{
			// Values are trimmed, and a null or empty result becomes the "not specified" text.
			var value = pairs[i].Value?.Trim();
			var present = !string.IsNullOrEmpty(value);
			// The code flag is kept only for a real value, so the placeholder never appears as
			// code; IsFirst is true only for index 0, the package row.
			rows.Add(new KeyValueRow(pairs[i].Label, present ? value! : notSpecified,
				pairs[i].Code && present, i == 0));
		}
		return rows;
	}

	private string SupersededByText(string packageName)
	{
		// Prefers the successor's KB id, then its display name; if the lookup is missing or finds
		// nothing, the raw package name is shown.
		var by = _findPackage?.Invoke(packageName);
		return FirstNonEmpty(by?.KbArticleId, by?.DisplayName) ?? packageName;
	}

	private static string? FirstNonEmpty(params string?[] values) =>
		values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim();
}

/// <summary>Row in the details of an installed update – label and value.</summary>
internal sealed record KeyValueRow(string Label, string Value, bool IsCode, bool IsFirst);

/// <summary>License terms of a package to be installed, for acceptance.</summary>
internal sealed record LicenseEntry(string UpdateTitle, string Text)
{
	/// <summary>
	/// The resource format receives the update title as its single argument.
	/// </summary>
	public string Heading => string.Format(CultureInfo.CurrentCulture, Resources.Wu_LicenseTitle, UpdateTitle);
	/// <summary>
	/// Blank license text shows the "not specified" placeholder instead of an empty area.
	/// </summary>
	public string DisplayText => string.IsNullOrWhiteSpace(Text) ? Resources.Details_NotSpecified : Text;
}
