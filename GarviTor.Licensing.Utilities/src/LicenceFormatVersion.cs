/*
 * Licence format versions; undefined is first, so it is the default value.
 */
namespace GarviTor.Licensing.Utilities
{
    public enum LicenceFormatVersion
    {
        undefined,
        v1,
        v2
    }
}
