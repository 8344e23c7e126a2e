using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Products.Catalog;
using R = MelsaRa.Shared.Lib.Products.Properties.Resources;

namespace MelsaRa.Shared.Lib.Products.Controls.ProductCards;

/// <summary>How the product cards come to be shown.</summary>
public enum ProductCardsPresentation
{
    /// <summary>Offered when the program's window closes.</summary>
    AtWindowClosing,
    /// <summary>Opened from the toolbar.</summary>
    OnToolbarClick,
    /// <summary>Offered on the program's own initiative, under conditions (for example at close, once a session).</summary>
    ConditionalNag,
    /// <summary>Opened by the user.</summary>
    OpenedByUser
}

/// <summary>One card: a product and its web page.</summary>
public sealed record ProductCard(ProductCatalogEntry Entry, Uri? PageUri);

/// <summary>Builds the cards of products, in the order given.</summary>
public static class ProductCardCatalog
{
    /// <summary>The cards of the products (a null first one is left out); <see cref="ProductCardsControl.ProductCardsData"/> tags their links.</summary>
    public static IReadOnlyList<ProductCard> Cards(ProductCatalogEntry? first, params ProductCatalogEntry[] more)
    {
        return new[] { first }.Concat(more).OfType<ProductCatalogEntry>().Distinct().Select(e => new ProductCard(e, null)).ToList();
    }
}

/// <summary>The product cards: a title, a text, one card per product, and the newsletter offer.</summary>
public class ProductCardsControl : UserControl
{
    /// <summary>What the cards show.</summary>
    /// <param name="campaign">Tags the links, so the web pages know which program sent the visitor.</param>
    public sealed class ProductCardsData(string campaign)
    {
        public string Campaign { get; } = campaign;

        public ProductCardsPresentation Presentation { get; set; }

        public string Title { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        /// <summary>The program that shows the cards; it gets no card of its own.</summary>
        public ProductCatalogEntry? AppEntry { get; set; }

        public bool IsNewsletterSubscribed { get; set; }

        /// <summary>Called when the user subscribes to the newsletter.</summary>
        public Action? OnNewsletterSubscribed { get; set; }

        public IReadOnlyList<ProductCard> Cards { get; set; } = [];

        /// <summary>The cards shown: without the program's own, each linked with the campaign tag.</summary>
        public IReadOnlyList<ProductCard> VisibleCards =>
            Cards.Where(c => c.Entry != AppEntry).Select(c => c with { PageUri = c.Entry.PageUri(Campaign) }).ToList();

        /// <summary>Whether "do not show again" is offered: only when the cards come unasked.</summary>
        public bool DoNotShowAgainOffered => Presentation is ProductCardsPresentation.AtWindowClosing or ProductCardsPresentation.ConditionalNag;
    }

    public ProductCardsControl(ProductCardsData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(new TextBlock { Text = data.Title, FontSize = 18, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        body.Children.Add(new TextBlock { Text = data.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

        var cards = new WrapPanel();
        foreach (ProductCard card in data.VisibleCards)
        {
            var panel = new StackPanel { Width = 180, Margin = new Thickness(0, 0, 10, 10) };
            panel.Children.Add(new TextBlock { Text = card.Entry.ProductName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (card.PageUri is { } page)
            {
                var more = new Button { Content = R.ProductCards_LearnMore, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                more.Click += (_, _) => Open(page);
                panel.Children.Add(more);
            }
            cards.Children.Add(new Border { Child = panel, BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.LightGray, Padding = new Thickness(10), Margin = new Thickness(0, 0, 10, 10) });
        }
        body.Children.Add(cards);

        if (!data.IsNewsletterSubscribed && data.OnNewsletterSubscribed is { } subscribed)
        {
            var newsletter = new Button { Content = R.ProductCards_Newsletter, HorizontalAlignment = HorizontalAlignment.Left };
            newsletter.Click += (_, _) =>
            {
                Open(new Uri($"https://www.melsara.com/newsletter?ref={Uri.EscapeDataString(data.Campaign)}"));
                subscribed();
                data.IsNewsletterSubscribed = true;
                newsletter.IsEnabled = false;
                newsletter.Content = R.ProductCards_NewsletterSubscribed;
            };
            body.Children.Add(newsletter);
        }

        Content = body;
    }

    private static void Open(Uri page)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(page.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Internals.Log?.Warning(ex, "The page {0} could not be opened", page);
        }
    }
}

/// <summary>The product cards as a dialog; accepted with its close button, with "do not show again" when offered.</summary>
public class ProductCardsDialog : Window
{
    private readonly CheckBox _doNotShowAgain = new() { Content = R.ProductCards_DoNotShowAgain, VerticalAlignment = VerticalAlignment.Center };

    public ProductCardsDialog(ProductCardsControl.ProductCardsData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        Title = data.Title;
        SizeToContent = SizeToContent.WidthAndHeight;
        MaxWidth = 720;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DoNotShowAgainOffered = data.DoNotShowAgainOffered;

        var footer = new DockPanel { Margin = new Thickness(20, 0, 20, 16), LastChildFill = false };
        if (DoNotShowAgainOffered)
        {
            footer.Children.Add(_doNotShowAgain);
        }
        var close = new Button { Content = R.ProductCards_Close, MinWidth = 88, IsDefault = true };
        close.Click += (_, _) => DialogResult = true;
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ProductCardsControl(data));
        Content = root;
    }

    /// <summary>Whether the dialog offered "do not show again".</summary>
    public bool DoNotShowAgainOffered { get; }

    /// <summary>Whether "do not show again" is ticked.</summary>
    public bool DoNotShowAgain => DoNotShowAgainOffered && _doNotShowAgain.IsChecked == true;
}
