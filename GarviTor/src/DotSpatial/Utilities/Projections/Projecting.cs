using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GarviTor.Spatial;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace GarviTor.DotSpatial.Utilities.Projections
{
	/// <summary>
	/// Projects geographic points into a coordinate system named as GardaNiaSettings keeps it, for
	/// example "UtmWgs1984" with the zone "WGS1984UTMZone30N".
	/// </summary>
	public static class Projecting
	{
		private const string s_UtmWgs1984 = "UtmWgs1984";
		private static readonly Regex s_UtmWgs1984Zone = new Regex(@"^WGS1984UTMZone(\d{1,2})([NS])$");

		/// <summary>
		/// The coordinate systems that points can be projected to.
		/// </summary>
		public static IEnumerable<string> CoordinateSystems => new[] { s_UtmWgs1984 };

		/// <summary>
		/// The zones of a coordinate system; none for a system it doesn't know.
		/// </summary>
		public static IEnumerable<string> CoordinateSystemZones(string coordinateSystem)
		{
			if (coordinateSystem != s_UtmWgs1984)
				return Enumerable.Empty<string>();
			return Enumerable.Range(1, 60).SelectMany(zone => new[] { $"WGS1984UTMZone{zone}N", $"WGS1984UTMZone{zone}S" });
		}

		/// <summary>
		/// Projects each point; the altitude goes to Z unchanged.
		/// </summary>
		public static bool ProjectFromLatLonAlt(DotSpatial3DPointSet pointSet, string coordinateSystem, string coordinateSystemZone,
			out IEnumerable<GeoXYZDataPoint> projectedPoints, out string errorMessage)
		{
			projectedPoints = null;
			errorMessage = string.Empty;
			if (pointSet == null || pointSet.Points == null)
			{
				errorMessage = "No points to project.";
				return false;
			}
			if (coordinateSystem != s_UtmWgs1984)
			{
				errorMessage = $"Unknown coordinate system ({coordinateSystem}).";
				return false;
			}
			var zoneMatch = s_UtmWgs1984Zone.Match(coordinateSystemZone ?? "");
			var zone = zoneMatch.Success ? int.Parse(zoneMatch.Groups[1].Value) : 0;
			if (zone < 1 || zone > 60)
			{
				errorMessage = $"Unknown coordinate system zone ({coordinateSystemZone}).";
				return false;
			}
			try
			{
				var transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(
					GeographicCoordinateSystem.WGS84,
					ProjectedCoordinateSystem.WGS84_UTM(zone, zoneMatch.Groups[2].Value == "N")).MathTransform;
				projectedPoints = pointSet.Points.Select(point =>
				{
					var (x, y) = transform.Transform(point.Longitude, point.Latitude);
					return new GeoXYZDataPoint(x, y, point.Altitude);
				}).ToArray();
			}
			catch (Exception e)
			{
				errorMessage = $"Projection error ({e.Message}).";
				return false;
			}
			return true;
		}
	}
}
