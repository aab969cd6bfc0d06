namespace GarviTor.Licensing.Utilities
{
    /// <summary>Hard-coded licensing settings we use.
    /// 
    /// Created to make it easier to provide a caching capability for our use of FlexeraUtilities.</summary>
    public class LicensingType
    {
        /// <summary>
        /// Values are fixed at construction. A change needs a new instance, and so a new
        /// FlexeraUtilities via ResetLicence.
        /// </summary>
        public LicensingType(FNOServerTypes serverType, SecureAnchoringTypes anchoring, bool canCreateHostID)
        {
            ServerType = serverType;
            Anchoring = anchoring;
            CanCreateHostID = canCreateHostID;
        }

        #region FNO-specific constants that make sense in an enum class

        /// <summary>Which server is this.</summary>
        public enum FNOServerTypes
        {
            /// <summary>FNO UAT server.</summary>
            UAT,

            /// <summary>FNO production server.</summary>
            Production
        }

        /// <summary>Which secure anchoring mode is being used, which is to do with how we talk to the cloud server.
        /// 
        /// FLXBORROW_SECURE_ANCHOR_ANCHORMODE - Direct access to the cloud license server vs. anchoring
        /// via Secure Anchored interface to cloud.
        /// - FLXBORROW_SECURE_ANCHOR_ANCHORMODE_FULL - Direct access to cloud with username/password.
        /// - FLXBORROW_SECURE_ANCHOR_ANCHORMODE_REDUCED - Direct access without username/password.
        /// - FLXBORROW_SECURE_ANCHOR_ANCHORMODE_NONE - Not a secure anchored license.</summary>
        public enum SecureAnchoringTypes
        {
            /// <summary>Not secure cloud based.</summary>
            None = 0,

            /// <summary>Direct access to cloud with username/password.</summary>
            Full,

            /// <summary>This is the one we use: FLXBORROW_SECURE_ANCHOR_ANCHORMODE_REDUCED</summary>
            Reduced
        }

        /// <summary>Which licensing server to use.</summary>
        public FNOServerTypes ServerType { get; private set; }

        /// <summary>Secure cloud-based anchoring mode.</summary>
        public SecureAnchoringTypes Anchoring { get; private set; }

        /// <summary>Whether a host ID may be created.</summary>
        public bool CanCreateHostID { get; private set; }
        #endregion
    }
}
