using System;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskStat.WinApp.Logic.Extrapolation
{
    /// <summary>
    /// Provides some methods for extrapolation calculation
    /// </summary>
    class Extrapolation
    {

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
    }
}
