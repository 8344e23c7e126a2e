using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Orchestration
{
	public static partial class Controller
	{
		/// <summary>One message of the engine to the program: progress, an item's result, or the end of the run.</summary>
		public sealed class EngineProgressEventArgs : EventArgs
		{
			public EngineProgressEventArgs(EngineProgress progress)
			{
				Progress = progress;
			}

			public EngineProgress Progress { get; }

			/// <summary>The facts of one engine message; fields that do not apply stay at their defaults.</summary>
			public sealed class EngineProgress
			{
				/// <summary>False when the message reports a failure.</summary>
				public bool Result { get; set; } = true;

				/// <summary>The item was done, but not fully as asked (for example skipped or left in place).</summary>
				public bool IsWarning { get; set; }

				/// <summary>The Win32 error of a failure; 0 when none is known.</summary>
				public uint ErrorCode { get; set; }

				/// <summary>The disk the message belongs to; <see cref="Constants.DISKID_NOT_DEFINED"/> for none.</summary>
				public int DiskId { get; set; } = Constants.DISKID_NOT_DEFINED;

				/// <summary>The text for the protocol; empty for a plain progress update.</summary>
				public string? DataGridLogMessage { get; set; }

				/// <summary>What the engine is doing (Start, deleting objects, ...).</summary>
				public string? CurrentStatus { get; set; }

				public string? CurrentTaskName { get; set; }

				/// <summary>The file, folder or drive being worked on.</summary>
				public string? CurrentObject { get; set; }

				/// <summary>The overwrite pass, as "2 of 7".</summary>
				public string? Pass { get; set; }

				/// <summary>The engine's own estimate of the time left; empty when it has none.</summary>
				public string? TimeLeft { get; set; }

				/// <summary>The position of the task in the run (0-based) and the number of tasks.</summary>
				public int TaskIndex { get; set; }

				public int TaskCount { get; set; }

				/// <summary>The item of the task being worked on (0-based) and the task's number of items.</summary>
				public int ItemNumber { get; set; }

				public int ItemCount { get; set; }

				/// <summary>Percent done of the current task.</summary>
				public int TaskProgress { get; set; }

				/// <summary>The message closes an item; <see cref="Outcome"/> tells how it was erased.</summary>
				public bool IsItemDone { get; set; }

				public EraseOutcome? Outcome { get; set; }

				/// <summary>The message closes a task, or a disk of a disk task when <see cref="DiskId"/> is set.</summary>
				public bool TaskExecutionFinished { get; set; }

				// Set on the last message of a run only.
				public string? SavedReportPath { get; set; }

				public string? SavedEraseLogPath { get; set; }

				public string? EraseLogError { get; set; }

				public string? SavedErasureRecordPath { get; set; }

				public string? ErasureRecordError { get; set; }

				public EngineProgress Clone() => (EngineProgress)MemberwiseClone();
			}
		}
	}

	/// <summary>Questions to the user and the button the user pressed.</summary>
	public static class MessageChannel
	{
		/// <summary>The result text of the button pressed in the last question dialog.</summary>
		public static string PressedButtonResult { get; set; } = string.Empty;

		/// <summary>The symbol of a question dialog.</summary>
		public enum EIcon
		{
			None,
			Information,
			Question,
			Warning,
			Error,
		}

		/// <summary>A question with up to three buttons; the dialog puts the pressed button's result into <see cref="PressedButtonResult"/>.</summary>
		public sealed class QuestionParameter
		{
			public string Caption { get; set; } = string.Empty;

			public string MessageText { get; set; } = string.Empty;

			public string ButtonLeftText { get; set; } = string.Empty;

			public string ButtonLeftResult { get; set; } = string.Empty;

			public string ButtonMiddleText { get; set; } = string.Empty;

			public string ButtonMiddleResult { get; set; } = string.Empty;

			public string ButtonRightText { get; set; } = string.Empty;

			public string ButtonRightResult { get; set; } = string.Empty;

			public EIcon MessageIcon { get; set; } = EIcon.Question;

			/// <summary>The result when the dialog is closed without a button.</summary>
			public string DefaultDialogResult { get; set; } = string.Empty;
		}
	}
}
