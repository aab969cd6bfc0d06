using System;
using System.IO;
using System.Linq;
using GarviTor.DotSpatial.Utilities;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Revo.DataProcessing;
using GarviTor.Revo.GardaNia;
using GarviTor.Revo.GardaNia.ImageMatcher;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;
using GarviTor.Revo.GardaNia.Settings;
using GarviTor.Spatial;
using GarviTor.Utilities.DataProcessing;
using Xunit;

namespace GardaNia.Tests
{
    [Collection("Machine")]
    public class ImageMatcherTests
    {
        private static CalibrationInfo TestCalibration() => new CalibrationInfo
        {
            LeverArmX = 0, LeverArmY = 0, LeverArmZ = 1, RollOffset = 0, PitchOffset = 0, HeadingOffset = 10
        };

        private static string MakeDataFolder(bool withGps)
        {
            var folder = TempFolder.Create();
            CaptureData.WriteScannerTrajectory(folder);
            Directory.CreateDirectory(Path.Combine(folder, "Output"));
            CaptureData.WriteCameraLogs(Path.Combine(folder, "Output"), true);
            if (withGps)
                CaptureData.WriteGps(folder);
            return folder;
        }

        /// <summary>Image times on the scanner clock, as the CSV holds them, against the times they were taken.</summary>
        internal static void AssertOffsetRecovered(string csvFile, int[] frames)
        {
            var rows = CaptureData.ReadCsv(csvFile);
            Assert.Equal(frames.Length, rows.Length);
            for (var i = 0; i < rows.Length; i++)
            {
                var expected = CaptureData.ScannerStart + CaptureData.FirstImageAfterScanner + frames[i];
                Assert.InRange(CaptureData.Number(rows[i][2]) - expected, -0.004, 0.004);
            }
        }

        [Fact]
        public void AlignWritesTheOutputsWithTheClockOffsetRecovered()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            var folder = MakeDataFolder(withGps: true);
            using var culture = new CommaCulture();
            var success = GardaNiaImageMatcher.Align(folder, Path.Combine(folder, "results_traj.txt"), TestCalibration(),
                out var percentageMatch, out var errorMessage);
            Assert.True(success, errorMessage);
            Assert.True(percentageMatch > 90, percentageMatch.ToString());
            foreach (var output in new[] { "orbit_import_scanner.csv", "orbit_import_camera.csv", "roll_pitch_heading.csv",
                "survey_atImages.txt", "camera_GPS_UTM.txt", "survey_allGPS.txt" })
                Assert.True(File.Exists(Path.Combine(folder, output)), output);
            AssertOffsetRecovered(Path.Combine(folder, "orbit_import_scanner.csv"), Enumerable.Range(0, CaptureData.ImageCount).ToArray());
            var scanner = CaptureData.ReadCsv(Path.Combine(folder, "orbit_import_scanner.csv"));
            var camera = CaptureData.ReadCsv(Path.Combine(folder, "orbit_import_camera.csv"));
            for (var i = 0; i < scanner.Length; i++)
            {
                // Heading (column 6) with the 10 degree offset; Z (column 5) with the lever arm rotated by the 20 degree horizon tilt.
                Assert.Equal(0, Angles.CoerceAngleTo180(CaptureData.Number(camera[i][6]) - CaptureData.Number(scanner[i][6]) - 10), 3);
                Assert.Equal(Math.Cos(20 * Math.PI / 180), CaptureData.Number(camera[i][5]) - CaptureData.Number(scanner[i][5]), 2);
            }
            var survey = File.ReadAllLines(Path.Combine(folder, "survey_atImages.txt"));
            Assert.StartsWith("target: 624938.", survey[7]);
            var gpsUtm = File.ReadAllLines(Path.Combine(folder, "camera_GPS_UTM.txt"));
            Assert.All(gpsUtm, line => Assert.Equal(gpsUtm[0].Split(',').Length, line.Split(',').Length));
        }

        [Fact]
        public void AlignWithoutAGpsFileSkipsTheGpsOutputs()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            var folder = MakeDataFolder(withGps: false);
            Assert.True(GardaNiaImageMatcher.Align(folder, Path.Combine(folder, "results_traj.txt"), TestCalibration(), out _, out var errorMessage), errorMessage);
            Assert.True(File.Exists(Path.Combine(folder, "survey_atImages.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "camera_GPS_UTM.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "survey_allGPS.txt")));
        }

        [Fact]
        public void AlignErrorPaths()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            var folder = MakeDataFolder(withGps: false);
            var trajectory = Path.Combine(folder, "results_traj.txt");
            var output = Path.Combine(folder, "Output");
            string AlignError(CalibrationInfo calibration = null)
            {
                Assert.False(GardaNiaImageMatcher.Align(folder, trajectory, calibration ?? TestCalibration(), out _, out var errorMessage));
                return errorMessage;
            }

            Assert.False(GardaNiaImageMatcher.Align(trajectory, "", "", "", folder, output, Path.Combine(folder, "missing"),
                TestCalibration(), out _, out var outputError));
            Assert.Equal("Output folder does not exist.", outputError);
            Assert.Equal("Missing calibration information.", AlignError(new CalibrationInfo { LeverArmX = 1 }));

            var imuLog = Path.Combine(output, CaptureData.Name + "_outputFormatIMU.txt");
            var frameLog = Path.Combine(output, CaptureData.Name + "_framepos.txt");
            File.Copy(imuLog, Path.Combine(output, "second_outputFormatIMU.txt"));
            Assert.Equal("Too many camera trajectory files in the image folder.", AlignError());
            File.Delete(Path.Combine(output, "second_outputFormatIMU.txt"));
            File.Move(frameLog, frameLog + ".moved");
            Assert.Equal("Cannot find the image position file in the image folder.", AlignError());
            File.Move(frameLog + ".moved", frameLog);

            var imuLines = File.ReadAllLines(imuLog);
            File.WriteAllLines(imuLog, new[] { "time,heading" }.Concat(imuLines.Skip(1)));
            Assert.Equal("The camera trajectory file header is not the correct format.", AlignError());
            File.WriteAllLines(imuLog, imuLines.Take(100).Append("1,2,3").Concat(imuLines.Skip(100)));
            Assert.StartsWith("Camera trajectory file error (Camera trajectory file data line not in correct format (1,2,3)", AlignError());
            File.WriteAllLines(imuLog, imuLines);

            var frameLines = File.ReadAllLines(frameLog);
            File.WriteAllLines(frameLog, frameLines.Take(3).Append("1,2,3").Concat(frameLines.Skip(3)));
            Assert.Equal("Image list file data line not in correct format (1,2,3).", AlignError());
            // Camera times an hour later than the images: none lies within the trajectory.
            File.WriteAllLines(frameLog, frameLines.Take(1).Concat(frameLines.Skip(1).Select(line =>
                (CaptureData.Number(line.Split(',')[0]) + 3600).ToString("0.000000") + line.Substring(line.IndexOf(',')))));
            Assert.Equal("No images found within the scanner trajectory.", AlignError());
        }

        [Fact]
        public void DiagnosticsWritesRollPitchHeadingWithAndWithoutEncoder()
        {
            var folder = TempFolder.Create();
            var trajectory = CaptureData.WriteScannerTrajectory(folder);
            using var culture = new CommaCulture();
            var matcher = new GardaNiaImageMatcher(new GardaNiaInfo());
            Assert.True(matcher.RunDiagnostics(trajectory, "", out var errorMessage), errorMessage);
            var rows = CaptureData.ReadCsv(Path.Combine(folder, "roll_pitch_heading.csv"));
            Assert.Equal(5999, rows.Length);
            Assert.Equal(7, rows[0].Length);

            var encoderFile = Path.Combine(folder, "encoder.txt");
            File.WriteAllLines(encoderFile, Enumerable.Range(0, 100).Select(i => FormattableString.Invariant(
                $"{CaptureData.ScannerStart + i * 0.5:0.00000},0,0,0,{Math.Cos(i * 0.01):0.0000},{Math.Sin(i * 0.01):0.0000},0,0")));
            Assert.True(matcher.RunDiagnostics(trajectory, encoderFile, out errorMessage), errorMessage);
            rows = CaptureData.ReadCsv(Path.Combine(folder, "roll_pitch_heading_encoder.csv"));
            Assert.Equal(8, rows[0].Length);
            // Encoder angle 2 * 0.01 * i radians, in degrees, at 0.5 s steps: 0.5 s in gives 1.146 degrees.
            Assert.Equal(2 * 0.01 * 180 / Math.PI, CaptureData.Number(rows[49][7]), 2);
            Assert.Equal("", rows[5998][7]);
        }

        [Fact]
        public void TheConsoleRefusesWithoutALicence()
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(1, GardaNiaImageMatcher.Main(new[] { "align", "folder", "trajectory" }));
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            Assert.Contains("licence", output.ToString());
        }

        [Fact]
        public void CalibrationsAreStoredMadeCurrentAndListed()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            RestoredPaths.Delete(RestoredPaths.GardaNiaToolsFolder);
            var info = CalibrationInfo.GetCurrentCalibrationInfo(out var lastStatus, out var defaultStatus, out _);
            Assert.True(info.IsUndefined);
            Assert.Equal(CalibrationInfo.LoadStatus.NotDefined, lastStatus);
            Assert.Equal(CalibrationInfo.LoadStatus.DoesntExist, defaultStatus);

            var factoryFile = Path.Combine(TempFolder.Create(), "factory.xml");
            CalibrationInfo.CreateZeroCalibration().StoreCalibration(factoryFile);
            Assert.True(CalibrationInfo.CopyFactoryFile(factoryFile, out var errorMessage), errorMessage);
            info = CalibrationInfo.GetCurrentCalibrationInfo(out lastStatus, out defaultStatus, out var name);
            Assert.Equal(CalibrationInfo.CreateZeroCalibration(), info);
            Assert.Equal(CalibrationInfo.LoadStatus.FullyLoaded, defaultStatus);
            Assert.True(CalibrationInfo.IsDefaultName(name));

            System.Threading.Thread.Sleep(20);
            TestCalibration().StoreNondefaultCalibration("Rig 2");
            info = CalibrationInfo.GetCurrentCalibrationInfo(out lastStatus, out defaultStatus, out name);
            Assert.Equal(TestCalibration(), info);
            Assert.Equal(CalibrationInfo.LoadStatus.FullyLoaded, lastStatus);
            Assert.Equal(CalibrationInfo.LoadStatus.DidntNeed, defaultStatus);
            Assert.Equal("Rig 2", name);
            Assert.Equal(new[] { "Rig 2", "Factory Default" }, CalibrationInfo.AvailableCalibrations);

            // A corrupted current calibration falls back to the factory default.
            File.WriteAllText(Directory.GetFiles(RestoredPaths.GardaNiaToolsFolder, "Rig 2.xml", SearchOption.AllDirectories).Single(), "<CalibrationInfo");
            info = CalibrationInfo.GetCurrentCalibrationInfo(out lastStatus, out defaultStatus, out name);
            Assert.Equal(CalibrationInfo.CreateZeroCalibration(), info);
            Assert.Equal((CalibrationInfo.LoadStatus.DidntLoad, CalibrationInfo.LoadStatus.FullyLoaded), (lastStatus, defaultStatus));

            Assert.False(CalibrationInfo.CopyFactoryFile(factoryFile + ".missing", out errorMessage));
            Assert.Equal("selected file not found", errorMessage);
        }

        [Fact]
        public void SystemSettingsSurviveAFreshRead()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            GardaNiaSettings.SystemSettings.CoordinateSystem = "UtmWgs1984";
            GardaNiaSettings.SystemSettings.CoordinateSystemZone = "WGS1984UTMZone31N";
            var instance = typeof(GardaNiaSettings).GetField("m_Instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            instance.SetValue(null, null);
            Assert.Equal("WGS1984UTMZone31N", GardaNiaSettings.SystemSettings.CoordinateSystemZone);
            GardaNiaSettings.SystemSettings.CoordinateSystemZone = "WGS1984UTMZone30N";
            instance.SetValue(null, null);
        }

        [Fact]
        public void FindDelaySignAndLagLimit()
        {
            var random = new Random(3);
            var scanner = Enumerable.Range(0, 3000).Select(_ => random.NextDouble()).ToArray();
            var camera = scanner.Skip(250).Take(1500).ToArray();
            Assert.True(CrossCorrelation.FindDelay(camera, scanner, out var delay, out var match, out _, maximumLag: 1000));
            Assert.Equal(250, delay);
            Assert.Equal(100, match, 6);
            Assert.True(CrossCorrelation.FindDelay(scanner, camera, out delay, out _, out _));
            Assert.Equal(-250, delay);
            Assert.True(CrossCorrelation.FindDelay(camera, scanner, out delay, out match, out _, maximumLag: 200));
            Assert.InRange(delay, -200, 200);
            Assert.True(match < 50);
            Assert.False(CrossCorrelation.FindDelay(camera.Take(999).ToArray(), scanner, out _, out _, out var errorMessage));
            Assert.Equal("Insufficient points in data set in delay function.", errorMessage);
        }

        [Fact]
        public void AngleRules()
        {
            Assert.Equal(-170, Angles.CoerceAngleTo180(190));
            Assert.Equal(170, Angles.CoerceAngleTo180(-190));
            Assert.Equal(180, Angles.CoerceAngleTo180(180));
            Assert.Equal(-150, RevoTrajectoryRPHPoint.FlipHeading(-120));
            Assert.Equal(60, RevoTrajectoryRPHPoint.FlipHeading(30));
            // Moving away from zero across +/-180, then through zero.
            Assert.Equal(180, Interpolation.InterpolatePlusMinus180Angle(new double[] { 150, 170, -170 }, 1, 0.5), 6);
            Assert.Equal(0, Interpolation.InterpolatePlusMinus180Angle(new double[] { 30, 10, -10 }, 1, 0.5), 6);
        }

        [Fact]
        public void FindInterpolationPointClampsAtBothEnds()
        {
            var times = new double[] { 1, 2, 3, 4 };
            var skip = 0;
            Assert.True(Interpolation.FindInterpolationPointInSortedArray(times, 2.5, out var index, out var scalor, ref skip));
            Assert.Equal((1, 0.5), (index, scalor));
            skip = 0;
            Interpolation.FindInterpolationPointInSortedArray(times, 0.5, out index, out scalor, ref skip);
            Assert.Equal((0, -0.5), (index, scalor));
            Interpolation.FindInterpolationPointInSortedArray(times, 5, out index, out scalor, ref skip);
            Assert.Equal((2, 2.0), (index, scalor));
            Assert.Equal(3, skip);
        }

        [Fact]
        public void ResampleOnFixedXInterpolatesOntoRegularSteps()
        {
            Assert.True(Interpolation.ResampleOnFixedX(new double[] { 10, 10.03, 10.05 }, new double[] { 0, 3, 7 }, 0.01,
                out var regularX, out var regularY, out _));
            Assert.Equal(new double[] { 10, 10.01, 10.02, 10.03, 10.04, 10.05 }, regularX.Select(x => Math.Round(x, 6)));
            Assert.Equal(new double[] { 0, 1, 2, 3, 5, 7 }, regularY.Select(y => Math.Round(y, 6)));
            Assert.False(Interpolation.ResampleOnFixedX(new double[0], new double[0], 0.01, out _, out _, out var errorMessage));
            Assert.Equal("No input data for interpolation.", errorMessage);
        }

        [Fact]
        public void ProjectionOfAKnownPoint()
        {
            var points = new DotSpatial3DPointSet(new[] { new GeoLLADataPoint(51.5, -3, 95.5) });
            Assert.True(Projecting.ProjectFromLatLonAlt(points, "UtmWgs1984", "WGS1984UTMZone30N", out var projected, out var errorMessage), errorMessage);
            var point = projected.Single();
            Assert.Equal(500000, point.X, 3);
            Assert.Equal(5705429.17, point.Y, 1);
            Assert.Equal(95.5, point.Z);
            Assert.False(Projecting.ProjectFromLatLonAlt(points, "UtmWgs1984", "WGS1984UTMZone61N", out _, out errorMessage));
            Assert.Equal("Unknown coordinate system zone (WGS1984UTMZone61N).", errorMessage);
            Assert.False(Projecting.ProjectFromLatLonAlt(points, "Mercator", "WGS1984UTMZone30N", out _, out errorMessage));
        }

        [Fact]
        public void EveryOfferedProjectionProjects()
        {
            var points = new DotSpatial3DPointSet(new[] { new GeoLLADataPoint(-33.9, 18.4, 10) });
            var zones = Projecting.CoordinateSystems.SelectMany(system => Projecting.CoordinateSystemZones(system).Select(zone => (system, zone))).ToList();
            Assert.Equal(120, zones.Count);
            foreach (var (system, zone) in zones)
                Assert.True(Projecting.ProjectFromLatLonAlt(points, system, zone, out _, out var errorMessage), errorMessage);
            Assert.Empty(Projecting.CoordinateSystemZones("Mercator"));
        }
    }
}
