using System.Globalization;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Logging;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using EngineProgress = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs.EngineProgress;

namespace MelsaRa.SafeErase.Function.Orchestration
{
	/// <summary>
	/// Runs the queued tasks one after the other on a thread of its own and tells the program
	/// about it through its events (raised on that thread). One run at a time, also across
	/// processes.
	/// </summary>
	public static partial class Controller
	{
		private static readonly object StateLock = new object();
		private static RunState? _run;

		/// <summary>A progress message or an item's result.</summary>
		public static event EventHandler<EngineProgressEventArgs>? EngineProgressMessage;

		/// <summary>The run has ended; the message carries the result and the saved files.</summary>
		public static event EventHandler<EngineProgressEventArgs>? EngineFinished;

		/// <summary>True while a run of this process has not ended.</summary>
		public static bool IsBusy
		{
			get
			{
				lock (StateLock)
				{
					return _run is { IsFinished: false };
				}
			}
		}

		/// <summary>True while a run of this or another SafeErase process has not ended.</summary>
		public static bool IsRunInProgress => IsBusy || RunLock.IsHeldElsewhere();

		/// <summary>True when no task of the current run is left to do (also when there is no run).</summary>
		public static bool AllTaksFinished
		{
			get
			{
				lock (StateLock)
				{
					return _run is null || _run.TasksFinished;
				}
			}
		}

		/// <summary>
		/// Starts a run of the tasks. A simulation, and a run with <see cref="EraseMethod.NoErasure"/>,
		/// only list what would be erased. With <paramref name="saveLogs"/> the report is saved at the
		/// end; a <paramref name="logFolder"/> also gets the complete log and the erasure record.
		/// False when another run is in progress.
		/// </summary>
		public static bool Start(IEnumerable<BaseTask> tasks, EraseMethod method, bool isSimulation, bool saveLogs, string logFolder, bool isAutomatic)
		{
			ArgumentNullException.ThrowIfNull(tasks);
			List<BaseTask> list = tasks.ToList();
			if (list.Contains(null!))
			{
				throw new ArgumentNullException(nameof(tasks), "A task of the run is missing.");
			}

			RunState run;
			lock (StateLock)
			{
				if (_run is { IsFinished: false })
				{
					return false;
				}

				// NoErasure has no overwrite passes, so such a run never reaches the pass factory.
				run = new RunState(list, method, isSimulation || method == EraseMethod.NoErasure, saveLogs, logFolder ?? string.Empty, isAutomatic);
				_run = run;
			}

			var thread = new Thread(run.Execute) { IsBackground = true, Name = "SafeErase run" };
			thread.Start();
			run.Started.Wait();
			if (!run.LockTaken)
			{
				lock (StateLock)
				{
					_run = null;
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Asks the run to stop: no further item is started, and with <paramref name="immediately"/>
		/// the item in progress is broken off too.
		/// </summary>
		public static void CancelOperation(bool immediately)
		{
			RunState? run;
			lock (StateLock)
			{
				run = _run;
			}

			if (run is not null)
			{
				run.StopImmediately |= immediately;
				run.CancelRequested = true;
			}
		}

		/// <summary>Saves the report of the last run (see <see cref="EraseReport.Save"/>) and returns the file.</summary>
		public static string SaveReport(string path)
		{
			RunState run;
			lock (StateLock)
			{
				run = _run ?? throw new InvalidOperationException("There is no run to report.");
			}

			return run.Report.Save(path);
		}

		private static void Raise(EventHandler<EngineProgressEventArgs>? handler, EngineProgress progress)
		{
			try
			{
				handler?.Invoke(null, new EngineProgressEventArgs(progress));
			}
			catch (Exception ex)
			{
				CommonUtilities.LogException(ex);
			}
		}

		/// <summary>One run: its settings, stop requests and report.</summary>
		internal sealed class RunState
		{
			private readonly List<BaseTask> _tasks;
			private readonly bool _saveLogs;
			private readonly string _logFolder;
			private volatile bool _cancelRequested;
			private volatile bool _stopImmediately;
			private volatile bool _tasksFinished;
			private volatile bool _isFinished;

			public RunState(List<BaseTask> tasks, EraseMethod method, bool isSimulation, bool saveLogs, string logFolder, bool isAutomatic)
			{
				_tasks = tasks;
				Method = method;
				IsSimulation = isSimulation;
				_saveLogs = saveLogs;
				_logFolder = logFolder;
				IsAutomatic = isAutomatic;
				Report = new EraseReport(new Constants.TMethod(method).Name, isSimulation, tasks.Select(task => task.Name));
			}

			public EraseMethod Method { get; }

			public bool IsSimulation { get; }

			public bool IsAutomatic { get; }

			public int TaskCount => _tasks.Count;

			public EraseReport Report { get; }

			public ManualResetEventSlim Started { get; } = new ManualResetEventSlim();

			public bool LockTaken { get; private set; }

			public bool CancelRequested { get => _cancelRequested; set => _cancelRequested = value; }

			public bool StopImmediately { get => _stopImmediately; set => _stopImmediately = value; }

			public bool TasksFinished => _tasksFinished;

			public bool IsFinished => _isFinished;

			public void Send(EngineProgress progress)
			{
				Report.Add(progress);
				Raise(EngineProgressMessage, progress);
			}

			public void Execute()
			{
				using var runLock = new RunLock();
				LockTaken = runLock.TryTake();
				Started.Set();
				if (!LockTaken)
				{
					return;
				}

				LoggingService.WriteToLog($"Erase run started: {_tasks.Count} task(s), method {Method}, simulation {IsSimulation}");
				Send(new EngineProgress { CurrentStatus = Strings.Start, TaskCount = _tasks.Count });
				bool failed = false;
				for (int index = 0; index < _tasks.Count && !CancelRequested; index++)
				{
					BaseTask task = _tasks[index];
					var context = new TaskContext(this, task, index);
					bool taskFailed;
					try
					{
						task.Execute(context);
						taskFailed = context.HasFailures;
					}
					catch (Exception ex)
					{
						CommonUtilities.LogException(ex);
						taskFailed = true;
						Send(new EngineProgress
						{
							Result = false,
							CurrentTaskName = task.Name,
							TaskIndex = index,
							TaskCount = _tasks.Count,
							ErrorCode = (uint)(ex.HResult & 0xFFFF),
							DataGridLogMessage = String.Format(Strings.Engine_Failed, task.Name, ex.Message),
						});
					}

					failed |= taskFailed;
					Send(new EngineProgress
					{
						CurrentTaskName = task.Name,
						TaskIndex = index,
						TaskCount = _tasks.Count,
						ItemCount = context.ItemCount,
						ItemNumber = Math.Max(context.ItemCount - 1, 0),
						TaskProgress = 100,
						Result = !taskFailed,
						TaskExecutionFinished = true,
					});
				}

				_tasksFinished = true;
				Report.End = DateTime.Now;
				Report.Status = CancelRequested ? XmlReportStatus.Aborted
					: failed || Report.ErrorCount > 0 ? XmlReportStatus.Failed
					: Report.WarningCount > 0 ? XmlReportStatus.WithWarning : XmlReportStatus.Success;

				var final = new EngineProgress { Result = !failed, TaskCount = _tasks.Count, TaskProgress = 100, TaskIndex = Math.Max(_tasks.Count - 1, 0) };
				SaveFiles(final);
				LoggingService.WriteToLog($"Erase run ended: {Report.Status}, {Report.ErrorCount} error(s), {Report.WarningCount} warning(s)");

				runLock.Dispose();
				_isFinished = true;
				Raise(EngineFinished, final);
			}

			/// <summary>Saves the report, the complete log and the erasure record as asked; failures go into the final message.</summary>
			private void SaveFiles(EngineProgress final)
			{
				if (_saveLogs)
				{
					try
					{
						final.SavedReportPath = Report.Save(_logFolder.Length > 0 ? _logFolder : null);
					}
					catch (Exception ex)
					{
						CommonUtilities.LogException(ex);
					}
				}

				if (_logFolder.Length == 0)
				{
					return;
				}

				string stamp = Report.Start.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
				try
				{
					Directory.CreateDirectory(_logFolder);
					string log = Path.Combine(_logFolder, $"EraseLog_{stamp}.txt");
					File.WriteAllLines(log, Report.ToLines());
					final.SavedEraseLogPath = log;
				}
				catch (Exception ex)
				{
					final.EraseLogError = ex.Message;
				}

				List<ErasureRecordEntry> records = _tasks.OfType<DiskEraseTask>().SelectMany(task => task.Records).ToList();
				if (records.Count > 0 && !IsSimulation)
				{
					try
					{
						final.SavedErasureRecordPath = ErasureRecordEntry.Save(records, _logFolder, Report.Start);
					}
					catch (Exception ex)
					{
						final.ErasureRecordError = String.Format(Strings.Engine_ErasureRecordFailed, ex.Message);
					}
				}
			}
		}

		/// <summary>A named mutex held for the length of a run, so two SafeErase processes never erase at once.</summary>
		private sealed class RunLock : IDisposable
		{
			private static readonly string Name = OperatingSystem.IsWindows() ? @"Global\MelsaRa.SafeErase.Run" : "MelsaRa.SafeErase.Run";
			private Mutex? _mutex;
			private bool _owned;

			public bool TryTake()
			{
				_mutex = new Mutex(false, Name);
				try
				{
					_owned = _mutex.WaitOne(0);
				}
				catch (AbandonedMutexException)
				{
					_owned = true;
				}

				return _owned;
			}

			/// <summary>True when another process (or another run thread) holds the lock.</summary>
			public static bool IsHeldElsewhere()
			{
				if (!Mutex.TryOpenExisting(Name, out Mutex? mutex))
				{
					return false;
				}

				using (mutex)
				{
					try
					{
						if (!mutex.WaitOne(0))
						{
							return true;
						}
					}
					catch (AbandonedMutexException)
					{
					}

					mutex.ReleaseMutex();
					return false;
				}
			}

			public void Dispose()
			{
				if (_owned)
				{
					_mutex?.ReleaseMutex();
					_owned = false;
				}

				_mutex?.Dispose();
				_mutex = null;
			}
		}
	}
}
