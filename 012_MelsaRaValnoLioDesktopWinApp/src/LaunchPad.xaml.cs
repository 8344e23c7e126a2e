using System.Collections.Generic;
using System.Windows.Media;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// Display data for the LaunchPad: a tile names its shortcut file, and its icon may be null.
/// </summary>
internal sealed record LaunchTileView(string Caption, string LinkFile, ImageSource? Icon);
internal sealed record LaunchGroupView(string Title, IReadOnlyList<LaunchTileView> Tiles);
