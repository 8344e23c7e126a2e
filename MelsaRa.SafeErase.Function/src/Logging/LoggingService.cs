using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Logging
{
	/// <summary>SafeErase's entry to the application log (<see cref="Internals.Log"/>); writes nothing until the application creates the log.</summary>
	public static class LoggingService
	{
		public static void WriteToLog(string message) => Internals.Log?.Info(message);

		public static void WriteToLog(Exception exception, string message) => Internals.Log?.Error(message, exception);
	}
}
