/*
 * Edits stitcher settings against a working copy while keeping the last saved settings separate.
 * The constructor loads the last used options, warns if any were reset to defaults, and clones
 * them into m_EditingStitcherOptions. Every bound property reads and writes that working copy, and
 * some setters validate their input or raise change notices for other properties that depend on
 * them. SaveOptions stores the working copy and replaces CurrentOptions with a clone of it.
 * CanSwitchViews compares the two copies and, if the user agrees to discard unsaved edits, reloads
 * the working copy from CurrentOptions. UpdateStitcherOptionsToGUI raises a notice for every bound
 * property, so the view re-reads everything after a reload or a save.
 */
using System.Collections.Generic;
using System.Linq;
using GarviTor.Revo.GardaNia;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using System;
using System.Windows;
using System.Windows.Input;



namespace GarviTor.Revo.GardaNia.ImageStitcher.WPF.ViewModels
{
    public class StitcherOptionsViewModel : ViewModel
    {
        /// <summary>
        /// These three strings link the lens-format drop-down to two boolean options. The getter
        /// and setter of CurrentIndividualLensFormat must use exactly these values.
        /// </summary>
        private const string s_PanoramaFormat = "Panorama";
        private const string s_IndividualLensImageFormat = "Individual";
        private const string s_StripLensImageFormat = "Strip";

        private readonly string m_MessageTitleText;

        /// <summary>
        /// All edits land here. CurrentOptions changes only on save, so a difference between the
        /// two means there are unsaved changes.
        /// </summary>
        private StitcherOptions m_EditingStitcherOptions;

        public ICommand SaveOptionsCommand
        {
            get { return new Command(SaveOptions); }
        }
        /// <summary>
        /// This is the last saved or loaded settings. It is replaced on save and is the source the
        /// working copy is reset from.
        /// </summary>
        public StitcherOptions CurrentOptions
        {
            get; private set;
        }

        public IEnumerable<string> ImageSpacingOptions
        {
            get; private set;
        }

        public string SelectedImageSpacing
        {
            get
            {
                // This returns the enum member's name, the same form used to build
                // ImageSpacingOptions, so the selected item matches one of the listed entries.
                return m_EditingStitcherOptions.ImageSpacingType.ToString();
            }
            set
            {
                StitcherOptions.ImageSpacing selectedSpacing = StitcherOptions.ImageSpacing.Time;

                Enum.TryParse(value, out selectedSpacing);

                m_EditingStitcherOptions.ImageSpacingType = selectedSpacing;

                NotifyPropertyChanged("SelectedImageSpacing");
                // The visibility flags below are derived from the spacing type, so the view is
                // told to re-read them as well.
                NotifyPropertyChanged("ShowDistanceSpacing");
                NotifyPropertyChanged("ShowTimeSpacing");
            }
        }

        public bool ShowDistanceSpacing
        {
            get { return m_EditingStitcherOptions.ImageSpacingType == StitcherOptions.ImageSpacing.Distance; }
        }

        public bool ShowTimeSpacing
        {
            get { return m_EditingStitcherOptions.ImageSpacingType == StitcherOptions.ImageSpacing.Time; }
        }

        public string DistanceSpacing
        {
            get
            {
                return m_EditingStitcherOptions.DistanceSpacing.ToString();
            }
            set
            {
                float distanceSpacing;

                // Text that does not parse as a float is rejected with a warning. The stored
                // spacing stays unchanged and no change notice is raised.
                if (!float.TryParse(value, out distanceSpacing))
                {
                    m_DialogueService.ShowInformationDialogue(
                        "Invalid distance spacing value.",
                        m_MessageTitleText,
                        DialogueServices.MessageType.Warning);
                    return;
                }

                string validityMessage;

                // A number that parses but fails the options' own range check is rejected the same
                // way, with the validator's message shown.
                if (!StitcherOptions.IsDistanceSpacingValid(distanceSpacing, out validityMessage))
                {
                    m_DialogueService.ShowInformationDialogue(
                        validityMessage,
                        m_MessageTitleText,
                        DialogueServices.MessageType.Warning);
                    return;
                }

                m_EditingStitcherOptions.DistanceSpacing = distanceSpacing;

                NotifyPropertyChanged("DistanceSpacing");
            }
        }

        /// <summary>
        /// These are the only values the view offers, and they match the strings
        /// CurrentIndividualLensFormat returns.
        /// </summary>
        public List<string> AvailableIndividualLensFormats { get; private set; } = new List<string> { s_PanoramaFormat, s_IndividualLensImageFormat, s_StripLensImageFormat };

        public int ImageDecimation
        {
            get
            {
                return m_EditingStitcherOptions.ImageDecimation;
            }
            set
            {
                m_EditingStitcherOptions.ImageDecimation = value;

                NotifyPropertyChanged("ImageDecimation");
                // The frame-rate text depends on this setting through SecondsBetweenImages, so it
                // is refreshed together with it.
                NotifyPropertyChanged("ImageTimeIntervalMessage");
            }
        }

        public string ImageTimeIntervalMessage
        {
            get
            {
                // This shows the reciprocal of the interval, right-aligned to width 5 with up to
                // two decimals. For example, 0.4 seconds between images gives 2.5, shown as "Frame
                // rate:  2.5 fps".
                return string.Format("Frame rate:{0,5:0.##} fps",
                    1.0/m_EditingStitcherOptions.SecondsBetweenImages);
            }
        }

        public uint FramesSkippedAtStart
        {
            get
            {
                return m_EditingStitcherOptions.FramesSkippedAtStart;
            }
            set
            {
                m_EditingStitcherOptions.FramesSkippedAtStart = value;

                NotifyPropertyChanged("FramesSkippedAtStart");
            }
        }

        public bool UtcTimeInFileName
        {
            get
            {
                return m_EditingStitcherOptions.UtcTimeInImageFileName;
            }
            set
            {
                m_EditingStitcherOptions.UtcTimeInImageFileName = value;

                NotifyPropertyChanged("UtcTimeInFileName");
            }
        }

        public uint JpegQuality
        {
            get
            {
                return m_EditingStitcherOptions.JpegQuality;
            }
            set
            {
                m_EditingStitcherOptions.JpegQuality = value;

                NotifyPropertyChanged("JpegQuality");
            }
        }

        public bool CreateJpegs
        {
            get
            {
                return m_EditingStitcherOptions.CreateJpegs;
            }
            set
            {
                m_EditingStitcherOptions.CreateJpegs = value;

                NotifyPropertyChanged("CreateJpegs");
            }
        }

        public bool CreatePngs
        {
            get
            {
                return m_EditingStitcherOptions.CreatePngs;
            }
            set
            {
                m_EditingStitcherOptions.CreatePngs = value;

                NotifyPropertyChanged("CreatePngs");
            }
        }

        public byte NumberOfThreads
        {
            get
            {
                return m_EditingStitcherOptions.NumberOfThreads;
            }
            set
            {
                m_EditingStitcherOptions.NumberOfThreads = value;

                NotifyPropertyChanged("NumberOfThreads");
            }
        }

        public bool AddLogo
        {
            get
            {
                return m_EditingStitcherOptions.AddLogo;
            }
            set
            {
                m_EditingStitcherOptions.AddLogo = value;

                NotifyPropertyChanged("AddLogo");
            }
        }

        public string LogoFilePath
        {
            get
            {
                return m_EditingStitcherOptions.LogoFilePath;
            }
            set
            {
                m_EditingStitcherOptions.LogoFilePath = value;

                NotifyPropertyChanged("LogoFilePath");
            }
        }

        public bool AddMirrorBall
        {
            get
            {
                return m_EditingStitcherOptions.AddMirrorBall;
            }
            set
            {
                m_EditingStitcherOptions.AddMirrorBall = value;

                NotifyPropertyChanged("AddMirrorBall");
            }
        }

        public bool UseFastStitch
        {
            get
            {
                return m_EditingStitcherOptions.UseFastStitch;
            }
            set
            {
                m_EditingStitcherOptions.UseFastStitch = value;

                NotifyPropertyChanged("UseFastStitch");
            }
        }

        public bool UseAutoLevel
        {
            get
            {
                return m_EditingStitcherOptions.UseAutoLevel;
            }
            set
            {
                m_EditingStitcherOptions.UseAutoLevel = value;

                NotifyPropertyChanged("UseAutoLevel");
            }
        }

        /// <summary>
        /// This is read-only and is refreshed through the CurrentIndividualLensFormat setter.
        /// </summary>
        public bool CreateLensImages => m_EditingStitcherOptions.CreateLensImages;

        public string CurrentIndividualLensFormat
        {
            get
            {
                // Strip output is reported only when lens images are on. With CreateLensImages
                // false, the format is "Panorama" whatever the strip flag says.
                if (m_EditingStitcherOptions.CreateLensImages)
                {
                    return m_EditingStitcherOptions.CreateLensImagesStrip
                        ? s_StripLensImageFormat
                        : s_IndividualLensImageFormat;
                }
                return s_PanoramaFormat;
            }
            set
            {
                // Each format string maps to two flags: "Panorama" gives false/false, "Individual"
                // gives true/false and "Strip" gives true/true. Any other string turns lens images
                // on without strip and reads back as "Individual".
                m_EditingStitcherOptions.CreateLensImages = value != s_PanoramaFormat;
                m_EditingStitcherOptions.CreateLensImagesStrip = value == s_StripLensImageFormat;

                NotifyPropertyChanged("CurrentIndividualLensFormat");
                NotifyPropertyChanged("CreateLensImages");
            }
        }

        public bool TopLens
        {
            // A null lens list reads as not selected, so every lens check box shows unchecked
            // until a lens is added.
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.Top) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.Top);
                NotifyPropertyChanged("TopLens");
            }
        }

        public bool BottomLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.Bottom) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.Bottom);
                NotifyPropertyChanged("BottomLens");
            }
        }

        public bool LeftLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.Left) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.Left);
                NotifyPropertyChanged("LeftLens");
            }
        }

        public bool RightLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.Right) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.Right);
                NotifyPropertyChanged("RightLens");
            }
        }

        public bool FrontLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.Front) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.Front);
                NotifyPropertyChanged("FrontLens");
            }
        }

        public bool BackLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.Back) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.Back);
                NotifyPropertyChanged("BackLens");
            }
        }
        public bool NELens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.NE) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.NE);
                NotifyPropertyChanged("NELens");
            }
        }

        public bool SELens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.SE) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.SE);
                NotifyPropertyChanged("SELens");
            }
        }

        public bool SWLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.SW) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.SW);
                NotifyPropertyChanged("SWLens");
            }
        }

        public bool NWLens
        {
            get => m_EditingStitcherOptions.Lenses?.Contains(StitcherOptions.CameraLens.NW) == true;
            set
            {
                UpdateLenses(value, StitcherOptions.CameraLens.NW);
                NotifyPropertyChanged("NWLens");
            }
        }

        /// <summary>
        /// This adds or removes one lens in the working copy. The list is created on the first
        /// selection, a lens is never added twice, and deselecting removes every copy of it.
        /// Deselecting while the list is null leaves it null.
        /// </summary>
        private void UpdateLenses(bool selected, StitcherOptions.CameraLens lens)
        {
            if (selected)
            {
                if (m_EditingStitcherOptions.Lenses == null)
                {
                    m_EditingStitcherOptions.Lenses = new List<StitcherOptions.CameraLens>();
                }
                if (!m_EditingStitcherOptions.Lenses.Contains(lens))
                {
                    m_EditingStitcherOptions.Lenses.Add(lens);
                }
            }
            else if (m_EditingStitcherOptions.Lenses != null && m_EditingStitcherOptions.Lenses.Contains(lens))
            {
                m_EditingStitcherOptions.Lenses.RemoveAll(x => x == lens);
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this service is already set when
        /// the constructor may need to show a warning.
        /// </summary>
        private DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;

        public StitcherOptionsViewModel(string messageTitleText)
        {
            m_MessageTitleText = messageTitleText;

            string status;
            // A non-empty status means some stored values were reset to defaults while loading.
            // The user is told, but loading still goes on.
            CurrentOptions = StitcherOptions.GetLastUsedStitcherOptions(out status);

            if (!string.IsNullOrEmpty(status))
            {
                m_DialogueService.ShowInformationDialogue(
                    string.Format("Some options read from file were invalid and have been set to defaults ({0}).", status),
                    m_MessageTitleText, DialogueServices.MessageType.Warning);
            }

            // The bindings edit a clone, so CurrentOptions keeps the loaded values to compare
            // against.
            m_EditingStitcherOptions = (StitcherOptions)CurrentOptions.Clone();

            // This lists the name of every ImageSpacing value except the first one Enum.GetValues
            // returns. The query is lazy and is re-run each time the property is enumerated.
            ImageSpacingOptions = ((StitcherOptions.ImageSpacing[])
                        Enum.GetValues(typeof(StitcherOptions.ImageSpacing))).
                        Skip(1).
                        Select(o => o.ToString());
        }

        public bool CanSwitchViews()
        {
            // Unsaved edits show up as inequality between the saved and working options. Declining
            // the prompt returns false, and the edits stay in place.
            if (!CurrentOptions.Equals(m_EditingStitcherOptions))
            {
                if (m_DialogueService.ShowYesNoDialogue("Changes have not been saved - discard?", 
                    m_MessageTitleText))
                {
                    // Discarding resets the working copy to the saved options and refreshes every
                    // bound field.
                    UpdateStitcherOptionsToGUI();

                    return true;
                }
            }
            else
                return true;

            return false;
        }

        private void SaveOptions()
        {
            // The working copy is stored first, and only then does it become the new
            // CurrentOptions.
            m_EditingStitcherOptions.StoreStitcherOptions();

            // update existing property via public binding with clone
            CurrentOptions = (StitcherOptions)m_EditingStitcherOptions.Clone();

            // This re-clones from the new CurrentOptions, so after a save the two copies start out
            // equal.
            UpdateStitcherOptionsToGUI();
        }

        private void UpdateStitcherOptionsToGUI()
        {
            // Any unsaved edits are thrown away here before the view is told to re-read each
            // property.
            m_EditingStitcherOptions = (StitcherOptions)CurrentOptions.Clone();

            // Drop down boxes can also be set from the setters however are not changed in the
            // getters.
            NotifyPropertyChanged("DistanceSpacing");
            NotifyPropertyChanged("SelectedImageSpacing");
            // Update image decimation property so image time message that indirectly depends on it 
            // has its updated state.
            NotifyPropertyChanged("ImageDecimation");
            NotifyPropertyChanged("ShowDistanceSpacing");
            NotifyPropertyChanged("ShowTimeSpacing");
            NotifyPropertyChanged("ImageTimeIntervalMessage");
            NotifyPropertyChanged("FramesSkippedAtStart");
            NotifyPropertyChanged("JpegQuality");
            NotifyPropertyChanged("CreateJpegs");
            NotifyPropertyChanged("CreatePngs");
            NotifyPropertyChanged("NumberOfThreads");
            NotifyPropertyChanged("AddLogo");
            NotifyPropertyChanged("LogoFilePath");
            NotifyPropertyChanged("AddMirrorBall");
            NotifyPropertyChanged("UseFastStitch");
            NotifyPropertyChanged("UseAutoLevel");
            NotifyPropertyChanged("UtcTimeInFileName");
            NotifyPropertyChanged("CurrentIndividualLensFormat");
            NotifyPropertyChanged("CreateLensImages");
            NotifyPropertyChanged("TopLens");
            NotifyPropertyChanged("BottomLens");
            NotifyPropertyChanged("LeftLens");
            NotifyPropertyChanged("RightLens");
            NotifyPropertyChanged("FrontLens");
            NotifyPropertyChanged("BackLens");
            NotifyPropertyChanged("NELens");
            NotifyPropertyChanged("SELens");
            NotifyPropertyChanged("SWLens");
            NotifyPropertyChanged("NWLens");
        }
    }
}
