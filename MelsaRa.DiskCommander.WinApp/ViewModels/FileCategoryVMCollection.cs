/*
 * Holds one FileCategoryVM per FileCategory, added in source order by AddRange, and maps a
 * category back to its position in the list.
 */
using System.Collections.ObjectModel;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public class FileCategoryVMCollection : ObservableCollection<FileCategoryVM>
{
    public int GetIndex(FileCategory fileCategory)
    {
        // Both a null category and one that is not found yield 0, so a caller cannot tell a miss
        // from a match on the first item.
        if (fileCategory is null) return 0;

        var index = 0;

        foreach (FileCategoryVM fileCategoryVM in this)
        {
            if (fileCategoryVM.FileCategory == fileCategory)
            {
                return index;
            }
            index++;
        }

        return 0;
    }

    public void AddRange(FileCategoryCollection fileCategories)
    {
        foreach (var fileCategory in fileCategories)
        {
            var fileCategoryVM = new FileCategoryVM(fileCategory);
            Add(fileCategoryVM);
        }
    }
}
