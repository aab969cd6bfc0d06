/*
 * Forwards to the library combo-box dialogue and adds the shared button style from
 * GardaNiaWPFInfo.
 */
using System.Collections.Generic; 
using GarviTor.WPF.Dialogues;

namespace GarviTor.Revo.GardaNia
{
    public static class ComboBoxDialogue
    {
        public static bool Show( string message, string title, List<string> options, string initialSelection, out string selectedText )
        {
            // The library's bool result and selectedText are passed back to the caller as they
            // are.
            return GarviTor.WPF.Dialogues.ComboBoxDialogue.Show( message, title, GardaNiaWPFInfo.MessageButtonStyle, options, initialSelection, out selectedText );
        }
    }
}
