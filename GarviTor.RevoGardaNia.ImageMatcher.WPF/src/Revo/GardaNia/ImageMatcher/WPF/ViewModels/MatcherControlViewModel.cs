/*
 * Lets the user pick a data folder, by folder dialogue or by dropping one folder onto the view,
 * and runs the image alignment on it in the background with the calibration the owner supplies. A
 * child trajectory view model reports through a callback whether a scanner trajectory file exists,
 * and CanAlign is recomputed from that flag together with whether the folder exists. While an
 * alignment runs the spinner shows and browsing and aligning are locked, and the task continuation
 * restores them and reports the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using GarviTor.Licensing.Utilities;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;
using GarviTor.Revo.GardaNia.ImageMatcher.WPF;
using GarviTor.WPF.DragDrop;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.Revo.GardaNia.ImageMatcher.WPF.ViewModels
{
    public class MatcherControlViewModel : ViewModel, IFileDragDropTarget
    {
        /// <summary>
        /// One dialogue instance is kept and reused for every browse.
        /// </summary>
        private readonly FolderBrowserDialog m_FileDialog = new FolderBrowserDialog();

        private Visibility m_SpinnerVisibility = Visibility.Hidden;
        private bool m_CanAlign;
        private bool m_CanBrowse;
        private string m_FolderPath;
        /// <summary>
        /// Holds the last value reported through OnScannerTrajectoryFileChanged; only CanAlign
        /// reads it.
        /// </summary>
        private bool m_ScannerTrajectoryFileExists;
        private readonly DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;
        private readonly FeatureLicenceHandler   m_LicenceHandler;
        private readonly string m_MessageTitleText;

        /// <summary>
        /// Like AlignCommand, this builds a new Command on every read.
        /// </summary>
        public ICommand BrowseForFolderCommand => new Command(BrowseForFolder);

        public ICommand AlignCommand => new Command(DoAlignment);

        /// <summary>
        /// The getter is private. The owner sets this from outside each time the saved calibration
        /// changes.
        /// </summary>
        public CalibrationInfo CurrentCalibration { private get; set; }

        /// <summary>
        /// Set in the constructor before CanBrowse is first assigned, so the initial CanBrowse =
        /// true also reaches the child.
        /// </summary>
        public ScannerTrajectoryFileViewModel ScannerTrajectoryFileVM { get; private set; }

        public Visibility SpinnerVisibility
        {
            get { return m_SpinnerVisibility; }
            set
            {
                m_SpinnerVisibility = value;
                NotifyPropertyChanged("SpinnerVisibility");
            }
        }

        public string FolderPath
        {
            get { return m_FolderPath; }
            private set
            {
                m_FolderPath = value;
                // A new folder clears the trajectory flag first. The trajectory view model then
                // reports back through OnScannerTrajectoryFileChanged, and CanAlign is worked out
                // again after that.
                m_ScannerTrajectoryFileExists = false;
                if (ScannerTrajectoryFileVM != null)
                    ScannerTrajectoryFileVM.UpdateScannerTrajectoryFile(m_FolderPath);
                UpdateCanAlignOnFolderOrFileChange();
                NotifyPropertyChanged("FolderPath");
            }
        }

        public bool CanBrowse
        {
            get { return m_CanBrowse; }
            set
            {
                m_CanBrowse = value;
                // The trajectory browser is locked together with the folder browser while an
                // alignment runs.
                if (ScannerTrajectoryFileVM != null)
                    ScannerTrajectoryFileVM.CanBrowse = value;
                NotifyPropertyChanged("CanBrowse");
            }
        }

        public bool CanAlign
        {
            get { return m_CanAlign; }
            set
            {
                m_CanAlign = value;
                NotifyPropertyChanged("CanAlign");
            }
        }

        public MatcherControlViewModel(string messageTitleText, FeatureLicenceHandler licenceHandler,
                                       CalibrationInfo calibrationInfo)
        {
            m_MessageTitleText = messageTitleText;
            m_LicenceHandler = licenceHandler;
            CurrentCalibration = calibrationInfo;
            // The child gets the callback here and calls it with whether a trajectory file exists,
            // which is how CanAlign learns about the file.
            ScannerTrajectoryFileVM = new ScannerTrajectoryFileViewModel(messageTitleText, OnScannerTrajectoryFileChanged);
            CanBrowse = true;
            // Starts false because no folder has been chosen yet.
            CanAlign = false;
        }

        #region Button Click Functions
        private void BrowseForFolder()
        {
            // Cancelling keeps the old folder; choosing the same folder again still runs the
            // setter and rechecks the trajectory file.
            if (m_FileDialog.ShowDialog() == DialogResult.OK)
                FolderPath = m_FileDialog.SelectedPath;
        }

        private void OnScannerTrajectoryFileChanged(bool fileExists)
        {
            m_ScannerTrajectoryFileExists = fileExists;
            UpdateCanAlignOnFolderOrFileChange();
        }

        private void UpdateCanAlignOnFolderOrFileChange()
        {
            // Directory.Exists returns false for null, so before any folder is chosen this is
            // false. Example: an existing folder with no trajectory file reported gives false;
            // both present gives true.
            CanAlign = Directory.Exists(m_FolderPath) && m_ScannerTrajectoryFileExists;
        }
        #endregion

        #region IFileDragDropTarget
        public void OnFileDrop(object sender, string[] filePaths)
        {
            string returnedPath;
            string errorMessage;
            // Drops are refused while an alignment runs, as the browse button is.
            if (!CanBrowse)
                return;
            // On failure the helper's message is shown and the current folder is kept.
            if (!FileDragDropHelper.ExpectSingleFolder(filePaths, out returnedPath, out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue(errorMessage, m_MessageTitleText, DialogueServices.MessageType.Error);
                return;
            }
            FolderPath = returnedPath;
        }
        #endregion

        private void DoAlignment()
        {
            string errorMessage;
            // The licence is checked on every run, before any folder checks.
            if (!m_LicenceHandler.IsLicenceValid(out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue("Cannot process data without valid licence." + Environment.NewLine + errorMessage, m_MessageTitleText, DialogueServices.MessageType.Error);
                return;
            }

            // The folder is checked again here because CanAlign was worked out earlier and the
            // folder may have gone since.
            if (String.IsNullOrEmpty(FolderPath))
            {
                m_DialogueService.ShowInformationDialogue("Please select folder first.", m_MessageTitleText, DialogueServices.MessageType.Error);
                return;
            }
            if (!Directory.Exists(FolderPath))
            {
                m_DialogueService.ShowInformationDialogue("Folder doesn't exist.", m_MessageTitleText, DialogueServices.MessageType.Error);
                return;
            }
            
            // The controls are locked before the task starts, so a second alignment cannot be
            // started while one runs.
            SpinnerVisibility = Visibility.Visible;
            CanAlign = false;
            CanBrowse = false;
            // Initialised so it is definitely assigned where the continuation reads it; it is only
            // shown when the alignment succeeded.
            double percentageMatch = 0.0;
            // Align runs on a thread-pool thread; the continuation runs back on the UI thread.
            // errorMessage and percentageMatch are captured locals written by Align.
            Task<bool>.Factory.StartNew(() => GardaNiaImageMatcher.Align(FolderPath, ScannerTrajectoryFileVM.ScannerTrajectoryFile, CurrentCalibration, out percentageMatch, out errorMessage)).ContinueWith(t =>
            {
                SpinnerVisibility = Visibility.Hidden;
                // A throw from Align is shown as a failure, and the buttons below are re-enabled.
                if (t.IsFaulted)
                    errorMessage = t.Exception.GetBaseException().Message;
                // Result is read only when the task did not fault, since reading it on a faulted
                // task would throw again.
                if (!t.IsFaulted && t.Result)
                    m_DialogueService.ShowInformationDialogue(MatcherHelpers.SuccessfulAlignment(percentageMatch), m_MessageTitleText, DialogueServices.MessageType.Information);
                else
                    m_DialogueService.ShowInformationDialogue("Image matching failure: "+errorMessage, m_MessageTitleText, DialogueServices.MessageType.Warning);

                // CanAlign is recomputed instead of being set to true, so a folder removed during
                // the run leaves aligning disabled.
                CanBrowse = true;
                UpdateCanAlignOnFolderOrFileChange();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
