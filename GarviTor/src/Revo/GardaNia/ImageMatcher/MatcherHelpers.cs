/*
 * Builds the completion message for image matching from a match percentage.
 */
namespace GarviTor.Revo.GardaNia.ImageMatcher
{
	public static class MatcherHelpers
	{
		public static string SuccessfulAlignment(double percentageMatch)
		{
			// "##.#" shows one decimal without leading zeros, so 87.34 gives "87.3% match" and 0.5
			// gives ".5% match".
			return string.Format("Image matching complete ({0:##.#}% match).", percentageMatch);
		}
	}
}
