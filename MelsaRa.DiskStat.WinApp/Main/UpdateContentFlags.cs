/*
 * Bit flags naming which parts of the main view to refresh; All combines every flag, value 31.
 */
using System;

namespace MelsaRa.DiskStat.WinApp.Main
{
    [Flags]
    public enum UpdateContentFlags
    {
        None = 0,
        StatusBar = 1,
        Navigation = 2,
        NavigationButtons = 4,
        ItemSource = 8,
        MarkAllHeaders = 16,
        All = StatusBar | Navigation | ItemSource | NavigationButtons | MarkAllHeaders
    }
}
