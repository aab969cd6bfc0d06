/*
 * Supplies this tool group's title, data folder paths and licence identifiers. It does this by
 * overriding the base licence-info members with fixed values, except for the product description,
 * which is fetched from a licensing helper.
 */
using System.IO;
using System.Xml.Serialization;

using GarviTor.Licensing.Utilities;

namespace GarviTor.Revo.GardaNia
{
    public class GardaNiaInfo : ApplicationLicenceInfo
    {
        #region Public Properties

        /// <summary>
        /// Also used as a folder name in the settings file path, so changing it moves where
        /// settings are stored.
        /// </summary>
        public static string ApplicationGroupTitle { get { return "GardaNia Tools"; } }

        public static string BackpackDataFolder { get { return @"\\fileserver.example\datasets\Private\Backpack data"; } }

        /// <summary>
        /// Rebuilt on each access by appending a subfolder to BackpackDataFolder.
        /// </summary>
        public static string UnitTestingFolder { get { return Path.Combine(BackpackDataFolder, @"Software Unit Testing"); } }
        #endregion

        #region Constructors

        public GardaNiaInfo() : base () {

            // Nothing to construct

        }

        #endregion

        #region ApplicationLicenceInfo Implementation

        public override string LicenceFeatureName {

            get { return "gardania"; }

        }

        public override WibuLicensing.Product WibuProduct {

            get { return WibuLicensing.Product.GardaNiaIVSuite; }
        
        }
        
        public override FaroLicensing.ProductDescription FaroProductDescription {

            // Obtained by a call on every read rather than held as a constant.
            get { return FaroLicensing.GetLatestSceneProductDescription(); }
        
        }

        #endregion

    }
}
