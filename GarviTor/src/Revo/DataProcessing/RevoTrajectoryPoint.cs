using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using GarviTor.Utilities.DataProcessing;
using GarviTor.Utilities.FileHandling;
using MathNet.Spatial.Euclidean;
using MathNet.Numerics;

namespace GarviTor.Revo.DataProcessing
{
    /// <summary>
    /// Representation of the revo trajectory in quaternions
    /// </summary>
    public class RevoTrajectoryPoint
    {
        #region Class Definitions and Constructors
        public double TimeStamp { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double QX { get; private set; }
        public double QY { get; private set; }
        public double QZ { get; private set; }
        public double QW { get; private set; }

        public RevoTrajectoryPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz)
        {
            TimeStamp = time;
            X = x;
            Y = y;
            Z = z;
            QW = qw;
            QX = qx;
            QY = qy;
            QZ = qz;
        }
        public RevoTrajectoryPoint(string fileLine)
        {
            if (string.IsNullOrEmpty(fileLine))
            {
                throw new ArgumentException("Revo trajectory file contains empty data line.");
            }
            // Split on single spaces, so a double space gives an empty field and double.Parse
            // throws.
            string[] dataArray = fileLine.Split(new[] { s_FileDelimiter });
            // Split never returns null. Extra fields beyond eight are ignored.
            if (dataArray == null || dataArray.Length < s_ElementsPerFileLine)
            {
                throw new ArgumentException(string.Format("Revo trajectory file data line not in correct format ({0}).", fileLine));
            }

            // Files are written with dot decimals whatever the locale. Rounding to 4 or 5 places
            // is what the tolerance comparer relies on.
            TimeStamp = Math.Round(double.Parse(dataArray[0], CultureInfo.InvariantCulture), 5); // these are epoch times so just used for cross correlation
            X = Math.Round(double.Parse(dataArray[1], CultureInfo.InvariantCulture), 4);
            Y = Math.Round(double.Parse(dataArray[2], CultureInfo.InvariantCulture), 4);
            Z = Math.Round(double.Parse(dataArray[3], CultureInfo.InvariantCulture), 4);
            QW = Math.Round(double.Parse(dataArray[4], CultureInfo.InvariantCulture), 4);
            QX = Math.Round(double.Parse(dataArray[5], CultureInfo.InvariantCulture), 4);
            QY = Math.Round(double.Parse(dataArray[6], CultureInfo.InvariantCulture), 4);
            QZ = Math.Round(double.Parse(dataArray[7], CultureInfo.InvariantCulture), 4);
        }

        private static readonly int s_ElementsPerFileLine = 8;
        private static readonly char s_FileDelimiter = ' ';
        protected static readonly int s_HeaderLines = 1;
        #endregion Class Definitions and Constructors

        #region Class Methods
        #region Creation Methods
        private static readonly string s_RevoFileHeaderLine = "%time x y z q0 q1 q2 q3";
        public static bool CreateFromFile(string trajectoryFile, out RevoTrajectoryPoint[] trajectoryPoints, out string errorMessage)
        {
            trajectoryPoints = null;
            errorMessage = string.Empty;
            if (!IsAValidTrajectoryFile(trajectoryFile, out errorMessage))
            {
                return false;
            }
            try
            {
                // Every line after the single header is parsed, so a trailing blank line throws
                // and fails the whole load.
                trajectoryPoints = File.ReadAllLines(trajectoryFile)
                    .Skip(s_HeaderLines).Select(line => new RevoTrajectoryPoint(line)).ToArray();
                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"Revo trajectory file error ({e.Message})";
                return false;
            }
        }

        /// <summary>
        /// Performs a simple check of the trajectory file
        /// </summary>
        public static bool IsAValidTrajectoryFile(string filePath, out string errorMessage)
        {
            errorMessage = string.Empty;

            // sanitise inputs
            if (string.IsNullOrEmpty(filePath))
            {
                errorMessage = "No revo trajectory file specified.";
                return false;
            }
            if (!File.Exists(filePath))
            {
                errorMessage = "Specified revo trajectory file does not exist.";
                return false;
            }

            // check it's a revo file
            if (!TextFileUtilities.ContainsHeaderLine(filePath, s_RevoFileHeaderLine, "revo trajectory", out errorMessage))
            {
                return false;
            }

            return true;
        }
        #endregion Creation Methods
        #endregion Class Methods
    }

    /// <summary>
    /// Representation of the revo trajectory in roll, pitch, heading
    /// </summary>
    public class RevoTrajectoryRPHPoint : RevoTrajectoryPoint
    {
        #region Class Definitions and Constructors
        // RPH in Degrees
        public double Roll { get; private set; }
        public double Pitch { get; set; }
        public double Heading { get; private set; }
        /// <summary>
        /// The given roll, pitch and heading are stored as they are, apart from the optional flip.
        /// The quaternion values are not checked against them.
        /// </summary>
        public RevoTrajectoryRPHPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz, double roll, double pitch, double heading, bool flipHeading = false)
            : base(time, x, y, z, qw, qx, qy, qz)
        {
            Roll = roll;
            Pitch = pitch;
            Heading = heading;
            FlipHeading(flipHeading);
        }

        /// <summary>
        /// Create a new point that is the linear interpolation of two existing points
        /// </summary>
        /// <param name="originalPoints">array of all points - needed to gather wrapped values</param>
        public static RevoTrajectoryRPHPoint CreateFromInterpolation(double time, RevoTrajectoryRPHPoint[] originalPoints, int indexOfLowerValue, double interpolationScalor)
        {
            var lowerValue = originalPoints[indexOfLowerValue];
            var upperValue = originalPoints[indexOfLowerValue + 1];
            double interpX = Interpolation.InterpolateBetweenPoints(lowerValue.X, upperValue.X, interpolationScalor);
            double interpY = Interpolation.InterpolateBetweenPoints(lowerValue.Y, upperValue.Y, interpolationScalor);
            double interpZ = Interpolation.InterpolateBetweenPoints(lowerValue.Z, upperValue.Z, interpolationScalor);

            // deal with wrapping angles
            double interpRoll = Interpolation.InterpolatePlusMinus180Angle(originalPoints.Select(p => p.Roll).ToArray(), indexOfLowerValue, interpolationScalor);
            double interpPitch = Interpolation.InterpolatePlusMinus180Angle(originalPoints.Select(p => p.Pitch).ToArray(), indexOfLowerValue, interpolationScalor);
            double interpHeading = Interpolation.InterpolatePlusMinus180Angle(originalPoints.Select(p => p.Heading).ToArray(), indexOfLowerValue, interpolationScalor);

            // Quaternions are interpolated too, so the orientation at the point can rotate a lever arm.
            var interpRotation = System.Numerics.Quaternion.Slerp(
                new System.Numerics.Quaternion((float)lowerValue.QX, (float)lowerValue.QY, (float)lowerValue.QZ, (float)lowerValue.QW),
                new System.Numerics.Quaternion((float)upperValue.QX, (float)upperValue.QY, (float)upperValue.QZ, (float)upperValue.QW),
                (float)interpolationScalor);
            return new RevoTrajectoryRPHPoint(time, interpX, interpY, interpZ, interpRotation.W, interpRotation.X, interpRotation.Y, interpRotation.Z, interpRoll, interpPitch, interpHeading);
        }

        #endregion Class Definitions and Constructors

        #region Class Methods
        #region Conversions
        //QxQW QxQX 2QxQY 2QxQZ
        // ∴ q00 q01 q02 q03
        //qW =q0, qX =q1, qY=q2., qZ = q3
        public RevoTrajectoryRPHPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz, bool flipHeading = false)
            : base(time, x, y, z, qw, qx, qy, qz)
        {
            SetRPHFromQuaternions(flipHeading);
        }

        public RevoTrajectoryRPHPoint(string fileLine, bool flipHeading = false)
            : base(fileLine)
        {
            SetRPHFromQuaternions(flipHeading);
        }
        /// <summary>
        /// The rotation applied to every point read, 20 degrees about Y.
        /// </summary>
        public static System.Numerics.Quaternion HorizonRotation { get; } = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, (float)Trig.DegreeToRadian(20));
        private void SetRPHFromQuaternions(bool flipHeading) 
        {
            // fix to correct revo bias - was added in rc2
            // for reference orientation in sick data, take the quaternion of the top rung of the ladder
            System.Numerics.Quaternion sickData = HorizonRotation;
            var pozyxQuaternion = new MathNet.Spatial.Euclidean.Quaternion(sickData.W, sickData.X, sickData.Y, sickData.Z);
            // n.b. order of multiplication can be a factor, pre- or postrotation - these two options and inverse quaternions are all possible solutions
            MathNet.Spatial.Euclidean.Quaternion rotationQuaternions = new MathNet.Spatial.Euclidean.Quaternion(QW, QX, QY, QZ) * pozyxQuaternion;

            double qW = rotationQuaternions.Real;
            double qX = rotationQuaternions.ImagX;
            double qY = rotationQuaternions.ImagY;
            double qZ = rotationQuaternions.ImagZ;
            
            double qWsquared = Math.Pow(qW, 2);
            double qXsquared = Math.Pow(qX, 2);
            double qYsquared = Math.Pow(qY, 2);
            double qZsquared = Math.Pow(qZ, 2);

            Heading = HeadingFromQuaternions(qW, qX, qY, qZ, qWsquared, qXsquared, qYsquared, qZsquared);
            Roll = RollFromQuaternions(qW, qX, qY, qZ, qWsquared, qXsquared, qYsquared, qZsquared);
            // Pitch is negated to match the sign convention used for roll and heading.
            Pitch = -PitchFromQuaternions(qW, qX, qY, qZ, qWsquared, qXsquared, qYsquared, qZsquared);

            FlipHeading(flipHeading);
        }
        public static double HeadingFromQuaternions(double qW, double qX, double qY, double qZ, double qWsquared, double qXsquared, double qYsquared, double qZsquared)
        {
            //QxQW QxQX 2QxQY 2QxQZ
            // ∴ q00 q01 q02 q03
            //qW =q0, qX =q1, qY=q2., qZ = q3
            double heading = 2 * (qX * qY + qW * qZ);
            // Atan2 of these terms gives heading in ±180, the standard ZYX yaw.
            double headingD = qWsquared + qXsquared - qYsquared - qZsquared;
            return Trig.RadianToDegree(Math.Atan2(heading, headingD));
        }
        public static double RollFromQuaternions(double qW, double qX, double qY, double qZ, double qWsquared, double qXsquared, double qYsquared, double qZsquared)
        {
            //2QxQY 2QxQZ - QxQW - QxQX
            // ∴ 2QxQY 2QxQZ   q02 - q12 - q22 + q32
            double roll = 2 * (qY * qZ + qX * qW);
            double rollD = qWsquared - qXsquared - qYsquared + qZsquared;
            return Trig.RadianToDegree(Math.Atan2(roll, rollD));
        }        
        public static double PitchFromQuaternions(double qW, double qX, double qY, double qZ, double qWsquared, double qXsquared, double qYsquared, double qZsquared)
        {
            //-2QxQZ - QyQW + QyQX
            double pitch = -2 * (qX * qZ - qW * qY);
            // Asin returns NaN if rounding pushes the argument past ±1, for example when
            // quaternions read from the file at 4 decimals are not unit length.
            return Trig.RadianToDegree(Math.Asin(pitch));
        }
        private void FlipHeading(bool flipHeading)
        {
            if (flipHeading)
            {
                Heading = FlipHeading(Heading);
            }
        }
        private void FlipHeading()
        {
            Heading = FlipHeading(Heading);
        }

        /// <summary>
        /// Maps the angle into a clockwise-from-north style frame as 90 - h, keeping the result
        /// within ±180. For example, -120 becomes -150 and 30 becomes 60.
        /// </summary>
        public static double FlipHeading(double heading)
        {
            if (heading <= -90 && heading >= -180)
            {
                heading =-270 - heading;
            }
            else
            {
                heading = 90 - heading;
            }
            return heading;
        }
        #endregion Conversions
        #region Creation Methods
        public static bool CreateFromFile(string trajectoryFile, out RevoTrajectoryRPHPoint[] trajectoryPoints, out string errorMessage, bool flipHeading = false)
        {
            trajectoryPoints = null;
            errorMessage = string.Empty;
            if (!IsAValidTrajectoryFile(trajectoryFile, out errorMessage))
            {
                return false;
            }
            try
            {
                trajectoryPoints = File.ReadAllLines(trajectoryFile)
                    .Skip(s_HeaderLines).Select(line => new RevoTrajectoryRPHPoint(line, flipHeading)).ToArray();
                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"Trajectory file error ({e.Message})";
                return false;
            }
        }

        /// <summary>
        /// Calculate the rate of change of heading angle
        ///
        /// For the RPH trajectory need to coerce the angle
        /// </summary>
        public static bool CreateDeltaHeading(double[] headings, out double[] deltaHeadings, out string errorMessage)
        {
            errorMessage = string.Empty;
            deltaHeadings = null;
            if (headings == null || headings.Length <= 1)
            {
                errorMessage = "Insufficient heading data - cannot calculate rate of change.";
                return false;
            }
            // Consecutive differences are wrapped to ±180. For example, 170 to -170 gives -340,
            // which becomes 20. The output is one element shorter than the input.
            deltaHeadings = headings.Zip(headings.Skip(1), (i, iPlus1) => iPlus1 - i).Select(delta => Angles.CoerceAngleTo180(delta)).ToArray();
            return true;
        }
        #endregion Creation Methods
        #endregion Class Methods
    }

    /// <summary>
    /// Specialised comparer that determines if two trajectory points are different beyond a tolerance of difference.
    /// </summary>
    public class RevoTrajectoryRPHToleranceComparer : IComparer
    {
        private double m_Tolerance;
        public RevoTrajectoryRPHToleranceComparer(double tolerance = 0)
        {
            m_Tolerance = tolerance;
        }

        /// <summary>
        /// If compared trajectory points deemed 'equal', returns 0 else returns -1
        /// </summary>
        public int Compare(object x, object y)
        {
            // null references of different type are considered unequal
            if (x == null || y == null)
            {
                // Two nulls are also reported as unequal.
                return -1;
            }

            // immediate compare if object references equal
            if (x == y)
            {
                return 0;
            }

            // null pointer equivalents are considered unequal
            RevoTrajectoryRPHPoint point1 = x as RevoTrajectoryRPHPoint;
            if (point1 == null)
            {
                return -1;
            }
            RevoTrajectoryRPHPoint point2 = y as RevoTrajectoryRPHPoint;
            if (point2 == null)
            {
                return -1;
            }

            // don't compare the private members - export friendly so that public members correctly reproduce the object state
            // use the Math.Round() in quaternion & time in constructor to determine equivalence
            if (Math.Abs(point1.TimeStamp - point2.TimeStamp) <= m_Tolerance
                 && Math.Abs(point1.X - point2.X) <= m_Tolerance
                 && Math.Abs(point1.Y - point2.Y) <= m_Tolerance
                 && Math.Abs(point1.Z - point2.Z) <= m_Tolerance
                 && Math.Abs(point1.QW - point2.QW) <= m_Tolerance
                 && Math.Abs(point1.QX - point2.QX) <= m_Tolerance
                 && Math.Abs(point1.QY - point2.QY) <= m_Tolerance
                 && Math.Abs(point1.QZ - point2.QZ) <= m_Tolerance
                 && Math.Abs(point1.Roll - point2.Roll) <= m_Tolerance
                 && Math.Abs(point1.Pitch - point2.Pitch) <= m_Tolerance
                 && Math.Abs(point1.Heading - point2.Heading) <= m_Tolerance)
            {
                return 0;
            }

            return -1;
        }
    }
}
