using System.Globalization;
using System.IO;

namespace GarviTor.OrbitUtilities
{
	/// <summary>
	/// Helpers for transfering data to/from Orbit.
	/// </summary>
	public static class OrbitFiles
	{
		// Static constants
		private static readonly string s_CSVHeaderLine = "Id, Image, Time, X, Y, Z, Heading, Roll, Pitch, Camera, Quality, Line, Color, AccuracyXyz";

		/// <summary>
		/// Write the supplied data into a CSV file of the format used by ORBIT.
		/// </summary>
		public static bool WriteCSVFile(string filePath, string[] imageFileNames, double[] imageTimes,
			double[] imageX, double[] imageY, double[] imageZ,
			double[] imageRoll, double[] imagePitch, double[] imageHeading,
			out string errorMessage)
		{
			errorMessage = string.Empty;
			// Every data array must hold exactly one value per image file name; any null or short
			// array fails the whole write and no file is created.
			if (string.IsNullOrEmpty(filePath))
			{
				errorMessage = "No output file specified.";
				return false;
			}
			if (imageFileNames == null || imageFileNames.Length < 1)
			{
				errorMessage = "No images to write to output file.";
				return false;
			}
			var imageCount = imageFileNames.Length;

			// See if have valid data arrays
			if (imageTimes == null || imageTimes.Length != imageCount ||
				imageX == null || imageX.Length != imageCount || imageY == null || imageY.Length != imageCount || imageZ == null || imageZ.Length != imageCount ||
				imageRoll == null || imageRoll.Length != imageCount || imagePitch == null || imagePitch.Length != imageCount || imageHeading == null || imageHeading.Length != imageCount)
			{
				errorMessage = "Invalid data array size when trying to write output file.";
				return false;
			}

			// Write the output file
			using (StreamWriter outFile = File.CreateText(filePath))
			{
				// Write the header
				outFile.WriteLine(s_CSVHeaderLine);

				// Write file lines for each image
				for (var i = 0; i < imageCount; ++i)
				{
					// Ids are 1-based. Heading is written before roll and pitch to follow the
					// header order, not the parameter order. The trailing camera, quality, line,
					// colour and accuracy columns are fixed constants on every row.
					outFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.0000},{3:0.0000},{4:0.0000},{5:0.0000},{6:0.0000},{7:0.0000},{8:0.0000},{9},{10},{11},{12},{13}",
						i + 1, imageFileNames[i], imageTimes[i], imageX[i], imageY[i], imageZ[i], imageHeading[i], imageRoll[i], imagePitch[i],
						"0", "1", "0", "C0;0;0;0;0;0", "0.1"));
				}
			}

			return true;
		}
	}
}
