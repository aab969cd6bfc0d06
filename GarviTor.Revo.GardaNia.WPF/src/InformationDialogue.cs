/*
 * Shows an information, warning or error message through the library dialogue, with the shared
 * button style.
 */
using GarviTor.WPF;
using GarviTor.WPF.Dialogues;

namespace GarviTor.Revo.GardaNia
{
    public enum MessageType
    {
        Information,
        Warning,
        Error
    }

    public static class InformationDialogue
    {
        public static void Show(string message, string title, MessageType type)
        {
            // The cast maps members by number, so Information, Warning and Error must stay in the
            // same order as DialogueServices.MessageType.
            GarviTor.WPF.Dialogues.InformationDialogue.Show(message, title, (DialogueServices.MessageType)type, GardaNiaWPFInfo.MessageButtonStyle);
        }
    }
}
