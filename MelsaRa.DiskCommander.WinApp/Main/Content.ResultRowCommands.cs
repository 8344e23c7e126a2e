using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic.Results;

namespace MelsaRa.DiskCommander.WinApp.Main;

/// <summary>
/// The result commands of a result row's menu in the pane: the same commands the result toolbar runs
/// on the result in front, here on the row's result.
/// </summary>
public partial class Content
{
    /// <summary>Keeps (saves) a result that is not saved yet.</summary>
    private void KeepResult(ResultPage page)
    {
        if (!page.IsSaved)
            _ = SaveResult(page);
    }

    private void SaveResultAsk(ResultPage page) => _ = SaveResultAs(page);

    /// <summary>Shows the result, then offers its report formats as the toolbar does.</summary>
    private void ExportResultAsk(ResultPage page)
    {
        ShowResult(page);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => DiskCommanderNavigation.OpenReportMenu());
    }

    /// <summary>Shows the result, then offers the results it can be compared with.</summary>
    private void CompareResult(ResultPage page)
    {
        ShowResult(page);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => DiskCommanderNavigation.OpenCompareMenu());
    }

    private void UnloadResult(ResultPage page) => UnloadKeptSnapshot(page);

    private static void LoadKeptAnalysis(FileObject snapshot) => LoadKeptSnapshot(snapshot);
}
