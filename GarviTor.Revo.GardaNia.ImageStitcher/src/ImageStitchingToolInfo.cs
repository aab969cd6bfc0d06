/*
 * Supplies the image stitcher's licensing identity: its title, licence feature name, Wibu product
 * and Faro product description, by overriding the ApplicationLicenceInfo members.
 */
using GarviTor.Licensing.Utilities;

namespace GarviTor.Revo.GardaNia.ImageStitcher
{
    public class ImageStitchingToolInfo : ApplicationLicenceInfo
    {
        public ImageStitchingToolInfo() { }

        public override string ApplicationTitle => "GardaNia Image Stitcher";

        public override string LicenceFeatureName => "gardania";

        public override GarviTor.Licensing.Utilities.WibuLicensing.Product WibuProduct => GarviTor.Licensing.Utilities.WibuLicensing.Product.GardaNiaRevoQuestImageStitcher;

        /// <summary>
        /// Expression-bodied, so GetLatestSceneProductDescription is called again each time this
        /// property is read.
        /// </summary>
        public override GarviTor.Licensing.Utilities.FaroLicensing.ProductDescription FaroProductDescription => GarviTor.Licensing.Utilities.FaroLicensing.GetLatestSceneProductDescription();
    }
}
