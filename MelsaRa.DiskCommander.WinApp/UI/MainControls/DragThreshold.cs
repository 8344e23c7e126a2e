using System;
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// Remembers where the left button went down on an element and tells when the mouse has moved far
    /// enough from there to start a drag (the system's minimum drag distance).
    /// </summary>
    public sealed class DragThreshold
    {
        private Point? _start;

        /// <param name="element">The element whose presses start a possible drag.</param>
        /// <param name="ignorePress">Presses for which it returns true never start one.</param>
        public DragThreshold(UIElement element, Func<MouseButtonEventArgs, bool> ignorePress)
        {
            element.PreviewMouseLeftButtonDown += (_, e) =>
                _start = ignorePress(e) ? null : e.GetPosition(null);
            element.PreviewMouseLeftButtonUp += (_, _) => Reset();
        }

        /// <summary>Whether <paramref name="current"/> (relative to the window) lies beyond the drag distance.</summary>
        public bool IsExceeded(Point current) =>
            _start is { } start &&
            (Math.Abs(current.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance ||
             Math.Abs(current.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance);

        /// <summary>Forgets the press; a new one is needed before the next drag.</summary>
        public void Reset() => _start = null;
    }
}
