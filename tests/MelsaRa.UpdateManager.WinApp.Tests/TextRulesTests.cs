using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using Res = MelsaRa.UpdateManager.WinApp.Properties.Resources;

namespace MelsaRa.UpdateManager.WinApp.Tests;

public class TextRulesTests
{
    [Fact]
    public void CountText_SingularTakesTheExtraArgumentsFirst_PluralTakesTheCountFirst()
    {
        // The singular text takes the extra arguments from {0}; the plural takes the count at {0}
        // and the extras after it.
        Assert.Equal(string.Format(Res.Remove_Review_Title_One, "this Windows"), CountText.RemoveReviewTitle(1, "this Windows"));
        Assert.Equal(string.Format(Res.Remove_Review_Title_Format, 3, "this Windows"), CountText.RemoveReviewTitle(3, "this Windows"));
        // Zero is plural.
        Assert.Equal(string.Format(Res.Selection_Count_Format, 0), CountText.Selected(0));
        // With count 1 and no extra arguments the singular text is returned unformatted, so its
        // braces don't throw.
        Assert.Equal("{literal}", CountText.Format(1, "{literal}", "{0} items"));
    }

    [Fact]
    public void EnumTexts_NamesEngineValuesAndFallsBackToTheMemberName()
    {
        Assert.Equal("Removal pending", EnumTexts.Text(PackageState.UninstallPending));
        // Offline, a pending state takes effect at the image's next start.
        Assert.Equal(Res.PackageState_UninstallPending_NextStart, EnumTexts.Text(PackageState.UninstallPending, liveTarget: false));
        // Installed reads the same on live and offline targets.
        Assert.Equal("Installed", EnumTexts.Text(PackageState.Installed, liveTarget: false));
        Assert.Equal("Undo", OperationType.Rollback.Text());
        // An undefined value falls back to its number.
        Assert.Equal("42", EnumTexts.Text((ItemOutcome)42));
    }

    [Fact]
    public void ItemTexts_MapOutcomesToStatesByTarget()
    {
        // Builds a result for item "a" with the given outcome and reboot flag.
        OperationItemResult Result(ItemOutcome outcome, bool reboot = false) => new() { Item = "a", Outcome = outcome, RebootRequired = reboot };

        Assert.Equal(OperationItemState.Succeeded, ItemTexts.ToState(Result(ItemOutcome.Succeeded), liveTarget: true));
        Assert.Equal(OperationItemState.SucceededPendingRestart, ItemTexts.ToState(Result(ItemOutcome.Succeeded, reboot: true), liveTarget: true));
        // Offline, RebootRequired becomes pending-start, not pending-restart.
        Assert.Equal(OperationItemState.SucceededPendingStart, ItemTexts.ToState(Result(ItemOutcome.RebootRequired), liveTarget: false));
        Assert.Equal(OperationItemState.NotRemovable, ItemTexts.ToState(Result(ItemOutcome.NotRemovable), liveTarget: true));
        Assert.Equal(OperationItemState.Cancelled, ItemTexts.ToState(Result(ItemOutcome.Cancelled), liveTarget: true));
        Assert.Equal(OperationItemState.Failed, ItemTexts.ToState(Result(ItemOutcome.Failed), liveTarget: true));
        // A finished download waits for the install; a failed one keeps its failure.
        Assert.Equal(OperationItemState.Downloaded, ItemTexts.ToDownloadState(Result(ItemOutcome.RebootRequired)));
        Assert.Equal(OperationItemState.Failed, ItemTexts.ToDownloadState(Result(ItemOutcome.Failed)));

        Assert.Equal(Res.State_RemovedRestart, ItemTexts.StateText(OperationItemState.SucceededPendingRestart, ItemVerb.Remove));
        Assert.Equal(Res.State_InstalledPendingStart, ItemTexts.StateText(OperationItemState.SucceededPendingStart, ItemVerb.Install));
        Assert.Equal(Res.State_Hidden, ItemTexts.StateText(OperationItemState.Succeeded, ItemVerb.Hide));
        // The names the view gives the running and waiting rows are the same states.
        Assert.Equal(Res.State_Running, ItemTexts.StateText(OperationItemState.Installing, ItemVerb.Install));
        Assert.Equal(StateTone.Running, ItemTexts.ToneOf(OperationItemState.Installing));
        Assert.Equal(Res.State_Waiting, ItemTexts.StateText(OperationItemState.Queued, ItemVerb.Remove));
    }

    [Fact]
    public void ItemTexts_DetailAddsTheCodeOnlyWhereTheMessageLacksIt()
    {
        // The negative code prints as its 32-bit pattern in eight uppercase hex digits.
        Assert.Equal("0x80070005", ItemTexts.FormatCode(-2147024891));
        Assert.Equal(string.Format(Res.Error_WithCode_Format, "Access denied.", "0x80070005"), ItemTexts.DetailText("Access denied.", -2147024891));
        // The message already contains the code, so it isn't appended again.
        Assert.Equal("Failed with 0x80070005.", ItemTexts.DetailText("Failed with 0x80070005.", -2147024891));
        Assert.Equal(string.Format(Res.Error_Code_Format, "0x80070005"), ItemTexts.DetailText(null, -2147024891));
        // A whitespace message with code zero gives no detail.
        Assert.Null(ItemTexts.DetailText("  ", 0));

        // A second part that differs only in case is dropped.
        Assert.Equal("KB5065426, Removed", ItemTexts.AccessibleName("KB5065426", "kb5065426", "Removed"));
        // Null and blank parts are skipped; the rest join with " · ".
        Assert.Equal("a · b", ItemTexts.Join("a", null!, " ", "b"));
    }
}
