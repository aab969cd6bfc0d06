using System.IO;

namespace GarviTor.WPF.DragDrop
{
    public static class FileDragDropHelper
    {
        /// <summary>True for exactly one existing folder, else a message saying what was dropped instead.</summary>
        public static bool ExpectSingleFolder(string[] filePaths, out string folder, out string errorMessage)
        {
            folder = "";
            errorMessage = "";
            if (filePaths == null || filePaths.Length != 1)
            {
                errorMessage = "Drop one folder only.";
                return false;
            }
            if (!Directory.Exists(filePaths[0]))
            {
                errorMessage = "Drop a folder, not a file.";
                return false;
            }
            folder = filePaths[0];
            return true;
        }
    }
}
