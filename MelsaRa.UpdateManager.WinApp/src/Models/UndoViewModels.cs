namespace MelsaRa.UpdateManager.WinApp.UI.Models;

using System.Globalization;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>One row of the undo plan preview: a <see cref="RollbackStep"/> (a planned
/// action on a package) or an uncovered item (nothing the engine can do).</summary>
internal sealed class UndoItemRow : OperationRowBase
{
    /// <summary>
    /// isStep separates a planned action from an uncovered item sharing the same step type.
    /// </summary>
    public UndoItemRow(RollbackStep step, bool isStep)
    {
        Step = step ?? throw new ArgumentNullException(nameof(step));
        IsStep = isStep;
        IsChecked = isStep; // a step may be unchecked; an uncovered item is inert
    }

    public RollbackStep Step { get; }

    public override string ItemKey => Step.Item;

    /// <summary>
    /// Whitespace-only titles fall through to the KB article, then to the raw item, and the chosen
    /// value is trimmed.
    /// </summary>
    public override string Title => FirstNonEmpty(Step.Title, Step.KbArticleId) ?? Step.Item;

    public override string? KbNumber => string.IsNullOrWhiteSpace(Step.KbArticleId) ? null : Step.KbArticleId;

    /// <summary>False for an uncovered item; only steps carry checkboxes.</summary>
    public bool IsStep { get; }

    /// <summary>The planned action, for the Action column; for an uncovered item, its
    /// reason.</summary>
    public string ActionText
    {
        get
        {
            if (IsStep)
            {
                // A reinstall names its source path, or the item itself when no source path is
                // recorded.
                return Step.Action switch
                {
                    RollbackAction.RemovePackage => Resources.Undo_Can_Remove,
                    RollbackAction.ReinstallFromFile => string.Format(CultureInfo.CurrentCulture,
                        Resources.Undo_Can_Reinstall_Format,
                        string.IsNullOrWhiteSpace(Step.SourcePath) ? Step.Item : Step.SourcePath),
                    RollbackAction.UnhideWindowsUpdate => Resources.Undo_Can_Unhide,
                    RollbackAction.HideWindowsUpdate => Resources.Undo_Can_Hide,
                    _ => EnumTexts.Text(Step.Action),
                };
            }

            // The reason, else the text under its reason key, else the fixed wording.
            return Step.Reason
                ?? (string.IsNullOrEmpty(Step.ReasonKey)
                    ? null
                    : Resources.ResourceManager.GetString(Step.ReasonKey, Resources.Culture))
                ?? Resources.Undo_Nothing;
        }
    }

    /// <summary>A step that removes a package.</summary>
    public bool IsRemoval => IsStep && Step.Action == RollbackAction.RemovePackage;

    public override bool IsSelectable => IsStep;

    /// <summary>
    /// Remove, add back and any unlisted action all use the generic undo verb; only hide and unhide
    /// get their own.
    /// </summary>
    protected override ItemVerb Verb => Step.Action switch
    {
        RollbackAction.UnhideWindowsUpdate => ItemVerb.Unhide,
        RollbackAction.HideWindowsUpdate => ItemVerb.Hide,
        _ => ItemVerb.Undo,
    };

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}

/// <summary>One Windows Update history row.</summary>
internal sealed class WuHistoryRow : RowBase
{
    private bool _canShowInstalled;

    public WuHistoryRow(WuHistoryEntry entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public WuHistoryEntry Entry { get; }

    /// <summary>The operation's local date and time.</summary>
    public DateTime DateLocal => Entry.DateUtc.ToLocalTime().DateTime;

    public string DateDisplay => DateLocal.ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Falls back through KB article and update id, and is empty rather than null when all are
    /// blank.
    /// </summary>
    public string Title => FirstNonEmpty(Entry.Title, Entry.KbArticleId, Entry.UpdateId) ?? string.Empty;

    public string? KbNumber => string.IsNullOrWhiteSpace(Entry.KbArticleId) ? null : Entry.KbArticleId;

    public string OperationText => EnumTexts.Text(Entry.Operation);

    public string ResultText => EnumTexts.Text(Entry.Result);

    public string StateText => ResultText;

    /// <summary>
    /// Succeeded with errors uses the pending tone rather than success, and results not listed
    /// here, Aborted among them, stay neutral.
    /// </summary>
    public StateTone StateTone => Entry.Result switch
    {
        WuResultCode.Succeeded => StateTone.Success,
        WuResultCode.SucceededWithErrors => StateTone.Pending,
        WuResultCode.InProgress => StateTone.Running,
        WuResultCode.Failed => StateTone.Error,
        _ => StateTone.Neutral,
    };

    /// <summary>
    /// Only partial success, failure and abort carry error text; an HResult of zero is passed as
    /// absent so no zero code is shown.
    /// </summary>
    public string? ErrorText => Entry.Result is WuResultCode.SucceededWithErrors
        or WuResultCode.Failed or WuResultCode.Aborted
        ? ItemTexts.DetailText(Entry.ErrorText, Entry.HResult != 0 ? Entry.HResult : default(int?))
        : null;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>Set by the view model when the row's update is a package the offline
    /// mount contains.</summary>
    public bool CanShowInstalled
    {
        get => _canShowInstalled;
        set => Set(ref _canShowInstalled, value);
    }

    public string AccessibleName
        => ItemTexts.AccessibleName(Title, KbNumber, ResultText);

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
