/*
 * Code-behind for the view that compares two saved analyses. A button opens a selection dialog,
 * and when the user confirms two analyses, PerformComparison hands them to the view model, runs
 * the comparison, and copies its results into dependency properties that the XAML binds to. It
 * also points the grid at the result collection. The show-only-changes checkbox updates the same
 * view model flag and recounts. Both paths end by asking the main window, if one exists, to
 * refresh its status bar.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.UI.Dialogs;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls;

public partial class AnalysisComparisonControl : UserControl
{
    /// <summary>
    /// Created once in the constructor and kept for the life of the control, so later comparisons
    /// overwrite the earlier ones on the same instance.
    /// </summary>
    private AnalysisComparisonVM _viewModel;

    public AnalysisComparisonControl()
    {
        InitializeComponent();
        _viewModel = new AnalysisComparisonVM();
    }

    // Properties for UI binding (must be DependencyProperty)
    public static readonly DependencyProperty HasComparisonProperty =
        DependencyProperty.Register(nameof(HasComparison), typeof(bool), typeof(AnalysisComparisonControl),
            new PropertyMetadata(false));

    public bool HasComparison
    {
        get => (bool)GetValue(HasComparisonProperty);
        set => SetValue(HasComparisonProperty, value);
    }

    /// <summary>
    /// These are dependency properties so that bindings in XAML see each change. The defaults
    /// (false, 0, empty string, null) describe the state before any comparison has run.
    /// </summary>
    public static readonly DependencyProperty ItemsCountProperty =
        DependencyProperty.Register(nameof(ItemsCount), typeof(int), typeof(AnalysisComparisonControl), 
            new PropertyMetadata(0));

    public int ItemsCount 
    { 
        get => (int)GetValue(ItemsCountProperty); 
        set => SetValue(ItemsCountProperty, value); 
    }

    // Header properties
    public static readonly DependencyProperty Analysis1NameProperty =
        DependencyProperty.Register(nameof(Analysis1Name), typeof(string), typeof(AnalysisComparisonControl), new PropertyMetadata(string.Empty));

    public string Analysis1Name
    {
        get => (string)GetValue(Analysis1NameProperty);
        set => SetValue(Analysis1NameProperty, value);
    }

    public static readonly DependencyProperty Analysis2NameProperty =
        DependencyProperty.Register(nameof(Analysis2Name), typeof(string), typeof(AnalysisComparisonControl), new PropertyMetadata(string.Empty));

    public string Analysis2Name
    {
        get => (string)GetValue(Analysis2NameProperty);
        set => SetValue(Analysis2NameProperty, value);
    }

    public static readonly DependencyProperty Analysis1DateProperty =
        DependencyProperty.Register(nameof(Analysis1Date), typeof(DateTime?), typeof(AnalysisComparisonControl), new PropertyMetadata(null));

    public DateTime? Analysis1Date
    {
        get => (DateTime?)GetValue(Analysis1DateProperty);
        set => SetValue(Analysis1DateProperty, value);
    }

    public static readonly DependencyProperty Analysis2DateProperty =
        DependencyProperty.Register(nameof(Analysis2Date), typeof(DateTime?), typeof(AnalysisComparisonControl), new PropertyMetadata(null));

    public DateTime? Analysis2Date
    {
        get => (DateTime?)GetValue(Analysis2DateProperty);
        set => SetValue(Analysis2DateProperty, value);
    }

    // Event handlers

    private void SelectAnalysesButton_Click(object sender, RoutedEventArgs e)
    {
        // Show comparison selection dialog
        var dialog = new ComparisonDialog
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog returns a nullable bool, and only an explicit true counts. A confirmed dialog
        // that lacks either selection is ignored, so the comparison always gets two analyses.
        if (dialog.ShowDialog() == true && dialog.SelectedAnalysis1 != null && dialog.SelectedAnalysis2 != null)
        {
            PerformComparison(dialog.SelectedAnalysis1, dialog.SelectedAnalysis2);
        }
    }

    private void PerformComparison(FileObject analysis1, FileObject analysis2)
    {
        // Nothing to compare without a view model
        if (_viewModel == null)
        {
            return;
        }

        // Set parameters
        _viewModel.Analysis1 = analysis1;
        _viewModel.Analysis2 = analysis2;
        // Any result other than an explicit false turns the filter on, including null if the
        // lookup returns a nullable value. The flag must be set before CompareAnalyses so the
        // comparison sees it.
        _viewModel.ShowOnlyChanges = MainControlHeader.IsChecked("ShowOnlyChangesCheckBox") != false;

        // Perform comparison
        _viewModel.CompareAnalyses();

        // Update UI
        HasComparison = true;
        // These values are read only after CompareAnalyses, so the header and count show the new
        // results rather than those of the previous run.
        ItemsCount = _viewModel.ComparisonItems.Count;
        Analysis1Name = _viewModel.Analysis1Name;
        Analysis2Name = _viewModel.Analysis2Name;
        Analysis1Date = _viewModel.Analysis1Date;
        Analysis2Date = _viewModel.Analysis2Date;

        // The grid is bound to the view model's collection object itself. Later filter changes do
        // not reassign ItemsSource, so what the grid shows depends on that collection.
        DataGrid.ItemsSource = _viewModel.ComparisonItems;

        // Update status bar
        MainWindow.Instance?.UpdateStatusBar();
    }

    /// <summary>
    /// Repeats the checkbox read used in PerformComparison so the two stay consistent. It recounts
    /// the items but does not rerun the comparison or rebind the grid.
    /// </summary>
    private void ShowOnlyChangesCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.ShowOnlyChanges = MainControlHeader.IsChecked("ShowOnlyChangesCheckBox") != false;

            // The count is reread after the flag changes, so it reflects whatever filtering the
            // view model applies.
            ItemsCount = _viewModel.ComparisonItems.Count;

            // Update status bar
            MainWindow.Instance?.UpdateStatusBar();
        }
    }

    private void Menu_SnapshotComparison_DropDownOpening(object sender, RoutedEventArgs e)
    {
    }
}
