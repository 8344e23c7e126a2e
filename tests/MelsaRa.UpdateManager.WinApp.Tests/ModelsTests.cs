using System.Globalization;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using Res = MelsaRa.UpdateManager.WinApp.Properties.Resources;

namespace MelsaRa.UpdateManager.WinApp.Tests;

public class ModelsTests
{
    [Fact]
    public void HistoryRunRow_NamesARollbackByTheRunItUndid()
    {
        // The header is expected in local time with the current culture's "g" format, so the test
        // holds in any time zone and culture.
        var started = new DateTimeOffset(2026, 9, 20, 18, 2, 0, TimeSpan.Zero);
        var original = new BatchSummary { BatchId = "o", Operation = OperationType.Install, StartedUtc = started };
        var rollback = new BatchSummary { BatchId = "r", Operation = OperationType.Rollback, StartedUtc = started.AddDays(1), CanRollBack = true, SucceededCount = 1, Operator = "admin", Host = "cmd" };
        var items = new[]
        {
            new HistoryItemRow(new OperationHistoryEntry { Item = "p1", Outcome = ItemOutcome.RebootRequired }, null),
            new HistoryItemRow(new OperationHistoryEntry { Item = "p2", Outcome = ItemOutcome.Failed, ErrorCode = 5 }, "Access denied."),
            new HistoryItemRow(new OperationHistoryEntry { Item = "p3", Outcome = ItemOutcome.Succeeded }, null)
        };

        // The third argument is the undone run; the header is built from its start time, not the
        // rollback's.
        var row = new HistoryRunRow(rollback, items, original);
        Assert.Equal(string.Format(Res.History_Run_Rollback_Format, started.ToLocalTime().DateTime.ToString("g", CultureInfo.CurrentCulture)), row.HeaderText);
        // Items waiting for a restart count with the failures.
        Assert.Equal(string.Format(Res.History_Run_Summary_Format, 1, 2), row.SummaryText);
        // Host "cmd" puts the via-command-line text into the meta line.
        Assert.Contains(Res.History_Run_ViaCmd, row.MetaText);
        Assert.True(row.CanUndo);
        // readOnly stops undo even when the run allows rollback.
        Assert.False(new HistoryRunRow(rollback, items, original, readOnly: true).CanUndo);
        // Without the undone run, the header falls back to the operation's own text.
        Assert.Equal(OperationType.Rollback.Text(), new HistoryRunRow(rollback, items).HeaderText);

        Assert.Equal("p2", items[1].Title);
        Assert.Equal(string.Format(Res.Error_WithCode_Format, "Access denied.", "0x00000005"), items[1].DetailText);
        Assert.Equal(StateTone.Pending, items[0].StateTone);
    }

    [Fact]
    public void WuHistoryRow_ShowsErrorsOnlyForFailures()
    {
        // With no title the UpdateId is shown; the negative HResult prints as its unsigned 32-bit
        // hex, -2145107924 as 0x8024402C.
        var failed = new WuHistoryRow(new WuHistoryEntry { Result = WuResultCode.Failed, HResult = -2145107924, UpdateId = "id-1" });
        Assert.Equal("id-1", failed.Title);
        Assert.Equal(StateTone.Error, failed.StateTone);
        Assert.Equal(string.Format(Res.Error_Code_Format, "0x8024402C"), failed.ErrorText);

        // On success both the HResult and the error text are ignored.
        var succeeded = new WuHistoryRow(new WuHistoryEntry { Result = WuResultCode.Succeeded, HResult = 5, Title = "Update", ErrorText = "ignored" });
        Assert.Null(succeeded.ErrorText);
        Assert.Equal(StateTone.Success, succeeded.StateTone);
        // Succeeded with errors gets the Pending tone, not Success.
        Assert.Equal(StateTone.Pending, new WuHistoryRow(new WuHistoryEntry { Result = WuResultCode.SucceededWithErrors }).StateTone);
    }

    [Fact]
    public void ImageIndexItem_AndLicenseEntry_FallBackForBlankValues()
    {
        // A blank name falls back to the trimmed description; the version prints its three parts.
        var item = new ImageIndexItem(new ImageIndexInfo { Index = 6, Name = " ", Description = " Windows 11 Pro ", Version = new Version(10, 0, 26100) });
        Assert.Equal(string.Format(Res.TargetDialog_ImageIndex_Format, 6, "Windows 11 Pro", "10.0.26100"), item.DisplayText);
        // With neither name nor description the name is "Windows".
        Assert.Equal("Windows", new ImageIndexItem(new ImageIndexInfo { Index = 1 }).Name);

        // A whitespace-only licence text reads as not specified.
        var entry = new LicenseEntry("Removal Tool", " ");
        Assert.Equal(Res.Details_NotSpecified, entry.DisplayText);
        Assert.Equal(string.Format(Res.Wu_LicenseTitle, "Removal Tool"), entry.Heading);
    }
}
