/*
 * Holds the shared catalog cache and the in-memory form of one read catalog. CatalogHitSource
 * keeps each entry's fields in eight parallel lists filled by Add, and its indexed getters give
 * the search engine every field of entry i.
 */
using System;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    internal sealed partial class CatalogSearch : MelsaRa.DiskCommander.LibEngine.Search.ISearchCatalog
    {
        /// <summary>
        /// Cached catalogs keyed by path, stamped with the file's last-write time: re-running a search (or a new
        /// pattern) must not re-read every catalog, and a re-saved catalog is picked up by the changed stamp.
        /// </summary>
        static CatalogSearch()
        {
            // Paths that differ only in letter case share one cache entry.
            Cache = new(StringComparer.OrdinalIgnoreCase);
        }

        private sealed partial class CatalogHitSource : MelsaRa.DiskCommander.LibEngine.Search.ICatalogHitSource, MelsaRa.DiskCommander.LibEngine.Search.ISearchHitSource
        {
            /// <summary>
            /// volumeRoot receives the search's source key and catalogPath the file that was read,
            /// which DriveOf later uses to find the drive.
            /// </summary>
            public CatalogHitSource(string volumeRoot, string catalogPath)
            {
                Names = new System.Collections.Generic.List<string>();
                Paths = new System.Collections.Generic.List<string>();
                Sizes = new System.Collections.Generic.List<long>();
                Allocated = new System.Collections.Generic.List<long>();
                Created = new System.Collections.Generic.List<long>();
                Written = new System.Collections.Generic.List<long>();
                Attrs = new System.Collections.Generic.List<uint>();
                Folders = new System.Collections.Generic.List<bool>();
                VolumeRoot = volumeRoot;
                CatalogPath = catalogPath;
            }

            public int Count => Names.Count;

            /// <summary>
            /// Every list grows by one per call, so a single index addresses all eight fields of
            /// the same entry, and Count, taken from Names, matches them all.
            /// </summary>
            public void Add(string name, string path, long size, long allocated, long created, long written, uint attributes, bool folder)
            {
                Names.Add(name);
                Paths.Add(path);
                Sizes.Add(size);
                Allocated.Add(allocated);
                Created.Add(created);
                Written.Add(written);
                Attrs.Add(attributes);
                Folders.Add(folder);
            }

            #region ICatalogHitSource Members

            /// <summary>
            /// An index outside 0 to Count minus 1 throws ArgumentOutOfRangeException from the
            /// list.
            /// </summary>
            public string GetName(int index) => Names[index];

            public string GetFullPath(int index) => Paths[index];

            public long GetSize(int index) => Sizes[index];

            public long GetAllocatedSize(int index) => Allocated[index];

            public long GetCreationFiletime(int index) => Created[index];

            public long GetLastWriteFiletime(int index) => Written[index];

            public uint GetAttributes(int index) => Attrs[index];

            public bool IsDirectory(int index) => Folders[index];

            #endregion
        }
    }
}
