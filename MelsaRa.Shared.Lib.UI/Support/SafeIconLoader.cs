using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Loads window icons without failing when the image is missing or damaged.</summary>
public static class SafeIconLoader
{
    /// <summary>The image at the (pack) URI, frozen; null when it cannot be loaded, so the window keeps its default icon.</summary>
    public static ImageSource? LoadIconSafely(string uri)
    {
        try
        {
            BitmapFrame frame = BitmapFrame.Create(new Uri(uri, UriKind.RelativeOrAbsolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or FileFormatException
                                       or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
