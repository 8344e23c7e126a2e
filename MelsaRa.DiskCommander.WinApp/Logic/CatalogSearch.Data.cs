using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// The data of a catalog search: the remembered drive, its key and cache, and the column lists of
    /// the entries read from its catalog.
    /// </summary>
    internal sealed partial class CatalogSearch
    {
        /// <summary>Catalog path to (last-write stamp, entries read at that stamp).</summary>
        private static readonly Dictionary<string, (DateTime, CatalogHitSource)> Cache;

        private MelsaRa.DiskCommander.LibEngine.DataStructures.RememberedDrive Drive { get; }

        /// <summary>Whether the query's scope narrows the hits (false searches the whole drive).</summary>
        private bool ApplyScope { get; }

        public string SourceKey { get; }

        /// <summary>The catalog file and whether the scope applies: a different drive or scope is a different search.</summary>
        public string ScopeKey => SourceKey + "|" + Drive.CatalogPath + "|" + (ApplyScope ? "scoped" : "all");

        /// <summary>As of when the catalog was written.</summary>
        public string Description => Drive.CatalogWrittenUtc > DateTime.MinValue
            ? string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Search_Source_AsOf,
                Helpers.TimeFormatter.FormatPointInTime(new DateTimeOffset(Drive.CatalogWrittenUtc, TimeSpan.Zero)))
            : string.Empty;

        private sealed partial class CatalogHitSource
        {
            private readonly List<string> Names;
            private readonly List<string> Paths;
            private readonly List<long> Sizes;
            private readonly List<long> Allocated;
            private readonly List<long> Created;
            private readonly List<long> Written;
            private readonly List<uint> Attrs;
            private readonly List<bool> Folders;

            public string VolumeRoot { get; set; }

            /// <summary>The catalog file the entries were read from.</summary>
            public string CatalogPath { get; }
        }
    }
}
