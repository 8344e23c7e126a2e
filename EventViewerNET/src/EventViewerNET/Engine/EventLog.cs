using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;

namespace EventViewerNET.Engine {
    /// <summary>The events of one .evtx file in file order, filtered and cut into pages for the viewer.</summary>
    public class EventLog {
        private readonly string filename;

        public EventLog(string filename) {
            this.filename = filename;
        }

        /// <summary>Every event of the file, filled by <see cref="LoadEvents"/>.</summary>
        public List<EventLogEntry> CompleteEvents { get; } = new List<EventLogEntry>();

        /// <summary>
        ///   The sources of the events in alphabetical order, behind the "all sources" entry at
        ///   index 0, which the viewer reads as "no source filter".
        /// </summary>
        public List<string> Providers {
            get {
                var providers = new List<string> { Strings.AllSources };
                providers.AddRange(this.CompleteEvents.Select(q => q.Source).Distinct().OrderBy(q => q, StringComparer.OrdinalIgnoreCase));
                return providers;
            }
        }

        /// <summary>Reads every event of the file (Windows only: the Event Log service reads it).</summary>
        public void LoadEvents() {
            using (var reader = new EventLogReader(this.filename, PathType.FilePath)) {
                for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent()) {
                    this.CompleteEvents.Add(new EventLogEntry(record.TimeCreated ?? DateTime.MinValue, record.ProviderName ?? "", Describe(record), record));
                }
            }
        }

        private static string Describe(EventRecord record) {
            try {
                // Null when the provider's message file is not installed on this machine; the
                // viewer then shows the raw property values.
                return record.FormatDescription() ?? "";
            } catch (EventLogException) {
                return "";
            }
        }

        /// <summary>
        ///   The events from <paramref name="startDate"/> through <paramref name="endDate"/> of
        ///   <paramref name="source"/> (null: of every source), page <paramref name="page"/> of them.
        /// </summary>
        public EventLogPage GetPage(DateTime? startDate, DateTime? endDate, string? source, int page, int pageSize) {
            IEnumerable<EventLogEntry> filteredCollection = this.CompleteEvents;
            if (startDate.HasValue) {
                filteredCollection = filteredCollection.Where(q => q.DateAndTime.Ticks >= startDate.Value.Ticks);
            }
            if (endDate.HasValue) {
                // Adding a day makes the end date inclusive. An end of 3 May keeps entries up to 4
                // May 00:00.
                filteredCollection = filteredCollection.Where(q => q.DateAndTime.Ticks <= endDate.Value.AddDays(1).Ticks);
            }
            if (source != null) {
                filteredCollection = filteredCollection.Where(q => q.Source.Equals(source));
            }

            var filteredCollectionList = new List<EventLogEntry>(filteredCollection);
            // Paging past the end shows the last page; a filter that matches nothing shows an
            // empty page 0.
            page = Math.Clamp(page, 0, Math.Max(0, (filteredCollectionList.Count - 1) / pageSize));
            // Page 2 with 100 per page starts at entry 200.
            var startIndex = page * pageSize;
            var actualCountForThisPage = Math.Min(filteredCollectionList.Count - startIndex, pageSize);
            return new EventLogPage(page, startIndex, filteredCollectionList.GetRange(startIndex, actualCountForThisPage), filteredCollectionList.Count);
        }
    }

    /// <summary>One page of the filtered events: its number, where it starts, its entries and the filtered total.</summary>
    public record EventLogPage(int Page, int StartIndex, List<EventLogEntry> Entries, int Total) {
        /// <summary>The counter is 1-based. Page 1 of 250 entries reads "101 - 200 (250)"; no entries read "0 - 0 (0)".</summary>
        public string Counter => $"{(this.Entries.Count == 0 ? 0 : this.StartIndex + 1)} - {this.StartIndex + this.Entries.Count} ({this.Total})";
    }
}
