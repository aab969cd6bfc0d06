using System;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace GarviTor.Utilities.DataProcessing
{
    public static class CrossCorrelation
    {
        /// <summary>
        /// Slides the shorter signal across the longer one, requiring at least minimumPointsToMatch
        /// overlapping samples, and takes the lag with the highest Pearson correlation. The delay
        /// is signed relative to the alignment of the two starts. Lags beyond plus or minus
        /// maximumLag are not searched.
        /// </summary>
        public static bool FindDelay(double[] signal1, double[] signal2, out int delay, out double percentageMatch, out string errorMessage, int minimumPointsToMatch = 1000, int maximumLag = int.MaxValue)
        {
            errorMessage = string.Empty;
            delay = 0;
            percentageMatch = 0;
            if (signal1 == null || signal2 == null)
            {
                errorMessage = "Cannot calculate delay between signals if any are null.";
                return false;
            }
            if (minimumPointsToMatch < 1)
            {
                errorMessage = "Invalid number of match points in delay function.";
                return false;
            }
            if (signal1.Length < minimumPointsToMatch || signal2.Length < minimumPointsToMatch)
            {
                errorMessage = "Insufficient points in data set in delay function.";
                return false;
            }

            // protect input arrays - take reference to longer one
            double[] shortSignal;
            double[] longSignal;

            // When the lengths are equal, signal2 is treated as the short signal.
            bool shortIsFirst = signal2.Length > signal1.Length;
            if (shortIsFirst)
            {
                shortSignal = signal1;
                longSignal = signal2;
            }
            else
            {
                shortSignal = signal2;
                longSignal = signal1;
            }

            // Total lag count = pre-rolls + middle + post-rolls. For example, lengths 1000 and
            // 1200 with a minimum of 1000 give 1200 + 1000 - 1999 = 201.
            int maximumPermutations = longSignal.Length + shortSignal.Length - (2 * minimumPointsToMatch - 1);
            double[] correlationsArray = new double[maximumPermutations];
            int correlationArrayIndex = 0;

            // The number of partial-overlap lags on each side. It is the short length minus the
            // minimum, so overlaps grow from the minimum up to short length - 1.
            int ready = shortSignal.Length - minimumPointsToMatch; // number initially in queue for exposure to comparators

            // pre-rolls - comparator (array to read from) counted up from the start of long, target pre-equipped with short data
            double[] signalComparator, signalTarget;
            int desiredComparatorLength = minimumPointsToMatch;

            for (int counter = 0; counter < ready; counter++)
            {
                if (!IsLagSearched(correlationArrayIndex, ready, maximumLag))
                {
                    correlationsArray[correlationArrayIndex++] = double.NegativeInfinity;
                    desiredComparatorLength++;
                    continue;
                }
                // delay zero at top of indices
                signalComparator = new double[desiredComparatorLength];
                signalTarget = new double[desiredComparatorLength];
                // The start of long is compared against the tail of short, with the overlap
                // growing by one each step.
                Array.Copy(longSignal, 0, signalComparator, 0, desiredComparatorLength);
                Array.Copy(shortSignal, shortSignal.Length - desiredComparatorLength, signalTarget, 0, desiredComparatorLength);
                // Pearson gives NaN for a constant window. NaN then affects Max and the delay that
                // is picked.
                correlationsArray[correlationArrayIndex++] = Correlation.Pearson(signalComparator, signalTarget);
                desiredComparatorLength++;
            }

            // The lags left over after both roll phases. Length-difference examples depend on this
            // count matching the copies below.
            int numberNotWrapping = maximumPermutations - (2 * ready);

            if (shortSignal.Length == longSignal.Length)
            {
                // the second set calculation and bone fide
                correlationsArray[correlationArrayIndex++] = Correlation.Pearson(longSignal, shortSignal);
            }
            else
            {
                // successivley shift short thru long
                signalComparator = new double[shortSignal.Length]; // comparator is this during build
                for (int counter = 0; counter < numberNotWrapping; counter++)
                {
                    if (!IsLagSearched(correlationArrayIndex, ready, maximumLag))
                    {
                        correlationsArray[correlationArrayIndex++] = double.NegativeInfinity;
                        continue;
                    }
                    // Copies a window of shortSignal.Length items out of the longer array, starting
                    // counter items in.
                    Array.Copy(longSignal, counter, signalComparator, 0, shortSignal.Length);
                    correlationsArray[correlationArrayIndex++] = Correlation.Pearson(signalComparator, shortSignal);
                }
            }

            // post-rolls - comparator (array to read from) initially back half of long, target pre-equipped with short data, comparator counted down
            desiredComparatorLength = shortSignal.Length - 1;

            for (int counter = 0; counter < ready; counter++)
            {
                if (!IsLagSearched(correlationArrayIndex, ready, maximumLag))
                {
                    correlationsArray[correlationArrayIndex++] = double.NegativeInfinity;
                    desiredComparatorLength--;
                    continue;
                }
                // delay zero at top of indices
                signalComparator = new double[desiredComparatorLength];
                signalTarget = new double[desiredComparatorLength];
                // The tail of long is compared against the start of short, with the overlap
                // shrinking by one each step.
                Array.Copy(longSignal, longSignal.Length - desiredComparatorLength, signalComparator, 0, desiredComparatorLength);
                Array.Copy(shortSignal, 0, signalTarget, 0, desiredComparatorLength); // target is short
                correlationsArray[correlationArrayIndex++] = Correlation.Pearson(signalComparator, signalTarget);
                desiredComparatorLength--;
            }

            // The percentage uses the highest signed correlation, not the largest absolute value,
            // so a strong anti-correlation is not selected.
            percentageMatch = Math.Abs(correlationsArray.Max()) * 100;
            // Index minus ready converts the array position into a lag centred on the full-overlap
            // region. Ties take the first maximum.
            delay = correlationsArray.ToList().IndexOf(correlationsArray.Max()) - ready;
            if (!shortIsFirst)
            {
                // return the short in terms of the long
                delay = -delay;
            }
            return true;
        }

        /// <summary>
        /// The lag at a position of the correlations array is that position less the pre-roll count.
        /// </summary>
        private static bool IsLagSearched(int correlationArrayIndex, int ready, int maximumLag)
        {
            return Math.Abs(correlationArrayIndex - ready) <= maximumLag;
        }
    }
}
