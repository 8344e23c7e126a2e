using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>What the premium offer shows.</summary>
public class PremiumFeatureContent
{
    /// <summary>One advantage of the premium edition.</summary>
    public class FeatureItem
    {
        public FeatureItem(string title, string info)
        {
            Title = title;
            Info = info;
        }

        public string Title { get; }

        public string Info { get; }
    }

    public string? Headline { get; set; }

    public string? Subtitle { get; set; }

    /// <summary>The text of the buy button.</summary>
    public string? BuyNowText { get; set; }

    public ImageSource? ProductImage { get; set; }

    public List<FeatureItem> Features { get; set; } = [];

    /// <summary>Text of a "Do not show again" check box; no check box when empty.</summary>
    public string? DoNotShowAgainText { get; set; }
}

/// <summary>The offer to upgrade to the premium edition: its advantages and a button that opens the shop.</summary>
public class PremiumFeatureDialog : Window
{
    private readonly CheckBox? _doNotShowAgain;

    /// <param name="buyNow">Opens the shop; called when the user chooses to buy.</param>
    /// <param name="content">What the dialog shows.</param>
    public PremiumFeatureDialog(Action buyNow, PremiumFeatureContent content)
    {
        DialogParts.Setup(this, content.Headline ?? R.Premium_Title);
        SizeToContent = SizeToContent.WidthAndHeight;
        MaxWidth = 620;

        var body = new DockPanel { Margin = new Thickness(20) };
        if (content.ProductImage != null)
        {
            var image = new Image { Source = content.ProductImage, Width = 96, Height = 96, Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(image, Dock.Left);
            body.Children.Add(image);
        }

        var text = new StackPanel { MinWidth = 320 };
        text.Children.Add(DialogParts.Text(content.Headline, 18, FontWeights.SemiBold));
        if (!string.IsNullOrEmpty(content.Subtitle))
        {
            text.Children.Add(DialogParts.Text(content.Subtitle, muted: true));
        }

        foreach (PremiumFeatureContent.FeatureItem feature in content.Features)
        {
            var item = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            item.Children.Add(DialogParts.Text("\u2713 " + feature.Title, weight: FontWeights.SemiBold));
            item.Children.Add(DialogParts.Text(feature.Info, muted: true));
            text.Children.Add(item);
        }

        if (!string.IsNullOrEmpty(content.DoNotShowAgainText))
        {
            _doNotShowAgain = new CheckBox { Content = content.DoNotShowAgainText, Margin = new Thickness(0, 12, 0, 0) };
            text.Children.Add(_doNotShowAgain);
        }

        body.Children.Add(text);

        Button buy = DialogParts.Button(content.BuyNowText ?? R.Premium_BuyNow, (_, _) =>
        {
            buyNow();
            Close();
        }, true);
        Content = DialogParts.Frame(body, DialogParts.ButtonRow(buy, DialogParts.Button(R.Premium_NotNow, (_, _) => Close(), false, true)));
    }

    /// <summary>Whether the user ticked "Do not show again".</summary>
    public bool DoNotShowAgain => _doNotShowAgain?.IsChecked == true;
}
