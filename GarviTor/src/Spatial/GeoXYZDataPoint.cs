namespace GarviTor.Spatial
{
	/// <summary>
	/// A point in a projected or local cartesian system.
	/// </summary>
	public class GeoXYZDataPoint
	{
		public double X { get; private set; }
		public double Y { get; private set; }
		public double Z { get; private set; }

		public GeoXYZDataPoint(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}
}
