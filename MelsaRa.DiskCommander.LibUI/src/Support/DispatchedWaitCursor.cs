/*
 * Shows the WPF wait cursor while an instance is alive by setting Mouse.OverrideCursor and putting
 * back the earlier override on Dispose. Both changes are queued on the application dispatcher at
 * Normal priority, so they run in call order on the UI thread wherever the caller runs.
 */
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.LibUI.Support;

public class DispatchedWaitCursor : IDisposable
{
    #region Fields

    /// <summary>
    /// Captured inside the queued constructor action, so it is already set when the later-queued
    /// restore action reads it.
    /// </summary>
    private Cursor? _previousCursor;

    private bool disposed;

    #endregion

    #region Constructors and Destructors

    public DispatchedWaitCursor()
    {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(
                () =>
                {
                    try
                    {
                        _previousCursor = Mouse.OverrideCursor;
                        Mouse.OverrideCursor = Cursors.Wait;
                    }
                    catch
                    {
                    }
                }));
    }

    ~DispatchedWaitCursor()
    {
        Dispose(false);
    }

    #endregion

    #region Implemented Interfaces

    #region IDisposable

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion

    #endregion

    #region Methods

    /// <summary>
    /// The finalizer passes false, which skips the restore; the flag stops a second Dispose from
    /// queuing another restore.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(
                        () =>
                        {
                            try
                            {
                                // The cursor from before is put back; with no override before,
                                // that clears the override.
                                Mouse.OverrideCursor = _previousCursor;
                            }
                            catch
                            {
                            }
                        }));
            }
        }

        this.disposed = true;
    }

    #endregion
}
