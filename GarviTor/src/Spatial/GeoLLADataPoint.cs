namespace GarviTor.Spatial
{
	/// <summary>
	/// A geographic point: latitude and longitude in degrees, altitude in metres.
	/// </summary>
	public class GeoLLADataPoint
	{
		public double Latitude { get; private set; }
		public double Longitude { get; private set; }
		public double Altitude { get; private set; }

		public GeoLLADataPoint(double latitude, double longitude, double altitude)
		{
			Latitude = latitude;
			Longitude = longitude;
			Altitude = altitude;
		}
	}
}
