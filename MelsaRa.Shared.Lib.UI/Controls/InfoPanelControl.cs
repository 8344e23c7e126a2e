using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The state an <see cref="InfoPanelControl"/> shows by its colour.</summary>
public enum InfoPanelStatus
{
    Information,
    Green,
    Warning,
    Red
}

/// <summary>A note with a coloured bar on its left: information, good news, warning or problem.</summary>
public class InfoPanelControl : Border
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoPanelControl),
            new PropertyMetadata(string.Empty, (d, e) => ((InfoPanelControl)d)._text.Text = e.NewValue as string ?? string.Empty));

    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(InfoPanelStatus), typeof(InfoPanelControl),
            new PropertyMetadata(InfoPanelStatus.Information, (d, _) => ((InfoPanelControl)d).ApplyStatus()));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    public InfoPanelControl()
    {
        // Only the left edge has a border width, so the BorderBrush shows as the coloured bar.
        BorderThickness = new Thickness(4, 0, 0, 0);
        Padding = new Thickness(10, 6, 10, 6);
        Margin = new Thickness(0, 6, 0, 6);
        Child = _text;
        _text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // The Status callback runs only on a change, so the default Information colours are set
        // here.
        ApplyStatus();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public InfoPanelStatus Status
    {
        get => (InfoPanelStatus)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    /// <summary>
    /// Brushes are resource references, so a theme change recolours the panel; Information and any
    /// other value use the accent brushes.
    /// </summary>
    private void ApplyStatus()
    {
        (string bar, string background) = Status switch
        {
            InfoPanelStatus.Green => ("StatusSuccessBrush", "StatusSuccessBackgroundBrush"),
            InfoPanelStatus.Warning => ("StatusWarningBorderBrush", "StatusWarningBackgroundBrush"),
            InfoPanelStatus.Red => ("StatusErrorDarkBrush", "StatusErrorBackgroundBrush"),
            _ => ("AccentBrush", "AccentLightBackgroundBrush")
        };
        SetResourceReference(BorderBrushProperty, bar);
        SetResourceReference(BackgroundProperty, background);
    }
}
