using System;
using System.Collections.Generic;
using MelsaRa.DiskStat.LibEngine.Configuration;

namespace MelsaRa.DiskStat.LibEngine.DataStructures
{
    [System.Serializable]
    public class FilterList : List<Filter>
    {
        /// <summary>
        /// Keeps a most-recent-first list: an existing equal filter moves to the front instead of
        /// being added twice, then the list is cut back to the configured maximum.
        /// </summary>
        public void AddFilter(Filter newFilter)
        {
            // Check if the filter already exist!
            Filter filterToPutOnTop = this.Find(p => p.Equals(newFilter));
            if (filterToPutOnTop != null)
            {
                // Filter already exist, move it to top
                this.Remove(filterToPutOnTop);
                this.Insert(0, filterToPutOnTop);
            }
            else
            {
                // Filter does not exist, put the new filter at top
                this.Insert(0, newFilter);
            }
            Purge();
        }

        public void DeleteFilter(Filter filterToDelete)
        {
            // Check if the filter exist!
            Filter foundFilter = this.Find(p => p.Equals(filterToDelete));
            if (foundFilter != null)
            {
                // Filter exist, remove it
                this.Remove(foundFilter);
            }
        }
        private void Purge()
        {
            // Drops the oldest entries from the end. A maximum of zero or less empties the list.
            while (this.Count > SharedConfig.UserSettings.MaxFiltersCount)
            {
                this.RemoveAt(this.Count - 1);
            }
        }
    }
}
