using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Shows a connection test's outcome in a text block: a status icon carrying the result,
/// followed by the result text, in the result's color.
///
/// <para>
/// The status icon is a resource looked up from the text block. Where it is not defined, a plain
/// glyph-prefixed line is shown instead, so status reporting never depends on the resource being
/// present.
/// </para>
/// </summary>
public static class DestinationConnectionStatusView
{
    /// <summary>
    /// Frozen brushes are shared by every text block, and freezing also makes them usable from any
    /// thread.
    /// </summary>
    private static readonly Brush PendingBrush = Frozen(Colors.Gray);
    private static readonly Brush SuccessBrush = Frozen(Color.FromRgb(0x4C, 0xAF, 0x50));
    private static readonly Brush FailureBrush = Frozen(Color.FromRgb(0xF4, 0x43, 0x36));

    /// <summary>
    /// Shows the in-progress line.
    /// </summary>
    public static void ShowTesting(TextBlock? target)
    {
        if (target is null)
        {
            return;
        }

        target.Text = MelsaRa.Shared.Lib.DiskControls.Properties.Resources.BackupDestinations_TestingConnection;
        target.Foreground = PendingBrush;
    }

    /// <summary>
    /// Shows the outcome, led by the colored status icon.
    /// </summary>
    public static void Show(TextBlock? target, DestinationConnectionResult? result)
    {
        if (target is null || result is null)
        {
            return;
        }

        target.Foreground = result.Success ? SuccessBrush : FailureBrush;

        // The keys are resources the text block looks up. A missing key or a non-template value
        // falls back to the glyph line below.
        var iconResourceKey = result.Success ? "Status.Success12" : "Status.Error12";
        if (target.TryFindResource(iconResourceKey) is DataTemplate iconTemplate)
        {
            // The inlines are cleared because the icon and message are added as new inlines.
            // Without this they would append to the previous result.
            target.Inlines.Clear();

            // Not focusable: inside the status text it only renders the template — as a focusable
            // control it would occupy a tab stop on the dialog.
            var icon = new ContentControl
            {
                ContentTemplate = iconTemplate,
                IsTabStop = false,
                Focusable = false,
                Margin = new Thickness(0, 0, 5, 0)
            };

            target.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
            target.Inlines.Add(new Run(result.Message));
        }
        else
        {
            // Setting Text replaces any inlines left by an earlier icon-style result.
            target.Text = (result.Success ? "✓ " : "✗ ") + result.Message;
        }
    }

    /// <summary>
    /// Removes any shown line.
    /// </summary>
    public static void Clear(TextBlock? target)
    {
        if (target is not null)
        {
            // Setting Text also removes icon inlines from an earlier Show.
            target.Text = string.Empty;
        }
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
