/*
 * Holds pack URI strings for the application's icons and turns them into frozen ImageSource
 * objects. Some constants append EraseOverlay, which makes them "|"-joined pairs. Get accepts
 * plain and paired strings alike, builds each image once and caches it by its full string. A
 * single URI becomes a bitmap, and a list is layered into one DrawingImage.
 */
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.SafeErase.WinApp.UI;

/// <summary>
/// Shared icon resources for the redesigned UI22 surfaces. Shared UI
/// artwork is referenced directly; product artwork lives with this application.
/// </summary>
public static class UiIcons
{
    private const string SharedImages = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/";
    private const string SharedUi = "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/Resources/";
    private const string Own = "pack://application:,,,/;component/Resources/artwork/";

    private const string OverlaySeparator = "|";
    /// <summary>
    /// The value starts with the separator, so appending it to a base URI gives "base|overlay",
    /// which Get splits into two layers. It has to begin with the same character as
    /// OverlaySeparator.
    /// </summary>
    private const string EraseOverlay = "|pack://application:,,,/;component/Resources/artwork/ui22/tiles/erase-overlay-56.png";

    public const string NavHome = SharedImages + "navigation/home.png";
    public const string NavSecureDelete = Own + "ui22/navigation/secure-delete.png";
    public const string NavPrivacy = Own + "ui22/navigation/privacy.png";
    public const string NavReports = SharedImages + "navigation/reports.png";
    public const string NavEraseEntirePC = Own + "ui22/navigation/erase-entire-pc.png";
    public const string NavTools = SharedImages + "navigation/tools.png";
    public const string NavShutDown = Own + "ui22/navigation/shut-down.png";
    public const string NavAbout = SharedUi + "nav-about.png";
    public const string NavSettings = SharedUi + "nav-settings.png";

    public const string TileFilesFolders = SharedImages + "tiles/files-56.png" + EraseOverlay;
    public const string TileFreeSpace = Own + "tiles/delfreespace.png";
    public const string TileDrives = SharedImages + "tiles/drive-56.png" + EraseOverlay;
    public const string TileBrowserData = Own + "tiles/delbrowser.png";
    public const string TileWindowsData = Own + "tiles/delwin.png";
    public const string TileTotalErase = SharedImages + "tiles/pc-56.png" + EraseOverlay;
    public const string StatusIllustration = Own + "ui22/status/status-illustration.png";

    public const string ToolSecurityCheck = Own + "tiles/analysis.png";
    public const string ToolHowRecoveryWorks = Own + "ui22/tools/how-recovery-works.png";
    public const string ToolCommandLine = SharedImages + "tiles/command-prompt-56.png";

    public const string FortressMode = SharedImages + "tiles/fortress-mode-56.png";
    public const string FortressTotalErase = SharedImages + "tiles/pc-56.png" + EraseOverlay;
    public const string Report = SharedImages + "tiles/report-56.png";

    /// <summary>
    /// Entries are keyed by the whole string, overlay suffix included. TileTotalErase and
    /// FortressTotalErase have identical values, so they share one cached image.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new();

    /// <summary>
    /// Returns a frozen icon. A '|'-separated URI list is composited into one
    /// DrawingImage so the standard erase-overlay glyph shares the base image's bounds.
    /// </summary>
    public static ImageSource Get(string packUri)
    {
        // Under concurrent calls for the same key the factory may run more than once, but only one
        // result is stored. If loading throws, the exception reaches the caller and nothing is
        // cached.
        return Cache.GetOrAdd(packUri, static uri =>
        {
            // For example, TileFilesFolders splits into files-56.png followed by
            // erase-overlay-56.png.
            var parts = uri.Split(OverlaySeparator);
            if (parts.Length == 1)
            {
                return Load(uri);
            }

            var group = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);
            var baseImage = Load(parts[0]);
            // Every layer is drawn into the base image's size, so the overlay is scaled to match
            // the base whatever its own pixel size.
            var bounds = new System.Windows.Rect(0, 0, baseImage.Width, baseImage.Height);
            // Parts are added in list order, so the first (the base) is drawn at the bottom and
            // later parts on top.
            foreach (var part in parts)
            {
                group.Children.Add(new ImageDrawing(Load(part), bounds));
            }

            var drawing = new DrawingImage(group);
            drawing.Freeze();
            return drawing;
        });
    }

    private static BitmapImage Load(string uri)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(uri, UriKind.Absolute);
        // OnLoad decodes the whole image during EndInit, and freezing afterwards makes the bitmap
        // immutable so the cache can share it across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
