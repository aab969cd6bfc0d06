using System;
using GarviTor.Licensing.Utilities;

namespace GarviTor.Revo.GardaNia.Licensing
{
    /// <summary>
    /// This object contains all the necessary information to request a flexera authorization to use the gardania feature
    /// in the flexera cloud
    /// </summary>
    public class GardaNiaLicensing
    {
        /// <summary>
        /// Left null, so no creation date is passed to the hub check.
        /// </summary>
        private static readonly DateTime? s_SoftwareCreationDate = null;
        /// <summary>
        /// Built once per process from the constant below; const fields are compile-time values, so
        /// reading s_GardaNiaFeatureName here works even though it is declared later in the
        /// class.
        /// </summary>
        private static readonly LicensedFeature s_GardaNiaFeatureInfo = new LicensedFeature(s_GardaNiaFeatureName, new GardaNiaInfo().ApplicationTitle, "");

        private FlexeraUtilities m_FlexeraLicensor;

        public string LicensingFolder
        {
            get { return m_FlexeraLicensor.LicensingFolder; }
        }

        public GardaNiaLicensing()
        {
            ResetLicence();
        }

        public void ResetLicence()
        {
            // Replaces the licensor, so any folder set through the Set methods is lost and must be
            // applied again after a reset.
            m_FlexeraLicensor = new FlexeraUtilities(new LicensingType(LicensingType.FNOServerTypes.Production, LicensingType.SecureAnchoringTypes.Reduced, false));
        }

        public void SetLicenceFolderFromFileIfExists()
        {
            m_FlexeraLicensor.SetLicenceFolderFromFileIfExists();
        }

        public void SetAndStoreLicenceFolder(string licensingFolderName)
        {
            m_FlexeraLicensor.SetAndStoreLicenceFolder(licensingFolderName);
        }

        public void SetFixedLicenceFolder(string licensingFolderName)
        {
            m_FlexeraLicensor.SetFixedLicenceFolder(licensingFolderName);
        }
        /// <summary>
        /// call this method first to check if the feature is licensed or not
        /// </summary>
        public bool IsLicenceValid(out string errorMessage, out string nearlyExpiredMessage)
        {
            // Out parameters must be assigned on every path; these blanks are overwritten by the
            // hub check below.
            errorMessage = "";
            nearlyExpiredMessage = "";
            return m_FlexeraLicensor.IsFeatureLicensedInHub(s_GardaNiaFeatureInfo, s_SoftwareCreationDate, System.Reflection.Assembly.GetExecutingAssembly(), out errorMessage, out nearlyExpiredMessage);
        }
        private const string s_GardaNiaFeatureName = "gardania";
    }
}
