using MelsaRa.SafeErase.Function.Logging;

namespace MelsaRa.SafeErase.Function.Utilities.Common
{
	public static class CommonUtilities
	{
		/// <summary>Writes the exception with the calling member's context to the log.</summary>
		public static void LogException(Exception exception) =>
			LoggingService.WriteToLog(exception, "Exception: " + exception.Message);

		/// <summary>True when the process runs with administrator (root) rights.</summary>
		public static bool UserIsAdministrator => Environment.IsPrivilegedProcess;
	}
}
