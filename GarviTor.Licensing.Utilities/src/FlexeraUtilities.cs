/*
 * Wraps the FlxDotNetClient licensing library so the application can activate, check and
 * deactivate device licences. A single ILicensing object is built lazily by CreateLicensingObject
 * and then cached. Building it reads or creates a versioned host ID file, settles the licence
 * folder and creates the trusted source folder, so the licence folder must be chosen before the
 * first licensing call. Activation and deactivation run offline, by writing request files and
 * reading response files, or online, by sending request bytes to m_ServerURL and processing the
 * reply. Maintenance limits come from notice JSON, year.month feature versions or related hub
 * update features, compared against a caller date or the assembly's PE build time.
 */
using FlxDotNetClient;
using GarviTor.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GarviTor.Licensing.Utilities
{
    public class FlexeraUtilities
    {
        #region Local Data Types

        /// <summary>
        /// Mirrors the COFF file header of a PE image field by field, in on-disk order, 20 bytes in
        /// all. GetBuildDateTime marshals raw file bytes straight into this struct, so the field
        /// order and sizes must not change. Only TimeDateStamp is used.
        /// </summary>
        private struct ImageFileHeader
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }

        /// <summary>
        /// Units accepted in a notice's maintenance_duration_type value. Invalid stands for any
        /// text MaintenanceDurationTypeFromString does not recognise, and FromFeature then leaves
        /// the maintenance end Infinite.
        /// </summary>
        private enum MaintenanceDurationType
        {
            Days,
            Weeks,
            Months,
            Years,
            Invalid
        }

        /// <summary>
        /// Date means the maintenance end is EndDate. Infinite means there is no end, and the
        /// release-date comparison in IsFeatureVersionLicensedV2 is skipped.
        /// </summary>
        public enum MaintenanceEndType
        {
            Date,
            Infinite
        }

        /// <summary>
        /// Defaults to Infinite with EndDate at DateTime's default value, so callers must check
        /// EndType before trusting EndDate.
        /// </summary>
        public class MaintenanceEndInfo
        {
            public MaintenanceEndType EndType { get; set; } = MaintenanceEndType.Infinite;
            public DateTime EndDate { get; set; }

            /// <summary>
            /// Formats as four-digit year, two-digit month and two-digit day joined by hyphens,
            /// e.g. day 5 of month 3 of year Y gives "Y-03-05"; this is used in the release error
            /// message.
            /// </summary>
            public string EndDateString => EndDate.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Holds fields parsed from a feature's Notice text. The private constructor means
        /// instances come only from FromFeature, and every string starts empty rather than null, so
        /// callers can test Length without null checks.
        /// </summary>
        public class FnoNoticeData
        {
            public string Json { get; set; } = "";
            public string EntitlementId { get; set; } = "";
            public string ActivationId { get; set; } = "";
            public string ProductName { get; set; } = "";
            public string SoldToId { get; set; } = "";
            public string SoldToName { get; set; } = "";

            public MaintenanceEndInfo MaintenanceEndInfo { get; set; } = new MaintenanceEndInfo();

            private FnoNoticeData() { }

            public static FnoNoticeData FromFeature(IFeature feature)
            {
                // A null or empty Notice gives all-empty fields and an Infinite maintenance end,
                // so such a feature never blocks a release by date.
                if (string.IsNullOrEmpty(feature.Notice))
                    return new FnoNoticeData();

                var noticeData = new FnoNoticeData();

                // The notice holds bare JSON members without braces; wrapping them makes a JSON
                // object, e.g. "sold_to_id":"S1" becomes {"sold_to_id":"S1"}.
                var json = $"{{{feature.Notice}}}";

                try
                {
                    // Any exception from here down jumps to the empty catch, and the object is
                    // returned with only the fields assigned before the failure. A parse failure
                    // in this line therefore leaves every field at its default.
                    var dataMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

                    noticeData.EntitlementId = LoadStringFromMap(dataMap, "entitlement_id");
                    noticeData.ActivationId = LoadStringFromMap(dataMap, "activation_id");
                    noticeData.ProductName = LoadStringFromMap(dataMap, "product_name");
                    noticeData.SoldToId = LoadStringFromMap(dataMap, "sold_to_id");
                    noticeData.SoldToName = LoadStringFromMap(dataMap, "sold_to_name");

                    var maintenanceDate = LoadStringFromMap(dataMap, "maintenance_date");
                    var maintenanceDurationType = LoadStringFromMap(dataMap, "maintenance_duration_type");
                    var maintenanceDurationUnits = LoadStringFromMap(dataMap, "maintenance_duration_units");

                    // Reset explicitly so that a missing or unparsable date and a missing or
                    // invalid duration all leave the end open-ended.
                    noticeData.MaintenanceEndInfo.EndType = MaintenanceEndType.Infinite;

                    DateTime endDate = new DateTime();

                    // An explicit maintenance_date wins over any duration. DateTime.TryParse
                    // without a format provider uses the current culture, so which date texts are
                    // accepted depends on the machine's settings.
                    if (maintenanceDate.Length > 0 && DateTime.TryParse(maintenanceDate, out endDate))
                    {
                        noticeData.MaintenanceEndInfo.EndType = MaintenanceEndType.Date;
                        noticeData.MaintenanceEndInfo.EndDate = endDate;
                    }
                    else
                    {
                        // Both duration fields must be present; if either is missing the end stays
                        // Infinite.
                        if (maintenanceDurationType.Length > 0 && maintenanceDurationUnits.Length > 0)
                        {
                            var valueOk = Int32.TryParse(maintenanceDurationUnits, out int durationValue);
                            var maintenanceDurationType1 = MaintenanceDurationTypeFromString(maintenanceDurationType);
                            // Rejects unknown units, non-integer text and negative counts. Zero is
                            // accepted and gives an end equal to the feature's start date.
                            if (maintenanceDurationType1 != MaintenanceDurationType.Invalid && valueOk && durationValue >= 0)
                            {
                                // Without a feature StartDate there is nothing to add the duration
                                // to, so the end stays Infinite even when the duration itself is
                                // valid.
                                if (feature.StartDate.HasValue)
                                {
                                    noticeData.MaintenanceEndInfo.EndType = MaintenanceEndType.Date;
                                    var startDate = feature.StartDate.Value;
                                    switch (maintenanceDurationType1)
                                    {
                                        case MaintenanceDurationType.Days:
                                            noticeData.MaintenanceEndInfo.EndDate = startDate.AddDays(durationValue);
                                            break;
                                        case MaintenanceDurationType.Weeks:
                                            // Weeks are turned into days, e.g. units "3" adds 21
                                            // days to the start date.
                                            noticeData.MaintenanceEndInfo.EndDate = startDate.AddDays(durationValue * 7);
                                            break;
                                        case MaintenanceDurationType.Months:
                                            // AddMonths clamps to the last day of the target
                                            // month, e.g. a start on the 31st plus one month into
                                            // a 30-day month ends on the 30th.
                                            noticeData.MaintenanceEndInfo.EndDate = startDate.AddMonths(durationValue);
                                            break;
                                        case MaintenanceDurationType.Years:
                                            noticeData.MaintenanceEndInfo.EndDate = startDate.AddYears(durationValue);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                return noticeData;
            }

            /// <summary>
            /// Absent keys give an empty string, which the Length checks in FromFeature treat as
            /// "not supplied".
            /// </summary>
            private static string LoadStringFromMap(Dictionary<string, string> map, string key)
            {
                if (map.ContainsKey(key))
                    return map[key];

                return "";
            }
        }


        /// <summary>
        /// Matching is exact and case-sensitive: "days" gives Days, but "Days" or " days" gives
        /// Invalid.
        /// </summary>
        private static MaintenanceDurationType MaintenanceDurationTypeFromString(string value)
        {
            if (value == "days")
                return MaintenanceDurationType.Days;
            else if (value == "weeks")
                return MaintenanceDurationType.Weeks;
            else if (value == "months")
                return MaintenanceDurationType.Months;
            else if (value == "years")
                return MaintenanceDurationType.Years;

            return MaintenanceDurationType.Invalid;
        }

        /// <summary>
        /// Progress marker for online deactivation: the request step always comes first, and the
        /// confirmation step follows only when the server's reply to the request asks for one.
        /// </summary>
        public enum DeactivationProcessSteps
        {
            AttemptDeactivationRequest,
            AttemptDeactivationConfirmation
        }
        #endregion

        #region Private Data
        /// <summary>
        /// Identity bytes chosen in the constructor from the server type and anchoring; handed to
        /// LicensingFactory when the licensing object is built.
        /// </summary>
        private readonly byte[] m_IdentityData;
        /// <summary>
        /// Endpoint for online activation and deactivation; CommFactory.Create receives it on each
        /// online attempt.
        /// </summary>
        private readonly string m_ServerURL;
        private readonly LicensingType m_LicensingType;

        /// <summary>
        /// Created lazily by CreateLicensingObject and reused for the lifetime of this instance.
        /// While it is null, every licensing method tries to build it first and fails with
        /// errorMessage if it cannot.
        /// </summary>
        private ILicensing m_Licensing;
        /// <summary>
        /// Base folder for building version information objects. It only matters before
        /// m_LicenceVersionInformation is first set; a versioned host ID file can also overwrite
        /// it.
        /// </summary>
        private string m_FixedLicenceFolder;
        /// <summary>
        /// Null until a host ID file has been read or created. Once set, LicensingFolder reports
        /// its top-level folder and the trusted source path comes from it.
        /// </summary>
        private LicenceVersionInformation m_LicenceVersionInformation;
        /// <summary>
        /// GUID text without any version prefix, filled in by ReadUuidFile or by a newly generated
        /// GUID, and used to build the full host ID.
        /// </summary>
        private string m_HostIDUuidFromFile = "";

        private static readonly string s_InvalidReadFile = "Unable to find file {0}";
        private static readonly string s_ReadIOError = "Unable to read data from file {0}";
        private static readonly string s_AccessError = "Unable to access file {0}";
        private static readonly string s_InvalidWriteFile = "Unable to open file {0}";
        private static readonly string s_WriteIOError = "Unable to write data to file {0}";
        private static readonly string s_hubFeatureName = "hub";
        private static readonly int s_WarnIfExpiryWithinThisManyDays = 14; // Warn user if expiry in this many days
        /// <summary>
        /// Acquisition counts at or above this value are treated as uncounted, which gives
        /// unlimited hub update months in GetHubMaintenanceExpiry.
        /// </summary>
        private static readonly int s_UncountedValue = int.MaxValue;
        private static readonly string s_VersionSeparator = ":";
        /// <summary>
        /// Matches a leading 'v', any run of digits (possibly none) and a colon, e.g. "v2:..." or
        /// "v:...". UuidHasValidVersion then narrows the match to the listed version numbers.
        /// </summary>
        private static readonly string s_HostIDUuidVersionVerificationRegex = "^[v]\\d*[:].*";
        /// <summary>
        /// Formatted with each entry of s_ValidUuidHostVersions to build the accepted prefixes
        /// "v1:" and "v2:".
        /// </summary>
        private static readonly string s_HostIDUuidVersionIdentifierString = "v{0}:";
        private static readonly IList<int> s_ValidUuidHostVersions = new List<int>() { 1, 2 };
        /// <summary>
        /// Format used when no host ID file exists and a new one has to be created.
        /// </summary>
        private static readonly LicenceFormatVersion s_NewestLicenceFormatVersion = LicenceFormatVersion.v2;

        /// <summary>
        /// Per-user file under the local application data folder. Its first line holds the licence
        /// folder the user chose.
        /// </summary>
        private static readonly string s_FileContainingUserSetLicenceFolder =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "garvitor-info", "UserSetLicenceFolder.txt");

        #endregion

        #region Public Properties
        public string CustomerPortalURL { get; }

        /// <summary>
        /// Once a host ID file has established version information, that object's top-level folder
        /// is reported in place of m_FixedLicenceFolder.
        /// </summary>
        public string LicensingFolder
        {
            get
            {
                if (m_LicenceVersionInformation != null)
                    return m_LicenceVersionInformation.TopLevelLicenceFolder;

                return m_FixedLicenceFolder;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor used when licensing on FlexeraDevice
        /// </summary>
        /// <param name="licensingType">Which licensing server, type of licencing, and anchoring to use</param>
        public FlexeraUtilities(LicensingType licensingType)
        {
            // The server type selects the endpoint and portal URLs, and the anchoring selects one
            // of three identity data sets for that server. An unknown anchoring throws
            // ArgumentException. A server type matching neither case leaves m_ServerURL,
            // CustomerPortalURL and m_IdentityData null.
            m_LicensingType = licensingType;
            switch (licensingType.ServerType)
            {
                case LicensingType.FNOServerTypes.UAT:
                    m_ServerURL = "https://licensing-uat.example/flexnet/deviceservices";
                    CustomerPortalURL = "https://licensing-uat.example/flexnet/operationsportal";
                    switch (licensingType.Anchoring)
                    {
                        case LicensingType.SecureAnchoringTypes.None:
                            m_IdentityData = GarviTor.Licensing.IdentityData.TestIdentityClient.IdentityData;
                            break;
                        case LicensingType.SecureAnchoringTypes.Full:
                            m_IdentityData = GarviTor.Licensing.IdentityData.TestIdentityClientSecure.IdentityData;
                            break;
                        case LicensingType.SecureAnchoringTypes.Reduced:
                            m_IdentityData = GarviTor.Licensing.IdentityData.TestIdentityClientSecureLite.IdentityData;
                            break;
                        default:
                            throw new ArgumentException("Unrecognised secure anchoring type.");
                    }
                    break;

                case LicensingType.FNOServerTypes.Production:
                    m_ServerURL = "https://licensing.example/flexnet/deviceservices";
                    CustomerPortalURL = "https://licensing.example/flexnet/operationsportal";
                    switch (licensingType.Anchoring)
                    {
                        case LicensingType.SecureAnchoringTypes.None:
                            m_IdentityData = GarviTor.Licensing.IdentityData.ProductionIdentityClient.IdentityData;
                            break;
                        case LicensingType.SecureAnchoringTypes.Full:
                            m_IdentityData = GarviTor.Licensing.IdentityData.ProductionIdentityClientSecure.IdentityData;
                            break;
                        case LicensingType.SecureAnchoringTypes.Reduced:
                            m_IdentityData = GarviTor.Licensing.IdentityData.ProductionIdentityClientSecureLite.IdentityData;
                            break;
                        default:
                            throw new ArgumentException("Unrecognised secure anchoring type.");
                    }
                    break;
            }
        }
        #endregion

        #region Set Licensing Folder Methods

        /// <summary>
        /// Sets the current Licensing folder if a new one has been saved to file.
        /// This method should be called by Hub, before other classes are instantiated.
        /// It uses internal methods to avoid depending on Hub garvitor.folder.util.
        /// </summary>
        public void SetLicenceFolderFromFileIfExists()
        {
            // Does nothing when the file is missing. It must run before the first licensing call,
            // because m_FixedLicenceFolder is only read when version information is first created.
            if (File.Exists(s_FileContainingUserSetLicenceFolder))
            {
                using (StreamReader streamReader = new StreamReader(s_FileContainingUserSetLicenceFolder))
                {
                    // Only the first line is used. An empty file gives a null line, which
                    // Directory.Exists reports as false, so the folder stays unchanged; a folder
                    // that no longer exists is ignored in the same way.
                    string savedLicenceFolder = streamReader.ReadLine();
                    if (Directory.Exists(savedLicenceFolder))
                        m_FixedLicenceFolder = savedLicenceFolder;
                }
            }
        }

        /// <summary>
        /// Sets the directory to contain the Trusted Source sub-folder used for storing licence data.
        /// </summary>
        /// <param name="licensingFolderName">Full path to directory</param>
        public void SetAndStoreLicenceFolder(string licensingFolderName)
        {
            // Updates the in-memory folder first, then persists it so that
            // SetLicenceFolderFromFileIfExists restores it in a later session. File errors
            // propagate to the caller.
            m_FixedLicenceFolder = licensingFolderName;
            // Make sure licence folder is started (no exception so no need to check if folder exists): 
            Directory.CreateDirectory(Path.GetDirectoryName(s_FileContainingUserSetLicenceFolder));
            // Replaces any earlier saved folder. The path is written as given, without checking
            // that it exists.
            File.WriteAllText(s_FileContainingUserSetLicenceFolder, licensingFolderName);
        }

        /// <summary>
        /// Stores a licence folder for immediate use (does not use or store to file)
        /// </summary>
        /// <param name="licensingFolderName"></param>
        public void SetFixedLicenceFolder(string licensingFolderName)
        {
            // Only affects version information created after this call. An existing licensing
            // object keeps the folder it was built with.
            m_FixedLicenceFolder = licensingFolderName;
        }
        #endregion

        #region Licensing Public Methods

        /// <summary>
        /// Initialises licensing ready for activation requests and looking for a valid (non expired, in-date) feature licence
        /// </summary>
        public bool InitialiseLicensing(out string errorMessage)
        {
            // Returns true at once whenever m_Licensing already exists, whichever method created
            // it. The trusted storage source and the clock check below therefore run only in the
            // call that builds the object here.
            errorMessage = "";
            if (m_Licensing != null)
                return true;

            try
            {
                // Reads the host ID file and the licence folder. On any failure m_Licensing stays
                // null and errorMessage says why; the fallback text covers a failure that set no
                // message.
                CreateLicensingObject(out errorMessage);
                if (m_Licensing == null)
                {
                    if (string.IsNullOrEmpty(errorMessage))
                        errorMessage = "Licensing could not be initialised.";
                    return false;
                }

                // Registers trusted storage as a licence source before the clock check and before
                // any feature query, so that stored licences are visible.
                m_Licensing.LicenseManager.AddTrustedStorageLicenseSource();

                // Failure of the windback check returns false with the check's message in
                // errorMessage.
                if (!ClockWindbackCheck(m_Licensing, out errorMessage))
                    return false;

                return true;
            }
            catch (PublicLicensingException e)
            {
                // Library exceptions have their message trimmed to the core sentence by
                // ExtractInfoFromExceptionMessage before being prefixed.
                errorMessage = "Licence error. " + ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Licence error. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks to valid feature licences (non expired, in-date).
        /// </summary>
        public bool IsFeatureVersionLicensedV2(string featureName, string featureVersion, string compiledReleaseDateString,
            out string errorMessage, out string nearlyExpiredMessage)
        {
            errorMessage = "";
            nearlyExpiredMessage = "";
            // A feature name is required. An empty version becomes "0.0", which the version filter
            // below treats as "any version".
            if (string.IsNullOrEmpty(featureName))
            {
                errorMessage = "No feature name specified.";
                return false;
            }

            if (string.IsNullOrEmpty(featureVersion))
                featureVersion = "0.0";

            bool haveReleaseDate = false;
            DateTime compiledReleaseDate = new DateTime();
            // A missing or unparsable release date turns the maintenance check off entirely
            // instead of failing the call.
            if (!string.IsNullOrEmpty(compiledReleaseDateString))
                haveReleaseDate = DateTime.TryParse(compiledReleaseDateString, out compiledReleaseDate);

            if (!InitialiseLicensing(out errorMessage))
                return false;

            try
            {
                // Keeps features that CanBeAcquired accepts and whose name equals featureName
                // under ordinal, case-sensitive string equality.
                var filteredFeatures = m_Licensing.LicenseManager.GetFeatureCollection()
                    .Where(f => f.CanBeAcquired())
                    .Where(f => f.Name == featureName);

                if (filteredFeatures == null || filteredFeatures.Count() <= 0)
                {
                    errorMessage = "No valid licence found for the specified feature.";
                    return false;
                }

                if (featureVersion != "0.0")
                {
                    // Both sides are normalised before comparing, so "2.3" and "2.03" match, while
                    // "2.3" and "2.30" do not (minor 3 against minor 30).
                    filteredFeatures = filteredFeatures.Where(f => ConvertVersionToComparableString(f.Version) == ConvertVersionToComparableString(featureVersion));
                    if (filteredFeatures == null || filteredFeatures.Count() <= 0)
                    {
                        errorMessage = "No valid licence found for the specified feature version.";
                        return false;
                    }
                }

                if (haveReleaseDate)
                {
                    // Each remaining feature contributes its notice-derived maintenance end; a
                    // feature without a notice counts as Infinite.
                    List<MaintenanceEndInfo> maintenanceEndInfoList = new List<MaintenanceEndInfo>();
                    foreach (IFeature feature in filteredFeatures)
                    {
                        FnoNoticeData noticeData = FnoNoticeData.FromFeature(feature);
                        maintenanceEndInfoList.Add(noticeData.MaintenanceEndInfo);
                    }
                    // GetBestMaintenanceEndInfo returns false only for an empty list.
                    if (!GetBestMaintenanceEndInfo(maintenanceEndInfoList, out MaintenanceEndInfo bestMaintenanceEndInfo))
                    {
                        errorMessage = "Unable to extract maintenance data from licence.";
                        return false;
                    }

                    // Fails only when the most generous maintenance end is a date earlier than the
                    // release date. For example, an end on the 1st of a month with a release on
                    // the 2nd fails, while an Infinite end always passes.
                    if (bestMaintenanceEndInfo.EndType == MaintenanceEndType.Date
                        && bestMaintenanceEndInfo.EndDate < compiledReleaseDate)
                    {
                        errorMessage = string.Format("The current release is not permitted by this licence (binary release date: {0}, licence maintenance date: {1}).",
                            compiledReleaseDateString, bestMaintenanceEndInfo.EndDateString);
                        return false;
                    }
                }

                // The nearly-expired check only fills nearlyExpiredMessage; it never changes the
                // true result.
                CheckForNearlyExpired(m_Licensing, new LicensedFeature(featureName, "", featureVersion), out nearlyExpiredMessage);
                return true;
            }
            catch (PublicLicensingException e)
            {
                errorMessage = "Licence check failed. " + ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Licence check failed. " + ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Picks the most permissive end. Any Infinite entry wins at once; otherwise the latest
        /// EndDate wins. Ends on days 10 and 20 of the same month give 20, and adding an Infinite
        /// entry anywhere in the list gives Infinite.
        /// </summary>
        private bool GetBestMaintenanceEndInfo(List<MaintenanceEndInfo> maintenanceEndInfoList, out MaintenanceEndInfo bestMaintenanceEndInfo)
        {
            // Starts as an Infinite default so the out value is defined even when false is
            // returned.
            bestMaintenanceEndInfo = new MaintenanceEndInfo();

            if (maintenanceEndInfoList.Count <= 0)
                return false;

            bestMaintenanceEndInfo = maintenanceEndInfoList[0];

            if (bestMaintenanceEndInfo.EndType == MaintenanceEndType.Infinite)
                return true;

            for (int iEndInfo = 1; iEndInfo < maintenanceEndInfoList.Count; iEndInfo++)
            {
                var endInfo = maintenanceEndInfoList[iEndInfo];
                if (endInfo.EndType == MaintenanceEndType.Infinite)
                {
                    bestMaintenanceEndInfo = endInfo;
                    return true;
                }

                if (endInfo.EndDate > bestMaintenanceEndInfo.EndDate)
                    bestMaintenanceEndInfo = endInfo;                
            }

            return true;
        }

        /// <summary>
        /// Checks that some feature with the correct Name and Version is licensed.
        /// </summary>
        /// <param name="requestedFeature">Required Feature</param>
        public bool IsFeatureVersionLicensed(LicensedFeature requestedFeature, out string errorMessage,
            out string nearlyExpiredMessage)
        {
            errorMessage = string.Empty;
            nearlyExpiredMessage = string.Empty;
            if (!InitialiseLicensing(out errorMessage))
                return false;

            try
            {
                // Only features that can be acquired now and whose name equals FeatureCode are
                // considered. A null or empty requested Version accepts any version.
                var filteredFeatures = m_Licensing.LicenseManager
                    .GetFeatureCollection()
                    .Where(f => f.CanBeAcquired())
                    .Where(f => f.Name == requestedFeature.FeatureCode);

                if (filteredFeatures != null && !string.IsNullOrEmpty(requestedFeature.Version))
                {
                    filteredFeatures = filteredFeatures.Where(f => ConvertVersionToComparableString(f.Version)
                        == ConvertVersionToComparableString(requestedFeature.Version));
                }

                if (filteredFeatures == null || filteredFeatures.Count() < 1)
                {
                    errorMessage = "No valid licence found for the required feature.";
                    return false;
                }

                CheckForNearlyExpired(m_Licensing, requestedFeature, out nearlyExpiredMessage);
                return true;
            }
            catch (PublicLicensingException e)
            {
                errorMessage = "Licence check failed. " + ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Licence check failed. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks that some feature with the latest version number is licensed and that within maintenance period
        /// </summary>
        /// <param name="requestedFeature">Required Feature</param>
        /// <param name="errorMessage">Out: Info about failure</param>
        /// <param name="nearlyExpiredMessage">Info about imminent licence expiry</param>
        public bool IsFeatureWithinMaintenancePeriod(LicensedFeature requestedFeature, DateTime? softwareCreationDate,
            Assembly applicationAssembly, out string errorMessage, out string nearlyExpiredMessage)
        {
            errorMessage = string.Empty;
            nearlyExpiredMessage = string.Empty;
            if (!InitialiseLicensing(out errorMessage))
                return false;

            try
            {
                ILicense licence = null;

                // Finds the highest normalised version held for this feature. It returns null when
                // the feature is absent or the query throws, and in that case the licence is
                // acquired without a version.
                string featureVersionNumber = GetNewestVersionNumber(m_Licensing, requestedFeature);
                if (string.IsNullOrEmpty(featureVersionNumber))
                    licence = m_Licensing.LicenseManager.Acquire(requestedFeature.FeatureCode);
                else
                    licence = m_Licensing.LicenseManager.Acquire(requestedFeature.FeatureCode, featureVersionNumber);

                // The version is read before the licence is returned, so the licence is held only
                // long enough to learn which version was granted.
                string licenceVersionNumber = licence.Version;
                licence.ReturnLicense();

                DateTime featureExpiry;
                // The version encodes the maintenance end as year.month: major Y and minor 6 give
                // 30 June of year Y at 23:59:59.
                if (!GetDateFromVersionNumber(licenceVersionNumber, out featureExpiry, out errorMessage))
                    return false;

                // A caller-supplied creation date takes precedence; otherwise the build time from
                // the assembly's PE header is used. A build later than the expiry fails; an equal
                // time passes.
                if ((softwareCreationDate ?? GetBuildDateTime(applicationAssembly)) > featureExpiry)
                {
                    errorMessage = string.Format("Licence not valid for this version. Maintenance period expired on {0}.",
                        featureExpiry.ToLongDateString());
                    return false;
                }

                CheckForNearlyExpired(m_Licensing, requestedFeature, out nearlyExpiredMessage);
                return true;
            }
            catch (PublicLicensingException e)
            {
                errorMessage = "Licence check failed. " + ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Licence check failed. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks that the current feature is licensed and that within maintenance period of applicable hub feature
        /// </summary>
        /// <param name="requestedFeature">Required Feature</param>
        /// <param name="errorMessage">Out: Info about failure</param>
        /// <param name="nearlyExpiredMessage">Info about imminent licence expiry</param>
        public bool IsFeatureLicensedInHub(LicensedFeature requestedFeature, DateTime? softwareCreationDate,
            Assembly applicationAssembly, out string errorMessage, out string nearlyExpiredMessage)
        {
            errorMessage = string.Empty;
            nearlyExpiredMessage = string.Empty;
            if (!InitialiseLicensing(out errorMessage))
                return false;

            try
            {
                // All acquirable features are grouped by TrimmedVendorString(). A group counts
                // only if it holds both the requested feature and a "hub" feature, and each
                // qualifying group's hub maintenance end is judged on its own.
                var allFeatures = m_Licensing.LicenseManager
                .GetFeatureCollection()
                .Where(f => f.CanBeAcquired());

                // Latest hub maintenance end seen, kept for the failure message; MinValue means no
                // group produced an end.
                DateTime maxDateFound = DateTime.MinValue;

                foreach (var pp in allFeatures.GroupBy(f => f.TrimmedVendorString()))
                {
                    var applicationHasLicence = pp.Where(f => f.Name == requestedFeature.FeatureCode);

                    if (applicationHasLicence != null && applicationHasLicence.Count() >= 1)
                    {
                        var hubFeaturesLicensed = pp.Where(f => f.Name == s_hubFeatureName);
                        DateTime hubMaintenanceExpiry;
                        string getDateErrorMessage;
                        if (hubFeaturesLicensed != null && hubFeaturesLicensed.Count() >= 1
                            && GetHubMaintenanceExpiry(pp, out hubMaintenanceExpiry, out getDateErrorMessage))
                        {
                            if (maxDateFound < hubMaintenanceExpiry)
                                maxDateFound = hubMaintenanceExpiry;

                            // Returns on the first group whose maintenance end is not earlier than
                            // the build date; equal times pass. Later groups are not examined.
                            if ((softwareCreationDate ?? GetBuildDateTime(applicationAssembly)) <= hubMaintenanceExpiry)
                            {
                                CheckForNearlyExpired(m_Licensing, requestedFeature, out nearlyExpiredMessage);
                                return true;
                            }
                        }
                    }
                }

                // Chooses between reporting the most recent expired maintenance end and reporting
                // that no group yielded one.
                if (maxDateFound > DateTime.MinValue)
                {
                    errorMessage = "Licence not valid for this software version."
                        + Environment.NewLine
                        + string.Format("Most recent maintenance period expired on {0}.", maxDateFound.ToLongDateString());
                }
                else
                {
                    errorMessage = "No valid maintenance licences found.";
                }
                return false;
            }
            catch (PublicLicensingException e)
            {
                errorMessage = "Licence check failed. " + ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Licence check failed. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works out how long hub updates are covered within one vendor group. A
        /// permanent_hub_updates feature gives MaxValue. hub_update_months counts add months to the
        /// hub start date. hub_updates versions give a year.month end. The latest of these dates is
        /// returned.
        /// </summary>
        private static bool GetHubMaintenanceExpiry(IEnumerable<IFeature> allFeatures, out DateTime expiryDate, out string errorMessage)
        {
            expiryDate = DateTime.MinValue;
            errorMessage = "";
            if (allFeatures == null || allFeatures.Count() < 1)
            {
                errorMessage = "No valid licences found.";
                return false;
            }

            IEnumerable<IFeature> hubFeaturesWithLatestExpiry;
            if (!GetHubFeatureWithLatestExpiry(allFeatures, out hubFeaturesWithLatestExpiry, out errorMessage))
                return false;

            // Check for permanent upgrade feature
            var permanentHubUpdatesFeatures = allFeatures.Where(f => f.Name == "permanent_hub_updates");
            // Check for year(s) for which Update licence is included at no extra cost
            var subsidisedUpdatesFeatures = allFeatures.Where(f => f.Name == "hub_update_months");
            // Hub is also allowed the remaining maintenance period of the other product features
            var hubRemainingFeatures = allFeatures.Where(f => f.Name == "hub_updates");

            if (permanentHubUpdatesFeatures == null || permanentHubUpdatesFeatures.Count() < 1)
            {
                if (subsidisedUpdatesFeatures == null || subsidisedUpdatesFeatures.Count() < 1)
                {
                    if (hubRemainingFeatures == null || hubRemainingFeatures.Count() < 1)
                    {
                        // With no update features of any kind, the hub feature's own start date is
                        // the end, so only builds made no later than that start pass the caller's
                        // comparison.
                        expiryDate = hubFeaturesWithLatestExpiry.First().StartDate.Value;
                        return true;
                    }
                }
            }

            var maintenanceExpiryDates = new List<DateTime>();
            foreach (IFeature hubFeature in hubFeaturesWithLatestExpiry)
            {
                // Update features count only when they share the chosen hub feature's vendor
                // string.
                var permanentHubFeatures = permanentHubUpdatesFeatures?
                    .Where(ID => ID.TrimmedVendorString() == hubFeature.TrimmedVendorString());

                if (permanentHubFeatures != null && permanentHubFeatures.Count() > 0)
                {
                    expiryDate = DateTime.MaxValue;
                    return true;
                }

                var subsidisedHubFeatures = subsidisedUpdatesFeatures?
                    .Where(ID => ID.TrimmedVendorString() == hubFeature.TrimmedVendorString());

                if (subsidisedHubFeatures != null)
                {
                    Int64 availableMonths = 0;
                    foreach (IFeature f in subsidisedHubFeatures)
                    {
                        // A single uncounted months feature means unlimited updates and ends the
                        // search with MaxValue.
                        if (f.AvailableAcquisitionCount >= s_UncountedValue)
                        {
                            expiryDate = DateTime.MaxValue;
                            return true;
                        }
                        // Months from all matching features add up, e.g. counts 12 and 24 give the
                        // hub start date plus 36 months. The sum is held in Int64 and then cast to
                        // Int32 for AddMonths.
                        availableMonths += f.AvailableAcquisitionCount;
                    }
                    if (availableMonths > 0)
                        maintenanceExpiryDates.Add(((DateTime)(hubFeature.StartDate)).AddMonths((Int32)availableMonths));
                }

                var remainingHubFeatures = hubRemainingFeatures?
                    .Where(ID => ID.TrimmedVendorString() == hubFeature.TrimmedVendorString());
                if (remainingHubFeatures != null)
                {
                    foreach (IFeature f in remainingHubFeatures)
                    {
                        DateTime featureExpiry;
                        string getDateErrorMessage;
                        // Hub style moves the end one day later, so version Y.M ends on the 1st of
                        // the following month at 23:59:59. Versions that cannot be parsed are
                        // skipped.
                        if (GetDateFromVersionNumberHubStyle(f.Version, out featureExpiry, out getDateErrorMessage))
                            maintenanceExpiryDates.Add(featureExpiry);
                    }
                }
            }

            // Returns false when update features exist but none matched this hub feature's vendor
            // or yielded a date.
            if (maintenanceExpiryDates.Count > 0)
            {
                expiryDate = maintenanceExpiryDates.Max();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Selects "hub" features that still have acquisitions left. Those with no expiration are
        /// preferred; if every one expires, all features sharing the latest expiration are
        /// returned.
        /// </summary>
        private static bool GetHubFeatureWithLatestExpiry(IEnumerable<IFeature> allFeatures, out IEnumerable<IFeature> hubFeaturesWithLatestExpiry, out string errorMessage)
        {
            errorMessage = "";
            hubFeaturesWithLatestExpiry = null;

            var hubFeatures = allFeatures
                    .Where(f => f.Name == s_hubFeatureName)
                    .Where(f => f.AvailableAcquisitionCount > 0);

            if (hubFeatures == null || hubFeatures.Count() < 1)
            {
                errorMessage = "No Hub licence found.";
                return false;
            }

            hubFeaturesWithLatestExpiry = hubFeatures.Where(f => f.Expiration == null);
            if (hubFeaturesWithLatestExpiry == null || hubFeaturesWithLatestExpiry.Count() < 1)
            {
                // Max over nullable dates. In this branch every remaining feature has an
                // expiration, because the null case was taken above.
                DateTime? latestHubFeatureExpiry = hubFeatures.Select(f => f.Expiration).Max();
                hubFeaturesWithLatestExpiry = hubFeatures.Where(f => f.Expiration == latestHubFeatureExpiry);
            }

            return true;
        }
        #endregion

        #region Verification methods
        /// <summary>
        /// Verifies the content of activation code does not contain invalid characters.
        /// </summary>
        /// <param name="activationCode">The activation code to be verified</param>
        /// <returns>True if verification passes</returns>
        public static bool VerifyActivationCode(string activationCode)
        {
            // Accepts 1 to 255 characters containing none of the listed characters. A space is
            // among them, so "AB CD" fails while "AB-CD" passes.
            bool verified = true;
            char[] badCharacters = "&%^ ()#@!~/<>`}{=|".ToCharArray();
            if (string.IsNullOrEmpty(activationCode) || activationCode.Length > 255)
                return false;

            verified = !badCharacters.Any(x => activationCode.Contains(x));

            return verified;
        }

        /// <summary>
        /// Verify file contains correct Version Number.
        /// </summary>
        /// <param name="versionNumber">Version Number to be checked</param>
        public static bool VerifyVersionNumber(string versionNumber, out string errorMessage)
        {
            // The parsed numbers are discarded; only the X.Y shape check and its error message
            // matter here.
            return ExtractVersionNumbers(versionNumber, out _, out _, out errorMessage);
        }
        #endregion

        #region Licence Acquisition Methods

        /// <summary>
        /// Produces a file containing data to send to the Flexera Server in order to acquire a licence.
        /// </summary>
        /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device or System generating the request</param>
        /// <param name="features">Licensed Feature information including Name and Version</param>
        /// <param name="requestFilepath">Full path for output file</param>
        /// <param name="copies">Optional parameter to request multiple licences of same type</param>
        public bool CreateActivationRequestFile(string activationID, string deviceName,
            LicensedFeature[] features, string requestFilepath, int copies, out string errorMessage)
        {
            try
            {
                // Only the licensing object is built here. The trusted storage source and the
                // clock check in InitialiseLicensing are not applied on this path.
                CreateLicensingObject(out errorMessage);
                if (m_Licensing == null)
                {
                    if (string.IsNullOrEmpty(errorMessage))
                        errorMessage = "Licensing could not be initialised.";
                    return false;
                }

                // copies becomes the rights count of the request, and each listed feature is
                // requested with count 1.
                var requestData = CreateCapabilityRequestData(m_Licensing, activationID, deviceName, features, copies);

                if (requestData == null)
                {
                    errorMessage = "Could not create request file.";
                    return false;
                }

                // Writes the raw request bytes, replacing any existing file; on failure
                // errorMessage comes from WriteBinaryData.
                if (WriteBinaryData(requestFilepath, requestData.ToArray(), out errorMessage))
                    return true;

                return false;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Produces a file containing data to send to the Flexera Server in order to deactivate a licence.
        /// </summary>
        /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device</param>
        /// <param name="features">Licensed Features</param>
        /// <param name="requestFilepath">Full path for output file</param>
        /// <param name="errorMessage"></param>
        /// <returns>Success flag</returns>
        public bool CreateDeactivationRequestFile(string activationID, string deviceName,
            LicensedFeature[] features, string requestFilepath, out string errorMessage)
        {
            // Zero copies marks the request as a deactivation. The features are still passed along
            // and end up in the request only if at least one of them has a version.
            return CreateRequestFile(activationID, deviceName, features, requestFilepath, 0, out errorMessage);
        }

        /// <summary>
        /// Produces a file containing data to send to the Flexera Server in order to confirm deactivation.
        /// </summary>
        /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device</param>
        /// <param name="features">Licensed Features</param>
        /// <param name="requestFilepath">Full path for output file</param>
        /// <param name="errorMessage"></param>
        /// <returns>Success flag</returns>
        public bool CreateDeactivationConfirmationFile(string activationID, string deviceName,
            LicensedFeature[] features, string requestFilepath, out string errorMessage)
        {
            // Delegates to the deactivation request, so a confirmation file holds the same request
            // data.
            return CreateDeactivationRequestFile(activationID, deviceName, features, requestFilepath, out errorMessage);
        }

        /// <summary>
        /// Produces a file containing data to send to the Flexera Server either to get a licence or deactivation or deactivation confirmation.
        /// </summary>
        /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device or System generating the request</param>
        /// <param name="features">Licensed Feature information including Name and Version</param>
        /// <param name="requestFilepath">Full path for output file</param>
        /// <param name="copies">Optional parameter to request multiple licences of same type (0 for deactivation)</param>
        public bool CreateRequestFile(string activationID, string deviceName,
            LicensedFeature[] features, string requestFilepath, int copies, out string errorMessage)
        {
            try
            {
                CreateLicensingObject(out errorMessage);
                if (m_Licensing == null)
                {
                    if (string.IsNullOrEmpty(errorMessage))
                        errorMessage = "Licensing could not be initialised.";
                    return false;
                }

                var requestData = CreateCapabilityRequestData(m_Licensing, activationID, deviceName, features, copies);

                if (requestData == null)
                {
                    errorMessage = "Could not create request file.";
                    return false;
                }

                if (WriteBinaryData(requestFilepath, requestData.ToArray(), out errorMessage))
                    return true;

                return false;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads a file received from the Flexera product server, in response to a previously sent request to acquire a licence.
        /// Stores the licence if file received correctly.
        /// </summary>
        /// <param name="fileName">Full path of response file</param>
        /// <param name="featuresExpected">Required Features</param>  
        /// <param name="errorMessage">Error message if failed</param>
        /// <param name="warningMessage">Warning message for checking purposes</param>
        public bool UploadActivationResponseFile(string fileName, LicensedFeature[] featuresExpected,
            out string errorMessage, out string warningMessage)
        {
            errorMessage = string.Empty;
            warningMessage = string.Empty;

            byte[] responseData = null;
            // A missing file gets a short message; other read failures keep ReadBinaryData's
            // message, which includes the path.
            if (!ReadBinaryData(fileName, out responseData, out errorMessage, out var fileExists))
            {
                if (!fileExists)
                    errorMessage = "File could not be found.";
                return false;
            }

            if (responseData == null || responseData.Length < 1)
            {
                errorMessage = "Selected file is empty.";
                return false;
            }

            // Built only after the file has been read, so a missing or empty file is reported
            // without touching the licensing store.
            CreateLicensingObject(out errorMessage);
            if (m_Licensing == null)
            {
                if (string.IsNullOrEmpty(errorMessage))
                    errorMessage = "Licensing could not be initialised.";
                return false;
            }

            try
            {
                string noFeaturesMessage = "No features in Activation file.";
                // The library processes the response, then each expected feature is checked. A
                // response with no features counts as success, with noFeaturesMessage left in
                // errorMessage.
                return (ProcessAndCheckResponse(m_Licensing, responseData, noFeaturesMessage,
                    out errorMessage, featuresExpected));
            }
            catch (PublicLicensingException e)
            {
                // These three codes still return true with only a warning: an expired activation,
                // a processing timeout, and a response that was already loaded.
                switch (e.ErrorCode)
                {
                    case ErrorCode.ACTIVATION_EXPIRED:
                        warningMessage = "The requested feature licence period has expired.";
                        return true;
                    case ErrorCode.OPERATION_TIMED_OUT:
                        warningMessage = "The time allowed to process the response data has elapsed.";
                        return true;
                    case ErrorCode.DUPLICATE_DEVICE_LIMIT_REACHED:
                        warningMessage = "Details from file already loaded.";
                        return true;
                }

                errorMessage = ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Attempt to acquire a licence automatically if internet connection is available
        /// </summary>
        ///  /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device</param>
        /// <param name="featuresExpected">Feature details expected in a successful response</param>
        /// <param name="copies">Optional parameter to request multiple licences of same type</param>
        /// <param name="errorMessage"></param>
        /// <returns>Success flag</returns>
        public bool AttemptOnlineActivation(string activationID, string deviceName,
            LicensedFeature[] featuresExpected, int copies, out string errorMessage)
        {
            CreateLicensingObject(out errorMessage);
            if (m_Licensing == null)
            {
                if (string.IsNullOrEmpty(errorMessage))
                    errorMessage = "Licensing could not be initialised.";
                return false;
            }
            try
            {
                var requestData = CreateCapabilityRequestData(m_Licensing, activationID, deviceName, featuresExpected);

                if (requestData == null)
                {
                    errorMessage = "Could not create activation request.";
                    return false;
                }

                byte[] responseData = null;
                // The request bytes are sent to the device services endpoint and the reply comes
                // back through responseData; a null or empty reply is reported by
                // ProcessAndCheckResponse.
                var comm = CommFactory.Create(m_ServerURL);
                comm.SendBinaryMessage(requestData.ToArray(), out responseData);

                string noFeaturesMessage = "No features in the response.";
                return (ProcessAndCheckResponse(m_Licensing, responseData, noFeaturesMessage,
                    out errorMessage, featuresExpected));

            }
            catch (PublicLicensingException e)
            {
                var errorCode = e.ErrorCode;
                switch (errorCode)
                {
                    case ErrorCode.ACTIVATION_EXPIRED:
                        errorMessage = "The requested feature licence period has expired.";
                        return false;
                }

                errorMessage = ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads a file received from the Flexera product server, in response to a previously sent deactivation request
        /// or confirmation.
        /// </summary>
        /// <param name="fileName">Full path of response file</param>
        /// <param name="confirmationRequired">Out: Flag for whether a confirmation is required or is deactivation complete</param>  
        /// <param name="errorMessage">Error message if failed</param>
        public bool UploadDeactivationResponseFile(string fileName, out bool confirmationRequired, out string errorMessage)
        {
            confirmationRequired = false;
            errorMessage = string.Empty;

            byte[] responseData = null;
            if (!ReadBinaryData(fileName, out responseData, out errorMessage, out var fileExists))
            {
                if (!fileExists)
                    errorMessage = "File could not be found.";
                return false;
            }

            if (responseData == null || responseData.Length < 1)
            {
                errorMessage = "Selected file is empty.";
                return false;
            }

            CreateLicensingObject(out errorMessage);
            if (m_Licensing == null)
            {
                if (string.IsNullOrEmpty(errorMessage))
                    errorMessage = "Licensing could not be initialised.";
                return false;
            }

            try
            {
                // Only processes the response. confirmationRequired tells the caller whether a
                // confirmation request file must be produced and sent next.
                return (ProcessAndCheckDeactivationResponse(m_Licensing, responseData, out confirmationRequired, out errorMessage));
            }
            catch (PublicLicensingException e)
            {
                var errorCode = e.ErrorCode;
                switch (errorCode)
                {
                    case ErrorCode.ACTIVATION_EXPIRED:
                        errorMessage = "The requested feature licence period has expired.";
                        return false;
                }

                errorMessage = ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Attempt to deactivate a licence automatically if internet connection is available
        /// </summary>
        ///  /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device</param>
        /// <param name="errorMessage"></param>
        /// <returns>Success flag</returns>
        public bool AttemptOnlineDeactivation(string activationID, string deviceName, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Starts at the request step. Each step either advances the step to confirmation or
            // sets finished, and the confirmation step always finishes or fails, so at most two
            // round trips are made.
            var deactivationProcessStep = DeactivationProcessSteps.AttemptDeactivationRequest;
            bool finished = false;

            while (!finished)
            {
                if (!AttemptOnlineDeactivationStep(activationID, deviceName, ref deactivationProcessStep, out finished, out errorMessage))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Attempt to deactivate a licence automatically if internet connection is available for one step of the deactivation process
        /// </summary>
        ///  /// <param name="activationID">Current Activation ID</param>
        /// <param name="deviceName">Name for Device</param>
        /// <param name="deactivationProcessStep">Out: Next deactivation step to attempt</param>
        /// <param name="finished">Out: Flag that the process has completed</param>
        /// <param name="errorMessage"></param>
        /// <returns>Success flag</returns>
        public bool AttemptOnlineDeactivationStep(string activationID, string deviceName,
            ref DeactivationProcessSteps deactivationProcessStep, out bool finished, out string errorMessage)
        {
            errorMessage = string.Empty;
            finished = false;
            CreateLicensingObject(out errorMessage);
            if (m_Licensing == null)
            {
                if (string.IsNullOrEmpty(errorMessage))
                    errorMessage = "Licensing could not be initialised.";
                return false;
            }
            try
            {
                // Both steps build the same request: no features and zero copies.
                var requestData = CreateDeactivationRequestData(m_Licensing, activationID, deviceName);

                if (requestData == null)
                {
                    // Only the error text depends on the step; both cases return false.
                    switch (deactivationProcessStep)
                    {
                        case DeactivationProcessSteps.AttemptDeactivationConfirmation:
                            errorMessage = "Could not create deactivation confirmation.";
                            break;
                        default:
                            errorMessage = "Could not create deactivation request.";
                            break;
                    }
                    return false;
                }

                byte[] responseData = null;
                var comm = CommFactory.Create(m_ServerURL);
                comm.SendBinaryMessage(requestData.ToArray(), out responseData);

                bool confirmationRequired;
                switch (deactivationProcessStep)
                {
                    case DeactivationProcessSteps.AttemptDeactivationRequest:
                        // A successful request reply either finishes the process or switches the
                        // caller's step to confirmation through the ref parameter.
                        if (!ProcessAndCheckDeactivationResponse(m_Licensing, responseData, out confirmationRequired, out errorMessage))
                            return false;
                        if (confirmationRequired)
                            deactivationProcessStep = DeactivationProcessSteps.AttemptDeactivationConfirmation;
                        else finished = true;
                        return true;

                    case DeactivationProcessSteps.AttemptDeactivationConfirmation:
                        // Only an empty confirmation reply counts as success; see
                        // ProcessAndCheckDeactivationConfirmation.
                        if (!ProcessAndCheckDeactivationConfirmation(m_Licensing, responseData, out errorMessage))
                            return false;
                        finished = true;
                        return true;
                    default:
                        errorMessage = "Error in deactivation process steps.";
                        return false;
                }
            }
            catch (PublicLicensingException e)
            {
                var errorCode = e.ErrorCode;
                switch (errorCode)
                {
                    case ErrorCode.ACTIVATION_EXPIRED:
                        errorMessage = "The requested feature licence period has expired.";
                        return false;
                }

                errorMessage = ExtractInfoFromExceptionMessage(e);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
        #endregion

        #region Licence Information Methods
        /// <summary>
        /// Gets a summary of currently held licences.
        /// </summary>
        public string GetLicenceInfo(out string errorMessage)
        {
            string featureInfo = string.Empty;
            errorMessage = string.Empty;
            CreateLicensingObject(out errorMessage);
            if (m_Licensing == null)
                return "Licence information could not be obtained. Failed to initialise licensing.";

            try
            {
                // Lists features from all licence sources rather than only acquirable ones, so
                // expired or unusable licences also appear.
                featureInfo = GetFeatureInfo(m_Licensing.LicenseManager.GetFeatureCollection(LicenseSourceOption.All, true));
                if (string.IsNullOrEmpty(featureInfo))
                    featureInfo = "No licences found.";
            }
            catch (PublicLicensingException e)
            {
                var errorCode = e.ErrorCode;
                // WRONG_AVAILABILITY is turned into a hint about the server or anchoring choice,
                // since the identity data chosen in the constructor depends on both. Only
                // PublicLicensingException is caught here; other exceptions reach the caller.
                if (errorCode == ErrorCode.WRONG_AVAILABILITY)
                    errorMessage = "Wrong FNO server or secure anchoring selection for current licences.";
                else errorMessage = ExtractInfoFromExceptionMessage(e);
                featureInfo = string.Empty;
            }
            return featureInfo;
        }
        #endregion        

        #region Internet Information Methods

        /// <summary>
        /// Store Licensing url to file for ease of access by user.
        /// </summary>
        /// <param name="folder">Directory in which to store Licensing URL file</param>
        public bool WriteCustomerPortalURLToFile(string folder)
        {
            try
            {
                // The file name is fixed and the file is overwritten each time. Any failure,
                // including a missing folder, just returns false.
                using (StreamWriter sw = new StreamWriter(Path.Combine(folder, "Licensing Site Address.txt"), false))
                {
                    sw.WriteLine(CustomerPortalURL);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Reads a file into an array of Bytes
        /// </summary>
        /// <param name="fileName">Full name with path</param>
        /// <returns>Success flag</returns>
        private static bool ReadBinaryData(string fileName, out byte[] dataRead, out string errorMessage, out bool fileExists)
        {
            dataRead = null;
            errorMessage = string.Empty;
            // Existence is checked first so that callers can tell a missing file from an
            // unreadable one through fileExists.
            fileExists = File.Exists(fileName);
            if (!fileExists)
                return false;

            try
            {
                dataRead = File.ReadAllBytes(fileName);
                return true;
            }
            catch (Exception e)
            {
                // Argument and path problems, including the FileNotFound and DirectoryNotFound
                // kinds of IOException, are tested first and get the "unable to find" text. Other
                // IOExceptions get the read error, and anything else, such as an access denial,
                // gets the access text.
                if (e is ArgumentException || e is ArgumentNullException || e is PathTooLongException
                    || e is DirectoryNotFoundException || e is FileNotFoundException || e is NotSupportedException)
                {
                    errorMessage = string.Format(s_InvalidReadFile, fileName);
                }
                else if (e is IOException)
                {
                    errorMessage = string.Format(s_ReadIOError, fileName);
                }
                else
                {
                    errorMessage = string.Format(s_AccessError, fileName);
                }
                return false;
            }
        }

        private static bool WriteBinaryData(string fileName, byte[] dataToWrite, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                // FileMode.Create creates the file or truncates an existing one before writing.
                using (var fstream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    using (var binWriter = new BinaryWriter(fstream))
                    {
                        binWriter.Write(dataToWrite);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Same classification as ReadBinaryData: the specific IOException subtypes are
                // tested before the general IOException, so they get the "unable to open" text.
                if (e is ArgumentException || e is ArgumentNullException || e is PathTooLongException
                    || e is DirectoryNotFoundException || e is FileNotFoundException || e is NotSupportedException)
                {
                    errorMessage = string.Format(s_InvalidWriteFile, fileName);
                }
                else if (e is IOException)
                {
                    errorMessage = string.Format(s_WriteIOError, fileName);
                }
                else
                {
                    errorMessage = string.Format(s_AccessError, fileName);
                }
                return false;
            }
        }

        /// <summary>
        /// Does nothing once m_Licensing exists. Otherwise the host ID file settles the format
        /// version and host ID, the trusted source folder is created, and only then is the library
        /// object built. Any failed step leaves m_Licensing null with errorMessage set, and the
        /// next call starts again from the first step.
        /// </summary>
        private void CreateLicensingObject(out string errorMessage)
        {
            errorMessage = "";
            if (m_Licensing == null && EstablishLicenceFormatVersion(out errorMessage))
            {
                // The host ID is produced by the version information object from
                // m_HostIDUuidFromFile, so EstablishLicenceFormatVersion must have filled that
                // field before this line.
                string licensingHostID = m_LicenceVersionInformation.GetFullHostID(m_HostIDUuidFromFile);
                if (GetAndEnsureTrustedSourcePath(out string licensingFolder, out errorMessage))
                {
                    // This is the only assignment to m_Licensing, so every usable object has gone
                    // through the format and folder steps above.
                    m_Licensing = LicensingFactory.GetLicensing(m_IdentityData, licensingFolder, licensingHostID);
                }
            }
        }

        /// <summary>
        /// Establishes a licence "version" from hostID uuid, defaulting to the newest version format.
        /// Backwards VERSION compatability is provided to support pre-existing uuids created by the v1 licence format.
        /// This method ALSO OVERWRITES older v1 uuids (to include the v1 format version) to avoid version mistakes later.
        /// </summary>
        /// <returns></returns>
        private bool EstablishLicenceFormatVersion(out string errorMessage)
        {
            // Tries each format version from newest to oldest and stops at the first whose host ID
            // file exists: success if the file could be read, failure if it exists but is invalid.
            // A new host ID is created only when no version's file exists, and only if the
            // licensing type allows it.
            errorMessage = "";
            // Prefer to use the most up to date format. Versions are numbered in order and enum cast to int from string removes "v".
            foreach (LicenceFormatVersion formatVersion in
                Enum.GetValues(typeof(LicenceFormatVersion))
                .Cast<LicenceFormatVersion>()
                .Where(x => x != 0).Reverse())
            {
                // Each candidate is built on m_FixedLicenceFolder, so its UuidFilePath shows where
                // that format version keeps its host ID file.
                LicenceVersionInformation testLicenceVersion = CreateLicenceVersionFormat(formatVersion);
                if (CanLicenceFormatVersionBeSetFromHostIDFile(testLicenceVersion, out errorMessage))
                    return string.IsNullOrEmpty(errorMessage);
                else
                {
                    if (!string.IsNullOrEmpty(errorMessage))
                        return false;
                }
            }

            // Without permission to create a host ID, a device with no host ID file cannot
            // validate licences.
            if (m_LicensingType.CanCreateHostID)
                return SetLicenceFormatToNewestAndCreateHostID(out errorMessage);

            errorMessage = "Licensing Host ID not found - cannot validate licence.";
            return false;
        }

        private bool CanLicenceFormatVersionBeSetFromHostIDFile(LicenceVersionInformation currentLicenceInfo, out string errorMessage)
        {
            errorMessage = "";
            // Returns true whenever the candidate's file exists, even if reading it failed. The
            // caller tells success from failure by whether errorMessage is empty.
            string testUuidFile = currentLicenceInfo.UuidFilePath;
            if (File.Exists(testUuidFile))
            {
                // Know a uuid file exists with licence version info in its content, or not.
                if (ReadUuidFile(testUuidFile, out LicenceFormatVersion formatFromFile, out errorMessage))
                {
                    // Set new licence version information after having been told either
                    // no version information exists, or we found version information relevant to the attempted LicenceFormatVersion.

                    // If no format version was present in the uuid, keep the original version (format version attempt not recorded).
                    if (formatFromFile == LicenceFormatVersion.undefined)
                        m_LicenceVersionInformation = CreateLicenceVersionFormat(currentLicenceInfo.FormatVersion);
                    else
                    {
                        // A versioned file moves m_FixedLicenceFolder to the candidate's top-level
                        // folder. The information object is then built for the version recorded in
                        // the file, and it keeps the path of the file that was actually found.
                        m_FixedLicenceFolder = currentLicenceInfo.TopLevelLicenceFolder;
                        m_LicenceVersionInformation = CreateLicenceVersionFormat(formatFromFile);
                        m_LicenceVersionInformation.UuidFilePath = testUuidFile;
                        // Everything about licence version is set from uuid file (the version id is extracted to create correct UuidPath).
                        // Full hostID will also be correct.
                    }
                }
                return true; // uuid file exists, defaulting to other licence version, or allowing certain errors to cause failure above.
            }
            return false;
        }

        private LicenceVersionInformation CreateLicenceVersionFormat(LicenceFormatVersion formatVersion)
        {
            // Builds on the current m_FixedLicenceFolder; any value other than v1 or v2 throws.
            switch (formatVersion)
            {
                case LicenceFormatVersion.v1:
                    return new V1LicenceInformation(m_FixedLicenceFolder);
                case LicenceFormatVersion.v2:
                    return new V2LicenceInformation(m_FixedLicenceFolder);
                default:
                    throw new ArgumentOutOfRangeException("Licence Version not recognised.");
            }
        }

        /// <summary>
        /// Attempts to read a file, determines whether it contains a licence format version.
        /// </summary>
        /// <param name="uuidFilePath"></param>
        /// <param name="licenceFormatVersion">Set to the licence format version details present in the file</param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool ReadUuidFile(string uuidFilePath, out LicenceFormatVersion licenceFormatVersion, out string errorMessage)
        {
            licenceFormatVersion = LicenceFormatVersion.undefined;
            errorMessage = "";
            try
            {
                using (StreamReader sr = new StreamReader(uuidFilePath))
                {
                    // Only the first line is read. An empty file gives null, which makes the regex
                    // call throw, and the exception falls through to the generic error below.
                    string uuidInFile = sr.ReadLine();

                    if (UuidHasVersion(uuidInFile))
                    {
                        // A versioned but unsupported prefix, such as "v3:" or "v:", gets this
                        // specific message instead of the generic one.
                        if (UuidHasValidVersion(uuidInFile))
                        {
                            // Parse which format version the uuid corresponds to - if supported in LicenceFormatVersion
                            // Note Version 1 uuids are allowed an effective "undefined" version, since they can also be pure uuids.
                            string candidateVersion = uuidInFile.Substring(0, uuidInFile.IndexOf(s_VersionSeparator));
                            // The text before the first colon names an enum member, e.g. "v2"
                            // parses to LicenceFormatVersion.v2.
                            licenceFormatVersion = (LicenceFormatVersion)Enum.Parse(typeof(LicenceFormatVersion), candidateVersion);

                            // Keeps only the part after the first colon, e.g. "v2:abc" leaves
                            // "abc". The prefix is not checked to be a GUID here.
                            m_HostIDUuidFromFile = uuidInFile.Substring(uuidInFile.IndexOf(s_VersionSeparator) + 1);
                            return true;
                        }
                        errorMessage = "Unique licensing ID version is invalid.";
                        return false;
                    }
                    else
                    {
                        // If no version info is present, assume the original format, uuid string exactly was present in the file
                        Guid candidateGuid;
                        // Content without a version must be a bare GUID; anything else falls
                        // through to the generic error.
                        if (Guid.TryParse(uuidInFile, out candidateGuid))
                        {
                            m_HostIDUuidFromFile = uuidInFile;
                            return true;
                        }
                    }
                }
            }
            catch { }
            errorMessage = "Could not find valid unique licensing ID.";
            return false;
        }

        private static bool UuidHasVersion(string uuid)
        {
            // A null argument makes Regex.IsMatch throw ArgumentNullException; ReadUuidFile relies
            // on its catch for that case.
            return Regex.IsMatch(uuid, s_HostIDUuidVersionVerificationRegex);
        }

        private static bool UuidHasValidVersion(string uuid)
        {
            // A prefix test only: "v1:x" and "v2:x" pass, while "v12:x" fails because it starts
            // with neither "v1:" nor "v2:".
            return s_ValidUuidHostVersions.Any(x => uuid.StartsWith(
                string.Format(s_HostIDUuidVersionIdentifierString, x)));
        }

        private bool SetLicenceFormatToNewestAndCreateHostID(out string errorMessage)
        {
            errorMessage = "";
            try
            {
                m_LicenceVersionInformation = CreateLicenceVersionFormat(s_NewestLicenceFormatVersion);
                // A fresh GUID for this device. It is held without a prefix in memory, and the
                // prefix is added only in the file.
                m_HostIDUuidFromFile = Guid.NewGuid().ToString();

                string uuidFileToWrite = m_LicenceVersionInformation.UuidFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(uuidFileToWrite));
                using (StreamWriter sw = new StreamWriter(uuidFileToWrite))
                {
                    // New uuids are suffixed with their licence format version, so they can be made compatible with
                    // different licence formats in future, and right now.
                    string uuidContent = string.Format("{0}{1}", s_NewestLicenceFormatVersion, s_VersionSeparator)
                        + m_HostIDUuidFromFile;
                    // The content is the enum name, the separator and the GUID, e.g. "v2:"
                    // followed by the GUID, which is exactly the form ReadUuidFile parses back.
                    sw.Write(uuidContent);
                }
            }
            catch
            {
                errorMessage = "Could not create unique licensing ID.";
                return false;
            }
            return true;
        }

        private bool GetAndEnsureTrustedSourcePath(out string trustedSourcePath, out string errorMessage)
        {
            errorMessage = "";
            trustedSourcePath = "";
            try
            {
                // Taken from the version information, so this must run after
                // EstablishLicenceFormatVersion has set m_LicenceVersionInformation.
                trustedSourcePath = m_LicenceVersionInformation.LicenceFolderPath;
                // Make sure licence folder path exists (no exception so no need to check if folder exists) 
                Directory.CreateDirectory(trustedSourcePath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                errorMessage = "Do not have access to the Trusted Source folder.";
            }
            catch
            {
                errorMessage = $"Invalid Trusted Source folder defined ({trustedSourcePath}).";
            }
            return false;
        }

        #region Licensing Private Methods
        /// <summary>
        /// Protects against licence usage by (m.c.e.) adjusting the system clock backwards
        /// </summary>
        /// <param name="licensing"></param>
        /// <returns></returns>
        private static bool ClockWindbackCheck(ILicensing licensing, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (licensing == null)
            {
                errorMessage = "Licensing not initialised.";
                return false;
            }
            //Enable clock windback support, and set a 1-day threshold with no grace period.
            uint threshold = (uint)TimeSpan.FromDays(1).TotalSeconds;
            // The threshold is 86400 seconds. If detection cannot even be enabled, the check
            // fails.
            if (!licensing.LicenseManager.EnableClockWindbackDetection(threshold, 0))
            {
                errorMessage = "Licence check failed. Could not enable clock windback detection.";
                return false;
            }
            if (licensing.LicenseManager.ClockWindbackDetected)
            {
                errorMessage = "Licence check failed. Clock windback detected.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Convert version number to string capable of alphabetical comparison
        /// </summary>
        /// <param name="versionNumber">Version Number to be converted</param>
        /// <returns>Comparable string</returns>
        private static string ConvertVersionToComparableString(string versionNumber)
        {
            // Normalises "X.Y" so that equal versions compare equal as strings: the minor part is
            // zero-padded to five digits, so "3.7" and "3.07" both give "3.00007". Anything other
            // than exactly two ushort parts, such as "1.2.3" or "abc", becomes "0.0".
            if (!string.IsNullOrEmpty(versionNumber) && Regex.IsMatch(versionNumber, @"[0-9]\.[0-9]"))
            {
                var versionParts = versionNumber.Split('.');
                if (versionParts != null && versionParts.Length == 2
                    && ushort.TryParse(versionParts[0], out var majorVersion)
                    && ushort.TryParse(versionParts[1], out var minorVersion))
                {
                    return string.Format("{0}.{1}", majorVersion, minorVersion.ToString("00000"));
                }
            }

            return "0.0";
        }

        /// <summary>
        /// Validate response file and extract and distribute the Features (if any).
        /// </summary>
        /// <param name="responseFile">File being read</param>
        /// <param name="licensing">Licensing object within which the response will be processed</param>
        /// <param name="errorMessage">Out: description of error encountered</param>
        /// <param name="noFeaturesMessage">Message to return if no new licences are obtained</param>
        /// <param name="featuresExpected">Feature details expected in a successful response</param>
        /// <returns>Flag for file checked and licences distributed</returns>
        private static bool ProcessAndCheckResponse(ILicensing licensing, byte[] responseData, string noFeaturesMessage,
            out string errorMessage, LicensedFeature[] featuresExpected)
        {
            errorMessage = string.Empty;
            if (licensing == null)
            {
                errorMessage = "Licensing not initialised.";
                return false;
            }

            // An empty reply is reported as no additional licences being available, not as a
            // communication error.
            if (responseData == null || responseData.Length < 1)
            {
                errorMessage = "Usually indicates that no additional licences are available.";
                return false;
            }

            var responseAnalysis = licensing.LicenseManager.ProcessCapabilityResponse(responseData);

            if (responseAnalysis.Status != null && responseAnalysis.Status.Count > 0)
            {
                // Only the first status entry is examined. For a platform error, only the
                // all-features-expired text gets a message; other platform errors return false
                // with errorMessage left empty.
                if (responseAnalysis.Status[0].Code == MessageStatusCode.ErrorPlatform)
                {
                    string details = responseAnalysis.Status[0].Details;
                    if (details.StartsWith("All features of entitlement") && details.EndsWith("are expired."))
                    {
                        errorMessage = "Licences for this activation ID have already expired.";
                    }
                }
                else
                {
                    errorMessage = responseAnalysis.Status[0].CodeDescription + ".";
                }
                return false;
            }
            else
            {
                if (responseAnalysis.FeatureCollection == null || responseAnalysis.FeatureCollection.Count < 1)
                {
                    errorMessage = noFeaturesMessage;
                    return true;
                }

                // Succeeds if at least one expected feature with a name passes. The short-circuit
                // stops further checks once one passes, and on failure errorMessage holds the text
                // of the last feature checked.
                if (featuresExpected != null && featuresExpected.Length > 0)
                {
                    bool anyFeatureLicenceFound = false;
                    foreach (var feature in featuresExpected)
                    {
                        var featureNameExpected = feature.FeatureCode;
                        var featureVersionExpected = feature.Version;
                        if (!string.IsNullOrEmpty(featureNameExpected))
                        {
                            anyFeatureLicenceFound = anyFeatureLicenceFound ||
                                CheckForValidLicence(licensing, featureNameExpected, featureVersionExpected, out errorMessage);
                        }
                    }

                    if (anyFeatureLicenceFound)
                        errorMessage = "";
                    else
                    {
                        errorMessage = "No valid licences found. " + errorMessage;
                        return false;
                    }
                }
                else
                {
                    // A null or empty expected list throws instead of returning false; the
                    // callers' catch blocks turn the exception message into errorMessage.
                    throw new ArgumentException("featuresExpected must be populated");
                }
            }
            return true;
        }


        /// <summary>
        /// Checks that a feature exists in the licensing, and that its version is correct.
        /// </summary>
        /// <param name="licensing">Licensing object to check</param> 
        /// <param name="featureNameExpected">Name of the expected feature</param>
        /// <param name="featureVersionExpected">Expected new version</param>
        /// <param name="errorMessage">Out: description of error encountered</param>
        private static bool CheckForValidLicence(ILicensing licensing, string featureNameExpected, string featureVersionExpected,
            out string errorMessage)
        {
            errorMessage = "";
            // The name must appear in the feature collection. When a version is given it must also
            // match after normalisation, and a licence of it is acquired and returned as a live
            // test.
            if (!IsFeatureInList(licensing, featureNameExpected))
            {
                errorMessage = "Requested Feature not licensed.";
                return false;
            }

            if (!string.IsNullOrEmpty(featureVersionExpected))
            {
                if (!IsFeatureVersionInList(licensing, featureNameExpected, featureVersionExpected))
                {
                    errorMessage = "Version not licensed.";
                    return false;
                }

                try
                {
                    var licence = licensing.LicenseManager.Acquire(featureNameExpected, featureVersionExpected, 1);
                    if (licence.ReturnLicense() != true)
                    {
                        errorMessage = "Error occurred releasing the licence.";
                        return false;
                    }
                }
                catch (PublicLicensingException e)
                {
                    errorMessage = ExtractInfoFromExceptionMessage(e);
                    return false;
                }
                catch (Exception ex)
                {
                    errorMessage = string.Format("Could not Acquire requested Feature. ({0})", ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validate response file and extract and distribute the Features (if any).
        /// </summary>
        /// <param name="licensing">Licensing object within which the response will be processed</param>
        /// <param name="errorMessage">Out: description of error encountered</param>
        /// <returns>Flag for message processed correctly</returns>
        private static bool ProcessAndCheckDeactivationResponse(ILicensing licensing, byte[] responseData, out bool confirmationRequired, out string errorMessage)
        {
            errorMessage = string.Empty;
            confirmationRequired = false;
            if (licensing == null)
            {
                errorMessage = "Licensing not initialised.";
                return false;
            }

            if (responseData == null || responseData.Length < 1)
            {
                errorMessage = "Empty response from server.";
                return false;
            }

            // Uses the same status handling as ProcessAndCheckResponse: only the first entry is
            // read, and any status entry means failure.
            var responseAnalysis = licensing.LicenseManager.ProcessCapabilityResponse(responseData);

            if (responseAnalysis.Status != null && responseAnalysis.Status.Count > 0)
            {
                if (responseAnalysis.Status[0].Code == MessageStatusCode.ErrorPlatform)
                {
                    string details = responseAnalysis.Status[0].Details;
                    if (details.StartsWith("All features of entitlement") && details.EndsWith("are expired."))
                    {
                        errorMessage = "Licences for this activation ID have already expired.";
                    }
                }
                else
                {
                    errorMessage = responseAnalysis.Status[0].CodeDescription + ".";
                }
                return false;
            }

            // The reply says whether a confirmation round is needed; online deactivation uses this
            // to choose its next step.
            confirmationRequired = responseAnalysis.ConfirmationRequestNeeded;
            return true;
        }

        private static bool ProcessAndCheckDeactivationConfirmation(ILicensing licensing, byte[] responseData, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (licensing == null)
            {
                errorMessage = "Licensing not initialised.";
                return false;
            }

            // A null reply is an error, but an empty one is success. Any non-empty reply ends in
            // false, with the message taken from the first status entry when there is one.
            if (responseData == null)
            {
                errorMessage = "No response from server.";
                return false;
            }

            if (responseData.Length == 0)
                return true;

            var responseAnalysis = licensing.LicenseManager.GetResponseDetails(responseData);

            if (responseAnalysis.Status != null && responseAnalysis.Status.Count > 0)
            {
                if (responseAnalysis.Status[0].Code == MessageStatusCode.ErrorPlatform)
                {
                    string details = responseAnalysis.Status[0].Details;
                    if (details.StartsWith("All features of entitlement") && details.EndsWith("are expired."))
                    {
                        errorMessage = "Licences for this activation ID have already expired.";
                    }
                }
                else
                    errorMessage = responseAnalysis.Status[0].CodeDescription + ".";
            }
            else
                errorMessage = "Unidentified error in response.";

            return false;
        }

        private static bool IsFeatureInList(ILicensing licensing, string featureName)
        {
            try
            {
                // Ignores acquirability; any exception from the query counts as "not found".
                return licensing.LicenseManager.GetFeatureCollection()
                    .Any(f => f.Name == featureName);
            }
            catch { } // No licence exists, or not connected to network (licence server)
            return false;
        }

        private static bool IsFeatureVersionInList(ILicensing licensing, string featureName, string featureVersion)
        {
            try
            {
                // Compares normalised versions, so "1.5" held matches "1.05" requested; an
                // exception or no matching name gives false.
                var featureVersions = licensing.LicenseManager.GetFeatureCollection()
                    .Where(f => f.Name == featureName)
                    .Select(f => ConvertVersionToComparableString(f.Version));

                if (featureVersions == null || featureVersions.Count() < 1)
                    return false;

                string requestedVersionComparable = ConvertVersionToComparableString(featureVersion);
                if (featureVersions.Any(f => f == requestedVersionComparable))
                    return true;
            }
            catch { } // No licence exists, or not connected to network (licence server)

            return false;
        }

        private static bool ExtractVersionNumbers(string versionNumber, out ushort majorVersion, out ushort minorVersion, out string errorMessage)
        {
            majorVersion = 0;
            minorVersion = 0;
            errorMessage = string.Empty;
            if (string.IsNullOrEmpty(versionNumber))
            {
                errorMessage = "Licence check failed. No Version Number provided.";
                return false;
            }

            // Same shape rule as ConvertVersionToComparableString, but it reports failure instead
            // of returning "0.0". Each part must fit a ushort, so "70000.1" fails.
            if (Regex.IsMatch(versionNumber, @"[0-9]\.[0-9]"))
            {
                var versionParts = versionNumber.Split('.');
                if (versionParts != null && versionParts.Length == 2
                    && ushort.TryParse(versionParts[0], out majorVersion)
                    && ushort.TryParse(versionParts[1], out minorVersion))
                {
                    return true;
                }
            }

            errorMessage = "Licence check failed. The Version Number is invalid (must be of form X.Y).";
            return false;
        }

        /// <summary>
        /// Creates FlxDotNetClient Activation Request Data holding Identity Data belonging to ApplicationProvider.
        /// </summary>
        /// <param name="licensing">Application's licensing object</param>
        /// <param name="activationID">Activation ID OR Serial number to be validated.</param>
        /// <param name="deviceName">Device name to inform FNO server of requesting device.</param>
        /// <param name="features">Requested feature. Name must match formal product feature name. Version should be that of product build.</param>
        /// <param name="copies">Number of devices to be activated in this request. Defaults to 1.</param>
        /// <returns>Assembled Data to be sent to Flexera to validate request, or activate licences.</returns>
        private static ICapabilityRequestData CreateCapabilityRequestData(ILicensing licensing, string activationID,
            string deviceName, LicensedFeature[] features, int copies = 1)
        {
            if (licensing == null)
                return null;

            // DeviceName is overwritten only when a name is supplied; otherwise the name already
            // set on the license manager stays.
            if (deviceName.NotNullOrEmpty())
                licensing.LicenseManager.DeviceName = deviceName;

            var requestOptions = licensing.LicenseManager.CreateCapabilityRequestOptions();
            // copies is the rights count: 1 by default and 0 for deactivation.
            requestOptions.AddRightsId(activationID, copies);

            if (features != null)
            {
                // Desired features are added only if at least one of them has a version. Then
                // every feature is added with count 1, including those without versions, e.g. "A"
                // with "1.0" and "B" with none both go in.
                if (features.Any(x => x.Version.NotNullOrEmpty()))
                {
                    for (int f = 0; f < features.Length; f++)
                    {
                        requestOptions.AddDesiredFeature(new FeatureData(features[f].FeatureCode, features[f].Version, 1));
                    }
                }
            }
            return licensing.LicenseManager.CreateCapabilityRequest(requestOptions);
        }

        private static ICapabilityRequestData CreateDeactivationRequestData(ILicensing licensing, string activationID,
            string deviceName)
        {
            return CreateCapabilityRequestData(licensing, activationID, deviceName, null, 0);
        }

        /// <summary>
        /// Converts a licence into a readable string.
        /// </summary>
        /// <param name="feature">Licence to transcribe</param>
        private static string GetFeatureInfo(IFeatureCollection featureCollection)
        {
            // Builds one block per feature, e.g. "name  V1.0  Count:1  permanent  Issued:...
            // Validity:...", each followed by a blank line. An empty collection gives an empty
            // string, which GetLicenceInfo turns into "No licences found."
            StringBuilder featureInfo = new StringBuilder();

            foreach (IFeature feature in featureCollection)
            {
                featureInfo.Append(feature.Name + "  ");
                featureInfo.Append("V" + feature.Version + "  ");
                featureInfo.Append("Count:" + feature.Count + "  ");
                if (feature.IsPerpetual)
                    featureInfo.Append("permanent  ");
                else
                {
                    featureInfo.Append("Start:" + feature.StartDate?.ToString("dd-MM-yy") + "  ");
                    featureInfo.Append("End:" + feature.Expiration?.ToString("dd-MM-yy") + "  ");
                }
                featureInfo.Append("Issued:" + feature.Issued?.ToString("dd-MM-yy") + "  ");
                if (feature.HostIds != null && feature.HostIds.Count > 0)
                {
                    featureInfo.Append("HostIDs:");
                    foreach (KeyValuePair<HostIdEnum, List<string>> stringListPair in feature.HostIds)
                    {
                        if ((stringListPair.Value != null) && (stringListPair.Value.Count() > 0))
                        {
                            featureInfo.Append(stringListPair.Key + " (");
                            foreach (string s in stringListPair.Value)
                                featureInfo.Append(s + ",");
                            // Removes the comma after the last host ID of this type before closing
                            // the bracket; the Count check above guarantees there is one to
                            // remove.
                            featureInfo.Remove(featureInfo.Length - 1, 1);
                            featureInfo.Append(")  ");
                        }
                    }
                }

                featureInfo.Append("Validity:" + feature.ValidStatusForAcquisition());
                featureInfo.Append(Environment.NewLine);
                featureInfo.Append(Environment.NewLine);
            }
            return featureInfo.ToString();
        }

        private static DateTime GetBuildDateTime(Assembly assembly)
        {
            // Reads the link time stamp from the PE header. The 4-byte value at offset 0x3C
            // locates the header, its 4-byte signature is skipped, and then the COFF file header
            // is marshalled into ImageFileHeader.
            string filePath = assembly.Location;
            if (File.Exists(filePath))
            {
                // Sized for the whole header and at least 4 bytes, so the same buffer holds the
                // offset first and the header afterwards.
                byte[] fileBytes = new byte[Math.Max(Marshal.SizeOf(typeof(ImageFileHeader)), 4)];

                using (FileStream fStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    fStream.Position = 0x3c;
                    fStream.Read(fileBytes, 0, 4);
                    fStream.Position = BitConverter.ToUInt32(fileBytes, 0);
                    // Skips the 4-byte PE signature so that the next read starts at the COFF
                    // header.
                    fStream.Read(fileBytes, 0, 4);
                    fStream.Read(fileBytes, 0, fileBytes.Length);
                }

                var pinnedHandle = GCHandle.Alloc(fileBytes, GCHandleType.Pinned);
                try
                {
                    var headerData = (ImageFileHeader)Marshal.PtrToStructure(pinnedHandle.AddrOfPinnedObject(), typeof(ImageFileHeader));
                    // TimeDateStamp counts seconds since 1970; one second is 10,000,000 ticks, and
                    // the 64-bit literal keeps the multiply from overflowing.
                    var datetimeNIX = new DateTime(1970, 1, 1) + new TimeSpan(headerData.TimeDateStamp * 10000000L);
                    var dateTimeLocal = TimeZone.CurrentTimeZone.ToLocalTime(datetimeNIX);
                    // Adjust for any difference due to Daylight Savings
                    if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(dateTimeLocal))
                        dateTimeLocal = dateTimeLocal.AddHours(1.0);
                    return dateTimeLocal;
                }
                finally
                {
                    pinnedHandle.Free();
                }
            }

            // When there is no file at the location, e.g. an assembly whose Location is empty, the
            // default DateTime of year 1 is returned.
            return new DateTime();
        }

        private static bool GetDateFromVersionNumber(string featureVersionNumber, out DateTime featureExpiry, out string errorMessage)
        {
            ushort majorVersion;
            ushort minorVersion;
            // On failure the expiry is left a day in the past, so the out value never looks
            // current.
            featureExpiry = DateTime.Now.AddDays(-1);
            if (!ExtractVersionNumbers(featureVersionNumber, out majorVersion, out minorVersion, out errorMessage))
                return false;

            // Major is the year and minor the month. A minor of 0 or above 12 makes the
            // constructor throw, and the callers' catch blocks handle it.
            DateTime featureExpiryWithin3Months = new DateTime(majorVersion, minorVersion, 1, 23, 59, 59);
            featureExpiryWithin3Months = featureExpiryWithin3Months.AddMonths(1);
            // The 1st of the month plus one month minus one day gives that month's last day at
            // 23:59:59, e.g. minor 2 ends on 28 or 29 February.
            featureExpiry = featureExpiryWithin3Months.AddDays(-1);
            return true;
        }

        private static bool GetDateFromVersionNumberHubStyle(string featureVersionNumber, out DateTime featureExpiry, out string errorMessage)
        {
            if (!GetDateFromVersionNumber(featureVersionNumber, out featureExpiry, out errorMessage))
                return false;

            // Moves the end to the 1st of the following month at 23:59:59.
            featureExpiry = featureExpiry.AddDays(1);
            return true;
        }
        private static string GetNewestVersionNumber(ILicensing licensing, LicensedFeature feature)
        {
            try
            {
                // Returns the last normalised version after ordering with the default string
                // comparer, or null when the feature is absent or the query throws. The result is
                // the normalised text, e.g. "2.00003", not the licence's own version text.
                return licensing.LicenseManager.GetFeatureCollection()
                    .Where(f => f.Name == feature.FeatureCode)
                    .Select(f => ConvertVersionToComparableString(f.Version))
                    .OrderBy(v => v)
                    .Select(v => v)
                    .LastOrDefault();
            }
            catch
            {
                return null;
            }
        }

        private static string ExtractInfoFromExceptionMessage(PublicLicensingException exception)
        {
            string returnString = string.Empty;
            if (exception != null && !string.IsNullOrEmpty(exception.Message))
            {
                returnString = exception.Message;

                // Drops everything up to the first colon, keeps text up to and including the last
                // period, then trims spaces. "E1: Operation failed. Extra" becomes "Operation
                // failed.".
                int whichIndex = returnString.IndexOf(':');
                if (whichIndex >= 0)
                    returnString = returnString.Remove(0, whichIndex + 1);
                whichIndex = returnString.LastIndexOf('.');
                if (whichIndex > 0)
                    returnString = returnString.Remove(whichIndex + 1);
                returnString = returnString.Trim(' ');
            }
            return returnString;
        }

        /// <summary>
        /// Checks Expiry of Features with matching Name (and optional Version) and, if any expire within a certain time, reports
        /// the date of the longest-dated in the message parameter.
        /// </summary>
        /// <param name="requestedFeature">Required Feature</param>
        private static void CheckForNearlyExpired(ILicensing licensing, LicensedFeature requestedFeature, out string message)
        {
            message = string.Empty;
            try
            {
                // Matches by name only, regardless of acquirability; with no match the message
                // stays empty.
                var filteredFeatures = licensing.LicenseManager.GetFeatureCollection().Where(f => f.Name == requestedFeature.FeatureCode);
                if (filteredFeatures == null || filteredFeatures.Count() < 1)
                    return;

                DateTime? chosenDate = new DateTime?();
                if (string.IsNullOrEmpty(requestedFeature.Version))
                {
                    // With no requested version, the latest expiration across all matching
                    // features is used. Features with no expiration, such as perpetual ones, are
                    // left out.
                    chosenDate = filteredFeatures
                        .Select(f => f.Expiration)
                        .Where(d => d.HasValue)
                        .OrderBy(x => x)
                        .Select(x => x)
                        .LastOrDefault();
                }
                else
                {
                    string requestedVersionComparable = ConvertVersionToComparableString(requestedFeature.Version);
                    // With a requested version, only features whose normalised version matches
                    // contribute their expirations.
                    chosenDate = filteredFeatures
                        .Where(f => ConvertVersionToComparableString(f.Version) == requestedVersionComparable)
                        .Select(f => f.Expiration)
                        .Where(d => d.HasValue)
                        .OrderBy(x => x)
                        .Select(x => x)
                        .LastOrDefault();
                }

                if (chosenDate.HasValue)
                {
                    // Warns when the latest expiry is within 14 days from now or already past,
                    // e.g. 10 days away warns while 20 days away does not. Any exception leaves
                    // the message empty.
                    if (DateTime.Now.AddDays(s_WarnIfExpiryWithinThisManyDays) > chosenDate)
                        message = string.Format("Licence due to expire on {0}.", ((DateTime)chosenDate).ToLongDateString());
                }
            }
            catch { }
        }
        #endregion
        #endregion
    }
}
