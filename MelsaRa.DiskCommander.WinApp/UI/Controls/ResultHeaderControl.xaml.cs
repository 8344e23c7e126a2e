using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Upper area of the application window: what this result is about and how it came to be.
/// Shows nothing while there is no page.
/// </summary>
public partial class ResultHeaderControl : UserControl
{
    private ResultPage? _page;

    public ResultHeaderControl()
    {
        InitializeComponent();

        // Background priority keeps the per-second refresh behind input and layout work.
        _clock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => Refresh();
        IsVisibleChanged += (_, _) => UpdateClock();
    }

    public void Show(ResultPage page)
    {
        // The same page again only re-reads its text; unsubscribing and subscribing anew would be
        // wasted work on every repeated call.
        if (ReferenceEquals(_page, page))
        {
            Refresh();
            return;
        }

        // The old page must lose this handler, or its later changes would keep refreshing a header
        // that now describes another page.
        if (_page is not null)
        {
            _page.PropertyChanged -= PageChanged;
        }
        _page = page;
        if (_page is not null)
        {
            _page.PropertyChanged += PageChanged;
        }
        Refresh();
    }

    private void PageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it refreshes as well; other
        // properties leave the header text alone.
        if (e.PropertyName is nameof(ResultPage.Headline) or nameof(ResultPage.Title) or nameof(ResultPage.Terms) or null)
        {
            Refresh();
        }
    }

    /// <summary>Raised when the user wants to search or filter a different place on the same screen.</summary>
    public event EventHandler? ChangeRequested;

    private void Change_Click(object sender, RoutedEventArgs e) => ChangeRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>The page whose text is shown, bound by the window title.</summary>
    public ResultPage? Described => _page;

    /// <summary>
    /// The page description on one line, kind first, terms after that — the same text the
    /// header shows, for putting the current result into the window title.
    /// An analysis page carries a second line with its findings: the size an analysis found,
    /// for example, is useless without knowing how many files it holds, so the title keeps it too.
    /// </summary>
    public string Line
    {
        get
        {
            if (_page is null)
            {
                return string.Empty;
            }

            // An analysis with findings puts its counts in the title; every other page falls back
            // to terms and headline, and with both empty the title stands alone.
            var detail = ShortDetail(_page) ?? Detail(_page);
            return string.IsNullOrEmpty(detail) ? _page.Title : _page.Title + " · " + detail;
        }
    }

    // --- state the page lets the user read without opening Details -------------------

    /// <summary>
    /// The page's terms and headline on one line, either of them alone when the other is empty.
    /// </summary>
    private static string Detail(ResultPage page) => page.Terms.Length == 0
        ? page.Headline
        : page.Headline.Length == 0 ? page.Terms : page.Terms + " · " + page.Headline;

    /// <summary>
    /// An analysis page's second line, or null while the page has no findings to state — which
    /// keeps every other kind, and an analysis still running, to the single line. Only the
    /// figures already at hand: counting the file types here would walk every analyzed file.
    /// </summary>
    private static string? ShortDetail(ResultPage page)
    {
        // All four conditions must hold: an analysis, finished or cleaned, located at a folder,
        // and that folder analyzed; anything else keeps the single line.
        if (page.Kind != ResultKind.Analysis || page.State is not (ResultState.Finished or ResultState.Cleaned)
            || page.Location is not FileObject folder || !folder.IsFolderAnalyzed)
        {
            return null;
        }

        var counts = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Properties.Resources.Result_Head_Analysis,
            MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(folder.FolderSizeOnDisk, 2, true),
            MelsaRa.Shared.Lib.UI.Converter.Converter.PrettyNumberConverter(folder.FileCount));

        var finished = page.FinishedSentence();
        // Without a finished sentence the counts stand alone rather than trailing a separator.
        return finished.Length == 0 ? counts : counts + " · " + finished;
    }

    private void Refresh()
    {
        if (_page is null)
        {
            // Collapsing also stops the clock below, so no timer ticks for a header that shows
            // nothing.
            Visibility = Visibility.Collapsed;
            UpdateClock();
            return;
        }

        Visibility = Visibility.Visible;
        TitleRun.Text = _page.Title;

        // The meta line is secondary information.
        var detail = Detail(_page);
        var shortDetail = ShortDetail(_page);
        MetaRun.Text = shortDetail ?? detail;
        // When the findings take the meta line, the headline is still a hover away.
        HeadLine.ToolTip = shortDetail is null ? null : detail;

        // Changing a search continues on the same results page only when there is a search to change.
        ChangeButton.Visibility = _page.Kind == ResultKind.Search ? Visibility.Visible : Visibility.Collapsed;

        RefreshNote();
        // Called on every refresh because the running state can change with any page update, and
        // the clock must follow it.
        UpdateClock();
    }

    // --- the things a finished result still explains --------------------------------

    /// <summary>Ticks the elapsed time while the result is running, and stops the moment it is not.</summary>
    private readonly DispatcherTimer _clock;

    /// <summary>
    /// Runs only while the page is running and this control is visible: the elapsed time
    /// says nothing while nobody is shown it, and a timer left running refreshes the header
    /// over and over.
    /// </summary>
    private void UpdateClock()
    {
        // Both a running page and a visible control are needed; a null page counts as not running.
        var wanted = _page?.IsRunning == true && IsVisible;
        // Only assigned on a real change, so a running timer is not restarted and its next tick
        // not pushed back by each refresh.
        if (wanted != _clock.IsEnabled) _clock.IsEnabled = wanted;
    }

    /// <summary>
    /// The result's single note. Nothing when there is nothing to hint at.
    /// </summary>
    private void RefreshNote()
    {
        string text = string.Empty;
        string tooltip = string.Empty;
        bool action = false;

        NoteText.Text = text;
        NoteTag.ToolTip = tooltip.Length > 0 ? tooltip : null;
        NoteTag.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoteAction.Visibility = action ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NoteAction_Click(object sender, RoutedEventArgs e)
    {
    }
}
