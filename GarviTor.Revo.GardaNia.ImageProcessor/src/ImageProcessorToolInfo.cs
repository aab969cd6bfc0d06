/*
 * Supplies the licensing details that the base class reads through overrides: an application
 * title, a licence feature name, one product code and a list of two product codes built once per
 * instance.
 */
using GarviTor.Licensing.Utilities;
using static GarviTor.Licensing.Utilities.WibuLicensing;
using System.Collections.Generic;

namespace GarviTor.Revo.GardaNia.ImageProcessor
{
    /// <summary>
    /// Class of product info for Image Processor
    /// </summary>
    public class ImageProcessorToolInfo : ApplicationLicenceInfo
    {
        private const Product s_WibuProduct_Hub = (Product)8007;
        private const Product s_WibuProduct_Connect = (Product)9111;

        private readonly List<Product> m_AllWibuProducts = new List<Product>() { s_WibuProduct_Hub, s_WibuProduct_Connect };

        public override string ApplicationTitle => "GardaNia Image Processor";

        public override string LicenceFeatureName => "gardania";

        /// <summary>
        /// The single product reported is the second entry of that list.
        /// </summary>
        public override Product WibuProduct => s_WibuProduct_Connect;

        public override List<Product> WibuProductSetNeedJustOneValid => m_AllWibuProducts;
    }
}
