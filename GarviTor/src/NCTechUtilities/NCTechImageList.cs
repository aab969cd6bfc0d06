using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

// GarviTor references
using GarviTor.DotSpatial.Utilities;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Utilities.DataProcessing;
using GarviTor.Utilities.FileHandling;

namespace GarviTor.NCTechUtilities
{
	/// <summary>
	/// A helper for dealing with NCTech image lists.
	/// </summary>
	public static class NCTechImageList
	{
		// Constants
		private static readonly int s_HeaderLines = 1;
		private static readonly char s_FileDelimiter = ',';
		private static readonly string s_FileHeaderLineV1 = "systemtime_sec,frame_index,lat,lon,altitude,distance,heading,pitch,roll";
		private static readonly string s_FileHeaderLineV2 = s_FileHeaderLineV1 + ",jpeg_filename";
		private static readonly string s_FileHeaderLineV3 = s_FileHeaderLineV1 + ",track,jpeg_filename";
		/// <summary>
		/// Nine fields is the V1 layout, ten adds the JPEG file name, and eleven adds the track
		/// column ahead of the file name.
		/// </summary>
		private static readonly int s_MinimumElementsPerFileLine = 9;
		private static readonly int s_MaximumElementsPerFileLine = 11;
		private static readonly int s_MinimumElementsForFileName = 10;
		private static readonly int s_IndexOfTime = 0;
		private static readonly int s_IndexOfLatitude = 2;
		private static readonly int s_IndexOfLongitude = 3;
		private static readonly int s_IndexOfAltitude = 4;
		private static readonly string s_FileNamePattern = "*_framepos.txt";


		/// <summary>
		/// Get the times and camera positions from an NCTech-style image position file, matched to the supplied revo trajectory and times.
		/// </summary>
		/// <remarks>The revo trajectory/poses are matched up with the image file via the scanner time of the matched image position. When the
		/// image list file holds file names, those are returned, otherwise the index within the image list file is returned.</remarks>
		/// <param name="imageListFile">File path of the image list.</param>
		/// <param name="cameraScannerTimeOffset">Time offset (in seconds) of camera clock against the scanner clock.</param>
		/// <param name="revoTimes">Times corresponding to when the revo poses were detected.</param>
		/// <param name="revoTrajectoryPoints">Revo trajectory points corresponding to those times.</param>
		/// <param name="revoTrajectoryAtImages">Revo trajectory points that match the supplied images.</param>
		/// <param name="locationAtImages">Camera locations at the matched images.</param>
		/// <param name="imageFileNames">File names of the matched imates.</param>
		/// <param name="imageFileIndices">Index of the matched images, within the image list file, when file names are not used.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool GetMatchedImageData(string imageListFile, double cameraScannerTimeOffset,
			double[] revoTimes, RevoTrajectoryRPHPoint[] revoTrajectoryPoints,
			out RevoTrajectoryRPHPoint[] revoTrajectoryAtImages, out DotSpatial3DPointSet locationAtImages,
			out string[] imageFileNames, out int[] imageFileIndices,
			out string errorMessage)
		{
			revoTrajectoryAtImages = null;
			locationAtImages = null;
			imageFileNames = null;
			imageFileIndices = null;

			// Sanity check the file
			if (!IsAValidImageListFile(imageListFile, out errorMessage))
			{
				return false;
			}

			// Sanity checks on arrays
			if (revoTimes == null || revoTimes.Length < 1)
			{
				errorMessage = "No aligned revo times.";
				return false;
			}
			if (revoTrajectoryPoints == null || revoTrajectoryPoints.Length < 1)
			{
				errorMessage = "No revo data for matching.";
				return false;
			}

			// Try to create times and data points corresponding to the image positions
			try
			{
				// Generate image times and points
				var imagesToUse = File.ReadAllLines(imageListFile)	// Open file
					.Skip(s_HeaderLines)							// Skip the header line
					.Where((line) => { return !string.IsNullOrEmpty(line); })
					.ToList();										// Convert to List for random access

				// Data lists
				var imageCount = imagesToUse.Count();
				var matchedRPHData = new List<RevoTrajectoryRPHPoint>(imageCount);
				var matchedGpsData = new List<GeoLLADataPoint>(imageCount);
				var matchedFileNames = new List<string>(imageCount);
				var matchedFileIndices = new List<int>(imageCount);

				// Process each image in turn
				var firstImageMatchedIndex = 0;
				var imageListFileElementCount = 0;
				var matchedIndex = 0;
				var matchedFraction = 0.0;
				for (var imageListFileLine = 0; imageListFileLine < imageCount; ++imageListFileLine)
				{
					// Split line into comma-separated elements
					var lineElements = imagesToUse[imageListFileLine].Split(s_FileDelimiter);
					// The first data line fixes the field count; any later line with a different
					// count is rejected, so one file cannot mix layouts.
					if (lineElements == null || (imageListFileElementCount != 0 && lineElements.Length != imageListFileElementCount) ||
						lineElements.Length < s_MinimumElementsPerFileLine || lineElements.Length > s_MaximumElementsPerFileLine)
					{
						errorMessage = string.Format("Image list file data line not in correct format ({0}).", imagesToUse[imageListFileLine]);
						return false;
					}

					// Have valid file
					if (imageListFileElementCount == 0)
					{
						imageListFileElementCount = lineElements.Length;
					}

					// Convert to scanner time and add to list of times
					var imageScannerTime = double.Parse(lineElements[s_IndexOfTime], CultureInfo.InvariantCulture) - cameraScannerTimeOffset;

					// Does this point lie within the scanner points?
					if (imageScannerTime >= revoTimes.First() && imageScannerTime <= revoTimes.Last())
					{
						// Find the ring/site point that matches this position
						Interpolation.FindInterpolationPointInSortedArray(revoTimes, imageScannerTime, out matchedIndex, out matchedFraction, ref firstImageMatchedIndex);
						matchedRPHData.Add(RevoTrajectoryRPHPoint.CreateFromInterpolation(imageScannerTime, revoTrajectoryPoints, matchedIndex, matchedFraction));

						// The other elements are the camera location
						var imageLatitude = double.Parse(lineElements[s_IndexOfLatitude], CultureInfo.InvariantCulture);
						var imageLongitude = double.Parse(lineElements[s_IndexOfLongitude], CultureInfo.InvariantCulture);
						var imageAltitude = double.Parse(lineElements[s_IndexOfAltitude], CultureInfo.InvariantCulture);
						var cameraLocation = new GeoLLADataPoint(imageLatitude, imageLongitude, imageAltitude);

						// Store
						matchedGpsData.Add(cameraLocation);
						// With ten or more fields the file name is always the last field, whether
						// or not a track column is present.
						if (imageListFileElementCount >= s_MinimumElementsForFileName)
						{
							matchedFileNames.Add(lineElements[imageListFileElementCount - 1]);
						}
						else
						{
							// This stores the index among the non-empty data lines, excluding the
							// header, not the raw line number in the file.
							matchedFileIndices.Add(imageListFileLine);
						}
					}
				}

				// Make sure have results
				if (matchedRPHData.Count() > 0)
				{
					// Fill in the data objects (we've made the times have the same indices, so can set this way)
					locationAtImages = new DotSpatial3DPointSet(matchedGpsData.ToArray());
					revoTrajectoryAtImages = matchedRPHData.ToArray();
					if (matchedFileNames.Count() > 0)
					{
						imageFileNames = matchedFileNames.ToArray();
					}
					else
					{
						imageFileIndices = matchedFileIndices.ToArray();
					}

					return true;
				}
				else
				{
					errorMessage = "No images found within the scanner trajectory.";
					return false;
				}
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Image list file error ({0})", e.Message);
				return false;
			}
		}

		/// <summary>
		/// Determine if the supplied file is a valid image position file.
		/// </summary>
		private static bool IsAValidImageListFile(string filePath, out string errorMessage)
		{
			// Sanity check on filepath
			errorMessage = string.Empty;
			if (string.IsNullOrEmpty(filePath))
			{
				errorMessage = "No image list file specified.";
				return false;
			}

			// See if the file exists
			if (!File.Exists(filePath))
			{
				errorMessage = "Specified image list file does not exist.";
				return false;
			}

			// Try to find at least one image list line and one header line
			var validHeaders = new List<string> { s_FileHeaderLineV1, s_FileHeaderLineV2, s_FileHeaderLineV3 };
			if (!TextFileUtilities.ContainsHeaderLine(filePath, validHeaders, "image list", out errorMessage))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Try to find the default image list file within the specified data folder.
		/// </summary>
		/// <param name="imageFolder">File path of the folder in which to search for the image list.</param>
		/// <param name="imageListFile">Receives the full file path of found image list.</param>
		/// <param name="errorMessage">Receives an error message on failure.</param>
		/// <returns>True on success.</returns>
		public static bool GetDefaultFile(string imageFolder, ref string imageListFile, out string errorMessage)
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
				// Search for <date>_framepos.txt
				var defaultFiles = Directory.GetFiles(imageFolder, s_FileNamePattern);
				if (defaultFiles == null || defaultFiles.Length == 0)
				{
					errorMessage = "Cannot find the image position file in the image folder.";
					return false;
				}
				else if (defaultFiles.Length > 1)
				{
					errorMessage = "Too many image position files in the image folder.";
					return false;
				}

				// Check if contains the correct headers
				if (!IsAValidImageListFile(defaultFiles[0], out errorMessage))
				{
					return false;
				}
				imageListFile = defaultFiles[0];
			}
			catch (Exception e)
			{
				errorMessage = string.Format("Error trying to find image position file ({0}).", e.Message);
				return false;
			}

			return true;
		}
	}
}
