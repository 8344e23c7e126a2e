/*
 * Bit flags that pick which parts of the window to refresh; combine them with |, and All sets
 * every bit.
 */
using System;

namespace MelsaRa.DiskCommander.WinApp.Main;

[Flags]
public enum UpdateContentFlags
{
    None = 0,
    StatusBar = 1 << 0, // 1
    Navigation = 1 << 1, // 2
    NavigationButtons = 1 << 2, // 4
    ItemSource = 1 << 3, // 8
    All = StatusBar | Navigation | NavigationButtons | ItemSource // 15
}
