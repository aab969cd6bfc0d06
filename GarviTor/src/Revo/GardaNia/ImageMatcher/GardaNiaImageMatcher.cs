/*
 * Aligns a scanner trajectory in time with a camera's images and writes the scanner pose at each
 * image, plus optional camera poses, survey and GPS outputs. ConnectAlign reads both trajectories
 * and resamples the scanner's heading changes and the camera's heading column onto a 0.01 grid.
 * FindOffset cross-correlates the two series and gives a shift, and ConnectAlign turns that shift
 * into a time offset used to pick the scanner pose for each image. Align adds default-file lookup,
 * a calibration check, projection of image locations and optional GPS files around that core.
 * RunDiagnostics writes per-sample roll, pitch and heading deltas, with interpolated encoder
 * angles when an encoder file exists. Each step reports failure through its bool result and
 * errorMessage, and a run stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using GarviTor.Spatial;
using System.Numerics;
using GarviTor.DotSpatial.Utilities;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Licensing.Utilities;
using GarviTor.NCTechUtilities;
using GarviTor.OrbitUtilities;
using GarviTor.Revo.DataProcessing;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;
using GarviTor.Revo.GardaNia.Settings;
using GarviTor.SurveyFileUtilities;
using GarviTor.Utilities.DataProcessing;
using CrossCorrelation = GarviTor.Utilities.DataProcessing.CrossCorrelation;

namespace GarviTor.Revo.GardaNia.ImageMatcher
{
	public partial class GardaNiaImageMatcher : LicensedConsole
	{
		/// <summary>
		/// Default input trajectory name; the output names below are joined to the output folder by
		/// Align and ConnectAlign's callers, and existing files of those names are overwritten.
		/// </summary>
		private const string s_RevoTrajectoryFileName = @"results_traj.txt";
		private const string s_DefaultStitchOutputFolderName = @"Output";
		private const string s_CameraCentredOutputFileName = @"orbit_import_camera.csv";
		private const string s_ScannerCentredOutputFileName = @"orbit_import_scanner.csv";
		private const string s_RPHOutputFileName = @"roll_pitch_heading.csv";
		private const string s_ImageTimeSurveyOutputFileName = @"survey_atImages.txt";
		private const string s_FullSurveyOutputFileName = @"survey_allGPS.txt";
		private const string s_GPSAndUTMOutputFileName = @"camera_GPS_UTM.txt";
		/// <summary>
		/// Grid spacing for both resampled heading series; one index on that grid is one step of
		/// 0.01 in the trajectory time units.
		/// </summary>
		private const double s_TimeIntervalAt100Hz = 1 / 100d;

		/// <summary>
		/// Serialized to JSON by WriteProcessingInformationToFile as the alignment report.
		/// </summary>
		private class ProcessingStatistics
		{
			private double m_TimeAlignmentPercentageMatch;

			/// <summary>
			/// The getter rounds to one decimal with Math.Round's default to-even midpoint rule, so
			/// 87.46 is written as 87.5 and 87.25 as 87.2.
			/// </summary>
			[JsonProperty(PropertyName = "timeAlignmentPercentageMatch")]
			public double TimeAlignmentPercentageMatch { get { return Math.Round(m_TimeAlignmentPercentageMatch, 1); } set { m_TimeAlignmentPercentageMatch = value; } }
		}

		/// <summary>
		/// Only RunDiagnostics and its encoder helpers need an instance; the alignment path is
		/// static.
		/// </summary>
		public GardaNiaImageMatcher(GardaNiaInfo gardaNiaInfo) : base(gardaNiaInfo){}

		/// <summary>
		/// Returns an empty string, not a path, when the folder is null or empty.
		/// </summary>
		public static string DefaultRevoTrajectoryFilePath(string dataFolder)
        {
			var revoTrajectoryFile = "";
			if (!string.IsNullOrEmpty(dataFolder))
				revoTrajectoryFile = Path.Combine(dataFolder, s_RevoTrajectoryFileName);
			return revoTrajectoryFile;
        }

		/// <summary>
		/// Uses the Output subfolder of the input folder as the image folder.
		/// </summary>
		public static bool Align(string inputFolder, string revoTrajectoryFile, CalibrationInfo calibrationInfo,
			out double percentageMatch, out string errorMessage)
		{
			return Align(inputFolder, revoTrajectoryFile, Path.Combine(inputFolder, s_DefaultStitchOutputFolderName),
				calibrationInfo, out percentageMatch, out errorMessage);
		}

		/// <summary>
		/// Empty file paths make GetDefaultFiles search the image folder; the input folder serves
		/// as both the GPS search folder and the output folder.
		/// </summary>
		public static bool Align(string inputFolder, string revoTrajectoryFile, string imageFolder,
			CalibrationInfo calibrationInfo, out double percentageMatch, out string errorMessage)
		{
			var cameraTrajectoryFile = "";
			var imageListFile = "";
			var cameraGpsFile = "";
			return Align(revoTrajectoryFile, cameraTrajectoryFile, imageListFile, cameraGpsFile, inputFolder, imageFolder,
				inputFolder, calibrationInfo, out percentageMatch, out errorMessage);
		}

		public static bool Align(string revoTrajectoryFile, string cameraTrajectoryFile, string imageListFile,
			string cameraGpsFile, string cameraGpsFolder, string imageFolder, string outputFolder,
			CalibrationInfo calibrationInfo, out double percentageMatch, out string errorMessage)
		{
			percentageMatch = 0;
			errorMessage = "";
			// Checked first, so a missing output folder is reported before any input file lookup.
			if (!Directory.Exists(outputFolder))
			{
				errorMessage = "Output folder does not exist.";
				return false;
			}
			if (!GetDefaultFiles(imageFolder, cameraGpsFolder, ref cameraTrajectoryFile, ref imageListFile, ref cameraGpsFile, out errorMessage))
				return false;
			// The calibration check comes after file lookup, so a missing input file is reported
			// ahead of missing calibration. ConnectAlign reads the offsets' Value members, so they
			// must be set.
			if (!calibrationInfo.IsFullyDefined)
			{
				errorMessage = "Missing calibration information.";
				return false;
			}
			// An empty alignment-info path means no JSON statistics file is written on this path.
			// The returned offset is reused below to time-match GPS fixes.
			if (!ConnectAlign(revoTrajectoryFile, cameraTrajectoryFile, imageListFile, imageFolder,
				Path.Combine(outputFolder, s_ScannerCentredOutputFileName),
				Path.Combine(outputFolder, s_CameraCentredOutputFileName), "",
				Path.Combine(outputFolder, s_RPHOutputFileName), calibrationInfo, out var camerasExtraTimeOffset,
				out var locationAtImages,
				out var trajectoryTimesAtImages, out percentageMatch, out errorMessage)) return false;
			IEnumerable<GeoXYZDataPoint> camLocation;
			// Projects the matched image locations into the coordinate system and zone held in the
			// shared static settings before they are written as a survey file.
			if (!Projecting.ProjectFromLatLonAlt(locationAtImages, GardaNiaSettings.SystemSettings.CoordinateSystem,
				GardaNiaSettings.SystemSettings.CoordinateSystemZone, out camLocation, out errorMessage)) return false;
			if (!SurveyFiles.WriteFile(Path.Combine(outputFolder, s_ImageTimeSurveyOutputFileName), trajectoryTimesAtImages,
				camLocation, out errorMessage)) return false;
			// The GPS outputs are optional: the branch runs only when a GPS file was given or
			// found by GetDefaultFiles.
			if (!string.IsNullOrEmpty(cameraGpsFile))
			{
				double[] timestampsLocationsAllGPSFixes;
				DotSpatial3DPointSet locationAllGPSFixes;
				// Shifts the camera GPS fixes by the same offset that aligned the images, so their
				// times fall on the scanner timeline.
				if (!NCTechGPS.GetMatchedCameraGpsData(cameraGpsFile, camerasExtraTimeOffset,
					out timestampsLocationsAllGPSFixes,
					out locationAllGPSFixes, out errorMessage)) return false;
				IEnumerable<GeoXYZDataPoint> utmLocationAllGPSFixes;
				if (!Projecting.ProjectFromLatLonAlt(locationAllGPSFixes, GardaNiaSettings.SystemSettings.CoordinateSystem,
					GardaNiaSettings.SystemSettings.CoordinateSystemZone, out utmLocationAllGPSFixes,
					out errorMessage)) return false;
				if (!NCTechGPS.WriteTrajTimeAndUTMFile(Path.Combine(outputFolder, s_GPSAndUTMOutputFileName), cameraGpsFile,
					timestampsLocationsAllGPSFixes, utmLocationAllGPSFixes, out errorMessage)) return false;
				if (!SurveyFiles.WriteFile(Path.Combine(outputFolder, s_FullSurveyOutputFileName),
					timestampsLocationsAllGPSFixes, utmLocationAllGPSFixes, out errorMessage)) return false;
			}
			return true;
		}

		/// <summary>
		/// Convenience form that drops the offset, the image locations and the image times.
		/// </summary>
		public static bool ConnectAlign(string revoTrajectoryFile, string cameraTrajectoryFile, string imageListFile,
			string imageFolder, string scannerCenteredFileOut, string cameraCenteredFileOut, string alignmentInfoFileOut, string rphFileOut,
			CalibrationInfo calibrationInfo, out double percentageMatch, out string errorMessage)
		{
			return ConnectAlign(revoTrajectoryFile, cameraTrajectoryFile, imageListFile, imageFolder,
				scannerCenteredFileOut, cameraCenteredFileOut, alignmentInfoFileOut, rphFileOut, calibrationInfo, out var _, out _, out _, out percentageMatch, out errorMessage);
		}

		public static bool ConnectAlign(string revoTrajectoryFile, string cameraTrajectoryFile, string imageListFile,
			string imageFolder, string scannerCenteredFileOut, string cameraCenteredFileOut, string alignmentInfoFileOut, string rphFileOut,
			CalibrationInfo calibrationInfo, out double totalTimeOffset,
			out DotSpatial3DPointSet locationAtImages, out double[] trajectoryTimesAtImages, out double percentageMatch, out string errorMessage)
		{
			totalTimeOffset = 0;
			locationAtImages = null;
			trajectoryTimesAtImages = null;
			percentageMatch = 0;
			errorMessage = "";
			// Repeats the default lookup from GetDefaultFiles so this method also works when
			// called directly with empty paths.
			if (string.IsNullOrEmpty(cameraTrajectoryFile)
				&& !NCTechTrajectoryPoint.GetDefaultFile(imageFolder, ref cameraTrajectoryFile, out errorMessage))
				return false;
			if (string.IsNullOrEmpty(imageListFile)
			    && !NCTechImageList.GetDefaultFile(imageFolder, ref imageListFile, out errorMessage))
				return false;
			RevoTrajectoryRPHPoint[] revoTrajectoryPoints;
			if (!RevoTrajectoryRPHPoint.CreateFromFile(revoTrajectoryFile, out revoTrajectoryPoints,
				out errorMessage, true)) return false;
			double[] deltaRevoHeadings;
			// Heading changes rather than absolute headings are correlated, because the camera
			// series is a rate of turn.
			if (!RevoTrajectoryRPHPoint.CreateDeltaHeading(revoTrajectoryPoints.Select(x => x.Heading).ToArray(), out deltaRevoHeadings, out errorMessage)) return false;
			// The full, unskipped timestamps are kept for image matching, which uses the original
			// scanner samples rather than the resampled grid.
			var sortedRevoRPHTimes = revoTrajectoryPoints.Select(x => x.TimeStamp).ToArray();
			//skip over first sample as won't have correct heading values
			if (!GarviTor.Utilities.DataProcessing.Interpolation.ResampleOnFixedX(sortedRevoRPHTimes.Skip(1), deltaRevoHeadings, s_TimeIntervalAt100Hz, out var regularRevoTimes, out var regularRevoHeadings, out errorMessage)) return false;
			NCTechTrajectoryPoint[] cameraTrajectoryPoints;
			if (!NCTechTrajectoryPoint.CreateFromFile(cameraTrajectoryFile, out cameraTrajectoryPoints, out errorMessage)) return false;
			// The camera series is resampled onto the same 0.01 spacing so shift indices match the
			// scanner grid.
			if (!GarviTor.Utilities.DataProcessing.Interpolation.ResampleOnFixedX(cameraTrajectoryPoints.Select(x => x.Time).ToArray(), cameraTrajectoryPoints.Select(x => x.Heading).ToArray(), s_TimeIntervalAt100Hz, out var regularCameraTimes, out var regularCameraHeadings, out errorMessage)) return false;
			int revoDataStart;
			int revoDataEnd;
			// The camera's heading column is its gyro's z rate, so both series are rates of turn,
			// and Pearson correlation ignores their scale. Both series are resampled at 100 Hz, so
			// each shift index equals 10 ms.
			if (!FindOffset(regularRevoHeadings, regularCameraHeadings, out revoDataStart, out revoDataEnd, out percentageMatch, out errorMessage))
				return false;
			// Turns the sample shift into a time offset between the two clocks. Example: a shift
			// of 40 gives cameraTimes[0] - scannerTimes[40]; a shift of -25 gives cameraTimes[25]
			// - scannerTimes[0]. Either way the two grid times compared are the pair the
			// correlation lined up.
			if (revoDataStart >= 0)
				totalTimeOffset = regularCameraTimes.ElementAt(0) - regularRevoTimes.ElementAt(revoDataStart);
			else
				totalTimeOffset = regularCameraTimes.ElementAt(-revoDataStart) - regularRevoTimes.ElementAt(0);
			RevoTrajectoryRPHPoint[] revoTrajectoryAtImages;
			int[] imageFileIndices;
			string[] imageFileNames;
			// Converts image times to scanner time with the offset and picks scanner poses and
			// locations from the raw trajectory. Image names may come back null, in which case
			// they are rebuilt from the folder.
			if (!NCTechImageList.GetMatchedImageData(imageListFile, totalTimeOffset, sortedRevoRPHTimes, revoTrajectoryPoints,
				out revoTrajectoryAtImages,
				out locationAtImages, out imageFileNames,
				out imageFileIndices, out errorMessage)) return false;
			if (imageFileNames == null
			    && !GetImageNameList(imageFolder, imageFileIndices, out imageFileNames, out errorMessage)) return false;
			// These times label every CSV row and are returned for the survey file, keeping the
			// three output arrays in the same image order.
			trajectoryTimesAtImages = revoTrajectoryAtImages.Select(x => x.TimeStamp).ToArray();
			// The scanner-centred file is the one output this method writes on every success; the
			// camera, alignment and roll/pitch/heading files are each skipped when their path is
			// empty.
			Directory.CreateDirectory(Path.GetDirectoryName(scannerCenteredFileOut)!);
			if (!OrbitFiles.WriteCSVFile(scannerCenteredFileOut, imageFileNames, trajectoryTimesAtImages,
				    revoTrajectoryAtImages.Select(x => x.X).ToArray(), revoTrajectoryAtImages.Select(x => x.Y).ToArray(),
				    revoTrajectoryAtImages.Select(x => x.Z).ToArray(),
				    revoTrajectoryAtImages.Select(x => x.Roll).ToArray(),
				    revoTrajectoryAtImages.Select(x => x.Pitch).ToArray(),
				    revoTrajectoryAtImages.Select(x => x.Heading).ToArray(),
				    out errorMessage))
				return false;

			if (!string.IsNullOrEmpty(cameraCenteredFileOut))
			{
				// Angular calibration offsets are added to the scanner attitude at each image, and
				// each sum goes through Angles.CoerceAngleTo180.
				var cameraRolls = revoTrajectoryAtImages.Select(x => Angles.CoerceAngleTo180(x.Roll + calibrationInfo.RollOffset.Value)).ToArray();
				var cameraPitches = revoTrajectoryAtImages.Select(x => Angles.CoerceAngleTo180(x.Pitch + calibrationInfo.PitchOffset.Value)).ToArray();
				var cameraHeadings = revoTrajectoryAtImages.Select(x => Angles.CoerceAngleTo180(x.Heading + calibrationInfo.HeadingOffset.Value)).ToArray();
				double[] cameraXAtImages;
				double[] cameraYAtImages;
				double[] cameraZAtImages;
				// Positions are moved by the lever arm in the scanner's rotated frame, giving the
				// camera's position rather than the scanner's.
				if (!ApplyLeverArms(calibrationInfo.LeverArmX.Value, calibrationInfo.LeverArmY.Value, calibrationInfo.LeverArmZ.Value, revoTrajectoryAtImages, out cameraXAtImages, out cameraYAtImages, out cameraZAtImages, out errorMessage)) return false;
				Directory.CreateDirectory(Path.GetDirectoryName(cameraCenteredFileOut)!);
				if (!OrbitFiles.WriteCSVFile(cameraCenteredFileOut, imageFileNames, trajectoryTimesAtImages,
					    cameraXAtImages,
					    cameraYAtImages,
					    cameraZAtImages,
					    cameraRolls, cameraPitches,
					    cameraHeadings,
					    out errorMessage)) return false;
			}
			if (!string.IsNullOrEmpty(alignmentInfoFileOut))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(alignmentInfoFileOut)!);
				if (!WriteProcessingInformationToFile(alignmentInfoFileOut, percentageMatch, out errorMessage)) return false;
			}

			if (!string.IsNullOrEmpty(rphFileOut)
				&& !WriteRollPitchHeadingFile(rphFileOut, revoTrajectoryPoints, out errorMessage)) return false;
			return true;
		}

		/// <summary>
		/// Returns false with the exception message on any write or serialization error, so a
		/// failed report does not throw to the caller.
		/// </summary>
		private static bool WriteProcessingInformationToFile(string filePath, double percentageMatch, out string errorMessage)
		{
			errorMessage = "";
			ProcessingStatistics processingStatistics = new()
			{
				TimeAlignmentPercentageMatch = percentageMatch
			};
			try
			{
				using StreamWriter file = File.CreateText(filePath);
				new JsonSerializer().Serialize(file, processingStatistics);
			}
			catch (Exception ex)
			{
				errorMessage = "Error attempting to write processing statistics: " + ex.Message;
				return false;
			}
			return true;
		}

		/// <summary>
		/// The trajectory and image-list files are required, and a failed lookup stops the run. The
		/// GPS file is optional: its lookup error is discarded and the path may stay empty, which
		/// turns off Align's GPS outputs.
		/// </summary>
		private static bool GetDefaultFiles(string imageFolder, string cameraGpsFolder, ref string cameraTrajectoryFile,
		    ref string imageListFile, ref string cameraGpsFile, out string errorMessage)
		{
			errorMessage = "";
			if (string.IsNullOrEmpty(cameraTrajectoryFile)
			    && !NCTechTrajectoryPoint.GetDefaultFile(imageFolder, ref cameraTrajectoryFile, out errorMessage))
				return false;
			if (string.IsNullOrEmpty(imageListFile)
			    && !NCTechImageList.GetDefaultFile(imageFolder, ref imageListFile, out errorMessage))
				return false;
			if (string.IsNullOrEmpty(cameraGpsFile) &&
			    !string.IsNullOrEmpty(cameraGpsFolder))
				NCTechGPS.GetDefaultFile(cameraGpsFolder, ref cameraGpsFile, out _);
			return true;
		}


		/// <summary>
		/// Used only when image matching gives indices without names. Indices refer to positions in
		/// the sorted list of image files, not in the raw folder listing.
		/// </summary>
		private static bool GetImageNameList(string folder, int[] imageFileIndices, out string[] imageFileNames,
			out string errorMessage)
		{
			errorMessage = string.Empty;
			imageFileNames = null;
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			{
				errorMessage = "Image folder specified does not exist.";
				return false;
			}
			var files = Directory.GetFiles(folder);
			if (files == null || files.Length < 1)
			{
				errorMessage = "No files found in image folder.";
				return false;
			}
			// Extensions are upper-cased before the check, so ".jpg" and ".JPG" both match; other
			// files are ignored and do not take up an index.
			List<string> imageExtensions = new List<string> { ".JPG", ".BMP", ".GIF", ".PNG" };
			// Example: files b.png, a.jpg, notes.txt and c.bmp sort to a.jpg, b.png, c.bmp;
			// indices {0, 2} give a.jpg and c.bmp. Output keeps sorted order whatever the order of
			// the indices, and a repeated index adds no extra name.
			imageFileNames = files.Where((x) => {
				string text = Path.GetExtension(x).ToUpperInvariant();
				return imageExtensions.Contains(text);
			}).Select((string x) => Path.GetFileName(x)).OrderBy((string x) => x).Where((string x, int i) => imageFileIndices.Contains(i)).ToArray();
			// Also fails when the folder has images but none sit at the requested positions.
			if (imageFileNames == null || imageFileNames.Length < 1)
			{
				errorMessage = "No image files found in image folder.";
				return false;
			}
			return true;
		}

		private static bool FindOffset(double[] revoDeltaHeadings, double[] cameraTrajectoryHeadings,
			out int revoDataStart, out int revoDataEnd,
			out double percentageMatch, out string errorMessage)
		{
			// The -1 defaults are only placeholders, since a valid shift may also be negative;
			// callers must check the return value instead.
			revoDataStart = -1;
			revoDataEnd = -1;
			percentageMatch = 0;
			errorMessage = string.Empty;
			if (revoDeltaHeadings == null || revoDeltaHeadings.Length < 1)
			{
				errorMessage = "No revo heading data to align.";
				return false;
			}
			if (cameraTrajectoryHeadings == null || cameraTrajectoryHeadings.Length < 1)
			{
				errorMessage = "No camera heading data to align.";
				return false;
			}
			int shift;
			// The camera series is the first argument and the scanner series the second; the
			// search is limited to a lag of at most 1000 grid steps, and the match percentage
			// comes from the same call.
			if (!CrossCorrelation.FindDelay(cameraTrajectoryHeadings, revoDeltaHeadings, out shift,
				out percentageMatch, out errorMessage, maximumLag: 1000))
				return false;
			// The shift indexes the resampled scanner series directly: its first sample was
			// already skipped before resampling. Example: a shift of 40 gives a start of 40 and
			// an end of the camera length plus 40.
			revoDataStart = shift;
			revoDataEnd = cameraTrajectoryHeadings.Length + shift;
			return true;
		}

		private static bool ApplyLeverArms(double leverArmX, double leverArmY, double leverArmZ, RevoTrajectoryRPHPoint[] revoTrajectoryAtImages,
			out double[] cameraXAtImages, out double[] cameraYAtImages, out double[] cameraZAtImages, out string errorMessage)
		{
			// The output arrays follow the input order, so entry i lines up with image name i and
			// time i in the camera CSV.
			cameraXAtImages = new double[revoTrajectoryAtImages.Length];
			cameraYAtImages = new double[revoTrajectoryAtImages.Length];
			cameraZAtImages = new double[revoTrajectoryAtImages.Length];
			var translation = new GeoXYZDataPoint(leverArmX, leverArmY, leverArmZ);
			var imageIndex = 0;
			foreach (RevoTrajectoryRPHPoint point in revoTrajectoryAtImages)
			{
				// System.Numerics.Quaternion stores float components, so the trajectory's double
				// quaternion values are narrowed here.
				var rotation = new Quaternion((float)point.QX, (float)point.QY, (float)point.QZ, (float)point.QW);
				GeoXYZDataPoint cameraPosition;
				// The horizon rotation is applied on the right of the trajectory rotation;
				// quaternion products do not commute, so swapping the order gives a different
				// camera frame.
				rotation = rotation * RevoTrajectoryRPHPoint.HorizonRotation;
				// A failure returns at once and leaves the remaining array entries at zero.
				if (!LeverArms.QuaternionLeverArms.RotateAndApplyLeverArms(new GeoXYZDataPoint(point.X, point.Y, point.Z), translation, rotation,
					out cameraPosition, out errorMessage)) return false;

				cameraXAtImages[imageIndex] = cameraPosition.X;
				cameraYAtImages[imageIndex] = cameraPosition.Y;
				cameraZAtImages[imageIndex] = cameraPosition.Z;
				imageIndex++;
			}
			errorMessage = "";
			return true;
		}

		/// <summary>
		/// Deltas need a predecessor, so rows start at the second point: n points give n - 1 rows,
		/// and a single point gives a file with only the header.
		/// </summary>
		private static bool WriteRollPitchHeadingFile(string outputFilepath,
			RevoTrajectoryRPHPoint[] revoTrajectoryPoints, out string errorMessage)
		{
			errorMessage = "";
			if (revoTrajectoryPoints == null || revoTrajectoryPoints.Length < 1)
			{
				errorMessage = "Invalid revo trajectory data for roll/pitch/heading file.";
				return false;
			}

			var totalRPHPoints = revoTrajectoryPoints.Length;
			using var outputFile = File.CreateText(outputFilepath);
			outputFile.WriteLine("time, roll, pitch, heading, delta_roll, delta_pitch, delta_heading");
			for (var i = 1; i < totalRPHPoints; i++)
			{
				var thisPoint = revoTrajectoryPoints[i];
				var previousPoint = revoTrajectoryPoints[i-1];
				outputFile.WriteLine(CreateRPHAndDeltasLine(thisPoint, previousPoint));
			}
			return true;
		}

		/// <summary>
		/// Every field uses four decimals and the invariant culture, so the decimal separator is
		/// always a point. Each delta is the current value minus the previous one, passed through
		/// Angles.CoerceAngleTo180.
		/// </summary>
		private static string CreateRPHAndDeltasLine(RevoTrajectoryRPHPoint thisPoint, RevoTrajectoryRPHPoint previousPoint)
		{
			const string lineFormat = "{0:0.0000},{1:0.0000},{2:0.0000},{3:0.0000},{4:0.0000},{5:0.0000},{6:0.0000}";
			return string.Format(CultureInfo.InvariantCulture, lineFormat, thisPoint.TimeStamp, thisPoint.Roll, thisPoint.Pitch,
				thisPoint.Heading, Angles.CoerceAngleTo180(thisPoint.Roll - previousPoint.Roll),
				Angles.CoerceAngleTo180(thisPoint.Pitch - previousPoint.Pitch),
				Angles.CoerceAngleTo180(thisPoint.Heading - previousPoint.Heading));
		}

		/// <summary>
		/// Without a readable encoder file it falls back to the plain roll/pitch/heading file;
		/// either output goes beside the trajectory file.
		/// </summary>
		public bool RunDiagnostics(string revoTrajectoryFile, string encoderFile, out string errorMessage)
		{
			errorMessage = "";
			RevoTrajectoryRPHPoint[] revoTrajectoryPoints;
			if (!RevoTrajectoryRPHPoint.CreateFromFile(revoTrajectoryFile, out revoTrajectoryPoints, out errorMessage))
				return false;
			if (string.IsNullOrEmpty(encoderFile) || !File.Exists(encoderFile))
				return WriteRollPitchHeadingFile(Path.Combine(Path.GetDirectoryName(revoTrajectoryFile)!, s_RPHOutputFileName),
					revoTrajectoryPoints, out errorMessage);
			EncoderData[] encoderData;
			if (!EncoderData.CreateFromFile(encoderFile, out encoderData, out errorMessage)) return false;
			if (!WriteRPHAndAlignedEncoderFile(Path.GetDirectoryName(revoTrajectoryFile)!, revoTrajectoryPoints, encoderData,
				out errorMessage)) return false;
			return true;
		}

		/// <summary>
		/// Writes the same rows as WriteRollPitchHeadingFile, each with the encoder angle
		/// interpolated at that row's time added as an extra column.
		/// </summary>
		private bool WriteRPHAndAlignedEncoderFile(string outputFolder,
			RevoTrajectoryRPHPoint[] revoTrajectoryPoints, EncoderData[] encoderData, out string errorMessage)
		{
			errorMessage = "";
			if (string.IsNullOrEmpty(outputFolder))
			{
				errorMessage = "No output folder specified.";
				return false;
			}
			var outputFilepath = Path.Combine(outputFolder, @"roll_pitch_heading_encoder.csv");
			if (revoTrajectoryPoints == null || revoTrajectoryPoints.Length < 1)
			{
				errorMessage = "Invalid revo trajectory data for roll/pitch/heading/encoder file.";
				return false;
			}
			if (encoderData == null || encoderData.Length < 1)
			{
				errorMessage = "Invalid encoder data for roll/pitch/heading/encoder file.";
				return false;
			}
			var totalRPHPoints = revoTrajectoryPoints.Length;
			using var outputFile = File.CreateText(outputFilepath);
			outputFile.WriteLine("time, roll, pitch, heading, delta_roll, delta_pitch, delta_heading, encoder_angle");
			// Carried across iterations so each search resumes where the previous one ended, which
			// relies on trajectory times increasing.
			var pointsToSkipInSearch = 0;
			var encoderTimes = encoderData.Select(x => x.Time).ToArray();
			var encoderPoints = encoderData.Select(x => x.Angle).ToArray();
			for (var i = 1; i < totalRPHPoints; i++)
			{
				var thisPoint = revoTrajectoryPoints[i];
				var previousPoint = revoTrajectoryPoints[i-1];
				var encoderAngle = GetInterpolatedEncoderAngle(thisPoint.TimeStamp, encoderTimes, encoderPoints, ref pointsToSkipInSearch);
				// The comma is always added, so rows outside the encoder time span end with an
				// empty last field, which keeps the column count fixed.
				var lineToWrite = CreateRPHAndDeltasLine(thisPoint, previousPoint) + ",";
				if (encoderAngle.HasValue)
					lineToWrite += encoderAngle.Value.ToString(CultureInfo.InvariantCulture);
				outputFile.WriteLine(lineToWrite);
			}
			return true;
		}

		/// <summary>
		/// Encoder times must be sorted ascending, since the first and last entries are used as the
		/// range bounds and the search assumes sorted input. The bounds are inclusive, so a time
		/// exactly at either end is still interpolated.
		/// </summary>
		private double? GetInterpolatedEncoderAngle(double targetTime, double[] encoderTimes, double[] encoderAngles, ref int pointsToSkipInSearch)
		{
			if (targetTime < encoderTimes.First() || targetTime > encoderTimes.Last())
				return null;
			int index; double interpolationScalor;
			Interpolation.FindInterpolationPointInSortedArray(encoderTimes, targetTime, out index, out interpolationScalor, ref pointsToSkipInSearch);
			return Interpolation.InterpolatePlusMinus180Angle(encoderAngles, index, interpolationScalor);
		}
	}
}
