using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GarviTor.WPF.Dialogues
{
    public static class InformationDialogue
    {
        /// <summary>The message with an OK button; a warning or error says so above it.</summary>
        public static void Show(string message, string title, DialogueServices.MessageType type, Style buttonStyle)
        {
            var text = type == DialogueServices.MessageType.Information ? message : type + ": " + message;
            DialogueWindow.Show(text, title, buttonStyle, null, "OK");
        }
    }

    public static class YesNoDialogue
    {
        /// <summary>True when the answer is yes.</summary>
        public static bool Show(string message, string title, Style buttonStyle)
        {
            return DialogueWindow.Show(message, title, buttonStyle, null, "Yes", "No");
        }
    }

    public static class TextInputDialogue
    {
        /// <summary>True when the text is accepted; the text is then in inputText.</summary>
        public static bool Show(string message, string title, Style buttonStyle, string initialText, out string inputText)
        {
            TextBox textBox = null;
            var accepted = DialogueWindow.Show(message, title, buttonStyle, () => textBox = new TextBox { Text = initialText ?? "" }, "OK", "Cancel");
            inputText = accepted ? textBox.Text : initialText;
            return accepted;
        }
    }

    public static class ComboBoxDialogue
    {
        /// <summary>True when an option is chosen; it is then in selectedText.</summary>
        public static bool Show(string message, string title, Style buttonStyle, List<string> options, string initialSelection, out string selectedText)
        {
            ComboBox comboBox = null;
            var accepted = DialogueWindow.Show(message, title, buttonStyle,
                () => comboBox = new ComboBox { ItemsSource = options, SelectedItem = initialSelection }, "OK", "Cancel");
            selectedText = accepted ? comboBox.SelectedItem as string : initialSelection;
            return accepted && selectedText != null;
        }
    }
}
