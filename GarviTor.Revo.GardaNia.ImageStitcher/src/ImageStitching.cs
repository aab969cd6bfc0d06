/*
 * Runs one stitching job through the native engine wrapper and turns the outcome into a bool and
 * an error message. Stitch checks the input folder and options, then creates and initialises a
 * wrapper. It copies every option onto the wrapper, sends output to the "Output" subfolder and
 * intermediate data to "temp", and then calls StitchCapture. During that call the engine calls
 * back into StitchStatusUpdater: progress text goes to the updater stored for the call, and error
 * or warning codes become text through their enum descriptions. That text is kept in
 * m_LastErrorMessage, which Stitch appends to its failure message. Both fields are overwritten at
 * the start of each Stitch call, so calls on one instance share them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using GardaNia.ImageStitcher.NCTechCSharpWrapper;
using GarviTor.General.Extensions;

namespace GarviTor.Revo.GardaNia.ImageStitcher
{
    public class ImageStitching
    {
        #region Error code enumeration
        /// <summary>
        /// Member values are matched to the code argument of error callbacks, and each Description
        /// is the prefix put directly before the engine's own message text.
        /// </summary>
        enum ErrorCode
        {
            [Description("Jpeg quality must be ")]
            JPEGQuality = 1,

            [Description("Mirror ball height must be ")]
            MirrorBallHeight = 2,

            [Description("Video frame rate must be ")]
            PreviewVideoFrameRate = 3,

            [Description("Number of threads must be ")]
            NumberParallelPanos = 4,

            [Description("Input directory does not exist: ")]
            MissingInputDirectory = 5,

            [Description("Output directory could not be created: ")]
            MissingOutputDirectory = 6,

            [Description("Intermediate directory exists or could not be created: ")]
            MissingIntermediateDirectory = 7,

            [Description("Internal error intialising stitching: ")]
            JSONError = 8,

            [Description("Files missing from capture: ")]
            InvalidInputDirectoryContents = 9,

            [Description("Error in downloaded .onctd file: ")]
            ONCTExtractError = 11,

            [Description("Missing file: ")]
            MissingFile = 12,

            [Description("Time stamp error in .onctd file: ")]
            ONCTDTimestampError = 13,

            [Description("Corrupted file detected: ")]
            FileCorruptionDetected = 14,

            [Description("Capture info files don't match: ")]
            InfoFilesDontMatch = 15,

            [Description("Legacy stitching error: ")]
            V3StitchingError = 16,

            [Description("Error with encryption key: ")]
            SuppliedKeyError = 17,

            [Description("Error with auto levelling: ")]
            Levelling = 18,

            [Description("Error in exporting individual lens images: ")]
            CubeFacing = 19,
        }
        #endregion


        #region Warning code enumeration
        /// <summary>
        /// Matched to the code argument of warning callbacks; these descriptions are whole
        /// sentences, which is why StitchStatusUpdater adds a space before the engine text.
        /// </summary>
        enum WarningCode
        {
            [Description("No intermediary processing directory supplied.")]
            EmptyIntermediateDirectoryField = 1,

            [Description("Error detected in image timestamps.")]
            V3StitchingWarning = 2,

            [Description("Information and .onctd files don't match.")]
            InfoFilesDontMatch = 3,

            [Description("Intermediate processing directory already exists.")]
            ExistingIntermediateDirectory = 4,

            [Description("Required stitch parameter not supplied.")]
            ReqiredParamUninit = 5,

            [Description("Output directory already exists.")]
            ExistingOutDirectory = 6,

            [Description("Possible corrupted file detected.")]
            FileCorruptionDetected = 7,

            [Description("Possible issue with encrypted timestamp data detected (often processing can recover from this).")]
            ONCTDTimestampWarning = 8,
        }
        #endregion


        #region File naming enumeration
        /// <summary>
        /// The integer values are passed to the engine, so the order of the members must not
        /// change.
        /// </summary>
        enum FileNamingConvention
        {
            IndexOnly,
            CameraidCaptureidFrametime,
            /// <summary>
            /// Value 2, the only member Stitch passes, and only when UtcTimeInImageFileName is
            /// true.
            /// </summary>
            CameraidCaptureidUtctime,
        }
        #endregion


        #region ProgressMessageType enumeration
        /// <summary>
        /// The numbering must match the messageType integers sent by the engine's progress
        /// callback.
        /// </summary>
        enum ProgressMessageType
        {
            /// <summary>
            /// Must stay first so that message type 0 maps to progress, with 1 as error and 2 as
            /// warning.
            /// </summary>
            Progress,
            Error,
            Warning,
        }
        #endregion


        /// <summary>
        /// Stitch and ImageFolderPath both build the output path from this name, so renaming it
        /// moves both; for example, input folder C:\cap gives C:\cap\Output.
        /// </summary>
        public static string OutputFolderName => "Output";
        public static string ImageFolderPath(string inputFolder) => Path.Combine(inputFolder, OutputFolderName);

        #region Member variables
        /// <summary>
        /// Set by each Stitch call and possibly null; only StitchStatusUpdater reads it, for
        /// progress messages.
        /// </summary>
        Action<string> m_ProgressUpdater;
        /// <summary>
        /// Keeps the most recent error or warning text of this Stitch call so it can be added to
        /// the failure message.
        /// </summary>
        string m_LastErrorMessage;
        #endregion


        #region Stitch Method
        /// <summary>
        /// Passing null also means no engine callback is registered, so a failure message from this
        /// overload carries no engine detail.
        /// </summary>
        public bool Stitch(string inputFolder, StitcherOptions options, out string errorMessage)
        {
            return Stitch(inputFolder, options, null, out errorMessage);
        }


        public bool Stitch(string inputFolder, StitcherOptions options, Action<string> progressUpdater, out string errorMessage)
        {
            errorMessage = "";
            // Stored so that StitchStatusUpdater can pass progress messages on.
            m_ProgressUpdater = progressUpdater;
            m_LastErrorMessage = null;

            if (!Directory.Exists(inputFolder))
            {
                errorMessage = "Input folder does not exist.";
                return false;
            }
            // Checked before the wrapper is created, so no engine is started for a call that
            // cannot proceed.
            if (options is null)
            {
                errorMessage = "No processing options supplied.";
                return false;
            }
            try
            {
                // The wrapper is disposed when the try block exits on any return path, and before
                // the catch block runs if something throws.
                using var wrapper = new NCTechWrapper();
                if (!wrapper.Initialise())
                {
                    errorMessage = "Cannot intialise image stitching.";
                    return false;
                }
                if (!wrapper.IsInitialised())
                {
                    errorMessage = "Image stitching not initialised.";
                    return false;
                }
                wrapper.SetCreateJPEGOption(options.CreateJpegs);
                // Options are passed on as given, with no range check in this method.
                wrapper.SetJpegQuality((int)options.JpegQuality);
                wrapper.SetCreatePNGOption(options.CreatePngs);
                wrapper.SetApplyMirrorballOption(options.AddMirrorBall);
                wrapper.SetApplyLogoOption(options.AddLogo);
                wrapper.SetNumberOfParallelPanos(options.NumberOfThreads);
                // These two are derived values: distance spacing is 0 unless distance mode is
                // chosen, and decimation is 1 unless time mode is chosen, so only one spacing rule
                // takes effect.
                wrapper.SetDistanceSpacing(options.DistanceSpacingForSDK);
                wrapper.SetImageCountSpacing(options.ImageDecimationForSDK);
                wrapper.SetFastStitchOption(options.UseFastStitch);
                // If this is false, no convention is set and the engine uses its own default.
                if (options.UtcTimeInImageFileName)
                {
                    wrapper.SetNamingConvention((int)FileNamingConvention.CameraidCaptureidUtctime);
                }
                wrapper.SetOutputDirectory(Path.Combine(inputFolder, OutputFolderName));
                // The intermediate folder is fixed as "temp" inside the input folder.
                wrapper.SetIntermediateDirectory(Path.Combine(inputFolder, "temp"));
                wrapper.SetFramesToSkipAtStart((int)options.FramesSkippedAtStart);
                wrapper.SetAutoLevelOption(options.UseAutoLevel);
                // Lens enum values are sent as ints in list order; an empty list sends an empty
                // array, and a null list throws and is reported through the catch.
                wrapper.SetCreateCubefacesOption(options.CreateLensImages,
                                                 options.Lenses.Select(x => (int)x).ToArray(),
                                                 options.CreateLensImagesStrip);
                // The callback is only registered when a progress updater is supplied, so with no
                // updater, engine errors and warnings are not recorded in m_LastErrorMessage.
                if (progressUpdater != null)
                {
                    wrapper.SetProgressReporter(StitchStatusUpdater);
                }
                // Callbacks to StitchStatusUpdater arrive during this call, and each error or
                // warning replaces the stored text, so a warning after an error leaves only the
                // warning.
                var success = wrapper.StitchCapture(inputFolder);
                if (!success)
                {
                    errorMessage = "Error with stitching.";
                    if (!string.IsNullOrEmpty(m_LastErrorMessage))
                    {
                        // The two parts are joined with a space, for example "Error with
                        // stitching. Missing file: " followed by the engine text.
                        errorMessage += " " + m_LastErrorMessage;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                // Exceptions from any wrapper call, including Initialise, become a false return
                // carrying the exception message, so nothing is thrown to the caller.
                errorMessage = "Error with stitching: " + e.Message;
                return false;
            }
            return true;
        }
        #endregion


        #region StitchStatusUpdater Method
        /// <summary>
        /// Engine callback. Errors and warnings are only recorded and never passed to the updater;
        /// an unknown message type is ignored.
        /// </summary>
        public void StitchStatusUpdater(string message, int messageType, int code)
        {
            // An int with no matching member falls through every case, so nothing is recorded or
            // reported for it.
            switch ((ProgressMessageType)messageType)
            {
                case ProgressMessageType.Error:
                    // Error descriptions already end with a space or colon, so no separator is
                    // added. Warnings need one.
                    m_LastErrorMessage = ((ErrorCode)code).Description() + message;
                    break;

                case ProgressMessageType.Warning:
                    // For example, code 4 gives "Intermediate processing directory already exists.
                    // " followed by the engine text.
                    m_LastErrorMessage = ((WarningCode)code).Description() + " " + message;
                    break;

                case ProgressMessageType.Progress:
                    // Progress text is forwarded unchanged and is not stored, so it never appears
                    // in a failure message.
                    m_ProgressUpdater?.Invoke(message);
                    break;
            }
        }
        #endregion
    }
}
