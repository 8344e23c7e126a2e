using System.Collections.Concurrent;
using MelsaRa.DiskCommander.LibEngine.MftScan;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// Searches drives, catalogs and archives by metadata and, optionally, file content,
/// with per-source progress.
/// </summary>
/// <remarks>
/// Per drive: a ready index is walked under a lease; without one an index is built
/// when allowed, otherwise the drive is enumerated directly.
/// </remarks>
public sealed class SearchEngine
{
	private readonly SearchIndexService IndexService;


	public SearchEngine(SearchIndexService indexService = null)
	{
		this.IndexService = indexService ?? SearchIndexService.Instance;
	}


	/// <summary>
	/// Runs the search: narrows the previous result when possible, otherwise walks every
	/// resolved source in parallel and, for a content query, reads the candidates' bytes.
	/// Progress is reported per source.
	/// </summary>
	public async Task<SearchResultSet> RunAsync(
		SearchQuery query,
		SearchRunOptions options = null,
		IProgress<SearchBatch> onBatch = null,
		IProgress<IReadOnlyList<SearchSourceStatus>> onStatus = null,
		CancellationToken cancellationToken = default,
		IProgress<SearchContentProgress> onContent = null)
	{
		// Default options apply when none are given, including an empty catalog list and no
		// previous result.
		if (options == null) options = new();

		System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

		// An empty query returns at once as a complete result with no sources, so it can later
		// serve as a base for narrowing.
		if (query.IsEmpty)
		{
			return new(query, Array.Empty<SearchHit>(), new List<SearchIndexLease>(), Array.Empty<SearchSourceStatus>(),
				0, watch.Elapsed, true, false, null, default);
		}

		// Narrowing: when the new criteria only tighten a complete previous search, its
		// rows are filtered instead of walking the sources again.
		if (CanNarrow(query, options.Previous))
		{
			SearchResultSet narrowed = this.Narrow(query, options.Previous, options, onBatch, watch, cancellationToken);
			{
				return narrowed;
			}
		}

		SearchResultSet fullResult = await this.RunFullAsync(query, options, onBatch, onStatus, onContent, watch, cancellationToken).ConfigureAwait(false);
		{
			return fullResult;
		}
	}

	/// <summary>
	/// Whether `previous` is provably a superset of what `query` will find. Only a
	/// COMPLETE previous set qualifies (one missing hits can miss narrowed ones too),
	/// and the containment rule lives on the query itself.
	/// </summary>
	private static Boolean CanNarrow(SearchQuery query, SearchResultSet previous)
	{
		return previous != null && previous.IsComplete && query.Narrows(previous.Query);
	}

	/// <summary>
	/// Filters the previous rows by the new name criteria - no index, no walk. Cancellation keeps
	/// whatever was already filtered (the user stopped, not failed). Leases are re-acquired
	/// per volume so the narrowed rows keep their index-generation pins.
	/// </summary>
	private SearchResultSet Narrow(SearchQuery query, SearchResultSet previous, SearchRunOptions options, IProgress<SearchBatch> onBatch,
		System.Diagnostics.Stopwatch watch, CancellationToken cancellationToken)
	{
		List<SearchHit> kept = new();
		ISearchNameMatcher matcher = query.Name;
		Boolean needsPath = matcher.RequiresFullPath;

		foreach (SearchHit hit in previous.Hits)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				break;
			}

			ISearchHitSource source = hit.Source;
			// Narrowing tests only the name and, where needed, the full path; the metadata
			// criteria of the earlier rows are not checked again.
			String name = source.GetName(hit.Index);
			ReadOnlySpan<Char> fullPath = needsPath ? source.GetFullPath(hit.Index).AsSpan() : default;

			if (matcher.Matches(name.AsSpan(), fullPath))
			{
				kept.Add(hit);
			}
		}

		if (onBatch != null)
		{
			// A single batch carries every kept row, with the earlier result's examined count as
			// its progress figure.
			onBatch.Report(new(kept, kept.Count, previous.Count, watch.Elapsed));
		}

		// A volume whose index is no longer available just gets no lease, and its rows are kept
		// anyway.
		List<SearchIndexLease> leases = this.ReacquireLeases(previous);

		List<SearchSourceStatus> sources = new(previous.Sources.Count);
		foreach (SearchSourceStatus status in previous.Sources)
		{
			SearchSourceStatus rebased = status;

			// The previous source rows are reused and only Matched is recomputed, so index state
			// and build times still describe the earlier run.
			rebased.Matched = CountFor(kept, status.VolumeRoot);
			sources.Add(rebased);
		}

		// A stop during filtering yields an incomplete result, which later searches will not
		// narrow further; the earlier content matches are carried over as they were.
		SearchResultSet result = new(query, kept, leases, sources, previous.Count, watch.Elapsed, !cancellationToken.IsCancellationRequested, true, previous.ContentByPath, previous.Content);

		return result;
	}

	/// <summary>
	/// Re-acquires an index lease for every volume the previous result holds, so the
	/// narrowed result pins the same index generations its rows came from.
	/// </summary>
	private List<SearchIndexLease> ReacquireLeases(SearchResultSet previous)
	{
		List<SearchIndexLease> leases = new();

		foreach (SearchSourceStatus status in previous.Sources)
		{
			SearchIndexLease held = this.IndexService.TryAcquire(status.VolumeRoot);

			if (held != null)
			{
				leases.Add(held);
			}
		}

		return leases;
	}

	/// <summary>
	/// The hits a given volume contributed - narrowing rebases each row's Matched count
	/// from these so it stays per-source.
	/// </summary>
	private static Int32 CountFor(List<SearchHit> hits, String volumeRoot)
	{
		Int32 count = 0;

		foreach (SearchHit hit in hits)
		{
			// Volume roots are compared ignoring case, the same rule the source dictionary uses.
			if (String.Equals(hit.Source.VolumeRoot, volumeRoot, StringComparison.OrdinalIgnoreCase))
			{
				count++;
			}
		}

		return count;
	}

	/// <summary>
	/// The full two-stage search, everything not covered by the narrowing fast path.
	/// </summary>
	private async Task<SearchResultSet> RunFullAsync(SearchQuery query, SearchRunOptions options,
		IProgress<SearchBatch> onBatch, IProgress<IReadOnlyList<SearchSourceStatus>> onStatus, IProgress<SearchContentProgress> onContent,
		System.Diagnostics.Stopwatch watch, CancellationToken cancellationToken)
	{
		// The volumes come from the query's scope; a catalog-only session resolves no
		// local volumes at all.
		IReadOnlyList<String> volumes = options.CatalogsOnly ? Array.Empty<String>() : SearchEngine.ResolveVolumes(query.Scope);

		// Catalog sources follow the volumes in the reported order.
		List<String> order = new(volumes);

		foreach (ISearchCatalog catalog in options.Catalogs) order.Add(catalog.SourceKey);

		// A content search publishes its rows from stage 2 instead - stage 1 only
		// gathers the candidates.
		IProgress<SearchBatch> stage1Batches = query.HasContentSearch ? null : onBatch;

		ConcurrentDictionary<String, SearchSourceStatus> sources = new(StringComparer.OrdinalIgnoreCase);

		ConcurrentBag<SearchIndexLease> leases = new();

		List<SearchHit> hits = new();
		Object hitGate = new();
		Int64 examined = 0;

		void ReportStatus()
		{
			if (onStatus != null)
			{
				onStatus.Report(SnapshotSources(sources, order));
			}
		}

		void Update(String volume, Func<SearchSourceStatus, SearchSourceStatus> change)
		{
			// The change function runs on a freshly made entry when the source is not yet known,
			// so an update for an unseeded key still has a full starting status.
			sources.AddOrUpdate(
				volume,
				key => change(new(key, VolumeIndexState.NotStarted, 0, false, 0, null, default)),
				(key, existing) => change(existing));

			ReportStatus();
		}

		// Seed every source so the popover knows the full roster immediately.
		foreach (String volume in volumes)
		{
			// Catalogs are seeded as Ready with progress 1 because they need no index build.
			sources[volume] = new(volume, this.IndexService.GetStatus(volume).State, 0, false, 0, null, default);
		}

		foreach (ISearchCatalog catalog in options.Catalogs)
		{
			sources[catalog.SourceKey] = new(catalog.SourceKey, VolumeIndexState.Ready, 1, false, 0, null, catalog.BuiltUtc);
		}

		ReportStatus();

		Task[] tasks = new Task[volumes.Count + options.Catalogs.Count];

		for (Int32 i = 0; i < volumes.Count; i++)
		{
			String volume = volumes[i];

			tasks[i] = Task.Run(async () =>
			{
				// Archive names seen during the walk, searched once the walk is done.
				ConcurrentBag<String> archives = options.Archives != null && !query.HasContentSearch
					? new() : null;

				SearchIndexLease lease = this.IndexService.TryAcquire(volume);

				// No index yet: build one, unless the volume cannot be indexed - then it is
				// enumerated directly.
				if (lease == null && options.BuildMissingIndexes)
				{
					if (!this.IndexService.CanIndex(volume, out String reason))
					{
						Update(volume, current =>
						{
							current.IndexState = VolumeIndexState.Unavailable;
							current.UnavailableReason = reason;

							return current;
						});

						Int32 walkedOnly = SearchEngine.SearchByEnumeration(volume, query, options, hits, hitGate,
							stage1Batches, watch, ref examined, cancellationToken, archives);

						walkedOnly += SearchEngine.SearchArchivesOf(volume, archives, query, options, hits, hitGate,
							stage1Batches, watch, ref examined, cancellationToken);

						Update(volume, current =>
						{
							current.Searched = true;
							current.Matched = walkedOnly;

							return current;
						});

						return;
					}

					Progress<VolumeIndexStatus> progress = new(status =>
					{
						Update(volume, current =>
						{
							current.IndexState = status.State;
							current.IndexProgress = status.Progress;

							return current;
						});
					});

					lease = await this.IndexService.AcquireAsync(volume, progress, cancellationToken)
						.ConfigureAwait(false);
				}

				// This is reached when indexes may not be built or when AcquireAsync returns none;
				// a stop here leaves the volume unsearched, which makes the whole result partial.
				if (lease == null)
				{
					VolumeIndexState state = this.IndexService.GetStatus(volume).State;

					Update(volume, current =>
					{
						current.IndexState = state;

						return current;
					});

					// No lease: walk the volume directly.
					if (!cancellationToken.IsCancellationRequested)
					{
						Int32 walkedOnly = SearchEngine.SearchByEnumeration(volume, query, options, hits, hitGate,
							stage1Batches, watch, ref examined, cancellationToken, archives);

						walkedOnly += SearchEngine.SearchArchivesOf(volume, archives, query, options, hits, hitGate,
							stage1Batches, watch, ref examined, cancellationToken);

						Update(volume, current =>
						{
							current.Searched = true;
							current.Matched = walkedOnly;

							return current;
						});
					}

					return;
				}

				leases.Add(lease);

				Update(volume, current =>
				{
					current.IndexState = VolumeIndexState.Ready;
					current.IndexProgress = 1;
					current.IndexBuiltUtc = lease.BuiltUtc;

					return current;
				});

				Int32 matched = SearchEngine.SearchVolume(lease.Result, query, options, hits, hitGate,
					stage1Batches, watch, ref examined, cancellationToken, archives);

				// Archives AFTER the index walk.
				matched += SearchEngine.SearchArchivesOf(volume, archives, query, options, hits, hitGate,
					stage1Batches, watch, ref examined, cancellationToken);

				Update(volume, current =>
				{
					current.Searched = true;
					current.Matched = matched;

					return current;
				});
			});
		}

		// Each catalog searches on its own task.
		for (Int32 c = 0; c < options.Catalogs.Count; c++)
		{
			ISearchCatalog catalog = options.Catalogs[c];

			tasks[volumes.Count + c] = Task.Run(() =>
			{
				if (query.HasContentSearch)
				{
					// Content needs bytes, and bytes live on real volumes - never here.
					Update(catalog.SourceKey, current =>
					{
						current.IndexState = VolumeIndexState.Unavailable;
						current.UnavailableReason = catalog.ContentUnsupportedReason;
						current.Searched = true;

						return current;
					});

					return;
				}

				IReadOnlyList<SearchHit> found = catalog.Search(query, cancellationToken, out Int64 catalogExamined);

				// Catalog entry counts are added to the same shared counter the volume tasks use,
				// so the addition has to be interlocked.
				Interlocked.Add(ref examined, catalogExamined);

				List<SearchHit> added = new();
				Int32 total;

				lock (hitGate)
				{
					foreach (SearchHit hit in found)
					{
						// Catalog rows take whatever room is left under the cap; Matched then
						// counts only the rows actually added.
						if (hits.Count >= options.MaxResults) break;

						hits.Add(hit);
						added.Add(hit);
					}

					total = hits.Count;
				}

				if (added.Count > 0 && stage1Batches != null)
				{
					stage1Batches.Report(new(added, total, Interlocked.Read(ref examined), watch.Elapsed));
				}

				Update(catalog.SourceKey, current =>
				{
					current.Searched = true;
					current.Matched = added.Count;

					return current;
				});
			});
		}

		// Best effort under cancellation: a crashed volume must not abort the others.
		try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch (Exception ex) { Log?.Error("SearchEngine.RunFullAsync", ex); }

		// Complete only if the search was not cancelled and every source finished: the
		// narrowing fast path trusts a complete result as a superset.
		Boolean complete = !cancellationToken.IsCancellationRequested;

		// A source whose task threw never got Searched set, so the crash turns the result partial
		// instead of passing as complete.
		foreach (SearchSourceStatus status in sources.Values)
		{
			if (!status.Searched) { complete = false; break; }
		}

		List<SearchIndexLease> finalLeases = new(leases);

		// Stage 2 reads the candidates' bytes when the query has a content term.
		IReadOnlyDictionary<String, ContentResult> contentByPath = null;
		SearchContentProgress contentProgress = default;

		IReadOnlyList<SearchHit> survivors = hits;

		// Stage 2 is skipped after a stop, so the survivors are then the raw metadata candidates
		// and the result is already partial.
		if (query.HasContentSearch && !cancellationToken.IsCancellationRequested)
		{
			survivors = RunContentStage(query, options, hits, onBatch, onContent, watch,
				out contentByPath, out contentProgress, cancellationToken);

			// A stop during stage 2 leaves the result partial.
			complete = complete && !cancellationToken.IsCancellationRequested;
		}

		watch.Stop();

		// Timing line at Debug level.
		Log?.Debug("Search '{0}': {1:N0} hits from {2:N0} entries in {3:N0} ms ({4})",
			query.Text, survivors.Count, examined, watch.Elapsed.TotalMilliseconds,
			complete ? "complete" : "partial");

		// The snapshot follows the order list, with volumes first and then catalogs in option
		// order.
		SearchResultSet result = new(query, survivors, finalLeases, SnapshotSources(sources, order),
			examined, watch.Elapsed, complete, false, contentByPath, contentProgress);

		return result;
	}


	/// <summary>
	/// Stage 2: reads the file BYTES of the metadata candidates and keeps those whose
	/// content matches, recording each file's match result by path. The number of
	/// parallel readers comes from <see cref="ReadersFor"/>; the token is checked per file.
	/// </summary>
	private static IReadOnlyList<SearchHit> RunContentStage(
		SearchQuery query,
		SearchRunOptions options,
		List<SearchHit> candidates,
		IProgress<SearchBatch> onBatch,
		IProgress<SearchContentProgress> onContent,
		System.Diagnostics.Stopwatch watch,
		out IReadOnlyDictionary<String, ContentResult> contentByPath,
		out SearchContentProgress progress,
		CancellationToken cancellationToken)
	{
		ContentMatcher matcher = new(query.Content);

		ConcurrentDictionary<String, ContentResult> content = new(StringComparer.OrdinalIgnoreCase);
		contentByPath = content;

		progress = new(candidates.Count, 0, 0, 0, 0, 0, 0, 0);

		// An invalid content pattern or an empty candidate list yields no survivors at all, not
		// the unfiltered candidates.
		if (!matcher.IsValid || candidates.Count == 0)
		{
			onContent?.Report(progress);

			return Array.Empty<SearchHit>();
		}

		List<SearchHit> survivors = new();
		Object gate = new();

		Int32 read = 0, filesWithMatches = 0, totalMatches = 0;
		Int32 skippedBinary = 0, skippedTooLarge = 0, skippedUnreadable = 0;
		Int64 bytesRead = 0;

		// Matching rows are handed over in batches of 32.
		List<SearchHit> batch = new();

		// Reader count by drive; a single reader while the system asks to yield.
		Int32 degree = ReadersFor(candidates, options);

		// As in SearchVolume, the token is left out of ParallelOptions so a stop ends the loop
		// quietly and the partial survivors and counters are still reported.
		ParallelOptions parallel = new() { MaxDegreeOfParallelism = degree, CancellationToken = CancellationToken.None };

		// The reader count goes to the log.
		Log?.Debug("Content search over {0:N0} candidates with {1} reader(s)", candidates.Count, degree);

		Parallel.ForEach(candidates, parallel, hit =>
		{
			if (cancellationToken.IsCancellationRequested) return;

			// Directories pass stage 1 (category folders...) but have no bytes.
			if (hit.IsDirectory)
			{
				// A directory counts as read so the read count can reach the candidate count, but
				// it never becomes a survivor.
				Interlocked.Increment(ref read);

				return;
			}

			// One FullPath call per file, reused everywhere below.
			String fullPath = hit.FullPath;

			ContentResult result;

			try
			{
				result = matcher.Match(fullPath, options.MaxMatchesPerFile, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// A Stop during the read: done.
				return;
			}

			Interlocked.Increment(ref read);
			Interlocked.Add(ref bytesRead, result.BytesRead);

			switch (result.SkipReason)
			{
				case ContentSkipReason.Binary:
					Interlocked.Increment(ref skippedBinary);

					return;

				case ContentSkipReason.TooLarge:
					Interlocked.Increment(ref skippedTooLarge);

					return;

				case ContentSkipReason.Unreadable:
					Interlocked.Increment(ref skippedUnreadable);

					return;
			}

			if (!result.HasMatch) return;

			content[fullPath] = result;
			Interlocked.Increment(ref filesWithMatches);
			Interlocked.Add(ref totalMatches, result.TotalMatches);

			List<SearchHit> due = null;

			// The full batch is swapped for a new list under the lock and reported after it is
			// released, so no batch is sent twice and no callback runs while the lock is held.
			lock (gate)
			{
				survivors.Add(hit);
				batch.Add(hit);

				if (batch.Count >= 32)
				{
					due = batch;
					batch = new();
				}
			}

			if (due != null)
			{
				onBatch?.Report(new(due, Volatile.Read(ref filesWithMatches), Volatile.Read(ref read), watch.Elapsed, content));
			}

			onContent?.Report(new SearchContentProgress(
				candidates.Count, Volatile.Read(ref read), Volatile.Read(ref filesWithMatches), Volatile.Read(ref totalMatches),
				Volatile.Read(ref skippedBinary), Volatile.Read(ref skippedTooLarge), Volatile.Read(ref skippedUnreadable),
				Interlocked.Read(ref bytesRead)));
		});

		// The remaining rows.
		if (batch.Count > 0)
		{
			onBatch?.Report(new(batch, filesWithMatches, read, watch.Elapsed, content));
		}

		progress = new(candidates.Count, read, filesWithMatches, totalMatches,
			skippedBinary, skippedTooLarge, skippedUnreadable, bytesRead);
		onContent?.Report(progress);

		{
			IReadOnlyList<SearchHit> readOnly = survivors;

			return readOnly;
		}
	}

	/// <summary>
	/// The stage-2 reader pool: the LEAST parallel drive among the candidates' volumes,
	/// and a single reader while the system asks the search to yield.
	/// </summary>
	private static Int32 ReadersFor(List<SearchHit> candidates, SearchRunOptions options)
	{
		// When ShouldYield reports true, one reader is used no matter what drives the candidates
		// sit on.
		if (options.ShouldYield?.Invoke() ?? false)
		{
			return 1;
		}

		Int32 degree = Int32.MaxValue;
		HashSet<String> seen = new(StringComparer.OrdinalIgnoreCase);

		foreach (SearchHit hit in candidates)
		{
			if (!seen.Add(hit.Source.VolumeRoot)) continue;

			// The slowest drive sets the pool size: candidates on drives recommending 8 and 2
			// readers get 2.
			degree = Math.Min(degree, StorageMedia.RecommendedReaders(hit.Source.VolumeRoot));
		}

		if (degree != Int32.MaxValue)
		{
			return degree;
		}

		// No candidates: two readers.
		{
			Int32 fallback = 2;

			return fallback;
		}
	}

	private static IReadOnlyList<SearchSourceStatus> SnapshotSources(
		ConcurrentDictionary<String, SearchSourceStatus> sources,
		IReadOnlyList<String> order)
	{
		List<SearchSourceStatus> snapshot = new(order.Count);

		foreach (String volume in order)
		{
			if (sources.TryGetValue(volume, out SearchSourceStatus status))
			{
				snapshot.Add(status);
			}
		}

		IReadOnlyList<SearchSourceStatus> readOnly = snapshot;
		return readOnly;
	}

	/// <summary>
	/// Walks ONE volume's index (lease already held) and appends its hits.
	/// `examined` may be SHARED across the parallel volumes; this volume's count is
	/// added to it once, after the walk.
	/// </summary>
	private static Int32 SearchVolume(
		MftScanResult result,
		SearchQuery query,
		SearchRunOptions options,
		List<SearchHit> hits,
		Object hitGate,
		IProgress<SearchBatch> onBatch,
		System.Diagnostics.Stopwatch watch,
		ref Int64 examined,
		CancellationToken cancellationToken,
		ConcurrentBag<String> archives = null)
	{
		MftEntryStore store = result.Store;
		MftIndexHitSource source = new(result);
		var entryCount = store.Count;
		var rootIndex = result.RootIndex;
		var matched = 0;

		// Directory verdicts, when available, reject entries whose parent chain fails
		// the name or scope test.
		DirectoryVerdicts verdicts = DirectoryVerdicts.TryCreate(result, query);

		// Full paths are built only when a criterion needs them.
		Boolean needsPath = verdicts != null
			? query.Name.RequiresFullPath || (query.Path?.IsSet ?? false) || (query.Category?.RequiresFullPath ?? false)
			: query.RequiresFullPath;

		// Hits are collected per range and added under the lock once per range.
		Int64 examinedHere = 0;

		// Entries are split into fixed ranges of 16,384 indexes, so 50,000 entries become three
		// full ranges and one of 848; cancellation and the result cap are both checked per range,
		// not per entry.
		System.Collections.Concurrent.OrderablePartitioner<Tuple<Int32, Int32>> ranges = System.Collections.Concurrent.Partitioner.Create(0, entryCount, 16_384);

		// The token is kept out of ParallelOptions so a stop never makes Parallel.ForEach throw;
		// each range tests the token itself and returns, leaving the hits gathered so far in
		// place.
		ParallelOptions parallel = new() { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = CancellationToken.None };

		Parallel.ForEach(ranges, parallel, range =>
		{
			// Cancellation is checked per range.
			if (cancellationToken.IsCancellationRequested) return;

			List<SearchHit> local = new();

			for (Int32 i = range.Item1; i < range.Item2; i++)
			{
				// Skip the volume-root entry and the metafiles.
				if (i == rootIndex || result.IsMetafile(i)) continue;

				// Archives are spotted in the same walk.
				if (archives != null && SearchArchives.IsArchive(store.NameSpan(i), store.IsDirectory(i), store.AttributesOf(i)))
				{
					String archiveFull = result.GetFullPath(i);

					// Only archives inside the scope are kept.
					if (query.Scope.ContainsPath(archiveFull.AsSpan()) && !query.Scope.Exclusions.IsExcluded(archiveFull.AsSpan()))
					{
						archives.Add(archiveFull);
					}
				}

				if (!query.MatchesMetadata(store.IsDirectory(i), store.SizeOf(i), store.AllocatedSizeOf(i),
						store.CreationFiletimeOf(i), store.LastWriteFiletimeOf(i), store.AttributesOf(i)) ||
				    !query.MatchesName(store.NameSpan(i)))
				{
					continue;
				}

				// Verdict gate: the parent chain must pass the name pattern and the scope.
				if (verdicts != null)
				{
					Int32 parentIndex = store.ParentIndexOf(i);

					if (!verdicts.Admits(parentIndex))
					{
						continue;
					}
				}

				// The full path is checked last, only when needed.
				if (!needsPath ||
				    query.MatchesFullPath(store.NameSpan(i), result.GetFullPath(i).AsSpan(), true))
				{
					local.Add(new(source, i));
				}
			}

			Interlocked.Add(ref examinedHere, range.Item2 - range.Item1);

			if (local.Count == 0) return;

			Int32 total;

			lock (hitGate)
			{
				// The cap is tested before a whole range is added, so the shared list can end up
				// above MaxResults by at most one range's hits, and a range arriving after the cap
				// is dropped entirely.
				if (hits.Count >= options.MaxResults) return;

				hits.AddRange(local);
				total = hits.Count;
			}

			// Only ranges that were actually added count towards this volume's Matched, so a range
			// dropped at the cap adds nothing.
			Interlocked.Add(ref matched, local.Count);

			if (onBatch == null) return;

			onBatch.Report(new SearchBatch(
				local,
				total,
				Interlocked.Read(ref examinedHere),
				watch.Elapsed
			));
		});

		// Add this volume's count to the shared counter once.
		Interlocked.Add(ref examined, examinedHere);

		verdicts?.Dispose();

		return matched;
	}

	/// <summary>
	/// Fallback walker for a volume without an MFT index: enumerates the volume's
	/// scope roots directly (or the whole root when none match it) and applies the
	/// same query. The result budget is <see cref="SearchRunOptions.MaxResults"/>.
	/// </summary>
	private static Int32 SearchByEnumeration(
		String volume,
		SearchQuery query,
		SearchRunOptions options,
		List<SearchHit> hits,
		Object hitGate,
		IProgress<SearchBatch> onBatch,
		System.Diagnostics.Stopwatch watch,
		ref Int64 examined,
		CancellationToken cancellationToken,
		ConcurrentBag<String> archives = null)
	{
		List<String> walkRoots = new();

		foreach (String root in query.Scope.Roots)
		{
			if (String.Equals(Path.GetPathRoot(root), volume, StringComparison.OrdinalIgnoreCase)
			    && Directory.Exists(root))
			{
				walkRoots.Add(root);
			}
		}

		// When no scope root lies on this volume and exists, the whole volume root is walked
		// instead.
		if (walkRoots.Count == 0) walkRoots.Add(volume);

		EnumerationHitSource source = new(volume);

		// A drive known to have no seek penalty walks with the recommended number of
		// readers (at least four); any other drive walks with four.
		Int64 enumerated = 0;
		// Worked examples: a drive confirmed free of seek penalty that recommends 8 readers walks
		// with 8; one that recommends 2 is raised to 4; a drive whose seek penalty is uncertain
		// walks with 4.
		Int32 walkFanOut = !StorageMedia.HasSeekPenalty(volume, out Boolean certain) && certain ? Math.Max(4, StorageMedia.RecommendedReaders(volume)) : 4;

		Int32 matched = EnumerationSearch.Search(walkRoots, query, source, batch =>
		{
			Int32 total;

			lock (hitGate)
			{
				// A batch that comes in once the cap is reached is dropped entirely, and nothing
				// is reported for it.
				if (hits.Count >= options.MaxResults) return;

				hits.AddRange(batch);
				total = hits.Count;
			}

			if (onBatch == null) return;

			onBatch.Report(new(
				batch,
				total,
				Interlocked.Read(ref enumerated),
				watch.Elapsed
			));
		}, ref enumerated, options.BatchSize, walkFanOut, cancellationToken, archives);

		// `examined` may be SHARED across parallel volumes.
		Interlocked.Add(ref examined, enumerated);

		return matched;
	}

	/// <summary>
	/// Searches inside the archives found on one volume through the archive source;
	/// their hits are added and reported like any other batch.
	/// </summary>
	private static Int32 SearchArchivesOf(
		String volume,
		ConcurrentBag<String> archives,
		SearchQuery query,
		SearchRunOptions options,
		List<SearchHit> hits,
		Object hitGate,
		IProgress<SearchBatch> onBatch,
		System.Diagnostics.Stopwatch watch,
		ref Int64 examined,
		CancellationToken cancellationToken)
	{
		// No archive source, no archives found, or a stop means the search contributes nothing; a
		// failure in the archive source is logged and counted as zero hits.
		if (archives == null || archives.IsEmpty || options.Archives == null || cancellationToken.IsCancellationRequested)
		{
			return 0;
		}

		List<String> paths = new(archives);

		// Archive paths are sorted because the bag hands them back in no fixed order.
		paths.Sort(StringComparer.OrdinalIgnoreCase);

		IReadOnlyList<SearchHit> found;
		Int64 containerStreams;

		try
		{
			found = options.Archives.Search(volume, paths, query, cancellationToken, out containerStreams);
		}
		catch (Exception ex)
		{
			Log?.Error("SearchEngine.SearchArchivesOf", ex);

			return 0;
		}

		Interlocked.Add(ref examined, containerStreams);

		List<SearchHit> added = new();
		Int32 matched;

		lock (hitGate)
		{
			foreach (SearchHit hit in found)
			{
				if (hits.Count >= options.MaxResults) break;

				hits.Add(hit);
				added.Add(hit);
			}

			// The batch total is the size of the shared list, while the return value is only this
			// volume's added rows.
			matched = hits.Count;
		}

		if (added.Count > 0 && onBatch != null)
		{
			onBatch.Report(new(added, matched, Interlocked.Read(ref examined), watch.Elapsed));
		}

		Int32 addedTotal = added.Count;

		return addedTotal;
	}


	/// <summary>
	/// Decides which drives a scope searches: explicit roots map to their volumes;
	/// AllLocalDrives is every ready fixed drive; AllDrives adds ready removable and
	/// network drives on top.
	/// </summary>
	public static IReadOnlyList<String> ResolveVolumes(SearchScope scope)
	{
		List<String> volumes = new();

		if (scope.Roots.Count > 0)
		{
			foreach (String root in scope.Roots)
			{
				String pathRoot = Path.GetPathRoot(root);

				if (!String.IsNullOrEmpty(pathRoot) && !Contains(volumes, pathRoot))
				{
					volumes.Add(pathRoot);
				}
			}

			// With explicit roots, only the Drive and all-drive scope kinds go on to the switch;
			// Drive keeps the volumes of its roots, and the all-drive kinds throw them away for
			// the drive list.
			if (scope.Kind is not SearchScopeKind.Drive and not SearchScopeKind.AllLocalDrives and not SearchScopeKind.AllDrives)
			{
				return volumes;
			}
		}

		switch (scope.Kind)
		{
			case SearchScopeKind.AllLocalDrives:
			case SearchScopeKind.AllDrives:
				// The all-drive kinds replace any root-derived volumes, so explicit roots never
				// narrow the volume list there.
				volumes.Clear();

				Boolean allDrives = scope.Kind == SearchScopeKind.AllDrives;

				foreach (DriveInfo drive in SafeGetDrives(
					d => d.DriveType == DriveType.Fixed ||
					     (allDrives && (d.DriveType == DriveType.Removable
					                    || d.DriveType == DriveType.Network))))
				{
					if (!Contains(volumes, drive.Name))
					{
						volumes.Add(drive.Name);
					}
				}

				break;
		}

		{
			IReadOnlyList<String> readOnly = volumes;
			return readOnly;
		}
	}

	private static Boolean Contains(List<String> volumes, String volume)
	{
		foreach (String existing in volumes)
		{
			if (String.Equals(existing, volume, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	private static DriveInfo[] SafeGetDrives(Func<DriveInfo, Boolean> wanted)
	{
		try
		{
			List<DriveInfo> ready = new();
			DriveInfo[] drives = DriveInfo.GetDrives();

			for (Int32 i = 0; i < drives.Length; i++)
			{
				DriveInfo drive = drives[i];

				try
				{
					// IsReady is only asked for drives the filter wants, and a drive that throws
					// here is skipped.
					if (wanted(drive) && drive.IsReady) ready.Add(drive);
				}
				catch
				{
					// One misbehaving drive must not hide the rest.
				}
			}

			drives = ready.ToArray();

			return drives;
		}
		catch
		{
			{
				DriveInfo[] empty = Array.Empty<DriveInfo>();

				return empty;
			}
		}
	}
}
