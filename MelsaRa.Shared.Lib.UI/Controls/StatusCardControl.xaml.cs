using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A card that tells the state of a task at a glance; its DataContext is a
/// <see cref="StatusCardViewModel"/>.
/// </summary>
public partial class StatusCardControl : UserControl
{
    private StatusCardViewModel? _model;

    public StatusCardControl()
    {
        InitializeComponent();
        // A DataContext that is not a StatusCardViewModel still detaches the old model, and the
        // card falls back to the look of None.
        DataContextChanged += (_, _) => Attach(DataContext as StatusCardViewModel);
    }

    /// <summary>The glyph (Segoe MDL2 Assets) and theme brush of a symbol; no glyph for None.</summary>
    internal static (string Glyph, string BrushKey) LookOf(StatusCardSymbol symbol) => symbol switch
    {
        StatusCardSymbol.Info => ("\uE946", "AccentBrush"),
        StatusCardSymbol.Success => ("\uE930", "StatusSuccessBrush"),
        StatusCardSymbol.Warning => ("\uE7BA", "StatusWarningStrongBrush"),
        StatusCardSymbol.Error => ("\uEA39", "StatusErrorDarkBrush"),
        StatusCardSymbol.Cancelled => ("\uE711", "TextMutedBrush"),
        _ => (string.Empty, "TextPrimaryBrush")
    };

    private void Attach(StatusCardViewModel? model)
    {
        // The old model is unhooked first, so its changes no longer redraw this card.
        if (_model != null)
        {
            _model.PropertyChanged -= Model_PropertyChanged;
        }

        _model = model;
        if (_model != null)
        {
            _model.PropertyChanged += Model_PropertyChanged;
        }

        Update();
    }

    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties are drawn in code. A null or empty name means that all
        // properties changed, so it redraws as well.
        if (e.PropertyName is nameof(StatusCardViewModel.Symbol) or nameof(StatusCardViewModel.IsPrimaryActionQuiet)
            or nameof(StatusCardViewModel.MoreActions) or null or "")
        {
            Update();
        }
    }

    private void Update()
    {
        (string glyph, string brush) = LookOf(_model?.Symbol ?? StatusCardSymbol.None);
        SymbolGlyph.Text = glyph;
        SymbolGlyph.Visibility = glyph.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A resource reference, so the brush follows a theme switch without a redraw.
        SymbolGlyph.SetResourceReference(TextBlock.ForegroundProperty, brush);
        PrimaryButton.SetResourceReference(StyleProperty, _model?.IsPrimaryActionQuiet == true ? "ButtonStyle" : "AccentButtonStyle");
        // With no model the comparison is false, so the button stays collapsed.
        MoreButton.Visibility = _model?.MoreActions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (_model == null)
        {
            return;
        }

        // The menu is built on each click, so it lists the actions as they are at that moment.
        var menu = new ContextMenu { PlacementTarget = MoreButton, Placement = PlacementMode.Bottom };
        foreach (StatusCardMenuItemViewModel action in _model.MoreActions)
        {
            menu.Items.Add(new MenuItem { Header = action.Text, Command = action.Command });
        }

        menu.IsOpen = true;
    }
}

/// <summary>Visible for a value that is set: not null and, for text, not empty.</summary>
public sealed class StatusCardVisibility : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only null and the empty string hide. Values such as 0 or false still count as set.
        return value is null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
