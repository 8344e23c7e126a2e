using System.Collections.Generic;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI;

namespace MelsaRa.DiskCommander.WinApp.Logic.Navigation;

/// <summary>Tracks the folder being shown and the recorded path for back, forward, and up.
/// It appends only an entry that differs from the last one recorded.</summary>
public class FolderNavigation
{
    /// <summary>A switch through back or forward is under way, so the next add is not recorded.</summary>
    private bool DoNotAddNextFolder;

    /// <summary>Back, forward, and up, a call to navigate.</summary>
    public enum NavigationType { Up, Back, Forward }

    /// <summary>One entry of the recorded path.</summary>
    public class NavigationHistory
    {
        /// <summary>The file object the entry is of.</summary>
        public FileObject? FileObject { get; set; }

        /// <summary>The destination shown for the entry.</summary>
        public Destination Destination { get; set; } = new NoDestination();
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
    /// The file object shown now; Up works from it, and Forget clears it when it is gone.
    /// </summary>
    public FileObject? CurrentFileObject { get; set; }

    /// <summary>The count of recorded entries.</summary>
    public int FolderHistoryCount => Navigation.Count;

    /// <summary>All recorded entries.</summary>
    public IReadOnlyList<NavigationHistory> Entries => Navigation;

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

            // The same file object with an equal destination as the last entry is not recorded again.
            if (Navigation.Count > 0 && ReferenceEquals(navigationHistory.FileObject, Navigation[^1].FileObject) && navigationHistory.Destination == Navigation[^1].Destination) return;

            Navigation.Add(navigationHistory);
            FolderHistoryIndex = Navigation.Count - 1;
        } finally {
            // Runs on every return path, including the skipped ones, so the buttons always match
            // the index.
            UpdateNavigationButtonsCallback?.Invoke();
        }
    }

    /// <summary>Removes the entries whose file object or destination target is gone, and clears the current file object if it is gone.</summary>
    public void Forget(Func<FileObject, bool> isGone) {
        bool changed = false;
        // From tail forward, so a removed entry does not shift the entries still to look at.
        for (int i = Navigation.Count - 1; i >= 0; i--) {
            var entry = Navigation[i];
            // Only location and result destinations carry a target; a tool or other destination is
            // checked by its file object alone.
            var target = (entry.Destination as LocationDestination)?.Target ?? (entry.Destination as ResultDestination)?.Target;
            if (entry.FileObject is not null && isGone(entry.FileObject) || target is not null && isGone(target)) {
                Navigation.RemoveAt(i);
                changed = true;
                // A removal at or before the current entry shifts it down one; example: index 3
                // with entry 1 removed becomes index 2.
                if (i <= FolderHistoryIndex) FolderHistoryIndex -= 1;
            }
        }

        // If the current entry and all before it are removed, the first remaining entry becomes
        // current.
        if (FolderHistoryIndex < 0 && Navigation.Count > 0) FolderHistoryIndex = 0;

        if (CurrentFileObject is not null && isGone(CurrentFileObject)) {
            CurrentFileObject = null;
            changed = true;
        }

        if (changed) UpdateNavigationButtonsCallback?.Invoke();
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
