using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.ValnoLio.Desktop.Windows;

/// <summary>
/// The windows the taskbar shows a tab for.
/// </summary>
public static class TaskWindows
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x80;
    private const uint GW_OWNER = 4;

    private delegate bool EnumWindowsProc(nint window, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Visible, unowned, titled top-level windows that are no tool windows, in z-order; the
    /// shell's own windows are left out.
    /// </summary>
    public static IReadOnlyList<TaskWindow> Enumerate()
    {
        List<TaskWindow> found = [];
        // Each window's process ID is compared with this one, so the shell's own windows never get
        // a tab.
        uint self = (uint)Environment.ProcessId;

        _ = EnumWindows((window, _) =>
        {
            // A window whose thread lookup returns 0 is skipped, because no process ID was
            // obtained for it.
            if (IsWindowVisible(window)
                && GetWindow(window, GW_OWNER) == 0
                && (GetWindowLongPtr(window, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) == 0
                && GetWindowThreadProcessId(window, out uint process) != 0 && process != self)
            {
                int length = GetWindowTextLength(window);
                if (length > 0)
                {
                    // The capacity leaves room for the terminating NUL; GetWindowText copies at
                    // most maxCount - 1 characters.
                    StringBuilder title = new(length + 1);
                    _ = GetWindowText(window, title, title.Capacity);
                    found.Add(new TaskWindow(window, title.ToString()));
                }
            }

            // Returning true keeps EnumWindows going until every top-level window has been seen.
            return true;
        }, 0);

        return found;
    }
}
