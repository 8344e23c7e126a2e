using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    /// <summary>
    /// A single saved result - a snapshot of a function (find / space / whatever) captured
    /// at a previous run, surfaced through the right panel's Results mode so the user can
    /// reopen it without re-running.
    /// </summary>
    public class SavedResult
    {
        /// <summary>Function kind (e.g. "find", "space"). Drives the icon and snapshot dispatch on reload.</summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>Drive or directory the function ran against.</summary>
        public string LocationPath { get; set; } = string.Empty;

        /// <summary>Short label of how it was scoped (e.g. "Entire Catalog", a regex pattern).</summary>
        public string Parameters { get; set; } = string.Empty;

        /// <summary>One-line result summary (e.g. "Found 12345 items (12.3 GB)", "Freed 1.2 GB").</summary>
        public string Summary { get; set; } = string.Empty;

        /// <summary>Full path to the snapshot file holding the captured data.</summary>
        public string SnapshotPath { get; set; } = string.Empty;

        /// <summary>When the function finished and the snapshot was written.</summary>
        public DateTime FinishedUtc { get; set; }

        /// <summary>
        /// Optional user-assigned group name. Results with the same non-empty <see cref="Group"/>
        /// are displayed together under a collapsible group node in the Results mode tree.
        /// Empty means "no group" - the result lives at the top level of that Kind's subtree.
        /// </summary>
        public string Group { get; set; } = string.Empty;
    }

    /// <summary>
    /// Plain list; ordering and grouping by Kind or Group are left to the code that displays it.
    /// </summary>
    public class SavedResults : List<SavedResult>
    {
    }
}
