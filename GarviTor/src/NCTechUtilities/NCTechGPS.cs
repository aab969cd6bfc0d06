using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

// GarviTor references
using GarviTor.DotSpatial.Utilities;
using GarviTor.Spatial;
using GarviTor.Utilities.FileHandling;

namespace GarviTor.NCTechUtilities
{
	/// <summary>
	/// A helper for dealing with NCTech camera GPS files.
	/// </summary>
	public static class NCTechGPS
	{
		// Constants
		private static readonly int s_HeaderLines = 1;
		private static readonly char s_FileDelimiter = ',';
		/// <summary>
		/// Must match the file's header line exactly; IsAValidGPSFile rejects any file without it.
		/// </summary>
		private static readonly string s_FileHeaderLine = "systemtime_sec,systemtime_usec,iTOW,year,month,day,hour,min,sec,valid,tAcc,nano,fixType,flags,flags2,numSV,lon,lat,height,hMSL,hAcc,vAcc,velN,velE,velD,gSpeed,headMot,sAcc,headAcc,pDOP,headVeh,magDec,magAcc";
		private static readonly int s_ElementsPerFileLine = 33;
		private static readonly int s_IndexOfSeconds = 0;
		private static readonly int s_IndexOfMicroSeconds = 1;
		private static readonly double s_MicroSecondsToSecondsMultiplier = 0.000001;
		private static readonly int s_IndexOfLongitude = 16;
		/// <summary>
		/// Latitude and longitude are stored as integers scaled by 1e7, so 515074000 becomes
		/// 51.5074 degrees.
		/// </summary>
		private static readonly double s_LongitudeMultiplier = 0.0000001;
		private static readonly int s_IndexOfLatitude = 17;
		private static readonly double s_LatitudeMultiplier = 0.0000001;
		private static readonly int s_IndexOfAltitude = 18;
		/// <summary>
		/// Altitude is stored in millimetres, so 12345 becomes 12.345.
		/// </summary>
		private static readonly double s_AltitudeMultiplier = 0.001;
		private static readonly string s_FileNamePattern = "*-gps.txt";
		private static readonly string s_TrajectoryTimeHeader = "Time,";           // For writing the matched file
		private static readonly string s_UTMXYZHeaders = ",UTMx,UTMy,UTMz";    // For writing the matched file
		/// <summary>
		/// The first nine columns (system time through seconds) are dropped from the rewritten file
		/// and replaced by a single scanner-time column.
		/// </summary>
		private static readonly int s_ColumnsOfTime = 9;                           // For writing the matched file
		private static readonly string s_UTMXYZFormatString = "0.000";            // For writing the matched file


		/// <summary>
		/// Get the GPS points, and times, from an NCTech-style GPS position file.
		/// </summary>
		/// <param name="cameraGpsFile">File path of the GPS file.</param>
		/// <param name="cameraScannerTimeOffset">Time offset (in seconds) of camera clock against the scanner clock.</param>
		/// <param name="timesAtGpsPoints">Times of the output points (in scanner time).</param>
		/// <param name="locationAtGpsPoints">Matched GPS points.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool GetMatchedCameraGpsData(string cameraGpsFile, double cameraScannerTimeOffset,
			out double[] timesAtGpsPoints, out DotSpatial3DPointSet locationAtGpsPoints, out string errorMessage)
		{
			timesAtGpsPoints = null;
			locationAtGpsPoints = null;

			// Sanity check the file
			if (!IsAValidGPSFile(cameraGpsFile, out errorMessage))
			{
				return false;
			}

			// Try to create times and data points corresponding to the camera GPS positions
			try
			{
				// Generate camera GPS points and times
				var matchedGpsData = File.ReadAllLines(cameraGpsFile)	// Open file
					.Skip(s_HeaderLines)								// Skip the header line
					.Where((line) => { return !string.IsNullOrEmpty(line); })
					.Select(line =>											// Process each line in turn
					{
						// Split line into comma-split elements
						var lineElements = line.Split(s_FileDelimiter);
						// Every data line must have exactly 33 fields; one bad line throws, the
						// catch below turns it into an error, and no partial result is returned.
						if (lineElements == null || lineElements.Length != s_ElementsPerFileLine)
						{
							throw new ArgumentException(string.Format("Camera GPS file data line not in correct format ({0}).", line));
						}

						// First element is the time in camera time
						var imageTime = double.Parse(lineElements[s_IndexOfSeconds], CultureInfo.InvariantCulture) + double.Parse(lineElements[s_IndexOfMicroSeconds], CultureInfo.InvariantCulture) * s_MicroSecondsToSecondsMultiplier;

						// Convert to scanner time and add to list of times
						var imageScannerTime = imageTime - cameraScannerTimeOffset;

						// Latitude, longitude and altitude elements are the camera location
						var imageLatitude = double.Parse(lineElements[s_IndexOfLatitude], CultureInfo.InvariantCulture) * s_LatitudeMultiplier;
						var imageLongitude = double.Parse(lineElements[s_IndexOfLongitude], CultureInfo.InvariantCulture) * s_LongitudeMultiplier;
						var imageAltitude = double.Parse(lineElements[s_IndexOfAltitude], CultureInfo.InvariantCulture) * s_AltitudeMultiplier;
						var cameraLocation = new GeoLLADataPoint(imageLatitude, imageLongitude, imageAltitude);

						return new Tuple<GeoLLADataPoint, double>(cameraLocation, imageScannerTime);
					});

				// Fill in the data objects
				locationAtGpsPoints = new DotSpatial3DPointSet(matchedGpsData.Select(x => x.Item1).ToArray());
				timesAtGpsPoints = matchedGpsData.Select(x => x.Item2).ToArray();

				return true;
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Camera GPS file error ({0})", e.Message);
				return false;
			}
		}

		/// <summary>
		/// Determine if the supplied file is a valid image position file.
		/// </summary>
		private static bool IsAValidGPSFile(string filePath, out string errorMessage)
		{
			errorMessage = string.Empty;

			// Sanity check on filepath
			if (string.IsNullOrEmpty(filePath))
			{
				errorMessage = "No camera GPS file specified.";
				return false;
			}

			// See if the file exists
			if (!File.Exists(filePath))
			{
				errorMessage = "Specified camera GPS file does not exist.";
				return false;
			}

			// Try to find at least one 'matched' file line and one header line
			if (!TextFileUtilities.ContainsHeaderLine(filePath, s_FileHeaderLine, "camera GPS", out errorMessage))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Try to find the default camera GPS file within the specified data folder.
		/// </summary>
		/// <param name="cameraGpsFolder">File path of the folder in which to search for the GPS file.</param>
		/// <param name="cameraGpsFile">Receives the full file path of found GPS file.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool GetDefaultFile(string cameraGpsFolder, ref string cameraGpsFile, out string errorMessage)
		{
			errorMessage = string.Empty;

			// Sanity check folder
			if (string.IsNullOrEmpty(cameraGpsFolder) || !Directory.Exists(cameraGpsFolder))
			{
				errorMessage = "Camera GPS folder specified does not exist.";
				return false;
			}

			try
			{
				// Search for <date>-gps.txt
				var defaultFiles = Directory.GetFiles(cameraGpsFolder, s_FileNamePattern);
				// Exactly one match is required, because with several candidates there is no rule
				// for choosing between them.
				if (defaultFiles == null || defaultFiles.Length == 0)
				{
					errorMessage = "Cannot find the camera GPS file in the data folder.";
					return false;
				}
				else if (defaultFiles.Length > 1)
				{
					errorMessage = "Too many camera GPS files in the data folder.";
					return false;
				}

				// Check if contains the correct headers
				if (!IsAValidGPSFile(defaultFiles[0], out errorMessage))
				{
					return false;
				}
				cameraGpsFile = defaultFiles[0];
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Error trying to find camera GPS file ({0}).", e.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Write a trajectory-time and aligned UTM point file matching the matched GPS point file arrays.
		/// </summary>
		/// <param name="outputFile">Full file path of the output file.</param>
		/// <param name="cameraGpsFile">File path of the GPS file from which the times and locations were generated.</param>
		/// <param name="timesAtGpsPoints">Times of the GPS points (in scanner time).</param>
		/// <param name="projectedGpsPoints">Calibrated, projected GPS points.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool WriteTrajTimeAndUTMFile(string outputFile, string cameraGpsFile, double[] timesAtGpsPoints, IEnumerable<GeoXYZDataPoint> projectedGpsPoints, out string errorMessage)
		{
			// Check data points in order
			if (!IsAValidGPSFile(cameraGpsFile, out errorMessage))
			{
				return false;
			}
			// Counting here enumerates projectedGpsPoints once, and it is enumerated again for
			// each ElementAt call below.
			if (timesAtGpsPoints.Length != projectedGpsPoints.Count())
			{
				errorMessage = "Mismatch in data sizes for GPS/UTM file.";
				return false;
			}

			// Write the GPS/UTM file
			try
			{
				// The output file is created before the size check below, so a mismatch still
				// leaves an empty file behind.
				using (StreamWriter outWrite = File.CreateText(outputFile))
				{
					// Load the GPS file and check data same size as aligned output
					var gpsLines = File.ReadAllLines(cameraGpsFile)	// Open file
						.Where((line) => { return !string.IsNullOrEmpty(line); })
						.ToArray();
					// Blank lines are removed, so the comparison counts only non-empty data lines
					// against the times array.
					if (timesAtGpsPoints.Length != gpsLines.Length - s_HeaderLines)
					{
						errorMessage = "Mismatch in data sizes for GPS/UTM file.";
						return false;
					}

					// Write the header line for our new file
					var tempLineElements = gpsLines[0].Split(s_FileDelimiter);
					// The new header is built from the source file's own header, so its columns
					// line up with the data fields copied into each row.
					outWrite.WriteLine(s_TrajectoryTimeHeader + string.Join(s_FileDelimiter.ToString(), tempLineElements.Skip(s_ColumnsOfTime)) + s_UTMXYZHeaders);

					// Process each remaining line in turn
					var remainingGpsLines = gpsLines.Skip(s_HeaderLines).ToList();
					// Row i takes times[i] and projected point i; both arrays must be in the same
					// order as the file's data lines.
					for (var i = 0; i < remainingGpsLines.Count; ++i)
					{
						// Split line into comma-split strings
						var lineElements = remainingGpsLines[i].Split(s_FileDelimiter);
						if (lineElements == null || lineElements.Length != s_ElementsPerFileLine)
						{
							throw new ArgumentException(string.Format("Camera GPS file data line not in correct format ({0}).", remainingGpsLines[i]));
						}

						// Write our new file
						outWrite.WriteLine(
							timesAtGpsPoints[i].ToString("0.00000", CultureInfo.InvariantCulture) + s_FileDelimiter + string.Join(s_FileDelimiter.ToString(), lineElements.Skip(s_ColumnsOfTime)) +
							s_FileDelimiter + projectedGpsPoints.ElementAt(i).X.ToString(s_UTMXYZFormatString, CultureInfo.InvariantCulture) +
							s_FileDelimiter + projectedGpsPoints.ElementAt(i).Y.ToString(s_UTMXYZFormatString, CultureInfo.InvariantCulture) +
							s_FileDelimiter + projectedGpsPoints.ElementAt(i).Z.ToString(s_UTMXYZFormatString, CultureInfo.InvariantCulture)
							);
					}
				}

				return true;
			}
			catch (Exception e)
			{
				errorMessage = string.Format("GPS/UTM file error ({0})", e.Message);
				return false;
			}
		}
	}
}
