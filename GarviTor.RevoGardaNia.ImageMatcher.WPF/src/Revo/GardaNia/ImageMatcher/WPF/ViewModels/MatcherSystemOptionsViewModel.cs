/*
 * Exposes machine-wide options to the view: the licence folder and the global coordinate system
 * zone. Browsing for a folder resets the current licence, stores the new folder on the handler and
 * revalidates. It then either offers to shut the application down or reports success, and notifies
 * the view so the folder path is re-read. Selecting a projection writes both coordinate values
 * back to the shared system settings, but only when the selector is confirmed.
 */
using Forms = System.Windows.Forms;
using System.Windows.Input;

using GarviTor.Revo.GardaNia.Settings;

using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using GarviTor.Licensing.Utilities;

namespace GarviTor.Revo.GardaNia.ImageMatcher.WPF.ViewModels
{
    /// <summary>Machine/System wide options settings represented as a view model.</summary>
    public class MatcherSystemOptionsViewModel : ViewModel
    {
        /// <summary>
        /// One dialog instance is reused for every browse, so it keeps the last selected path
        /// between uses.
        /// </summary>
        private Forms.FolderBrowserDialog m_LicenceFolderDialogue = new Forms.FolderBrowserDialog();
        private DialogueServices m_DialogueService = DiscoDialogueServices.DiscoDialogues;

        private string m_MessageTitleText;
        private FeatureLicenceHandler m_LicenceHandler;

        public ICommand BrowseForLicenceFolderCommand => new Command(BrowseForLicenceFolder);
        public ICommand SelectProjectionCommand => new Command(SelectProjection);

        /// <summary>Folder path to the required licence file for Matcher.</summary>
        public string LicenceFolderPath
        {
            get
            {
                // The null check comes first, so a missing handler yields an empty path without
                // evaluating LicenceFolderChangeable; the cast below relies on that property
                // having matched the implementation kind.
                if (m_LicenceHandler != null && LicenceFolderChangeable)
                    return ((FlexeraFeatureLicenceHandler)m_LicenceHandler).LicensingFolder;
                else
                    return "";
            }
        }

        /// <summary>Description of the global coordinate system.</summary>
        public string CoordinateSystemZone => GardaNiaSettings.SystemSettings.CoordinateSystemZone;

        /// <summary>Indicates if Can user can change evaluation licence folder.</summary>
        public bool LicenceFolderChangeable
        {
            get
            {
                return m_LicenceHandler.GetImplementation() == FeatureLicenceHandler.Implementation.Flexera;
            }
        }

        /// <summary>View model for Matcher's machine/system wide options settings.</summary>
        /// <param name="messageTitleText">Title of all messages shown to the user.</param>
        /// <param name="licenceHandler">Object to handle licensing.</param>
        public MatcherSystemOptionsViewModel(string messageTitleText, FeatureLicenceHandler licenceHandler)
        {
            m_MessageTitleText = messageTitleText;
            m_LicenceHandler = licenceHandler;
        }

        void BrowseForLicenceFolder()
        {
            Forms.DialogResult result = m_LicenceFolderDialogue.ShowDialog();
            if (result == Forms.DialogResult.OK)
            {
                // This cast succeeds only for the folder-based handler type, the same case
                // LicenceFolderChangeable tests for.
                FlexeraFeatureLicenceHandler flexeraLicenceHandler = (FlexeraFeatureLicenceHandler)m_LicenceHandler;
                // The reset comes before the new folder is stored, so the validity check below
                // runs after both steps.
                flexeraLicenceHandler.ResetLicence();
                // Update licence folder in memory so licence can be checked out without need to restart application.
                flexeraLicenceHandler.SetAndStoreLicenceFolder(m_LicenceFolderDialogue.SelectedPath);

                // Check licence is valid
                if (!m_LicenceHandler.IsLicenceValid(out string msg, out string errMsg))
                {
                    // Answering yes shuts the application down with exit code 0; answering no
                    // leaves it running.
                    if(m_DialogueService.ShowYesNoDialogue($"{msg}{System.Environment.NewLine}Main functionality disabled.{System.Environment.NewLine}Close application?", m_MessageTitleText))
                        System.Windows.Application.Current.Shutdown(0);
                }
                else
                {
                    string message = $"Licence successfully validated.";
                    // errMsg can carry extra text even when validation passes; it is appended on
                    // its own line only when non-empty.
                    if (!string.IsNullOrEmpty(errMsg))
                        message += $"{System.Environment.NewLine}{errMsg}";

                    m_DialogueService.ShowInformationDialogue(message, m_MessageTitleText, DialogueServices.MessageType.Information);
                }
                // Raised on both outcomes, since the stored folder has changed either way.
                NotifyPropertyChanged(nameof(LicenceFolderPath));
            }
        }

        void SelectProjection()
        {
            // The selector starts from the current settings, and cancelling leaves them untouched.
            if (ProjectionSelectorDialogue.Show(GardaNiaSettings.SystemSettings.CoordinateSystem, GardaNiaSettings.SystemSettings.CoordinateSystemZone, out string coordinateSystem, out string coordinateSystemZone))
            {
                GardaNiaSettings.SystemSettings.CoordinateSystem = coordinateSystem;
                GardaNiaSettings.SystemSettings.CoordinateSystemZone = coordinateSystemZone;
                NotifyPropertyChanged(nameof(CoordinateSystemZone));
            }
        }
    }
}
