/*
 * Builds synthetic capture folders with CaptureData, runs ImageStitching over them and checks the
 * images, logs and progress messages it produces. One test then feeds the stitched images to
 * GardaNiaImageMatcher.Align and checks that it recovers the known scanner offset. StitcherOptions
 * is tested on its own for storing and reloading the last-used options file, fixing out-of-range
 * values, converting options saved before spacing types existed, and equality that depends on lens
 * order. StitchProgressUpdater is tested by writing progress log files and checking that only the
 * first log it tracks is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GarviTor.Revo.GardaNia.ImageMatcher;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;
using GarviTor.Revo.GardaNia.ImageStitcher;
using Xunit;

namespace GardaNia.Tests
{
    [Collection("Machine")]
    public class StitchingTests
    {
        /// <summary>
        /// Every options test reads and writes this one file under the tools folder. Tests that
        /// touch it wrap themselves in RestoredPaths over the GarviTor folder.
        /// </summary>
        private static readonly string s_OptionsFile = Path.Combine(RestoredPaths.GardaNiaToolsFolder, "GardaNia Image Stitcher", "Last Used Stitcher Options.xml");

        [Fact]
        public void StitchThenAlignTheStitchedImages()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            var folder = TempFolder.Create();
            CaptureData.WriteCameraLogs(folder, false);
            var trajectory = CaptureData.WriteScannerTrajectory(folder);
            var progress = new List<string>();
            var options = StitcherOptions.CreateDefaultOptions();
            // Without UTC names, images are named by frame number padded to six digits, such as
            // 000002.jpg.
            options.UtcTimeInImageFileName = false;
            options.FramesSkippedAtStart = 2;
            // The overload that takes a callback sends it one "image N of M" message per stitched
            // image.
            Assert.True(new ImageStitching().Stitch(folder, options, progress.Add, out var errorMessage), errorMessage);

            // One frame in seven, after the first two.
            var frames = new[] { 2, 9, 16, 23 };
            var output = ImageStitching.ImageFolderPath(folder);
            // OrderBy sorts the file names so the comparison does not depend on the order in which
            // the directory listing returns them.
            Assert.Equal(frames.Select(frame => $"{frame:000000}.jpg"), Directory.GetFiles(output, "*.jpg").Select(Path.GetFileName).OrderBy(x => x));
            Assert.True(File.Exists(Path.Combine(output, CaptureData.Name + "_outputFormatIMU.txt")));
            // The frame position log's header must end with a jpeg_filename column.
            Assert.EndsWith(",jpeg_filename", File.ReadLines(Path.Combine(output, CaptureData.Name + "_framepos.txt")).First());
            Assert.Equal(new[] { "image 1 of 4", "image 2 of 4", "image 3 of 4", "image 4 of 4" }, progress);

            // A zero calibration adds no offsets of its own, so any offset the alignment finds
            // comes from the synthetic trajectory.
            var calibration = CalibrationInfo.CreateZeroCalibration();
            Assert.True(GardaNiaImageMatcher.Align(folder, trajectory, output, calibration, out _, out errorMessage), errorMessage);
            ImageMatcherTests.AssertOffsetRecovered(Path.Combine(folder, "orbit_import_scanner.csv"), frames);
            // The first row read back from the camera CSV names the first stitched frame in its
            // second column.
            Assert.Equal($"{frames[0]:000000}.jpg", CaptureData.ReadCsv(Path.Combine(folder, "orbit_import_camera.csv"))[0][1]);
        }

        [Fact]
        public void StitchNamesImagesByTheirUtcTime()
        {
            var folder = TempFolder.Create();
            CaptureData.WriteCameraLogs(folder, false);
            var options = StitcherOptions.CreateDefaultOptions();
            // A decimation of 25 leaves a single image. With CreatePngs set, that image is written
            // as both a JPEG and a PNG.
            options.ImageDecimation = 25;
            options.CreatePngs = true;
            Assert.True(new ImageStitching().Stitch(folder, options, _ => { }, out var errorMessage), errorMessage);
            // The camera time is in seconds. Multiplying by 1000 and rounding gives whole Unix
            // milliseconds, which the name keeps as three fractional digits.
            var utc = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(CaptureData.CameraTime(CaptureData.FirstImageAfterScanner) * 1000));
            var name = utc.ToString("yyyyMMdd-HHmmss-fff");
            // The "*.*g" pattern matches both the .jpg and the .png file.
            Assert.Equal(new[] { name + ".jpg", name + ".png" }, Directory.GetFiles(ImageStitching.ImageFolderPath(folder), "*.*g").Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void StitchFailures()
        {
            var folder = TempFolder.Create();
            var stitching = new ImageStitching();
            // The three failures are checked in order: a missing input folder, then null options,
            // then an existing folder with no capture files. The last message lists the missing
            // files with a <name> placeholder.
            Assert.False(stitching.Stitch(Path.Combine(folder, "missing"), StitcherOptions.CreateDefaultOptions(), out var errorMessage));
            Assert.Equal("Input folder does not exist.", errorMessage);
            Assert.False(stitching.Stitch(folder, null, out errorMessage));
            Assert.Equal("No processing options supplied.", errorMessage);
            Assert.False(stitching.Stitch(folder, StitcherOptions.CreateDefaultOptions(), _ => { }, out errorMessage));
            Assert.Equal("Error with stitching. Files missing from capture: <name>_framepos.txt, <name>_outputFormatIMU.txt", errorMessage);
        }

        [Fact]
        public void StitcherOptionsAreStoredReadAndCorrected()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            RestoredPaths.Delete(s_OptionsFile);
            // With no options file, the defaults come back, nothing is reported as changed, and
            // the read does not create the file.
            Assert.Equal(StitcherOptions.CreateDefaultOptions(), StitcherOptions.GetLastUsedStitcherOptions(out var changedFileValues));
            Assert.Null(changedFileValues);
            Assert.False(File.Exists(s_OptionsFile));

            var options = StitcherOptions.CreateDefaultOptions();
            options.Lenses.AddRange(new[] { StitcherOptions.CameraLens.Left, StitcherOptions.CameraLens.Top });
            options.JpegQuality = 80;
            options.StoreStitcherOptions();
            // The lens list and JPEG quality survive a store-and-read round trip exactly.
            Assert.Equal(options, StitcherOptions.GetLastUsedStitcherOptions(out changedFileValues));
            Assert.Null(changedFileValues);

            options.JpegQuality = 150;
            options.NumberOfThreads = 30;
            options.ImageDecimation = 0;
            options.DistanceSpacing = -1;
            options.StoreStitcherOptions();
            var corrected = StitcherOptions.GetLastUsedStitcherOptions(out changedFileValues);
            // All four out-of-range values are reported by name in one comma-separated string, in
            // the order shown.
            Assert.Equal("Image Decimation, Distance Spacing, JPEG Quality, Numer Of Threads", changedFileValues);
            // The literals are typed as int, float, uint and byte because tuple equality also
            // compares component types. Quality 150 becomes 100, 30 threads become 2, decimation 0
            // becomes 7, and a spacing of -1 becomes 1.
            Assert.Equal((7, 1f, 100u, (byte)2), (corrected.ImageDecimation, corrected.DistanceSpacing, corrected.JpegQuality, corrected.NumberOfThreads));
            // A second read gives the same corrected options and reports no changes, so the
            // correction does not happen again.
            Assert.Equal(corrected, StitcherOptions.GetLastUsedStitcherOptions(out changedFileValues));
            Assert.Null(changedFileValues);
        }

        [Fact]
        public void StitcherOptionsFromBeforeSpacingTypesAreConverted()
        {
            using var restored = new RestoredPaths(RestoredPaths.GarviTorFolder);
            // Options stored with no distance spacing and a 3-second interval load as time spacing
            // with decimation 21. The SDK is then given a distance spacing of 0.
            new StitcherOptions { DistanceSpacing = 0, ImageTimeIntervalSeconds = 3 }.StoreStitcherOptions();
            var options = StitcherOptions.GetLastUsedStitcherOptions(out _);
            Assert.Equal((StitcherOptions.ImageSpacing.Time, 21, 1f), (options.ImageSpacingType, options.ImageDecimation, options.DistanceSpacing));
            Assert.Equal((0f, 21), (options.DistanceSpacingForSDK, options.ImageDecimationForSDK));

            // A positive distance with no time interval loads as distance spacing. The SDK is
            // given decimation 1 so that the distance alone controls spacing.
            new StitcherOptions { DistanceSpacing = 2.5f, ImageTimeIntervalSeconds = 0 }.StoreStitcherOptions();
            options = StitcherOptions.GetLastUsedStitcherOptions(out _);
            Assert.Equal((StitcherOptions.ImageSpacing.Distance, 7, 2.5f), (options.ImageSpacingType, options.ImageDecimation, options.DistanceSpacing));
            Assert.Equal((2.5f, 1), (options.DistanceSpacingForSDK, options.ImageDecimationForSDK));
            // Converted once: the file now holds the spacing type.
            Assert.Contains("<ImageSpacingType>Distance</ImageSpacingType>", File.ReadAllText(s_OptionsFile));
        }

        [Fact]
        public void StitcherOptionsEqualityFollowsTheLensList()
        {
            var first = StitcherOptions.CreateDefaultOptions();
            var second = StitcherOptions.CreateDefaultOptions();
            first.Lenses.AddRange(new[] { StitcherOptions.CameraLens.Front, StitcherOptions.CameraLens.Back });
            second.Lenses.AddRange(new[] { StitcherOptions.CameraLens.Front, StitcherOptions.CameraLens.Back });
            // Lists holding the same lenses in the same order give equal options and equal hash
            // codes.
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            // Reversing one list breaks both equality and hash equality, so lens order counts.
            second.Lenses.Reverse();
            Assert.NotEqual(first, second);
            Assert.NotEqual(first.GetHashCode(), second.GetHashCode());
        }

        [Fact]
        public void ProgressLogsReportTheTrackedLogOnly()
        {
            var folder = TempFolder.Create();
            var messages = new List<string>();
            // The callback runs on the updater's side, so every access to the message list takes a
            // lock.
            StitchProgressUpdater.StartUpdater(folder, message => { lock (messages) messages.Add(message); });
            // Rewrites the log up to 50 times, 100 ms apart (about five seconds), until the
            // expected message shows up, then asserts it under the lock.
            void WriteUntilReported(string log, string text, string expected)
            {
                for (var attempt = 0; attempt < 50 && !messages.Contains(expected); attempt++)
                {
                    File.WriteAllText(Path.Combine(folder, log), text);
                    Thread.Sleep(100);
                }
                lock (messages) Assert.Contains(expected, messages);
            }

            // The first log the updater reports from, progress_1, becomes the tracked log, and
            // progress is reported as "Stitching Image current of total...".
            WriteUntilReported("progress_1.log", "{\"total\":12,\"current\":3,\"state\":1}", "Stitching Image 3 of 12...");
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // A second log with a total of 99 is written several times while progress_1 is
                // tracked.
                File.WriteAllText(Path.Combine(folder, "progress_2.log"), "{\"total\":99,\"current\":5,\"state\":1}");
                Thread.Sleep(50);
            }
            // Updating progress_1 again is still reported, and no message ever mentions the
            // untracked log's total of 99.
            WriteUntilReported("progress_1.log", "{\"total\":12,\"current\":4,\"state\":1}", "Stitching Image 4 of 12...");
            lock (messages) Assert.DoesNotContain(messages, message => message.Contains("of 99"));
        }
    }
}
