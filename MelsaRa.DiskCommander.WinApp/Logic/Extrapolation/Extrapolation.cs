using System;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic.Extrapolation
{
    /// <summary>
    /// Provides some methods for extrapolation calculation
    /// </summary>
    class Extrapolation
    {

        /// <summary>
        /// Rounds significant numbers with a given precision (significantPrecision)
        /// </summary>
        /// <param name="d">The number which is to be rounded</param>
        /// <param name="significantPrecision">The significant precision - can range from 1 - 14 - as we only support double values it has a max value of 14</param>
        /// <returns></returns>
        private static double roundSignificant(double d, int significantPrecision)
        {
            //Idea is from: http://www.codeproject.com/KB/cs/significantfiguredotnet.aspx

            //Edge case: 0 returns 0
            if ((d == 0) || (significantPrecision < 1) || (significantPrecision > 14))
            {
                // Zero and precisions outside 1..14 return the input unchanged.
                return d;
            }
            else
            {
                double scale = 1.0;
                // Scales |d| up until it has at least significantPrecision integer digits; e.g.
                // d=0.01234, precision 3: d becomes 123.4 with scale 10000, giving 123/10000 =
                // 0.0123. Values already at or above 10^(p-1) are rounded to an integer with no
                // scaling.
                for (double i = Math.Pow(10, significantPrecision - 1); Math.Abs(d) < i; d *= 10)
                    scale *= 10;

                return Math.Round(d) / scale;
            }
        }

        /// <summary>
        /// Implements the linear regression method to calculate the y value for a given x value based on an array which holds x and y values as its key value pairs e.g.
        /// Arr[ Xi, Yi, Xi+1, Yi+1, ...]
        /// </summary>
        /// <param name="xyArr">The array with key value pairs</param>
        /// <param name="x">The x value</param>
        /// <returns></returns>
        public static double calculateLinearRegression(double[] xyArr, double x)
        {
            // Input is interleaved pairs [x0, y0, x1, y1, ...]; empty, odd-length or null arrays
            // are rejected.
            if (xyArr == null || (xyArr.Length < 2) || (xyArr.Length % 2 != 0))
            {
                throw new Exception("Ungültiges Array übergeben");
            }

            int nMessungen = xyArr.Length / 2;

            double summeXi = 0;
            double summeYi = 0;
            double tmpSummeXiQuadrat = 0;
            double tmpSummeYiQuadrat = 0;
            double tmpSummeXiYi = 0;

            // Accumulates the sums for the least-squares fit in one pass over the pairs.
            for (int i = 0; i < xyArr.Length; i += 2)
            {
                summeXi += xyArr[i];
                summeYi += xyArr[i + 1];
                tmpSummeXiQuadrat += (xyArr[i] * xyArr[i]);
                tmpSummeYiQuadrat += (xyArr[i + 1] * xyArr[i + 1]);
                tmpSummeXiYi += (xyArr[i] * xyArr[i + 1]);
            }

            double xi = summeXi / nMessungen;
            double yi = summeYi / nMessungen;

            // Population variance as E[x²] - E[x]²; this is zero when all x are equal (including a
            // single pair), making the slope NaN or infinite.
            double varianzQuadratSummeX = (tmpSummeXiQuadrat / nMessungen) - (xi * xi);
            double varianzQuadratSummeY = (tmpSummeYiQuadrat / nMessungen) - (yi * yi);
            double varianzProduktSummeXY = (tmpSummeXiYi / nMessungen) - (xi * yi);

            // Squared correlation, clamped to 1 against rounding; it is not used in the result.
            double korrelationQuadrat = Math.Min((varianzProduktSummeXY * varianzProduktSummeXY) / (varianzQuadratSummeX * varianzQuadratSummeY), 1);
            // Least-squares slope = cov(x,y)/var(x); e.g. pairs (1,2),(2,4),(3,6) give 1.333/0.667
            // = 2 and intercept 0.
            double steigung = (varianzProduktSummeXY / varianzQuadratSummeX);

            double yAchsenabschnitt = yi - (steigung * xi);

            return yAchsenabschnitt + (steigung * x);
        }

        /// <summary>
        /// Implements the inverse linear regression method to calculate the x value for a given y value based on an array which holds x and y values as its key value pairs e.g.
        /// Arr[ Xi, Yi, Xi+1, Yi+1, ...]
        /// </summary>
        /// <param name="xyArr">The array with key value pairs</param>
        /// <param name="y">The y value</param>
        /// <returns></returns>
        public static double calculateLinearRegressionInv(double[] xyArr, double y)
        {
            // Same pair layout and validation as calculateLinearRegression.
            if (xyArr == null || (xyArr.Length < 2) || (xyArr.Length % 2 != 0))
            {
                throw new Exception("Ungültiges Array übergeben");
            }

            int nMessungen = xyArr.Length / 2;

            double summeXi = 0;
            double summeYi = 0;
            double tmpSummeXiQuadrat = 0;
            double tmpSummeYiQuadrat = 0;
            double tmpSummeXiYi = 0;

            for (int i = 0; i < xyArr.Length; i += 2)
            {
                summeXi += xyArr[i];
                summeYi += xyArr[i + 1];
                tmpSummeXiQuadrat += (xyArr[i] * xyArr[i]);
                tmpSummeYiQuadrat += (xyArr[i + 1] * xyArr[i + 1]);
                tmpSummeXiYi += (xyArr[i] * xyArr[i + 1]);
            }

            double xi = summeXi / nMessungen;
            double yi = summeYi / nMessungen;

            double varianzQuadratSummeX = (tmpSummeXiQuadrat / nMessungen) - (xi * xi);
            double varianzQuadratSummeY = (tmpSummeYiQuadrat / nMessungen) - (yi * yi);
            double varianzProduktSummeXY = (tmpSummeXiYi / nMessungen) - (xi * yi);

            double korrelationQuadrat = Math.Min((varianzProduktSummeXY * varianzProduktSummeXY) / (varianzQuadratSummeX * varianzQuadratSummeY), 1);
            double steigung = (varianzProduktSummeXY / varianzQuadratSummeX);

            double yAchsenabschnitt = yi - (steigung * xi);

            // Solves y = a + b*x for x; a zero slope (flat data) makes this divide by zero and
            // yields infinity or NaN.
            return (y - yAchsenabschnitt) / steigung;
        }
    }
}
