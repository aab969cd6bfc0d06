/*
 * Asks a yes/no question through the library dialogue with the shared button style and returns its
 * result.
 */
using GarviTor.WPF.Dialogues;

namespace GarviTor.Revo.GardaNia
{
    public static class YesNoDialogue
    {
        public static bool Show(string message, string title)
        {
            return GarviTor.WPF.Dialogues.YesNoDialogue.Show(message, title, GardaNiaWPFInfo.MessageButtonStyle);
        }
    }
}
