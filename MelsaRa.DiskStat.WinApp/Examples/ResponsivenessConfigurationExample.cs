using MelsaRa.DiskStat.WinApp.Configuration;

namespace MelsaRa.DiskStat.WinApp.Examples;

/// <summary>
/// Examples demonstrating how to configure responsiveness settings for disk analysis.
/// </summary>
public static class ResponsivenessConfigurationExample
{
	/// <summary>
	/// Example 1: Configure for slow network drive - use MaxResponsiveness mode.
	/// </summary>
	public static void ConfigureForSlowDrives()
	{
		// For network drives or slow USB drives, use MaxResponsiveness mode
		ResponsivenessConfig.Mode = ResponsivenessConfig.ThrottlingMode.MaxResponsiveness;

		// This ensures the drive name, status, and other info remain visible
		// while scanning even slow drives
	}

	/// <summary>
	/// Example 2: Configure for balanced performance - recommended default.
	/// </summary>
	public static void ConfigureForBalancedPerformance()
	{
		// Balanced mode (default) provides good speed while keeping UI responsive
		ResponsivenessConfig.Mode = ResponsivenessConfig.ThrottlingMode.Balanced;

		// Recommended for most drives and use cases
	}

	/// <summary>
	/// Example 3: Configure for fast local drive - use MaxSpeed mode.
	/// </summary>
	public static void ConfigureForFastDrives()
	{
		// For fast local SSDs or when analysis speed matters more than UI updates
		ResponsivenessConfig.Mode = ResponsivenessConfig.ThrottlingMode.MaxSpeed;

		// UI updates less frequently but analysis completes faster
	}

	/// <summary>
	/// Example 4: Configure for legacy behavior - disable throttling.
	/// </summary>
	public static void ConfigureForLegacyBehavior()
	{
		// Disable throttling if you need maximum speed for automated testing
		// or if you're certain the drive is fast enough
		ResponsivenessConfig.Mode = ResponsivenessConfig.ThrottlingMode.Disabled;

		// Warning: May cause UI freezing on slow drives
	}

	/// <summary>
	/// Example 5: Enable incremental statistics updates.
	/// </summary>
	public static void ConfigureIncrementalStatistics()
	{
		// Incremental statistics provide better UX by showing volume information
		// as it becomes available during analysis
		ResponsivenessConfig.EnableIncrementalStatistics = true;

		// This is enabled by default and provides better user experience
	}

	/// <summary>
	/// Example 6: Disable incremental statistics updates (backward compatible).
	/// </summary>
	public static void DisableIncrementalStatistics()
	{
		// Disable if you prefer the old behavior where all info appears at once
		ResponsivenessConfig.EnableIncrementalStatistics = false;

		// Statistics will only update at the end of analysis
	}

	/// <summary>
	/// Example 7: Automatically select mode based on drive type.
	/// </summary>
	public static ResponsivenessConfig.ThrottlingMode GetRecommendedMode(bool isNetworkDrive, bool isSlowDrive)
	{
		// A network drive or a slow drive alone is enough to select MaxResponsiveness.
		if (isNetworkDrive || isSlowDrive)
		{
			// Always use MaxResponsiveness for slow drives
			return ResponsivenessConfig.ThrottlingMode.MaxResponsiveness;
		}

		// Default to Balanced for normal drives
		return ResponsivenessConfig.ThrottlingMode.Balanced;
	}

	/// <summary>
	/// Example 8: Configure per-session settings.
	/// </summary>
	public static void ConfigureForLargeVolumeAnalysis()
	{
		// For very large volumes, use Balanced mode with incremental stats
		ResponsivenessConfig.Mode = ResponsivenessConfig.ThrottlingMode.Balanced;
		// This is already the default value, so setting it here only restates it.
		ResponsivenessConfig.EnableIncrementalStatistics = true;
	}
}
