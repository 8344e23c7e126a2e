using System;
using System.Diagnostics.Eventing.Reader;

namespace EventViewerNET.Engine {
    /// <summary>One event of an .evtx file, as the grid lists it.</summary>
    public class EventLogEntry {
        public EventLogEntry(DateTime dateAndTime, string source, string content, EventRecord record) {
            this.DateAndTime = dateAndTime;
            this.Source = source;
            this.Content = content;
            this.Record = record;
        }

        /// <summary>When the event was created, in local time.</summary>
        public DateTime DateAndTime { get; }

        /// <summary>The provider that wrote the event.</summary>
        public string Source { get; }

        /// <summary>The formatted description; empty when the provider's messages are not installed.</summary>
        public string Content { get; }

        /// <summary>The record read from the file; the detail panel lists its property values.</summary>
        public EventRecord Record { get; }
    }
}
