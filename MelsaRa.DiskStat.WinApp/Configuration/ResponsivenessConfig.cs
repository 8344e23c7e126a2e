using System;

namespace MelsaRa.DiskStat.WinApp.Configuration;

/// <summary>
/// Configuration for controlling analysis responsiveness and performance trade-offs.
/// </summary>
public static class ResponsivenessConfig
{
	/// <summary>
	/// Gets or sets the throttling mode for analysis operations.
	/// </summary>
	public static ThrottlingMode Mode { get; set; } = ThrottlingMode.Balanced;

	/// <summary>
	/// Gets or sets a value indicating whether to enable incremental statistics updates
	/// during analysis. When enabled, statistics are updated after each completed item
	/// instead of only at the end of the entire analysis.
	/// </summary>
	public static bool EnableIncrementalStatistics { get; set; } = true;

	/// <summary>
	/// Gets the recommended UI update interval based on the current throttling mode.
	/// </summary>
	public static TimeSpan GetUIUpdateInterval()
	{
		// Each mode maps to an interval; unknown enum values fall back to the Balanced values.
		return Mode switch
		{
			ThrottlingMode.MaxResponsiveness => TimeSpan.FromMilliseconds(100),
			ThrottlingMode.Balanced => TimeSpan.FromMilliseconds(250),
			ThrottlingMode.MaxSpeed => TimeSpan.FromMilliseconds(500),
			ThrottlingMode.Disabled => TimeSpan.Zero,
			_ => TimeSpan.FromMilliseconds(250),
		};
	}

	/// <summary>
	/// Gets the recommended file yield interval based on the current throttling mode.
	/// </summary>
	public static int GetFileYieldInterval()
	{
		// Disabled returns int.MaxValue so a count-based yield check is never reached in practice.
		return Mode switch
		{
			ThrottlingMode.MaxResponsiveness => 50,
			ThrottlingMode.Balanced => 100,
			ThrottlingMode.MaxSpeed => 200,
			ThrottlingMode.Disabled => int.MaxValue,
			_ => 100,
		};
	}

	/// <summary>
	/// Gets the recommended folder yield interval based on the current throttling mode.
	/// </summary>
	public static int GetFolderYieldInterval()
	{
		return Mode switch
		{
			ThrottlingMode.MaxResponsiveness => 25,
			ThrottlingMode.Balanced => 50,
			ThrottlingMode.MaxSpeed => 100,
			ThrottlingMode.Disabled => int.MaxValue,
			_ => 50,
		};
	}

	/// <summary>
	/// Gets a value indicating whether throttling is enabled.
	/// </summary>
	public static bool IsThrottlingEnabled => Mode != ThrottlingMode.Disabled;

	/// <summary>
	/// Gets the recommended statistics update interval based on the current throttling mode.
	/// </summary>
	public static TimeSpan GetStatisticsUpdateInterval()
	{
		// Statistics intervals are double the UI intervals in the first two modes, 200 versus 100
		// ms and 500 versus 250 ms.
		return Mode switch
		{
			ThrottlingMode.MaxResponsiveness => TimeSpan.FromMilliseconds(200),
			ThrottlingMode.Balanced => TimeSpan.FromMilliseconds(500),
			ThrottlingMode.MaxSpeed => TimeSpan.FromSeconds(1),
			ThrottlingMode.Disabled => TimeSpan.Zero,
			_ => TimeSpan.FromMilliseconds(500),
		};
	}

	/// <summary>
	/// Gets a human-readable description of the current throttling mode.
	/// </summary>
	public static string GetModeDescription()
	{
		return Mode switch
		{
			ThrottlingMode.MaxResponsiveness => "Maximum UI responsiveness - slower analysis but UI stays responsive",
			ThrottlingMode.Balanced => "Balanced performance - good balance between speed and responsiveness",
			ThrottlingMode.MaxSpeed => "Maximum analysis speed - faster analysis but less responsive UI",
			ThrottlingMode.Disabled => "Legacy mode - no throttling (may cause UI freezing on slow drives)",
			_ => "Unknown mode",
		};
	}

	/// <summary>
	/// Throttling mode that controls the balance between analysis speed and UI responsiveness.
	/// </summary>
	public enum ThrottlingMode
	{
		/// <summary>
		/// Maximum responsiveness - UI updates frequently, analysis is slower but UI never freezes.
		/// </summary>
		MaxResponsiveness,

		/// <summary>
		/// Balanced mode - good trade-off between speed and responsiveness.
		/// </summary>
		Balanced,

		/// <summary>
		/// Maximum speed - analysis is fastest but UI updates less frequently.
		/// </summary>
		MaxSpeed,

		/// <summary>
		/// Disabled - legacy behavior with no throttling (for testing or fast drives).
		/// </summary>
		Disabled,
	}
}
