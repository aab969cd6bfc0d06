namespace GarviTor.WPF
{
    /// <summary>Derive from this class to describe a Windows application: its titles and folders.</summary>
    public abstract class GarviTorWindowsAppInfo
    {
        public abstract string ApplicationScreenTitle { get; }

        /// <summary>The application's data folder, relative to the machine's data folders.</summary>
        public abstract string ApplicationFolderPaths { get; }

        public abstract string ExceptionLogPrefix { get; }

        public abstract string DialogueTitle { get; }
    }
}
