// STAND-IN: placeholders for the producer identity data that FlexeraUtilities' constructor
// reads. The real data is key material and is not here; each placeholder holds no key.
namespace GarviTor.Licensing.IdentityData
{
    /// <summary>Placeholder for the UAT identity (no anchoring): no key in it.</summary>
    public static class TestIdentityClient
    {
        public static byte[] IdentityData { get; } = new byte[0];
    }

    /// <summary>Placeholder for the UAT identity (full anchoring): no key in it.</summary>
    public static class TestIdentityClientSecure
    {
        public static byte[] IdentityData { get; } = new byte[0];
    }

    /// <summary>Placeholder for the UAT identity (reduced anchoring): no key in it.</summary>
    public static class TestIdentityClientSecureLite
    {
        public static byte[] IdentityData { get; } = new byte[0];
    }

    /// <summary>Placeholder for the production identity (no anchoring): no key in it.</summary>
    public static class ProductionIdentityClient
    {
        public static byte[] IdentityData { get; } = new byte[0];
    }

    /// <summary>Placeholder for the production identity (full anchoring): no key in it.</summary>
    public static class ProductionIdentityClientSecure
    {
        public static byte[] IdentityData { get; } = new byte[0];
    }

    /// <summary>Placeholder for the production identity (reduced anchoring): no key in it.</summary>
    public static class ProductionIdentityClientSecureLite
    {
        public static byte[] IdentityData { get; } = new byte[0];
    }
}
