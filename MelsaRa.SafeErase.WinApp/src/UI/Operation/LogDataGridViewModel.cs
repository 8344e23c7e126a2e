using System.Collections.ObjectModel;
using System.Globalization;
using ProgressArgs = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>
/// The protocol of a run as the erase page's grid shows it. Rows may come from the engine's
/// thread: they wait in a queue and are moved to <see cref="LogMessages"/> on the thread that
/// created the model (the page's), so the grid only ever sees changes on its own thread.
/// </summary>
public sealed class LogDataGridViewModel
{
    private readonly object _pendingLock = new();
    private readonly List<LogDataGridViewRow> _pending = [];
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    private bool _flushPosted;

    /// <summary>The rows shown, oldest first.</summary>
    public ObservableCollection<LogDataGridViewRow> LogMessages { get; } = [];

    /// <summary>Adds a row from the page's own thread.</summary>
    public void AddRow(string message) => UpdateLogDatagridRow(message, true);

    /// <summary>Adds a row with a text of the program; <paramref name="success"/> false marks it as a problem.</summary>
    public void UpdateLogDatagridRow(string message, bool success) =>
        Enqueue(new LogDataGridViewRow(DateTime.Now, message, success ? LogRowKind.Success : LogRowKind.Error));

    /// <summary>Adds the engine's message as a row; a plain progress update (no protocol text) adds none.</summary>
    public void UpdateLogDatagridRow(ProgressArgs.EngineProgress progress)
    {
        if (string.IsNullOrEmpty(progress.DataGridLogMessage))
        {
            return;
        }

        LogRowKind kind = !progress.Result ? LogRowKind.Error : progress.IsWarning ? LogRowKind.Warning : LogRowKind.Success;
        string message = progress.ErrorCode != 0 && !progress.Result
            ? string.Create(CultureInfo.InvariantCulture, $"{progress.DataGridLogMessage} (0x{progress.ErrorCode:X})")
            : progress.DataGridLogMessage;
        Enqueue(new LogDataGridViewRow(DateTime.Now, message, kind));
    }

    /// <summary>Moves the waiting rows to <see cref="LogMessages"/> now (on the owner's thread; waits for it from another).</summary>
    public void FlushPendingUpdates()
    {
        if (_context is null || Environment.CurrentManagedThreadId == _ownerThread)
        {
            MovePending();
        }
        else
        {
            _context.Send(_ => MovePending(), null);
        }
    }

    private void Enqueue(LogDataGridViewRow row)
    {
        bool post;
        lock (_pendingLock)
        {
            _pending.Add(row);
            post = !_flushPosted;
            _flushPosted = true;
        }

        if (_context is null || Environment.CurrentManagedThreadId == _ownerThread)
        {
            MovePending();
        }
        else if (post)
        {
            _context.Post(_ => MovePending(), null);
        }
    }

    private void MovePending()
    {
        List<LogDataGridViewRow> rows;
        lock (_pendingLock)
        {
            rows = [.. _pending];
            _pending.Clear();
            _flushPosted = false;
        }

        foreach (LogDataGridViewRow row in rows)
        {
            LogMessages.Add(row);
        }
    }

    /// <summary>How a row ended.</summary>
    public enum LogRowKind
    {
        Success,
        Warning,
        Error,
    }

    /// <summary>One row of the protocol.</summary>
    public sealed class LogDataGridViewRow
    {
        public LogDataGridViewRow(DateTime time, string message, LogRowKind kind)
        {
            Time = time.ToString("T", CultureInfo.CurrentCulture);
            Message = message;
            Kind = kind;
        }

        public string Time { get; }

        public LogRowKind Kind { get; }

        public string Message { get; }

        /// <summary>An error or a warning; the "problems only" filter keeps these.</summary>
        [System.ComponentModel.Browsable(false)]
        public bool IsProblem => Kind != LogRowKind.Success;

        public override string ToString() => Message;
    }
}
