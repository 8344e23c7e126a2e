/*
 * Lists the analysis pages returned by a callback in a WPF popup. Neighbouring running and waiting
 * pages are grouped under headings, every row has show and cancel links, and waiting rows also get
 * earlier/later arrows. Show places the popup above an anchor and builds the rows, and a
 * background dispatcher timer rebuilds them every second while the popup is open. Every action
 * goes through the constructor's delegates and is followed by a rebuild from a fresh list, so no
 * row or button outlives a refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using MelsaRa.DiskCommander.WinApp.Logic.Results;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// The Runs button's popup: the analyses in progress and the waiting ones, each band under its
/// own heading. Every row can be shown or cancelled; waiting rows can be moved earlier or later.
/// </summary>
internal sealed class RunsPopup : System.Windows.Controls.Primitives.Popup
{
    // The rows are rebuilt once a second while the popup is open.
    private static readonly System.TimeSpan RefreshInterval = System.TimeSpan.FromSeconds(1);

    /// <summary>
    /// Called on every rebuild; the order of the returned list is the display order, and the
    /// headings are derived from it.
    /// </summary>
    private readonly System.Func<System.Collections.Generic.IReadOnlyList<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage>> _runs;
    private readonly System.Action<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage> _show;
    private readonly System.Action<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage> _cancel;
    /// <summary>
    /// Receives a page and a step of -1 (earlier) or +1 (later); only a true result triggers an
    /// immediate rebuild.
    /// </summary>
    private readonly System.Func<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage, int, bool> _move;
    /// <summary>
    /// Consulted only while a row is built, so an arrow's enabled state is as fresh as the last
    /// rebuild.
    /// </summary>
    private readonly System.Func<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage, int, bool> _canMove;
    private readonly System.Windows.Threading.DispatcherTimer _refresh;
    /// <summary>
    /// Sits inside the scroll viewer; Fill clears and refills it, so the popup holds no other
    /// per-row state.
    /// </summary>
    private readonly System.Windows.Controls.StackPanel _rows = new();

    /// <summary>The runs on display, in the order they were supplied.</summary>
    internal System.Collections.Generic.IReadOnlyList<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage>
        Shown { get; private set; } = System.Array.Empty<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage>();

    internal RunsPopup(
        System.Func<System.Collections.Generic.IReadOnlyList<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage>> runs,
        System.Action<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage> show,
        System.Action<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage> cancel,
        System.Func<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage, int, bool> move,
        System.Func<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage, int, bool> canMove)
    {
        _runs = runs;
        _show = show;
        _cancel = cancel;
        _move = move;
        _canMove = canMove;
        // Clicking outside closes the popup, which raises Closed and stops the refresh timer.
        StaysOpen = false;
        AllowsTransparency = true;
        // Opens above PlacementTarget, which Show sets before opening.
        Placement = System.Windows.Controls.Primitives.PlacementMode.Top;

        System.Windows.Controls.Border border = new()
        {
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(12, 8, 12, 8),
            MinWidth = 320,
            MaxWidth = 520,
            SnapsToDevicePixels = true,
            Child = new System.Windows.Controls.ScrollViewer
            {
                MaxHeight = 420,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = _rows
            }
        };
        // Resource references rather than fixed values, so the colours and corner radius follow
        // whatever the resource keys resolve to at run time.
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, System.Windows.SystemColors.WindowBrushKey);
        border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "CardStrokeBrush");
        border.SetResourceReference(System.Windows.Controls.Border.CornerRadiusProperty, "MenuCornerRadius");
        border.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextPrimaryBrush");
        base.Child = border;

        // Background priority lets input and rendering run before a rebuild.
        _refresh = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = RefreshInterval
        };
        // A tick is skipped while a row button holds keyboard focus or a pressed mouse button, so
        // rebuilding does not take focus away or drop a click in progress.
        _refresh.Tick += (_, _) =>
        {
            // A pressed button holds mouse capture; replacing it mid-press would discard it before
            // its Click could fire.
            if (!_rows.IsKeyboardFocusWithin && System.Windows.Input.Mouse.Captured is not System.Windows.Controls.Primitives.ButtonBase)
                Fill();
        };
        // The timer runs only while the popup is open, so a closed popup does no refresh work.
        Opened += (_, _) => _refresh.Start();
        Closed += (_, _) => _refresh.Stop();
    }

    internal void Show(System.Windows.UIElement anchor)
    {
        PlacementTarget = anchor;
        // Rows are built before opening so the popup measures and shows current data; the first
        // timer tick comes one interval later.
        Fill();
        IsOpen = true;
    }

    /// <summary>The name shown for one analysis - the title of its page.</summary>
    internal static string NameOf(MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage page) => page.Title;

    private void Fill()
    {
        System.Collections.Generic.IReadOnlyList<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage> runs = _runs();
        // Updated on each rebuild, including an empty one, so it always matches what is drawn.
        Shown = runs;
        _rows.Children.Clear();
        if (runs.Count == 0)
        {
            _rows.Children.Add(Muted(MelsaRa.DiskCommander.WinApp.Properties.Resources.Runs_None));
            return;
        }
        // A heading wherever the list changes between running and waiting runs.
        bool? current = null;
        foreach (MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage page in runs)
        {
            if (current != page.IsRunning)
            {
                _rows.Children.Add(Heading(
                    page.IsRunning
                        ? MelsaRa.DiskCommander.WinApp.Properties.Resources.Runs_Running
                        : MelsaRa.DiskCommander.WinApp.Properties.Resources.Result_Waiting,
                    current is null));
                current = page.IsRunning;
            }
            _rows.Children.Add(Row(page));
        }
    }

    /// <summary>
    /// Columns: 0 holds the name and status and takes the remaining width, 1 and 2 the arrows, 3
    /// Show, 4 Cancel; the name panel has no column set, so it lands in column 0.
    /// </summary>
    private System.Windows.UIElement Row(MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage page)
    {
        System.Windows.Controls.Grid grid = new() { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        System.Windows.Controls.StackPanel name = new();
        name.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = NameOf(page),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        });
        // The status line appears only for running pages with non-empty status text.
        if (page.IsRunning && page.StatusText.Length > 0)
            name.Children.Add(Muted(page.StatusText));
        grid.Children.Add(name);

        // Running rows get no arrows; their Auto columns 1 and 2 then take no width.
        if (!page.IsRunning)
        {
            grid.Children.Add(Arrow("▲", MelsaRa.DiskCommander.WinApp.Properties.Resources.Runs_Earlier, page, -1, 1));
            grid.Children.Add(Arrow("▼", MelsaRa.DiskCommander.WinApp.Properties.Resources.Runs_Later, page, +1, 2));
        }

        System.Windows.Controls.Button show = Link(MelsaRa.DiskCommander.WinApp.Properties.Resources.Runs_Show, () =>
        {
            // The popup closes before the page is shown.
            IsOpen = false;
            _show(page);
        });
        show.Margin = new System.Windows.Thickness(16, 0, 0, 0);
        System.Windows.Controls.Grid.SetColumn(show, 3);
        grid.Children.Add(show);

        System.Windows.Controls.Button cancel = Link(MelsaRa.DiskCommander.WinApp.Properties.Resources.Result_Cancel, () =>
        {
            // Rebuilt at once rather than on the next tick, which the timer may skip while this
            // button keeps keyboard focus.
            _cancel(page);
            Fill();
        });
        cancel.Margin = new System.Windows.Thickness(12, 0, 0, 0);
        System.Windows.Controls.Grid.SetColumn(cancel, 4);
        grid.Children.Add(cancel);

        return grid;
    }

    private System.Windows.Controls.Button Arrow(string glyph, string tip, MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage page, int by, int column)
    {
        System.Windows.Controls.Button button = Link(glyph, () =>
        {
            // A false result leaves the rows untouched.
            if (_move(page, by))
                Fill();
        });
        button.ToolTip = tip;
        // A 12 gap separates the first arrow from the name column; 6 separates the two arrows.
        button.Margin = new System.Windows.Thickness(column == 1 ? 12 : 6, 0, 0, 0);
        button.IsEnabled = _canMove(page, by);
        // Disabled arrows are dimmed to 0.35 opacity. The tooltip text doubles as the automation
        // name, since the glyph alone gives assistive tools no readable label.
        button.Opacity = button.IsEnabled ? 1 : 0.35;
        AutomationProperties.SetName(button, tip);
        System.Windows.Controls.Grid.SetColumn(button, column);
        return button;
    }

    private static System.Windows.Controls.Button Link(string text, System.Action click)
    {
        System.Windows.Controls.Button button = new()
        {
            Content = text,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Looked up by key, so the look comes from whichever style the resources supply.
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "LinkButtonStyle");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Only the first heading has no top margin; later ones get 8 to separate the bands.
    /// </summary>
    private static System.Windows.Controls.TextBlock Heading(string text, bool first) =>
        new()
        {
            Text = text,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, first ? 0 : 8, 0, 2)
        };

    /// <summary>
    /// Used for both the empty-list message and the running pages' status lines, trimmed with an
    /// ellipsis when too wide.
    /// </summary>
    private static System.Windows.Controls.TextBlock Muted(string text)
    {
        System.Windows.Controls.TextBlock block = new() { Text = text, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
        block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
        return block;
    }
}
