using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Progress
{
	/// <summary>
	/// Turns the engine's messages into the figures the program shows: overall percent, the item
	/// being worked on and the number of items. Each task has an equal share of the run.
	/// </summary>
	public sealed class EraseProgressTracker
	{
		private readonly int _taskCount;
		private readonly bool _isAutomatic;
		private readonly Dictionary<int, int> _itemCounts = new Dictionary<int, int>();
		private int _lastItem = -1;
		private int _lastProgress = -1;
		private bool _finished;

		/// <param name="isAutomatic">
		/// An automatic collection (many small trace tasks) shows progress per finished task only,
		/// so the bar does not jump within the tiny tasks.
		/// </param>
		public EraseProgressTracker(IEnumerable<BaseTask> tasks, bool isAutomatic)
		{
			_taskCount = Math.Max(tasks.Count(), 1);
			_isAutomatic = isAutomatic;
		}

		/// <summary>Overall percent of the run as the engine reports it.</summary>
		public int Progress { get; private set; }

		/// <summary>Overall percent for display: it never goes back, and reaches 100 only when the run has finished.</summary>
		public int DisplayProgress { get; private set; }

		/// <summary>The items of all tasks known so far.</summary>
		public int TotalItems => _itemCounts.Values.Sum();

		/// <summary>
		/// Takes a message; returns the 0-based number of the item it is about, counted over the
		/// whole run, or null when the message brings nothing new (a repeated progress figure) or
		/// comes after the end.
		/// </summary>
		public int? Update(Controller.EngineProgressEventArgs e)
		{
			if (_finished)
			{
				return null;
			}

			var p = e.Progress;
			int task = Math.Clamp(p.TaskIndex, 0, _taskCount - 1);
			if (p.TaskCount > 0)
			{
				_itemCounts[task] = Math.Max(p.ItemCount, _itemCounts.GetValueOrDefault(task));
			}

			int before = _itemCounts.Where(pair => pair.Key < task).Sum(pair => pair.Value);
			int item = before + Math.Clamp(p.ItemNumber, 0, Math.Max(p.ItemCount - 1, 0));

			double done = task + (p.TaskExecutionFinished ? 1 : _isAutomatic ? 0 : Math.Clamp(p.TaskProgress, 0, 100) / 100d);
			Progress = (int)Math.Min(100, done * 100 / _taskCount);
			DisplayProgress = Math.Max(DisplayProgress, Math.Min(Progress, 99));

			bool news = !p.Result || p.IsWarning || p.IsItemDone || p.TaskExecutionFinished || !String.IsNullOrEmpty(p.DataGridLogMessage)
				|| item != _lastItem || Progress != _lastProgress;
			_lastItem = item;
			_lastProgress = Progress;
			return news ? item : null;
		}

		/// <summary>The run has ended: progress is 100 and further messages are ignored.</summary>
		public void SetFinished()
		{
			_finished = true;
			Progress = 100;
			DisplayProgress = 100;
		}
	}

	/// <summary>Estimates the time left from the time taken so far, smoothed so the figure does not jump.</summary>
	public sealed class RemainingTimeEstimator
	{
		/// <summary>Before this much time and progress an estimate would be a guess.</summary>
		private static readonly TimeSpan MinimumElapsed = TimeSpan.FromSeconds(5);
		private const double Smoothing = 0.3;

		private TimeSpan? _estimate;
		private TimeSpan _estimateAt;
		private int _lastProgress;

		/// <summary>The time left, or null while there is no sound estimate yet.</summary>
		public TimeSpan? Update(TimeSpan elapsed, int progress)
		{
			if (progress >= 100)
			{
				return TimeSpan.Zero;
			}

			// Progress that goes back belongs to another run: start over.
			if (progress < _lastProgress)
			{
				_estimate = null;
			}

			_lastProgress = progress;
			if (progress <= 0 || elapsed < MinimumElapsed)
			{
				return null;
			}

			var raw = TimeSpan.FromTicks((long)(elapsed.Ticks * (100d - progress) / progress));
			if (_estimate is { } previous)
			{
				// The earlier estimate, counted down by the time since, blended with the new one.
				var countedDown = previous - (elapsed - _estimateAt);
				raw = TimeSpan.FromTicks((long)(countedDown.Ticks * (1 - Smoothing) + raw.Ticks * Smoothing));
			}

			_estimate = raw < TimeSpan.Zero ? TimeSpan.Zero : raw;
			_estimateAt = elapsed;
			return TimeSpan.FromSeconds(Math.Round(_estimate.Value.TotalSeconds));
		}
	}
}
