/*
 * Hosts the main window's four tabs, each backed by its own child view model, and keeps exactly
 * one tab flag true at a time. The calibration and stitcher-options view models are built first
 * because the processing view model is seeded with their current settings. Leaving the calibration
 * or stitcher-options tab first asks that tab's view model whether it can be left. If it can, its
 * settings are copied into the processing view model; if not, the switch is refused and every flag
 * stays as it was. The message title and licence handler are inherited and passed on to the
 * processing and system-options view models.
 */
using GarviTor.Revo.GardaNia.ImageMatcher.WPF.ViewModels;
using GarviTor.Revo.GardaNia.ImageStitcher.WPF.ViewModels;
using GarviTor.WPF.MVVMComponents;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Input;

namespace GarviTor.Revo.GardaNia.ImageProcessor.ViewModels
{
    public class MainViewModel : DiscoLicensedViewModel
    {
        /// <summary>
        /// Static, so the constructor can read the dialogue title in its base call before any
        /// instance field exists.
        /// </summary>
        private static readonly ImageProcessorWindowsAppInfo s_AppInfo = new ImageProcessorWindowsAppInfo();

        #region view models
        public ProcessorControlViewModel ProcessorControlVM { get; private set; }
        public MatcherCalibrationViewModel MatcherCalibrationVM { get; private set; }
        public StitcherOptionsViewModel StitcherOptionsVM { get; private set; }
        public MatcherSystemOptionsViewModel MatcherSystemOptionsVM { get; private set; }
        #endregion

        #region Commands
        /// <summary>
        /// Toggle to Processing Tab
        /// </summary>
        public ICommand ActivateProcessingTabCommand => new Command(ActivateProcessingTab);

        /// <summary>
        /// Toggle to Calibration Tab
        /// </summary>
        public ICommand ActivateCalibrationTabCommand => new Command(ActivateCalibrationTab);

        /// <summary>
        /// Toggle to Stitching Options Tab
        /// </summary>
        public ICommand ActivateStitchOptionsTabCommand
        {
            get { return new Command(ActivateStitchOptionsTab); }
        }
        
        /// <summary>
        /// Toggle to System Options Tab
        /// </summary>
        public ICommand ActivateSystemOptionsTabCommand
        {
            get { return new Command(ActivateSystemOptionsTab); }
        }
        #endregion

        #region Get/Set
        public string ApplicationTitle { get { return s_AppInfo.ApplicationScreenTitle; } }

        /// <summary>
        /// Is the processing Tab active?
        /// </summary>
        bool m_ProcessingTabActive;
        public bool ProcessingTabActive
        {
            get { return m_ProcessingTabActive; }
            set
            {
                m_ProcessingTabActive = value;
                NotifyPropertyChanged("ProcessingTabActive");
            }
        }


        /// <summary>
        /// Is the calibration tab active?
        /// </summary>
        bool m_CalibrationTabActive;
        public bool CalibrationTabActive
        {
            get { return m_CalibrationTabActive; }
            set
            {
                m_CalibrationTabActive = value;
                NotifyPropertyChanged("CalibrationTabActive");
            }
        }

        /// <summary>
        /// Is the stitching options tab active?
        /// </summary>
        bool m_StitchOptionsTabActive;
        public bool StitchOptionsTabActive
        {
            get { return m_StitchOptionsTabActive; }
            set
            {
                m_StitchOptionsTabActive = value;
                NotifyPropertyChanged("StitchOptionsTabActive");
            }
        }

        /// <summary>
        /// Is the system options tab active?
        /// </summary>
        bool m_SystemOptionsTabActive;
        public bool SystemOptionsTabActive
        {
            get { return m_SystemOptionsTabActive; }
            set
            {
                m_SystemOptionsTabActive = value;
                NotifyPropertyChanged("SystemOptionsTabActive");
            }
        }

        /// <summary>
        /// Read on every get from the product version of the file the executing assembly was loaded
        /// from, with a V in front; a product version of 1.2.0 shows as V1.2.0.
        /// </summary>
        public string VersionNumber
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string productVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
                return $"V{productVersion}";
            }
        }
        #endregion

        /// <summary>
        /// The licensing info goes to the base class, whose inherited message title text and
        /// licence handler are used below.
        /// </summary>
        public MainViewModel() : base(new ImageProcessorToolInfo(), s_AppInfo.DialogueTitle)
        {
            //set up the tabs
            ProcessingTabActive = true;
            CalibrationTabActive = false;
            StitchOptionsTabActive = false;
            SystemOptionsTabActive = false;

            bool enforceCalibrationInput;
            // enforceCalibrationInput is set by the calibration view model; when it is true, the
            // window opens on the calibration tab.
            MatcherCalibrationVM = new MatcherCalibrationViewModel(MessageTitleText, out enforceCalibrationInput);
            StitcherOptionsVM = new StitcherOptionsViewModel(MessageTitleText);
            // Must come after the calibration and stitcher-options view models, whose current
            // settings seed processing until their tabs are next left.
            ProcessorControlVM = new ProcessorControlViewModel(MessageTitleText, m_LicenceHandler, MatcherCalibrationVM.CurrentCalibration, StitcherOptionsVM.CurrentOptions);
            MatcherSystemOptionsVM = new MatcherSystemOptionsViewModel(MessageTitleText, m_LicenceHandler);

            if (enforceCalibrationInput)
            {
                // The stitcher-options tab is inactive at this point, so this switch cannot be
                // refused.
                ActivateCalibrationTab();
            }
        }

        void ActivateProcessingTab()
        {
            // Each guard acts only when its own tab is the active one, so at most one of them does
            // work; a refusal leaves every flag unchanged.
            if (CanSwitchFromCalibrationTab() && CanSwitchFromStitcherOptionsTab())
            {
                ProcessingTabActive = true;
                CalibrationTabActive = false;
                StitchOptionsTabActive = false;
                SystemOptionsTabActive = false;
            }
        }

        void ActivateCalibrationTab()
        {
            // Only the stitcher-options guard is needed: if the calibration tab is already active,
            // setting it active again changes nothing.
            if (CanSwitchFromStitcherOptionsTab())
            {
                ProcessingTabActive = false;
                CalibrationTabActive = true;
                StitchOptionsTabActive = false;
                SystemOptionsTabActive = false;
            }
        }

        void ActivateStitchOptionsTab()
        {
            // Mirrors the calibration case: only leaving calibration needs a check.
            if (CanSwitchFromCalibrationTab())
            {
                ProcessingTabActive = false;
                CalibrationTabActive = false;
                StitchOptionsTabActive = true;
                SystemOptionsTabActive = false;
            }
        }
        
        void ActivateSystemOptionsTab()
        {
            // Uses the same two guards as the processing tab, since either editable tab may be the
            // one being left.
            if (CanSwitchFromCalibrationTab() && CanSwitchFromStitcherOptionsTab())
            {
                ProcessingTabActive = false;
                CalibrationTabActive = false;
                StitchOptionsTabActive = false;
                SystemOptionsTabActive = true;
            }
        }

        /// <summary>
        /// Can we switch from the calibration tab to a different one?
        /// - Essentially if the calibration is valid
        /// </summary>
        /// <returns></returns>
        bool CanSwitchFromCalibrationTab()
        {
            // Any other active tab needs no check, so the switch is allowed.
            if (CalibrationTabActive)
            {
                if (MatcherCalibrationVM.CanSwitchViews())
                {
                    // Processing receives the calibration only here, on a successful leave, so a
                    // calibration changed on the tab is not used for processing until the tab is
                    // left.
                    ProcessorControlVM.CurrentCalibration = MatcherCalibrationVM.CurrentCalibration;
                }
                else
                {
                    // Keeps the user on the calibration tab, and no settings are handed over.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Can we switch from the stitcher options tab to a different one?
        /// - Essentially if the resolution is legitimate
        /// </summary>
        /// <returns></returns>
        bool CanSwitchFromStitcherOptionsTab()
        {
            if (StitchOptionsTabActive)
            {
                if (StitcherOptionsVM.CanSwitchViews())
                {
                    // As with calibration, processing picks up the stitcher options only when this
                    // tab is left successfully.
                    ProcessorControlVM.CurrentStitcherOptions = StitcherOptionsVM.CurrentOptions;
                }
                else
                {
                    // Keeps the user on the stitcher-options tab.
                    return false;
                }
            }
            return true;
        }
    }
}
