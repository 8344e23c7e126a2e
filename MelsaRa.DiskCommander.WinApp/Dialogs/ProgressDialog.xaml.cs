using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;
using static MelsaRa.DiskCommander.WinApp.Dialogs.ProgressDialog.ProgressState;

namespace MelsaRa.DiskCommander.WinApp.Dialogs;

/// <summary>
/// Shows the progress and lifecycle of a long-running operation, such as copying
/// files or dumping the database, and handles cancellation.
/// </summary>
public partial class ProgressDialog : Window
{
  /// <summary>
  /// Icon shown while a database is saved.
  /// </summary>
  private const string IconSave = "ProgressSavePath";

  /// <summary>
  /// Icon shown while files are copied.
  /// </summary>
  private const string IconCopy = "ProgressCopyPath";

  /// <summary>
  /// Icon shown when the operation has finished.
  /// </summary>
  private const string IconFinished = "ProgressFinishedPath";

  /// <summary>
  /// Icon shown when the operation was cancelled.
  /// </summary>
  private const string IconCancelled = "ProgressCancelledPath";

  /// <summary>
  /// Icon shown when the operation failed.
  /// </summary>
  private const string IconFailed = "ProgressFailedPath";

  /// <summary>
  /// Startzeit zur Berechnung der gesamten Extraktionsdauer
  /// </summary>
  private readonly Stopwatch Elapsed = new();

  /// <summary>
  /// Timer zur regelmäßigen Aktualisierung der Dauer während der Extraktion
  /// </summary>
  private readonly DispatcherTimer ElapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };

  /// <summary>
  /// Cancellation Token, um die Extraktion vorzeitig abzubrechen
  /// </summary>
  private readonly CancellationTokenSource? CancellationToken;

  /// <summary>
  /// Determines whether the running operation copies files (otherwise it dumps the database).
  /// </summary>
  private readonly bool IsFileCopyOperation;

  /// <summary>
  /// Gibt an, ob die Extraktion fortlaufend in Bearbeitung ist
  /// </summary>
  private bool IsRunning = true;

  /// <summary>
  /// The destination of the dump or copy, revealed once the operation has finished.
  /// </summary>
  private string? TargetPath;

  /// <summary>
  /// Determines whether the destination is a folder rather than a file.
  /// </summary>
  private bool TargetIsFolder;

  /// <summary>
  /// Determines whether cancellation was already requested.
  /// </summary>
  private bool CancellationRequested;

  /// <summary>
  /// The headline shown once the operation has finished.
  /// </summary>
  private string? _finishedHeadline;

  /// <summary>
  /// The headline shown once the operation has been cancelled.
  /// </summary>
  private string? _cancelledHeadline;

  /// <summary>
  /// The detail rows, ordered from top to bottom.
  /// </summary>
  private Grid[]? _detailRows;

  /// <summary>
  /// The divider of each detail row, above the row with the same index.
  /// </summary>
  private Border[]? _detailDividers;

  /// <summary>
  /// Creates a new progress dialog for the given progress holder
  /// </summary>
  /// <param name="title">Window title</param>
  /// <param name="cancellationToken">cancellation token</param>
  public ProgressDialog(string title, CancellationTokenSource cancellationToken)
  {
    InitializeComponent();
    WindowEx.CenterWindow(this);
    Title = title;

    CancellationToken = cancellationToken;
    // The mode is inferred by comparing the title with the copy resource, so a caller passing any
    // other title gets the database wording and icons.
    IsFileCopyOperation = title == Properties.Resources.FileCopy_Title;
    HeadlineText.Text = IsFileCopyOperation
      ? Properties.Resources.FileCopy_Running
      : Properties.Resources.Database_DumpToFile_Running;
    DetailLabel_Count.Text = IsFileCopyOperation
      ? Properties.Resources.ProgressDialog_Label_Files
      : Properties.Resources.ProgressDialog_Label_Entries;
    ApplyStatusIcon(StateType.Running);

    // Starts with the explanation line hidden; rows stay collapsed until a caller supplies a
    // value.
    SetText(string.Empty);

    DetailRow_File.Visibility = Visibility.Collapsed;
    DetailRow_Folder.Visibility = Visibility.Collapsed;
    DetailRow_Count.Visibility = Visibility.Collapsed;
    DetailRow_Size.Visibility = Visibility.Collapsed;
    // Recomputes dividers after collapsing the rows, which also hides the whole detail card while
    // no row is visible.
    UpdateDetailLayout();

    ElapsedTimer.Tick += ElapsedTimer_Tick;
  }

  /// <summary>
  /// Sets the explanatory text shown below the headline.
  /// </summary>
  /// <param name="text">Text to display. An empty text hides the line.</param>
  public void SetText(string text)
  {
    ExplanationText.Text = text;
    ExplanationText.Visibility = string.IsNullOrEmpty(text)
      ? Visibility.Collapsed
      : Visibility.Visible;
  }

  /// <summary>
  /// Replaces the headlines shown for each lifecycle state above the generic ones.
  /// </summary>
  public void UseHeadlines(string running, string finished, string cancelled)
  {
    _finishedHeadline = finished;
    _cancelledHeadline = cancelled;
    SetHeadline(running);
  }

  /// <summary>
  /// Sets the destination of the operation so it can be revealed once it has finished.
  /// </summary>
  public void SetTarget(string path, bool isFolder = false)
  {
    TargetPath = path;
    TargetIsFolder = isFolder;

    // An empty path hides both location rows, and TargetExists then reports false, so the
    // show-in-folder button stays hidden.
    if (string.IsNullOrEmpty(path))
    {
      DetailRow_File.Visibility = Visibility.Collapsed;
      DetailRow_Folder.Visibility = Visibility.Collapsed;
      UpdateDetailLayout();

      return;
    }

    // GetDirectoryName can return null for a root path, in which case the folder row is collapsed
    // by SetDetail.
    string? folder = isFolder ? path : Path.GetDirectoryName(path);

    if (!isFolder)
      SetDetail(DetailRow_File, DetailValue_File, Path.GetFileName(path));
    else
      DetailRow_File.Visibility = Visibility.Collapsed;

    // The compacted path is displayed while the tooltip keeps the full folder.
    SetDetail(DetailRow_Folder, DetailValue_Folder,
      folder is not null ? CompactPath(folder) : null, folder);
    UpdateDetailLayout();
  }

  /// <summary>
  /// Shows the file that is currently being processed.
  /// </summary>
  public void SetCurrentFile(string? fileName, ulong fileSize = 0)
  {
    if (string.IsNullOrEmpty(fileName))
    {
      CurrentItemText.Visibility = Visibility.Collapsed;

      return;
    }

    // A size of zero shows only the name, so empty files carry no size suffix.
    string? sizeText = fileSize > 0
      ? Converter.ConvertBytes(fileSize, 2, true)
      : null;

    CurrentItemText.Text = string.IsNullOrEmpty(sizeText)
      ? fileName
      : $"{fileName}  ·  {sizeText}";
    CurrentItemText.ToolTip = fileName;
    CurrentItemText.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Sets the number of handled files of the extraction.
  /// Used to display the progress as "x of y".
  /// </summary>
  public void SetOverallProgress(int processedFiles, int totalFiles, int failedFiles = 0)
  {
    SetCounts(processedFiles, totalFiles, failedFiles);
  }

  /// <summary>
  /// Wird aufgerufen, wenn Informationen der Extraktion sich geändert haben
  /// </summary>
  public void UpdateProgress(ProgressState progressState)
  {
    // Terminal states return early so the progress bar and current file are not overwritten after
    // Stop.
    if (progressState.State == StateType.Finished)
    {
      // Counts and bytes are applied before Stop so the final totals stay visible.
      ApplyCounts(progressState);
      ApplyBytes(progressState);
      SetHeadline(_finishedHeadline ?? (IsFileCopyOperation
        ? Properties.Resources.FileCopy_Finished
        : Properties.Resources.Database_DumpToFile_Finished));
      // Runs after ApplyBytes so, for a file target, the actual file size replaces the "done /
      // total" text.
      ShowTargetSize();
      Stop(StateType.Finished);

      return;
    }

    if (progressState.State == StateType.Failed)
    {
      SetHeadline(IsFileCopyOperation
        ? Properties.Resources.FileCopy_Failed_Title
        : Properties.Resources.Database_DumpToFile_Failed_Title);
      SetText(IsFileCopyOperation
        ? Properties.Resources.FileCopy_Failed
        : Properties.Resources.Database_DumpToFile_Failed);
      Stop(StateType.Failed);

      return;
    }

    if (progressState.State == StateType.Cancelled)
    {
      SetHeadline(_cancelledHeadline ?? (IsFileCopyOperation
        ? Properties.Resources.FileCopy_Cancelled
        : Properties.Resources.Database_DumpToFile_Finished_Cancelled));
      Stop(StateType.Cancelled);

      return;
    }

    // A zero or negative maximum keeps the previous maximum rather than setting an empty range.
    if (progressState.MaxValue > 0)
      ProgressBar.Maximum = progressState.MaxValue;

    ProgressBar.Value = progressState.CurrentValue;
    UpdatePercent();
    SetCurrentFile(progressState.CurrentFileName, progressState.CurrentFileSize);
    ApplyCounts(progressState);
    ApplyBytes(progressState);
  }

  /// <summary>
  /// Sets the headline shown at the top of the dialog.
  /// </summary>
  private void SetHeadline(string text)
  {
    HeadlineText.Text = text;
  }

  /// <summary>
  /// Displays the "x of y" file counter.
  /// </summary>
  private void ApplyCounts(ProgressState progressState)
  {
    // Explicit file counts win; otherwise the raw progress values stand in, always with zero
    // failures.
    if (progressState.TotalFiles > 0)
    {
      SetCounts(progressState.ProcessedFiles, progressState.TotalFiles, progressState.FailedFiles);
    }
    else if (progressState.MaxValue > 0)
    {
      SetCounts(progressState.CurrentValue, progressState.MaxValue, 0);
    }
  }

  /// <summary>
  /// Formats and displays a file counter.
  /// </summary>
  private void SetCounts(long processed, long total, int failed)
  {
    // A total of zero or less hides the row, so an operation with unknown size shows no counter.
    if (total <= 0)
    {
      DetailRow_Count.Visibility = Visibility.Collapsed;
      UpdateDetailLayout();

      return;
    }

    string counts = $"{Converter.PrettyNumberConverter(processed)} / {Converter.PrettyNumberConverter(total)}";

    if (failed > 0)
      counts += $"  {string.Format(CultureInfo.CurrentCulture, Properties.Resources.ProgressDialog_FailedSuffix, failed)}";

    SetDetail(DetailRow_Count, DetailValue_Count, counts);
    UpdateDetailLayout();
  }

  /// <summary>
  /// Displays how much data of the operation was handled.
  /// </summary>
  private void ApplyBytes(ProgressState progressState)
  {
    // Without a known total the size row keeps its previous text.
    if (progressState.BytesTotal <= 0)
      return;

    // Clamping keeps the cast to ulong from wrapping a negative value and stops "done" exceeding
    // the total.
    long done = Math.Clamp(progressState.BytesDone, 0, progressState.BytesTotal);
    SetDetail(DetailRow_Size, DetailValue_Size,
      $"{Converter.ConvertBytes((ulong)done, 2, true)} / " +
      Converter.ConvertBytes((ulong)progressState.BytesTotal, 2, true));
    UpdateDetailLayout();
  }

  /// <summary>
  /// Shows the size of the dumped file once it is complete.
  /// </summary>
  private void ShowTargetSize()
  {
    // Folders are revealed in Explorer, so no size is shown for them
    if (string.IsNullOrEmpty(TargetPath) || TargetIsFolder)
      return;

    // FileInfo can throw on malformed or inaccessible paths; a failure only skips the size.
    try
    {
      FileInfo file = new(TargetPath);
      if (file.Exists)
      {
        SetDetail(DetailRow_Size, DetailValue_Size,
          Converter.ConvertBytes((ulong)file.Length, 2, true));
        UpdateDetailLayout();
      }
    }
    catch (Exception e)
    {
      MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Could not read the size of '{0}': {1}", TargetPath, e.Message);
    }
  }

  /// <summary>
  /// Versetzt den Dialog in den beendeten Zustand
  /// </summary>
  private void Stop(StateType state)
  {
    // Clearing IsRunning first lets OnClosing allow the window to close from now on.
    IsRunning = false;
    ElapsedTimer.Stop();
    Elapsed.Stop();
    // One last update so the shown duration matches the stopped stopwatch, not the last one-second
    // tick.
    UpdateElapsed();

    ApplyStatusIcon(state);

    if (state == StateType.Finished)
    {
      // A finished run always shows 100 %, even if the last reported value was lower.
      ProgressBar.Value = ProgressBar.Maximum;
      UpdatePercent();
    }
    else
    {
      // Failed and cancelled runs hide the bar, since partial progress would be misleading.
      ProgressArea.Visibility = Visibility.Collapsed;
    }

    CurrentItemText.Visibility = Visibility.Collapsed;

    // Nothing runs any more, so no file name is shown
    if (state == StateType.Cancelled)
    {
      SetText(string.Empty);
      DetailRow_File.Visibility = Visibility.Collapsed;
      UpdateDetailLayout();
    }

    // The button appears only for a finished run whose target still exists on disk.
    ShowInFolderButton.Visibility = state == StateType.Finished && TargetExists()
      ? Visibility.Visible
      : Visibility.Collapsed;
    UpdateButtons(cancelVisible: false);
  }

  /// <summary>
  /// Displays the icon and colours for the given lifecycle state.
  /// </summary>
  private void ApplyStatusIcon(StateType state)
  {
    string iconKey;
    string fillKey;

    switch (state)
    {
      case StateType.Finished:
        iconKey = IconFinished;
        fillKey = "StatusSuccessBackgroundBrush";
        break;
      case StateType.Cancelled:
        iconKey = IconCancelled;
        fillKey = "StatusWarningBackgroundBrush";
        break;
      case StateType.Failed:
        iconKey = IconFailed;
        fillKey = "StatusErrorBackgroundBrush";
        break;
      default:
        iconKey = IsFileCopyOperation ? IconCopy : IconSave;
        fillKey = "AccentLightBackgroundBrush";
        break;
    }

    // Resource references follow theme changes, unlike a one-off lookup of the template or brush.
    StatusIcon.SetResourceReference(ContentControl.ContentTemplateProperty, iconKey);
    StatusIconFill.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, fillKey);
  }

  /// <summary>
  /// Displays the completed percentage of the operation.
  /// </summary>
  private void UpdatePercent()
  {
    // No value can be shown while the operation size is unknown
    if (ProgressBar.Maximum <= 0)
    {
      PercentText.Text = string.Empty;

      return;
    }

    // Example: value 37 of maximum 120 gives 30.83, rounded to 31 %; the clamp guards values
    // outside 0..maximum.
    int percent = (int)Math.Round(ProgressBar.Value / ProgressBar.Maximum * 100);
    PercentText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ProgressDialog_Percent, Math.Clamp(percent, 0, 100));
  }

  /// <summary>
  /// Aktualisiert die Anzeige der vergangenen Zeit
  /// </summary>
  private void UpdateElapsed()
  {
    TimeSpan time = Elapsed.Elapsed;

    // Below one hour the format is "m:ss" (e.g. 4:07); from one hour on "h:mm:ss" (e.g. 1:04:07).
    DetailValue_Duration.Text = time.TotalHours >= 1
      ? time.ToString(@"h\:mm\:ss", CultureInfo.CurrentCulture)
      : time.ToString(@"m\:ss", CultureInfo.CurrentCulture);
  }

  /// <summary>
  /// Zeigt einen Wert an
  /// </summary>
  /// <param name="row">Die Zeile des Eintrags</param>
  /// <param name="value">Wert</param>
  /// <param name="text">Text</param>
  /// <param name="tooltip">Tooltip</param>
  private static void SetDetail(Grid row, TextBlock value, string? text, string? tooltip = null)
  {
    // A null or empty text collapses the row instead of showing an empty value.
    if (string.IsNullOrEmpty(text))
    {
      row.Visibility = Visibility.Collapsed;

      return;
    }

    value.Text = text;
    value.ToolTip = tooltip ?? text;
    row.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Shortens a long path by replacing the middle with an ellipsis, so the drive and the
  /// end of the path stay readable.
  /// </summary>
  private static string? CompactPath(string path, int maxLength = 56)
  {
    // Example with maxLength 56: "C:\a\…\x\y\z" keeps the root plus up to the last three segments,
    // dropping segments until it fits.
    if (path.Length <= maxLength)
      return path;

    string root = Path.GetPathRoot(path) ?? string.Empty;
    string[] parts = path[root.Length..]
      .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
    int tail = Math.Min(3, parts.Length);

    for (; tail >= 1; tail--)
    {
      string suffix = string.Join(Path.DirectorySeparatorChar, parts.Skip(parts.Length - tail));
      string compact = $"{root}…{Path.DirectorySeparatorChar}{suffix}";

      if (compact.Length <= maxLength)
        return compact;
    }

    // If even the last segment alone is too long, the full path is returned and the text block
    // trims it.
    return path;
  }

  /// <summary>
  /// Shows one divider above every visible row after the first, and hides the card
  /// entirely when no row is visible.
  /// </summary>
  private void UpdateDetailLayout()
  {
    // Row and divider arrays are built lazily and must keep matching order: divider i sits above
    // row i + 1.
    Grid[] rows = _detailRows ??= [DetailRow_File, DetailRow_Folder, DetailRow_Count, DetailRow_Size, DetailRow_Duration];
    Border[] dividers = _detailDividers ??= [DetailDivider_1, DetailDivider_2, DetailDivider_3, DetailDivider_4];

    bool any = rows[0].Visibility == Visibility.Visible;

    for (int i = 0; i < dividers.Length; i++)
    {
      bool visible = rows[i + 1].Visibility == Visibility.Visible;
      // A divider shows only when its row is visible and some row above it is, so no divider leads
      // the card.
      dividers[i].Visibility = any && visible ? Visibility.Visible : Visibility.Collapsed;
      any |= visible;
    }

    DetailCard.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Determines whether the dumped file or the copied folder is there.
  /// </summary>
  private bool TargetExists()
  {
    try
    {
      return !string.IsNullOrEmpty(TargetPath) &&
        (TargetIsFolder ? Directory.Exists(TargetPath) : File.Exists(TargetPath));
    }
    catch (Exception e)
    {
      MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Could not check '{0}': {1}", TargetPath, e.Message);

      return false;
    }
  }

  private void ElapsedTimer_Tick(object? sender, EventArgs e)
  {
    UpdateElapsed();
  }

  /// <summary>
  /// Shows the file or folder in the Windows Explorer.
  /// </summary>
  private void ShowInFolder_Click(object sender, RoutedEventArgs e)
  {
    if (string.IsNullOrEmpty(TargetPath))
      return;

    try
    {
      // "/select," opens the parent folder with the file highlighted; a folder target is opened
      // itself.
      ProcessStartInfo psi = TargetIsFolder
        ? new("explorer.exe", $"\"{TargetPath}\"")
        : new("explorer.exe", $"/select,\"{TargetPath}\"");

      psi.UseShellExecute = true;
      // The started process handle is released at once, since the dialog does not track Explorer.
      Process.Start(psi)?.Dispose();
    }
    catch (Exception exception)
    {
      MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error($"Could not show '{TargetPath}' in Explorer", exception);
    }
  }

  /// <summary>
  /// OK wurde gedrückt
  /// </summary>
  private void OK_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }

  /// <summary>
  /// Cancel Button wurde gedrückt
  /// </summary>
  private void Cancel_Click(object sender, RoutedEventArgs e)
  {
    RequestCancellation();
  }

  /// <summary>
  /// Requests cancellation of the running operation and lets it wind down before the dialog closes.
  /// </summary>
  private void RequestCancellation()
  {
    // Repeated clicks or close attempts request cancellation only once.
    if (CancellationRequested)
      return;

    CancellationRequested = true;
    CancelButton.IsEnabled = false;
    SetHeadline(Properties.Resources.ProgressDialog_Cancelling);
    // The dialog stays open until the operation reports Cancelled through UpdateProgress.
    CancellationToken?.Cancel();
  }

  /// <summary>
  /// Prevents the progress dialog from being closed while an operation is running in the background.
  /// </summary>
  protected override void OnClosing(CancelEventArgs e)
  {
    // Closing during a run turns into a cancellation request; once requested, a further close is
    // let through.
    if (IsRunning && !CancellationRequested)
    {
      e.Cancel = true;
      RequestCancellation();
    }

    base.OnClosing(e);
  }

  /// <summary>
  /// Releases the timer so the dialog can be garbage collected.
  /// </summary>
  protected override void OnClosed(EventArgs e)
  {
    ElapsedTimer.Stop();
    // Detaching the handler keeps the timer from referencing the closed window.
    ElapsedTimer.Tick -= ElapsedTimer_Tick;

    base.OnClosed(e);
  }

  /// <summary>
  /// Actions that are executed as soon the window is loaded
  /// </summary>
  private void Window_Loaded(object sender, RoutedEventArgs e)
  {
    Init();
  }

  private void Init()
  {
    // Runs on Loaded because a terminal state may already have been reported before the window was
    // shown.
    UpdateButtons(IsRunning);
    UpdatePercent();

    if (IsRunning)
    {
      // Timing starts on load, not construction, so time before the window appears is not counted.
      Elapsed.Restart();
      UpdateElapsed();
      ElapsedTimer.Start();
    }
  }

  /// <summary>
  /// Configures window
  /// </summary>
  /// <param name="cancelVisible">Indicator, if true the cancel button is visible, false the cancel button will be hidden.</param>
  private void UpdateButtons(bool cancelVisible)
  {
    OKButton.Visibility = cancelVisible ? Visibility.Collapsed : Visibility.Visible;
    CancelButton.Visibility = cancelVisible ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Holds the progress information
  /// </summary>
  public class ProgressState
  {
    /// <summary>
    /// Possible ProgressState states
    /// </summary>
    public enum StateType { Running, Finished, Cancelled, Failed };

    /// <summary>
    /// Gets or sets the state
    /// </summary>
    public StateType State { get; set; }

    /// <summary>
    /// Gets or sets the values finished
    /// </summary>      
    public long MaxValue { get; set; }

    /// <summary>
    /// Number of files that have already been evaluated during the extraction.
    /// </summary>
    public long CurrentValue { get; set; }

    /// <summary>
    /// Name of the file that is currently being extracted.
    /// </summary>
    public string? CurrentFileName { get; set; }

    /// <summary>
    /// Size (in byte) of the file that is currently being extracted.
    /// </summary>
    public ulong CurrentFileSize { get; set; }

    /// <summary>
    /// Total number of files of the extraction.
    /// </summary>
    public int TotalFiles { get; set; }

    /// <summary>
    /// Number of files that have already been handled during the extraction.
    /// </summary>
    public int ProcessedFiles { get; set; }

    /// <summary>
    /// Number of files that could not be handled and were skipped.
    /// </summary>
    public int FailedFiles { get; set; }

    /// <summary>
    /// Amount of data that has already been handled in bytes.
    /// </summary>
    public long BytesDone { get; set; }

    /// <summary>
    /// Total amount of data of the extraction in bytes.
    /// </summary>
    public long BytesTotal { get; set; }
  }
}
