using GarviTor.Spatial;
using GarviTor.Utilities.ConsoleApps;
using System.Collections.Generic;

namespace GarviTor.Licensing.Utilities
{
    /// <summary>Base class for a tool that also requires a licence.
    /// 
    /// Use <see cref="IsLicensed(string, string, out string)"/> to check the licence
    /// without doing any processing.
    /// 
    /// Use <see cref="DoProcessing(string, string, ref List{PointCloudPoint}, out string)"/> to
    /// check the licence and then perform the derived class functionality.</summary>
    public abstract class LicensedProcessor
    {
        /// <summary>
        /// Set once in the constructor; every licence check this processor makes uses this info.
        /// </summary>
        private readonly ApplicationLicenceInfo m_ApplicationLicenceInfo;

        public LicensedProcessor(ApplicationLicenceInfo applicationLicenceInfo)
        {
            m_ApplicationLicenceInfo = applicationLicenceInfo;
        }

        /// <summary>Perform the licence checks without doing any processing.</summary>
        public bool IsLicensed(
            string trustedStorageFolder,
            string binaryReleaseDateString,
            out string errorMessage)
        {
            // Always runs the Flexera path through LicenceChecks. A dongle (Wibu) licence alone
            // does not satisfy this check.
            return LicenceChecks.CheckLicensing(
                        m_ApplicationLicenceInfo,
                        trustedStorageFolder,
                        binaryReleaseDateString,
                        out errorMessage);
        }

        /// <summary>This method is expected to do the derived class's purpose
        /// in altering the point cloud.</summary>
        /// <returns>Whether processing succeeded.</returns>
        /// <param name="cloudPoints">The points to process.</param>
        protected abstract bool DoProcessing(
            ref List<PointCloudPoint> cloudPoints,
            out string errorMessage);

        /// <summary>Perform the licence checks followed by the derived class's purpose.
        /// Return true if it works and false otherwise with an error message providing further info.</summary>
        public bool DoProcessing(
            string trustedStorageFolder,
            string binaryReleaseDateString,
            ref List<PointCloudPoint> cloudPoints,
            out string errorMessage)
        {
            // Assigned first so the out parameter is set on every path, including an early return.
            errorMessage = "";
            // The licence is checked before any point is touched. If this fails, cloudPoints is
            // returned unchanged.
            if (!IsLicensed(trustedStorageFolder, binaryReleaseDateString, out errorMessage))
            {
                // errorMessage still holds the licence failure text from IsLicensed.
                return false;
            }

            // Calls the protected abstract overload. The derived class's result and message are
            // passed straight back to the caller.
            return DoProcessing(ref cloudPoints, out errorMessage);
        }
    }

    /// <summary>Base class for a Console application that is licensed.</summary>
    public class LicensedConsole : ConsoleBase
    {
        /// <summary>
        /// Kept so CheckLicensing can be called at any point after construction without the caller
        /// passing the info again.
        /// </summary>
        private readonly ApplicationLicenceInfo m_ApplicationLicenceInfo;

        /// <summary>
        /// The console base takes the application title, so applicationLicenceInfo must not be null
        /// here.
        /// </summary>
        public LicensedConsole(ApplicationLicenceInfo applicationLicenceInfo)
                    :
                base(applicationLicenceInfo.ApplicationTitle)
        {
            m_ApplicationLicenceInfo = applicationLicenceInfo;
        }

        protected bool CheckLicensing(
                string trustedStorageFolder,
                string binaryReleaseDateString,
                out string errorMessage)
        {
            // Same Flexera check as LicensedProcessor.IsLicensed. The two base classes share one
            // licence rule.
            return LicenceChecks.CheckLicensing(
                        m_ApplicationLicenceInfo,
                        trustedStorageFolder,
                        binaryReleaseDateString,
                        out errorMessage);
        }
    }

    /// <summary>Base class for information about a licence format version.</summary>
    public abstract class LicenceVersionInformation
    {
        /// <summary>Top-level folder that contains all licensing data for this version.</summary>
        public string TopLevelLicenceFolder { get; private set; }

        /// <summary>Path to the text file with the UUID in it.</summary>
        public string UuidFilePath { get; set; }

        /// <summary>Indication of the licence format version - each version derive class sets this.</summary>
        public abstract LicenceFormatVersion FormatVersion { get; }

        /// <summary>The default value of the top-level licence folder.
        /// Used if no fixed one is given.</summary>
        public abstract string DefaultTopLevelLicenceFolder { get; }

        /// <summary>The folder that contains all the licence files.</summary>
        public abstract string LicenceFolderPath { get; }

        /// <summary>
        /// The constructor reads the abstract DefaultTopLevelLicenceFolder. That override runs
        /// before the derived constructor body, so it must not depend on fields set there.
        /// </summary>
        public LicenceVersionInformation(string fixedLicenceFolder)
        {
            // Both null and "" fall back to the per-version default folder. Any other value is
            // used exactly as given.
            if (string.IsNullOrEmpty(fixedLicenceFolder))
            {
                TopLevelLicenceFolder = DefaultTopLevelLicenceFolder;
            }
            else
            {
                TopLevelLicenceFolder = fixedLicenceFolder;
            }
        }

        /// <summary>Provide the host ID combining the Uuid (universally unique id) of the host
        /// with the hardware info.
        /// 
        /// This is done differently in V1 and V2, so derived classes must override it.</summary>
        public abstract string GetFullHostID(string uuid);

        #region Utilities to get hardware info

        /// <summary>Get the processor ID.</summary>
        protected static string GetProcessorID()
        {
            // Every hardware getter returns "" when WMI fails, so a host ID can be built from
            // fewer parts than expected.
            return GetSystemHardwareInfo("ProcessorId", "Win32_processor");
        }

        /// <summary>Get the machine's Universally Unique ID (UUID).</summary>
        protected static string GetSystemUuid()
        {
            return GetSystemHardwareInfo("UUID", "Win32_ComputerSystemProduct");
        }

        /// <summary>Get the motherboard's serial number.</summary>
        protected static string GetMotherboardSerialNumber()
        {
            return GetSystemHardwareInfo("SerialNumber", "Win32_BaseBoard");
        }

        /// <summary>Get a named property from the named table.
        /// 
        /// Note: this routine takes any exception and makes it a silent error returning "".</summary>
        private static string GetSystemHardwareInfo(string property, string table)
        {
            try
            {
                // The property and table names are put into the WMI query unescaped, so only the
                // fixed names from the getters above are passed in.
                var searcher = new System.Management.ManagementObjectSearcher(
                    string.Format(
                        "Select {0} From {1}", 
                        property,
                        table));
                // A WMI query can return several rows, for example one per processor socket.
                var collection = searcher.Get();
                var processorID = string.Empty;
                // Only the first row is used. On a multi-processor machine the result depends on
                // the order WMI returns the rows in.
                foreach (var result in collection)
                {
                    // A null property value throws here. The catch then turns that into "".
                    processorID = result[property].ToString();
                    // Stops after the first row. If there are no rows, the result is the empty
                    // string.
                    break;
                }

                return processorID;
            }
            catch
            {
                // Every failure is silent: a missing table, access denied, or a null value.
                // Callers cannot tell a failure apart from an empty value.
                return "";
            }
        }
        #endregion
    }

    /// <summary>Details about the V1 licence format, and derived support.</summary>
    public class V1LicenceInformation : LicenceVersionInformation
    {
        public override LicenceFormatVersion FormatVersion
        {
            get
            {
                return LicenceFormatVersion.v1;
            }
        }

        public override string DefaultTopLevelLicenceFolder
        {
            get
            {
                // This is per user (LocalApplicationData). The same machine gives each Windows
                // user a different V1 folder.
                return System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                            @"garvitor-data\config");
            }
        }

        public override string LicenceFolderPath
        {
            get
            {
                // In V1, licence files sit directly in the top-level folder, with no subfolder.
                return TopLevelLicenceFolder;
            }
        }

        public V1LicenceInformation(string fixedLicenceFolder)
                        :
                base (fixedLicenceFolder)
        {
            // Set after the base constructor has settled TopLevelLicenceFolder, so a fixed folder
            // also moves the UUID file.
            UuidFilePath = System.IO.Path.Combine(TopLevelLicenceFolder, "host_id.txt");
        }

        public override string GetFullHostID(string uuid)
        {
            // The hardware part comes first, then an underscore, then the UUID. Changing the order
            // or the separator changes every V1 host ID.
            return GetHardwareID() + "_" + uuid;
        }

        #region Utilities to get hardware info
        /// <summary>Get an undecorated string based on all hardware info to put in the V1 licence request text.</summary>
        private static string GetHardwareID()
        {
            // The order is processor, motherboard, UUID. This differs from V2, and changing it
            // invalidates existing V1 host IDs.
            return (LicenceVersionInformation.GetProcessorID() +
                    LicenceVersionInformation.GetMotherboardSerialNumber() +
                    LicenceVersionInformation.GetSystemUuid()).Replace('/', '-');
        }
        #endregion
    }

    /// <summary>Details about the V2 licence format, and derived support.</summary>
    public class V2LicenceInformation : LicenceVersionInformation
    {
        public override LicenceFormatVersion FormatVersion
        {
            get
            {
                return LicenceFormatVersion.v2;
            }
        }

        public override string DefaultTopLevelLicenceFolder
        {
            get
            {
                // This is machine-wide (CommonApplicationData). All users share one V2 licence
                // folder.
                return System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                            "GarviTor Licensing");
            }
        }

        public override string LicenceFolderPath
        {
            get
            {
                // In V2, licence files sit in a "Licences" subfolder under the top-level folder.
                return System.IO.Path.Combine(TopLevelLicenceFolder, "Licences");
            }
        }
        
        public V2LicenceInformation(string fixedLicenceFolder)
                        :
                base(fixedLicenceFolder)
        {
            // The UUID file is two levels below the top-level folder, in FLXUUID\HostID.txt.
            UuidFilePath = System.IO.Path.Combine(TopLevelLicenceFolder, @"FLXUUID\HostID.txt");
        }

        public override string GetFullHostID(string uuid)
        {
            // No separator is added. The hash is always 40 hex characters, so the UUID can be
            // recovered by removing the last 40 characters.
            return uuid + GetHashedHardwareID();
        }

        #region Utilities to get hardware info
        /// <summary>Get a fixed-length string representing the order-specific combination of
        /// all three parts of hardware info that we care about, as a hex SHA-1 hash.</summary>
        private static string GetHashedHardwareID()
        {
            // The order is processor, UUID, motherboard. This differs from V1, and any change
            // alters the hash and so every V2 host ID.
            var rawHostID = LicenceVersionInformation.GetProcessorID() +
                            LicenceVersionInformation.GetSystemUuid() +
                            LicenceVersionInformation.GetMotherboardSerialNumber();

            byte[] bytes;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // UTF-8 bytes of the joined string. If all three parts are empty, this still
                // yields a fixed hash of empty input.
                bytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawHostID));
            }

            // SHA-1 gives 20 bytes, and each byte becomes two hex characters, so the capacity is
            // 40.
            var builder = new System.Text.StringBuilder(40);
            foreach (var @byte in bytes)
            {
                // "X2" gives upper-case, zero-padded hex. For example, byte 10 becomes "0A", so
                // the length is always 40.
                builder.Append(@byte.ToString("X2"));
            }

            return builder.ToString();
        }
        #endregion
    }
}
