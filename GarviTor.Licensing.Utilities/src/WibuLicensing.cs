using System;
using System.Collections.Generic;
using CodeMeter;

namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// Static wrapper around the CodeMeter API. All calls share a single Api instance.
    /// </summary>
    public class WibuLicensing
    {
        /// <summary>
        /// The firm code values must match those issued with the licences. Production uses
        /// Garvitor; other server types use Universal.
        /// </summary>
        public enum FirmCode : uint
        {
            Universal = 6000010,
            Garvitor = 6001550,
        }

        public enum Product : uint
        {
            /// <summary>
            /// Zero is kept as the "not set" value for applications without a Wibu product.
            /// </summary>
            Invalid = 0,

            // WibuHub
            Nrrslam_Hub = 8000,
            Colouriser_Hub = 8001,
            DatasetMerger_Hub = 8002,
            AdjustToControl_Hub = 8003,
            Floorplan_Hub = 8004,
            Revo360ImageMatcher_Pano_Hub = 8005,
            ZebBpImageAligner_Locate_Hub = 8006,
            ZebBpImageAligner_Discovery_Hub = 8007,

            // WibuConnect
            Nrrslam_Connect = 9000,
            Colouriser_Connect = 9001,
            DatasetMerger_Connect = 9002,
            AdjustToControl_Connect = 9003,
            Floorplan_Connect = 9004,
            AdjustToControl2_Connect = 9100,
            ControlPointRegistration_Connect = 9101,
            DataCleaning_Connect = 9102,
            FilteringTools_Connect = 9103,
            FloorfinderCs_Connect=9104,
            GpsConversion_Connect=9105,
            GsPhoneSync_Connect=9106,
            Revo360ImageMatcher_StopAndGoSync_Connect=9107,
            VerticalProfiler_Connect=9108,
            VoxelChangeMap_Connect=9109,
            ZebBpImageAligner_Locate_Connect=9110,
            ZebBpImageAligner_Discovery_Connect=9111,

            // GardaNia
            GardaNiaIVSuite,
            GardaNiaImageMatching,
            GardaNiaRevoQuestImageStitcher,
        };

        /// <summary>
        /// One Api instance is shared by all calls. CmGetLastErrorCode2 reports on the most recent
        /// call made through it, so the order of calls matters.
        /// </summary>
        static CodeMeter.Api s_CodeMeterApi = new CodeMeter.Api();

        // Give a warning if this number of days ahead of expiry.
        private static readonly int s_WarnIfExpiryWithinThisManyDays = 14;

        // Used for default dates.
        private static readonly DateTime s_DefaultDateTime = new DateTime(2000, 1, 1, 0, 0, 0, 0);

        /// <summary>Get a message if the licence has nearly expired.</summary>
        public static string GetExpirationWarningIfSoon(FirmCode firmCode, Product product)
        {
            // Public overload that takes enums. The casts hide CodeMeter's uint codes from
            // callers.
            return GetExpirationWarningIfSoon((uint)firmCode, (uint)product);
        }

        /// <summary>Check whether the product is licensed for this release date.</summary>
        public static bool CanAccessProduct(FirmCode firmCode, Product product, string binaryReleaseDate, out string errorMessage)
        {
            // The release date is still a string here. Parsing it and falling back when it is
            // invalid happen in the helper.
            return CanAccessProductCode((uint)firmCode, (uint)product, binaryReleaseDate, out errorMessage);
        }

        #region Helper functions
        /// <summary>
        /// Turns the date string into a DateTime before the CodeMeter check.
        /// </summary>
        private static bool CanAccessProductCode(uint firmCode, uint productCode, string binaryReleaseDate, out string errorMessage)
        {
            DateTime dateTimeBinaryReleaseDate;
            // A null, empty or unparsable date falls back to the default date instead of failing.
            // Parsing uses the current culture.
            if (string.IsNullOrEmpty(binaryReleaseDate) || !DateTime.TryParse(binaryReleaseDate, out dateTimeBinaryReleaseDate))
            {
                dateTimeBinaryReleaseDate = s_DefaultDateTime;
            }
            // Calls the DateTime overload.
            return CanAccessProductCode(firmCode, productCode, dateTimeBinaryReleaseDate, out errorMessage);
        }

        /// <summary>Check whether licences for the provided <see cref="FirmCode"/> permit access to products
        /// released at the date passed as the binary release date.</summary>
        /// <param name="firmCode">Which firm licenses to check.</param>
        //
        // CmAccess2 itself will return null if the licence check fails, and
        // details can be obtained from CmGetLastErrorCode2().
        //
        // We want to return a display-friendly message rather than an integer
        // code, so the translation to english happens locally.
        private static bool CanAccessProductCode(
                                uint firmCode,
                                uint productCode,
                                DateTime binaryReleaseDate,
                                out string errorMessage)
        {
            // Empty on success, as callers expect.
            errorMessage = "";

            // The release date is sent with the request, so CodeMeter refuses licences that do not
            // cover a build of this date.
            var access = new CmAccess2
            {
                FirmCode = firmCode,
                ProductCode = productCode,

                // Check that the release date of this product
                // is permitted by the licence.
                ReleaseDate =
                {
                    Day = (ushort)binaryReleaseDate.Day,
                    Month = (ushort)binaryReleaseDate.Month,
                    Year = (ushort)binaryReleaseDate.Year,
                }
            };

            // A null result means access was refused. The reason is read from the last error
            // immediately, before any other API call.
            var entry = s_CodeMeterApi.CmAccess2(
                            CmAccessOption.CmAccessDefaultOption,
                            access);

            // Must be checked before any other CodeMeter call, or the last error code would be
            // overwritten.
            if (entry == null)
            {
                // Licence not permitted for this product as of this release date.
                errorMessage = GetDisplayFriendlyLastError();

                return false;
            }

            // Valid licence for this product.
            return true;
        }

        /// <summary>Get all licensed box entries for the provided product.</summary>
        private static List<CmBoxEntry2> GetAllBoxEntries(uint firmCode, uint productCode)
        {
            // No release date is given, so this query is not limited by build date.
            var access = new CmAccess2
            {
                FirmCode = firmCode,
                ProductCode = productCode,
            };

            // The returned entry, which may be null, is passed straight to CmGetBoxContents2
            // below.
            var entry = s_CodeMeterApi.CmAccess2(
                CmAccessOption.CmAccessDefaultOption,
                access);


            var clientInfo = new CmBoxInfo();
            var contentsOption = CmGetBoxContentsOption.CmGetBoxContentsDefaultOption;

            var result = new List<CmBoxEntry2>();
            // Box contents cover the whole firm code, so other products' entries are filtered out
            // below.
            foreach (var boxEntry in s_CodeMeterApi.CmGetBoxContents2(entry, contentsOption, firmCode, clientInfo))
            {
                // Keeps only entries for the requested product. Empty if none are found.
                if (boxEntry.ProductCode == productCode)
                {
                    result.Add(boxEntry);
                }
            }
            return result;
        }

        /// <summary>Work out if this expiry is within the warning period.</summary>
        private static bool IsDateTimeWithinTheNextNDays(DateTime dateTime, int numberOfDays)
        {
            // Expiry times are compared against UTC.
            var utcNow = DateTime.UtcNow;

            // An expiry that has already passed gives no warning. That case is reported as an
            // error by the access check.
            if (dateTime < utcNow)
            {
                return false;
            }

            // The window is the fixed 14-day setting, not the numberOfDays argument. With 14 days,
            // an expiry exactly 14 days from now is outside the window.
            if (DateTime.UtcNow.AddDays(s_WarnIfExpiryWithinThisManyDays) <= dateTime)
            {
                return false;
            }

            return true;
        }

        /// <summary>Get a message if any licence has nearly expired - within 14 days.
        /// Used from code that doesn't want to import the <see cref="CodeMeter"/> namespace.</summary>
        private static string GetExpirationWarningIfSoon(uint firmCode, uint productCode)
        {
            // No product entries means no warning, not an error.
            var entries = GetAllBoxEntries(firmCode, productCode);
            if (entries.Count <= 0)
            {
                return "";
            }

            // We need to return a message based on the one that lasts the longest.
            var bestExpiryDate = s_DefaultDateTime;
            foreach (var box in entries)
            {
                // If one entry lasts longer than the others, the sooner expiries are ignored.
                var newExpiryDate = box.ExpirationTime.GetDateTime();
                if (newExpiryDate > bestExpiryDate)
                {
                    bestExpiryDate = newExpiryDate;
                }
            }

            // For example, if the latest expiry is 10 days away, this warns. If it is 20 days
            // away, it returns "".
            if (!IsDateTimeWithinTheNextNDays(bestExpiryDate, s_WarnIfExpiryWithinThisManyDays))
            {
                return "";
            }

            // The date text uses the current culture's long date format.
            return $"Licence due to expire on {bestExpiryDate.ToLongDateString()}.";
        }

        /// <summary>Get a plain text message that helps client code understand
        /// why a licence check may have failed.</summary>
        private static string GetDisplayFriendlyLastError()
        {
            // IDs of licence errors that we want messages for.
            var errorId = s_CodeMeterApi.CmGetLastErrorCode2();
            switch ((int)errorId)
            {
            // The cases below have fixed wording. Any other code falls through to CodeMeter's own
            // error text.
            case (int)ErrorCodes2.CmErrorExpired:

                return "Licence is expired.";

            case (int)ErrorCodes2.CmErrorReleaseTooNew:

                return "This release is not permitted by the installed licence(s).";

            case (int)ErrorCodes2.CmErrorDongleNotFound:

                return "No valid licence found.";

            default:

                return $"Licence check failed ({s_CodeMeterApi.CmGetLastErrorText()}).";
            }
        }
        #endregion
    }
}
