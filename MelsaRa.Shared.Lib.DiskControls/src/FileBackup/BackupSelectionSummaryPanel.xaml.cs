/*
 * Filters the given sources to those whose Selected is exactly true, then shows either the hint
 * text or their count, summed file count and summed size. The panel only refreshes when Update is
 * called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup;

/// <summary>
/// Footer of the backup page: shows either the selection hint or the number of
/// selected sources with their total file count and estimated size.
/// </summary>
public partial class BackupSelectionSummaryPanel : UserControl
{
    /// <summary>
    /// Shown when a total is zero, or when the size converter returns null.
    /// </summary>
    private const string EmptyValue = "-";

    public BackupSelectionSummaryPanel()
    {
        InitializeComponent();
    }

    public string HintText
    {
        get => SelectionHintText.Text;
        set => SelectionHintText.Text = value;
    }

    public void Update(IEnumerable<IBackupSource> sources)
    {
        // Null sources give an empty list, and a null Selected counts as unselected.
        List<IBackupSource> selected = sources?.Where(s => s.Selected == true).ToList()
            ?? [];

        bool hasSelection = selected.Count > 0;
        SelectionHintText.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        // Hidden, unlike Collapsed, keeps the stats panel's layout space reserved.
        StatsPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Hidden;
        if (!hasSelection)
        {
            return;
        }

        SelectedFoldersText.Text = string.Format(
            Properties.Resources.BackupSource_SelectedCount, selected.Count);

        // Missing counts add zero, so 1200 and null give "1,200".
        long totalFiles = selected.Sum(s => s.FilesCount ?? 0);
        TotalFilesText.Text = totalFiles > 0 ? totalFiles.ToString("N0") : EmptyValue;

        // Missing lengths add zero to the byte total.
        ulong totalSize = (ulong)selected.Sum(s => s.FilesLength ?? 0);
        EstimatedSizeText.Text = totalSize > 0
            ? Converter.ConvertBytes(totalSize, 2, true) ?? EmptyValue
            : EmptyValue;
    }
}
