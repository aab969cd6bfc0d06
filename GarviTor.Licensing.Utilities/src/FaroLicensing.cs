namespace GarviTor.Licensing.Utilities
{
    /// <summary>Product descriptions for licences of Faro products.</summary>
    public static class FaroLicensing
    {
        /// <summary>Describes a licensed product.</summary>
        public class ProductDescription
        {
        }

        /// <summary>The description of the latest Scene product.</summary>
        public static ProductDescription GetLatestSceneProductDescription()
        {
            return new ProductDescription();
        }
    }
}
