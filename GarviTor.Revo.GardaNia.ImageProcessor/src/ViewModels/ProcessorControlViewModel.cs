/*
 * Lets the user pick a folder by dialogue or by drag and drop, then stitches its images, matches
 * them, or both, using calibration and stitcher options handed in from outside. CanProcess is
 * recomputed whenever the folder, the step flags or the trajectory-file state changes, and the
 * trajectory-file view model reports back through a callback. Process checks the licence, the
 * folder and any old stitch output on the calling thread, locks the UI, then runs stitching in a
 * task and matching in a continuation. A final continuation on the captured synchronization
 * context shows the outcome and unlocks.
 */
using GarviTor.Licensing.Utilities;
using GarviTor.Revo.GardaNia.ImageMatcher;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;
using GarviTor.Revo.GardaNia.ImageMatcher.WPF.ViewModels;
using GarviTor.Revo.GardaNia.ImageStitcher;
using GarviTor.WPF.DragDrop;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace GarviTor.Revo.GardaNia.ImageProcessor.ViewModels
{
    public class ProcessorControlViewModel : ViewModel, IFileDragDropTarget
    {
        public ICommand BrowseForFolderCommand => new Command(BrowseForFolder);
        public ICommand ProcessCommand => new Command(Process);

        /// <summary>
        /// Write-only from outside: the main view model replaces it when the user leaves the
        /// calibration tab, and Process reads it at match time.
        /// </summary>
        public CalibrationInfo CurrentCalibration { private get; set; }
        public StitcherOptions CurrentStitcherOptions { private get; set; }
        public ScannerTrajectoryFileViewModel ScannerTrajectoryFileVM { get; private set; }

        #region backing fields
        /// <summary>
        /// One dialogue instance is kept, so its SelectedPath carries over to the next browse.
        /// </summary>
        FolderBrowserDialog m_FileDialog = new FolderBrowserDialog();

        bool m_DoStitching;
        /// <summary>
        /// Flag to check if we are doing a stitch
        /// </summary>
        public bool DoStitching
        {
            get { return m_DoStitching; }
            set
            {
                m_DoStitching = value;
                // Turning both steps off disables processing.
                UpdateCanProcess();
                NotifyPropertyChanged("DoStitching");
            }
        }

        bool m_DoMatching;
        /// <summary>
        /// Flag to check if we are doing a match
        /// </summary>
        public bool DoMatching
        {
            get { return m_DoMatching; }
            set
            {
                m_DoMatching = value;
                // Turning matching off can enable processing when no trajectory file was found,
                // since only matching needs one.
                UpdateCanProcess();
                NotifyPropertyChanged("DoMatching");
            }
        }

        Visibility m_SpinnerVisibility = Visibility.Hidden;
        /// <summary>
        /// Flag to show whether processing spinner is visible
        /// </summary>
        public Visibility SpinnerVisibility
        {
            get { return m_SpinnerVisibility; }
            set
            {
                m_SpinnerVisibility = value;
                NotifyPropertyChanged("SpinnerVisibility");
            }
        }

        string m_FolderPath;
        /// <summary>
        /// Folder to process
        /// </summary>
        public string FolderPath
        {
            get { return m_FolderPath; }
            private set
            {
                m_FolderPath = value;
                // The flag is cleared first so an earlier folder cannot leave a stale trajectory
                // result; the trajectory view model is then asked to look in the new folder and
                // reports back through OnScannerTrajectoryFileChanged.
                m_ScannerTrajectoryFileExists = false;
                if (ScannerTrajectoryFileVM != null)
                {
                    ScannerTrajectoryFileVM.UpdateScannerTrajectoryFile(m_FolderPath);
                }
                UpdateCanProcess();
                NotifyPropertyChanged("FolderPath");
            }
        }

        bool m_ScannerTrajectoryFileExists;

        bool m_CanBrowse;
        /// <summary>
        /// Flag to check if browsing for folder it valid
        /// </summary>
        public bool CanBrowse
        {
            get { return m_CanBrowse; }
            set
            {
                if (ScannerTrajectoryFileVM != null)
                {
                    // Browsing is locked and unlocked on the trajectory-file view model together
                    // with this one.
                    ScannerTrajectoryFileVM.CanBrowse = value;
                }
                m_CanBrowse = value;
                NotifyPropertyChanged("CanBrowse");
            }
        }

        bool m_CanProcess;
        /// <summary>
        /// Flag to check if the user can process the folder
        /// </summary>
        public bool CanProcess
        {
            get { return m_CanProcess; }
            set
            {
                m_CanProcess = value;
                NotifyPropertyChanged("CanProcess");
            }
        }

        string m_ProcessInfo = "";
        /// <summary>
        /// Process Information
        /// </summary>
        public string ProcessInfo
        {
            get { return m_ProcessInfo; }
            set
            {
                m_ProcessInfo = value;
                NotifyPropertyChanged("ProcessInfo");
            }
        }
        #endregion

        DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;
        string m_MessageTitleText;
        readonly FeatureLicenceHandler m_LicenceHandler;

        public ProcessorControlViewModel(string messageTitleText, FeatureLicenceHandler licenceHandler, CalibrationInfo calibrationInfo, StitcherOptions stitcherOptions)
        {
            m_MessageTitleText = messageTitleText;
            m_LicenceHandler = licenceHandler;
            CurrentCalibration = calibrationInfo;
            CurrentStitcherOptions = stitcherOptions;
            // The callback ties the trajectory-file state to CanProcess.
            ScannerTrajectoryFileVM = new ScannerTrajectoryFileViewModel(messageTitleText, OnScannerTrajectoryFileChanged);

            // CanBrowse is set before the step flags because each of their setters reads it
            // through UpdateCanProcess; with no folder yet, CanProcess stays false.
            CanBrowse = true;
            CanProcess = false;
            DoStitching = true;
            DoMatching = true;
        }

        void BrowseForFolder()
        {
            if (m_FileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FolderPath = m_FileDialog.SelectedPath;
            }
        }

        void OnScannerTrajectoryFileChanged(bool fileExists)
        {
            m_ScannerTrajectoryFileExists = fileExists;
            UpdateCanProcess();
        }

        /// <summary>
        /// Processing needs no run under way, an existing folder and at least one step picked, and
        /// matching also needs a trajectory file. For example, stitching alone with no trajectory
        /// file is allowed.
        /// </summary>
        void UpdateCanProcess()
        {
            // Directory.Exists returns false for a null path, so nothing can run before a folder
            // is chosen; while a run is going CanBrowse is false, which also keeps this false.
            CanProcess = CanBrowse && Directory.Exists(m_FolderPath) && (DoStitching || DoMatching) && (!DoMatching || m_ScannerTrajectoryFileExists);
        }

        public void OnFileDrop(object sender, string[] filePaths)
        {
            string folderToImport, errorMessage;
            // Drops are refused while a run has the browse button locked.
            if (!CanBrowse)
            {
                return;
            }
            // When the helper rejects the drop, its message is shown and the current folder is
            // kept.
            if (!FileDragDropHelper.ExpectSingleFolder(filePaths, out folderToImport, out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue(errorMessage, m_MessageTitleText);
                return;
            }
            FolderPath = folderToImport;
        }

        /// <summary>
        /// Process Our Folder
        /// </summary>
        void Process()
        {
            // check we have a valid licence
            string errorMessage;
            // The checks run in the order licence, folder, then old stitch output, and each stops
            // with a message before anything is locked.
            if (!m_LicenceHandler.IsLicenceValid(out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue("Cannot process data without valid licence." + Environment.NewLine + errorMessage, m_MessageTitleText);
                return;
            }

            // check folder exists
            if (string.IsNullOrEmpty(FolderPath))
            {
                m_DialogueService.ShowInformationDialogue("Please select folder first.", m_MessageTitleText);
                return;
            }
            else if(!Directory.Exists(FolderPath))
            {
                m_DialogueService.ShowInformationDialogue("Folder doesn't exist.", m_MessageTitleText);
                return;
            }

            // check stitch output directory doesn't exist
            string stitchOutputFolderPath = ImageStitching.ImageFolderPath(FolderPath);
            if (DoStitching && Directory.Exists(stitchOutputFolderPath))
            {
                if (!m_DialogueService.ShowYesNoDialogue("The stitch output folder already exists - overwrite?", m_MessageTitleText))
                {
                    return;
                }
                try
                {
                    // Deleted recursively after the user agrees; if deletion throws, the run stops
                    // before the UI is locked.
                    Directory.Delete(stitchOutputFolderPath, true);
                }
                catch
                {
                    m_DialogueService.ShowInformationDialogue("Could not delete stitch output folder.", m_MessageTitleText);
                    return;
                }
            }

            // lock the UI
            SpinnerVisibility = Visibility.Visible;
            // With CanBrowse false, drops are ignored and UpdateCanProcess keeps CanProcess false,
            // so changing the step flags mid-run cannot start a second run.
            CanProcess = false;
            CanBrowse = false;

            // Written by the matcher in the second stage and read in the last stage; errorMessage
            // is shared the same way by all three stages.
            double percentageMatch = 0.0;

            // do the processing in a separate task to avoid blocking the UI
            Task<ProcessingState>.Factory.StartNew(() =>
            {
                // stitch everything first
                if (DoStitching)
                {
                    // run the stitcher
                    ProcessInfo = "Stitching Images...";
                    ImageStitching stitcher = new ImageStitching();
                    // The progress callback feeds ProcessInfo while the stitcher runs.
                    return stitcher.Stitch(FolderPath, CurrentStitcherOptions, UpdateStitchProgress, out errorMessage) ? ProcessingState.StitchingSucceeded : ProcessingState.StitchingFailed;
                }

                // With stitching off, this state lets the next stage go straight to matching.
                return ProcessingState.NotStarted;
            }).ContinueWith((t) =>
            {
                // A throw from the stitcher is a stitching failure with its message.
                if (t.IsFaulted)
                {
                    // Since Result rethrows on a faulted task, each check tests IsFaulted before
                    // reading it.
                    errorMessage = t.Exception.GetBaseException().Message;
                }
                // anything wrong with stitching?
                if (t.IsFaulted || t.Result == ProcessingState.StitchingFailed)
                {
                    m_DialogueService.ShowInformationDialogue("Stitching Failure: " + errorMessage, m_MessageTitleText, DialogueServices.MessageType.Warning);
                    // The last stage shows nothing more for this state and only unlocks.
                    return ProcessingState.StitchingFailed;
                }

                // match as we have to
                if (DoMatching)
                {
                    // do the UI updating while this is going on
                    ProcessInfo = "Matching Images...";

                    // run the image matcher
                    return GardaNiaImageMatcher.Align(FolderPath, ScannerTrajectoryFileVM.ScannerTrajectoryFile, stitchOutputFolderPath, CurrentCalibration, out percentageMatch, out errorMessage)
                        ? ProcessingState.AlignmentSucceeded : ProcessingState.AlignmentFailed;

                }

                // Reached when matching is off; the last stage shows no dialogue for this state,
                // so a stitch-only run ends silently.
                return ProcessingState.StitchingSucceeded;

            }).ContinueWith((Task<ProcessingState> t) =>
            {
                // A throw from the matcher is a matching failure with its message.
                if (t.IsFaulted)
                {
                    // A fault here can come only from the matching stage, because a stitching
                    // fault is handled there and that stage then returns normally.
                    errorMessage = t.Exception.GetBaseException().Message;
                }
                // anything wrong with matching?
                if (!t.IsFaulted && t.Result == ProcessingState.AlignmentSucceeded)
                {
                    // On a successful alignment, the percentage the matcher wrote into
                    // percentageMatch is passed to the helper that builds the message.
                    string message = MatcherHelpers.SuccessfulAlignment(percentageMatch);
                    m_DialogueService.ShowInformationDialogue(message, m_MessageTitleText, DialogueServices.MessageType.Information);
                }
                else if (t.IsFaulted || t.Result == ProcessingState.AlignmentFailed)
                {
                    m_DialogueService.ShowInformationDialogue("Image matching failure: " + errorMessage, m_MessageTitleText, DialogueServices.MessageType.Warning);
                }

                // UNLOCK!!
                SpinnerVisibility = Visibility.Hidden;
                CanBrowse = true;
                // Runs after CanBrowse is back to true, since UpdateCanProcess reads it; the
                // folder may no longer exist, so CanProcess is recomputed rather than set to true.
                UpdateCanProcess();
                ProcessInfo = "";
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Passed to the stitcher as its progress callback; each message replaces the text in
        /// ProcessInfo.
        /// </summary>
        void UpdateStitchProgress(string message)
        {
            ProcessInfo = message;
        }

        /// <summary>
        /// Process States
        /// </summary>
        enum ProcessingState { NotStarted, StitchingFailed, StitchingSucceeded, AlignmentSucceeded, AlignmentFailed };
    }
}
