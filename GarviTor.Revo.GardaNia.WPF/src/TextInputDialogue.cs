/*
 * Asks the user for text through the library dialogue, with the shared button style.
 */
using GarviTor.WPF.Dialogues;

namespace GarviTor.Revo.GardaNia
{
    public static class TextInputDialogue
    {
        public static bool Show(string message, string title, string initialText, out string inputText)
        {
            // The library call assigns inputText.
            return GarviTor.WPF.Dialogues.TextInputDialogue.Show(message, title, GardaNiaWPFInfo.MessageButtonStyle, initialText, out inputText);
        }
    }
}
