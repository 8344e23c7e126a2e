using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>Snapshot of comparison progress against total known work.</summary>
public readonly record struct ComparisonProgress(ComparisonPhase Phase, long Done, long Total);

/// <summary>One root-level subtree's total size delta.</summary>
public sealed class ComparisonFolderGrowth
{
	public ComparisonFolderGrowth(string path, long delta)
	{
		Path = path;
		Delta = delta;
	}

	/// <summary>Path of the top-level child folder or file name.</summary>
	public string Path { get; }
	/// <summary>Total-size delta across the entire subtree.</summary>
	public long Delta { get; }
}

/// <summary>Statistics gathered while comparing a snapshot against the live tree.</summary>
public sealed class ComparisonStatistics
{
	public int AddedFiles { get; internal set; }
	public int DeletedFiles { get; internal set; }
	public int ModifiedFiles { get; internal set; }
	public int UnchangedFiles { get; internal set; }
	public long AddedBytes { get; internal set; }
	public long DeletedBytes { get; internal set; }
	public long ModifiedDelta { get; internal set; }
	/// <summary>
	/// ModifiedDelta can be negative. Example: 500 added, 200 deleted and -50 modified gives 250.
	/// </summary>
	public long NetDelta => AddedBytes - DeletedBytes + ModifiedDelta;
	public int ChangedItems { get; internal set; }
	public int TotalItems { get; internal set; }
	public int AddedItems { get; internal set; }
	public int DeletedItems { get; internal set; }
	public int ModifiedItems { get; internal set; }
	public int UnchangedItems { get; internal set; }
	/// <summary>Root-level entries with their total size delta.</summary>
	public IReadOnlyList<ComparisonFolderGrowth> TopGrowingFolders { get; internal set; } = Array.Empty<ComparisonFolderGrowth>();
}
