/*
 * Holds the view models for a list of file categories and finds the position of a given category
 * among them.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class FileCategoryVMCollection : ObservableCollection<FileCategoryVM>
    {
        /// <summary>
        /// Matches with == against the wrapped object. Returns 0 for null or no match, which cannot
        /// be told apart from a match at the first position.
        /// </summary>
        public Int32 GetIndex(FileCategory? fileCategory)
        {
            if (fileCategory == null)
            {
                return 0;  // Not found
            }
            Int32 i = 0;
            foreach (FileCategoryVM fileCategoryVM in this)
            {
                if (fileCategoryVM.FileCategory == fileCategory)
                {
                    return i;
                }
                i++;
            }

            return 0;   // Not found
        }

        public void AddRange(FileCategoryCollection fileCategories)
        {
            // The cast needs the collection to convert to List<FileCategory>; each entry is
            // appended in order as a new FileCategoryVM.
            foreach (FileCategory? fileGroup in (List<FileCategory>)fileCategories)
            {
                FileCategoryVM fileCategoryGroupVM = new FileCategoryVM(fileGroup);
                Add(fileCategoryGroupVM);
            }
        }
    }
}
