using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelsaRa.DiskCommander.WinApp.Logic.Export;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Main;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic;

public sealed class ExportCommands
{
    private readonly Content _shell;

    public ExportCommands(Content shell) => _shell = shell;

    internal void Menu_ExportCsv_OnClick(object sender, RoutedEventArgs e)
    {
        DataGrid? dataGrid = FindDataGridForMenuItem(sender as MenuItem);

        if (dataGrid == null)
        {
            Logging.Internals.Log?.Debug("Menu_ExportCsv_OnClick: no DataGrid resolved for the menu item");

            return;
        }

        ExportDataGridAsCsv(dataGrid);
    }

    public void ExportDataGridAsCsv(DataGrid dataGrid)
    {
        try
        {
            // A found-duplicates page holds its groups in its view model, not in the grid.
            // Take the groups when this exact grid is showing them, so the copy matches the
            // user's expansion; on a non-visible page they are emitted whole.
            (IReadOnlyList<DuplicateGroupVM> Groups, ISet<FileObject>? Visible)? duplicateExport = DuplicateGroupsOf(dataGrid);

            // Operator precedence makes this (no duplicate groups and an empty grid) OR (the
            // visible duplicate grid filters out every row). A duplicate page with groups but zero
            // grid items still goes ahead when the grid is hidden, since Visible is then null.
            if (duplicateExport == null && dataGrid.Items.Count == 0 || duplicateExport?.Visible is { Count: 0 })
            {
                MessageBoxEx.Show(Properties.Resources.CsvExport_NothingToExport_Message, Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Information);

                return;
            }

            SaveFileDialog dialog = new()
            {
                Title = Properties.Resources.CsvExport_FileDialog_Title,
                FileName = DataGridCsvExporter.BuildSuggestedFileName(duplicateExport == null ? GetCsvExportPageTitle(dataGrid) : DuplicatesTitle() ?? GetCsvExportPageTitle(dataGrid), "csv"),
                DefaultExt = "csv",
                Filter = Properties.Resources.CsvExport_FileDialog_Filter,
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
                return;

            // The duplicates exporter reports its result in the same ExportResult shape as the
            // grid exporter, so the log line below serves both.
            DataGridCsvExporter.ExportResult result = duplicateExport is { } found
                ? DuplicatesCsvExporter.Export(found.Groups, dialog.FileName, found.Visible)
                : DataGridCsvExporter.Export(dataGrid, dialog.FileName);

            Logging.Internals.Log?.Info("Exported {0} rows and {1} columns to '{2}'", result.RowCount, result.ColumnCount, dialog.FileName);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error(nameof(ExportDataGridAsCsv), ex);

            MessageBoxEx.Show(string.Format(Properties.Resources.CsvExport_Error_Message, ex.Message), Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string? DuplicatesTitle()
    {
        // The CSV's file name leads with it when the page is a found-duplicates one.
        string? scopeName = _shell.DuplicatesWizardControlIfBuilt?.ViewModel.SearchedScopeName;

        // Gives "<crumb> · <scope>", for example "Duplicates · D:\Photos". It returns null for an
        // empty or missing scope, so the caller can fall back.
        return scopeName is { Length: > 0 } ? Properties.Resources.Crumb_Duplicates + " · " + scopeName : null;
    }

    /// <summary>
    /// The duplicate groups a grid is showing, with the grid's own rows when it is visible
    /// — or null for any other grid. An empty view model is left out, so a last result's
    /// still-bound grid cannot leak into a fresh page's report.
    /// </summary>
    internal (IReadOnlyList<DuplicateGroupVM> Groups, ISet<FileObject>? Visible)? DuplicateGroupsOf(DataGrid dataGrid)
    {
        DuplicatesWizardControl? control = _shell.DuplicatesWizardControlIfBuilt;

        // An empty group list counts as "not a duplicates grid". This keeps a grid still bound to
        // an earlier result from exporting stale groups.
        if (control == null || control.ResultsListControl.DataGrid != dataGrid || control.ViewModel.Groups.Count == 0)
            return null;

        // Reference equality, so the set holds the exact row objects the grid shows, and filtering
        // matches on identity rather than on any equality a FileObject may define.
        ISet<FileObject>? visible = dataGrid.IsVisible
            ? new HashSet<FileObject>(dataGrid.Items.OfType<FileObject>(), ReferenceEqualityComparer.Instance)
            : null;

        return (control.ViewModel.Groups, visible);
    }

    public void ExportResultAsReport(DataGrid dataGrid, ResultPage? page, ReportFormat format = ReportFormat.Html)
    {
        // The edition gate is checked before any dialog, so a blocked PDF request shows no save
        // prompt.
        if (format == ReportFormat.Pdf && Licensing.FeatureGate.BlockedInFreeEdition(Licensing.PremiumFeature.PdfReports))
            return;

        try
        {
            if (dataGrid.Items.Count == 0)
            {
                MessageBoxEx.Show(Properties.Resources.CsvExport_NothingToExport_Message, Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Information);

                return;
            }

            // The title falls back from the page, to the grid's page header, to the application
            // name, so it is never null.
            string title = page?.Title ?? GetCsvExportPageTitle(dataGrid) ?? Properties.Resources.ApplicationName;
            string? path = AskReportPath(title, format);

            if (path == null)
                return;

            ResultReport report;

            // A found-duplicates page is read from its view model's groups rather than the
            // grid's rows, so the file matches the user's expansion — or the whole list, on a
            // page behind another tab.
            if (DuplicateGroupsOf(dataGrid) is { } groups)
            {
                report = ResultReportWriter.BuildFromDuplicates(
                    groups.Groups, groups.Visible,
                    title,
                    page?.Summary ?? string.Empty,
                    page?.Where ?? _shell.SelectedFolder?.FullName ?? string.Empty,
                    DescribeTerms(page),
                    page?.Finished);
            }
            else
            {
                report = ResultReportWriter.BuildFrom(
                    dataGrid,
                    title,
                    page?.Summary ?? string.Empty,
                    page?.Where ?? _shell.SelectedFolder?.FullName ?? string.Empty,
                    DescribeTerms(page),
                    page?.Finished);
            }

            // Keep the panel responsive on big trees — the write, PDF included, runs off the UI thread.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (format == ReportFormat.Pdf)
                        ResultReportWriter.WritePdf(path, report);
                    else
                        ResultReportWriter.WriteHtml(path, report);

                    Logging.Internals.Log?.Info("Wrote a report of {0} rows to '{1}'", report.Rows.Count, path);

                    // ReportWritten touches the page and the status bar, so it must run on the
                    // dispatcher, not on the worker thread.
                    _shell.Dispatcher.BeginInvoke(() => ReportWritten(page, path));
                }
                catch (Exception ex)
                {
                    ReportFailed(ex);
                }
            });
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error(nameof(ExportResultAsReport), ex);

            MessageBoxEx.Show(string.Format(Properties.Resources.CsvExport_Error_Message, ex.Message), Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the space report of an analyzed tree. A tree that has been analyzed is written at
    /// once; one that has not is analyzed first and the report written once that is done, so
    /// the click is not lost behind the wait.
    /// </summary>
    public void WriteSpaceReport(FileObject place, ReportFormat format)
    {
        if (place == null)
            return;

        if (format == ReportFormat.Pdf && Licensing.FeatureGate.BlockedInFreeEdition(Licensing.PremiumFeature.PdfReports))
            return;

        // The status-bar display name is preferred; the raw name is used when it is empty, and an
        // empty string when both are missing.
        string name = string.IsNullOrEmpty(place.GetDisplayNameForStatusBar()) ? place.Name ?? string.Empty : place.GetDisplayNameForStatusBar();
        string title = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Space_Title, name);

        // The path is asked for before any analysis is started, so cancelling the dialog costs
        // nothing.
        if (AskReportPath(title, format) is not { } path)
            return;

        ResultRegistry? registry = Main.MainWindow.Instance?.Results;

        // An already analyzed folder is written at once, using its registered analysis page if
        // there is one; that page may be null.
        if (place.IsFolderAnalyzed)
        {
            WriteSpaceReportNow(place, format, path, registry?.FindAbout(Navigation.ResultKind.Analysis, place));

            return;
        }

        _shell.RunVerbOn(place, Navigation.ResultKind.Analysis);

        // The verb above is expected to have registered an analysis page for this place. If the
        // registry has none, the report is silently dropped; the path the user chose is not
        // written.
        if (registry?.FindAbout(Navigation.ResultKind.Analysis, place) is not { } analysis)
            return;

        _shell.StatusBarControl?.ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_WaitingForAnalysis, name));

        PropertyChangedEventHandler? handler = null;

        // The handler is declared first and assigned after so the lambda can unsubscribe itself.
        // It ignores every property other than State and every running state, so a page that is
        // still going leaves it attached.
        handler = (_, e) =>
        {
            if (e.PropertyName != nameof(ResultPage.State) || analysis.IsRunning)
                return;

            // Unhook before dispatching, so a later State change cannot write the report a second
            // time.
            analysis.PropertyChanged -= handler;

            _shell.Dispatcher.BeginInvoke(() =>
            {
                // The write happens only when the analysis finished and the folder now counts as
                // analyzed. Any other end, such as a cancelled run, only leaves a note in the
                // status bar.
                if (analysis.State == ResultState.Finished && place.IsFolderAnalyzed)
                    WriteSpaceReportNow(place, format, path, analysis);
                else
                    _shell.StatusBarControl?.ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_NotWritten_Cancelled, name));
            });
        };

        analysis.PropertyChanged += handler;
    }

    private void WriteSpaceReportNow(FileObject place, ReportFormat format, string path, ResultPage? analysis)
    {
        // The passes are gathered on the UI thread before the task starts; only building and
        // writing the report run off it.
        SpaceReportPasses passes = new(analysis?.Finished, Dialogs.DuplicatesWindow.FoundOn(place));

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                SpaceReport report = SpaceReportWriter.Build(place, passes);

                SpaceReportWriter.Write(path, report, format);

                Logging.Internals.Log?.Info("Wrote a {0} space report of '{1}' to '{2}'", format, place.FullPath, path);

                _shell.Dispatcher.BeginInvoke(() => ReportWritten(analysis, path));
            }
            catch (Exception ex)
            {
                ReportFailed(ex);
            }
        });
    }

    /// <summary>The file extension a report format writes.</summary>
    internal static string ExtensionOf(Logic.Export.ReportFormat format) => format switch
    {
        ReportFormat.Pdf => "pdf",
        ReportFormat.Csv => "csv",
        _ => "html",
    };

    private static string? AskReportPath(string title, ReportFormat format)
    {
        SaveFileDialog dialog = new()
        {
            Title = format == ReportFormat.Csv ? Properties.Resources.CsvExport_FileDialog_Title : Properties.Resources.Report_FileDialog_Title,
            FileName = DataGridCsvExporter.BuildSuggestedFileName(title, ExtensionOf(format)),
            DefaultExt = ExtensionOf(format),
            Filter = format switch
            {
                ReportFormat.Pdf => Properties.Resources.Report_Pdf_FileDialog_Filter,
                ReportFormat.Csv => Properties.Resources.CsvExport_FileDialog_Filter,
                _ => Properties.Resources.Report_FileDialog_Filter
            },
            AddExtension = true,
            OverwritePrompt = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Records a written report against its page and confirms it in the status bar.
    /// </summary>
    private void ReportWritten(ResultPage? page, string path)
    {
        // The timestamp is stamped only when the report came from a page; a space report with no
        // analysis page just gets the status note.
        if (page != null)
            page.ReportWritten = DateTimeOffset.Now;

        _shell.StatusBarControl?.ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Written, path));
    }

    /// <summary>A report write can fail off the UI thread — log it, show the same error dialog the CSV export raises.</summary>
    private void ReportFailed(Exception ex)
    {
        Logging.Internals.Log?.Error("Report", ex);

        _shell.Dispatcher.BeginInvoke(() =>
            MessageBoxEx.Show(string.Format(Properties.Resources.CsvExport_Error_Message, ex.Message), Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Error));
    }

    /// <summary>
    /// The image export's subject: the displayed 2D analysis view, or null when the current
    /// page holds no analysis control.
    /// </summary>
    internal FrameworkElement? ExportableVisual =>
        _shell.CurrentDestination is Navigation.ResultDestination result && result.Kind == Navigation.ResultKind.Analysis
            ? result.Lens switch
            {
                Navigation.AnalysisLens.Sunburst => _shell.SunburstControl,
                Navigation.AnalysisLens.TreeMap => _shell.TreeMapControl,
                _ => null
            }
            : null;

    public void ExportVisualAsPng(FrameworkElement visual, string title)
    {
        try
        {
            // The size comes from the rendered layout size at 96 DPI, so a 640.4×480.6 view
            // becomes a 640×481 image. A collapsed or unmeasured view rounds to 0 and stops before
            // any dialog opens.
            int pixelWidth = (int)Math.Round(visual.ActualWidth);
            int pixelHeight = (int)Math.Round(visual.ActualHeight);

            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                MessageBoxEx.Show(Properties.Resources.CsvExport_NothingToExport_Message, Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Information);

                return;
            }

            SaveFileDialog dialog = new()
            {
                Title = Properties.Resources.Png_FileDialog_Title,
                FileName = DataGridCsvExporter.BuildSuggestedFileName(title, "png"),
                DefaultExt = "png",
                Filter = Properties.Resources.Png_FileDialog_Filter,
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
                return;

            // At 96 DPI one device-independent unit is one pixel, which matches the sizes computed
            // above.
            RenderTargetBitmap bitmap = new(pixelWidth, pixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

            bitmap.Render(visual);

            PngBitmapEncoder encoder = new();

            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using FileStream fs = File.Create(dialog.FileName);

            encoder.Save(fs);

            Logging.Internals.Log?.Info("Wrote a {0}x{1} image to '{2}'", pixelWidth, pixelHeight, dialog.FileName);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error(nameof(ExportVisualAsPng), ex);

            MessageBoxEx.Show(string.Format(Properties.Resources.CsvExport_Error_Message, ex.Message), Properties.Resources.CsvExport_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The report's query lines: the page's search key, when it has one.
    /// </summary>
    private static List<string> DescribeTerms(ResultPage? page)
    {
        List<string> lines = new();

        if (page == null)
            return lines;

        // Only a non-empty search key becomes a query line; the result may be an empty list.
        if (page.Parameters.Key.Length > 0)
            lines.Add(page.Parameters.Key);

        return lines;
    }

    private static string? GetCsvExportPageTitle(DataGrid dataGrid)
    {
        UserControl? userControl = FindAncestor<UserControl>(dataGrid);
        // The header is looked for under the nearest enclosing UserControl, so a grid with no such
        // ancestor gets a null title.
        MainControlHeader? header = userControl != null ? FindDescendant<MainControlHeader>(userControl) : null;

        return header?.Title;
    }

    /// <summary>Depth-first search for the first descendant of <typeparamref name="T"/> in the visual tree.</summary>
    private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);

            // The node itself is checked before its subtree, so the first match in pre-order wins.
            if (child is T typed)
                return typed;

            T? deeper = FindDescendant<T>(child);

            if (deeper != null)
                return deeper;
        }

        return null;
    }

    private static DataGrid? FindDataGridForMenuItem(MenuItem? menuItem)
    {
        if (menuItem == null)
            return null;

        // Walk up the logical tree from the clicked item; for a grid-owned context menu, its
        // PlacementTarget is the DataGrid.
        for (DependencyObject? current = menuItem; current != null; )
        {
            // The first ContextMenu found ends the walk. When its target is not the grid itself,
            // for example a cell, the walk goes on up from that target.
            if (current is ContextMenu menu)
                return menu.PlacementTarget as DataGrid ?? FindAncestor<DataGrid>(menu.PlacementTarget);

            // FrameworkElement.Parent is tried first. Popup content has no visual link to the
            // grid, so the logical parent and then the visual parent act as fallbacks.
            current = current is FrameworkElement { Parent: not null } fe
                ? fe.Parent
                : LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>Walks up from <paramref name="start"/> (visual tree, falling back to the logical tree for overlay subtrees) and returns the first ancestor of type <typeparamref name="T"/> — or null.</summary>
    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (DependencyObject? current = start; current != null; )
        {
            if (current is T typed)
                return typed;

            // TemplatedParent is followed first, so parts inside a control template reach the
            // control that owns them. Otherwise the visual parent is used, then the logical parent
            // for subtrees outside the visual tree.
            current = current is FrameworkElement { TemplatedParent: not null } fe
                ? fe.TemplatedParent
                : VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
