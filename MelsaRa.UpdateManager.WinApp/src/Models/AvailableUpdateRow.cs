using System.Runtime.Versioning;

using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

// One available update in the Windows Update scan list: the catalog facts — why
// it is offered (Classification), its size, whether it needs a licence and how
// it restarts (RestartBehavior) — plus whether Apply installs it, which it does
// by default for everything that may install unattended and never for the
// optional ones a click must not pull in by itself.
internal sealed class AvailableUpdateRow : OperationRowBase
{
    private bool _isHidden;
    private bool _canHide;
    private bool _showHideAction;

    public AvailableUpdateRow(WuUpdate update)
    {
        Update = update ?? throw new ArgumentNullException(nameof(update));
        _isHidden = update.IsHidden;

        // Optional and driver updates are never preselected; a click decides.
        IsChecked = !IsOptional && !IsDriver && IsSelectable;
    }

    public WuUpdate Update { get; }

    public override string ItemKey => Update.UpdateId;

    public override string Title => Update.Title;

    /// <summary>
    /// Blank KB entries are skipped; null when the update lists no usable KB id.
    /// </summary>
    public override string? KbNumber =>
        Update.KbArticleIds.FirstOrDefault(kb => !string.IsNullOrWhiteSpace(kb));

    public string ClassificationText => Update.Classification ?? string.Empty;

    public long SizeBytes => Update.MaxDownloadSize;

    /// <summary>
    /// Size zero or unknown shows nothing rather than "0 bytes".
    /// </summary>
    public string SizeDisplay => SizeBytes > 0
        ? Converter.ConvertBytes(SizeBytes, 2, true) ?? string.Empty
        : string.Empty;

    public bool IsOptional => Update.BrowseOnly;

    public bool IsDriver => Update.Type == WuUpdateType.Driver;

    // A hidden update is deliberately set aside. Shown so a hidden update is
    // not mistaken for a broken scan, and not selectable — installing it would
    // quietly unhide it.
    public bool IsHidden => _isHidden;

    // Facts the detail pane lets a decision rest on.
    public bool IsMandatory => Update.IsMandatory;

    public bool NeedsLicence => !Update.LicenseAccepted;

    // An update that may show dialogs must not install unattended: the silent
    // install would stall on the prompt. Shown so the reason is visible.
    public bool IsInteractive => Update.CanRequestUserInput;

    public string RestartText => Update.RestartBehavior.Text();

    public string Subtitle => ItemTexts.Join(
        KbNumber,
        ClassificationText,
        SizeDisplay,
        IsOptional ? Resources.Wu_Optional : null,
        IsDriver ? Resources.Wu_Driver : null,
        _isHidden ? Resources.Wu_Hidden : null);

    /// <summary>
    /// Hidden state comes from the backing field, not from Update, so it follows SetHidden after
    /// the catalog object was read.
    /// </summary>
    public override bool IsSelectable => !_isHidden && !IsInteractive;

    public string? NotSelectableReason => _isHidden
        ? Resources.Wu_Hidden_NotSelectable
        : IsInteractive ? Resources.Wu_Interactive_NotSelectable : null;

    public bool HasNotSelectableReason => NotSelectableReason != null;

    public bool CanHide
    {
        get => _canHide;
        set => Set(ref _canHide, value);
    }

    public bool ShowHideAction
    {
        get => _showHideAction;
        set => Set(ref _showHideAction, value);
    }

    public string HideActionText => _isHidden ? Resources.Wu_Unhide : Resources.Wu_Hide;

    public string HideToolTip => IsMandatory
        ? Resources.Wu_CannotHideMandatory
        : HideActionText;

    protected override ItemVerb Verb => ItemVerb.Install;

    public void SetHidden(bool hidden)
    {
        // Set returns false when the value did not change; then no unticking and no extra
        // notifications happen.
        if (!Set(ref _isHidden, hidden, nameof(IsHidden)))
        {
            return;
        }

        // A hidden item must not stay ticked into an apply it cannot join.
        if (hidden)
        {
            IsChecked = false;
        }

        // These properties derive from the hidden flag without own setters, so each must be raised
        // by name or bindings keep stale values.
        Raise(nameof(Subtitle));
        Raise(nameof(IsSelectable));
        Raise(nameof(NotSelectableReason));
        Raise(nameof(HasNotSelectableReason));
        Raise(nameof(HideActionText));
        Raise(nameof(HideToolTip));
        RaiseState();
    }
}
