/*
 * Linear interpolation helpers built on MathNet's LinearSpline. The LinearInterpolateY overloads
 * treat a series as y over a 1-based index and resample it to a requested point count, all passing
 * through LinearInterpolateXY; Resample and ResampleOnFixedX first work out the output positions.
 * FindInterpolationPointInSortedArray finds the bracketing index and fraction for a target, which
 * callers pass to InterpolateBetweenPoints or InterpolatePlusMinus180Angle, the latter handling
 * angles that wrap at ±180.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Interpolation;

namespace GarviTor.Utilities.DataProcessing
{
    public static class Interpolation
    {
        public static bool LinearInterpolateY(double[] inputData, int pointsInOutput, out double[] outputData,
            out string errorMessage)
        {
            outputData = null;
            IEnumerable<double> output;
            if (LinearInterpolateY(inputData, pointsInOutput, out output, out errorMessage))
            {
                outputData = output.ToArray();
                return true;
            }
            return false;
        }
        public static bool LinearInterpolateY(List<double> inputData, int pointsInOutput, out List<double> outputData,
            out string errorMessage)
        {
            outputData = null;
            IEnumerable<double> output;
            if (LinearInterpolateY(inputData.ToArray(), pointsInOutput, out output, out errorMessage))
            {
                outputData = output.ToList();
                return true;
            }
            return false;
        }
        public static bool LinearInterpolateY(double[] inputData, int pointsInOutput,
            out IEnumerable<double> outputData, out string errorMessage)
        {
            outputData = null;
            errorMessage = string.Empty;
            if (inputData == null || inputData.Length == 0)
            {
                errorMessage = "No input data for interpolation.";
                return false;
            }
            int pointsInInput = inputData.Length;
            if (pointsInOutput <= 0)
            {
                errorMessage = "Invalid number of points requested in interpolation output.";
                return false;
            }
            // Input positions are 1..n and output positions start at 1 with spacing n/m; with 4
            // inputs and 2 outputs the outputs sit at positions 1 and 3.
            double[] inputIndex = Enumerable.Range(1, pointsInInput).Select(x => (double)x).ToArray();
            double relativeSpacing = pointsInInput / (double)pointsInOutput;
            IEnumerable<double> relativeOutputIndex = Enumerable.Range(1, pointsInOutput).Select(x => (x - 1) * relativeSpacing + 1);
            return LinearInterpolateXY(inputIndex, inputData, relativeOutputIndex, out outputData, out errorMessage);
        }
        public static bool LinearInterpolateXY(IEnumerable<double> inputXData, IEnumerable<double> inputYData,
            IEnumerable<double> outputXData, out IEnumerable<double> outputYData, out string errorMessage)
        {
            outputYData = null;
            errorMessage = string.Empty;
            if (inputXData == null || inputXData.Count() == 0 || inputYData == null || inputYData.Count() == 0 || outputXData == null || outputXData.Count() == 0)
            {
                errorMessage = "No input data for interpolation.";
                return false;
            }
            // InterpolateSorted expects x already ascending and does not sort it; x and y values
            // are paired by position.
            var interpolator = LinearSpline.InterpolateSorted(inputXData.ToArray(), inputYData.ToArray());
            // The result is a deferred Select, so the spline is evaluated each time the caller
            // enumerates it; the callers here materialise it with ToArray or ToList.
            outputYData = outputXData.Select(x => interpolator.Interpolate(x));
            return true;
        }
        public static bool Resample(double[] inputData, double inputRate, double outputRate, out double[] outputData, out string errorMessage)
        {
            // Output count is the floor of length × outputRate / inputRate, e.g. 100 samples going
            // from 10 to 25 gives 250; a count of 0 makes LinearInterpolateY return false.
            int newPointsRequired = (int)Math.Floor((inputData.Length * outputRate / inputRate));
            return LinearInterpolateY(inputData, newPointsRequired, out outputData, out errorMessage);
        }
        /// <summary>
        /// Resamples y(x) onto x values that run from the first x in fixed steps up to the last x,
        /// by linear interpolation. x must be ascending.
        /// </summary>
        public static bool ResampleOnFixedX(IEnumerable<double> inputXData, IEnumerable<double> inputYData, double step,
            out double[] regularXData, out double[] regularYData, out string errorMessage)
        {
            regularXData = null;
            regularYData = null;
            var x = inputXData?.ToArray();
            IEnumerable<double> outputYData;
            // Steps that fit from first to last x, plus one for the start: x from 0 to 1.05 with
            // step 0.25 gives floor(4.2) + 1 = 5 points, 0 to 1.0. Null or empty x gives 0, which
            // LinearInterpolateXY rejects.
            var pointsInOutput = x == null || x.Length == 0 ? 0 : (int)Math.Floor((x.Last() - x.First()) / step) + 1;
            var outputXData = Enumerable.Range(0, pointsInOutput).Select(i => x.First() + i * step).ToArray();
            if (!LinearInterpolateXY(x, inputYData, outputXData, out outputYData, out errorMessage))
                return false;
            regularXData = outputXData;
            regularYData = outputYData.ToArray();
            return true;
        }
        #region Plain Interpolations
        public static double InterpolateBetweenPoints(double lowerValue, double upperValue, double scalor)
        {
            return lowerValue + scalor * (upperValue - lowerValue);
        }
        #endregion Plain Interpolations
        #region Angles Interpolations
        public static double InterpolatePlusMinus180Angle(double[] dataArray, int indexOfLowerValue, double scalor)
        {
            if (dataArray == null || dataArray.Length < 2)
            {
                throw new ArgumentNullException("dataArray");
            }
            if (indexOfLowerValue < 0 || indexOfLowerValue > dataArray.Length - 2)
            {
                throw new ArgumentOutOfRangeException("indexOfLowerValue");
            }
            double lowerValue = dataArray[indexOfLowerValue];
            double upperValue = dataArray[indexOfLowerValue + 1];
            // Opposite signs may mean a crossing through 0 or through ±180; a zero value never
            // counts as a crossing.
            bool crossZero = lowerValue * upperValue < 0;
            bool correctionRequired = false;
            if (crossZero)
            {
                // we need to look either side of wrapping points to determine which extrapolation direction is "natural" i.e. avoid 360 value if possible
                int pointsExamined = 1;
                bool arrayCheckComplete = false;
                // Walks back to the first earlier value differing by more than 0.001; if that
                // value is smaller in magnitude, the angle was growing toward ±180, so the
                // crossing is taken as the wrap.
                while (indexOfLowerValue - pointsExamined >= 0 && !arrayCheckComplete)
                {
                    double lowerIfMinusIndex = dataArray[indexOfLowerValue - pointsExamined];
                    if (Math.Abs(lowerIfMinusIndex - lowerValue) > 0.001)
                    {
                        correctionRequired = Math.Abs(lowerIfMinusIndex) < Math.Abs(lowerValue);
                        arrayCheckComplete = true;
                    }
                    pointsExamined++;
                }
                if (!arrayCheckComplete)
                {
                    // hit start of array - all positive values so need to look up
                    pointsExamined = 1;
                    // Otherwise walks forward from the upper value the same way; if the magnitude
                    // falls after the crossing, the angle came through ±180.
                    while (indexOfLowerValue + 1 + pointsExamined < dataArray.Length - 1 && !arrayCheckComplete)
                    {
                        double upperIfPlusIndex = dataArray[indexOfLowerValue + 1 + pointsExamined];
                        if (Math.Abs(upperIfPlusIndex - upperValue) > 0.001)
                        {
                            correctionRequired = Math.Abs(upperValue) > Math.Abs(upperIfPlusIndex);
                            arrayCheckComplete = true;
                        }
                        pointsExamined++;
                    }
                }
                // With no differing neighbour either way, a jump of more than 180 between the pair
                // marks the wrap.
                if (!arrayCheckComplete)
                {
                    // at start and end - use difference of points
                    correctionRequired = Math.Abs(lowerValue - upperValue) > 180;
                }
                // The negative end is shifted up by 360 so the pair is continuous, e.g. 170 and
                // -170 become 170 and 190.
                if (correctionRequired)
                {
                    if (lowerValue < 0)
                    {
                        lowerValue += 360;
                    }
                    else
                    {
                        upperValue += 360;
                    }
                }
            }
            double output = InterpolateBetweenPoints(lowerValue, upperValue, scalor);
            // Results past 180 are folded back: with 170, -170 and scalor 0.75 the output is 185,
            // returned as -175; scalor 0.5 gives exactly 180, which stays 180.
            if (correctionRequired && output > 180)
            {
                output -= 360;
            }
            return output;
        }
        #endregion Angles Interpolations
        #region Array Manipulations
        /// <summary>
        /// Returns the index before the first element, from initialPointsToSkip on, that is not
        /// below targetValue, plus the fraction of the way to the next element, and moves the ref
        /// cursor there so ascending targets need no rescan. Example: [0, 10, 20], target 15, skip
        /// 0 gives index 1, scalor 0.5, cursor 2.
        /// </summary>
        public static bool FindInterpolationPointInSortedArray(double[] arrayToSearch, double targetValue, out int indexOfLowerValue, out double interpolationScalor, ref int initialPointsToSkip)
        {
            indexOfLowerValue = 0;
            interpolationScalor = 0;
            if (arrayToSearch == null || arrayToSearch.Length < 2)
            {
                return false;
            }
            try
            {
                // The anonymous pair keeps the position within the skipped sequence, so the skip
                // is added back to get the array index; First throws when no element qualifies.
                int firstIndexWithGreaterValue = arrayToSearch.Skip(initialPointsToSkip).Select((t, j) => new { t, j }).First(x => x.t >= targetValue).j + initialPointsToSkip;
                initialPointsToSkip = firstIndexWithGreaterValue;
                // A target at or below the first element keeps index 0; the scalor below is not
                // clamped, so a target under arrayToSearch[0] gives a negative scalor.
                if (firstIndexWithGreaterValue == 0)
                {
                    // clamp - don't extrapolate
                    indexOfLowerValue = 0;
                }
                else
                {
                    indexOfLowerValue = firstIndexWithGreaterValue - 1;
                }
            }
            catch (Exception)
            {
                // reached the end of the array - clamp at last two elements
                initialPointsToSkip = arrayToSearch.Length - 1;
                // Targets beyond the last element use the last two elements, giving a scalor above
                // 1.
                indexOfLowerValue = initialPointsToSkip - 1;
            }
            interpolationScalor =
                (targetValue - arrayToSearch[indexOfLowerValue]) / (arrayToSearch[indexOfLowerValue + 1] - arrayToSearch[indexOfLowerValue]);
            return true;
        }
        #endregion Array Manipulations
    }
}
