/*
 * Defines a bindable model for an open-files list, and a scan result that finds which processes
 * hold files open under a result page's location. Each OpenFilesResult is tied to one ResultPage
 * through a weak table. RunAsync clears the published state, starts Enumerate on a worker thread
 * and, when that finishes, publishes rows, closes the page's progress and raises Changed. A
 * generation counter lets only the newest run write state. The cancellation source is swapped
 * under a lock.
 */
using System.Collections.ObjectModel;

using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.MVVM;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
  /// <summary>
  /// Holds list state for binding; every setter stores its value through SetProperty. IsAccessible
  /// starts true, and the other flags and the count start false or zero.
  /// </summary>
  public class OpenFilesViewModel : ObservableObject
  {
    public ObservableCollection<OpenFileVM> OpenFiles
    {
      get => _openFiles;
      set => SetProperty(ref _openFiles, value);
    }

    public bool IsProcessing { get => _isProcessing; set => SetProperty(ref _isProcessing, value); }
    public bool HasData { get => _hasData; set => SetProperty(ref _hasData, value); }
    public int DataCount { get => _dataCount; set => SetProperty(ref _dataCount, value); }

    public bool IsAccessible
    {
      get => _isAccessible;
      set => SetProperty(ref _isAccessible, value);
    }

    private ObservableCollection<OpenFileVM> _openFiles = new ();
    private bool _isProcessing = false;
    private bool _hasData = false;
    private int _dataCount = 0;
    private bool _isAccessible = true;
  }

  /// <summary>
  /// A ResultPage scan of what is holding a location's contents open - the run, its runner, its cancellation.
  /// </summary>
  public sealed class OpenFilesResult
  {
    /// <summary>
    /// Creates the result on the first request for a page and returns that same instance on every
    /// later request.
    /// </summary>
    internal static OpenFilesResult For(ResultPage page)
    {
      return ResultsByPage.GetValue(page, resultPage => new OpenFilesResult(resultPage));
    }

    /// <summary>
    /// Only looks up and never creates: returns null for a null page or for a page that was never
    /// passed to For.
    /// </summary>
    internal static OpenFilesResult? Of(ResultPage? page)
    {
      return (page is not null && ResultsByPage.TryGetValue(page, out OpenFilesResult result)) ? result : null;
    }

    private OpenFilesResult(ResultPage page)
    {
      Page = page;
    }

    internal ResultPage Page { get; }
    internal FileObject? Location => Page.Location;

    internal IReadOnlyList<OpenFileVM> Rows { get; private set; } = Array.Empty<OpenFileVM>();
    internal IReadOnlyList<UninspectedProcess> Uninspected { get; private set; } = Array.Empty<UninspectedProcess>();
    internal bool IsProcessing { get; private set; }
    internal bool WasAborted { get; private set; }
    internal bool HasResult { get; private set; }

    internal event EventHandler? Changed;

    /// <summary>
    /// Starts a run without waiting for it; callers that must await completion use RunAsync.
    /// </summary>
    internal async void Run() => await RunAsync();

    internal void Cancel()
    {
      // The lock stops two callers from cancelling and disposing the same source twice; once
      // cleared, a second call does nothing.
      lock (_cancellationLock)
      {
        if (_cancellationTokenSource is not null)
        {
          _cancellationTokenSource.Cancel();
          _cancellationTokenSource.Dispose();
          _cancellationTokenSource = null;
        }
      }
    }

    internal async Task RunAsync()
    {
      FileObject? location = Location;

      // A location that cannot have files in use leaves the previous state untouched. A null
      // location goes on and is scanned without any path filter.
      if (location is not null && !location.CanHaveFilesInUse)
        return;

      // Taken before Cancel so an older run's finally sees a stale number and skips publishing.
      // For example, run 1 holds 1, run 2 raises the counter to 2, and run 1's finally then
      // compares 1 against 2 and does nothing.
      int generation = ++_generation;

      Cancel();

      CancellationToken cancellationToken;
      lock (_cancellationLock)
      {
        _cancellationTokenSource = new CancellationTokenSource();
        cancellationToken = _cancellationTokenSource.Token;
      }

      Task<(List<OpenFileVM> Rows, List<UninspectedProcess> Uninspected, bool WasCancelled)> task;
      (List<OpenFileVM> Rows, List<UninspectedProcess> Uninspected, bool WasCancelled)? found = null;

      // Computed now, rather than inside the Task.Run below - the worker cannot touch the FileObject, which is only safe on the UI thread.
      List<string> filterPrefixes = FilterPrefixesOf(location);

      // Cleared before Begin, so Changed listeners see an empty, processing state during the scan.
      Rows = Array.Empty<OpenFileVM>();
      Uninspected = Array.Empty<UninspectedProcess>();
      WasAborted = false;
      HasResult = false;
      IsProcessing = true;

      Page.Begin();
      Page.ReportProgress(0);
      RaiseChanged();

      // The callback is posted to the context captured when this Progress is created, so the page
      // is updated on the calling thread.
      IProgress<double> progress = new Progress<double>(fraction =>
      {
        if (generation == _generation)  // a superseded run must not move the bar that now belongs to another run
          Page.ReportProgress(fraction);
      });

      try
      {
        task = Task.Run(() => Enumerate(cancellationToken, progress, filterPrefixes));

        found = await task;
      }
      finally
      {
        // Runs even when the worker throws. In that case found stays null, the run is marked
        // aborted and the page is cancelled before the exception moves on.
        if (generation == _generation)
        {
          IsProcessing = false;
          HasResult = true;

          if (found.HasValue && found.Value.Rows is not null && found.Value.Uninspected is not null)
          {
            Rows = found.Value.Rows;
            Uninspected = found.Value.Uninspected;
            WasAborted = found.Value.WasCancelled;
          }
          else
            WasAborted = true;

          if (WasAborted)
            Page.Cancel();
          else
          {
            // ItemCount is set before Finish so the finished page already carries the row count.
            Page.ItemCount = Rows.Count;
            Page.Finish(SummaryOf(Rows.Count));
          }

          RaiseChanged();
        }
      }
    }

    private static (List<OpenFileVM> Rows, List<UninspectedProcess> Uninspected, bool WasCancelled) Enumerate(CancellationToken cancellationToken, IProgress<double> progress, List<string> filterPrefixes)
    {
      List<UninspectedProcess> uninspected = new ();

      // A run cancelled before it starts returns no rows and is flagged cancelled.
      if (cancellationToken.IsCancellationRequested)
        return (new List<OpenFileVM>(), uninspected, true);

      List<OpenFileInfo> openFileList = OpenFileEnumerator.EnumerateOpenFiles(cancellationToken, progress, uninspected);
      
      // Checked after enumeration, so a cancelled scan still groups and returns the handles it
      // already found.
      bool wasAborted = cancellationToken.IsCancellationRequested;

      progress.Report(0.97);  // keep the bar moving while the grouping below runs

      // Group by (path, pid): repeated handles of the same file collapse here.
      Dictionary<(string, int), (OpenFileInfo Info, int Count)> groups = new ();

      foreach (OpenFileInfo info in openFileList)
      {
        if (cancellationToken.IsCancellationRequested)
        {
          wasAborted = true;
          break;
        }

        if (filterPrefixes.Count > 0)
        {
          // Uses the same normalization as NormalizePrefix, so "C:/Data/a.txt" becomes
          // "c:\data\a.txt" and matches "c:\data\". The trailing backslash stops "c:\database\"
          // from matching "c:\data\".
          string normalizedPath = info.FilePath.Replace('/', '\\').ToLowerInvariant();
          
          if (!filterPrefixes.Any(prefix => normalizedPath.StartsWith(prefix)))
            continue;
        }

        (string, int) key = (info.FilePath, info.ProcessId);

        // The key uses the raw path, so paths that differ only in case or slash direction stay
        // separate rows. The first handle's info is kept and the count grows.
        if (groups.TryGetValue(key, out var existing))
          groups[key] = (existing.Info, existing.Count + 1);
        else
          groups[key] = (info, 1);
      }

      List<OpenFileVM> rows = groups.Select(kvp => OpenFileVM.FromOpenFileInfo(kvp.Value.Info, kvp.Value.Count)).ToList();

      return (rows, uninspected, wasAborted);
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// For example, 0 gives the empty title and 1 the singular text. 1234 is formatted with N0,
    /// giving "1,234" under an English culture.
    /// </summary>
    private static string SummaryOf(int count)
    {
      if (count == 0)
        return Resources.OpenFilesWizard_Result_Empty_Title;

      return count == 1
        ? Resources.Result_OpenFilesFoundOne
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Result_OpenFilesFound, count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// The normalized path prefixes a handle must sit under for its row to be kept, or empty when everything is kept - for no location,
    /// the computer node or a volume root.
    ///
    /// Each scope node adds its own path and, on a network volume, the same path under the volume's share.
    /// </summary>
    private static List<string> FilterPrefixesOf(FileObject? fileObject)
    {
      List<string> prefixes = new ();

      // An empty list means Enumerate applies no filtering.
      if (fileObject is null || fileObject.IsComputer || fileObject.IsRoot)
        return prefixes;

      foreach (FileObject scopeNode in fileObject.ScopeNodes)
        AddFilterPrefixes(prefixes, scopeNode);

      return prefixes;
    }

    private static void AddFilterPrefixes(List<string> prefixes, FileObject fileObject)
    {
      string fullPath = fileObject.FullPath;

      // A node without a path adds no prefix.
      if (string.IsNullOrEmpty(fullPath))
        return;

      prefixes.Add(NormalizePrefix(fullPath));

      // For a mapped network path such as "Z:\Projects\A", the root "Z:\" is cut off and
      // "Projects\A" is appended to the combined NetworkPath and NetworkShare, so handles reported
      // under the share path also match.
      if (fileObject.AbstractRootVolume is { IsNetwork: true } volume && !string.IsNullOrEmpty(volume.NetworkPath) && !string.IsNullOrEmpty(volume.NetworkShare))
      {
        string root = System.IO.Path.GetPathRoot(fullPath) ?? string.Empty;

        if (fullPath.Length >= root.Length)
        {
          string relative = fullPath[root.Length..];
          string unc = System.IO.Path.Combine(volume.NetworkPath, volume.NetworkShare);

          prefixes.Add(NormalizePrefix(System.IO.Path.Combine(unc, relative)));
        }
      }
    }

    /// <summary>
    /// The appended backslash makes a prefix match whole folder names only.
    /// </summary>
    private static string NormalizePrefix(string path)
    {
      string normalized = path.Replace('/', '\\').ToLowerInvariant();

      return normalized.EndsWith("\\") ? normalized : normalized + "\\";
    }

    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Only RunAsync increments this; the progress callback and the finally compare against it.
    /// </summary>
    private int _generation;
    private readonly object _cancellationLock = new ();

    // A ConditionalWeakTable, so a page's result lives only as long as the page itself.
    static readonly ConditionalWeakTable<ResultPage, OpenFilesResult> ResultsByPage = new ();
  }
}
