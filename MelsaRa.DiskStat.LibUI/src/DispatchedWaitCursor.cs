/*
 * Shows the WPF wait cursor over the whole application for as long as an instance lives, and is
 * meant to be wrapped in a using block. Both setting and restoring the cursor are queued to the
 * application dispatcher at normal priority, so they run on the UI thread in the order they were
 * posted. The override that was in effect on entry is put back on disposal.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.LibUI.Support
{
    /// <summary>A wait cursor that's executed in the UI thread.</summary>
    public class DispatchedWaitCursor : IDisposable
    {
        #region Construction and destruction

        public DispatchedWaitCursor()
        {
            // BeginInvoke returns at once, so the cursor changes only when the UI thread next
            // works its queue, not inside the constructor.
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    try
                    {
                        _previousCursor = Mouse.OverrideCursor;
                        Mouse.OverrideCursor = Cursors.Wait;
                    }
                    catch { }
                }));
        }

        /// <summary>
        /// The finalizer passes false, so an instance that is never disposed does not restore the
        /// cursor.
        /// </summary>
        ~DispatchedWaitCursor() { Dispose(false); }

        #endregion

        /// <summary>Release the resources.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Release the resources.</summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so only one restore is ever queued.
            if (disposed)
                return;
            if (disposing)
            {
                // Release disposable objects used by this instance here.
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        try
                        {
                            // Puts back the saved override, which may be null, so nested instances
                            // unwind to the outer cursor.
                            Mouse.OverrideCursor = _previousCursor;
                        }
                        catch { }
                    }));
            }

            disposed = true;
        }

        #region Private data members ...............................................

        private Cursor? _previousCursor;
        private bool disposed = false;

        #endregion
    }
}
