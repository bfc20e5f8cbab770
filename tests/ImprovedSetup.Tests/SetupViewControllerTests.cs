/*
 * Unit tests for SetupViewController that call each state-setting method and then check which
 * panel flag is set, which buttons are visible and which localized texts are shown. Expected texts
 * are read straight from the LanguageData resource set, so the tests check the wiring between
 * states and resource keys rather than fixed wording. xUnit builds a new instance of this class
 * for each test, so each test starts from a new controller. A final test checks that each command
 * raises its matching event.
 */
using ImprovedSetup.Controllers.Setup;
using ImprovedSetup.Core.Logger;
using ImprovedSetup.Language;
using System;
using System.Linq;
using System.Resources;
using Xunit;

namespace ImprovedSetup.Tests
{
    public class SetupViewControllerTests
    {
        /// <summary>
        /// Uses the same resource base name and assembly as LanguageData, so that Text returns what
        /// the controller should display for a key.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager("ImprovedSetup.Resources.LanguageData", typeof(LanguageData).Assembly);

        private readonly SetupViewController controller = new SetupViewController(new LanguageData(), new NullLogger());

        /// <summary>
        /// Fails the test, naming the key, when the key is missing or its value is empty. This
        /// keeps a test from passing because both sides are null or empty.
        /// </summary>
        private static string Text(string key)
        {
            string text = Resources.GetString(key);
            Assert.False(string.IsNullOrEmpty(text), key);
            return text;
        }

        /// <summary>
        /// Compares all four flags as one array so that a failure shows the whole panel state at
        /// once. The argument order must match the property order in the second array.
        /// </summary>
        private void AssertPanel(bool progress, bool success, bool error, bool userInput)
        {
            Assert.Equal(new[] { progress, success, error, userInput },
                new[] { controller.IsSetupViewProgressState, controller.IsSetupViewSuccessState, controller.IsSetupViewErrorState, controller.IsSetupViewUserInputState });
        }

        /// <summary>
        /// Same pattern as AssertPanel, in the order try again, update, reboot now, close.
        /// </summary>
        private void AssertButtons(bool tryAgain, bool update, bool rebootNow, bool close)
        {
            Assert.Equal(new[] { tryAgain, update, rebootNow, close },
                new[] { controller.IsTryAgainButtonVisible, controller.IsUpdateButtonVisible, controller.IsRebootNowButtonVisible, controller.IsCloseButtonVisible });
        }

        [Fact]
        public void EveryTextOfLanguageDataIsInTheResources()
        {
            var languageData = new LanguageData();
            // Reads every public property through reflection and casts it to string. Any property
            // added to LanguageData must therefore be a string and must resolve to a non-empty
            // value, or this test fails or throws InvalidCastException.
            var missing = typeof(LanguageData).GetProperties().Where(p => string.IsNullOrEmpty((string)p.GetValue(languageData))).Select(p => p.Name);
            Assert.Empty(missing);
        }

        [Fact]
        public void CheckingStatusShowsTheProgressPanelWithNoButtons()
        {
            controller.SetCheckingJallaTiaStatusState();

            AssertPanel(true, false, false, false);
            AssertButtons(false, false, false, false);
            Assert.Equal(Text("CheckingJallaTiaStatusMainState"), controller.MainStateText);
            Assert.Equal(Text("CheckingJallaTiaStatusInformation"), controller.SetupInformationText);
        }

        [Fact]
        public void InstallationCompleteShowsTheSuccessPanelWithTheFinishButton()
        {
            controller.SetInstallationCompleteState();

            AssertPanel(false, true, false, false);
            AssertButtons(false, false, false, true);
            Assert.Equal(Text("InstallationCompleteMainState"), controller.MainStateText);
            Assert.Equal(Text("InstallationCompleteInformation"), controller.SetupInformationText);
            Assert.Equal(Text("FinishButton"), controller.CloseButtonText);
        }

        [Fact]
        public void AdminRequiredShowsTheErrorPanelWithTryAgainAndClose()
        {
            controller.SetAdminRequiredErrorState();

            AssertPanel(false, false, true, false);
            AssertButtons(true, false, false, true);
            Assert.Equal(Text("AdminPrivilegesRequiredErrorMainState"), controller.MainStateText);
            Assert.Equal(Text("AdminRequiredToInstallErrorInformation"), controller.SetupInformationText);
            Assert.Equal(Text("TryAgainOrContactSupport"), controller.ContactSupportText);
            Assert.Equal(Text("TryAgainButton"), controller.TryAgainButtonText);
            Assert.Equal(Text("CloseButton"), controller.CloseButtonText);
        }

        [Fact]
        public void RebootRequiredAsksTheUserWithRebootNowAndLater()
        {
            // The argument is shown unchanged as the additional information text, while the other
            // texts still come from resources.
            controller.SetRebootRequiredState("Restart to finish the update");

            AssertPanel(false, false, false, true);
            AssertButtons(false, false, true, true);
            Assert.Equal(Text("RebootRequiredMainState"), controller.MainStateText);
            Assert.Equal(Text("RebootRequiredInformation"), controller.SetupInformationText);
            Assert.Equal("Restart to finish the update", controller.AdditionalInformationText);
            Assert.Equal(Text("RebootNowButton"), controller.RebootNowButtonText);
            // The reboot prompt reuses the close button, relabelled "Later", as its second choice.
            Assert.Equal(Text("LaterButton"), controller.CloseButtonText);
        }

        [Fact]
        public void CommandsRaiseTheirEvents()
        {
            var raised = new System.Collections.Generic.List<string>();
            controller.CloseCommandExecuted += (s, e) => raised.Add("close");
            controller.TryAgainCommandExecuted += (s, e) => raised.Add("try again");
            controller.RebootCommandExecuted += (s, e) => raised.Add("reboot");

            controller.CloseApplicationCommand.Execute(null);
            controller.TryAgainCommand.Execute(null);
            controller.RebootNowCommand.Execute(null);

            // The handlers append in the order they fire, so this checks both that each command
            // raises its own event and that each event fires once.
            Assert.Equal(new[] { "close", "try again", "reboot" }, raised);
        }

        /// <summary>
        /// Discards every message, so the controller can be built without real logging.
        /// </summary>
        private class NullLogger : ILogger
        {
            public void LogInformation(object sender, string message) { }
            public void LogWarning(object sender, string message) { }
            public void LogError(object sender, string message) { }
            public void LogException(object sender, string message, Exception exception) { }
        }
    }
}
