namespace GarviTor.Licensing.Utilities {
    /// <summary>Licence check utility methods.</summary>
    public class LicenceChecks {
        /// <summary>This is the call you need to check a Flexera licence.
        /// If you need to check both ways (ie. use Wibu and Flexera at the same time),
        /// use this to check Flexera, and <see cref="WibuLicensing.CanAccessProduct(WibuLicensing.FirmCode, WibuLicensing.Product, string, out string)"/>
        /// to check Wibu.</summary>
        /// <param name="applicationLicenceInfo">Everything the app knows about its licence requirements.</param>
        /// <param name="trustedStorageFolder">The fixed licence folder to use.</param>
        /// <param name="binaryReleaseDateString">Always supply this if your app uses binaryReleaseDate.</param>
        /// <param name="errorMessage">Return empty if the licence check is OK. Otherwise an error message.</param>
        /// <returns>True if the app is licensed to run.</returns>
        public static bool CheckLicensing(
            ApplicationLicenceInfo applicationLicenceInfo,
            string trustedStorageFolder,
            string binaryReleaseDateString,
            out string errorMessage) {
            // A new handler is created on every call, so no licence state carries over between
            // checks.
            var licenseUtils = new FlexeraFeatureLicenceHandler(applicationLicenceInfo, binaryReleaseDateString);
            // Must come before IsLicenceValid so the check reads from the given folder and not the
            // default one.
            licenseUtils.SetFixedLicenceFolder(trustedStorageFolder);

            string nearlyExpiredMessage;
            // The near-expiry message is dropped. Only the pass or fail result and the error
            // message reach the caller.
            return licenseUtils.IsLicenceValid(out errorMessage, out nearlyExpiredMessage);
        }
    }
}
