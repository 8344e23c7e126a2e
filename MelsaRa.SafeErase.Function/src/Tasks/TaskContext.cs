using System.ComponentModel;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using EngineProgress = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs.EngineProgress;

namespace MelsaRa.SafeErase.Function.Tasks
{
	/// <summary>What a running task gets from the controller: the method, the stop requests, and the way to report.</summary>
	public sealed class TaskContext
	{
		private const int ErrorSharingViolation = 32;
		private const int ErrorLockViolation = 33;

		private readonly Controller.RunState _run;

		internal TaskContext(Controller.RunState run, BaseTask task, int taskIndex)
		{
			_run = run;
			Task = task;
			TaskIndex = taskIndex;
		}

		public BaseTask Task { get; }

		public int TaskIndex { get; }

		/// <summary>The method of the run. It is never <see cref="EraseMethod.NoErasure"/> outside a simulation.</summary>
		public EraseMethod Method => _run.Method;

		/// <summary>Items are listed and reported, but nothing is overwritten or deleted.</summary>
		public bool IsSimulation => _run.IsSimulation;

		/// <summary>The user asked to stop: no new item is started.</summary>
		public bool StopRequested => _run.CancelRequested;

		/// <summary>The user asked to stop at once: the current item is broken off too.</summary>
		public bool StopImmediately => _run.StopImmediately;

		/// <summary>The number of items the task announced.</summary>
		public int ItemCount { get; private set; }

		/// <summary>True once an item of the task failed.</summary>
		public bool HasFailures { get; private set; }

		/// <summary>Fresh fill passes of the run's method (a pattern pass keeps state, so each item gets its own).</summary>
		public List<IFillMethod> CreateFillMethods() => EraseMethodFactory.CreateFillMethods(Method);

		/// <summary>Announces how many items the task will work on.</summary>
		public void BeginItems(int itemCount)
		{
			ItemCount = itemCount;
			var message = New(0);
			message.CurrentStatus = Strings.DeletingObjects;
			_run.Send(message);
		}

		/// <summary>Reports progress on an item; false when the item is to be broken off.</summary>
		public bool Progress(string item, int itemNumber, int pass, int passTotal, int percent, int diskId = Constants.DISKID_NOT_DEFINED)
		{
			var message = New(itemNumber);
			message.CurrentObject = item;
			message.CurrentStatus = Strings.DeletingObject;
			message.Pass = passTotal > 0 ? String.Format(Strings.Engine_PassXOfY, pass, passTotal) : null;
			message.TaskProgress = ItemCount > 0 ? (int)((itemNumber + percent / 100d) * 100 / ItemCount) : percent;
			message.DiskId = diskId;
			_run.Send(message);
			return !StopImmediately;
		}

		/// <summary>Reports a finished item with the protocol text for it.</summary>
		public void ItemDone(string item, int itemNumber, string logMessage, EraseOutcome? outcome = null, bool isWarning = false, int diskId = Constants.DISKID_NOT_DEFINED)
		{
			var message = New(itemNumber);
			message.CurrentObject = item;
			message.IsItemDone = true;
			message.TaskProgress = Done(itemNumber);
			message.Outcome = outcome;
			message.IsWarning = isWarning;
			message.DataGridLogMessage = logMessage;
			message.DiskId = diskId;
			_run.Send(message);
		}

		/// <summary>Reports a failed item.</summary>
		public void ItemFailed(string item, int itemNumber, uint errorCode, string reason, int diskId = Constants.DISKID_NOT_DEFINED)
		{
			HasFailures = true;
			var message = New(itemNumber);
			message.CurrentObject = item;
			message.IsItemDone = true;
			message.TaskProgress = Done(itemNumber);
			message.Result = false;
			message.ErrorCode = errorCode;
			message.DataGridLogMessage = String.Format(Strings.Engine_Failed, item, reason);
			message.DiskId = diskId;
			_run.Send(message);
		}

		/// <summary>Reports the end of the work on one disk of the task.</summary>
		public void DiskFinished(int diskId, bool result, uint errorCode = 0)
		{
			var message = New(Math.Max(ItemCount - 1, 0));
			message.DiskId = diskId;
			message.Result = result;
			message.ErrorCode = errorCode;
			message.TaskExecutionFinished = true;
			_run.Send(message);
		}

		/// <summary>
		/// Erases one file or folder (a folder with all it holds) with the run's method: links are
		/// only removed, and a simulation only reports the item. False when it failed or was broken off.
		/// </summary>
		public bool EraseFileOrFolder(string path, int itemNumber, bool followLinks = false)
		{
			if (IsSimulation)
			{
				ItemDone(path, itemNumber, String.Format(Strings.Engine_Found, path));
				return true;
			}

			bool isFolder = Directory.Exists(path);
			bool failureReported = false;
			EraseOutcome fileOutcome = EraseOutcome.Overwritten;
			EraseProgressCallback callback = data =>
			{
				if (data.IsError && data.Win32Error is ErrorSharingViolation or ErrorLockViolation)
				{
					// A file another program holds open is left for a later run, not counted as a failure.
					failureReported = true;
					ItemDone(data.ItemName, itemNumber, String.Format(Strings.Engine_InUse, data.ItemName), isWarning: true);
					return true;
				}

				if (data.IsError)
				{
					failureReported = true;
					ItemFailed(data.ItemName, itemNumber, (uint)data.Win32Error,
						data.Win32Error == SafeEraseCore.ErrorCancelledPartlyOverwritten ? Strings.Engine_CancelledPartly : new Win32Exception(data.Win32Error).Message);
					return true;
				}

				if (data.ProcessStep == EraseProgressData.ProcessingStep.Erase)
				{
					return Progress(data.ItemName, itemNumber, data.PassCurrent, data.PassTotal, data.Progress);
				}

				if (data.IsItemDone)
				{
					if (isFolder)
					{
						var (text, warning) = Describe(data.ItemName, data.Outcome, data.LinkTarget);
						var line = New(itemNumber);
						line.CurrentObject = data.ItemName;
						line.Outcome = data.Outcome;
						line.IsWarning = warning;
						line.DataGridLogMessage = text;
						_run.Send(line);
					}
					else
					{
						fileOutcome = data.Outcome;
					}
				}

				return !StopImmediately;
			};

			bool done;
			try
			{
				done = isFolder
					? SafeEraseCore.WipeDirectory(path, Method, callback, followLinks)
					: SafeEraseCore.WipeFile(path, Method, callback);
			}
			catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
			{
				ItemDone(path, itemNumber, String.Format(Strings.Engine_Vanished, path), isWarning: true);
				return true;
			}
			catch (Exception ex)
			{
				ItemFailed(path, itemNumber, (uint)(ex.HResult & 0xFFFF), ex.Message);
				return false;
			}

			if (!done)
			{
				if (!failureReported)
				{
					ItemFailed(path, itemNumber, 0, Strings.Engine_NotErased);
				}

				return false;
			}

			if (isFolder)
			{
				ItemDone(path, itemNumber, String.Format(Strings.Engine_FolderErased, path));
			}
			else
			{
				var (text, warning) = Describe(path, fileOutcome, null);
				ItemDone(path, itemNumber, text, fileOutcome, warning);
			}

			return true;
		}

		/// <summary>The protocol text of an erased item, and whether it is a warning.</summary>
		private static (string Text, bool IsWarning) Describe(string item, EraseOutcome outcome, string? linkTarget) => outcome switch
		{
			EraseOutcome.LinkRemoved => (String.Format(Strings.Engine_LinkRemoved, item), false),
			EraseOutcome.LinkFollowed => (String.Format(Strings.Engine_LinkFollowed, item, linkTarget), false),
			EraseOutcome.HardLinkNameRemoved => (String.Format(Strings.Engine_HardLinkNameRemoved, item), true),
			EraseOutcome.DeletedCloudOnly => (String.Format(Strings.Engine_CloudDeleted, item), false),
			EraseOutcome.OverwrittenLocationNotGuaranteed => (String.Format(Strings.Engine_LocationNotGuaranteed, item), true),
			_ => (String.Format(Strings.Engine_Erased, item), false),
		};

		private int Done(int itemNumber) => ItemCount > 0 ? Math.Min(100, (itemNumber + 1) * 100 / ItemCount) : 100;

		/// <summary>A message of this task about the item with the 0-based number.</summary>
		private EngineProgress New(int itemNumber) => new EngineProgress
		{
			CurrentTaskName = Task.Name,
			TaskIndex = TaskIndex,
			TaskCount = _run.TaskCount,
			ItemNumber = itemNumber,
			ItemCount = ItemCount,
		};
	}
}
