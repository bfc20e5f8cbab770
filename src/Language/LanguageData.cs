/*
 * Loads all user-facing texts of the setup screens from the assembly's embedded string resources
 * in one pass at construction and keeps them as string properties that callers read by name. The
 * constructor builds one ResourceManager over the "ImprovedSetup.Resources.LanguageData" resource
 * set. Each assignment then reads the resource key that matches its property's name. The names
 * fall into groups by suffix: button captions, "MainState" headlines, "Information" lines and
 * "AdditionalInformation" detail lines. Values are captured once, so changing the UI culture later
 * does not change an existing instance; a new instance has to be created to get texts in the new
 * culture.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources;

namespace ImprovedSetup.Language
{
    /// <summary>
    /// Plain holder of localized texts with no logic beyond the constructor; six properties
    /// (FinalizingUpdateInformation, EverythingDoneMainState and the ErrorUpdating and
    /// ErrorInstalling MainState/Information pairs) have internal setters, the rest public ones.
    /// </summary>
    public class LanguageData
    {
        /// <summary>
        /// All lookups run eagerly here. A key missing from the resources leaves its property null
        /// without an error. If no resource set can be found at all, not even the neutral one,
        /// GetString throws MissingManifestResourceException and construction fails.
        /// </summary>
        public LanguageData()
        {
            // The base name must match the name of the embedded resources in this assembly, since
            // GetExecutingAssembly is the assembly holding this class; satellite assemblies for
            // other cultures are looked up relative to it.
            ResourceManager resourceManager = new ResourceManager("ImprovedSetup.Resources.LanguageData", Assembly.GetExecutingAssembly());

            // GetString without a culture argument uses CultureInfo.CurrentUICulture and falls
            // back through parent cultures to the neutral resources; for example, with UI culture
            // fr-CA it tries fr-CA, then fr, then the neutral text.
            CloseButton = resourceManager.GetString("CloseButton");
            FinishButton = resourceManager.GetString("FinishButton");
            LaterButton = resourceManager.GetString("LaterButton");
            TryAgainButton = resourceManager.GetString("TryAgainButton");
            RebootNowButton = resourceManager.GetString("RebootNowButton");
            UpdateNowButton = resourceManager.GetString("UpdateNowButton");
            // Headline and detail text for the same state are separate keys, so a translation can
            // change one without the other; a missing key only nulls that one property.
            UpdateAvailableMainState = resourceManager.GetString("UpdateAvailableMainState");
            UpdateAvailableInformation = resourceManager.GetString("UpdateAvailableInformation");
            UpdatingMainState = resourceManager.GetString("UpdatingMainState");
            FinalizingUpdateInformation = resourceManager.GetString("FinalizingUpdateInformation");
            InitializingMainState = resourceManager.GetString("InitializingMainState");
            // The key string has to stay identical to the resource name; a mismatch in spelling
            // gives a null text silently rather than an exception, so renaming a resource means
            // changing the string here too.
            CheckingJallaTiaStatusMainState = resourceManager.GetString("CheckingJallaTiaStatusMainState");
            CheckingJallaTiaStatusInformation = resourceManager.GetString("CheckingJallaTiaStatusInformation");
            CheckingForUpdateMainState = resourceManager.GetString("CheckingForUpdateMainState");
            JallaTiaNotFoundInformation = resourceManager.GetString("JallaTiaNotFoundInformation");
            // The "UpdateAlreadyInProgressState" texts come as a set of three keys, headline,
            // information and additional information, all loaded together.
            UpdateAlreadyInProgressStateMainState = resourceManager.GetString("UpdateAlreadyInProgressStateMainState");
            UpdateAlreadyInProgressStateInformation = resourceManager.GetString("UpdateAlreadyInProgressStateInformation");
            UpdateAlreadyInProgressStateAdditionalInformation = resourceManager.GetString("UpdateAlreadyInProgressStateAdditionalInformation");
            RunningUpdaterInformation = resourceManager.GetString("RunningUpdaterInformation");
            InstallingJallaTiaMainState = resourceManager.GetString("InstallingJallaTiaMainState");
            DownloadingSetupFileInformation = resourceManager.GetString("DownloadingSetupFileInformation");
            InstallingJallaTiaInformation = resourceManager.GetString("InstallingJallaTiaInformation");
            VerifyingFileInformation = resourceManager.GetString("VerifyingFileInformation");
            InstallationCompleteMainState = resourceManager.GetString("InstallationCompleteMainState");
            InstallationCompleteInformation = resourceManager.GetString("InstallationCompleteInformation");
            UpdateCompleteMainState = resourceManager.GetString("UpdateCompleteMainState");
            UpdateCompleteInformation = resourceManager.GetString("UpdateCompleteInformation");
            AlreadyUpToDateMainState = resourceManager.GetString("AlreadyUpToDateMainState");
            AlreadyUpToDateInformation = resourceManager.GetString("AlreadyUpToDateInformation");
            EverythingDoneMainState = resourceManager.GetString("EverythingDoneMainState");
            EverythingDoneInformation = resourceManager.GetString("EverythingDoneInformation");
            EverythingDoneAdditionalInformation = resourceManager.GetString("EverythingDoneAdditionalInformation");
            // Error texts from here on mostly come in groups of a MainState headline, an
            // Information line and sometimes an AdditionalInformation line, each read as its own
            // key.
            DataRequestErrorMainState = resourceManager.GetString("DataRequestErrorMainState");
            DataRequestErrorInformation = resourceManager.GetString("DataRequestErrorInformation");
            DataRequestErrorAdditionalInformation = resourceManager.GetString("DataRequestErrorAdditionalInformation");
            ErrorUpdatingMainState = resourceManager.GetString("ErrorUpdatingMainState");
            ErrorUpdatingInformation = resourceManager.GetString("ErrorUpdatingInformation");
            FileVerificationErrorInformation = resourceManager.GetString("FileVerificationErrorInformation");
            FileVerificationErrorAdditionalInformation = resourceManager.GetString("FileVerificationErrorAdditionalInformation");
            ErrorInstallingMainState = resourceManager.GetString("ErrorInstallingMainState");
            ErrorInstallingInformation = resourceManager.GetString("ErrorInstallingInformation");
            ErrorMainState = resourceManager.GetString("ErrorMainState");
            ErrorInformation = resourceManager.GetString("ErrorInformation");
            ErrorAdditionalInformation = resourceManager.GetString("ErrorAdditionalInformation");
            // The admin-privileges group has one shared headline and additional line but separate
            // information lines for install and update.
            AdminPrivilegesRequiredErrorMainState = resourceManager.GetString("AdminPrivilegesRequiredErrorMainState");
            AdminRequiredToInstallErrorInformation = resourceManager.GetString("AdminRequiredToInstallErrorInformation");
            AdminRequiredToUpdateErrorInformation = resourceManager.GetString("AdminRequiredToUpdateErrorInformation");
            AdminPrivilegesRequiredErrorAdditionalInformation = resourceManager.GetString("AdminPrivilegesRequiredErrorAdditionalInformation");
            // These AdditionalInformation texts carry no headline of their own in this class.
            MissingInstitutionIdErrorAdditionalInformation = resourceManager.GetString("MissingInstitutionIdErrorAdditionalInformation");
            ServerConnectionLostErrorAdditionalInformation = resourceManager.GetString("ServerConnectionLostErrorAdditionalInformation");
            ServerConnectionErrorAdditionalInformation = resourceManager.GetString("ServerConnectionErrorAdditionalInformation");
            // ContactSupport and TryAgainOrContactSupport are standalone fragments not tied to one
            // state group.
            ContactSupport = resourceManager.GetString("ContactSupport");
            TryAgainOrContactSupport = resourceManager.GetString("TryAgainOrContactSupport");
            RebootRequiredMainState = resourceManager.GetString("RebootRequiredMainState");
            RebootRequiredInformation = resourceManager.GetString("RebootRequiredInformation");
        }

        /// <summary>
        /// Public setters let any caller replace a loaded text for the lifetime of this instance;
        /// the constructor's values are only the starting point.
        /// </summary>
        public string CloseButton { get; set; }
        public string FinishButton { get; set; }
        public string LaterButton { get; set; }
        public string TryAgainButton { get; set; }
        public string RebootNowButton { get; set; }
        public string UpdateNowButton { get; set; }
        public string UpdateAvailableMainState { get; set; }
        public string UpdateAvailableInformation { get; set; }
        public string UpdatingMainState { get; set; }
        /// <summary>
        /// With an internal setter only code in this assembly can overwrite this text after
        /// construction; other assemblies can read it only.
        /// </summary>
        public string FinalizingUpdateInformation { get; internal set; }
        public string InitializingMainState { get; set; }
        public string CheckingJallaTiaStatusMainState { get; set; }
        public string CheckingJallaTiaStatusInformation { get; set; }
        public string JallaTiaNotFoundInformation { get; set; }
        public string CheckingForUpdateMainState { get; set; }
        public string UpdateAlreadyInProgressStateMainState { get; set; }
        public string UpdateAlreadyInProgressStateInformation { get; set; }
        public string UpdateAlreadyInProgressStateAdditionalInformation { get; set; }
        public string RunningUpdaterInformation { get; set; }
        public string InstallingJallaTiaMainState { get; set; }
        public string DownloadingSetupFileInformation { get; set; }
        public string InstallingJallaTiaInformation { get; set; }
        public string VerifyingFileInformation { get; set; }
        public string InstallationCompleteMainState { get; set; }
        public string InstallationCompleteInformation { get; set; }
        public string UpdateCompleteMainState { get; set; }
        public string UpdateCompleteInformation { get; set; }
        public string AlreadyUpToDateInformation { get; set; }
        public string AlreadyUpToDateMainState { get; set; }
        /// <summary>
        /// Internal setter, as for FinalizingUpdateInformation; the other EverythingDone texts keep
        /// public setters.
        /// </summary>
        public string EverythingDoneMainState { get; internal set; }
        public string EverythingDoneInformation { get; set; }
        public string EverythingDoneAdditionalInformation { get; set; }
        public string DataRequestErrorMainState { get; set; }
        public string DataRequestErrorInformation { get; set; }
        public string DataRequestErrorAdditionalInformation { get; set; }
        /// <summary>
        /// This and the next three properties share the internal setter, so both error pairs can be
        /// replaced only from inside this assembly.
        /// </summary>
        public string ErrorUpdatingMainState { get; internal set; }
        public string ErrorUpdatingInformation { get; internal set; }
        public string ErrorInstallingMainState { get; internal set; }
        public string ErrorInstallingInformation { get; internal set; }
        public string FileVerificationErrorInformation { get; set; }
        public string FileVerificationErrorAdditionalInformation { get; set; }
        public string ErrorMainState { get; set; }
        public string ErrorInformation { get; set; }
        public string ErrorAdditionalInformation { get; set; }
        public string AdminPrivilegesRequiredErrorMainState { get; set; }
        public string AdminRequiredToInstallErrorInformation { get; set; }
        public string AdminRequiredToUpdateErrorInformation { get; set; }
        public string AdminPrivilegesRequiredErrorAdditionalInformation { get; set; }
        public string MissingInstitutionIdErrorAdditionalInformation { get; set; }
        public string ServerConnectionErrorAdditionalInformation { get; set; }
        public string ServerConnectionLostErrorAdditionalInformation { get; set; }
        public string ContactSupport { get; set; }
        public string TryAgainOrContactSupport { get; set; }
        public string RebootRequiredMainState { get; set; }
        /// <summary>
        /// The last text loaded; its order in the constructor differs from the order here, which
        /// has no effect because each assignment is independent.
        /// </summary>
        public string RebootRequiredInformation { get; set; }
    }
}
