using System.Management;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function
{
	/// <summary>Calls into Windows' storage service.</summary>
	public static class ServiceInterface
	{
		/// <summary>
		/// Has Windows rescan its disks, so drives attached or changed since are listed by the
		/// next <see cref="PartitionHelper.GetPartitionCollection"/>. Failures are logged only.
		/// </summary>
		public static void RefreshDrives()
		{
			if (!OperatingSystem.IsWindows())
			{
				return;
			}

			try
			{
				using var setting = new ManagementClass(new ManagementScope(PartitionHelper.StorageScope), new ManagementPath("MSFT_StorageSetting"), null);
				setting.InvokeMethod("UpdateHostStorageCache", null);
			}
			catch (Exception ex)
			{
				CommonUtilities.LogException(ex);
			}
		}
	}
}
