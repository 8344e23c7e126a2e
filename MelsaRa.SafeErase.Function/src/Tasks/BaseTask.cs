using System.Security.Cryptography;
using System.Text;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Tasks
{
	/// <summary>
	/// An erase job the controller runs: a group of traces, a list of files, free space or drives.
	/// Tasks are shared instances; the queue for the next run is <see cref="TasksToExecute"/>.
	/// </summary>
	public abstract class BaseTask
	{
		private readonly List<BaseTask> _children = new List<BaseTask>();

		/// <param name="key">A fixed key of the task; its <see cref="Id"/> is made from it, so it stays the same between runs.</param>
		protected BaseTask(string key, string name)
		{
			Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key)));
			Name = name;
		}

		public Guid Id { get; }

		/// <summary>The localized name shown in lists and reports.</summary>
		public string Name { get; }

		/// <summary>The group the task belongs to; null for a task of its own.</summary>
		public BaseTask? Parent { get; private set; }

		public IReadOnlyList<BaseTask> Children => _children;

		/// <summary>False when the task cannot run here (missing rights or nothing to erase); a disabled task is not queued.</summary>
		public bool Enabled { get; protected set; } = true;

		/// <summary>The drives or volumes chosen for the task; null for tasks that erase no drives.</summary>
		public virtual List<EraseTarget>? UserSelectedEraseTargets => null;

		/// <summary>Reads again whether the task can run (rights and policy may change meanwhile).</summary>
		public virtual void UpdateEnabledState()
		{
		}

		/// <summary>Forgets the chosen drives or volumes.</summary>
		public void ClearSelectedObjects() => UserSelectedEraseTargets?.Clear();

		public override string ToString() => Name;

		/// <summary>Does the task's work; failures of single items are reported through the context.</summary>
		protected internal abstract void Execute(TaskContext context);

		protected void AddChild(BaseTask child)
		{
			child.Parent = this;
			_children.Add(child);
		}
	}

	/// <summary>The tasks queued for the next run.</summary>
	public static class TasksToExecute
	{
		private static readonly object QueueLock = new object();
		private static readonly List<BaseTask> Queue = new List<BaseTask>();

		/// <summary>True when the queue was filled by the program itself (a clean-all run), not by the user.</summary>
		public static bool IsAutomaticCreatedCollection { get; set; }

		public static int Count
		{
			get
			{
				lock (QueueLock)
				{
					return Queue.Count;
				}
			}
		}

		/// <summary>The queued tasks in queue order (a copy).</summary>
		public static IReadOnlyList<BaseTask> MarkedForExecution
		{
			get
			{
				lock (QueueLock)
				{
					return Queue.ToArray();
				}
			}
		}

		/// <summary>Queues an enabled task; false for a missing or disabled one. A task already queued stays queued once.</summary>
		public static bool Add(BaseTask? task)
		{
			if (task is null || !task.Enabled)
			{
				return false;
			}

			lock (QueueLock)
			{
				if (!Queue.Contains(task))
				{
					Queue.Add(task);
				}
			}

			return true;
		}

		/// <summary>Empties the queue; the next collection counts as the user's.</summary>
		public static void Clear()
		{
			lock (QueueLock)
			{
				Queue.Clear();
				IsAutomaticCreatedCollection = false;
			}
		}
	}
}
