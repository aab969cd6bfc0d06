/*
 * Extensions on IFeature: one treats a feature as acquirable only when its acquisition status
 * check returns Ok, the other trims its vendor string.
 */
using FlxDotNetClient;

namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    ///     Helper extensions to make working with features easier
    /// </summary>
    public static class FeatureExtensions
    {
        public static bool CanBeAcquired(this IFeature feature)
        {
            return feature.ValidStatusForAcquisition() == ErrorCode.Ok;
        }
      

        public static string TrimmedVendorString(this IFeature feature)
        {
            // The feature must also implement IExtendedLicensingAttributes or this cast throws; a
            // null vendor string gives null.
            return ((IExtendedLicensingAttributes)feature).VendorString?.Trim();
        }
    }
}
