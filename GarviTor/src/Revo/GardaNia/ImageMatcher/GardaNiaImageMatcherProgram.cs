using System;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;

namespace GarviTor.Revo.GardaNia.ImageMatcher
{
	public partial class GardaNiaImageMatcher
	{
		/// <summary>
		/// The console's start: the licence check first, then align or diagnostics.
		/// </summary>
		public static int Main(string[] args)
		{
			var matcher = new GardaNiaImageMatcher(new GardaNiaInfo());
			if (!matcher.CheckLicensing("", "", out var errorMessage))
			{
				Console.WriteLine(errorMessage);
				return 1;
			}
			bool success;
			var message = "";
			if (args.Length == 3 && args[0] == "align")
			{
				var calibrationInfo = CalibrationInfo.GetCurrentCalibrationInfo(out _, out _, out _);
				success = Align(args[1], args[2], calibrationInfo, out var percentageMatch, out errorMessage);
				message = MatcherHelpers.SuccessfulAlignment(percentageMatch);
			}
			else if ((args.Length == 2 || args.Length == 3) && args[0] == "diagnostics")
			{
				success = matcher.RunDiagnostics(args[1], args.Length == 3 ? args[2] : "", out errorMessage);
				message = "Diagnostics complete.";
			}
			else
			{
				Console.WriteLine("Usage: align <dataFolder> <revoTrajectoryFile> | diagnostics <revoTrajectoryFile> [<encoderFile>]");
				return 2;
			}
			Console.WriteLine(success ? message : errorMessage);
			return success ? 0 : 1;
		}
	}
}
