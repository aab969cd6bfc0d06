/*
 * Supplies a fixed licensing fingerprint string built from three literal parts, with no input,
 * machine data or shared state involved.
 */
namespace GarviTor.Licensing.Utilities
{
    /// <summary>General licensing helpers.</summary>
    public static class GeneralLicensing
    {
        /// <summary>Get the licensing fingerprint string.</summary>
        public static string GetLicensingFingerprint()
        {
            var first = "1";
            var second = "X";
            var third = "P";
            // Parts join in argument order with no separators, so every call returns the same
            // three-character string.
            return string.Format("{0}{1}{2}", first, second, third);
        }
    }
}
