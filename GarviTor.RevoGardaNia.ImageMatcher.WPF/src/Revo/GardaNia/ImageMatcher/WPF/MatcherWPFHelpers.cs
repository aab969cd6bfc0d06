/*
 * Reports a finished image match to the user by showing an information dialogue with the match
 * percentage.
 */
using GarviTor.Revo.GardaNia;
using System.Windows;

namespace GarviTor.Revo.GardaNia.ImageMatcher.WPF
{
    public static class MatcherWPFHelpers {
        public static void SuccessfulAlignment(double percentageMatch, string messageTitleText) {
            // The ## format rounds to a whole number, so 87.6 shows as 88%.
            InformationDialogue.Show(string.Format("Image matching complete ({0:##}% match).", percentageMatch), messageTitleText, MessageType.Information);
        }
    }
}
