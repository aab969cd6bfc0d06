namespace GarviTor.Licensing.Utilities
{
    /// <summary>Derive from this class to provide information on the licence, its server, and other settings for processing.
    /// Two basic licence types are supported, as described by <see cref="LicensingType"/>.</summary>
    public abstract class ApplicationLicenceInfo
    {
        /// <summary>Which server to use. Production version is default.</summary>
        public LicensingType.FNOServerTypes ServerType
        {
            get
            {
                // Not virtual, so every application reports Production. The Wibu handler then
                // always uses the Garvitor firm code.
                return LicensingType.FNOServerTypes.Production;
            }
        }

        /// <summary>The secure anchoring level to use: None, Full or Reduced.</summary>
        public virtual LicensingType.SecureAnchoringTypes AnchorType
        {
            get
            {
                // Reduced is the default mode, as described in LicensingType.SecureAnchoringTypes.
                // Applications may override it.
                return LicensingType.SecureAnchoringTypes.Reduced;
            }
        }

        /// <summary>Whether a host ID may be created for licensing.</summary>
        public virtual bool CanCreateHostID
        {
            get
            {
                // Off by default. An application must opt in before the Flexera layer may create a
                // host ID.
                return false;
            }
        }

        #region per-application hard-coded properties

        /// <summary>The licence feature name, hard-coded per application</summary>
        public abstract string LicenceFeatureName
        {
            get;
        }

        /// <summary>The licence feature description, defaulting to the app title which can be set by the application if needed.</summary>
        public virtual string LicenceFeatureDescription
        {
            get
            {
                // Defaults to ApplicationTitle, so overriding the title also changes this
                // description unless it is overridden too.
                return ApplicationTitle;
            }
        }

        /// <summary>The licence feature version.</summary>
        public virtual string LicenceFeatureVersion
        {
            get
            {
                // Passed as the feature version to the Flexera check, so it must match the version
                // the licence grants.
                return "1.0";
            }
        }

        /// <summary>
        /// Used only by the Wibu handler. The Flexera path uses LicenceFeatureName and
        /// LicenceFeatureVersion instead.
        /// </summary>
        public abstract WibuLicensing.Product WibuProduct { get; }

        /// <summary>Wibu products of which any one valid licence is enough.</summary>
        public virtual System.Collections.Generic.List<WibuLicensing.Product> WibuProductSetNeedJustOneValid
        {
            get
            {
                return new System.Collections.Generic.List<WibuLicensing.Product>() { WibuProduct };
            }
        }

        /// <summary>The Faro product whose licence the application relates to, if any.</summary>
        public virtual FaroLicensing.ProductDescription FaroProductDescription
        {
            get
            {
                return null;
            }
        }

        #endregion

        public virtual string ApplicationTitle
        {
            get
            {
                // This fallback title is also used as the console title and the default feature
                // description.
                return "GarviTor Application";
            }
        }
    }
}
