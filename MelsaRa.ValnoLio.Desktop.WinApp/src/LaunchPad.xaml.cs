/*
 * Shows the shortcut groups as clickable tiles in a window that covers the area above the taskbar
 * and hands each click to the taskbar to start. The window takes its options, registry values and
 * screen area from the taskbar passed in. The groups are built once in the constructor: product
 * shortcuts and the start-menu tree are merged by LaunchPad.Groups, and each tile gets a shell
 * icon. Arrange runs on Loaded and again whenever the owner calls it, so the window follows the
 * taskbar's area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using MelsaRa.ValnoLio.Desktop.Shortcuts;
using MelsaRa.ValnoLio.Desktop.StartMenu;
using MelsaRa.ValnoLio.Desktop.Surface;
using MelsaRa.ValnoLio.Desktop.Windows;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

internal sealed record LaunchTileView(string Caption, string LinkFile, ImageSource? Icon);
internal sealed record LaunchGroupView(string Title, IReadOnlyList<LaunchTileView> Tiles);

/// <summary>
/// The LaunchPad: the groups of <see cref="LaunchPad.Groups"/> as tiles over the area
/// above the taskbar; a tile starts through the taskbar's launch rules.
/// </summary>
public partial class LaunchPadWindow : Window
{
    /// <summary>
    /// SHGetFileInfo flags: SHGFI_ICON asks for an icon handle, and SHGFI_LARGEICON is zero, so it
    /// only names the default large size.
    /// </summary>
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_LARGEICON = 0x0;

    private readonly TaskbarWindow _taskbar;

    public LaunchPadWindow(TaskbarWindow taskbar)
    {
        _taskbar = taskbar;
        InitializeComponent();
        Title = Loc.Text("LaunchPad.Top");
        GroupList.ItemsSource = Groups();
        Loaded += (_, _) => Arrange();
        if (taskbar.Options.LaunchPadBehindAll)
        {
            // Behind every window, also after a click on one of its tiles.
            Activated += (_, _) => WindowOps.SendToBack(new WindowInteropHelper(this).Handle);
        }
    }

    /// <summary>Covers the area above the taskbar.</summary>
    public void Arrange()
    {
        // The area is read fresh on each call, so a moved or resized taskbar is followed.
        Rect area = _taskbar.WindowArea();
        Left = area.Left;
        Top = area.Top;
        Width = area.Width;
        Height = area.Height;
        if (_taskbar.Options.LaunchPadBehindAll)
        {
            WindowOps.SendToBack(new WindowInteropHelper(this).Handle);
        }
    }

    private List<LaunchGroupView> Groups()
    {
        TaskbarOptions options = _taskbar.Options;
        // The title passed here is the same text as the window title set in the constructor.
        return LaunchPad.Groups(
                ProductShortcut.Load(options.ProductShortcutsRoot),
                StartMenuTree.Load(options.StartMenuRoot, _taskbar.RegistryValues),
                Loc.Text("LaunchPad.Top"))
            .Select(g => new LaunchGroupView(g.Title, g.Tiles.Select(t => new LaunchTileView(t.Caption, t.LinkFile, ShellIcon(t.LinkFile))).ToList()))
            .ToList();
    }

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LaunchTileView tile)
        {
            // The launch result is discarded; the taskbar applies its own launch rules.
            _ = _taskbar.Launch(tile.LinkFile);
        }
    }

    /// <summary>The shell's large icon of the file, or null when it gives none.</summary>
    private static ImageSource? ShellIcon(string file)
    {
        Shell32.Shfileinfo info = new();
        // A zero return or a zero handle means the shell has no icon for the file.
        if (Shell32.SHGetFileInfo(file, 0, ref info, (uint)Marshal.SizeOf<Shell32.Shfileinfo>(), SHGFI_ICON | SHGFI_LARGEICON) == 0
            || info.hIcon == 0)
        {
            return null;
        }

        try
        {
            return IconHelper.FromIconHandle(info.hIcon);
        }
        catch (Exception e) when (e is Win32Exception or COMException or ArgumentException)
        {
            return null;
        }
        finally
        {
            // The icon handle is released on every path, including after a successful conversion.
            _ = User32.DestroyIcon(info.hIcon);
        }
    }
}
