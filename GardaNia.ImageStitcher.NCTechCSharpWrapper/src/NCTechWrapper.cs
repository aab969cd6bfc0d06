/*
 * Drives a native image-stitching library through P/Invoke, holding one opaque native instance
 * handle that is created in the constructor and passed as the first argument to every native call.
 * The public methods forward options to that instance: output formats, spacing, directories, frame
 * limits, naming and cubeface settings. StitchCapture then runs processing on a data folder and
 * returns the native success flag. The code itself enforces no order between Initialise, the
 * setters and StitchCapture. Progress messages from native code reach a managed Action through a
 * delegate stored in a field, and Dispose or the finalizer frees the native instance once and
 * zeroes the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace GardaNia.ImageStitcher.NCTechCSharpWrapper
{
    public class NCTechWrapper : IDisposable
    {
        //Imports
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CreateNCTechClass", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr CreateCPPClass();

        /// <summary>
        /// Called only from Dispose(bool), and only while the handle is still non-zero.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "DisposeNCTechClass", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void DisposeCPPClass(IntPtr instance);

        /// <summary>
        /// The return is marshalled as a single byte (I1), so it matches a one-byte native bool
        /// rather than the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "InitialiseNCTechClass", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Initialise(IntPtr instance);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "IsInitialised", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsInitialised(IntPtr instance);

        /// <summary>
        /// The explicit LPStr overrides CharSet.Unicode for this parameter, so the path crosses as
        /// a narrow ANSI string, not UTF-16.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "StitchCapture", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StitchCapture(IntPtr instance, [MarshalAs(UnmanagedType.LPStr)] string path);

        /// <summary>
        /// The bool argument has no MarshalAs, so it uses the default four-byte Win32 BOOL form,
        /// unlike the one-byte bool returns above.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetCreateJpeg", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetCreateJpegs(IntPtr instance, bool createJpegs);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetJpegQuality", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetJpegQuality(IntPtr instance, int jpegQuality);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetCreatePng", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetCreatePngs(IntPtr instance, bool createPngs);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetApplyMirrorball", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetApplyMirrorball(IntPtr instance, bool applyMirrorBall);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetApplyLogo", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetApplyLogo(IntPtr instance, bool applyLogo);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetNumberParallelPanos", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetNumberParallelPanos(IntPtr instance, int numberInParallel);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetDistanceSpacing", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetDistanceSpacing(IntPtr instance, float distanceSpacing);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetImageCountSpacing", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetImageCountSpacing(IntPtr instance, int decimation);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetFastStitch", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetFastStitch(IntPtr instance, bool fastStitch);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetOutputDirectory", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetOutputDirectory(IntPtr instance, [MarshalAs(UnmanagedType.LPStr)] string folder);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetIntermediateDirectory", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetIntermediateDirectory(IntPtr instance, [MarshalAs(UnmanagedType.LPStr)] string folder);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetFramesToSkipAtStart", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetFramesToSkipAtStart(IntPtr instance, int framesToSkip);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetMaxFramesToProcess", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetMaxFramesToProcess(IntPtr instance, int framesToProcess);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetNamingConvention", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetNamingConvention(IntPtr instance, int namingConvention);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetAutoLevelling", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetAutoLevelling(IntPtr instance, bool useAutoLevelling);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetCreateCubeface", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetCreateCubeface(IntPtr instance, bool createCubeface);

        /// <summary>
        /// The managed array is passed as a pointer to its first element, and the native side
        /// learns its length only from numberOfFaces.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetCubefaceFaces", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetCubefaceFaces(IntPtr instance, int[] faces, int numberOfFaces);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetCubefaceDim", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetCubefaceDim(IntPtr instance, int dimension);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetCubefaceStrip", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetCubefaceStrip(IntPtr instance, bool asStrip);

        /// <summary>
        /// Cdecl lets native code call this delegate as a plain function pointer, and the message
        /// arrives as an ANSI string converted to a managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressReporter([MarshalAs(UnmanagedType.LPStr)] string message, int messageType, int errorCode);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetProgressReporter", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SetProgressReporter(IntPtr instance, ProgressReporter progressReporter);

        // Members

        private const string DllPath = @".\GardaNia.ImageStitcher.NCTechCPPWrapper.dll";
        /// <summary>
        /// Native instance handle shared by every method; it becomes IntPtr.Zero once Dispose(bool)
        /// has freed the instance.
        /// </summary>
        private IntPtr m_CppClass;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable, so the garbage collector cannot
        /// reclaim it while native code still holds its function pointer.
        /// </summary>
        private ProgressReporter m_ProgressReporter;

        //CTOR
        public NCTechWrapper()
        {
            // Each wrapper owns exactly one native instance, which lives until Dispose or
            // finalization.
            m_CppClass = CreateCPPClass();
        }

        //Functions
        public bool Initialise()
        {
            // Overload resolution picks the static extern Initialise(IntPtr) because of the
            // argument type, so this is a forward call, not recursion.
            return Initialise(m_CppClass);
        }

        public bool IsInitialised()
        {
            return IsInitialised(m_CppClass);
        }

        public bool StitchCapture(string dataFolder)
        {
            // The folder string is converted to ANSI by the LPStr marshalling on the import, and
            // the result is whatever flag the native call returns.
            return StitchCapture(m_CppClass, dataFolder);
        }

        public void SetCreateJPEGOption(bool createJpegs)
        {
            SetCreateJpegs(m_CppClass, createJpegs);
        }

        public void SetJpegQuality(int jpegQuality)
        {
            // The value is passed through unchanged, with no range check on the managed side.
            SetJpegQuality(m_CppClass, jpegQuality);
        }

        public void SetCreatePNGOption(bool createPngs)
        {
            SetCreatePngs(m_CppClass, createPngs);
        }

        public void SetApplyMirrorballOption(bool applyMirrorBall)
        {
            SetApplyMirrorball(m_CppClass, applyMirrorBall);
        }

        public void SetApplyLogoOption(bool applyLogo)
        {
            SetApplyLogo(m_CppClass, applyLogo);
        }

        public void SetNumberOfParallelPanos(int numberInParallel)
        {
            SetNumberParallelPanos(m_CppClass, numberInParallel);
        }

        public void SetDistanceSpacing(float distanceSpacing)
        {
            SetDistanceSpacing(m_CppClass, distanceSpacing);
        }

        public void SetImageCountSpacing(int decimation)
        {
            // The value goes to the native call as-is under the name decimation.
            SetImageCountSpacing(m_CppClass, decimation);
        }

        public void SetFastStitchOption(bool fastStitch)
        {
            SetFastStitch(m_CppClass, fastStitch);
        }

        public void SetOutputDirectory(string directory)
        {
            // Like the other directory setter, the string is marshalled as ANSI through LPStr.
            SetOutputDirectory(m_CppClass, directory);
        }

        public void SetIntermediateDirectory(string directory)
        {
            SetIntermediateDirectory(m_CppClass, directory);
        }

        public void SetFramesToSkipAtStart(int framesToSkip)
        {
            SetFramesToSkipAtStart(m_CppClass, framesToSkip);
        }
        
        public void SetMaxFramesToProcess(int framesToProcess)
        {
            SetMaxFramesToProcess(m_CppClass, framesToProcess);
        }
        
        public void SetNamingConvention(int namingFormat)
        {
            // The format is a raw int; this wrapper defines no mapping of its values.
            SetNamingConvention(m_CppClass, namingFormat);
        }

        public void SetAutoLevelOption(bool useAutoLevelling)
        {
            SetAutoLevelling(m_CppClass, useAutoLevelling);
        }

        public void SetCreateCubefacesOption(bool createCubefaces, int[] faces, bool createStrip)
        {
            // The on/off flag is always sent, but the face list and strip setting are sent only
            // when it is true.
            SetCreateCubeface(m_CppClass, createCubefaces);
            // With false, faces is never read, so null is accepted. With true and faces {0, 1, 2},
            // the native side receives a count of 3. With true and a null array, faces.Length
            // throws after the enable flag has already been sent.
            if (createCubefaces)
            {
                SetCubefaceFaces(m_CppClass, faces, faces.Length);
                SetCubefaceStrip(m_CppClass, createStrip);
            }
        }

        public void SetProgressReporter(Action<string, int, int> progressReporter)
        {
            // The Action is wrapped in the Cdecl delegate type. A later call replaces the field,
            // so the earlier delegate is no longer held by this object.
            m_ProgressReporter = new ProgressReporter(progressReporter);
            SetProgressReporter(m_CppClass, m_ProgressReporter);
        }

        #region IDisposable
        /// <summary>
        /// If Dispose is never called, the finalizer still frees the native instance, passing false
        /// because other managed objects may already be finalized.
        /// </summary>
        ~NCTechWrapper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The zero check together with the reset below ensures the native instance is released
            // at most once, however many times Dispose runs.
            if (m_CppClass != IntPtr.Zero)
            {
                DisposeCPPClass(m_CppClass);
                m_CppClass = IntPtr.Zero;
            }

            if (disposing)
            {
                // After an explicit Dispose the native instance is already freed, so the finalizer
                // is suppressed to skip a redundant pass.
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
