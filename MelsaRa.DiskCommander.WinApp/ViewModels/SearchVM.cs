using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DCLib = MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.DiskCommander.WinApp.Logic;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public sealed class SearchVM : ObservableObject, IDisposable
{
	// Everything app-specific about searching that the engine itself does not know: its
	// threads, the archives, yielding to a scan, mapping the engine's type onto WPF.

	public const int DisplayLimit = 20000;

	private readonly DCLib.SearchEngine Engine = new(null);
	private readonly DCLib.SearchIndexService IndexService = DCLib.SearchIndexService.Instance;
	private readonly Dispatcher Dispatcher;
	private readonly DispatcherTimer TypingTimer;
	private readonly UIUpdateThrottler ResultThrottler;
	private readonly ConcurrentQueue<DCLib.SearchBatch> PendingBatches = new();
	private CancellationTokenSource? Running;
	private DCLib.SearchResultSet? CurrentResults;
	private DCLib.SearchResultSet? LastCompleteResults;
	private string NameQueryText = string.Empty;
	private string ContentQueryText = string.Empty;
	private bool CaseSensitiveValue;
	private bool MatchFullPathValue;
	private bool RegexValue;
	private bool InsideArchivesValue = true;
	private string? ScopeFolderValue;
	private IReadOnlyList<string> ScopeRootsValue = Array.Empty<string>();
	private DCLib.SearchScopeKind ScopeKindValue = DCLib.SearchScopeKind.Folder;
	private bool RunningState;
	private bool CompleteState = true;
	private int MatchedCount;
	private long ExaminedValue;
	private TimeSpan ElapsedValue;
	private string? QueryErrorText;
	private int QueryErrorStart;
	private int QueryErrorSpan;
	private bool TruncatedState;
	private DCLib.SearchContentProgress ContentProgressValue;
	private DCLib.SearchContentProgress PendingContent;
	private IReadOnlyList<DCLib.ISearchCatalog> CatalogsValue = Array.Empty<DCLib.ISearchCatalog>();
	private string CatalogsKey = string.Empty;
	private string CompleteCatalogsKey = string.Empty;
	private bool CatalogsOnlyValue;

	private static readonly TimeSpan TypingDelay = TimeSpan.FromMilliseconds(80);

	public SearchVM(Dispatcher? dispatcher = null)
	{
		Dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
		TypingTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TypingDelay };
		// The timer is one-shot. Stopping it inside Tick means the next keystroke restarts the
		// full delay instead of it firing again.
		TypingTimer.Tick += (_, _) => { TypingTimer.Stop(); Restart(); };
		ResultThrottler = new UIUpdateThrottler(DrainBatches, UIUpdateThrottler.FastUpdateInterval, Dispatcher);
		// The subscription lasts until Dispose, because the service outlives this view model.
		IndexService.StatusChanged += OnIndexStatusChanged;
	}

	public string? CriteriaQuery { get; set; } = string.Empty;

	public string NameQuery
	{
		get => this.NameQueryText;
		set
		{
			if (this.NameQueryText == value) return;
			// A null assignment is stored as empty, so the field is never null. A later null
			// compares unequal to "" and queues one more restart.
			this.NameQueryText = value ?? string.Empty;
			RaisePropertyChanged();
			QueueRestart();
		}
	}

	public string ContentQuery
	{
		get => this.ContentQueryText;
		set
		{
			if (this.ContentQueryText == value) return;
			this.ContentQueryText = value ?? string.Empty;
			RaisePropertyChanged();
			QueueRestart();
		}
	}

	public bool CaseSensitive
	{
		get => this.CaseSensitiveValue;
		set => SetOption(ref this.CaseSensitiveValue, value, nameof(CaseSensitive));
	}

	public bool MatchFullPath
	{
		get => this.MatchFullPathValue;
		set => SetOption(ref this.MatchFullPathValue, value, nameof(MatchFullPath));
	}

	public bool UseRegex
	{
		get => this.RegexValue;
		set => SetOption(ref this.RegexValue, value, nameof(UseRegex));
	}

	public bool SearchInsideArchives
	{
		get => this.InsideArchivesValue;
		set => SetOption(ref this.InsideArchivesValue, value, nameof(SearchInsideArchives));
	}

	/// <summary>The sources as a run sees them. "Within archives" is a flag rather than a
	/// catalog now, so whether an archive view is built has to be part of the key --
	/// otherwise turning the checkbox off would keep returning the results computed with
	/// it on.</summary>
	private string RunSourcesKey => this.InsideArchivesValue ? this.CatalogsKey + "|archives" : this.CatalogsKey;

	/// <summary>What the criteria pane's Folder button names: the first folder the field
	/// reaches.</summary>
	public string? ScopeFolder => this.ScopeFolderValue;

	/// <summary>Every folder the Scope field reaches, in the order they were typed.</summary>
	public IReadOnlyList<string> ScopeRoots => this.ScopeRootsValue;

	public void SetScope(string? folder, IReadOnlyList<string>? roots)
	{
		// Roots take precedence over the single folder. A null or empty folder with no roots
		// yields an empty list, never a list holding an empty string.
		var resolved = roots is { Count: > 0 }
						   ? roots
						   : string.IsNullOrEmpty(folder) ? Array.Empty<string>() : [folder];
		// Both the folder and the roots are compared, so an unchanged field raises no property
		// change and starts no search.
		if (this.ScopeFolderValue == folder && SameRoots(this.ScopeRootsValue, resolved)) return;

		// Depending on the scope kind, a change of the roots may leave the result set as it is.
		var resultsChange = ScopeChangeAffectsResults(this.ScopeRootsValue, resolved);
		this.ScopeFolderValue = folder;
		this.ScopeRootsValue = resolved;
		RaisePropertyChanged(nameof(ScopeFolder));
		RaisePropertyChanged(nameof(ScopeRoots));
		if (resultsChange) QueueRestart();
	}

	/// <summary>The catalogs a search follows in place of the live index, rebuilding the
	/// result set when the set itself changes.</summary>
	public void SetCatalogs(IReadOnlyList<DCLib.ISearchCatalog> catalogs, bool catalogsOnly)
	{
		var key = KeyOf(catalogs, catalogsOnly);
		// The key covers the catalogs-only flag and every catalog's ScopeKey in order. A list with
		// the same catalogs in a different order therefore counts as a change and restarts.
		if (key == this.CatalogsKey) return;
		this.CatalogsValue = catalogs;
		this.CatalogsOnlyValue = catalogsOnly;
		this.CatalogsKey = key;
		RaisePropertyChanged(nameof(Catalogs));
		QueueRestart();
	}

	public IReadOnlyList<DCLib.ISearchCatalog> Catalogs => this.CatalogsValue;

	public bool CatalogsOnly => this.CatalogsOnlyValue;

	/// <summary>
	/// For example, two catalogs with the keys a and b, not catalogs-only, give "with|a|b". Empty
	/// catalogs-only gives "only|".
	/// </summary>
	private static string KeyOf(IReadOnlyList<DCLib.ISearchCatalog> catalogs, bool catalogsOnly) =>
		(catalogsOnly ? "only|" : "with|") + string.Join("|", catalogs.Select(catalog => catalog.ScopeKey));

	/// <summary>Whether a change of the Scope field changes the result set.</summary>
	private bool ScopeChangeAffectsResults(IReadOnlyList<string> from, IReadOnlyList<string> to) => this.ScopeKindValue switch
	{
		DCLib.SearchScopeKind.Any or DCLib.SearchScopeKind.Folder or DCLib.SearchScopeKind.Selection
			=> true,
		// Editing a root in place changes which volumes are reached even though their
		// number stays the same.
		DCLib.SearchScopeKind.Computer => !SameRoots(VolumesOf(from), VolumesOf(to)),
		_ => false,
	};

	private static bool SameRoots(IReadOnlyList<string> left, IReadOnlyList<string> right)
	{
		// Comparison is by position and ignores case, so the same roots in another order count as
		// different.
		if (left.Count != right.Count) return false;
		for (var index = 0; index < left.Count; index += 1)
			if (!string.Equals(left[index], right[index], StringComparison.OrdinalIgnoreCase)) return false;
		return true;
	}

	private static IReadOnlyList<string> VolumesOf(IReadOnlyList<string> paths)
	{
		var volumes = new List<string>(paths.Count);
		foreach (var path in paths)
		{
			var volume = VolumeOf(path);
			// Paths without a readable root are dropped. Volumes already listed are skipped,
			// ignoring case, so "C:\x" and "c:\y" give a single "C:\".
			if (volume.Length > 0 && !volumes.Contains(volume, StringComparer.OrdinalIgnoreCase)) volumes.Add(volume);
		}
		return volumes;
	}

	/// <summary>A path whose root cannot be read stands for its own volume rather than
	/// raising an exception.</summary>
	private static string VolumeOf(string? path)
	{
		if (string.IsNullOrEmpty(path)) return string.Empty;
		try { return System.IO.Path.GetPathRoot(path) ?? string.Empty; }
		catch { return path!; }
	}

	public DCLib.SearchScopeKind ScopeKind
	{
		get => this.ScopeKindValue;
		set => SetOption(ref this.ScopeKindValue, value, nameof(ScopeKind));
	}

	public ObservableCollection<SearchHitVM> Results { get; } = new();

	public ObservableCollection<SearchSourceVM> Sources { get; } = new();

	public bool IsRunning
	{
		get => this.RunningState;
		private set
		{
			if (this.RunningState == value) return;
			this.RunningState = value;
			RaisePropertyChanged();
		}
	}

	public bool IsComplete
	{
		get => this.CompleteState;
		private set
		{
			if (this.CompleteState == value) return;
			this.CompleteState = value;
			RaisePropertyChanged();
		}
	}

	public int MatchCount
	{
		get => this.MatchedCount;
		private set
		{
			if (this.MatchedCount == value) return;
			this.MatchedCount = value;
			RaisePropertyChanged();
		}
	}

	public long ExaminedCount
	{
		get => this.ExaminedValue;
		private set
		{
			if (this.ExaminedValue == value) return;
			this.ExaminedValue = value;
			RaisePropertyChanged();
		}
	}

	public TimeSpan Elapsed
	{
		get => this.ElapsedValue;
		private set { this.ElapsedValue = value; RaisePropertyChanged(); }
	}

	public bool IsTruncated
	{
		get => this.TruncatedState;
		private set
		{
			if (this.TruncatedState == value) return;
			this.TruncatedState = value;
			RaisePropertyChanged();
		}
	}

	public string? QueryError
	{
		get => this.QueryErrorText;
		private set
		{
			if (this.QueryErrorText == value) return;
			this.QueryErrorText = value;
			RaisePropertyChanged();
			RaisePropertyChanged(nameof(HasQueryError));
		}
	}

	public bool HasQueryError => !string.IsNullOrEmpty(this.QueryErrorText);

	public int QueryErrorPosition
	{
		get => this.QueryErrorStart;
		private set { this.QueryErrorStart = value; RaisePropertyChanged(); }
	}

	public int QueryErrorLength
	{
		get => this.QueryErrorSpan;
		private set { this.QueryErrorSpan = value; RaisePropertyChanged(); }
	}

	public DCLib.SearchContentProgress ContentProgress
	{
		get => this.ContentProgressValue;
		private set
		{
			this.ContentProgressValue = value;
			RaisePropertyChanged();
			RaisePropertyChanged(nameof(HasContentProgress));
		}
	}

	public bool HasContentProgress => this.ContentProgressValue.Candidates > 0;

	/// <summary>Restarts the typing delay on every change, so a run of keystrokes leads to
	/// one search once typing pauses.</summary>
	private void QueueRestart()
	{
		this.TypingTimer.Stop();
		this.TypingTimer.Start();
	}

	private void SetOption<T>(ref T field, T value, string propertyName)
	{
		if (EqualityComparer<T>.Default.Equals(field, value)) return;
		field = value;
		RaisePropertyChanged(propertyName);
		// A name search is a live query: toggling an option or editing either box
		// refreshes the results without pressing anything. The delay keeps typing from
		// queueing a run per keystroke.
		QueueRestart();
	}

	/// <summary>Runs now, for the Search button and for refreshing indexes.</summary>
	public void Search()
	{
		this.TypingTimer.Stop();
		Restart();
	}

	public void Cancel() => this.Running?.Cancel();

	public void RefreshIndexes()
	{
		// Each listed volume is invalidated, and the cached complete set is dropped so the next
		// run cannot reuse results built from the stale index.
		foreach (var source in this.Sources) this.IndexService.Invalidate(source.VolumeRoot);
		this.LastCompleteResults?.Dispose();
		this.LastCompleteResults = null;
		Search();
	}

	private void Restart()
	{
		string? queryText;
		DCLib.SearchQueryParseResult parsed;
		try
		{
			queryText = BuildQueryText();
			var parserOptions = new DCLib.SearchQueryParserOptions
			{
				Scope = BuildScope(),
				CaseSensitive = this.CaseSensitive,
				MatchFullPath = this.MatchFullPath,
				DefaultTermKind = this.UseRegex ? DCLib.SearchTermKind.Regex : DCLib.SearchTermKind.Name,
				Content = string.IsNullOrEmpty(this.ContentQueryText)
							  ? null
							  : new DCLib.SearchContentQuery { Text = this.ContentQueryText,
															   CaseSensitive = this.CaseSensitive },
			};
			parsed = DCLib.SearchQueryParser.Parse(queryText, parserOptions);
		}
		catch (Exception exception) when (exception is ArgumentException || exception is OverflowException || exception is FormatException)
		{
			// The criteria pane parses incomplete and wildcard-bearing text while typing; show
			// the failure in the status area instead of letting it escape to the UI.
			Logging.Internals.Log?.Warning("Search query could not be read: {0}", exception.Message);
			this.QueryError = exception.Message;
			this.QueryErrorPosition = 0;
			this.QueryErrorLength = 0;
			return;
		}
		if (!parsed.IsValid)
		{
			this.QueryError = parsed.Error;
			this.QueryErrorPosition = parsed.ErrorPosition;
			this.QueryErrorLength = parsed.ErrorLength;
			return;
		}

		this.QueryError = null;
		// Cancels the previous run before clearing, so its late batches cannot mix with the new
		// run. The bail-outs above return before this point, so an unparsable query leaves the
		// previous run and its results in place.
		this.Running?.Cancel();
		var cancellation = new CancellationTokenSource();
		this.Running = cancellation;
		// Also empties PendingBatches. Without this, batches from the cancelled run that were
		// still queued would be appended to the new results.
		ClearResults();
		// An empty query counts as a finished, complete search with no hits. No engine run is
		// started, and Running still holds the fresh token source.
		if (parsed.Query.IsEmpty)
		{
			this.IsRunning = false;
			this.IsComplete = true;
			return;
		}
		this.IsRunning = true;
		this.IsComplete = false;
		this.ContentProgress = default;
		var options = new DCLib.SearchRunOptions
		{
			// The previous complete result set is only reused when it was computed from
			// the same sources, which comparing their source keys settles.
			Previous = this.CompleteCatalogsKey == this.RunSourcesKey ? this.LastCompleteResults : null,
			Catalogs = this.CatalogsValue,
			CatalogsOnly = this.CatalogsOnlyValue,
			Archives = this.InsideArchivesValue ? ArchiveSearch.Instance : null,
			// Give way to a scan that is running or scheduled.
			ShouldYield = () => FileObject.IsAnyScanRunningOrScheduled,
		};
		_ = RunAsync(parsed.Query, options, cancellation);
	}

	private async Task RunAsync(DCLib.SearchQuery query, DCLib.SearchRunOptions options, CancellationTokenSource cancellation)
	{
		// Progress<T> would capture the current context and post each report. These handlers run
		// on the engine's thread, so they only queue data and ask the throttler to update. The
		// throttler then applies the data on the dispatcher.
		var onBatch = new SynchronousProgress<DCLib.SearchBatch>(batch =>
		{
			this.PendingBatches.Enqueue(batch);
			this.ResultThrottler.RequestUpdate();
		});
		var onStatus = new SynchronousProgress<IReadOnlyList<DCLib.SearchSourceStatus>>(UpdateSources);
		var onContent = new SynchronousProgress<DCLib.SearchContentProgress>(progress =>
		{
			// Only the latest content progress matters, so each report overwrites the last one
			// rather than queueing. DrainBatches treats a value with no candidates as "nothing
			// reported".
			this.PendingContent = progress;
			this.ResultThrottler.RequestUpdate();
		});
		try
		{
			// The engine's own work -- scanning, reading, snapshotting -- happens off the UI
			// thread; everything WPF below stays here.
			var result = await Task.Run(() => this.Engine.RunAsync(query, options, onBatch, onStatus, cancellation.Token, onContent)).ConfigureAwait(true);
			// Only the run that is still current may adopt its result. Restart replaces Running
			// before cancelling the old run is observed, so a run that finishes late compares
			// unequal here and disposes its set instead of overwriting newer results.
			if (this.Running != cancellation)
			{
				// Superseded while it finished: neither wanted nor adoptable.
				result.Dispose();
				return;
			}
			if (!ReferenceEquals(this.CurrentResults, this.LastCompleteResults)) this.CurrentResults?.Dispose();
			this.CurrentResults = result;
			// The last complete set turns the next (refining) search into a filter.
			if (result.IsComplete)
			{
				this.LastCompleteResults?.Dispose();
				this.LastCompleteResults = result;
				// Records the sources this complete set was computed from. The next run compares
				// this key with RunSourcesKey before reusing the set.
				this.CompleteCatalogsKey = this.RunSourcesKey;
			}
			// Drain the batches still waiting before the final results are shown.
			this.ResultThrottler.ForceUpdate();
			MatchCount = result.Count;
			ExaminedCount = result.Examined;
			Elapsed = result.Elapsed;
			IsComplete = result.IsComplete;
			// Posted at Background priority so that queued status updates run first. The check
			// skips the call when a newer run has replaced CurrentResults in the meantime.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (this.CurrentResults == result) UpdateSources(result.Sources); });
			ShowRemainingHits(result);
		}
		catch (Exception exception)
		{
			Logging.Internals.Log?.Error(nameof(SearchVM) + "." + nameof(RunAsync), exception);
		}
		finally
		{
			// Clears Running and IsRunning only if no newer run has taken over. Otherwise a
			// superseded run finishing last would mark the current one as stopped. The token
			// source is disposed in every case, because each run owns the one it was given.
			if (this.Running == cancellation) { IsRunning = false; this.Running = null; }
			cancellation.Dispose();
		}
	}

	private sealed class SynchronousProgress<T> : IProgress<T>
	{
		private readonly Action<T> Handler;
		public SynchronousProgress(Action<T> handler) => this.Handler = handler;
		public void Report(T value) => this.Handler(value);
	}

	private void DrainBatches()
	{
		// Content progress is applied only once some has been reported, so a drain caused by
		// batches alone does not reset it to zero.
		if (this.PendingContent.Candidates > 0) ContentProgress = this.PendingContent;
		while (this.PendingBatches.TryDequeue(out var batch))
		{
			MatchCount = batch.TotalMatched;
			ExaminedCount = batch.Examined;
			Elapsed = batch.Elapsed;
			AppendHits(batch.Hits, batch.Content);
		}
	}

	private void AppendHits(IReadOnlyList<DCLib.SearchHit> hits, IReadOnlyDictionary<string, DCLib.ContentResult>? content = null)
	{
		for (var index = 0; index < hits.Count; index += 1)
		{
			// Display stops at DisplayLimit, while MatchCount keeps the engine's full total.
			// IsTruncated tells the view that the two differ.
			if (this.Results.Count >= DisplayLimit)
			{
				IsTruncated = true;
				return;
			}
			this.Results.Add(new SearchHitVM(hits[index], content));
		}
	}

	private void ShowRemainingHits(DCLib.SearchResultSet result)
	{
		// The hits already shown are the first of the set; add the rest up to the limit.
		for (var index = Results.Count; index < result.Count; index += 1)
		{
			if (Results.Count >= DisplayLimit)
			{
				IsTruncated = true;
				return;
			}
			Results.Add(new SearchHitVM(result.Hits[index], result.ContentByPath));
		}
		// This is recomputed from the final set, so a truncation flagged during streaming is kept
		// only if the final set is actually longer than what is shown.
		IsTruncated = result.Count > Results.Count;
	}

	private void ClearResults()
	{
		while (this.PendingBatches.TryDequeue(out _)) { }
		this.Results.Clear();
		MatchCount = 0;
		ExaminedCount = 0;
		Elapsed = TimeSpan.Zero;
		IsTruncated = false;
	}

	private void UpdateSources(IReadOnlyList<DCLib.SearchSourceStatus> statuses)
	{
		// Status reports arrive on the engine's thread. Sources is bound to WPF and must only
		// change on the dispatcher thread.
		if (!this.Dispatcher.CheckAccess())
		{
			this.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => UpdateSources(statuses));
			return;
		}
		for (var index = 0; index < statuses.Count; index += 1)
		{
			var status = statuses[index];
			var existingIndex = IndexOfSource(status.VolumeRoot);
			if (existingIndex < 0)
			{
				// The catalogs carry their own description; a folder search has none.
				var description = this.CatalogsValue.FirstOrDefault(catalog => string.Equals(catalog.SourceKey, status.VolumeRoot, StringComparison.Ordinal))?.Description;
				// The index is clamped because earlier statuses may not all be present yet.
				// Inserting past Count would throw.
				Sources.Insert(Math.Min(index, Sources.Count), new SearchSourceVM(status, description));
				continue;
			}
			Sources[existingIndex].Update(status);
			// The target is clamped to the last valid slot, so Move never goes past the end while
			// the list is still shorter than the statuses.
			if (existingIndex != index) Sources.Move(existingIndex, Math.Min(index, Sources.Count - 1));
		}
		// This runs backwards so that RemoveAt does not shift the items still to be checked.
		for (var index = Sources.Count - 1; index >= 0; index -= 1)
			if (!ContainsVolume(statuses, Sources[index].VolumeRoot)) Sources.RemoveAt(index);
	}

	private int IndexOfSource(string volumeRoot)
	{
		for (var index = 0; index < Sources.Count; index += 1)
			if (string.Equals(Sources[index].VolumeRoot, volumeRoot, StringComparison.OrdinalIgnoreCase)) return index;
		return -1;
	}

	private static bool ContainsVolume(IReadOnlyList<DCLib.SearchSourceStatus> statuses, string volumeRoot)
	{
		foreach (var status in statuses)
			if (string.Equals(status.VolumeRoot, volumeRoot, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	private void OnIndexStatusChanged(object? sender, DCLib.VolumeIndexStatus status)
	{
		// StatusChanged comes from the shared index service on any thread, so the call is
		// marshalled to the dispatcher before sources are touched.
		if (!this.Dispatcher.CheckAccess())
		{
			this.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => OnIndexStatusChanged(sender, status));
			return;
		}
		foreach (var source in this.Sources)
			if (string.Equals(source.VolumeRoot, status.VolumeRoot, StringComparison.OrdinalIgnoreCase)) source.Update(status);
	}

	/// <summary>A name typed in the toolbar and filters picked in the criteria pane are
	/// one search.</summary>
	private string BuildQueryText()
	{
		// A blank part is left out, so no stray space is added. Otherwise the toolbar name comes
		// first, followed by the criteria, joined by one space.
		if (string.IsNullOrWhiteSpace(this.CriteriaQuery)) return this.NameQueryText;
		if (string.IsNullOrWhiteSpace(this.NameQueryText)) return this.CriteriaQuery!;
		return this.NameQueryText + " " + this.CriteriaQuery;
	}

	private DCLib.SearchScope BuildScope() => new()
	{
		Kind = this.ScopeKindValue,
		Roots = RootsForKind(),
	};

	private IReadOnlyList<string> RootsForKind() => this.ScopeKindValue switch
	{
		DCLib.SearchScopeKind.Computer => VolumesOf(this.ScopeRootsValue),
		DCLib.SearchScopeKind.Catalog or DCLib.SearchScopeKind.Everywhere => Array.Empty<string>(),
		_ => this.ScopeRootsValue,
	};

	public void Dispose()
	{
		// The index service is a shared instance. Unsubscribing first keeps it from holding this
		// view model alive or calling into it after disposal.
		this.IndexService.StatusChanged -= OnIndexStatusChanged;
		this.TypingTimer.Stop();
		this.Running?.Cancel();
		this.Running = null;
		this.ResultThrottler.Dispose();
		this.CurrentResults?.Dispose();
		// The two fields may hold the same set. Disposing it only once avoids a second Dispose on
		// the shared object.
		if (!ReferenceEquals(this.LastCompleteResults, this.CurrentResults)) this.LastCompleteResults?.Dispose();
		this.CurrentResults = null;
		this.LastCompleteResults = null;
	}
}
