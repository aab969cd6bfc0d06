/*
 * A view model that lets the user view, edit and save one calibration: three lever-arm components
 * plus roll, pitch and heading offsets. Edits go into a separate editable copy, while
 * CurrentCalibration holds the last loaded or saved calibration. The normal constructor loads the
 * current calibration, checks how well it and the factory defaults loaded, may offer to copy a
 * factory file, and reports through an out flag whether the user must enter values. The file-maker
 * constructor starts empty and saves straight to a chosen XML file. CanSwitchViews compares the
 * two calibrations to guard unsaved or incomplete edits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Input;
using GarviTor.Revo.GardaNia.ImageMatcher.Calibration;
using GarviTor.Revo.GardaNia.ImageMatcher.WPF;
using GarviTor.Utilities.FileHandling;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.Revo.GardaNia.ImageMatcher.WPF.ViewModels
{
    public class MatcherCalibrationViewModel : ViewModel
    {
        /// <summary>
        /// One open dialogue serves both for opening calibration files and for picking the factory
        /// file to copy; its XML filter is set in InitialiseFileDialogues.
        /// </summary>
        private readonly OpenFileDialog m_OpenFileDialogue = new OpenFileDialog();
        private readonly DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;
        /// <summary>
        /// Editable copy bound through the text properties; UpdateCalibrationInfoToGUI replaces it
        /// wholesale, which discards any unsaved edits.
        /// </summary>
        private CalibrationInfo m_EditingCalibrationInfo;
        private readonly string m_MessageTitleText;
        /// <summary>
        /// Only created in file-maker mode, which is also the only mode in which SaveFileMakerFile
        /// is reached.
        /// </summary>
        private SaveFileDialog m_SaveFileDialogue;
        /// <summary>
        /// Set when startup could not produce usable factory defaults; the next successful save
        /// then stores the edited values as the defaults instead of asking for a name, and clears
        /// this flag.
        /// </summary>
        private bool m_DefiningDefaults;
        private string m_CurrentCalibrationName;
        private List<string> m_AvailableCalibrations;

        /// <summary>
        /// Each read builds a new Command wrapping the method.
        /// </summary>
        public ICommand OpenCalibrationInfoCommand => new Command(OpenCalibrationInfo);
        public ICommand SaveCalibrationInfoCommand => new Command(SaveCalibrationInfo);

        public CalibrationInfo CurrentCalibration { get; private set; }

        public string LeverArmX
        {
            // An unset value shows as empty text rather than zero.
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.LeverArmX);        }
            // Text that does not parse as a double, using the current culture, leaves the stored
            // value unchanged, but the notification is still raised so a bound view can re-read
            // the last valid value. CanSaveCalibrationInfo is notified too because a newly parsed
            // value may complete the set.
            set
            {
                double d;
                if (double.TryParse(value, out d))
                    m_EditingCalibrationInfo.LeverArmX = d;
                NotifyPropertyChanged("LeverArmX");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }
        public string LeverArmY
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.LeverArmY);        }
            // Same parse-and-notify pattern as LeverArmX.
            set
            {
                double d;
                if (double.TryParse(value, out d))
                    m_EditingCalibrationInfo.LeverArmY = d;
                NotifyPropertyChanged("LeverArmY");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }
        public string LeverArmZ
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.LeverArmZ);        }
            // Same parse-and-notify pattern as LeverArmX.
            set
            {
                double d;
                if (double.TryParse(value, out d))
                    m_EditingCalibrationInfo.LeverArmZ = d;
                NotifyPropertyChanged("LeverArmZ");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }
        public string RollOffset
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.RollOffset);        }
            // Same parse-and-notify pattern as LeverArmX.
            set
            {
                double d;
                if (double.TryParse(value, out d))
                    m_EditingCalibrationInfo.RollOffset = d;
                NotifyPropertyChanged("RollOffset");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }
        public string PitchOffset
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.PitchOffset);        }
            // Same parse-and-notify pattern as LeverArmX.
            set
            {
                double d;
                if (double.TryParse(value, out d))
                    m_EditingCalibrationInfo.PitchOffset = d;
                NotifyPropertyChanged("PitchOffset");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }
        public string HeadingOffset
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.HeadingOffset);        }
            // Same parse-and-notify pattern as LeverArmX.
            set
            {
                double d;
                if (double.TryParse(value, out d))
                    m_EditingCalibrationInfo.HeadingOffset = d;
                NotifyPropertyChanged("HeadingOffset");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }

        /// <summary>
        /// Follows IsFullyDefined of the editing copy, so it reflects unsaved edits rather than
        /// CurrentCalibration.
        /// </summary>
        public bool CanSaveCalibrationInfo                      => m_EditingCalibrationInfo.IsFullyDefined;
        public bool NotDefiningDefault                          => !m_DefiningDefaults;

        public string CurrentCalibrationName
        {
            get { return m_CurrentCalibrationName; }
            // The name changes only if the named calibration loads; on failure LoadCalibrationInfo
            // has already shown an error and the old name stays, with no notification. Setting the
            // same name again does nothing, so no reload happens.
            set
            {
                if (m_CurrentCalibrationName != value)
                {
                    if (LoadCalibrationInfo(value))
                    {
                        m_CurrentCalibrationName = value;
                        // Refreshed because loading can record this name as the last used one.
                        AvailableCalibrations = CalibrationInfo.AvailableCalibrations;
                        NotifyPropertyChanged("CurrentCalibrationName");
                    }
                }
            }
        }

        public List<string> AvailableCalibrations
        {
            get { return m_AvailableCalibrations; }
            // Notifies so a bound list picks up names created by saves.
            private set
            {
                m_AvailableCalibrations = value;
                NotifyPropertyChanged("AvailableCalibrations");
            }
        }

        /// <summary>
        /// In FileMakerMode
        /// </summary>
        public bool FileMakerMode { get; private set; }

        /// <summary>
        /// Steps run in a fixed order. The dialogues are set up before CheckCalibrationLoad because
        /// that method may open the file dialogue. The editing copy is made last, because
        /// LoadFactoryFile may have replaced CurrentCalibration in between. enforceCalibrationInput
        /// comes back true when the user must enter values before continuing.
        /// </summary>
        public MatcherCalibrationViewModel(string messageTitleText, out bool enforceCalibrationInput)
        {
            m_MessageTitleText = messageTitleText;
            FileMakerMode = false;
            InitialiseFileDialogues();
            CalibrationInfo.LoadStatus lastLoadedStatus;
            CalibrationInfo.LoadStatus defaultLoadedStatus;
            // The name is written straight into the field through the out parameter, bypassing the
            // CurrentCalibrationName setter, so nothing is reloaded or notified.
            CurrentCalibration = CalibrationInfo.GetCurrentCalibrationInfo(out lastLoadedStatus, out defaultLoadedStatus, out m_CurrentCalibrationName);
            CheckCalibrationLoad(lastLoadedStatus, defaultLoadedStatus, out enforceCalibrationInput);
            AvailableCalibrations = CalibrationInfo.AvailableCalibrations;
            m_EditingCalibrationInfo = new CalibrationInfo(CurrentCalibration);
        }

        /// <summary>
        /// File-maker mode loads nothing and leaves CurrentCalibration unassigned; editing starts
        /// from an empty calibration.
        /// </summary>
        public MatcherCalibrationViewModel(string messageTitleText)
        {
            m_MessageTitleText = messageTitleText;
            FileMakerMode = true;
            InitialiseFileDialogues();
            m_EditingCalibrationInfo = new CalibrationInfo();
        }

        private void InitialiseFileDialogues()
        {
            m_OpenFileDialogue.Filter = "XML Files (*.xml)|*.xml";
            m_OpenFileDialogue.DefaultExt = "xml";

            // The save dialogue shares the open dialogue's XML filter and adds a default file name
            // and an overwrite prompt.
            if (FileMakerMode)
                m_SaveFileDialogue = new SaveFileDialog
                                     {
                                         Filter = m_OpenFileDialogue.Filter,
                                         DefaultExt = m_OpenFileDialogue.DefaultExt,
                                         FileName = "Factory Defaults.xml",
                                         OverwritePrompt = true
                                     };
        }

        #region What to Do with Calibration Information
        /// <summary>
        /// A fully loaded last calibration needs nothing. A partly loaded one asks for input. For
        /// any other status the method builds a prefix and decides from the defaults' status. For
        /// example, a last status of DoesntExist with defaults that DidntLoad gives "Previous
        /// calibration not found and factory defaults wouldn't load - copy file?".
        /// </summary>
        private void CheckCalibrationLoad(CalibrationInfo.LoadStatus lastLoadedStatus, CalibrationInfo.LoadStatus defaultLoadedStatus, out bool enforceCalibrationInput)
        {
            enforceCalibrationInput = false;
            if (lastLoadedStatus == CalibrationInfo.LoadStatus.FullyLoaded)
            {
                return;
            }
            if (lastLoadedStatus == CalibrationInfo.LoadStatus.PartlyLoaded)
            {
                m_DialogueService.ShowInformationDialogue("Last used calibration not fully loaded."+Environment.NewLine+"Please enter calibration information.", m_MessageTitleText, DialogueServices.MessageType.Information);
                enforceCalibrationInput = true;
                return;
            }
            // Stays empty for any status other than the two below, and the defaults message then
            // omits the prefix.
            string prependedMessage = "";
            switch (lastLoadedStatus)
            {
                case CalibrationInfo.LoadStatus.DoesntExist:
                    prependedMessage = "Previous calibration not found";
                    break;
                case CalibrationInfo.LoadStatus.DidntLoad:
                    prependedMessage = "Previous calibration wouldn't load";
                    break;
            }

            switch (defaultLoadedStatus)
            {
                // The default label sits first but still matches only the unlisted statuses, such
                // as FullyLoaded, and returns without prompting or enforcing input.
                default:
                    return;
                case CalibrationInfo.LoadStatus.DoesntExist:
                    string noDefaultsMessage = String.IsNullOrEmpty(prependedMessage)
                                                   ? "Factory defaults don't exist - copy file?"
                                                   : String.Format("{0} and factory defaults don't exist - copy file?", prependedMessage);
                    RequestDefaultsLoadOrEntry(noDefaultsMessage, out enforceCalibrationInput);
                    break;
                case CalibrationInfo.LoadStatus.DidntLoad:
                    string failedDefaultsMessage = String.IsNullOrEmpty(prependedMessage)
                                                       ? "Factory defaults wouldn't load - copy file?"
                                                       : String.Format("{0} and factory defaults wouldn't load - copy file?", prependedMessage);
                    RequestDefaultsLoadOrEntry(failedDefaultsMessage, out enforceCalibrationInput);
                    break;
                case CalibrationInfo.LoadStatus.PartlyLoaded:
                    m_DialogueService.ShowInformationDialogue("Factory defaults loaded but some data missing."+Environment.NewLine+"Please enter calibration information.", m_MessageTitleText, DialogueServices.MessageType.Information);
                    enforceCalibrationInput = true;
                    // Incomplete defaults put the next save into defaults-definition mode.
                    m_DefiningDefaults = true;
                    break;
            }
        }

        /// <summary>
        /// Offers to copy a factory file. A successful copy with incomplete defaults still requires
        /// entry.
        /// </summary>
        private void RequestDefaultsLoadOrEntry(string message, out bool enforceCalibrationInput)
        {
            enforceCalibrationInput = false;
            string errorMessage = "";
            // The && short-circuits, so LoadFactoryFile runs only after a Yes. A No, a cancelled
            // dialogue or a failed copy all fall to the else branch.
            if (m_DialogueService.ShowYesNoDialogue(message, m_MessageTitleText) && LoadFactoryFile(out errorMessage))
            {
                if (!CurrentCalibration.IsFullyDefined)
                {
                    m_DialogueService.ShowInformationDialogue("Factory defaults loaded but some data missing."+Environment.NewLine+"Please enter calibration information.", m_MessageTitleText, DialogueServices.MessageType.Information);
                    enforceCalibrationInput = true;
                    m_DefiningDefaults = true;
                }
            }
            else
            {
                // The copy error is added in parentheses only when CopyFactoryFile supplied one;
                // after a No it stays empty.
                m_DialogueService.ShowInformationDialogue("Factory defaults not loaded"+(String.IsNullOrEmpty(errorMessage) ? "" : " ("+errorMessage+")")+"." + Environment.NewLine + "Please enter calibration information.", m_MessageTitleText, DialogueServices.MessageType.Information);
                enforceCalibrationInput = true;
                m_DefiningDefaults = true;
            }
        }

        /// <summary>
        /// Returns true only when a file was chosen and copied. CurrentCalibration is then replaced
        /// by the defaults read back through GetDefaultCalibrationInfo.
        /// </summary>
        private bool LoadFactoryFile(out string errorMessage)
        {
            errorMessage = "";
            var usbDevices = DriveInformation.GetUsbDevices();
            // The browser starts in the first USB device reported, if there is one.
            if (usbDevices.Count > 0)
                m_OpenFileDialogue.InitialDirectory = usbDevices[0];

            if (m_OpenFileDialogue.ShowDialog() == DialogResult.OK)
            {
                if (CalibrationInfo.CopyFactoryFile(m_OpenFileDialogue.FileName, out errorMessage))
                {
                    CurrentCalibration = CalibrationInfo.GetDefaultCalibrationInfo();
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Calibration Info GUI stuff
        private string CalibrationInfoDisplayValue(double? parameter)
        {
            // Uses the current culture, the same culture the setters' TryParse calls use, so
            // displayed values parse back.
            return parameter.HasValue ? parameter.Value.ToString() : "";
        }


        /// <summary>
        /// Incomplete values get an error and change nothing. In defaults-definition mode the
        /// values are stored as the defaults. Otherwise the user names the calibration, with the
        /// current name prefilled; cancelling, or declining to overwrite the factory defaults,
        /// returns before CurrentCalibration is touched.
        /// </summary>
        private void SaveCalibrationInfo()
        {
            if (FileMakerMode)
            {
                SaveFileMakerFile();
                return;
            }
            if (m_EditingCalibrationInfo.IsFullyDefined)
            {
                if (m_DefiningDefaults)
                {
                    m_EditingCalibrationInfo.StoreDefaultCalibration();
                    m_DefiningDefaults = false;
                    // Raised by hand because NotDefiningDefault is computed from the flag.
                    NotifyPropertyChanged("NotDefiningDefault");
                    AvailableCalibrations = CalibrationInfo.AvailableCalibrations;
                }
                else
                {
                    string newCalibrationName;
                    if (m_DialogueService.ShowTextInputDialogue("Overwrite current or enter a new name.", m_MessageTitleText, m_CurrentCalibrationName, out newCalibrationName))
                    {
                        if (CalibrationInfo.IsDefaultName(newCalibrationName))
                        {
                            if (!m_DialogueService.ShowYesNoDialogue("Are you sure you want to overwrite the factory defaults?", m_MessageTitleText))
                                return;
                        }
                        m_EditingCalibrationInfo.StoreNondefaultCalibration(newCalibrationName);
                        // When the name differs, the setter reloads what was just stored, records
                        // it as the last used calibration and rebuilds the editing copy.
                        CurrentCalibrationName = newCalibrationName;
                        AvailableCalibrations = CalibrationInfo.AvailableCalibrations;
                    }
                    else
                        return;
                }
                // Stores a copy so later edits do not alter CurrentCalibration, and CanSwitchViews
                // can then see them as unsaved.
                CurrentCalibration = new CalibrationInfo(m_EditingCalibrationInfo);
            }
            else
                m_DialogueService.ShowInformationDialogue("All parameters must be defined.", m_MessageTitleText, DialogueServices.MessageType.Error);         
        }

        /// <summary>
        /// Does nothing, with no message, when values are missing or the save dialogue is
        /// cancelled.
        /// </summary>
        private void SaveFileMakerFile()
        {
            if (m_EditingCalibrationInfo.IsFullyDefined)
                if (m_SaveFileDialogue.ShowDialog() == DialogResult.OK)
                    m_EditingCalibrationInfo.StoreCalibration(m_SaveFileDialogue.FileName);        
        }

        private void OpenCalibrationInfo()
        {
            if (m_OpenFileDialogue.ShowDialog() == DialogResult.OK)
            {
                // Opening a file replaces CurrentCalibration and the editing copy, but leaves
                // CurrentCalibrationName and the stored last-used name unchanged.
                var calibrationInfo = CalibrationInfo.ReadCalibration(m_OpenFileDialogue.FileName);
                if (calibrationInfo != null && calibrationInfo.IsFullyDefined)
                {
                    CurrentCalibration = calibrationInfo;
                    UpdateCalibrationInfoToGUI();
                }
                else
                    m_DialogueService.ShowInformationDialogue("Could not load selected calibration.", m_MessageTitleText, DialogueServices.MessageType.Error);
            }
        }

        /// <summary>
        /// On success it also records the name as last used; every failure shows an error and
        /// returns false.
        /// </summary>
        private bool LoadCalibrationInfo(string calibrationName)
        {
            var calibrationInfo = CalibrationInfo.GetNamedCalibration(calibrationName);
            if (calibrationInfo != null && calibrationInfo.IsFullyDefined)
            {
                CurrentCalibration = calibrationInfo;
                CalibrationInfo.StoreLastCalibrationName(calibrationName);
                UpdateCalibrationInfoToGUI();
                return true;
            }
            m_DialogueService.ShowInformationDialogue("Could not load selected calibration.", m_MessageTitleText, DialogueServices.MessageType.Error);
            return false;
        }

        private void UpdateCalibrationInfoToGUI()
        {
            // A fresh copy discards unsaved edits. The six text properties and
            // CanSaveCalibrationInfo are then notified so the view shows the reloaded values.
            m_EditingCalibrationInfo = new CalibrationInfo(CurrentCalibration);
            NotifyPropertyChanged("LeverArmX");
            NotifyPropertyChanged("LeverArmY");
            NotifyPropertyChanged("LeverArmZ");
            NotifyPropertyChanged("RollOffset");
            NotifyPropertyChanged("PitchOffset");
            NotifyPropertyChanged("HeadingOffset");
            NotifyPropertyChanged("CanSaveCalibrationInfo");
        }

        /// <summary>
        /// Returns false to keep the user in this view. If the edits differ from
        /// CurrentCalibration, an incomplete current calibration blocks switching. Otherwise the
        /// user may discard the edits, which reverts them and allows the switch. With no edits,
        /// switching still needs a fully defined current calibration. For example, after a startup
        /// that enforced input but saved nothing, switching is refused either way.
        /// </summary>
        public bool CanSwitchViews()
        {
            if (!CurrentCalibration.Equals(m_EditingCalibrationInfo))
            {
                if (!CurrentCalibration.IsFullyDefined)
                {
                    m_DialogueService.ShowInformationDialogue("Define and save all parameters first.", m_MessageTitleText, DialogueServices.MessageType.Error);
                    return false;
                }
                if (m_DialogueService.ShowYesNoDialogue("Changes have not been saved - discard?", m_MessageTitleText))
                {
                    UpdateCalibrationInfoToGUI();
                    return true;
                }
                return false;
            }
            if (!CurrentCalibration.IsFullyDefined)
            {
                m_DialogueService.ShowInformationDialogue("All parameters must be defined first.", m_MessageTitleText, DialogueServices.MessageType.Error);
                return false;
            }
            return true;
        }
        #endregion
    }
}
