using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.ValnoLio.Desktop.Windows;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// The button for one window on the taskbar.
/// </summary>
/// <remarks>
/// A button only because <code>ItemsControl</code> is the one control that lays
/// out data-bound items; there is no click handler on it. Activation lives on
/// the taskbar, as the one place that knew the panel the windows were allowed
/// to sit in.
/// </remarks>
internal sealed class TaskTab : INotifyPropertyChanged
{
    private string _title;
    private bool _isActive;
    private ImageSource?_icon;
    private nint _iconHandle;

    public TaskTab(nint handle, string title)
    {
        _title = title;
        Handle = handle;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The window this is for, which is all a click needs to know.
    /// </summary>
    public nint Handle { get; }

    /// <summary>
    /// Whatever the window calls itself on the tab.
    /// </summary>
    public string Title
    {
        get => _title;
        set => Set(ref _title, value);
    }

    /// <summary>
    /// The program's own icon, or nothing when it has not given it one.
    /// </summary>
    /// <remarks>
    /// Surfaced by <see cref="WindowOps.SmallIcon"/>.
    /// </remarks>
    public ImageSource? Icon
    {
        get => _icon;
        private set => Set(ref _icon, value);
    }

    /// <summary>
    /// Whether this window is the one in front.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    /// <summary>
    /// Asks the window what icon it has, redoing the image only when that has
    /// changed.
    /// </summary>
    /// <remarks>
    /// Called on every tick, which is why it compares the handle rather than
    /// rebuilding the image each time: an Excel with its icon was doing a full
    /// bitmap conversion ten times a second for nothing. The comparison is the
    /// handle and not some notion of visual equality, because what has to be
    /// true is "is this still the same icon" and Windows hands back the same
    /// handle for that.
    /// </remarks>
    public void RefreshIcon()
    {
        var current = WindowOps.SmallIcon(Handle);
        // The same handle means the same icon, so the bitmap conversion is skipped; a zero handle
        // repeated stays null without work.
        if (current == _iconHandle)
            return;

        // The handle is stored before conversion, so a handle that fails to convert is not retried
        // on every tick; the tab keeps no icon until the handle changes.
        _iconHandle = current;
        Icon = ToImage(current);
    }

    /// <summary>
    /// Turns the handle into something WPF will draw, or gives back nothing
    /// when there is nothing to turn.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Freezing is what makes the image usable: it can then be drawn on any
    /// thread and shared between tabs, and it cannot come unhooked from the
    /// icon handle.
    /// </para>
    /// <para>
    /// "Could not be made into a bitmap" comes in more than one shape:
    /// <c>CreateBitmapSourceFromHIcon</c> may throw
    /// <see cref="Win32Exception"/>, <see cref="COMException"/> or
    /// <see cref="ArgumentException"/>.
    /// </para>
    /// </remarks>
    private static ImageSource? ToImage(nint icon)
    {
        // Zero means the window has given no icon, which is shown as no image rather than an
        // error.
        if (icon == 0)
            return null;

        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(
                icon,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(16, 16));
            // A frozen image can be read from any thread and shared between tabs.
            source.Freeze();
            return source;
        }
        catch (Exception e) when (e is Win32Exception or COMException or ArgumentException)
        {
            // A handle that cannot be made into a bitmap shows as no icon instead of breaking the
            // refresh tick.
            return null;
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no PropertyChanged, so a refresh that finds nothing new causes no
        // rebinding.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        // The name comes from CallerMemberName, so each property setter reports its own name
        // without spelling it out.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
