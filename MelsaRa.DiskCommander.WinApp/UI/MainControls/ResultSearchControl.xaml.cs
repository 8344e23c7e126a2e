using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
  /// <summary>
  /// The view that searches the rows of every open result at once. Show runs ResultRowSearch over the registry's results and lists the hits.
  /// </summary>
  public partial class ResultSearchControl : UserControl
  {
    public ResultSearchControl()
    {
      InitializeComponent();

      DataGrid.ItemsSource = Hits;
      UpdateVisuals();
    }

    /// <summary>
    /// Switches the view to show the hits for term, searched over every result in the registry.
    /// </summary>
    internal void Show(string term)
    {
      // A null term is treated as empty, which shows the ready card rather than searching.
      _term = term ?? string.Empty;

      Hits.Clear();
      _truncated = false;
      _searchedResults = 0;
      _examinedRows = 0;

      ResultRegistry? registry = MainWindow.Instance?.Results;

      // With no main window, registry or content, the hits stay cleared and the counters stay
      // zero, so the no-results or ready card appears.
      if (registry is not null && MainWindow.Instance?.DiskCommanderContent is { } content)
      {
        // Free-up-space passes first, then every other result.
        List<ResultPage> roots = SpacePasses(registry).Concat(registry.Results.Where(r => !FreeUpSpace.IsPass(r.Kind))).ToList();

        _searchedResults = roots.Count;
        // Detaching the grid avoids a collection-changed refresh for each added hit; it is
        // reattached once all are in.
        DataGrid.ItemsSource = null;  // no observers while the hits are added

        var collected = ResultRowSearch.Collect(roots, content.RowsOfResult, _term, out bool truncated, out int examinedRows);

        foreach (ResultRowHit hit in collected)
          Hits.Add(hit);

        // Kept so the summary can switch to the truncated wording when the cap was hit.
        _truncated = truncated;
        _examinedRows = examinedRows;
        DataGrid.ItemsSource = Hits;
      }

      UpdateVisuals();
    }

    // The results that are free-up-space passes.
    static List<ResultPage> SpacePasses(ResultRegistry registry)
    {
      return registry.Results.Where(r => FreeUpSpace.IsPass(r.Kind)).ToList();
    }

    void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (DataGrid.SelectedItem is ResultRowHit hit)
        MainWindow.Instance?.DiskCommanderContent?.ShowResult(hit.Result);
    }

    void UpdateVisuals()
    {
      // The constructor can run this before the XAML parts resolve; StatePanel stands for all
      // named elements.
      if (StatePanel is null)  // the named elements are not connected yet
        return;

      System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;

      bool hasRows = Hits.Count > 0;

      DataGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
      SummaryNote.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
      SummaryNote.Text = hasRows ? string.Format(culture, _truncated ? MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_Summary_Truncated : MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_Summary, Hits.Count, _searchedResults) : string.Empty;

      (string Title, string Text) state = StateCardFor(culture);

      // An empty title means hits are shown, so the card is hidden and the grid takes the shared
      // row.
      StatePanel.Visibility = state.Title.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
      StateTitle.Text = state.Title;
      StateText.Text = state.Text;
    }

    (string Title, string Text) StateCardFor(System.Globalization.CultureInfo culture)
    {
      if (Hits.Count > 0)
        return (string.Empty, string.Empty);
      if (_term.Length == 0)
        return (MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_Ready_Title, MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_Ready_Text);
      // Distinguishes nothing-to-search from searched-but-no-match: no results or no rows examined
      // gives the no-results card, not the empty one naming the term.
      if (_searchedResults == 0 || _examinedRows == 0)
        return (MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_NoResults_Title, MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_NoResults_Text);

      return (MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_Empty_Title, string.Format(culture, MelsaRa.DiskCommander.WinApp.Properties.Resources.ResultSearch_Empty_Text, _term));
    }

    // Whether the search stopped at its cap before taking every hit.
    bool _truncated = false;

    readonly ObservableCollection<ResultRowHit> Hits = new ();

    string _term = string.Empty;
    int _searchedResults = 0;
    int _examinedRows = 0;
  }
}
