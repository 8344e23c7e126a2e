using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates
{
    /// <summary>
    /// Der Anzeigetext bleibt dem Aufrufer überlassen, die Zahlen liegen hier zum Nachlesen bereit.
    /// </summary>
    public sealed class DuplicateRestoreReport
    {
        /// <summary>
        /// The list of missing places is stored as given, not copied.
        /// </summary>
        public DuplicateRestoreReport(DateTime searchedAt, int groupsDone, int filesChanged, IReadOnlyList<string> placesMissing)
        {
            SearchedAt = searchedAt;
            GroupsDone = groupsDone;
            FilesChanged = filesChanged;
            PlacesMissing = placesMissing;
        }

        public DateTime SearchedAt { get; }
        public int GroupsDone { get; }
        public int FilesChanged { get; }
        /// <summary>
        /// Names of places that were missing, given by the caller.
        /// </summary>
        public IReadOnlyList<string> PlacesMissing { get; }
    }
}
