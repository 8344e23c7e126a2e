/*
 * Keeps a synchronized observable list of FileObject items and fills it from a folder listing,
 * skipping cloud objects excluded in the user settings and stopping early when the scan is
 * cancelled. Static helpers build a single FileObject from a path and list the paths under a
 * folder. They also collect marked items, optionally dropping those below a marked ancestor, and
 * turn them into sorted path lists.
 */
using CCSWE.Collections.ObjectModel;
using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskStat.WinApp.Logic;

public class FileObjectCollection : SynchronizedObservableCollection<FileObject>
{
	public FileObjectCollection()
	{
	}

	public FileObjectCollection(IEnumerable<FileObject> collection)
		: base(collection)
	{
	}

	public void FindFiles(FileObject folder, FileObject.ScanTracker scanTracker)
	{
		using (var listFiles = new AbstractFilesDb(folder.AbstractObject, false, FileObject.IsAnyScanRunningOrScheduled))
		{
			AbstractFile abstrFile;
			// When the scan is cancelled the method returns early, and entries added before that
			// stay in the collection.
			while ((abstrFile = listFiles.Find()) != null)
			{

				if (scanTracker?.IsCancelled == true)
					return;


				if (SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(abstrFile.FullPath, abstrFile.IsDirectory))
				{
					continue;
				}

				var newFolder = new FileObject(abstrFile, folder);
				Add(newFolder);
			}
		}
	}

	public static FileObject CreateNewFileObjectFromPath(string fullPath, FileObject parentFolder)
	{
		var abstractFile = AbstractFiles.FindOneFile(fullPath, parentFolder.AbstractObject, false);
		// Returns null both when the path is not found and when it is an excluded cloud object.
		if (abstractFile == null)
			return null;


		if (SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(fullPath, abstractFile.IsDirectory))
		{
			return null;
		}

		return new FileObject(abstractFile, parentFolder);
	}

	public static List<string> FindFiles(string path)
	{
		try
		{
			// Returns null for a null path or on any exception, which callers must tell apart from
			// an empty list.
			if (path == null)
				return null;

			var files = new List<string>();
			using (var listFiles = new NativeFiles(path, false))
			{
				NativeFile nativeFile;
				while ((nativeFile = listFiles.Find()) != null)
				{
					files.Add(nativeFile.FullPath);
				}
			}

			return files;
		}
		catch
		{
			return null;
		}
	}

	public long FileCount
	{
		// Both totals are summed over all items on every read.
		get { return this.Sum(p => p.FileCount); }
	}

	public long Size
	{
		get { return this.Sum(p => p.Size); }
	}


	public static FileObjectCollection GetMarkedFiles(bool skipMarkedChildren = true)
	{
		// With skipMarkedChildren false, the FileObject.MarkedFileObjects collection itself is
		// returned.
		if (!skipMarkedChildren)
			return FileObject.MarkedFileObjects;

		var result = new FileObjectCollection();
		foreach (var fileObj in FileObject.MarkedFileObjects)
		{
			var hasMarkedParent = false;

			var parent = fileObj.Parent;
			// Walks every ancestor: when a folder and a file inside it are both marked, only the
			// folder is kept.
			while (parent != null)
			{
				if (parent.IsItemMarked)
				{
					hasMarkedParent = true;
					break;
				}

				parent = parent.Parent;
			}


			if (!hasMarkedParent)
				result.Add(fileObj);
		}

		return result;
	}


	public static List<string> GetPaths(FileObjectCollection fileObjects, bool pathEnclosed = false)
	{
		var fullPaths = new List<string>();

		// Computer, root and sub-root entries are left out, the rest are sorted by FullPath, and
		// null paths are dropped.
		foreach (var fileObj in fileObjects
			.Where(p => !p.IsSubRoot && !p.IsComputer && !p.IsRoot)
			.OrderBy(p => p.FullPath))
		{
			string fileOrFolderPath;
			fileOrFolderPath = pathEnclosed ? fileObj.FullPathEnclosed : fileObj.FullPath;
			if (fileOrFolderPath != null)
				fullPaths.Add(fileOrFolderPath);
		}

		return fullPaths;
	}


	public static List<string> GetPathsOfMarkedFiles(bool skipMarkedChildren = true)
	{
		var fileObjects = GetMarkedFiles(skipMarkedChildren);
		return GetPaths(fileObjects, pathEnclosed: true);
	}
}
