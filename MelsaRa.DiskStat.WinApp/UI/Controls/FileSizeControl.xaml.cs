/*
 * Offers a fixed list of file-size thresholds in a combo box and reports the user's choice as a
 * byte count through UpdateSettingsCallback. FileSizeN supplies both the displayed labels and the
 * values, so combo index and list index always match. The UpdatingSettings flag is raised around
 * programmatic changes so only user selections reach the callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Carries an old and new name exactly as passed to the constructor.
/// </summary>
public class RenameRequestedEventArgs : EventArgs
{
  public string OldName { get; }
  public string NewName { get; }

  public RenameRequestedEventArgs(string oldName, string newName)
  {
    OldName = oldName;
    NewName = newName;
  }
}

public partial class FileSizeControl : UserControl
{
  // --------------------------------------------------------------------------
  public Action<long>? UpdateSettingsCallback;
  /// <summary>
  /// True while code itself fills or selects the combo, so the resulting SelectionChanged is not
  /// reported as a user choice.
  /// </summary>
  private bool UpdatingSettings = false;

  private const long KByte = 1024;

  // --------------------------------------------------------------------------
  // List of predefined file sizes (bytes)
  private readonly List<long> FileSizeN =
    new List<long>
    {
      0,
      100 * KByte,
      500 * KByte,
      1024 * KByte,        // 1 MB
      10 * 1024 * KByte,   // 10 MB
      32 * 1024 * KByte,   // 32 MB
      64 * 1024 * KByte,   // 64 MB
      100 * 1024 * KByte,  // 100 MB
      200 * 1024 * KByte,  // 200 MB
      512 * 1024 * KByte,  // 512 MB
    };

  // ----------------------------------------------------------------------------
  public FileSizeControl()
  {
    InitializeComponent();
    InitFileSizeCombos();
  }

  /// <summary>
  /// Only an exact match selects an entry; an unlisted value such as 2048 leaves the current
  /// selection unchanged.
  /// </summary>
  public void SetFileSize(long bytes)
  {
    UpdatingSettings = true;

    int c = 0;
    foreach (var item in FileSizeN)
    {
      if (bytes == item)
      {
        FileSizeCombo.SelectedIndex = c;
        break;
      }

      c++;
    }

    UpdatingSettings = false;
  }

  // ----------------------------------------------------------------------------
  private void InitFileSizeCombos()
  {
    UpdatingSettings = true;
    FileSizeCombo.Items.Clear();

    int c = 0;
    foreach (var item in FileSizeN)
    {
      // Items are added in list order, so item i shows FileSizeN[i]; the 0 entry shows the
      // not-defined label.
      FileSizeCombo.Items.Add(
        item == 0 ? Properties.Resources.FileSizeControl_NotDefined :
        Shared.Lib.UI.Converter.Converter.ConvertBytes((ulong)item, digits: 2, true));

      c++;
    }
    UpdatingSettings = false;
  }

  // ----------------------------------------------------------------------------
  // - Events --------------------------------------------------------------------
  // ----------------------------------------------------------------------------
  private void FileSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // The selected index maps straight back to its byte value, e.g. index 3 gives 1048576.
    if (!UpdatingSettings)
      UpdateSettingsCallback?.Invoke(FileSizeN[FileSizeCombo.SelectedIndex]);
  }
}
