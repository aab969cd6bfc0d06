/*
 * Runs the stitching screen: it takes a folder from a folder browser or a drag-and-drop, then runs
 * ImageStitching on it in the background and reports the result in a dialogue. FolderPath is the
 * shared state that links the two input paths to the stitch, and its setter turns CanStitch on or
 * off. DoStitch runs its checks in a fixed order: licence, then an empty path, then whether the
 * folder exists, then whether an existing output folder may be overwritten. Only after those
 * checks does it lock the UI and start the task, and the continuation unlocks the UI again.
 */
using System;
using System.IO;
using GarviTor.WPF.DragDrop;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using GarviTor.Licensing.Utilities;
using GarviTor.Revo.GardaNia;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;



namespace GarviTor.Revo.GardaNia.ImageStitcher.WPF.ViewModels
{
    public class StitcherControlViewModel :
        ViewModel,
        IFileDragDropTarget
    {
        private readonly string m_MessageTitleText;
        private readonly FeatureLicenceHandler m_LicenceHandler;

        /// <summary>
        /// One dialog instance is created with the view model and reused for every browse.
        /// </summary>
        private readonly FolderBrowserDialog m_FileDialog = new FolderBrowserDialog();

        private bool m_CanStitch;
        private bool m_CanBrowse;

        private string m_FolderPath;
        private Visibility m_SpinnerVisibility = Visibility.Hidden;
        private string m_ProgressInfo = "";

        /// <summary>
        /// All warnings, errors and yes/no prompts in this class go through this service.
        /// </summary>
        private DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;

        public ICommand BrowseForFolderCommand
        {
            // Each read of the property wraps BrowseForFolder in a new Command instance.
            get { return new Command(BrowseForFolder); }
        }

        public ICommand StitchCommand
        {
            get { return new Command(DoStitch); }
        }

        public StitcherOptions CurrentOptions
        {
            // This is set from outside the class and read only inside the stitch task, so the
            // options in force are the ones assigned when Stitch is pressed.
            private get; set;
        }

        public bool CanBrowse
        {
            get { return m_CanBrowse; }
            set
            {
                m_CanBrowse = value;
                NotifyPropertyChanged("CanBrowse");
            }
        }

        public bool CanStitch
        {
            get { return m_CanStitch; }
            set
            {
                m_CanStitch = value;
                NotifyPropertyChanged("CanStitch");
            }
        }

        public string FolderPath
        {
            get { return m_FolderPath; }
            private set
            {
                m_FolderPath = value;

                NotifyPropertyChanged("FolderPath");

                // Each new path re-evaluates CanStitch on the spot. For example, a dropped path
                // that has since been deleted, or a null path, leaves Stitch disabled.
                CanStitch = Directory.Exists(m_FolderPath);
            }
        }

        public Visibility SpinnerVisibility
        {
            get { return m_SpinnerVisibility; }
            set
            {
                m_SpinnerVisibility = value;
                NotifyPropertyChanged("SpinnerVisibility");
            }
        }

        public string ProgressInfo
        {
            get { return m_ProgressInfo; }
            set
            {
                m_ProgressInfo = value;
                NotifyPropertyChanged("ProgressInfo");
            }
        }

        public StitcherControlViewModel(
            string messageTitleText,
            FeatureLicenceHandler licenceHandler,
            StitcherOptions stitcherOptions)
        {
            m_MessageTitleText = messageTitleText;
            m_LicenceHandler = licenceHandler;

            CurrentOptions = stitcherOptions;

            // At start Browse is available, and Stitch stays off until a folder that exists is
            // chosen.
            CanBrowse = true;
            CanStitch = false;
        }

        private void BrowseForFolder()
        {
            // If the dialog is cancelled, the current FolderPath is left as it is.
            if (m_FileDialog.ShowDialog() == DialogResult.OK)
            {
                FolderPath = m_FileDialog.SelectedPath;
            }
        }

        public void OnFileDrop(object sender, string[] filePaths)
        {
            string folderPath, error;

            // Drops are refused while a stitch has the browse button locked.
            if (!CanBrowse)
                return;

            // When the helper rejects the drop, its error text is shown as a warning and the
            // previous path is kept.
            if (!FileDragDropHelper.ExpectSingleFolder(filePaths, out folderPath, out error))
            {
                m_DialogueService.ShowInformationDialogue(error, m_MessageTitleText, DialogueServices.MessageType.Warning);
                return;
            }

            FolderPath = folderPath;
        }

        private void DoStitch()
        {
            string errorMessage;

            // Each failed check shows a warning and returns before any UI state changes. So the
            // spinner and the locks are touched only once a stitch really starts.
            if (!m_LicenceHandler.IsLicenceValid(out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue(
                    "Cannot process data without valid licence." + Environment.NewLine + errorMessage,
                    m_MessageTitleText,
                    DialogueServices.MessageType.Warning);
                return;
            }

            if (string.IsNullOrEmpty(FolderPath))
            {
                m_DialogueService.ShowInformationDialogue(
                    "Please select folder first.",
                    m_MessageTitleText,
                    DialogueServices.MessageType.Warning);
                return;
            }

            if (!Directory.Exists(FolderPath))
            {
                m_DialogueService.ShowInformationDialogue(
                    "Folder doesn't exist.",
                    m_MessageTitleText,
                    DialogueServices.MessageType.Warning);
                return;
            }

            // The output folder's location is worked out from the input folder. If it already
            // exists, it is removed only after the user says yes.
            string outFolder = ImageStitching.ImageFolderPath(FolderPath);

            if (Directory.Exists(outFolder))
            {
                if (!m_DialogueService.ShowYesNoDialogue(
                    "The stitch output folder already exists - overwrite?",
                    m_MessageTitleText))
                    return;

                try
                {
                    // The delete is recursive. Any exception aborts the stitch, so the stitch
                    // never runs into a half-deleted folder.
                    Directory.Delete(outFolder, true);
                }
                catch
                {
                    m_DialogueService.ShowInformationDialogue(
                        "Could not delete stitch output folder.",
                        m_MessageTitleText,
                        DialogueServices.MessageType.Warning);
                    return;
                }
            }

            // The UI is locked before the task starts, so neither command nor a drop can begin a
            // second stitch while one is running.
            SpinnerVisibility = Visibility.Visible;
            CanStitch = false;
            CanBrowse = false;
            ProgressInfo = "Stitching Images...";

            // The stitch runs on a pool thread and the continuation on the UI thread; errorMessage
            // is captured by the lambda and set by the out parameter before the continuation reads it.
            Task.Factory.StartNew(() =>
                new ImageStitching().Stitch(FolderPath, CurrentOptions, UpdateStitchProgress, out errorMessage)).ContinueWith(
                    t =>
                    {
                        // A throw from Stitch is shown as a failure with its message.
                        if (t.IsFaulted)
                            errorMessage = t.Exception.GetBaseException().Message;
                        // Reading t.Result on a faulted task would rethrow, so IsFaulted is tested
                        // first. A false result and a fault both go to the failure dialogue.
                        if (!t.IsFaulted && t.Result)
                        {
                            m_DialogueService.ShowInformationDialogue(
                                "Image stitching complete.",
                                m_MessageTitleText,
                                DialogueServices.MessageType.Information);
                        }
                        else
                        {
                            m_DialogueService.ShowInformationDialogue(
                                "Stitching Failure: " + errorMessage,
                                m_MessageTitleText,
                                DialogueServices.MessageType.Error);
                        }

                        // Reset runs after either outcome; Stitch is turned back on only while the
                        // folder still exists.
                        SpinnerVisibility = Visibility.Hidden;
                        CanBrowse = true;
                        // The path is re-checked because the folder may have been removed while
                        // the stitch ran.
                        CanStitch = Directory.Exists(m_FolderPath);
                        ProgressInfo = "";
                    }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// This is passed to Stitch as its progress callback, and each message replaces the text
        /// shown under the spinner.
        /// </summary>
        private void UpdateStitchProgress(string message)
        {
            ProgressInfo = message;
        }
    }
}
