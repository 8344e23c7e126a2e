using System.Collections.Generic;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts
{
    /// <summary>The age buckets of the file age chart, newest first, and their labels.</summary>
    public static class FileAgeChartControl
    {
        /// <summary>
        /// This order is the display order, newest first.
        /// </summary>
        public static IReadOnlyList<FileAgeBucket> Buckets { get; } = new[]
        {
            FileAgeBucket.Last7Days,
            FileAgeBucket.Last30Days,
            FileAgeBucket.Last3Months,
            FileAgeBucket.Last12Months,
            FileAgeBucket.OneToTwoYears,
            FileAgeBucket.TwoToFiveYears,
            FileAgeBucket.OverFiveYears,
        };

        /// <summary>
        /// Any value not listed falls to the over-five-years label, so a new bucket needs its own
        /// arm here.
        /// </summary>
        public static string LabelOf(FileAgeBucket bucket) => bucket switch
        {
            FileAgeBucket.Last7Days => Properties.Resources.FileAge_Bucket_Last7Days,
            FileAgeBucket.Last30Days => Properties.Resources.FileAge_Bucket_Last30Days,
            FileAgeBucket.Last3Months => Properties.Resources.FileAge_Bucket_Last3Months,
            FileAgeBucket.Last12Months => Properties.Resources.FileAge_Bucket_Last12Months,
            FileAgeBucket.OneToTwoYears => Properties.Resources.FileAge_Bucket_1To2Years,
            FileAgeBucket.TwoToFiveYears => Properties.Resources.FileAge_Bucket_2To5Years,
            _ => Properties.Resources.FileAge_Bucket_Over5Years,
        };
    }
}
