using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskCommander.LibEngine.Checksum;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>Sucht Duplikate unterhalb eines Ordners.</summary>
public sealed partial class DuplicateScanService
{
	/// <summary>Länge des Kopf- und des Endfensters.</summary>
	private const long HashStep = 64 * 1024;

	/// <summary>Obergrenze eines Blocks beim Vergleich bis zum Ende.</summary>
	private const long MaxHashChunkLength = 16 * 1024 * 1024;

	/// <summary>Übergabestücke beim Lesen innerhalb einer Prüfung.</summary>
	private const int ReadPieceLength = 256 * 1024;

	/// <summary>Anzahl der Stichproben je Datei.</summary>
	private const int SampleCount = 8;

	/// <summary>Länge jeder Stichprobe.</summary>
	private const int SampleLength = 8 * 1024;

	/// <summary>
	/// Files grouped by exact byte size; only sizes with at least two files survive
	/// RemoveLonelySizes, and BuildGroups empties the map after turning it into _groups.
	/// </summary>
	private readonly Dictionary<long, List<FileObject>> _candidatesBySize = [];

	/// <summary>Dateien mit gleicher Größe, die in die nächste Abgleichsrunde gehen; zu Beginn der Größenvergleich.</summary>
	private List<CandidateGroup> _groups = [];

	/// <summary>Gruppen ganz gleicher Dateien, die noch als Duplikatgruppen übernommen werden.</summary>
	private readonly List<List<FileObject>> _complete = [];

	/// <summary>Zahl der Runden, die mit einem Fenster prüfen, bevor bis zum Ende verglichen wird.</summary>
	private static int WindowRounds(bool sampled) => sampled ? 1 : 2;

	/// <summary>
	/// Summed by the single thread that merges each round's results, so no interlocked access is
	/// needed here.
	/// </summary>
	private long _bytesRead;
	private long _totalBytesToRead;
	private int _estimatedRounds;
	private bool _hasRun;

	/// <summary>Sucht Duplikate unterhalb von <paramref name="startFolder" />; jede Instanz führt nur einen Suchlauf aus.</summary>
	public IReadOnlyList<DuplicateGroup> Scan(FileObject startFolder, CancellationToken cancellationToken, IProgress<DuplicateScanProgress> progress = null)
	{
		// All the state fields keep their values after a run, so a second call would reuse old
		// candidates and byte counts.
		if (_hasRun)
			throw new InvalidOperationException("DuplicateScanService ist nur für einen einzelnen Suchlauf gedacht.");

		_hasRun = true;
		var stopwatch = Stopwatch.StartNew();
		var groups = new List<DuplicateGroup>();

		progress?.Report(new DuplicateScanProgress(DuplicateScanPhase.CollectingCandidates, 0, 0, 0, 0, 0, 0, false));

		FindCandidates(startFolder, cancellationToken);
		RemoveLonelySizes(cancellationToken);
		SortCandidatesByPathLength(cancellationToken);

		// Remote matching runs before BuildGroups, which clears _candidatesBySize; moving it later
		// would pass it an empty map.
		var remoteGroups = DuplicateRemoteMatcher.Match(_candidatesBySize, DuplicateSearchScope.Of(startFolder), cancellationToken);

		// Total is taken before BuildGroups clears the map; files dropped in later rounds are
		// never read, so _bytesRead usually ends below this total.
		_totalBytesToRead = _candidatesBySize.Values.Sum(files => files.Sum(file => file.Size));
		BuildGroups(cancellationToken);

		// Sampled and unsampled groups need different round counts, so the estimate takes the
		// largest file of each mode and keeps the higher count.
		_estimatedRounds = _groups.Count > 0
			? _groups.GroupBy(group => group.Sampled).Max(mode => EstimateRoundCount(mode.Max(group => group.Size), mode.Key))
			: 0;

		progress?.Report(new DuplicateScanProgress(DuplicateScanPhase.ComparingContents, 0, _totalBytesToRead, 1, _estimatedRounds, 0, 0, false));

		var iteration = 0;

		while (_groups.Count > 0)
		{
			GenerateHashesForAllCandidates(iteration, groups, cancellationToken, progress);
			iteration++;

			Internals.Log?.Debug($"DuplicateScanService: Duplikate={groups.Count}, Iteration={iteration}, Kandidaten danach={_groups.Sum(group => group.Files.Count)}, TotalBytesToRead={_totalBytesToRead} Bytes, BytesRead={_bytesRead} Bytes, TimeElapsed={stopwatch.Elapsed.TotalSeconds} sec");
		}

		groups.AddRange(remoteGroups);

		progress?.Report(new DuplicateScanProgress(DuplicateScanPhase.Completed, _bytesRead, _totalBytesToRead, 0, 0, 0, 0, false));

		return groups;
	}

	/// <summary>Fenster einer Runde: zuerst der Kopf der Datei, danach ihr Ende.</summary>
	private static HashWindow GetWindow(int iteration, long size, bool sampled) =>
		iteration == 0
			? new HashWindow(0, HashStep, FromEnd: false, Sampled: sampled && size > HashStep)
			: new HashWindow(0, HashStep, FromEnd: true, Sampled: false);

	/// <summary>Zahl der Runden, bis die längste Datei abgeglichen ist.</summary>
	private static int EstimateRoundCount(long largestSize, bool sampled)
	{
		// Example: unsampled, 100 KiB largest file: round 1 head (64 KiB) does not cover it, round
		// 2 end window covers up to 128 KiB, so 2 rounds.
		for (var round = 1; round <= WindowRounds(sampled); round++)
			if (GetWindow(round - 1, largestSize, sampled).Covers(largestSize))
				return round;

		// Neither window reaches every byte, so one more round for the block-wise comparison to
		// the end is counted.
		return WindowRounds(sampled) + 1;   // im Zweifel die Nachprüfung am Ende
	}

	/// <summary>Ein geprüfter Bereich in einer Abgleichsrunde.</summary>
	private readonly record struct HashWindow(long Index, long Length, bool FromEnd, bool Sampled)
	{
		/// <summary>True, wenn das Fenster alle Bytes der Datei erreicht.</summary>
		public bool Covers(long size) => !Sampled && (FromEnd ? size <= HashStep + Length : Index + Length >= size);
	}

	/// <summary>Fortschritt einer Abgleichsrunde.</summary>
	private sealed class RoundProgress
	{
		private readonly IProgress<DuplicateScanProgress> _progress;
		private readonly int _round;
		private readonly int _estimatedRounds;
		private readonly int _total;
		private readonly bool _eachFile;
		private int _done;

		/// <summary>Tickzeitpunkt der letzten Ausgabe.</summary>
		private int _lastTick = Environment.TickCount;

		public RoundProgress(IProgress<DuplicateScanProgress> progress, int round, int estimatedRounds, int total, bool eachFile)
		{
			_progress = progress;
			_round = round;
			_estimatedRounds = estimatedRounds;
			_total = total;
			_eachFile = eachFile;
		}

		public void OneDone()
		{
			var done = Interlocked.Increment(ref _done);

			// Outside the to-end rounds, reports are only considered every 256 files to keep cheap
			// per-file updates from flooding the UI.
			if (_progress == null || (!_eachFile && (done & 255) != 0))
				return;

			var now = Environment.TickCount;

			// At most one report per 100 ms; the tick check and write are not atomic, so two
			// threads may occasionally both report.
			if (now - Volatile.Read(ref _lastTick) < 100)
				return;

			Volatile.Write(ref _lastTick, now);
			Report(done, 0, 0);
		}

		/// <summary>
		/// Only the final report carries byte counts; intermediate ones pass zero.
		/// </summary>
		public void Finish(long bytesRead, long totalBytes) => Report(_total, bytesRead, totalBytes);

		private void Report(int done, long bytesRead, long totalBytes) =>
			_progress?.Report(new DuplicateScanProgress(
				DuplicateScanPhase.ComparingContents, bytesRead, totalBytes, _round, _estimatedRounds, done, _total, false));
	}

	/// <summary>Gleiche Dateien einer Gruppe und die dafür gelesenen Bytes.</summary>
	private readonly record struct ToEndResult(List<List<FileObject>> Duplicates, long BytesRead);

	/// <summary>Liest die Stichproben einer Datei; <c>null</c>, wenn die Datei nicht lesbar ist.</summary>
	private static FileChecksum ReadChecksum(FileObject fileObject, HashWindow window)
	{
		try
		{
			return window.Sampled
				? FileChecksum.FromSamples(fileObject.FullName, fileObject.Size, SampleCount, SampleLength)
				: new FileChecksum(fileObject.FullName, fileObject.Size, window.Index, window.Length, window.FromEnd);
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug($"DuplicateScanService: {fileObject.FullName} nicht lesbar: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Vergleicht die Dateien einer Gruppe blockweise bis zum Ende; <paramref name="memberLimit" /> begrenzt,
	/// wie viele ihrer Dateien gleichzeitig gelesen werden.
	/// </summary>
	private static ToEndResult CompareGroupToEnd(CandidateGroup group, int memberLimit, RoundProgress rounds, CancellationToken cancellationToken)
	{
		var files = group.Files;
		var handles = new SafeFileHandle[files.Count];
		long bytesRead = 0;

		var options = new ParallelOptions { MaxDegreeOfParallelism = memberLimit, CancellationToken = cancellationToken };

		void ForEachMember(int count, Action<int> body)
		{
			// Sequential when only one reader is allowed, so the device sees one stream at a time.
			if (memberLimit > 1 && count > 1)
			{
				Parallel.For(0, count, options, body);
				return;
			}

			for (var i = 0; i < count; i++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				body(i);
			}
		}

		void CloseMember(int index)
		{
			handles[index]?.Dispose();
			handles[index] = null;
			rounds.OneDone();
		}

		try
		{
			ForEachMember(files.Count, i =>
			{
				try
				{
					handles[i] = File.OpenHandle(files[i].FullName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan);
				}
				catch (Exception ex)
				{
					Internals.Log?.Debug($"DuplicateScanService: {files[i].FullName} nicht lesbar: {ex.Message}");
					// A file that cannot be opened counts as done immediately and never takes part
					// in later blocks.
					rounds.OneDone();
				}
			});

			// nicht lesbare Dateien fallen aus der Gruppe
			var live = Enumerable.Range(0, files.Count).Where(i => handles[i] != null).ToList();
			var parts = new List<List<int>>();

			// A single openable file has nothing to compare against and is closed at once.
			if (live.Count > 1)
				parts.Add(live);
			else
				live.ForEach(CloseMember);

			// Blöcke beginnen bei 128 KiB und verdoppeln sich bis zur Obergrenze
			var offset = group.Sampled ? 0L : HashStep;    // nach dem festen Kopf, den alle gemeinsam einmal gelesen haben
			// Starting small lets differing files split early; doubling cuts the number of calls
			// for long equal files.
			var wanted = 128 * 1024L;

			while (parts.Count > 0)
			{
				// Unsampled groups already matched the first 64 KiB in the head round, so reading
				// starts after it.
				var known = Math.Max(0, group.Size - offset);

				// der letzte Block fordert ein Byte über die bekannte Länge hinaus an
				var atEof = wanted >= known;
				// Asking for one byte past the known size reveals files that grew since they were
				// listed; such a file hashes more bytes and splits off.
				var length = atEof ? known + 1 : wanted;
				var survivors = new List<List<int>>();

				foreach (var part in parts)
				{
					var blocks = new (string hash, long length)[part.Count];

					ForEachMember(part.Count, k => blocks[k] = ReadBlock(handles[part[k]], offset, length, known));

					var byHash = new Dictionary<string, List<int>>();
					var sameBlock = new List<List<int>>();

					for (var k = 0; k < part.Count; k++)
					{
						var index = part[k];
						var (hash, blockLength) = blocks[k];

						if (hash == null)
						{
							Internals.Log?.Debug($"DuplicateScanService: {files[index].FullName} ab {offset} nicht lesbar");
							CloseMember(index);
							continue;
						}

						// Counted per file, so equal files each add their own block length.
						bytesRead += blockLength;

						if (!byHash.TryGetValue(hash, out var bucket))
						{
							bucket = [];
							byHash.Add(hash, bucket);
							sameBlock.Add(bucket);
						}

						bucket.Add(index);
					}

					// Buckets in first-seen order keep the path-length sorting, so the first file
					// stays the shortest path.
					foreach (var bucket in sameBlock)
					{
						if (bucket.Count > 1)
							survivors.Add(bucket);
						else
							CloseMember(bucket[0]);
					}
				}

				parts = survivors;

				// The block that reached the known length was the last; whatever is still grouped
				// is equal up to EOF.
				if (atEof)
					break;

				offset += wanted;

				// Example: 128 KiB, 256 KiB ... up to 16 MiB, then 16 MiB per block.
				if (wanted < MaxHashChunkLength)
					wanted *= 2;
			}

			// was übrig bleibt, ist bis zum Ende gleich
			var result = new List<List<FileObject>>();

			foreach (var part in parts)
			{
				result.Add([.. part.Select(i => files[i])]);
				part.ForEach(CloseMember);
			}

			return new ToEndResult(result, bytesRead);
		}
		finally
		{
			// Disposes handles left open by cancellation or an exception; CloseMember already
			// nulled the others.
			foreach (var handle in handles)
				handle?.Dispose();
		}
	}

	/// <summary>Liest ab <paramref name="offset" /> bis zu <paramref name="wanted" /> Bytes und liefert deren SHA-1 und Länge; bei einem Lesefehler <c>null</c>.</summary>
	private static (string Hash, long Length) ReadBlock(SafeFileHandle handle, long offset, long wanted, long known)
	{
		var buffer = ArrayPool<byte>.Shared.Rent(ReadPieceLength);

		try
		{
			using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
			var length = HashBlock(handle, offset, wanted, known, buffer, fileHash);

			// Length -1 from a read error turns into a null hash, which removes the file from its
			// part.
			return length < 0 ? (null, 0) : (Convert.ToHexString(fileHash.GetHashAndReset()), length);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}

	/// <summary>Liest den Bereich stückweise in den Hash; liefert die gelesene Länge oder -1 bei einem Lesefehler.</summary>
	private static long HashBlock(SafeFileHandle handle, long offset, long wanted, long known, byte[] buffer, IncrementalHash hash)
	{
		long read = 0;

		try
		{
			while (read < wanted)
			{
				// Reads in pieces of at most 256 KiB so the pooled buffer is reused for any block
				// length.
				var read2 = RandomAccess.Read(handle, buffer.AsSpan(0, (int)Math.Min(buffer.Length, wanted - read)), offset + read);

				if (read2 == 0)    // Dateiende erreicht
					break;

				hash.AppendData(buffer, 0, read2);
				read += read2;

				// Stops the extra byte request when the file ended exactly at the known length,
				// sparing a read that would return zero.
				if (read == known && wanted - read == 1)  // bekannte Länge vollständig gelesen
					break;
			}

			return read;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return -1;
		}
	}

	/// <summary>
	/// Number of concurrent reads allowed on the device of the file.
	/// </summary>
	private static int GetReadLimit(FileObject sample)
	{
		return DiskHardwareInfo.GetConcurrentReadLimit(sample.FullName);
	}

	/// <summary>Sammelt die Kandidaten aller Orte eines Suchlaufs.</summary>
	private void FindCandidates(FileObject root, CancellationToken cancellationToken)
	{
		var scope = DuplicateSearchScope.Of(root);

		if (scope == null)
		{
			FindCandidates(root, SharedConfig.UserSettings.DuplicatesSkipCloudFiles, null, cancellationToken);
			return;
		}

		foreach (var place in scope.Places)
			FindCandidates(place.Root, place.SkipCloudFiles, scope, cancellationToken);
	}

	/// <summary>Durchsucht einen Ort; in die Wurzeln anderer Orte des Suchlaufs steigt die Suche nicht hinab.</summary>
	private void FindCandidates(FileObject root, bool skipCloudFiles, DuplicateSearchScope scope, CancellationToken cancellationToken)
	{
		var stack = new Stack<FileObject>([root]);

		while (stack.Count > 0)
		{
			var list = stack.Pop();
			var children = list?.LoadedChildren;

			if (children == null || !list.IsFolderAnalyzed || IsExcluded(list))
				continue;

			foreach (var child in children)
			{
				cancellationToken.ThrowIfCancellationRequested();

				// Submount oder reparse point
				if (child.IsReparsePoint)
					continue;

				if (child.IsFile)
				{
					// Content stored remotely on a local entry counts as a cloud placeholder;
					// remote places are not skipped by this setting.
					var cloudFile = child.IsContentStoredRemotely && !child.IsRemote;

					if ((skipCloudFiles && cloudFile) ||
						(SharedConfig.UserSettings.DuplicatesOwnFilesOnly && !DuplicateFileTypes.IsOwnFile(child.Name)))
						continue;

					// Empty files would all be equal by size alone, so they are left out.
					if (child.Size <= 0L || IsExcluded(child))
						continue;

					AddCandidate(child);
				}
				else if (child.IsFolderAnalyzed || child.IsSubRoot || child.IsVolume)
				{
					// Platzhalter der Freigaben nicht hinabsteigen
					if (!child.IsRemoteStorages && !IsExcluded(child) && scope?.IsPlaceRoot(child) != true)
						stack.Push(child);
				}
			}
		}
	}

	private void AddCandidate(FileObject fileObject)
	{
		if (!fileObject.IsFile || fileObject.Size == 0)
			return;

		// Maximale Größe der Datei ist hier nicht relevant - nur die Mindestgröße
		if (fileObject.Size < SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes)
			return;

		if (!_candidatesBySize.TryGetValue(fileObject.Size, out List<FileObject> sameSizeList))
		{
			sameSizeList = [];
			_candidatesBySize.Add(fileObject.Size, sameSizeList);
		}

		sameSizeList.Add(fileObject);
	}

	internal static bool IsExcluded(FileObject fileObject)
	{
		var excludeList = SharedConfig.UserSettings.ExcludedFileObjects;
		return excludeList is { Count: > 0 } && excludeList.Exists(fileObject.FullPath);
	}

	/// <summary>Sortiert die Dateien jeder Größe nach der Länge ihres Namens; bei gleicher Länge bleibt die Reihenfolge.</summary>
	private void SortCandidatesByPathLength(CancellationToken cancellationToken)
	{
		foreach (var files in _candidatesBySize.Values)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (files.Count < 2)
				continue;

			// The position key keeps equal lengths in their listed order, since Array.Sort is not
			// stable.
			var keyed = new (int Length, int Position, FileObject File)[files.Count];

			for (var i = 0; i < files.Count; i++)
				keyed[i] = (files[i].FullName.Length, i, files[i]);

			Array.Sort(keyed, (left, right) =>
				left.Length != right.Length ? left.Length.CompareTo(right.Length) : left.Position.CompareTo(right.Position));

			for (var i = 0; i < keyed.Length; i++)
				files[i] = keyed[i].File;
		}
	}

	/// <summary>Entfernt Größen, die nur eine Datei haben.</summary>
	private void RemoveLonelySizes(CancellationToken cancellationToken)
	{
		foreach (var size in _candidatesBySize.Keys.ToList())
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (_candidatesBySize[size].Count <= 1)
				_candidatesBySize.Remove(size);
		}
	}

	/// <summary>Bildet die Gruppen der ersten Runde; Stichproben nur, wenn alle Datenträger der Gruppe verstreutes Lesen zulassen.</summary>
	private void BuildGroups(CancellationToken cancellationToken)
	{
		// One lookup per volume or subroot, compared by reference; files without one share the
		// unbound key.
		var scattered = new Dictionary<object, bool>(ReferenceEqualityComparer.Instance);
		var unbound = new object();

		foreach (var (size, files) in _candidatesBySize)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var sampled = true;

			foreach (var fileObject in files)
			{
				var owner = fileObject.GetVolumeOrSubRoot ?? unbound;

				if (!scattered.TryGetValue(owner, out var allows))
				{
					allows = DiskHardwareInfo.AllowsScatteredReads(fileObject.FullName);
					scattered.Add(owner, allows);
				}

				// One device without scattered reads turns sampling off for the whole size group,
				// so all its files hash the same windows.
				if (!allows)
				{
					sampled = false;
					break;
				}
			}

			_groups.Add(new CandidateGroup(size, sampled, files));
		}

		_candidatesBySize.Clear();
	}

	/// <summary>Dateien gleicher Länge und ob sie mit Stichproben geprüft werden.</summary>
	private sealed class CandidateGroup(long size, bool sampled, List<FileObject> files)
	{
		public long Size { get; } = size;
		public bool Sampled { get; } = sampled;
		public List<FileObject> Files { get; } = files;
	}
}
