/*
 * Holds the setup screen's displayed state as WPF dependency properties and turns button clicks
 * into plain callbacks. A caller drives it through the Set…State methods; each first picks one of
 * four display modes (progress, success, error, user input), then rewrites the texts and button
 * flags from the LanguageData given to the constructor. Four ICommand properties wrap private
 * methods that raise public handler fields, which is how the owner learns of clicks. As a
 * DependencyObject, it may only be read or written on the thread that created it.
 */
using ImprovedSetup.CommandHandlers;
using ImprovedSetup.Core.Logger;
using ImprovedSetup.Language;
using System;
using System.Windows;
using System.Windows.Input;

namespace ImprovedSetup.Controllers.Setup
{
    public class SetupViewController : DependencyObject, IDisposable
    {
        /// <summary>
        /// Each property is registered without metadata, so its default is the type's default until
        /// set: false for the bool flags, 0 for ProgressValue and null for strings. Registering
        /// with nameof ties each one to its wrapper property's name, which is the name a binding
        /// path uses.
        /// </summary>
        public static readonly DependencyProperty SetupInformationTextProperty = DependencyProperty.Register(nameof(SetupInformationText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register(nameof(ProgressValue), typeof(int), typeof(SetupViewController));
        public static readonly DependencyProperty IsCloseButtonVisibleProperty = DependencyProperty.Register(nameof(IsCloseButtonVisible), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsTryAgainButtonVisibleProperty = DependencyProperty.Register(nameof(IsTryAgainButtonVisible), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsRebootNowButtonVisibleProperty = DependencyProperty.Register(nameof(IsRebootNowButtonVisible), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsUpdateButtonVisibleProperty = DependencyProperty.Register(nameof(IsUpdateButtonVisible), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsProgressBarVisibleProperty = DependencyProperty.Register(nameof(IsProgressBarVisible), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty LaterButtonTextProperty = DependencyProperty.Register(nameof(LaterButtonText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty UpdateButtonTextProperty = DependencyProperty.Register(nameof(UpdateButtonText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty TryAgainButtonTextProperty = DependencyProperty.Register(nameof(TryAgainButtonText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(nameof(CloseButtonText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty RebootNowButtonTextProperty = DependencyProperty.Register(nameof(RebootNowButtonText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty MainStateTextProperty = DependencyProperty.Register(nameof(MainStateText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty AdditionalInformationTextProperty = DependencyProperty.Register(nameof(AdditionalInformationText), typeof(string), typeof(SetupViewController));
        public static readonly DependencyProperty ContactSupportTextProperty = DependencyProperty.Register(nameof(ContactSupportText), typeof(string), typeof(SetupViewController));
        /// <summary>
        /// Changed only through SetSetupViewVisibility; no Set…State method touches it, so changing
        /// the content does not show or hide the view.
        /// </summary>
        public static readonly DependencyProperty IsSetupViewVisibleProperty = DependencyProperty.Register(nameof(IsSetupViewVisible), typeof(bool), typeof(SetupViewController));
        /// <summary>
        /// These four flags form the display mode. After any mode setter runs exactly one of them
        /// is true, so a view can tie one panel to each flag. Before the first mode setter runs,
        /// all four are false.
        /// </summary>
        public static readonly DependencyProperty IsSetupViewProgressStateProperty = DependencyProperty.Register(nameof(IsSetupViewProgressState), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsSetupViewSuccessStateProperty = DependencyProperty.Register(nameof(IsSetupViewSuccessState), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsSetupViewErrorStateProperty = DependencyProperty.Register(nameof(IsSetupViewErrorState), typeof(bool), typeof(SetupViewController));
        public static readonly DependencyProperty IsSetupViewUserInputStateProperty = DependencyProperty.Register(nameof(IsSetupViewUserInputState), typeof(bool), typeof(SetupViewController));

        /// <summary>
        /// WPF bindings call GetValue and SetValue directly and skip these wrappers, so logic added
        /// to a getter or setter would not run when a binding changes the value.
        /// </summary>
        public int ProgressValue
        {
            get { return (int)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        public string SetupInformationText
        {
            get { return (string)GetValue(SetupInformationTextProperty); }
            set { SetValue(SetupInformationTextProperty, value); }
        }

        public bool IsCloseButtonVisible
        {
            get { return (bool)GetValue(IsCloseButtonVisibleProperty); }
            set { SetValue(IsCloseButtonVisibleProperty, value); }
        }

        public bool IsRebootNowButtonVisible
        {
            get { return (bool)GetValue(IsRebootNowButtonVisibleProperty); }
            set { SetValue(IsRebootNowButtonVisibleProperty, value); }
        }

        public bool IsUpdateButtonVisible
        {
            get { return (bool)GetValue(IsUpdateButtonVisibleProperty); }
            set { SetValue(IsUpdateButtonVisibleProperty, value); }
        }

        public bool IsTryAgainButtonVisible
        {
            get { return (bool)GetValue(IsTryAgainButtonVisibleProperty); }
            set { SetValue(IsTryAgainButtonVisibleProperty, value); }
        }

        public bool IsProgressBarVisible
        {
            get { return (bool)GetValue(IsProgressBarVisibleProperty); }
            set { SetValue(IsProgressBarVisibleProperty, value); }
        }

        public string LaterButtonText
        {
            get { return (string)GetValue(LaterButtonTextProperty); }
            set { SetValue(LaterButtonTextProperty, value); }
        }

        public string UpdateButtonText
        {
            get { return (string)GetValue(UpdateButtonTextProperty); }
            set { SetValue(UpdateButtonTextProperty, value); }
        }

        public string TryAgainButtonText
        {
            get { return (string)GetValue(TryAgainButtonTextProperty); }
            set { SetValue(TryAgainButtonTextProperty, value); }
        }

        public string RebootNowButtonText
        {
            get { return (string)GetValue(RebootNowButtonTextProperty); }
            set { SetValue(RebootNowButtonTextProperty, value); }
        }

        public string CloseButtonText
        {
            get { return (string)GetValue(CloseButtonTextProperty); }
            set { SetValue(CloseButtonTextProperty, value); }
        }

        public string MainStateText
        {
            get { return (string)GetValue(MainStateTextProperty); }
            set { SetValue(MainStateTextProperty, value); }
        }

        public string AdditionalInformationText
        {
            get { return (string)GetValue(AdditionalInformationTextProperty); }
            set { SetValue(AdditionalInformationTextProperty, value); }
        }

        public string ContactSupportText
        {
            get { return (string)GetValue(ContactSupportTextProperty); }
            set { SetValue(ContactSupportTextProperty, value); }
        }

        public bool IsSetupViewVisible
        {
            get { return (bool)GetValue(IsSetupViewVisibleProperty); }
            set { SetValue(IsSetupViewVisibleProperty, value); }
        }

        public bool IsSetupViewProgressState
        {
            get { return (bool)GetValue(IsSetupViewProgressStateProperty); }
            set { SetValue(IsSetupViewProgressStateProperty, value); }
        }

        public bool IsSetupViewSuccessState
        {
            get { return (bool)GetValue(IsSetupViewSuccessStateProperty); }
            set { SetValue(IsSetupViewSuccessStateProperty, value); }
        }

        public bool IsSetupViewErrorState
        {
            get { return (bool)GetValue(IsSetupViewErrorStateProperty); }
            set { SetValue(IsSetupViewErrorStateProperty, value); }
        }

        public bool IsSetupViewUserInputState
        {
            get { return (bool)GetValue(IsSetupViewUserInputStateProperty); }
            set { SetValue(IsSetupViewUserInputStateProperty, value); }
        }

        /// <summary>
        /// Assigned in the constructor and not read anywhere else in this class.
        /// </summary>
        private ILogger Logger { get; set; }

        /// <summary>
        /// The only source of display strings. It is not checked in the constructor, so a null here
        /// fails only later, on the first Set…State call that reads a text from it.
        /// </summary>
        private LanguageData LanguageData { get; }

        /// <summary>
        /// A public delegate field, not an event: the owner attaches with +=. If nothing is
        /// attached, clicking Try Again does nothing.
        /// </summary>
        public System.EventHandler TryAgainCommandExecuted;
        public ICommand TryAgainCommand { get; private set; }

        public ICommand TryAgainInstallCommand { get; private set; }

        /// <summary>
        /// Raised by the close button whatever its label, which may be Finish, Close or Later. A
        /// handler that must tell these cases apart has to check the mode flags.
        /// </summary>
        public System.EventHandler CloseCommandExecuted;
        public ICommand CloseApplicationCommand { get; private set; }

        public ICommand ShutdownApplicationCommand { get; private set; }

        public System.EventHandler UpdateCommandExecuted;
        public ICommand UpdateApplicationCommand { get; private set; }

        /// <summary>
        /// Raised only from RebootNowCommand. That button is made visible only by the two
        /// SetRebootRequiredState overloads.
        /// </summary>
        public System.EventHandler RebootCommandExecuted;
        public ICommand RebootNowCommand { get; private set; }

        /// <summary>
        /// Clears the texts and hides the four buttons, but calls no mode setter. So all mode flags
        /// and IsSetupViewVisible stay false, and the button labels stay null, until a Set…State
        /// method or SetSetupViewVisibility runs.
        /// </summary>
        public SetupViewController(LanguageData languageData, ILogger logger)
        {
            LanguageData = languageData;
            Logger = logger;

            MainStateText = string.Empty;
            AdditionalInformationText = string.Empty;
            SetupInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;

            // Each command runs a private method that raises the matching handler field with this
            // controller as sender. TryAgainInstallCommand and ShutdownApplicationCommand are not
            // assigned here and stay null.
            TryAgainCommand = new CommandHandler(() => TryAgainCommandExecute());
            CloseApplicationCommand = new CommandHandler(() => CloseCommandExecute());
            UpdateApplicationCommand = new CommandHandler(() => UpdateCommandExecute());
            RebootNowCommand = new CommandHandler(() => RebootCommandExecute());
        }

        /// <summary>
        /// The ?. skips the call when no handler is attached, so a click before the owner
        /// subscribes is simply lost.
        /// </summary>
        private void UpdateCommandExecute()
        {
            UpdateCommandExecuted?.Invoke(this, System.EventArgs.Empty);
        }

        private void CloseCommandExecute()
        {
            CloseCommandExecuted?.Invoke(this, System.EventArgs.Empty);
        }

        private void TryAgainCommandExecute()
        {
            TryAgainCommandExecuted?.Invoke(this, System.EventArgs.Empty);
        }

        private void RebootCommandExecute()
        {
            RebootCommandExecuted?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// The only writer of IsSetupViewVisible. It is separate from the state methods, so content
        /// can be prepared while the view is still hidden.
        /// </summary>
        public void SetSetupViewVisibility(bool visibility)
        {
            IsSetupViewVisible = visibility;
        }

        /// <summary>
        /// Each Set…State method follows the same order: mode setter first, then every text and all
        /// four button flags are overwritten, so the result does not depend on the previous state.
        /// Progress states hide the buttons but leave their label texts unchanged, so an old label
        /// comes back if a later state shows the button without setting it. Here only MainStateText
        /// gets a value; the other texts are cleared.
        /// </summary>
        public void SetInitializingState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.InitializingMainState;
            AdditionalInformationText = string.Empty;
            SetupInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Uses the same MainStateText as SetJallaTiaNotFoundState; only SetupInformationText tells
        /// the two apart.
        /// </summary>
        public void SetCheckingJallaTiaStatusState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.CheckingJallaTiaStatusMainState;
            SetupInformationText = LanguageData.CheckingJallaTiaStatusInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Still a progress state with no buttons. The caller is expected to move on, for example
        /// to SetDownloadingState, rather than wait for user input.
        /// </summary>
        public void SetJallaTiaNotFoundState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.CheckingJallaTiaStatusMainState;
            SetupInformationText = LanguageData.JallaTiaNotFoundInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Changes MainStateText to the update-check text and clears the information line.
        /// </summary>
        public void SetJallaTiaFoundState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.CheckingForUpdateMainState;
            SetupInformationText = string.Empty;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Shares UpdatingMainState with SetUpdatingState; the information line says whether the
        /// updater is running or the update is being finalized.
        /// </summary>
        public void SetRunningUpdaterState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.UpdatingMainState;
            SetupInformationText = LanguageData.RunningUpdaterInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Download, verification and install all share InstallingJallaTiaMainState. Only
        /// SetupInformationText changes as the caller moves through SetDownloadingState,
        /// SetVerifyingFileState and SetInstallingState.
        /// </summary>
        public void SetDownloadingState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.InstallingJallaTiaMainState;
            SetupInformationText = LanguageData.DownloadingSetupFileInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Set between download and install. A failed check should go to
        /// SetFileVerificationErrorState.
        /// </summary>
        public void SetVerifyingFileState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.InstallingJallaTiaMainState;
            SetupInformationText = LanguageData.VerifyingFileInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        public void SetInstallingState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.InstallingJallaTiaMainState;
            SetupInformationText = LanguageData.InstallingJallaTiaInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Leaves ProgressValue unchanged, as every state method does; only the caller sets it.
        /// </summary>
        public void SetUpdatingState()
        {
            SetSetupViewProgressState();

            MainStateText = LanguageData.UpdatingMainState;
            SetupInformationText = LanguageData.FinalizingUpdateInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Success states show only the close button and set its label to FinishButton, so a click
        /// raises CloseCommandExecuted.
        /// </summary>
        public void SetInstallationCompleteState()
        {
            SetSetupViewSuccessState();

            MainStateText = LanguageData.InstallationCompleteMainState;
            SetupInformationText = LanguageData.InstallationCompleteInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.FinishButton;
        }

        /// <summary>
        /// Same button layout as the other success states; only the two texts differ.
        /// </summary>
        public void SetAlreadyUpToDateState()
        {
            SetSetupViewSuccessState();

            MainStateText = LanguageData.AlreadyUpToDateMainState;
            SetupInformationText = LanguageData.AlreadyUpToDateInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.FinishButton;
        }

        /// <summary>
        /// Reported in success mode, not error mode, with a Finish button.
        /// </summary>
        public void SetUpdateAlreadyInProgressState()
        {
            SetSetupViewSuccessState();

            MainStateText = LanguageData.UpdateAlreadyInProgressStateMainState;
            SetupInformationText = LanguageData.UpdateAlreadyInProgressStateInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.FinishButton;
        }

        /// <summary>
        /// Sets exactly the same texts and buttons as SetInstallationCompleteState, so the view
        /// cannot tell an update from a fresh install.
        /// </summary>
        public void SetUpdateCompleteState()
        {
            SetSetupViewSuccessState();

            MainStateText = LanguageData.InstallationCompleteMainState;
            SetupInformationText = LanguageData.InstallationCompleteInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.FinishButton;
        }

        /// <summary>
        /// Also a success state with only the Finish button.
        /// </summary>
        public void SetEverythingDoneState()
        {
            SetSetupViewSuccessState();

            MainStateText = LanguageData.EverythingDoneMainState;
            SetupInformationText = LanguageData.EverythingDoneInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = string.Empty;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.FinishButton;
        }

        /// <summary>
        /// Shown in error mode with the contact-support text. No Update or Try Again button is
        /// offered; the only button is Close.
        /// </summary>
        public void SetUpdateAvailableButDisabledState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.UpdateAvailableMainState;
            SetupInformationText = LanguageData.UpdateAvailableInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// The only state that shows Try Again. It sets that button's label here, and a click
        /// raises TryAgainCommandExecuted. Close stays available next to it.
        /// </summary>
        public void SetAdminRequiredErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.AdminPrivilegesRequiredErrorMainState;
            SetupInformationText = LanguageData.AdminRequiredToInstallErrorInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = LanguageData.TryAgainOrContactSupport;

            IsTryAgainButtonVisible = true;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
            TryAgainButtonText = LanguageData.TryAgainButton;
        }

        /// <summary>
        /// The only mode with two actions. Reboot Now raises RebootCommandExecuted, and the close
        /// button is relabelled Later, so postponing raises CloseCommandExecuted.
        /// </summary>
        public void SetRebootRequiredState()
        {
            SetSetupViewUserInputState();

            MainStateText = LanguageData.RebootRequiredMainState;
            SetupInformationText = LanguageData.RebootRequiredInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = true;
            IsCloseButtonVisible = true;
            RebootNowButtonText = LanguageData.RebootNowButton;
            CloseButtonText = LanguageData.LaterButton;
        }

        /// <summary>
        /// Same as the overload without a parameter, but restartMessage is shown as-is in
        /// AdditionalInformationText. A null message leaves that text null, not empty.
        /// </summary>
        public void SetRebootRequiredState(string restartMessage)
        {
            SetSetupViewUserInputState();

            MainStateText = LanguageData.RebootRequiredMainState;
            SetupInformationText = LanguageData.RebootRequiredInformation;
            AdditionalInformationText = restartMessage;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = true;
            IsCloseButtonVisible = true;
            RebootNowButtonText = LanguageData.RebootNowButton;
            CloseButtonText = LanguageData.LaterButton;
        }

        /// <summary>
        /// The error states from here to SetInstallationErrorState share the main and information
        /// texts. Where they differ, it is only in AdditionalInformationText, which names the
        /// cause.
        /// </summary>
        public void SetMissingInstitutionIdErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorInstallingMainState;
            SetupInformationText = LanguageData.ErrorInstallingInformation;
            AdditionalInformationText = LanguageData.MissingInstitutionIdErrorAdditionalInformation;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// Differs from SetServerConnectionLostErrorState only in its additional text.
        /// </summary>
        public void SetServerConnectionErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorInstallingMainState;
            SetupInformationText = LanguageData.ErrorInstallingInformation;
            AdditionalInformationText = LanguageData.ServerConnectionErrorAdditionalInformation;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        public void SetServerConnectionLostErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorInstallingMainState;
            SetupInformationText = LanguageData.ErrorInstallingInformation;
            AdditionalInformationText = LanguageData.ServerConnectionLostErrorAdditionalInformation;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// Unlike the connection errors, this one has its own main and information texts as well.
        /// </summary>
        public void SetDataRequestErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.DataRequestErrorMainState;
            SetupInformationText = LanguageData.DataRequestErrorInformation;
            AdditionalInformationText = LanguageData.DataRequestErrorAdditionalInformation;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        public void SetUpdateErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorUpdatingMainState;
            SetupInformationText = LanguageData.ErrorUpdatingInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// errorMessage goes straight into AdditionalInformationText. The overload without a
        /// parameter clears that text instead.
        /// </summary>
        public void SetUpdateErrorState(string errorMessage)
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorUpdatingMainState;
            SetupInformationText = LanguageData.ErrorUpdatingInformation;
            AdditionalInformationText = errorMessage;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// A generic install failure with no additional detail; the cause-specific states above
        /// fill that line.
        /// </summary>
        public void SetInstallationErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorInstallingMainState;
            SetupInformationText = LanguageData.ErrorInstallingInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// Replaces the shared information text with a verification message and adds its own
        /// detail.
        /// </summary>
        public void SetFileVerificationErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorInstallingMainState;
            SetupInformationText = LanguageData.FileVerificationErrorInformation;
            AdditionalInformationText = LanguageData.FileVerificationErrorAdditionalInformation;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// A fallback error with its own generic texts and only the Close button.
        /// </summary>
        public void SetErrorState()
        {
            SetSetupViewErrorState();

            MainStateText = LanguageData.ErrorMainState;
            SetupInformationText = LanguageData.ErrorInformation;
            AdditionalInformationText = string.Empty;
            ContactSupportText = LanguageData.ContactSupport;

            IsTryAgainButtonVisible = false;
            IsUpdateButtonVisible = false;
            IsRebootNowButtonVisible = false;
            IsCloseButtonVisible = true;
            CloseButtonText = LanguageData.CloseButton;
        }

        /// <summary>
        /// The four mode setters each write all four flags, one true and three false. For example,
        /// SetRebootRequiredState calls SetSetupViewUserInputState, which leaves only
        /// IsSetupViewUserInputState true.
        /// </summary>
        public void SetSetupViewProgressState()
        {
            IsSetupViewProgressState = true;
            IsSetupViewSuccessState = false;
            IsSetupViewErrorState = false;
            IsSetupViewUserInputState = false;
        }

        public void SetSetupViewSuccessState()
        {
            IsSetupViewProgressState = false;
            IsSetupViewSuccessState = true;
            IsSetupViewErrorState = false;
            IsSetupViewUserInputState = false;
        }

        public void SetSetupViewErrorState()
        {
            IsSetupViewProgressState = false;
            IsSetupViewSuccessState = false;
            IsSetupViewErrorState = true;
            IsSetupViewUserInputState = false;
        }

        public void SetSetupViewUserInputState()
        {
            IsSetupViewProgressState = false;
            IsSetupViewSuccessState = false;
            IsSetupViewErrorState = false;
            IsSetupViewUserInputState = true;
        }

        /// <summary>
        /// Holds nothing to release; the empty body makes Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
