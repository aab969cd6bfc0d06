/*
 * Base view model that checks the application licence in its constructor, before any derived
 * constructor runs. It builds a Flexera licence handler, sets its licence folder from a file if
 * one exists, and stores it. It then asks the handler whether the licence is valid and reports the
 * outcome in a dialogue.
 */
using System;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using System.Windows;

namespace GarviTor.Licensing.Utilities
{
    public abstract class LicensedViewModel : ViewModel
    {
        protected readonly FeatureLicenceHandler m_LicenceHandler;

        string messageTitleText = "";

        public string MessageTitleText
        {
            get { return messageTitleText; }

            private set
            {
                messageTitleText = value;
            }
        }

        public LicensedViewModel(ApplicationLicenceInfo applicationLicenceInfo, string messageTitleText, Style buttonStyle)
        {
            //set title
            this.MessageTitleText = messageTitleText;

            // Validate licence.
            var licenceHandler = new FlexeraFeatureLicenceHandler(applicationLicenceInfo, "");

            // Attempt to get licence folder from resource file.
            licenceHandler.SetLicenceFolderFromFileIfExists();
            // Kept in a protected field so derived view models can query the same handler after
            // construction.
            m_LicenceHandler = licenceHandler;

            var dialogueServices = new DialogueServices(buttonStyle);

            string message;
            string moreInfoMessage;
            bool isValid = m_LicenceHandler.IsLicenceValid(out message, out moreInfoMessage);
            if (!isValid)
            {
                // A Yes answer shuts the application down; a No answer lets construction finish,
                // so the view model is still created with an invalid licence.
                var result = dialogueServices.ShowYesNoDialogue(message + Environment.NewLine + "Main functionality disabled." + Environment.NewLine + "Close application?",
                    MessageTitleText);
                if (result)
                {
                    Application.Current.Shutdown();
                }
            }
            else
            {
                // A valid licence may still come with an extra notice, which is shown only when it
                // is non-empty.
                if (!string.IsNullOrEmpty(moreInfoMessage))
                {
                    dialogueServices.ShowInformationDialogue(moreInfoMessage, MessageTitleText);
                }
            }
        }
    }
}
