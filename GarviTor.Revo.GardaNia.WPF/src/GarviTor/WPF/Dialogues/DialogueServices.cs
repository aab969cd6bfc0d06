using System.Windows;

namespace GarviTor.WPF.Dialogues
{
    /// <summary>The dialogues, all with one button style.</summary>
    public class DialogueServices
    {
        public enum MessageType
        {
            Information,
            Warning,
            Error
        }

        private readonly Style m_ButtonStyle;

        public DialogueServices(Style buttonStyle)
        {
            m_ButtonStyle = buttonStyle;
        }

        public bool ShowYesNoDialogue(string message, string title)
        {
            return YesNoDialogue.Show(message, title, m_ButtonStyle);
        }

        public void ShowInformationDialogue(string message, string title, MessageType messageType = MessageType.Information)
        {
            InformationDialogue.Show(message, title, messageType, m_ButtonStyle);
        }

        public bool ShowTextInputDialogue(string message, string title, string initialText, out string text)
        {
            return TextInputDialogue.Show(message, title, m_ButtonStyle, initialText, out text);
        }
    }
}
