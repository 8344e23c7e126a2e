using System.Globalization;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// Centralized mapping of <see cref="OperationItemResult"/> to visual state:
/// tone colour, verb-specific state text and technical detail text. Plain
/// values keep the mapping host-independent and directly testable.
/// </summary>
internal static class ItemTexts
{
    /// <summary>Separator between two key id fragments (not a full sentence).</summary>
    public const string Separator = " · ";

    /// <summary>Outcome => state. <paramref name="liveTarget"/> resolves the
    /// restart split: a live target still needs a restart, an offline target
    /// waits for its next start.</summary>
    public static OperationItemState ToState(OperationItemResult result, bool liveTarget)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Order matters: the guarded Success arm must come first so that a Success without a
        // reboot is final, and the following arm then catches only a Success with a reboot and
        // RestartRequired.
        return result.Outcome switch
        {
            ItemOutcome.Succeeded when !result.RebootRequired => OperationItemState.Succeeded,
            ItemOutcome.RebootRequired
                or ItemOutcome.Succeeded => liveTarget
                ? OperationItemState.SucceededPendingRestart
                : OperationItemState.SucceededPendingStart,
            ItemOutcome.AlreadyInstalled => OperationItemState.AlreadyInstalled,
            ItemOutcome.NotPresent => OperationItemState.NotPresent,
            ItemOutcome.NotApplicable => OperationItemState.NotApplicable,
            ItemOutcome.NotRemovable => OperationItemState.NotRemovable,
            ItemOutcome.Declined => OperationItemState.Declined,
            ItemOutcome.Skipped => OperationItemState.Skipped,
            ItemOutcome.Cancelled => OperationItemState.Cancelled,
            _ => OperationItemState.Failed,
        };
    }

    /// <summary>Download phase => state: the same terminal outcomes as
    /// <see cref="ToState"/>, but a file ready in the storage is
    /// <see cref="OperationItemState.Downloaded"/> — not a final Success.</summary>
    public static OperationItemState ToDownloadState(OperationItemResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Download results are always mapped as for a live target, so a non-success outcome never
        // becomes SucceededPendingStart.
        return result.Outcome is ItemOutcome.Succeeded or ItemOutcome.RebootRequired
            ? OperationItemState.Downloaded
            : ToState(result, liveTarget: true);
    }

    /// <summary>Tone of a state: running, done, pending restart,
    /// dependency block/failure; everything else is neutral.</summary>
    public static StateTone ToneOf(OperationItemState state) =>
        state switch
        {
            OperationItemState.Running or OperationItemState.Downloading => StateTone.Running,
            OperationItemState.Succeeded or OperationItemState.Downloaded => StateTone.Success,
            OperationItemState.SucceededPendingRestart
                or OperationItemState.SucceededPendingStart => StateTone.Pending,
            OperationItemState.NotRemovable or OperationItemState.Failed => StateTone.Error,
            _ => StateTone.Neutral,
        };

    /// <summary>
    /// Mirrors the state tones for outcomes alone; a Success here stays Success even when a reboot
    /// is required.
    /// </summary>
    public static StateTone ToneOf(ItemOutcome outcome) =>
        outcome switch
        {
            ItemOutcome.Succeeded => StateTone.Success,
            ItemOutcome.RebootRequired => StateTone.Pending,
            ItemOutcome.Failed or ItemOutcome.NotRemovable => StateTone.Error,
            _ => StateTone.Neutral,
        };

    /// <summary>Verb-specific state text (remove =&gt; Removed / Restart required /
    /// Will start after the next start, install =&gt; Updated-family).</summary>
    public static string StateText(OperationItemState state, ItemVerb verb) =>
        state switch
        {
            OperationItemState.None => string.Empty,
            OperationItemState.Waiting => Resources.State_Waiting,
            OperationItemState.Running => Resources.State_Running,
            OperationItemState.Succeeded => SucceededText(verb),
            OperationItemState.SucceededPendingRestart => verb switch
            {
                ItemVerb.Remove => Resources.State_RemovedRestart,
                ItemVerb.Install => Resources.State_InstalledRestart,
                ItemVerb.Undo => Resources.State_UndoneRestart,
                _ => SucceededText(verb),
            },
            OperationItemState.SucceededPendingStart => verb switch
            {
                ItemVerb.Remove => Resources.State_RemovedPendingStart,
                ItemVerb.Install => Resources.State_InstalledPendingStart,
                ItemVerb.Undo => Resources.State_UndonePendingStart,
                _ => SucceededText(verb),
            },
            OperationItemState.AlreadyInstalled => Resources.State_AlreadyInstalled,
            OperationItemState.NotPresent => Resources.State_NotPresent,
            OperationItemState.NotApplicable => Resources.State_NotApplicable,
            OperationItemState.NotRemovable => Resources.State_NotRemovable,
            OperationItemState.Declined => Resources.State_Declined,
            OperationItemState.Skipped => Resources.State_Skipped,
            OperationItemState.Cancelled => Resources.State_Cancelled,
            OperationItemState.Downloading => Resources.State_Downloading,
            OperationItemState.Downloaded => Resources.State_Downloaded,
            _ => Resources.State_Failed,
        };

    private static string SucceededText(ItemVerb verb) =>
        verb switch
        {
            ItemVerb.Remove => Resources.State_Removed,
            ItemVerb.Undo => Resources.State_Undone,
            // Для скрытия/показа "Установлено" было бы неверным.
            ItemVerb.Hide => Resources.State_Hidden,
            ItemVerb.Unhide => Resources.State_Shown,
            _ => Resources.State_Installed,
        };

    /// <summary>Technical detail of a concrete item from its code and message,
    /// or null without either. Carries no verb: the verb-specific user sentence
    /// is the card's job, this text is only the technical addition.</summary>
    public static string? DetailText(OperationItemResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return DetailText(result.Message, result.ErrorCode);
    }

    /// <summary>The shared detail formatter: a non-zero code appended to the
    /// sentence keeps the root cause visible.</summary>
    public static string? DetailText(string? message, int? errorCode)
    {
        var hasMessage = !string.IsNullOrWhiteSpace(message);
        // Zero counts as no code, so a zero code never adds a suffix.
        if (errorCode is not null and not 0)
        {
            // The comparison ignores case because the code is rendered in upper-case hex while a
            // message may carry it in lower case.
            if (hasMessage && message!.Contains(FormatCode(errorCode.Value), StringComparison.OrdinalIgnoreCase))
            {
                return message; // message already carries the code
            }

            // A message with a code uses the combined format; a code alone gets the code-only
            // format.
            return hasMessage
                ? string.Format(CultureInfo.CurrentCulture, Resources.Error_WithCode_Format,
                    message, FormatCode(errorCode.Value))
                : string.Format(CultureInfo.CurrentCulture, Resources.Error_Code_Format,
                    FormatCode(errorCode.Value));
        }

        // Whitespace-only messages count as absent, so null comes back instead of blank text.
        return hasMessage ? message : null;
    }

    /// <summary>
    /// Negative codes print as their 32-bit two's complement, e.g. -2147024891 becomes 0x80070005.
    /// </summary>
    public static string FormatCode(int code) =>
        "0x" + code.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// The full sentence a screen reader gets for a card: title, the technical
    /// identifier (KB) unless it equals the title, the state word.
    /// </summary>
    public static string AccessibleName(string title, string kbNumber, string stateText)
    {
        var name = new System.Text.StringBuilder(title);
        // Skipped when it equals the title, ignoring case, so the reader does not hear the same
        // identifier twice.
        if (!string.IsNullOrEmpty(kbNumber)
            && !string.Equals(kbNumber, title, StringComparison.OrdinalIgnoreCase))
        {
            name.Append(", ").Append(kbNumber);
        }

        if (!string.IsNullOrEmpty(stateText))
        {
            name.Append(", ").Append(stateText);
        }

        return name.ToString();
    }

    /// <summary>Joins non-empty key id fragments with <see cref="Separator"/> —
    /// never a partial sentence.</summary>
    public static string Join(params string[] parts) =>
        string.Join(Separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
}
