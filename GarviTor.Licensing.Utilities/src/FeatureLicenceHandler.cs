namespace GarviTor.Licensing.Utilities
{
    /// <summary>Licence handler abstraction for the abstract Feature classes.
    /// Essentially a strategy pattern (https://en.wikipedia.org/wiki/Strategy_pattern).
    /// 
    /// This has two implementations (Wibu, Flexera).
    /// 
    /// See the <see cref="LicenceChecks"/>, <see cref="FlexeraFeatureLicenceHandler"/>
    /// and <see cref="WibuFeatureLicenceHandler"/> classes.</summary>
    public abstract class FeatureLicenceHandler
    {
        /// <summary>The server to use - UAT or Production.
        /// Provided by the application licence info.</summary>
        protected readonly LicensingType.FNOServerTypes m_ServerType;

        /// <summary>The release date of the binaries to be checked against the licence.</summary>
        protected readonly string m_BinaryReleaseDateString = "";

        /// <summary>
        /// The release date string is passed through unchanged. Each implementation parses it in
        /// its own way.
        /// </summary>
        public FeatureLicenceHandler(ApplicationLicenceInfo applicationLicenceInfo, string binaryReleaseDateString = "")
        {
            m_BinaryReleaseDateString = binaryReleaseDateString;
            // Read once here, so later changes to the application info have no effect on this
            // handler.
            m_ServerType = applicationLicenceInfo.ServerType;
        }

        /// <summary>Implementation-specific method to check the full-on licence that all features need.</summary>
        public virtual bool IsLicenceValid(out string errorMessage)
        {
            // The base returns not licensed, so a subclass that forgets to override always fails
            // closed.
            errorMessage = "";
            return false;
        }

        /// <summary>
        /// The base also fails closed, and both messages are empty.
        /// </summary>
        public virtual bool IsLicenceValid(out string errorMessage, out string nearlyExpiredMessage)
        {
            errorMessage = "";
            nearlyExpiredMessage = "";
            return false;
        }

        /// <summary>Which implementation path are we using.</summary>
        public abstract Implementation GetImplementation();

        /// <summary>Which implementation is in use.</summary>
        public enum Implementation
        {
            Flexera,
            Wibu,
            Unknown,
        };
    }

    /// <summary>Class to allow Wibu code to be unified with Flexera code.</summary>
    public class WibuFeatureLicenceHandler : FeatureLicenceHandler
    {
        private readonly WibuLicensing.Product m_Product;

        public WibuFeatureLicenceHandler(ApplicationLicenceInfo applicationLicenceInfo, string binaryReleaseDateString = "")
                        :
                base(applicationLicenceInfo, binaryReleaseDateString)
        {
            // The product is fixed at construction. It is Invalid unless the application overrides
            // WibuProduct.
            m_Product = applicationLicenceInfo.WibuProduct;
        }

        /// <summary>Implementation-specific method to check the full-on licence that all features need.</summary>
        public override bool IsLicenceValid(out string errorMessage)
        {
            errorMessage = "";
            // Production uses the Garvitor firm code; any other server type uses Universal.
            if (m_ServerType == LicensingType.FNOServerTypes.Production)
            {
                return WibuLicensing.CanAccessProduct(
                    WibuLicensing.FirmCode.Garvitor,
                    m_Product,
                    m_BinaryReleaseDateString,
                    out errorMessage);
            }

            return WibuLicensing.CanAccessProduct(
                WibuLicensing.FirmCode.Universal,
                m_Product,
                m_BinaryReleaseDateString,
                out errorMessage);
        }

        /// <summary>Implementation-specific method to check the full-on licence that all features need,
        /// adding an optional warning message if the Wibu licence is about to expire.</summary>
        public override bool IsLicenceValid(out string errorMessage, out string nearlyExpiredMessage)
        {
            // The expiry warning below is built even when the licence check fails.
            var isValid = IsLicenceValid(out errorMessage);

            // Must pick the same firm code as IsLicenceValid, or the warning would describe a
            // different licence.
            var firmCode = WibuLicensing.FirmCode.Universal;
            if (m_ServerType == LicensingType.FNOServerTypes.Production)
            {
                firmCode = WibuLicensing.FirmCode.Garvitor;
            }
            // This is a second CodeMeter query. It does not affect isValid or errorMessage.
            nearlyExpiredMessage = WibuLicensing.GetExpirationWarningIfSoon(firmCode, m_Product);

            return isValid;
        }

        /// <summary>Report back what implementation we are using.</summary>
        public override Implementation GetImplementation()
        {
            return Implementation.Wibu;
        }
    }

    /// <summary>Class to allow Flexera code to be used where needed.</summary>
    public class FlexeraFeatureLicenceHandler : FeatureLicenceHandler
    {
        /// <summary>Our licensing folder, which is where we store licence files.</summary>
        public string LicensingFolder
        {
            get
            {
                return m_FlexeraLicensor.LicensingFolder;
            }
        }

        private readonly LicensedFeature m_FeatureInfo;
        /// <summary>
        /// The initializer is replaced in the constructor by the application's AnchorType.
        /// </summary>
        private readonly LicensingType.SecureAnchoringTypes m_AnchorType =
                                                    LicensingType.SecureAnchoringTypes.Reduced;
        private readonly bool m_CanCreateHostID;
        private FlexeraUtilities m_FlexeraLicensor;

        public FlexeraFeatureLicenceHandler(ApplicationLicenceInfo applicationLicenceInfo, string binaryReleaseDateString = "")
                        :
                base(applicationLicenceInfo, binaryReleaseDateString)
        {
            m_FeatureInfo = new LicensedFeature(
                    applicationLicenceInfo.LicenceFeatureName,
                    applicationLicenceInfo.LicenceFeatureDescription,
                    applicationLicenceInfo.LicenceFeatureVersion);

            // The anchor type and host ID flag must be set before ResetLicence, because the new
            // FlexeraUtilities reads them.
            m_AnchorType = applicationLicenceInfo.AnchorType;
            m_CanCreateHostID = applicationLicenceInfo.CanCreateHostID;
            // Builds the first Flexera wrapper. Without this call, m_FlexeraLicensor would be
            // null.
            ResetLicence();
        }

        /// <summary>Reset all caches after doing something like adding to the licence folder.
        /// 
        /// Public so the install script can use it after adding a licence file.</summary>
        public void ResetLicence()
        {
            // Replacing the wrapper drops any folder set earlier. Call a folder setter again after
            // a reset.
            m_FlexeraLicensor = new FlexeraUtilities(new LicensingType(m_ServerType, m_AnchorType, m_CanCreateHostID));
        }

        /// <summary>Look for the cached entire path to the licence folder, in case an installation
        /// process knows about it.</summary>
        public void SetLicenceFolderFromFileIfExists()
        {
            m_FlexeraLicensor.SetLicenceFolderFromFileIfExists();
        }

        /// <summary>Cache the entire path to the licence folder so future tools do not have to look
        /// for config files or other properties.</summary>
        public void SetAndStoreLicenceFolder(string licensingFolderName)
        {
            m_FlexeraLicensor.SetAndStoreLicenceFolder(licensingFolderName);
        }

        /// <summary>Set a licence folder with no caching.</summary>
        public void SetFixedLicenceFolder(string licensingFolderName)
        {
            m_FlexeraLicensor.SetFixedLicenceFolder(licensingFolderName);
        }

        /// <summary>Check the full-on licence that all features need, returning the error message where applicable.</summary>
        public override bool IsLicenceValid(out string errorMessage)
        {
            string nearlyExpiredMessage;
            // The near-expiry message is discarded. Callers who want it should use the two-output
            // overload.
            return IsLicenceValid(out errorMessage, out nearlyExpiredMessage);
        }

        /// <summary>Check the full-on licence that all features need, returning optional "About to expire" message.</summary>
        public override bool IsLicenceValid(out string errorMessage, out string nearlyExpiredMessage)
        {
            // The feature code, version and release date string all come from the values set at
            // construction.
            return m_FlexeraLicensor.IsFeatureVersionLicensedV2(
                m_FeatureInfo.FeatureCode,
                m_FeatureInfo.Version,
                m_BinaryReleaseDateString,
                out errorMessage,
                out nearlyExpiredMessage);
        }

        /// <summary>Which implementation are we using?</summary>
        public override Implementation GetImplementation()
        {
            return Implementation.Flexera;
        }
    }
}
