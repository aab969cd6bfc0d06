/*
 * Holds the settings for processing image captures and keeps the last used set in an XML file
 * under the common application data folder. GetLastUsedStitcherOptions loads that file when it
 * exists. ReadOptionsFile deserializes it, HandlePreImageSpacingOptions converts files that lack
 * an ImageSpacingType, and EnforceValidPropertyValues resets out-of-range values to defaults. The
 * last two rewrite the file through StoreStitcherOptions when they change something, and any
 * failure while reading falls back to CreateDefaultOptions. The XmlIgnore properties are not
 * stored but derived from the spacing mode and decimation. Equals and GetHashCode compare the
 * settings field by field, with Lenses compared in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace GarviTor.Revo.GardaNia.ImageStitcher
{
    /// <summary>
    /// Options when processing image captures
    /// </summary>
    public class StitcherOptions : ICloneable
    {
        /// <summary>
        /// The type of camera lens
        /// </summary>
        public enum CameraLens
        {
            Front,
            Back,
            Left,
            Right,
            Bottom,
            Top,
            NE,
            SE,
            SW,
            NW,
        }

        public enum ImageSpacing
        {
            /// <summary>
            /// Only the parameterless constructor produces this value, and reading a file that
            /// still has it triggers the conversion in HandlePreImageSpacingOptions.
            /// </summary>
            Undefined,
            /// <summary>
            /// Interval between images is fixed time duration
            /// </summary>
            Time,
            /// <summary>
            /// Interval between images is fixed distance travelled
            /// </summary>
            Distance,
        }

        /// <summary>
        /// Serves both as the assumed capture frame rate and as the default decimation, so default
        /// options keep one frame in seven, that is one image per second.
        /// </summary>
        private const int s_DefaultFps = 7;
        private const float s_DefaultDistanceSpacing = 1.0f;
        private const uint s_DefaultJpegQuality = 100;
        private const byte s_DefaultNumberOfThreads = 2;
        /// <summary>
        /// Resolves to CommonApplicationData, then GarviTor, the ApplicationGroupTitle folder,
        /// "GardaNia Image Stitcher" and the XML file name. An ImageStitchingToolInfo is created
        /// here only to read its title.
        /// </summary>
        private static readonly string s_LastUsedStitcherOptionsFilePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "GarviTor",
                        GardaNiaInfo.ApplicationGroupTitle,
                        new ImageStitchingToolInfo().ApplicationTitle,
                        "Last Used Stitcher Options.xml");

        /// <summary>
        /// Derived from ImageDecimation at the fixed 7 fps: a decimation of 14 gives 14 / 7 = 2
        /// seconds between images.
        /// </summary>
        [XmlIgnore]
        public double SecondsBetweenImages => ImageDecimation / (double)s_DefaultFps;

        /// <summary>
        /// Inverse of SecondsBetweenImages: a decimation of 14 gives 7 / 14 = 0.5 frames per
        /// second. A decimation of 0 would give positive infinity in double arithmetic, and loading
        /// a file resets 0 to 7.
        /// </summary>
        [XmlIgnore]
        public double DecimatedFramesPerSecond => s_DefaultFps / (double)ImageDecimation;

        /// <summary>
        /// Outside distance mode this reports 0 instead of the stored DistanceSpacing, so the
        /// stored value survives a switch of mode but is not passed on.
        /// </summary>
        [XmlIgnore]
        public float DistanceSpacingForSDK => ImageSpacingType == ImageSpacing.Distance ? DistanceSpacing : 0;
        /// <summary>
        /// Outside time mode this reports 1, keeping every frame, whatever ImageDecimation holds.
        /// </summary>
        [XmlIgnore]
        public int ImageDecimationForSDK => ImageSpacingType == ImageSpacing.Time ? ImageDecimation : 1;

        public ImageSpacing ImageSpacingType { get; set; }
        public float DistanceSpacing { get; set; }
        public int ImageDecimation { get; set; }
        public uint FramesSkippedAtStart { get; set; }
        public uint JpegQuality { get; set; }
        public bool CreateJpegs { get; set; }
        public bool CreatePngs { get; set; }
        public byte NumberOfThreads { get; set; }
        public bool AddLogo { get; set; }
        public string LogoFilePath { get; set; }
        public bool AddMirrorBall { get; set; }
        public bool UseFastStitch { get; set; }
        public bool UseAutoLevel { get; set; }
        public bool CreateLensImages { get; set; }
        public bool CreateLensImagesStrip { get; set; }
        /// <summary>
        /// Order matters: Equals uses SequenceEqual and GetHashCode folds the lenses in sequence,
        /// so the same lenses in another order compare unequal.
        /// </summary>
        public List<CameraLens> Lenses { get; set; }

        //v2.0.5 variable
        public uint ImageTimeIntervalSeconds { get; set; }

        //v5.0 variables
        public bool UtcTimeInImageFileName { get; set; }

        /// <summary>
        /// Returns false with a message naming the value when the spacing is not strictly positive.
        /// On success the message is an empty string; the other message-returning validators follow
        /// the same pattern.
        /// </summary>
        public static bool IsDistanceSpacingValid(float value, out string errorMessage)
        {
            errorMessage = "";
            if (!IsDistanceSpacingValid(value))
            {
                errorMessage = $"Distance spacing value {value} must be > 0.";
                return false;
            }
            return true;
        }
        public static bool IsDistanceSpacingValid(float value) => value > 0;
        public static bool IsImageDecimationValid(int value, out string errorMessage)
        {
            errorMessage = "";
            if (!IsImageDecimationValid(value))
            {
                errorMessage = $"Image decimation value {value} must be > 0.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Requiring at least 1 is the integer form of the message's "&gt; 0", so zero and negative
        /// decimations are rejected.
        /// </summary>
        public static bool IsImageDecimationValid(int value) => value >= 1;
        public static bool IsJpegQualityValid(uint value, out string errorMessage)
        {
            errorMessage = "";
            if (!IsJpegQualityValid(value))
            {
                errorMessage = $"JPEG quality value {value} is outside permitted range (0 to 100).";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Accepts 0 to 100 inclusive, with the upper bound taken from the default quality
        /// constant.
        /// </summary>
        public static bool IsJpegQualityValid(uint value) => value >= 0 && value <= s_DefaultJpegQuality;
        public static bool IsNumberOfThreadsValid(byte value, out string errorMessage)
        {
            errorMessage = "";
            if (!IsNumberOfThreadsValid(value))
            {
                errorMessage = $"Number of threads value {value} is outside permitted range (0 to 20).";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Accepts 0 to 20 threads inclusive, matching the range stated in the message above.
        /// </summary>
        public static bool IsNumberOfThreadsValid(byte value) => value >= 0 && value <= 20;
        /// <summary>
        /// Unlike the constructor, this sets Time spacing, so fresh options never go through the
        /// old-file conversion and keep one image per second.
        /// </summary>
        public static StitcherOptions CreateDefaultOptions() => new StitcherOptions()
        {
            ImageSpacingType = ImageSpacing.Time
        };


        #region Constructors
        /// <summary>
        /// Default constructor, records default values for stitch configuration options
        /// </summary>
        public StitcherOptions()
        {
            // Stays Undefined when a file lacks the ImageSpacingType element, because
            // XmlSerializer runs this constructor and then sets only the elements present.
            // HandlePreImageSpacingOptions relies on that.
            ImageSpacingType = ImageSpacing.Undefined;
            ImageDecimation = s_DefaultFps;
            DistanceSpacing = s_DefaultDistanceSpacing;
            FramesSkippedAtStart = 0;
            JpegQuality = s_DefaultJpegQuality;
            CreateJpegs = true;
            CreatePngs = false;
            NumberOfThreads = s_DefaultNumberOfThreads;
            AddLogo = false;
            LogoFilePath = "";
            AddMirrorBall = false;
            UseFastStitch = false;
            UseAutoLevel = false;
            CreateLensImages = default;
            CreateLensImagesStrip = default;
            Lenses = new List<CameraLens>();
            // ImageTimeIntervalSeconds is not set here and so starts at 0.
            UtcTimeInImageFileName = true;
        }


        /// <summary>
        /// Creates a shallow copy of the stitch options
        /// </summary>
        public object Clone()
        {
            // The copy shares the same Lenses list, so adding or removing lenses on the clone also
            // changes the original.
            return MemberwiseClone();
        }

        #endregion


        #region Equality members
        /// <summary>
        /// Checks null first, then reference identity, then each listed setting. LogoFilePath uses
        /// string value equality.
        /// </summary>
        public bool Equals(StitcherOptions other)
        {
            if (other is null)
                return false;

            // Optimization for a common success case.
            if (ReferenceEquals(this, other))
                return true;

            // Return true if the fields match.
            // Note that the base class is not invoked because it is
            // System.Object, which defines Equals as reference equality.
            return ImageSpacingType == other.ImageSpacingType &&
                   DistanceSpacing == other.DistanceSpacing &&
                   ImageDecimation == other.ImageDecimation &&
                   FramesSkippedAtStart == other.FramesSkippedAtStart &&
                   JpegQuality == other.JpegQuality &&
                   CreateJpegs == other.CreateJpegs &&
                   CreatePngs == other.CreatePngs &&
                   NumberOfThreads == other.NumberOfThreads &&
                   AddLogo == other.AddLogo &&
                   LogoFilePath == other.LogoFilePath &&
                   AddMirrorBall == other.AddMirrorBall &&
                   UseFastStitch == other.UseFastStitch &&
                   UseAutoLevel == other.UseAutoLevel &&
                   CreateLensImages == other.CreateLensImages &&
                   CreateLensImagesStrip == other.CreateLensImagesStrip &&
                   Lenses.SequenceEqual(other.Lenses) &&
                   UtcTimeInImageFileName == other.UtcTimeInImageFileName;
        }

        // If Equals() returns true for a pair of objects
        // then GetHashCode() must return the same value for these objects.

        public override bool Equals(object obj) => Equals(obj as StitcherOptions);
        
        /// <summary>
        /// Seeded with 17 and multiplied by 23 per field; unchecked arithmetic lets overflow wrap
        /// instead of throwing. The first step gives 17 * 23 = 391 plus the spacing type's hash.
        /// Every input is a settable property, so the hash changes whenever a setting changes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            unchecked
            {
                hash = hash * 23 + ImageSpacingType.GetHashCode();
                hash = hash * 23 + DistanceSpacing.GetHashCode();
                hash = hash * 23 + ImageDecimation.GetHashCode();
                hash = hash * 23 + FramesSkippedAtStart.GetHashCode();
                hash = hash * 23 + JpegQuality.GetHashCode();
                hash = hash * 23 + CreateJpegs.GetHashCode();
                hash = hash * 23 + CreatePngs.GetHashCode();
                hash = hash * 23 + NumberOfThreads.GetHashCode();
                hash = hash * 23 + AddLogo.GetHashCode();
                hash = hash * 23 + LogoFilePath.GetHashCode();
                hash = hash * 23 + AddMirrorBall.GetHashCode();
                hash = hash * 23 + UseFastStitch.GetHashCode();
                hash = hash * 23 + UseAutoLevel.GetHashCode();
                hash = hash * 23 + CreateLensImages.GetHashCode();
                hash = hash * 23 + CreateLensImagesStrip.GetHashCode();
                // Each lens is folded in list order, matching the ordered comparison in Equals.
                foreach (var lens in Lenses)
                    hash = hash * 23 + lens.GetHashCode();
                hash = hash * 23 + UtcTimeInImageFileName.GetHashCode();
                return hash;
            }
        }
        #endregion


        #region Reading/writing operations
        /// <summary>
        /// Read last used options from local AppData folder together with indication of any values that have been corrected
        /// </summary>
        /// <returns></returns>
        public static StitcherOptions GetLastUsedStitcherOptions(out string changedFileValues)
        {
            // Stays null when no file exists or nothing needed correcting; otherwise it lists the
            // corrected settings, for example "Image Decimation, JPEG Quality".
            changedFileValues = null;
            //If the preferences file does not exist, use defaults.
            var options = CreateDefaultOptions();
            // Checking for the file first means a missing file yields the Time-spaced defaults
            // without any attempt to read.
            if (File.Exists(s_LastUsedStitcherOptionsFilePath))
            {
                options = ReadOptionsFile(s_LastUsedStitcherOptionsFilePath, out changedFileValues);
            }
            return options;
        }


        private static StitcherOptions ReadOptionsFile(string filePath, out string changedFileValues)
        {
            changedFileValues = null;
            var options = new StitcherOptions();
            TextReader reader = null;
            try
            {
                // read data from xml
                XmlSerializer serializer = new XmlSerializer(typeof(StitcherOptions));
                reader = new StreamReader(filePath);
                options = (StitcherOptions)serializer.Deserialize(reader);
                // The reader is closed before conversion and correction, because both may rewrite
                // this same file through StoreStitcherOptions.
                if (reader != null)
                    reader.Close();
                // Conversion must come first. An old file in time mode with an interval of 0 gets
                // decimation 0, which the next step resets to 7 and reports.
                options.HandlePreImageSpacingOptions();
                options.EnforceValidPropertyValues(out changedFileValues);
            }
            catch
            {
                // This occurs if the preferences file does not exist, or is otherwise unreadable.
                options = CreateDefaultOptions();
                // Reached on any exception, whether from deserialization or from the rewrites. The
                // reader is closed here only if it was opened.
                if (reader != null)
                    reader.Close();
                // Just use the defaults at this point, as we don't know if they had changed since the last save (if there
                // was one).
            }
            return options;
        }


        private void HandlePreImageSpacingOptions()
        {
            // Only options read from a file without ImageSpacingType reach this branch, and the
            // stored DistanceSpacing decides the mode.
            if (ImageSpacingType == ImageSpacing.Undefined)
            {
                // this will be an old options file wihout image space fields
                if (DistanceSpacing == 0)
                {
                    // A DistanceSpacing of 0 selects time mode and is replaced by the 1.0 default,
                    // so it passes validation afterwards.
                    ImageSpacingType = ImageSpacing.Time;
                    DistanceSpacing = s_DefaultDistanceSpacing;
                }
                else
                {
                    ImageSpacingType = ImageSpacing.Distance;
                    // In distance mode an interval of 0 is raised to 1 second before conversion.
                    if (ImageTimeIntervalSeconds == 0)
                    {
                        ImageTimeIntervalSeconds = 1;
                    }
                }
                // Converts the interval in seconds to a frame decimation at 7 fps: 3 seconds gives
                // 3 * 7 = 21.
                ImageDecimation = ((int)ImageTimeIntervalSeconds * s_DefaultFps);
                // Saves the converted settings at once, so the next read finds ImageSpacingType
                // set and skips this branch.
                StoreStitcherOptions();
            }
        }


        private void EnforceValidPropertyValues(out string changedFileValues)
        {
            changedFileValues = null;
            List<string> revisions = new List<string>();
            // Each invalid value is replaced by its default and its label recorded. The checks are
            // independent, so several corrections can be reported together.
            if (!IsImageDecimationValid(ImageDecimation))
            {
                ImageDecimation = s_DefaultFps;
                revisions.Add("Image Decimation");
            }
            if (!IsDistanceSpacingValid(DistanceSpacing))
            {
                DistanceSpacing = s_DefaultDistanceSpacing;
                revisions.Add("Distance Spacing");
            }
            if (!IsJpegQualityValid(JpegQuality))
            {
                JpegQuality = s_DefaultJpegQuality;
                revisions.Add("JPEG Quality");
            }
            if (!IsNumberOfThreadsValid(NumberOfThreads))
            {
                NumberOfThreads = s_DefaultNumberOfThreads;
                revisions.Add("Numer Of Threads");
            }
            // The file is rewritten only when something was corrected, so a valid file is left
            // untouched.
            if (revisions.Count > 0)
            {
                changedFileValues = String.Join(", ", revisions);
                StoreStitcherOptions();
            }
        }


        /// <summary>
        /// Saves to the fixed last-used path. It is also called while loading, when a file is
        /// converted or corrected, and any write exception reaches the caller.
        /// </summary>
        public void StoreStitcherOptions()
        {
            WriteOptionsFile(s_LastUsedStitcherOptionsFilePath);
        }


        private void WriteOptionsFile(string filePath)
        {
            TextWriter writer = null;
            try
            {
                // Create directory if it does not exist already.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                XmlSerializer serializer = new XmlSerializer(typeof(StitcherOptions));
                // StreamWriter replaces any existing file content with the newly serialized
                // options.
                writer = new StreamWriter(filePath);
                serializer.Serialize(writer, this);
            }
            finally
            {
                // Closes the writer even when serialization throws, and the exception still
                // propagates.
                if (writer != null)
                    writer.Close();
            }
        }
        #endregion
    }
}
