using System.Threading;
using MelsaRa.DiskCommander.LibEngine.Checksum;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

partial class DuplicateScanService
{
	/// <summary>Prüft jede Datei der Gruppe einmal je Runde; nur Treffer rücken nach, der Rest wird verworfen.</summary>
	private void GenerateHashesForAllCandidates(
		int iteration,
		List<DuplicateGroup> groups,
		CancellationToken cancellationToken,
		IProgress<DuplicateScanProgress> progress)
	{
		// Gruppen, die in dieser Runde noch mit einem Fenster geprüft werden
		var deferred = new List<CandidateGroup>();

		// Gruppen, die bis zum Ende verglichen werden; was dabei übrig bleibt, ist gleich
		var checkToEnd = new List<CandidateGroup>();

		var filesLeft = 0;

		foreach (var group in _groups)
		{
			(iteration < WindowRounds(group.Sampled) ? deferred : checkToEnd).Add(group);
			filesLeft += group.Files.Count;
		}

		// To-end rounds report each finished file, because single large files take long.
		var rounds = new RoundProgress(progress, iteration + 1, _estimatedRounds, filesLeft, checkToEnd.Count > 0);
		var next = new List<CandidateGroup>();

		if (deferred.Count > 0)
			HashWindows(iteration, deferred, next, rounds, cancellationToken);

		if (checkToEnd.Count > 0)
			CompareToEnd(checkToEnd, rounds, cancellationToken);

		// Only groups that matched in an uncovering window continue; to-end groups never return
		// here.
		_groups = next;
		rounds.Finish(_bytesRead, _totalBytesToRead);

		// Confirmed groups are emitted every round, so results grow while the scan continues.
		AddGroups(groups, iteration + 1, progress, cancellationToken);
	}

	/// <summary>Prüft die Dateien der Gruppen im Fenster der aktuellen Runde.</summary>
	private void HashWindows(
		int iteration,
		List<CandidateGroup> source,
		List<CandidateGroup> next,
		RoundProgress rounds,
		CancellationToken cancellationToken)
	{
		// jede Datei mit dem Fenster ihrer Gruppe
		var files = new List<FileObject>();
		var windows = new HashWindow[source.Count];
		var fileWindows = new List<HashWindow>();

		for (var i = 0; i < source.Count; i++)
		{
			var size = source[i].Size;
			windows[i] = GetWindow(iteration, size, source[i].Sampled);

			foreach (var fileObject in source[i].Files)
			{
				files.Add(fileObject);
				fileWindows.Add(windows[i]);
			}
		}

		var checksums = new FileChecksum[files.Count];

		// das zugelassene Maß je Volume oder Cloud-Rahmen gilt für jede Datei auf ihm
		void HashVolume(List<int> indices)
		{
			var limit = GetReadLimit(files[indices[0]]);

			if (limit <= 1)
			{
				foreach (var index in indices)
				{
					cancellationToken.ThrowIfCancellationRequested();
					checksums[index] = ReadChecksum(files[index], fileWindows[index]);
					rounds.OneDone();
				}
			}
			else
			{
				var options = new ParallelOptions { MaxDegreeOfParallelism = limit, CancellationToken = cancellationToken };

				Parallel.For(0, indices.Count, options, position =>
				{
					var index = indices[position];

					checksums[index] = ReadChecksum(files[index], fileWindows[index]);
					rounds.OneDone();
				});
			}
		}

		// Jedes Volume und jeder Cloud-Rahmen hat sein eigenes zugelassenes Maß gleichzeitiger Lese-Threads
		var perVolume = GroupByVolume(files);

		if (perVolume.Count == 1)
		{
			HashVolume(perVolume[0]);
		}
		else
		{
			var options = new ParallelOptions
			{
				MaxDegreeOfParallelism = perVolume.Count,
				CancellationToken = cancellationToken
			};

			Parallel.ForEach(perVolume, options, HashVolume);
		}

		// checksums is in the same order as files, filled group by group, so one cursor walks the
		// groups again in that order.
		var cursor = 0;

		for (var position = 0; position < source.Count; position++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var group = source[position];

			var byHash = new Dictionary<string, List<FileObject>>();
			var equal = new List<List<FileObject>>();

			foreach (var fileObject in group.Files)
			{
				var checksum = checksums[cursor++];

				// Unreadable files are dropped from their group and their bytes are not counted.
				if (checksum?.Hash == null)
					continue;

				_bytesRead += checksum.BytesRead;

				if (!byHash.TryGetValue(checksum.Hash, out List<FileObject> bucket))
				{
					bucket = [];
					byHash.Add(checksum.Hash, bucket);
					equal.Add(bucket);
				}

				bucket.Add(fileObject);
			}

			// Nach einem Vollabgleich aller Bytes ist pro Bucket bereits die Gruppe gleicher Dateien gegeben
			var coveredSize = windows[position].Covers(group.Size);

			foreach (var bucket in equal)
			{
				if (bucket.Count <= 1)
					continue;

				if (coveredSize)
				{
					_complete.Add(bucket);
				}
				else
				{
					// Nur Dateien, deren Fenster nicht das Ende erreicht, rücken in einen neuen Gang
					next.Add(new CandidateGroup(group.Size, group.Sampled, bucket));
				}
			}
		}
	}

	/// <summary>Vergleicht die verbliebenen Gruppen bis zum Ende ihrer Dateien.</summary>
	private void CompareToEnd(List<CandidateGroup> source, RoundProgress rounds, CancellationToken cancellationToken)
	{
		// Ergebnis je Gruppe
		var results = new ToEndResult[source.Count];

		// Das zugelassene Maß je Volume oder Cloud-Rahmen; eine Gruppe kann auf mehreren liegen.
		var limits = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
		var buckets = new Dictionary<object, (List<int> Indices, int Limit)>(ReferenceEqualityComparer.Instance);
		var unbound = new object();    // Dateien ohne Volume oder Unterwurzel
		var shared = new object();     // Gruppen auf mehreren Volumes

		for (var index = 0; index < source.Count; index++)
		{
			object resource = null;
			var limit = int.MaxValue;

			foreach (var fileObject in source[index].Files)
			{
				var owner = fileObject.GetVolumeOrSubRoot ?? unbound;

				if (!limits.TryGetValue(owner, out var own))
				{
					own = GetReadLimit(fileObject);
					limits.Add(owner, own);
				}

				limit = Math.Min(limit, own);
				// A group whose files lie on different owners is filed under the shared key,
				// limited by its slowest owner.
				resource = resource == null || resource == owner ? owner : shared;
			}

			var key = resource ?? unbound;

			if (!buckets.TryGetValue(key, out var bucket))
			{
				// A new bucket is not stored yet; the assignment below inserts it, since value
				// tuples are copied.
				bucket = ([], limit);
			}

			bucket.Indices.Add(index);

			buckets[key] = (bucket.Indices, Math.Min(bucket.Limit, limit));
		}

		void CompareBucket((List<int> Indices, int Limit) bucket)
		{
			if (bucket.Limit <= 1)
			{
				foreach (var index in bucket.Indices)
					results[index] = CompareGroupToEnd(source[index], 1, rounds, cancellationToken);

				return;
			}

			// Parallel je Gruppe – aber nur so viele gleichzeitig, wie das Zugriffsmaß zulässt,
			// und für jede auch nur mit ihrem Teil davon.
			var fanOut = Math.Min(bucket.Limit, bucket.Indices.Count);
			// Example: limit 8 over 3 groups gives fanOut 3 and 2 readers per group, so about 6
			// reads at once.
			var memberLimit = Math.Max(1, bucket.Limit / fanOut);
			var options = new ParallelOptions { MaxDegreeOfParallelism = fanOut, CancellationToken = cancellationToken };

			Parallel.ForEach(bucket.Indices, options, index =>
				results[index] = CompareGroupToEnd(source[index], memberLimit, rounds, cancellationToken));
		}

		if (buckets.Count == 1)
		{
			CompareBucket(buckets.Values.First());
		}
		else
		{
			var options = new ParallelOptions { MaxDegreeOfParallelism = buckets.Count, CancellationToken = cancellationToken };

			Parallel.ForEach(buckets.Values, options, CompareBucket);
		}

		// Results are merged after all parallel work so _bytesRead and _complete are written by
		// one thread only.
		foreach (var (duplicates, bytesRead) in results)
		{
			_bytesRead += bytesRead;

			foreach (var duplicate in duplicates)
				_complete.Add(duplicate);
		}
	}

	/// <summary>Übernimmt die ganz gleichen Gruppen als Duplikatgruppen; die erste Datei gilt als Original.</summary>
	private void AddGroups(List<DuplicateGroup> groups, int round, IProgress<DuplicateScanProgress> progress, CancellationToken cancellationToken)
	{
		if (_complete.Count == 0)
			return;

		// Die Kennung jeder Datei wird parallel ermittelt
		var total = _complete.Sum(matches => matches.Count);
		var identities = new (uint, ulong, uint)?[_complete.Count][];
		var done = 0;
		var lastTick = Environment.TickCount;

		void Report(int filesDone) => progress?.Report(new DuplicateScanProgress(
			DuplicateScanPhase.ComparingContents, _bytesRead, _totalBytesToRead, round, _estimatedRounds, filesDone, total, true));

		Report(0);

		// Identity lookups are spread over 4 to 16 threads, whatever the processor count.
		var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 4, 16), CancellationToken = cancellationToken };

		Parallel.For(0, _complete.Count, options, g =>
		{
			var files = _complete[g];
			var fileIdentities = new (uint, ulong, uint)?[files.Count];

			for (var i = 0; i < files.Count; i++)
				fileIdentities[i] = FileIdentity.Of(files[i].FullPath);

			identities[g] = fileIdentities;

			var filesDone = Interlocked.Add(ref done, files.Count);
			var now = Environment.TickCount;

			if (now - Volatile.Read(ref lastTick) >= 100)
			{
				Volatile.Write(ref lastTick, now);
				Report(filesDone);
			}
		});

		for (var g = 0; g < _complete.Count; g++)
		{
			// je Datei nur ein Name
			var unique = FileIdentity.OneNameEach(_complete[g], identities[g]);

			// Fewer than two distinct files after that means no duplicate remains.
			if (unique.Count >= 2)
			{
				var duplicates = new FileObjectCollection();

				// Index 0 is the original: the shortest path, thanks to the earlier sort.
				for (var i = 1; i < unique.Count; i++)
				{
					duplicates.Add(unique[i]);
				}

				// adding one group of duplicates
				groups.Add(new DuplicateGroup(unique[0], duplicates));
			}
		}

		_complete.Clear();
		Report(total);
	}

	/// <summary>Ordnet alle Indizes einander zu, die auf demselben Volume oder derselben Unterwurzel liegen.</summary>
	private static List<List<int>> GroupByVolume(List<FileObject> files)
	{
		var buckets = new Dictionary<object, List<int>>(ReferenceEqualityComparer.Instance);
		var unbound = new object();

		for (var i = 0; i < files.Count; i++)
		{
			var key = files[i].GetVolumeOrSubRoot ?? unbound;

			if (!buckets.TryGetValue(key, out var indices))
			{
				indices = [];
				buckets.Add(key, indices);
			}

			indices.Add(i);
		}

		return [.. buckets.Values];
	}
}
