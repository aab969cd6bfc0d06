using System;
using System.Globalization;
using System.IO;
using System.Linq;

// GarviTor references
using GarviTor.Utilities.FileHandling;

namespace GarviTor.NCTechUtilities
{
	/// <summary>
	/// A helper class for collecting and using NCTech IMU data points.<br/><br/>
	/// NOTE: these are the camera's Roll, Pitch & Heading,
	/// not the 'zebedee' fixture's Roll, Pitch & Heading.
	/// </summary>
	public class NCTechTrajectoryPoint
	{
		// Constants
		private static readonly int s_ElementsPerFileLine = 11;
		private static readonly char s_FileDelimiter = ',';
		private static readonly int s_HeaderLines = 1;
		private static readonly string s_FileNamePattern = "*_outputFormatIMU.txt";
		/// <summary>
		/// Converts the raw anticlockwise, sign-inverted value to a clockwise heading and also
		/// rescales it: a raw 100 becomes a heading of -60.
		/// </summary>
		private static readonly double s_HeadingScalor = -0.6;
		private static readonly string s_FileHeaderLine = "systemtime_sec,sensortime_reg,accel_x,accel_y,accel_z,gyro_x,gyro_y,gyro_z,field_x,field_y,field_z";
		/// <summary>
		/// The last 40 data lines are always dropped.
		/// </summary>
		private static readonly int s_LinesAtEndToLose = 40;

		// Public readonly properties
		/// <summary>
		/// Sampled time (scanner time).
		/// </summary>
		public double Time { get; private set; }
		/// <summary>
		/// Roll.
		/// </summary>
		public double Roll { get; private set; }
		/// <summary>
		/// Pitch.
		/// </summary>
		public double Pitch { get; private set; }
		/// <summary>
		/// Heading (clockwise from north)
		/// </summary>
		public double Heading { get; private set; }


		#region Construction

		/// <summary>
		/// Constructor for test purposes.
		/// </summary>
		public NCTechTrajectoryPoint(double time, double roll, double pitch, double heading)
		{
			Time = time;
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		/// <summary>
		/// Construct directly from a trajectory data line.
		/// </summary>
		/// <param name="fileLine"></param>
		public NCTechTrajectoryPoint(string fileLine)
		{
			// Sanity check
			if (string.IsNullOrEmpty(fileLine))
			{
				throw new ArgumentException("Camera trajectory file contains empty data line.");
			}

			// Split line into comma-split elements
			var lineElements = fileLine.Split(s_FileDelimiter);
			if (lineElements == null || lineElements.Length != s_ElementsPerFileLine)
			{
				throw new ArgumentException(
					string.Format("Camera trajectory file data line not in correct format ({0}).", fileLine));
			}

			// First element is the time
			Time = double.Parse(lineElements[0], CultureInfo.InvariantCulture);

			// Sixth and seventh elements are the Roll and Pitch
			Roll = double.Parse(lineElements[5], CultureInfo.InvariantCulture);
			Pitch = double.Parse(lineElements[6], CultureInfo.InvariantCulture);
			// Heading is in the 8th element, as an anti-clockwise bearing with an inverted sign
			Heading = double.Parse(lineElements[7], CultureInfo.InvariantCulture) * s_HeadingScalor;
		}

		/// <summary>
		/// Create a trajectory object by reading the data file.
		/// </summary>
		/// <param name="trajectoryFile">Path of the file from which to read the data.</param>
		/// <param name="trajectoryPoints">Receives the trajectory points on success.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool CreateFromFile(string trajectoryFile, out NCTechTrajectoryPoint[] trajectoryPoints, out string errorMessage)
		{
			trajectoryPoints = null;
			errorMessage = string.Empty;

			// Sanity check
			if (!IsAValidTrajectoryFile(trajectoryFile, out errorMessage))
			{
				return false;
			}

			// Process the file
			try
			{
				// Get the file lines
				var trajectoryDataLines = File.ReadAllLines(trajectoryFile);

				// We need to crop the near endings
				var linesToUse = trajectoryDataLines.Length - s_HeaderLines - s_LinesAtEndToLose;

				// Then convert the file lines to NCTechTrajectoryPoint objects
				trajectoryPoints = trajectoryDataLines
					.Skip(s_HeaderLines)                // Skip the header line
					.Take(linesToUse)                   // Crop the end lines
					.Select(line => { return new NCTechTrajectoryPoint(line); })  // Process each line in turn
					.ToArray();                         // Convert to array for easy processing

				return true;
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Camera trajectory file error ({0})", e.Message);
				return false;
			}

		}

		/// <summary>
		/// Determine if the supplied file is a valid NCTech Camera trajectory file.
		/// </summary>
		public static bool IsAValidTrajectoryFile(string filePath, out string errorMessage)
		{
			// Sanity check on filepath
			errorMessage = string.Empty;
			if (string.IsNullOrEmpty(filePath))
			{
				errorMessage = "No camera trajectory file specified.";
				return false;
			}

			// See if the file exists
			if (!File.Exists(filePath))
			{
				errorMessage = "Specified camera trajectory file does not exist.";
				return false;
			}

			// Try to find at least one 'matched' file line and one header line
			if (!TextFileUtilities.ContainsHeaderLine(filePath, s_FileHeaderLine, "camera trajectory", out errorMessage))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Get the sampling rate of the supplied trajectory points.
		/// </summary>
		/// <param name="trajectoryPoints">Trajectory points whose sampling rate to find.</param>
		/// <param name="samplingRate">Receives the sample rate (trajectory/pose points in seconds),</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		private static bool GetSamplingRate(NCTechTrajectoryPoint[] trajectoryPoints, ref double samplingRate, out string errorMessage)
		{
			errorMessage = string.Empty;

			// Check there are enough pose points to calculate a sampling rate
			//	(in seconds).
			var timeInSeconds = trajectoryPoints.Last().Time - trajectoryPoints.First().Time;
			var ticksSampled = trajectoryPoints.Count();
			if (ticksSampled < 2)
			{
				errorMessage = "Insufficient points in camera trajectory to calculate sampling rate.";
				return false;
			}

			// Find the sample rate in ticks per second
			samplingRate = ticksSampled / timeInSeconds;

			return true;
		}

			/// <summary>
		/// Try to find the default camera trajectory file within the specified data folder.
		/// </summary>
		/// <param name="imageFolder">File path of the folder in which to search for the camera trajectory.</param>
		/// <param name="cameraTrajectoryFile">Receives the full file path of found camera trajectory.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool GetDefaultFile(string imageFolder, ref string cameraTrajectoryFile, out string errorMessage)
		{
			errorMessage = string.Empty;

			// Sanity check folder
			if (string.IsNullOrEmpty(imageFolder) || !Directory.Exists(imageFolder))
			{
				errorMessage = "Image folder specified does not exist.";
				return false;
			}

			try
			{
				// Search for <date>_outputFormatIMU.txt
				var defaultFiles = Directory.GetFiles(imageFolder, s_FileNamePattern);
				if (defaultFiles == null || defaultFiles.Length == 0)
				{
					errorMessage = "Cannot find the camera trajectory file in the image folder.";
					return false;
				}
				else if (defaultFiles.Length > 1)
				{
					errorMessage = "Too many camera trajectory files in the image folder.";
					return false;
				}

				// Check if contains the correct headers
				if (!IsAValidTrajectoryFile(defaultFiles[0], out errorMessage))
				{
					return false;
				}
				cameraTrajectoryFile = defaultFiles[0];
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Error trying to find camera trajectory file ({0}).", e.Message);
				return false;
			}

			return true;
		}
	#endregion                              // Construction
	}
}
