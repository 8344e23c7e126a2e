using System.Diagnostics;

namespace MelsaRa.ValnoLio.Desktop.Demo;

/// <summary>
/// The programs this shell started itself, and therefore the only programs that may be asked to
/// close. A matching title is never sufficient.
/// </summary>
public sealed class DemoPrograms()
{
    private readonly HashSet<int> _started = new();
    private readonly object _gate = new();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    public void Add(int processId)
    {
        lock (this._gate)
        {
            _ = this._started.Add(processId);
        }
    }

    public IReadOnlyCollection<int> Ids
    {
        get
        {
            lock (this._gate)
            {
                return [.. this._started];
            }
        }
    }

    /// <summary>Only the windows whose process this shell started.</summary>
    public IReadOnlyList<Windows.TaskWindow> Filter(
        IEnumerable<Windows.TaskWindow> windows,
        Func<nint, int>? processOf = null)
    {
        // Callers may pass another lookup so the filter can be used without real window handles.
        processOf ??= ProcessOf;

        lock (this._gate)
        {
            // The lookup runs inside the lock, so a program added meanwhile is seen either before
            // or after the whole filter, never halfway.
            return windows.Where(w => this._started.Contains(processOf(w.Handle))).ToList();
        }
    }

    /// <summary>Asks every program of this shell to close, and forgets them.</summary>
    public void CloseAll()
    {
        // Works on a snapshot of the ids, so no lock is held while processes are asked to close.
        foreach (int id in this.Ids)
        {
            try
            {
                using Process process = Process.GetProcessById(id);
                // Only asks politely; a program that ignores the request keeps running but is
                // still forgotten below.
                _ = process.CloseMainWindow();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // The program has already closed itself.
            }
        }

        lock (this._gate)
        {
            // Cleared after the loop, so an id added during the loop is dropped as well.
            this._started.Clear();
        }
    }

    public static int ProcessOf(nint window)
    {
        _ = GetWindowThreadProcessId(window, out uint processId);
        // A window whose thread lookup fails gives process id 0, which is never in the started
        // set.
        return (int)processId;
    }
}
