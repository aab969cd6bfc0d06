/*
 * Supplies the image matcher's title, licence feature name and licensing product descriptors to
 * the shared licence base class. CalibrationInfo uses the title to build its storage folder path.
 */
using GarviTor.Licensing.Utilities;

namespace GarviTor.Revo.GardaNia.ImageMatcher;

public class ImageMatchingToolInfo : ApplicationLicenceInfo
{
    public override string ApplicationTitle => "GardaNia Image Matcher";

    public override string LicenceFeatureName => "gardania";

    public override WibuLicensing.Product WibuProduct => WibuLicensing.Product.GardaNiaImageMatching;

    public override FaroLicensing.ProductDescription FaroProductDescription => FaroLicensing.GetLatestSceneProductDescription();
}
