using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>A bar in a <see cref="BarChartControl"/>: its own brush, label and value text.</summary>
    public sealed class BarChartItem
    {
        public BarChartItem(string label, double value, Brush fill, string valueText, object? tag = null)
        {
            // Null label or value text become empty so drawing never meets null strings.
            Label = label ?? string.Empty;
            Value = value;
            Fill = fill;
            ValueText = valueText ?? string.Empty;
            Tag = tag;
        }

        /// <summary>Opaque payload attached to the bar.</summary>
        public object? Tag { get; }
        public string Label { get; }
        public double Value { get; }
        public Brush Fill { get; }
        public string ValueText { get; }
    }
}
