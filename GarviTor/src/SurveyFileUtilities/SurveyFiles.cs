using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

// GarviTor references
using GarviTor.Spatial;

namespace GarviTor.SurveyFileUtilities
{
	/// <summary>
	/// Helper functions for writing survey files.
	/// </summary>
	public static class SurveyFiles
	{
		/// <summary>
		/// Write the supplied times and projected points into an ICP survey file.
		/// </summary>
		public static bool WriteFile(string filePath, double[] times, IEnumerable<GeoXYZDataPoint> projectedPoints, out string errorMessage)
		{
			errorMessage = string.Empty;

			// Sanity check
			if (string.IsNullOrEmpty(filePath))
			{
				errorMessage = "No survey file specified.";
				return false;
			}
			// Times set the record count; the points must match it one for one, so a length
			// mismatch is refused before any file is created.
			if (times== null || times.Length < 1)
			{
				errorMessage = "No times to write to survey file.";
				return false;
			}
			if (projectedPoints == null)
			{
				errorMessage = "No data points to write to survey file.";
				return false;
			}

			// Convert to array (for readability)
			var projectedPointsArray = projectedPoints.ToArray();

			// Another safety check (can't be bothered to determine if the IEnumerable will do multiple iterations)
			if (projectedPointsArray.Length < 1)
			{
				errorMessage = "No times to write to survey file.";
				return false;
			}
			var pointCount = times.Length;
			if (projectedPointsArray.Length != pointCount)
			{
				errorMessage = "Invalid data points size when trying to write survey file.";
				return false;
			}

			// Write the output file
			using (StreamWriter outWrite = File.CreateText(filePath))
			{
				// Forces a bare line feed whatever the platform default is, so the file loads the
				// same on every system.
				outWrite.NewLine = "\n";	// Essential for loading into IDL

				// Write the header lines
				outWrite.WriteLine("#");
				outWrite.WriteLine("#");
				outWrite.WriteLine("radius: 0.1");
				outWrite.WriteLine("maxRadius: 10");
				outWrite.WriteLine("timeWindow: 0");
				outWrite.WriteLine("weight: 1");
				outWrite.WriteLine("dimensions: 6");

				// Write each data point
				for (var i = 0; i < pointCount; ++i)
				{
					// Coordinates go out to millimetres (three places) and time to five places;
					// each line pairs the point at index i with times[i].
					outWrite.WriteLine(string.Format(CultureInfo.InvariantCulture, "target: {0:0.000}, {1:0.000}, {2:0.000}\ttime: {3:0.00000}",
						projectedPointsArray[i].X, projectedPointsArray[i].Y, projectedPointsArray[i].Z, times[i]));
				}

				// Add an empty line at the end for safety
				outWrite.WriteLine("");
			}

			return true;
		}
	}
}
