using System.Security.Principal;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Tasks
{
	/// <summary>
	/// Erases a set of files and folders that its resolver finds when the task runs; a folder
	/// named is erased with all it holds.
	/// </summary>
	public class TraceFilesTask : BaseTask
	{
		private readonly Func<IEnumerable<string>> _resolve;

		public TraceFilesTask(string key, string name, Func<IEnumerable<string>> resolve) : base(key, name)
		{
			_resolve = resolve;
		}

		/// <summary>The files and folders the task would erase now.</summary>
		public IReadOnlyList<string> FindItems()
		{
			try
			{
				return _resolve().Where(path => File.Exists(path) || Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				return [];
			}
		}

		protected internal override void Execute(TaskContext context)
		{
			IReadOnlyList<string> items = FindItems();
			context.BeginItems(items.Count);
			for (int index = 0; index < items.Count && !context.StopRequested; index++)
			{
				context.EraseFileOrFolder(items[index], index);
			}
		}

		/// <summary>What lies directly in a folder (matching the pattern); nothing when the folder is missing.</summary>
		protected internal static IEnumerable<string> Entries(string folder, string pattern = "*") =>
			Directory.Exists(folder) ? Directory.EnumerateFileSystemEntries(folder, pattern) : [];
	}

	/// <summary>The group of browser traces: each installed browser's cache, cookies and history.</summary>
	public sealed class DeleteInternetFilesTask : BaseTask
	{
		internal DeleteInternetFilesTask() : base("Internet", Strings.Task_InternetFiles)
		{
			string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			foreach (var (key, browser, userData) in new[]
			{
				("Edge", "Microsoft Edge", Path.Combine(local, "Microsoft", "Edge", "User Data")),
				("Chrome", "Google Chrome", Path.Combine(local, "Google", "Chrome", "User Data")),
			})
			{
				if (!Directory.Exists(userData))
				{
					continue;
				}

				AddChild(new TraceFilesTask(key + ".Cache", String.Format(Strings.Task_BrowserCache, browser),
					() => ChromiumProfiles(userData).SelectMany(profile => new[] { "Cache", "Code Cache", "GPUCache" }.Select(name => Path.Combine(profile, name)))));
				AddChild(new TraceFilesTask(key + ".Cookies", String.Format(Strings.Task_BrowserCookies, browser),
					() => ChromiumProfiles(userData).SelectMany(profile => new[] { Path.Combine(profile, "Network", "Cookies"), Path.Combine(profile, "Network", "Cookies-journal"), Path.Combine(profile, "Cookies") })));
				AddChild(new TraceFilesTask(key + ".History", String.Format(Strings.Task_BrowserHistory, browser),
					() => ChromiumProfiles(userData).SelectMany(profile => new[] { "History", "History-journal", "Visited Links", "Top Sites" }.Select(name => Path.Combine(profile, name)))));
			}

			string firefoxCache = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
			string firefoxProfiles = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
			if (Directory.Exists(firefoxProfiles))
			{
				AddChild(new TraceFilesTask("Firefox.Cache", String.Format(Strings.Task_BrowserCache, "Mozilla Firefox"),
					() => Directory.Exists(firefoxCache) ? Directory.EnumerateDirectories(firefoxCache).Select(profile => Path.Combine(profile, "cache2")) : []));
				AddChild(new TraceFilesTask("Firefox.Cookies", String.Format(Strings.Task_BrowserCookies, "Mozilla Firefox"),
					() => Directory.EnumerateDirectories(firefoxProfiles).SelectMany(profile => new[] { "cookies.sqlite", "cookies.sqlite-wal" }.Select(name => Path.Combine(profile, name)))));
			}

			Enabled = Children.Count > 0;
		}

		/// <summary>The group once <see cref="TaskInstances.EnsureWindowsAndInternetTasksAsync"/> has built it.</summary>
		public static DeleteInternetFilesTask? Instance { get; internal set; }

		protected internal override void Execute(TaskContext context) => ExecuteChildren(this, context);

		/// <summary>The profile folders of a Chromium browser ("Default", "Profile 1", ...).</summary>
		private static IEnumerable<string> ChromiumProfiles(string userData) =>
			Directory.Exists(userData)
				? Directory.EnumerateDirectories(userData).Where(folder => File.Exists(Path.Combine(folder, "Preferences")))
				: [];

		/// <summary>Runs every enabled task of a group one after the other, as items of the group.</summary>
		internal static void ExecuteChildren(BaseTask group, TaskContext context)
		{
			var items = group.Children.OfType<TraceFilesTask>().Where(child => child.Enabled).SelectMany(child => child.FindItems()).ToList();
			context.BeginItems(items.Count);
			for (int index = 0; index < items.Count && !context.StopRequested; index++)
			{
				context.EraseFileOrFolder(items[index], index);
			}
		}
	}

	/// <summary>The group of Windows traces: temporary files, recent documents, thumbnails and the recycle bin.</summary>
	public sealed class DeleteWindowsAndAppFilesTask : BaseTask
	{
		internal DeleteWindowsAndAppFilesTask() : base("Windows", Strings.Task_WindowsFiles)
		{
			string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

			AddChild(new TraceFilesTask("Windows.UserTemp", Strings.Task_TempFiles, () => TraceFilesTask.Entries(Path.GetTempPath())));
			if (windows.Length > 0)
			{
				AddChild(new TraceFilesTask("Windows.WindowsTemp", Strings.Task_WindowsTemp, () => TraceFilesTask.Entries(Path.Combine(windows, "Temp"))));
			}

			AddChild(new TraceFilesTask("Windows.Recent", Strings.Task_RecentDocuments,
				() => TraceFilesTask.Entries(Path.Combine(roaming, "Microsoft", "Windows", "Recent"), "*.lnk")));
			AddChild(new TraceFilesTask("Windows.Thumbnails", Strings.Task_ThumbnailCache,
				() => TraceFilesTask.Entries(Path.Combine(local, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db")));
			AddChild(DeleteRecyclerTask.Instance);
		}

		/// <summary>The group once <see cref="TaskInstances.EnsureWindowsTasksAsync"/> has built it.</summary>
		public static DeleteWindowsAndAppFilesTask? Instance { get; internal set; }

		protected internal override void Execute(TaskContext context) => DeleteInternetFilesTask.ExecuteChildren(this, context);
	}

	/// <summary>Erases the current user's recycle bin on every local drive.</summary>
	public sealed class DeleteRecyclerTask : TraceFilesTask
	{
		private static readonly Lazy<DeleteRecyclerTask> Shared = new(() => new DeleteRecyclerTask());

		private DeleteRecyclerTask() : base("Windows.RecycleBin", Strings.Task_RecycleBin, RecycledItems)
		{
		}

		public static DeleteRecyclerTask Instance => Shared.Value;

		/// <summary>The deleted items ($R...) and their index files ($I...) in each drive's "$Recycle.Bin\&lt;user SID&gt;".</summary>
		private static IEnumerable<string> RecycledItems()
		{
			if (!OperatingSystem.IsWindows())
			{
				return [];
			}

			string? sid = WindowsIdentity.GetCurrent().User?.Value;
			if (sid is null)
			{
				return [];
			}

			return DriveInfo.GetDrives()
				.Where(drive => drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable)
				.SelectMany(drive => Entries(Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid), "$*"))
				.ToList();
		}
	}

	/// <summary>Builds the trace groups, which look for installed browsers and folders.</summary>
	public static class TaskInstances
	{
		private static readonly object BuildLock = new object();

		public static Task EnsureWindowsTasksAsync() => Task.Run(EnsureWindowsTasks);

		public static Task EnsureWindowsAndInternetTasksAsync() => Task.Run(() =>
		{
			EnsureWindowsTasks();
			lock (BuildLock)
			{
				DeleteInternetFilesTask.Instance ??= new DeleteInternetFilesTask();
			}
		});

		private static void EnsureWindowsTasks()
		{
			lock (BuildLock)
			{
				DeleteWindowsAndAppFilesTask.Instance ??= new DeleteWindowsAndAppFilesTask();
			}
		}
	}
}
