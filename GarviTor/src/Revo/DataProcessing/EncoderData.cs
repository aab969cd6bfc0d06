using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarviTor.Revo.DataProcessing
{
	/// <summary>
	/// A helper class for collecting and using NCTech Encoder data points.
	/// </summary>
	public class EncoderData
	{
		// Constants
		private static readonly int s_ElementsPerFileLine = 8;
		private static readonly char s_FileDelimiter = ',';

		// Public properties
		/// <summary>
		/// Sampled time (scanner time).
		/// </summary>
		public double Time { get; set; }
		/// <summary>
		/// Angle.
		/// </summary>
		public double Angle { get; set; }


		#region Construction

		/// <summary>
		/// Construct from a time and angle.
		/// </summary>
		/// <param name="time"></param>
		/// <param name="angle"></param>
		public EncoderData(double time, double angle)
		{
			Time = time;
			Angle = angle;
		}

		/// <summary>
		/// Construct directly from an encoder data line.
		/// </summary>
		/// <param name="fileLine"></param>
		public EncoderData(string fileLine)
		{
			// Sanity check
			if (string.IsNullOrEmpty(fileLine))
			{
				throw new ArgumentException("Encoder file contains empty data line.");
			}

			// Split line into comma-split elements
			var lineElements = fileLine.Split(s_FileDelimiter);
			// Extra trailing fields are allowed; only the first six positions are read.
			if (lineElements == null || lineElements.Length < s_ElementsPerFileLine)
			{
				throw new ArgumentException(
					string.Format("Encoder file data line not in correct format ({0}).", fileLine));
			}

			// First element is the time (rounded to avoid float epsilon errors)
			Time = Math.Round(double.Parse(lineElements[0], CultureInfo.InvariantCulture), 5);

			// Convert the quaternion components to an angle of rotation
			var encoderX = Math.Round(double.Parse(lineElements[4], CultureInfo.InvariantCulture), 4);
			var encoderY = Math.Round(double.Parse(lineElements[5], CultureInfo.InvariantCulture), 4);
			var encoderX_2 = Math.Pow(encoderX, 2);
			var encoderY_2 = Math.Pow(encoderY, 2);
			this.Angle = RevoTrajectoryRPHPoint.RollFromQuaternions(encoderX, encoderY, 0, 0,
				encoderX_2, encoderY_2, 0, 0);
		}

		/// <summary>
		/// Create an encoder data object by reading the data file.
		/// </summary>
		/// <param name="filePath">Path of the file from which to read the data.</param>
		/// <param name="encoderData">Receives the encoder data points on success.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool CreateFromFile(string filePath, out EncoderData[] encoderData, out string errorMessage)
		{
			encoderData = null;
			errorMessage = string.Empty;

			// Process the file
			try
			{
				// Get the file lines and then convert the file lines to EncoderData objects
				encoderData = File.ReadAllLines(filePath)
					.Select(line => { return new EncoderData(line); })  // Process each line in turn
					.ToArray();                         // Convert to array for easy processing

				return true;
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Encoder file error ({0})", e.Message);
				return false;
			}

		}
	#endregion                              // Construction
	}
}
