using System.Collections.Concurrent;

namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// Searches a volume that has no index by walking its folders, several at a time. Every entry
/// found is tested against the whole query; the hits go to the caller in batches.
/// </summary>
internal static class EnumerationSearch
{
	private static readonly EnumerationOptions WalkOptions = new()
	{
		IgnoreInaccessible = true,
		RecurseSubdirectories = false,
		ReturnSpecialDirectories = false,
		AttributesToSkip = 0
	};

	/// <summary>
	/// Walks everything below the roots. <paramref name="enumerated"/> is raised by the entries
	/// seen, while the walk runs; the batches are handed over from the walking threads. Returns
	/// the number of hits.
	/// </summary>
	public static int Search(
		IReadOnlyList<string> roots,
		SearchQuery query,
		EnumerationHitSource source,
		Action<List<SearchHit>> onBatch,
		ref long enumerated,
		int batchSize,
		int fanOut,
		CancellationToken cancellationToken,
		ConcurrentBag<string> archives = null)
	{
		var walk = new Walk(query, source, onBatch, Math.Max(1, batchSize), cancellationToken, archives);
		foreach (string root in roots)
		{
			walk.Enqueue(root);
		}

		Task[] workers = new Task[Math.Max(1, fanOut)];
		for (int i = 0; i < workers.Length; i++)
		{
			workers[i] = Task.Run(walk.Work);
		}

		// The count is published while the walkers run, so progress reports see it grow.
		long start = Interlocked.Read(ref enumerated);
		while (!Task.WaitAll(workers, 50))
		{
			Interlocked.Exchange(ref enumerated, start + walk.Enumerated);
		}
		Interlocked.Exchange(ref enumerated, start + walk.Enumerated);

		return walk.Matched;
	}

	private sealed class Walk
	{
		private readonly SearchQuery Query;
		private readonly EnumerationHitSource Source;
		private readonly Action<List<SearchHit>> OnBatch;
		private readonly int BatchSize;
		private readonly CancellationToken Token;
		private readonly ConcurrentBag<string> Archives;
		private readonly ConcurrentQueue<string> Pending = new();

		/// <summary>Folders queued or being read; the walk is over when it reaches zero.</summary>
		private int Outstanding;
		private long EnumeratedCount;
		private int MatchedCount;

		public Walk(SearchQuery query, EnumerationHitSource source, Action<List<SearchHit>> onBatch, int batchSize,
			CancellationToken token, ConcurrentBag<string> archives)
		{
			Query = query;
			Source = source;
			OnBatch = onBatch;
			BatchSize = batchSize;
			Token = token;
			Archives = archives;
		}

		public long Enumerated => Interlocked.Read(ref EnumeratedCount);

		public int Matched => Volatile.Read(ref MatchedCount);

		public void Enqueue(string folder)
		{
			Interlocked.Increment(ref Outstanding);
			Pending.Enqueue(folder);
		}

		public void Work()
		{
			List<SearchHit> batch = new();
			SpinWait idle = new();
			while (Volatile.Read(ref Outstanding) > 0 && !Token.IsCancellationRequested)
			{
				if (!Pending.TryDequeue(out string folder))
				{
					// Other walkers still read folders that may add more.
					idle.SpinOnce();
					continue;
				}
				idle.Reset();
				try
				{
					ReadFolder(folder, ref batch);
				}
				finally
				{
					Interlocked.Decrement(ref Outstanding);
				}
			}
			if (batch.Count > 0)
			{
				OnBatch(batch);
			}
		}

		private void ReadFolder(string folder, ref List<SearchHit> batch)
		{
			IEnumerable<FileSystemInfo> entries;
			try
			{
				entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", WalkOptions);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
			{
				return;
			}

			try
			{
				foreach (FileSystemInfo entry in entries)
				{
					Interlocked.Increment(ref EnumeratedCount);
					Visit(entry, ref batch);
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
			{
				// A folder that fails midway keeps what was read of it.
			}
		}

		private void Visit(FileSystemInfo entry, ref List<SearchHit> batch)
		{
			string name = entry.Name;
			string fullPath = entry.FullName;
			bool isDirectory = entry is DirectoryInfo;
			uint attributes = (uint)entry.Attributes;
			long size = isDirectory ? 0 : ((FileInfo)entry).Length;
			long created = ToFiletime(entry.CreationTimeUtc);
			long written = ToFiletime(entry.LastWriteTimeUtc);
			SearchScope scope = Query.Scope;

			if (Archives != null && SearchArchives.IsArchive(name, isDirectory, attributes)
				&& scope.ContainsPath(fullPath) && !scope.Exclusions.IsExcluded(fullPath))
			{
				Archives.Add(fullPath);
			}

			if (Query.MatchesMetadata(isDirectory, size, size, created, written, attributes)
				&& Query.MatchesName(name)
				&& Query.MatchesFullPath(name, fullPath, true))
			{
				batch.Add(new SearchHit(Source, Source.Add(name, fullPath, size, created, written, attributes, isDirectory)));
				Interlocked.Increment(ref MatchedCount);
				if (batch.Count >= BatchSize)
				{
					OnBatch(batch);
					batch = new List<SearchHit>();
				}
			}

			if (isDirectory && ShouldEnter((DirectoryInfo)entry, scope.Exclusions))
			{
				Enqueue(fullPath);
			}
		}

		/// <summary>Excluded folders are not entered, nor, if the exclusions say so, links and mounted volumes.</summary>
		private static bool ShouldEnter(DirectoryInfo folder, SearchExclusions exclusions)
		{
			if (exclusions.IsExcluded(folder.FullName))
			{
				return false;
			}
			if ((folder.Attributes & FileAttributes.ReparsePoint) == 0)
			{
				return true;
			}
			string target;
			try
			{
				// Cloud placeholders are reparse points without a link target; they are entered.
				target = folder.LinkTarget;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				return false;
			}
			if (target is null)
			{
				return true;
			}
			bool mountedVolume = target.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase);
			return mountedVolume ? !exclusions.SkipMountedVolumes : !exclusions.SkipReparsePoints;
		}

		private static long ToFiletime(DateTime utc)
		{
			try
			{
				return utc.ToFileTimeUtc();
			}
			catch (ArgumentOutOfRangeException)
			{
				return 0;
			}
		}
	}
}
