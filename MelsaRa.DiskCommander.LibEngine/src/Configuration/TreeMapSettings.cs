namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
	/// <summary>
	/// TreeMap specific settings.
	/// </summary>
	[Serializable]
	public class TreeMapSettings
	{
		/// <summary>
		/// Maximum item levels shown.
		/// </summary>
		public long MaxDepth { get; set; } = 5;
		/// <summary>
		/// If the width in pixels gets smaller than that the item is not shown as a container.
		/// </summary>
		public long MinSizeForShowingWidth { get; set; } = 34;
		/// <summary>
		/// If the height in pixels gets smaller than that the item is not shown as a container.
		/// </summary>
		public long MinSizeForShowingHeight { get; set; } = 34;
		/// <summary>
		/// Ignore items below that percentage. The percentage has a value range
		/// from 0 (0%) to 1 (100%) with steps from 0.01 (1%).
		/// </summary>
		public double IgnoreBelowPercentage { get; set; } = 0.05;
		/// <summary>
		/// Subitems below that percentage are merged with others. The percentage has a value range
		/// from 0 (0%) to 1 (100%) with steps from 0.01 (1%).
		/// </summary>
		public double SummarizedContainerAbovePercentage { get; set; } = 0.01;
	}
}
