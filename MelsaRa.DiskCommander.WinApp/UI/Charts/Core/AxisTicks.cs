using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts.Core
{
    /// <summary>
    /// "Nice" axis ticks: readable 1/2/5 × 10ⁿ steps instead of quantile ticks.
    /// </summary>
    internal static class AxisTicks
    {
        /// <summary>
        /// Returns 1/2/5 × 10ⁿ ticks from 0 up to the last tick that lies no more than half a step
        /// beyond <paramref name="maximum" />. A non-positive <paramref name="maximum" /> yields just 0.
        /// </summary>
        public static IReadOnlyList<double> Nice(double maximum, int targetCount = 5)
        {
            var result = new List<double>();
            if (maximum <= 0 || double.IsNaN(maximum) || double.IsInfinity(maximum) || targetCount < 1)
            {
                result.Add(0);
                return result;
            }

            double roughStep = maximum / targetCount;
            // Splits the rough step into mantissa and power of ten. Example: maximum 730, 5 ticks
            // gives rough 146, magnitude 100, fraction 1.46.
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
            double fraction = roughStep / magnitude;
            // The fraction rounds up to 1, 2, 5 or 10. Example: 1.46 gives step 200, ticks 0, 200,
            // 400, 600, 800.
            double step = (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * magnitude;

            // The half-step allowance lets the last tick land just above the maximum. Accumulating
            // step can drift slightly in floating point.
            for (double tick = 0; tick <= maximum + step / 2; tick += step)
            {
                result.Add(tick);
            }
            return result;
        }

        /// <summary>Formats a tick value with just enough decimals for its step.</summary>
        public static string Format(double value, double step)
        {
            if (step >= 1)
            {
                return value.ToString("0", CultureInfo.CurrentUICulture);
            }
            // The decimal count follows the step's magnitude, bounded to 1..4. Example: step 0.05
            // gives 2 decimals, "0.00".
            int decimals = Math.Min(4, Math.Max(1, (int)Math.Ceiling(-Math.Log10(step))));
            return value.ToString("0." + new string('0', decimals), CultureInfo.CurrentUICulture);
        }
    }
}
