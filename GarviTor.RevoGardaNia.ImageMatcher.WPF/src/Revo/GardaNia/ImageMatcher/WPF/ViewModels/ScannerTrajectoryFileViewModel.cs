/*
 * Holds the scanner trajectory file path, set by browsing, by dropping a file, or by finding the
 * default file for a data folder. Every assignment goes through the ScannerTrajectoryFile setter,
 * which tells the owner's callback whether the file exists and then notifies the view. Browsing
 * starts in the last folder passed to UpdateScannerTrajectoryFile, if that folder still exists.
 * Drops are accepted only while CanBrowse is true and only for files that pass the trajectory
 * validity check.
 */
using System;
using System.IO;
using System.Windows.Input;

using GarviTor.WPF.MVVMComponents;
using GarviTor.WPF.Dialogues;

using Forms = System.Windows.Forms;
using GarviTor.WPF.DragDrop;
using GarviTor.Revo.DataProcessing;

namespace GarviTor.Revo.GardaNia.ImageMatcher.WPF.ViewModels
{
    /// <summary>Enables user to set scanner trajectory file path.</summary>
    public class ScannerTrajectoryFileViewModel : ViewModel, IFileDragDropTarget
    {
        private bool m_CanBrowse;
        /// <summary>
        /// m_CurrentDataFolder starts empty, so browsing before any data folder is set leaves the
        /// dialog's initial directory unchanged.
        /// </summary>
        private string m_CurrentDataFolder = "", m_ScannerTrajectoryFile;
        private Forms.OpenFileDialog m_OpenFileDialogue = new Forms.OpenFileDialog();
        private DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;
        private readonly Action<bool> m_OnFileChange;
        private readonly string m_MessageTitleText;

        /// <summary>Command to browse for scanner traj file.</summary>
        public ICommand BrowseForScannerTrajFileCommand => new Command(BrowseForScannerTrajFile);

        /// <summary>Path to scanner trajctory file.</summary>
        public string ScannerTrajectoryFile
        {
            get => m_ScannerTrajectoryFile;
            set
            {
                m_ScannerTrajectoryFile = value;
                // The callback gets false for an empty or missing path. For example, when
                // UpdateScannerTrajectoryFile finds no default file it assigns "", and
                // File.Exists("") is false.
                m_OnFileChange?.Invoke(File.Exists(m_ScannerTrajectoryFile));
                NotifyPropertyChanged(nameof(ScannerTrajectoryFile));
            }
        }

        /// <summary>Indicates if scanner trajectory folder can be browsed (scanner data folder is set).</summary>
        public bool CanBrowse
        {
            get => m_CanBrowse;
            set
            {
                m_CanBrowse = value;
                NotifyPropertyChanged(nameof(CanBrowse));
            }
        }

        /// <summary>View model for user to select scanner trajectory file.</summary>
        public ScannerTrajectoryFileViewModel(string messageTitleText, Action<bool> onFileChange)
        {
            // Text files are the first filter entry, so the dialog opens showing *.txt, with All
            // Files as the second choice.
            m_OpenFileDialogue.Filter = "txt Files (*.txt)|*.txt|All Files (*.*)|*.*";
            m_OpenFileDialogue.DefaultExt = "txt";
            m_OnFileChange = onFileChange;
            m_MessageTitleText = messageTitleText;
        }

        void BrowseForScannerTrajFile()
        {
            if (!string.IsNullOrEmpty(m_CurrentDataFolder) && Directory.Exists(m_CurrentDataFolder))
                m_OpenFileDialogue.InitialDirectory = m_CurrentDataFolder;

            if (m_OpenFileDialogue.ShowDialog() == Forms.DialogResult.OK)
                ScannerTrajectoryFile = m_OpenFileDialogue.FileName;
        }

        /// <summary>Updates scanner trajectory file using the current data folder path.</summary>
        public void UpdateScannerTrajectoryFile(string dataFolder)
        {
            m_CurrentDataFolder = dataFolder;
            // The default path is derived from the data folder; if no file is there, the path is
            // cleared rather than keeping an earlier selection.
            string defaultTrajectoryFilePath = GardaNiaImageMatcher.DefaultRevoTrajectoryFilePath(dataFolder);
            if (File.Exists(defaultTrajectoryFilePath))
                ScannerTrajectoryFile = defaultTrajectoryFilePath;
            else
                ScannerTrajectoryFile = "";
        }

        public void OnFileDrop(object sender, string[] filePaths)
        {
            // Drops are refused while browsing is locked, as during a run.
            if (!CanBrowse)
                return;
            // With several files the user is told to drop only one, and the first path is still
            // checked below.
            if (filePaths.Length > 1)
                m_DialogueService.ShowInformationDialogue("Drag one scanner trajectory file only.", m_MessageTitleText, messageType: DialogueServices.MessageType.Error);
            string filePath = filePaths[0];
            // The validator's message output is discarded; only the pass or fail result decides.
            if (RevoTrajectoryPoint.IsAValidTrajectoryFile(filePath, out string _))
            {
                ScannerTrajectoryFile = filePath;
            }
            else
            {
                m_DialogueService.ShowInformationDialogue("Invalid trajectory file.", m_MessageTitleText, messageType: DialogueServices.MessageType.Error);
            }
        }
    }
}
