using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic.Integration;

/// <summary>
/// Takes over the path that an Explorer command handed to the already
/// running Disk Commander instance — completely without IPC and without admin rights:
/// the caller writes a marker file Disk Commander is waiting for (FileSystemWatcher).
/// The file content is the path; read and delete happen on the watcher side.
/// </summary>
public static class ExplorerHandoff
{
	private static FileSystemWatcher? Watcher;

	/// <summary>
	/// The hand-off directory below the user's local application data.
	/// </summary>
	private static string HandoffDirectory =>
		System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"MelsaRa", "DiskCommander");

	private static string HandoffFilePath => System.IO.Path.Combine(HandoffDirectory, "pending-scan.txt");

	/// <summary>
	/// Called by the sending instance: leaves the path behind for the running instance.
	/// </summary>
	public static bool WritePendingPath(string path)
	{
		try
		{
			Directory.CreateDirectory(HandoffDirectory);
			// UTF-8 without a byte order mark, so the reader's Trim leaves no stray character at
			// the start of the path.
			File.WriteAllText(HandoffFilePath, path, new System.Text.UTF8Encoding(false));
			Internals.Log?.Info("Handed the path '{0}' over to the running instance", path);
			return true;
		}
		catch (Exception ex)
		{
			Internals.Log?.Error("ExplorerHandoff.WritePendingPath", ex);
			return false;
		}
	}

	/// <summary>
	/// Collects the pending path (once, then it is deleted).
	/// </summary>
	public static string? TakePendingPath()
	{
		try
		{
			if (!File.Exists(HandoffFilePath))
			{
				return null;
			}

			string path = File.ReadAllText(HandoffFilePath).Trim();
			try
			{
				// Deleting after reading makes a path act once; a locked file is left for the next
				// watcher event.
				File.Delete(HandoffFilePath);
			}
			catch (IOException)
			{
				// the file stays; the next event picks it up again
			}

			// An empty or whitespace-only file counts as no request.
			return string.IsNullOrWhiteSpace(path) ? null : path;
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug("ExplorerHandoff.TakePendingPath failed: {0}", ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Starts the watcher for the duration of the running instance; every arriving path is passed
	/// on to the callback on the UI thread (changing a volume from a background thread would be unsafe).
	/// </summary>
	public static void StartWatching(Action<string> onPathReceived)
	{
		if (Watcher is not null)
		{
			return;
		}

		try
		{
			Directory.CreateDirectory(HandoffDirectory);
			// The filter limits events to the hand-off file itself; other files in the directory
			// do not trigger.
			Watcher = new FileSystemWatcher(HandoffDirectory, System.IO.Path.GetFileName(HandoffFilePath))
			{
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
				EnableRaisingEvents = true
			};

			void OnHandoffEvent(object sender, FileSystemEventArgs e)
				=> System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
				{
					string? path = TakePendingPath();
					if (path is not null)
					{
						onPathReceived(path);
					}
				});

			Watcher.Created += OnHandoffEvent;
			Watcher.Changed += OnHandoffEvent;
		}
		catch (Exception ex)
		{
			Internals.Log?.Error("ExplorerHandoff.StartWatching", ex);
			// On failure the watcher is reset, so a later StartWatching call tries again.
			Watcher = null;
		}
	}

	public static void StopWatching()
	{
		try
		{
			Watcher?.Dispose();
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug("ExplorerHandoff.StopWatching failed: {0}", ex.Message);
		}
		finally
		{
			Watcher = null;
		}
	}
}
