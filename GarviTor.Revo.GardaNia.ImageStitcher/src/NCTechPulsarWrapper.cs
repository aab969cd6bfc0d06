using System.Runtime.InteropServices;

namespace GarviTor.Revo.GardaNia.ImageStitcher
{
    // ReSharper disable InconsistentNaming

    // ReSharper disable once InconsistentNaming
    public static class NCTechPulsarWrapper
    {
        /// <summary>
        /// Relative path, so where the library loads from depends on how the process resolves it.
        /// </summary>
        private const string DllPath = @".\NCTech DLLs\V3Stitching.dll";

        #region Externs

        /// <summary>
        /// These externs only set native state. Configure them before ExtractAndStitch, which runs
        /// the stitch using whatever was set.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "initialise", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void Initialise();

        [DllImport(DllPath, EntryPoint = "createJPEG", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetCreateJPEGOption(bool createJpeg);

        [DllImport(DllPath, EntryPoint = "createPNG", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetCreatePNGOption(bool createPng);

        [DllImport(DllPath, EntryPoint = "createCAMMVideo", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetCreateCammVideoOption(bool createCammVideo);

        [DllImport(DllPath, EntryPoint = "createNonCAMMVideo", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetCreateNonCammVideoOption(bool createNonCammVideo);

        [DllImport(DllPath, EntryPoint = "applyMirrorball", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetApplyMirrorballOption(bool applyMirrorball);

        [DllImport(DllPath, EntryPoint = "applyLogo", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetApplyLogoOption(bool applyLogo);

        /// <summary>
        /// The string is marshalled as an ANSI LPStr, which overrides the CharSet.Unicode on the
        /// attribute. Characters outside the ANSI code page may not reach the library intact. The
        /// same applies to every LPStr parameter below.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "setLogoFilenames", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetLogoFilePath([MarshalAs(UnmanagedType.LPStr)]string logoFilePath);

        /// <summary>
        /// The thread count is passed as a char, not an int.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "setNumberThreads", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetNumberOfThreads(char numberOfThreads);

        /// <summary>
        /// The bool selects the drop type and the float gives the amount. How the library reads the
        /// two together is defined natively.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "setFrameDropInSoftware", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetFrameDropInSoftware(bool dropType, float dropAmount);

        /// <summary>
        /// Init call to setup the Fast Stitch rule for filenames
        /// true - fast stitch rules used passed to filenames (1 for _thumbnail and 4 for _fast001 for example)
        /// false - no rule so the multicore stitching filenames are used (01 for _thumbnail and no rule for _fast)
        /// </summary>
        /// <param name="useFastStitch"></param>
        [DllImport(DllPath, EntryPoint = "setFastStitch", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetFastStitchOption(bool useFastStitch);

        /// <summary>
        /// Data, destination and intermediate directories are separate settings. Each must be
        /// supplied on its own.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "setDataDirectory", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetDataDirectory([MarshalAs(UnmanagedType.LPStr)]string dataDirectory);

        [DllImport(DllPath, EntryPoint = "setJpegQuality", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetJpegQuality(uint jpegQuality);

        /// <summary>
        /// Unsigned, so a negative frame count cannot be passed.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "setSkippedFramesAtStart", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetSkippedFramesAtStart(uint skippedFramesAtStart);

        [DllImport(DllPath, EntryPoint = "setDestDirectory", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetDestinationDirectory([MarshalAs(UnmanagedType.LPStr)]string destinationDirectory);

        [DllImport(DllPath, EntryPoint = "setIntermediateDirectory", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetIntermediateDirectory([MarshalAs(UnmanagedType.LPStr)]string intermediateDirectory);

        /// <summary>
        /// Runs extraction and stitching with the options set above. The meaning of the returned
        /// int is defined by the native library. Progress can be followed through
        /// StitchProgressUpdater watching the progress*.log files.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "extractAndStitch", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int ExtractAndStitch();

        /// <summary>
        /// Causes Fast Stitch to use an EQR Re ORientate algorithm when true - Default is true if not set
        /// </summary>
        [DllImport(DllPath, EntryPoint = "setEqrReorientateFlag", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SetAutoLevelOption(bool useAutoLevel);

        /// <summary>
        /// Supply the Zebedee Public Private Key Pair to the Stitcher to encode into Geo data
        /// This is a pair that the Decompressor also instinctively uses that contains the Platform ID as part of the geo data
        /// </summary>
        [DllImport(DllPath, EntryPoint = "supplyBase64PublicPrivateKeyPair", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void SupplyPublicPrivateKeyPair([MarshalAs(UnmanagedType.LPStr)]string publicKey, [MarshalAs(UnmanagedType.LPStr)]string privateKey);

        /// <summary>
        /// Clear the current supply of Zebedee Public Private Key Pairs
        /// </summary>
        [DllImport(DllPath, EntryPoint = "clearBase64PublicPrivateKeyPairs", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern void ClearPublicPrivateKeyPairs();

        /// <summary>
        /// Returns the native library version as a float, for example to report which stitcher is
        /// loaded.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "getVersionNumber", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern float GetVersionNumber();

        #endregion

    }
}
