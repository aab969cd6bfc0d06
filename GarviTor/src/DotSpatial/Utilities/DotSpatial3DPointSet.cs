using GarviTor.Spatial;

namespace GarviTor.DotSpatial.Utilities
{
	/// <summary>
	/// A set of geographic points to be projected together.
	/// </summary>
	public class DotSpatial3DPointSet
	{
		public GeoLLADataPoint[] Points { get; private set; }

		public DotSpatial3DPointSet(GeoLLADataPoint[] points)
		{
			Points = points;
		}
	}
}
