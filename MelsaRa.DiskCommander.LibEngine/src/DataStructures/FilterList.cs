/*
 * Keeps a most-recently-used list of filters. Adding a filter equal to a stored one moves that
 * entry to the front instead of storing a duplicate, while new filters are inserted at index 0.
 * The list is then trimmed from the end to the user settings' MaxFiltersCount.
 */
using System.Collections.Generic;
using System;
using MelsaRa.DiskCommander.LibEngine.Configuration;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    [Serializable]
    public class FilterList : List<Filter>
    {
        public void AddFilter(Filter newFilter)
        {
            Filter firstFilter = Find(p => p.Equals(newFilter));
            if (firstFilter != null)
            {
                // The list keeps the instance it already stored, and newFilter itself is dropped.
                Remove(firstFilter);
                Insert(0, firstFilter);
            }
            else
            {
                Insert(0, newFilter);
            }
            Purge();
        }

        public void DeleteFilter(Filter filterToDelete)
        {
            Filter firstFilter = Find(p => p.Equals(filterToDelete));
            if (firstFilter != null)
            {
                Remove(firstFilter);
            }
        }

        private void Purge()
        {
            while (Count > SharedConfig.UserSettings.MaxFiltersCount)
            {
                RemoveAt(Count - 1);
            }
        }
    }
}
