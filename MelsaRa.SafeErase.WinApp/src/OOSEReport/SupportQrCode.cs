using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace MelsaRa.SafeErase.WinApp.OOSEReport;

/// <summary>Draws a support payload as a QR code.</summary>
public static class SupportQrCode
{
    /// <summary>Pixels per module of the drawn code.</summary>
    public const int PixelsPerModule = 4;

    /// <summary>A black-on-white QR code (error correction M, with its quiet zone) as a frozen bitmap.</summary>
    public static BitmapSource Render(string payload)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        List<System.Collections.BitArray> modules = data.ModuleMatrix;
        int size = modules.Count * PixelsPerModule;
        byte[] pixels = new byte[size * size];
        for (int y = 0; y < size; y++)
        {
            System.Collections.BitArray row = modules[y / PixelsPerModule];
            for (int x = 0; x < size; x++)
            {
                pixels[y * size + x] = row[x / PixelsPerModule] ? (byte)0 : (byte)255;
            }
        }

        BitmapSource bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The size the code is shown at: its own pixels, kept between 160 and 280 so a phone can read it.</summary>
    public static double DisplaySize(int pixelWidth) => Math.Clamp(pixelWidth, 160, 280);
}
