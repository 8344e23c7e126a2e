using EventViewerNET.Engine;

namespace EventViewerNET.Tests;

// The paging, filter and source list behind EventViewControl.ApplyFilter. Reading an .evtx file
// needs Windows, so the events are put into CompleteEvents as LoadEvents would.
public class EventLogTests {
    /// <summary>
    /// Builds a log whose CompleteEvents hold the events in the order given, as a load would leave
    /// them.
    /// </summary>
    private static EventLog Log(params (DateTime When, string Source)[] events) {
        var log = new EventLog("test.evtx");
        foreach (var (when, source) in events) {
            // The last argument stays null because these tests read only time, source and the
            // entry itself.
            log.CompleteEvents.Add(new EventLogEntry(when, source, $"{source} at {when:O}", null!));
        }
        return log;
    }

    [Fact]
    public void Pages_hold_a_hundred_events_and_paging_past_the_end_stays_on_the_last_page() {
        var start = new DateTime(2024, 5, 1);
        var log = Log(Enumerable.Range(0, 250).Select(i => (start.AddMinutes(i), "Disk")).ToArray());

        var second = log.GetPage(null, null, null, 1, 100);
        Assert.Equal(1, second.Page);
        Assert.Equal(log.CompleteEvents.GetRange(100, 100), second.Entries);
        Assert.Equal("101 - 200 (250)", second.Counter);

        // 250 events at 100 a page make pages 0 to 2, so asking for page 3 lands on page 2 with
        // the last 50.
        var pastTheEnd = log.GetPage(null, null, null, 3, 100);
        Assert.Equal(2, pastTheEnd.Page);
        Assert.Equal(log.CompleteEvents.GetRange(200, 50), pastTheEnd.Entries);
        Assert.Equal("201 - 250 (250)", pastTheEnd.Counter);
    }

    [Fact]
    public void Date_range_keeps_the_whole_end_day_and_a_source_narrows_it() {
        var log = Log(
            (new DateTime(2024, 5, 1, 23, 59, 0), "Disk"),
            (new DateTime(2024, 5, 2, 0, 0, 0), "Disk"),
            (new DateTime(2024, 5, 3, 23, 59, 0), "Kernel"),
            (new DateTime(2024, 5, 3, 12, 0, 0), "Disk"),
            (new DateTime(2024, 5, 4, 0, 0, 1), "Disk"));

        // The end date counts to the end of that day: 23:59 on May 3 is kept, one second into May
        // 4 is not. Matches keep their read order, not time order.
        var range = log.GetPage(new DateTime(2024, 5, 2), new DateTime(2024, 5, 3), null, 0, 100);
        Assert.Equal(log.CompleteEvents.GetRange(1, 3), range.Entries);
        Assert.Equal("1 - 3 (3)", range.Counter);

        var kernel = log.GetPage(new DateTime(2024, 5, 2), new DateTime(2024, 5, 3), "Kernel", 0, 100);
        Assert.Equal(new[] { log.CompleteEvents[2] }, kernel.Entries);
    }

    [Fact]
    public void A_filter_that_matches_nothing_gives_an_empty_page_not_the_previous_one() {
        var log = Log(Enumerable.Range(0, 150).Select(i => (new DateTime(2024, 5, 1).AddMinutes(i), "Disk")).ToArray());

        // With no match the page falls back to 0 and the counter reads zero, whatever page was
        // asked for.
        var page = log.GetPage(null, null, "Kernel", 1, 100);

        Assert.Equal(0, page.Page);
        Assert.Empty(page.Entries);
        Assert.Equal("0 - 0 (0)", page.Counter);
    }

    [Fact]
    public void Sources_list_the_all_entry_first_then_each_source_once_in_order() {
        var when = new DateTime(2024, 5, 1);
        var log = Log((when, "Kernel"), (when, "disk"), (when, "Kernel"), (when, "Application"));

        // Sorting ignores case, so "disk" falls between the others, and the repeated "Kernel"
        // appears once.
        Assert.Equal(new[] { "(All sources)", "Application", "disk", "Kernel" }, log.Providers);
    }
}
