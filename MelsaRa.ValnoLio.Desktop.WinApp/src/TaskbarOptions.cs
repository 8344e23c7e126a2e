using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using MelsaRa.ValnoLio.Desktop.Launching;
using MelsaRa.ValnoLio.Desktop.Registry;
using MelsaRa.ValnoLio.Desktop.Windows;
using MelsaRa.Shared.Lib.UI;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// How much of the ambient desktop to take on besides the tab strip.
/// </summary>
/// <remarks>
/// The tests build a <code>Taskbar</code> with none of these; the shell asks
/// for all of them. Keeping them in one place is what lets the two hosts stay
/// honest about what is theirs to clean up.
/// </remarks>
public sealed class TaskbarOptions
{
    /// <summary>
    /// Start and size the windows the moment they appear.
    /// </summary>
    /// <remarks>
    /// On for the real launch, off for the demo: sizing somebody elses window
    /// inside a development session is none of our business.
    /// </remarks>
    public bool ManageSession { get; init; }

    /// <summary>
    /// Ask the user to confirm something, or <code>null</code>.
    /// </summary>
    public Func<string, string, string, bool>? Confirm { get; init; }

    /// <summary>
    /// Tell the user something went wrong, or <code>null</code>.
    /// </summary>
    public Action<string>? ShowError { get; init; }

    /// <summary>
    /// End the program with an exit code, or <code>null</code>.
    /// </summary>
    public Action<int>? Exit { get; init; }

    /// <summary>
    /// Watch the keyboard for the shell's own keys.
    /// </summary>
    public bool KeyboardHook { get; init; }

    /// <summary>
    /// Paint a wallpaper on the desktop, or <code>null</code> for the square.
    /// </summary>
    public string? Wallpaper { get; init; }

    /// <summary>
    /// Where the windows are free to sit, or <code>null</code> while they have
    /// none yet.
    /// </summary>
    public Func<Rect>? Area { get; init; }

    /// <summary>
    /// Say why the system refused to start something, or <code>null</code>.
    /// </summary>
    public Func<ProcessStartInfo, string?>? Refuse { get; init; }

    /// <summary>
    /// Which windows belong on the tab strip.
    /// </summary>
    /// <remarks>Default; the app substitutes its own.</remarks>
    public Func<IReadOnlyList<TaskWindow>> Windows { get; init; } = TaskWindows.Enumerate;

    /// <summary>
    /// Dock the taskbar to the edge of the screen.
    /// </summary>
    public bool Dock { get; init; } = true;

    /// <summary>How often the tab strip checks what is there.</summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>The clock the buttons are given; <code>DateTime.Now</code> normally.</summary>
    public Func<DateTime> Now { get; init; } = () => DateTime.Now;

    /// <summary>
    /// Put the jump points and launchpads under the chrome.
    /// </summary>
    /// <remarks>
    /// On by default; a session must be running for a launchpad to be of use,
    /// so the tests that build a <code>Taskbar</code> switch it off.
    /// </remarks>
    public bool ShowMenus { get; init; } = true;

    /// <summary>
    /// Where the packages' jump points are written.
    /// </summary>
    /// <remarks>Default; the app substitutes its own.</remarks>
    public string StartMenuRoot { get; init; } = @"X:\Users\Default\Start Menu";

    /// <summary>A copy of the registry, read once; <code>null</code> reads none.</summary>
    /// <remarks>Default; the app substitutes its own.</remarks>
    public IRegistryValues? Registry { get; init; } = new LocalMachineValues();

    /// <summary>
    /// How something is started.
    /// </summary>
    /// <remarks>
    /// Default; the app substitutes its own. Tests do, so they can watch
    /// <code>Activate</code> without starting anything.
    /// </remarks>
    public Func<ProcessStartInfo, Process?> Start { get; init; } = Process.Start;

    /// <summary>
    /// Shut the machine down, log off or restart it.
    /// </summary>
    /// <remarks>Default; the app substitutes its own.</remarks>
    public Func<PowerAction, bool> RunPower { get; init; } = Launching.Power.Run;

    /// <summary>
    /// Where the packages' shortcuts are written.
    /// </summary>
    /// <remarks>Default; the app substitutes its own. Desktop, because that is where they are to sit.</remarks>
    public string ProductShortcutsRoot { get; init; } = @"X:\Users\Default\Desktop";

    /// <summary>The about-box to start; <code>null</code> disables it.</summary>
    /// <remarks>
    /// Default; the app substitutes its own. Whether the start succeeds is
    /// left to it.
    /// </remarks>
    public string? AboutProgram { get; init; } =
        @"X:\Program Files\OOBC\OOAbout.exe";

    /// <summary>Put the launchpads behind everything rather than where they are.</summary>
    /// <remarks>
    /// Tests substitute false, keeping them where they open rather than
    /// dropping to the bottom. The real launch keeps it true.
    /// </remarks>
    public bool LaunchPadBehindAll { get; init; } = true;
}
