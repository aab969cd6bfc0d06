namespace GarviTor.Spatial
{
    /// <summary>A point of a point cloud, as handed to a <see cref="GarviTor.Licensing.Utilities.LicensedProcessor"/>.</summary>
    public class PointCloudPoint
    {
    }
}
