using System;
using System.Collections.Generic;

namespace MelsaRa.DiskStat.WinApp.Logic.Navigation;

/// <summary>Tracks the folder being shown and the recorded path for back, forward, and up.
/// It appends only an entry that differs from the last one recorded. Joined from DiskCommander's
/// FolderNavigation; an entry holds the page (tab) shown instead of DiskCommander's destination.</summary>
public class FolderNavigation
{
    /// <summary>A switch through back or forward is under way, so the next add is not recorded.</summary>
    private bool DoNotAddNextFolder;

    /// <summary>Back, forward, and up, a call to navigate.</summary>
    public enum NavigationType { Up, Back, Forward }

    /// <summary>The pages of the main content a folder can be shown in.</summary>
    public enum TabItemType
    {
        Files,
        FilteredFiles,
        MarkedFiles,
        Volume,
        DiskStatistics,
        LargestFiles,
        LargestFolders,
        FileTypes,
        FileTypeUsage,
        FileCategories,
        UsedSpace,
        Duplicates,
        TreeMap,
        DiskCleaner,
        DiskInformation,
        OpenFiles,
        AnalysisComparison,
        FileChangeLog
    }

    /// <summary>One entry of the recorded path.</summary>
    public class NavigationHistory
    {
        /// <summary>The file object the entry is of.</summary>
        public FileObject? FileObject { get; set; }

        /// <summary>The page shown for the entry; null keeps the page shown now.</summary>
        public TabItemType? TabItemType { get; set; }
    }

    /// <summary>
    /// Entries in the order visited; FolderHistoryIndex points at the one shown, and is -1 only
    /// while the list is empty.
    /// </summary>
    private List<NavigationHistory> Navigation = [];
    public int FolderHistoryIndex = -1;

    /// <summary>Switches to the given entry.</summary>
    public Action<NavigationHistory>? UpdatePathEventCallback { get; set; }

    /// <summary>Updates the back, forward, and up buttons.</summary>
    public Action? UpdateNavigationButtonsCallback { get; set; }

    /// <summary>
    /// Invoked with a path string and returns whether it was taken.
    /// </summary>
    public Func<string, bool>? PathUpdatedCallback { get; set; }

    /// <summary>
    /// The file object shown now; Up works from it.
    /// </summary>
    public FileObject? CurrentFileObject { get; set; }

    /// <summary>The count of recorded entries.</summary>
    public int FolderHistoryCount => Navigation.Count;

    /// <summary>Adds an entry after the current one, erasing any entry ahead, and nothing if the last recorded entry is the same.</summary>
    public void Add(NavigationHistory navigationHistory) {
        try {
            if (navigationHistory is null || navigationHistory.FileObject is null) return;

            // Switching through back or forward makes the shown entry call Add again; it is
            // skipped once here so history stays as it is.
            if (DoNotAddNextFolder) {
                DoNotAddNextFolder = false;
                return;
            }

            // Erase the entries ahead of the current one.
            if (FolderHistoryIndex >= 0 && FolderHistoryIndex < Navigation.Count - 1) {
                // Example: with five entries and the index at 1, entries 2 to 4 are dropped before
                // the new one is added.
                Navigation.RemoveRange(FolderHistoryIndex + 1, Navigation.Count - FolderHistoryIndex - 1);
            }

            // The same file object on the same page as the last entry is not recorded again.
            if (Navigation.Count > 0 && ReferenceEquals(navigationHistory.FileObject, Navigation[^1].FileObject) && navigationHistory.TabItemType == Navigation[^1].TabItemType) return;

            Navigation.Add(navigationHistory);
            FolderHistoryIndex = Navigation.Count - 1;
        } finally {
            // Runs on every return path, including the skipped ones, so the buttons always match
            // the index.
            UpdateNavigationButtonsCallback?.Invoke();
        }
    }

    /// <summary>Moves back, forward, or up in the path recorded for folder navigation.</summary>
    public void Navigate(NavigationType navigationType) {
        switch (navigationType) {
            case NavigationType.Back when FolderHistoryIndex > 0:
                FolderHistoryIndex -= 1;
                // Set before the callback, because the callback leads to Add, which must skip this
                // switch.
                DoNotAddNextFolder = true;
                UpdatePathEventCallback?.Invoke(Navigation[FolderHistoryIndex]);
                break;
            case NavigationType.Forward when FolderHistoryIndex >= 0 && FolderHistoryIndex < Navigation.Count - 1:
                FolderHistoryIndex += 1;
                DoNotAddNextFolder = true;
                UpdatePathEventCallback?.Invoke(Navigation[FolderHistoryIndex]);
                break;
            // Up goes to the parent of the folder shown, unless that parent is the root.
            case NavigationType.Up when CurrentFileObject is not null && CurrentFileObject.Parent is not null && !CurrentFileObject.Parent.IsRoot:
                // Up is not recorded as a switch, so the Add it leads to records the parent as a
                // new entry.
                UpdatePathEventCallback?.Invoke(new NavigationHistory { FileObject = CurrentFileObject.Parent });
                break;
        }

        // Invoked even when no case matched, such as Back at the first entry.
        UpdateNavigationButtonsCallback?.Invoke();
    }
}
