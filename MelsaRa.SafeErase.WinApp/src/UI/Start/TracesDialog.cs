using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using UiStrings = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>The "erase traces" dialog: which areas of the plan to erase, each with when it was last erased.</summary>
public class TracesDialog : Window
{
    /// <summary>
    /// Holds a box only for the areas the plan has, in the order they were added.
    /// </summary>
    private readonly Dictionary<TracesArea, CheckBox> _boxes = [];

    /// <summary>
    /// The caller passes now so every area's preselection is judged against the same moment.
    /// </summary>
    public TracesDialog(TracesPlan plan, string methodName, DateTime now)
    {
        DialogLayout.Setup(this, Strings.Status_Action_EraseTraces);
        int interval = SharedConfig.UserSettings.RecommendationIntervalDays;
        var body = new StackPanel { Margin = new Thickness(20), MinWidth = 380, MaxWidth = 520 };
        body.Children.Add(DialogLayout.Text(Strings.Status_Traces_Body_First));

        AddArea(body, plan, TracesArea.BrowserData, Strings.Status_Row_Browser, LastOn(plan.History.BrowserData, Strings.Status_Pill_NeverErased), interval, now);
        AddArea(body, plan, TracesArea.WindowsData, Strings.Status_Row_Windows, LastOn(plan.History.WindowsData, Strings.Status_Pill_NeverErased), interval, now);
        // When the bin's content is unknown the area still shows, with an empty detail line.
        // Counts are grouped by the current culture, e.g. 12345 as "12,345".
        AddArea(body, plan, TracesArea.RecycleBin, Strings.Status_Row_RecycleBin, plan.RecycleBin is { } bin
            ? string.Format(Strings.Quick_RecycleBin_Content, bin.Items.ToString("#,##0"), EraseJobInfo.FormatSize(bin.Bytes))
            : string.Empty, interval, now);
        AddArea(body, plan, TracesArea.FreeSpace, Strings.Status_Row_FreeSpace,
            string.Join(", ", plan.FreeSpaceDrives.Select(drive => drive.DisplayName)), interval, now);

        body.Children.Add(DialogLayout.Text("Method: " + methodName));

        // Setting DialogResult closes a window shown with ShowDialog; read Selection afterwards.
        var start = DialogLayout.Button(Strings.Status_Action_EraseTraces, (_, _) => DialogResult = true, true);
        var cancel = DialogLayout.Button(UiStrings.Button_Cancel, (_, _) => DialogResult = false, false, true);
        Content = DialogLayout.Frame(body, start, cancel);
    }

    /// <summary>The areas ticked when the dialog was confirmed.</summary>
    public IReadOnlyCollection<TracesArea> Selection => [.. _boxes.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key)];

    private void AddArea(Panel body, TracesPlan plan, TracesArea area, string label, string detail, int interval, DateTime now)
    {
        // Areas with nothing to erase get no box, so they can never be selected.
        if (!plan.Has(area))
        {
            return;
        }

        var box = new CheckBox
        {
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap },
                },
            },
            IsChecked = plan.IsPreselected(area, interval, now),
            Margin = new Thickness(0, 0, 0, 8),
        };
        _boxes[area] = box;
        body.Children.Add(box);
    }

    /// <summary>
    /// "d" is the current culture's short date.
    /// </summary>
    private static string LastOn(DateTime? last, string never) =>
        last is { } time ? string.Format(Strings.Status_Detail_LastOn, time.ToString("d")) : never;
}
