namespace MelsaRa.DiskStat.WinApp.UI.Charts
{
    using OxyPlot;
    using OxyPlot.Wpf;

    /// <summary>
    /// Contains methods for the use of methods and classes in the context of charts
    /// </summary>
    public class ChartHelpers
    {
        /// <summary>
        /// Returns the color for grid lines as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor GridColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["PlotLineBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the line color as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor LineColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["PlotLabelBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the text color as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor TextColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["PlotLabelBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the area fill color for the actual used space line in a LineChart as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor UsedSpaceFillColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["CategoryFileBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the area fill color for the extrapolated lines in a LineChart as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor ExtrapolatedFillColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["CategoryNoneBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the line and text color for horizontal lines in a LineChart as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor HorizontalLineColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["CategorySystemBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the used space color in a DiskInfoPieChart as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor DiskInfoPieChartUsedColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["CategoryFileBrush"] as System.Windows.Media.Brush)?.ToString()); }

        /// <summary>
        /// Returns the free space color in a DiskInfoPieChart as OxyColor based on WPF resources
        /// </summary>
        public static OxyColor DiskInfoPieChartFreeColor { get => OxyColor.Parse((System.Windows.Application.Current.Resources["CategoryNoneBrush"] as System.Windows.Media.Brush)?.ToString()); }


    }
}
