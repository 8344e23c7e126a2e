using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Shows the wait cursor over the whole application until disposed:
/// <c>using (new WaitCursor()) { ... }</c>. Nested instances restore the cursor that was set
/// before them.
/// </summary>
public sealed class WaitCursor : IDisposable
{
    private readonly Cursor? _previous;
    private readonly Dispatcher? _dispatcher;
    private bool _disposed;

    public WaitCursor()
    {
        _dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (_dispatcher == null)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }
        else
        {
            _previous = _dispatcher.Invoke(() =>
            {
                Cursor? previous = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                return previous;
            });
        }
    }

    public void Dispose()
    {
        if (_disposed || _dispatcher == null)
        {
            return;
        }

        _disposed = true;
        if (_dispatcher.CheckAccess())
        {
            Mouse.OverrideCursor = _previous;
        }
        else if (!_dispatcher.HasShutdownStarted)
        {
            _dispatcher.BeginInvoke(() => Mouse.OverrideCursor = _previous);
        }
    }
}
