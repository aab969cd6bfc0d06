using System.Numerics;
using GarviTor.Spatial;

namespace GarviTor.LeverArms
{
	/// <summary>
	/// Lever arms rotated by a quaternion.
	/// </summary>
	public static class QuaternionLeverArms
	{
		/// <summary>
		/// The position plus the lever arm rotated by the rotation.
		/// </summary>
		public static bool RotateAndApplyLeverArms(GeoXYZDataPoint position, GeoXYZDataPoint leverArm, Quaternion rotation,
			out GeoXYZDataPoint rotatedPosition, out string errorMessage)
		{
			errorMessage = string.Empty;
			var rotatedLeverArm = Vector3.Transform(new Vector3((float)leverArm.X, (float)leverArm.Y, (float)leverArm.Z), rotation);
			rotatedPosition = new GeoXYZDataPoint(position.X + rotatedLeverArm.X, position.Y + rotatedLeverArm.Y,
				position.Z + rotatedLeverArm.Z);
			return true;
		}
	}
}
