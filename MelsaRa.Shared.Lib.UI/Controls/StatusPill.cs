using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The colour of a <see cref="StatusPill"/>: what the state means to the user.</summary>
public enum PillTone
{
    Neutral,
    Success,
    Warning,
    Danger
}

/// <summary>A short state text on a rounded, tone-coloured background.</summary>
public class StatusPill : Border
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusPill),
            new PropertyMetadata(string.Empty, (d, e) => ((StatusPill)d)._text.Text = e.NewValue as string ?? string.Empty));

    /// <summary>
    /// A change of tone swaps all three brushes at once.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(PillTone), typeof(StatusPill),
            new PropertyMetadata(PillTone.Neutral, (d, _) => ((StatusPill)d).ApplyTone()));

    private readonly TextBlock _text = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };

    public StatusPill()
    {
        CornerRadius = new CornerRadius(9);
        Padding = new Thickness(8, 1, 8, 2);
        BorderThickness = new Thickness(1);
        Child = _text;
        // The default tone raises no change callback, so the constructor applies the Neutral
        // brushes itself.
        ApplyTone();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public PillTone Tone
    {
        get => (PillTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>The theme keys of a tone: background, border, text.</summary>
    internal static (string Background, string Border, string Foreground) KeysOf(PillTone tone) => tone switch
    {
        PillTone.Success => ("StatusSuccessBackgroundBrush", "StatusSuccessBrush", "StatusSuccessBrush"),
        PillTone.Warning => ("StatusWarningBackgroundBrush", "StatusWarningBorderBrush", "StatusWarningStrongBrush"),
        PillTone.Danger => ("StatusErrorBackgroundBrush", "StatusErrorBorderBrush", "StatusErrorDarkBrush"),
        _ => ("SurfaceAltBrush", "DividerBrush", "TextMutedBrush")
    };

    private void ApplyTone()
    {
        (string background, string border, string foreground) = KeysOf(Tone);
        // Resource references, so the pill follows a theme switch.
        SetResourceReference(BackgroundProperty, background);
        SetResourceReference(BorderBrushProperty, border);
        _text.SetResourceReference(TextBlock.ForegroundProperty, foreground);
    }
}
