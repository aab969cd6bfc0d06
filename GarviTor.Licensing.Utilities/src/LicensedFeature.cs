namespace GarviTor.Licensing.Utilities
{
    /// <summary>Information on a licensed feature.
    /// 
    /// The code and version need to be registered as supported licences.</summary>
    /// <remarks>This class is just a data object.</remarks>
    public class LicensedFeature
    {
        /// <summary>Feature code to use, as defined by the licence admin process.</summary>
        public string FeatureCode
        {
            // Set only in the constructor. Compared with the feature names in the licence.
            get;
        }

        /// <summary>Human-readable name to describe the feature. Not necessarily the same as the licence name.</summary>
        public string FeatureName
        {
            get;
        }

        /// <summary>The version of the feature.</summary>
        public string Version
        {
            get;
        }

        /// <summary>
        /// No values are checked. Null or empty values are passed as-is to the Flexera check.
        /// </summary>
        public LicensedFeature(string featureCode, string featureName, string version)
        {
            FeatureCode = featureCode;
            FeatureName = featureName;
            Version = version;
        }
    }
}
