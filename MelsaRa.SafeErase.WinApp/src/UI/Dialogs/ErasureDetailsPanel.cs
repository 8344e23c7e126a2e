using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.WinApp.UI.Dialogs;

/// <summary>
/// The facts of the erasure record for each disk to be erased: the owner's asset tag and what
/// happens to the disk afterwards. <see cref="Apply"/> writes them to the disks of the task.
/// </summary>
public class ErasureDetailsPanel : StackPanel
{
    /// <summary>The dispositions offered; any other text may be typed.</summary>
    public static readonly string[] Dispositions = ["Reuse", "Resale", "Recycling", "Destruction", "Return"];

    private readonly List<(EraseTargets.DiskTarget Disk, TextBox AssetTag, ComboBox Disposition)> _rows = [];

    public ErasureDetailsPanel(IEnumerable<EraseTargets.DiskTarget> disks, Func<EraseTargets.DiskTarget, string> nameOf)
    {
        Margin = new Thickness(0, 8, 0, 0);
        Children.Add(DialogLayout.Text("Erasure record (optional)", true));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(grid, new TextBlock(), new TextBlock { Text = "Asset tag" }, new TextBlock { Text = "Disposition" });
        foreach (EraseTargets.DiskTarget disk in disks)
        {
            var assetTag = new TextBox { Text = disk.AssetTag ?? string.Empty, Margin = new Thickness(0, 0, 8, 4) };
            var disposition = new ComboBox { IsEditable = true, ItemsSource = Dispositions, Text = disk.Disposition ?? string.Empty, Margin = new Thickness(0, 0, 0, 4) };
            AddRow(grid, new TextBlock { Text = nameOf(disk), TextWrapping = TextWrapping.Wrap, MaxWidth = 220, Margin = new Thickness(0, 0, 8, 4) }, assetTag, disposition);
            _rows.Add((disk, assetTag, disposition));
        }

        Children.Add(grid);
    }

    /// <summary>Writes the typed facts to the panel's disks that the task erases; empty fields clear them.</summary>
    public void Apply(DiskEraseTask task)
    {
        HashSet<EraseTargets.EraseTarget> queued = [.. task.UserSelectedEraseTargets];
        foreach ((EraseTargets.DiskTarget disk, TextBox assetTag, ComboBox disposition) in _rows)
        {
            if (queued.Contains(disk))
            {
                disk.AssetTag = string.IsNullOrWhiteSpace(assetTag.Text) ? null : assetTag.Text.Trim();
                disk.Disposition = string.IsNullOrWhiteSpace(disposition.Text) ? null : disposition.Text.Trim();
            }
        }
    }

    private static void AddRow(Grid grid, UIElement label, UIElement first, UIElement second)
    {
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach ((UIElement element, int column) in new[] { (label, 0), (first, 1), (second, 2) })
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }
}
