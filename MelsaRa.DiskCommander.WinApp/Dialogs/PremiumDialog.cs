using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.DiskCommander.WinApp.Dialogs;

/// <summary>
/// Assembles the ALRITRA DiskCommander Premium upsell content. Two flavours share one content builder:
/// the plain upsell and the close-time pitch.
/// </summary>
internal static class PremiumDialog
{
    public static PremiumFeatureDialog Create() =>
        new(SharedGlobals.OpenBuyNow, BuildContent());

    /// <summary>
    /// Starts from the same content as Create and then overrides only the headline and the
    /// do-not-show-again text. Both flavours therefore always list the same features and image.
    /// </summary>
    public static PremiumFeatureDialog CreateCloseTimeOffer(string featureName)
    {
        var content = BuildContent();

        // featureName fills the placeholder in the localized headline. It is passed straight into
        // string.Format, so the resource is expected to contain a {0} slot.
        content.Headline = string.Format(Properties.Resources.UpgradeOffer_Headline, featureName);
        content.DoNotShowAgainText = Properties.Resources.UpgradeOffer_DoNotShowAgain;

        return new(SharedGlobals.OpenBuyNow, content);
    }

    private static PremiumFeatureContent BuildContent()
    {
        var caption = "ALRITRA DiskCommander Premium";
        var content = new PremiumFeatureContent
        {
            Headline = string.Format(Properties.Resources.PremiumUpsell_Headline, caption),
            Subtitle = Properties.Resources.PremiumUpsell_Lead,
            BuyNowText = string.Format(Properties.Resources.PremiumUpsell_UpgradeButton, "Premium"),
            ProductImage = TryLoadProductImage(),
            Features =
            [
                new(Properties.Resources.PremiumUpsell_Feature1_Title, Properties.Resources.PremiumUpsell_Feature1_Info),
                new(Properties.Resources.PremiumUpsell_Feature2_Title, Properties.Resources.PremiumUpsell_Feature2_Info),
                new(Properties.Resources.PremiumUpsell_Insights_Title, Properties.Resources.PremiumUpsell_Insights_Info)
            ]
        };

        return content;
    }

    /// <summary>
    /// Loads the largest frame of the application icon for the dialog. Never throws: a missing
    /// image just leaves the dialog without the picture.
    /// </summary>
    private static ImageSource? TryLoadProductImage()
    {
        try
        {
            // OnLoad reads the whole image during creation, so the frames stay usable after this
            // method returns.
            var decoder = BitmapDecoder.Create(
                new Uri(SharedGlobals.ApplicationIcon, UriKind.RelativeOrAbsolute),
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            // Icons carry several sizes. Taking the widest frame gives the sharpest picture when
            // the dialog scales it. If there are no frames the result is null and the dialog shows
            // no image.
            return decoder.Frames.OrderByDescending(f => f.PixelWidth).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }
}
