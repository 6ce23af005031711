/*
 * Tests of front ends, which are GUI providers registered for a user's SID. Through a
 * ServiceFacade, registering binds a front end to the logged-on user, and unregistering it can end
 * that logon. Directly through a SwitchingGuiProvider, each call goes to the front ends of the
 * CurrentContext, or else to the DummyGuiProvider given as the default. The SwitchingGuiProvider
 * also refuses a second interactive front end and holds messages until an interactive one
 * registers. Several tests run a logon or a lookup on a separate task, using a one-second
 * front-end delay and a 300 ms head start to check how they wait for each other.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardService.GuiCommunication;
using ServiceClientCommon;
using Xunit;

namespace IBardService.Tests
{
    public class FrontEndTests
    {
        const string Sid = "S-1-22-1-1000";
        const string OtherSid = "S-1-22-1-1001";
        readonly IBardServiceAdministrator _administrator = Service.NewAdministrator();
        readonly SwitchingGuiProvider _switchingProvider = new SwitchingGuiProvider(new DummyGuiProvider());

        /// <summary>
        /// Always reports a message, so ShowUserMessagesWindow has something to show when it is
        /// held and replayed.
        /// </summary>
        class UserMessage : IUserMessage
        {
            public bool HasMessage
            {
                get { return true; }
            }
        }

        [Fact]
        public void AFrontEndRegistersAnswersForItsUserAndItsLeavingStopsTheFacade()
        {
            ServiceFacade facade = Service.Logon(_administrator, Sid);
            var frontEnd = new FakeGui(Sid, true);
            frontEnd.Answers["ShowAnotherProcessUseAPIWindow"] = ApplicationTrustLevel.Trusted;

            facade.RegisterGuiProvider(frontEnd.Provider);

            // After registration the facade is found by its SID. The API trust question is
            // answered by this front end, and a repeated logon of the same user with sidToLogout
            // returns the same facade while sending LogoutGui once.
            Assert.Same(facade, _administrator.FindLoggedUserWithGUI(Sid));
            Assert.Equal(ApplicationTrustLevel.Trusted, _administrator.CanUseApi("/usr/bin/program", new GuiProviderContext(Sid)));
            Assert.Same(facade, Service.Logon(_administrator, new PlainAuthCredentials(Service.Login, Service.Password, Sid), sidToLogout: Sid));
            Assert.Equal(1, frontEnd.CountOf("LogoutGui"));

            facade.UnRegisterGuiProvider(frontEnd.Provider);

            // The logon was not saved as a default user, so removing its only front end is
            // expected to log the user off.
            Assert.Null(_administrator.FindLoggedUser(facade.LoggedUserContext.ProfileHash));
        }

        [Fact]
        public async Task AGuiLookupByCredentialsWaitsForAPendingLogonOfTheSameUser()
        {
            ServiceFacade facade = Service.Logon(_administrator, Sid);
            var frontEnd = new FakeGui(Sid, true);
            facade.RegisterGuiProvider(frontEnd.Provider);
            frontEnd.Delay = TimeSpan.FromSeconds(1);
            var credentials = new PlainAuthCredentials(Service.Login, Service.Password, Sid);

            // The front end's one-second delay holds this logon. The lookup by the same
            // credentials, started 300 ms later, has to wait for it.
            Task logon = Task.Run(() => Service.Logon(_administrator, credentials, sidToLogout: Sid));
            await Task.Delay(300);
            Task<IServiceFacade> lookup = Task.Run(() => _administrator.FindLoggedUserWithGUI(credentials));
            Task both = Task.WhenAll(logon, lookup);

            // Task.WhenAny returns the first task to finish, so getting both back means the logon
            // and the lookup completed before the 10 s timeout rather than blocking each other.
            Assert.Same(both, await Task.WhenAny(both, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Same(facade, await lookup);
        }

        [Fact]
        public async Task AGuiLookupBySidWhileAnotherUserLogsOffFindsTheUserOfTheSid()
        {
            ServiceFacade leaving = Service.Logon(_administrator, new PlainAuthCredentials(Service.CorporateLogin, Service.CorporatePassword, OtherSid));
            var slowFrontEnd = new FakeGui(OtherSid, true);
            leaving.RegisterGuiProvider(slowFrontEnd.Provider);
            ServiceFacade facade = Service.Logon(_administrator, Sid);
            facade.RegisterGuiProvider(new FakeGui(Sid, true).Provider);
            // Calls to the leaving user's front end are slowed. The lookup by Sid started before
            // Stop must still return the facade of Sid, not the one being stopped.
            slowFrontEnd.InteractiveDelay = TimeSpan.FromSeconds(1);

            Task<IServiceFacade> lookup = Task.Run(() => _administrator.FindLoggedUserWithGUI(Sid));
            await Task.Delay(300);
            leaving.Stop(false);

            Assert.Same(facade, await lookup);
        }

        [Fact]
        public void ASecondInteractiveFrontEndIsRefusedAndTheFirstStays()
        {
            var first = new FakeGui(Sid, true);
            _switchingProvider.RegisterGuiProvider(first.Provider);
            // A non-interactive front end of another SID is accepted next to the interactive one.
            _switchingProvider.RegisterGuiProvider(new FakeGui(OtherSid, false).Provider);

            Exception refused = Record.Exception(() => _switchingProvider.RegisterGuiProvider(new FakeGui(OtherSid, true).Provider));

            // The refusal message is checked only by its opening text.
            Assert.StartsWith("Ten sam użytkownik iBard24", refused.Message);
            Assert.True(_switchingProvider.HasInteractiveGui(new GuiProviderContext(Sid)));
            Assert.False(_switchingProvider.HasInteractiveGui(new GuiProviderContext(OtherSid)));
        }

        [Fact]
        public void WhatReachesNoFrontEndIsHeldForTheInteractiveOne()
        {
            _switchingProvider.CurrentContext = new GuiProviderContext(Sid);
            var error = new InvalidOperationException("disk full");
            // No front end is registered yet, so these calls are held. Only the error posted with
            // PostMessageToGui is expected to reach the interactive front end as PostUserMessage.
            _switchingProvider.PostMessageToGui(error);
            _switchingProvider.PostBackgroundMessage(new Exception("not for the user"), false);
            _switchingProvider.ShowDatabaseBackupWizardWindow(new DBBackupData());
            _switchingProvider.ShowUserMessagesWindow(new UserMessage());
            var background = new FakeGui(Sid, false);
            var interactive = new FakeGui(Sid, true);

            // The background front end registers first and is expected to receive nothing. The
            // held calls go once each to the interactive one, the error wrapped in a
            // CollectedError.
            _switchingProvider.RegisterGuiProvider(background.Provider);
            _switchingProvider.RegisterGuiProvider(interactive.Provider);

            Assert.Empty(background.Calls);
            Assert.Same(error, ((CollectedError)interactive.Calls.Single(call => call.MethodName == "PostUserMessage").Args[0]).Error);
            Assert.Equal(1, interactive.CountOf("ShowDatabaseBackupWizardWindow"));
            Assert.Equal(1, interactive.CountOf("ShowUserMessagesWindow"));
        }

        [Fact]
        public void CallsReachTheFrontEndsOfTheirContextOrElseTheDefault()
        {
            var mine = new FakeGui(Sid, true);
            var other = new FakeGui(OtherSid, false);
            mine.Answers["ShowYesNoDialog"] = YesNoDialogResult.Yes;
            _switchingProvider.RegisterGuiProvider(mine.Provider);
            _switchingProvider.RegisterGuiProvider(other.Provider);

            // AllGui sends CloseGui to every front end. A yes/no dialog under AllGui is expected
            // to throw instead.
            _switchingProvider.CurrentContext = GuiProviderContext.AllGui;
            _switchingProvider.CloseGui();
            Assert.Throws<InvalidOperationException>(() => _switchingProvider.ShowYesNoDialog("?"));
            _switchingProvider.CurrentContext = new GuiProviderContext(Sid);
            Assert.Equal(YesNoDialogResult.Yes, _switchingProvider.ShowYesNoDialog("?"));
            // A SID with no front end gets No from the default provider, and mine is not asked, so
            // its dialog count stays at 1.
            _switchingProvider.CurrentContext = new GuiProviderContext("S-1-22-1-1002");
            Assert.Equal(YesNoDialogResult.No, _switchingProvider.ShowYesNoDialog("?"));

            Assert.Equal(1, mine.CountOf("CloseGui"));
            Assert.Equal(1, other.CountOf("CloseGui"));
            Assert.Equal(1, mine.CountOf("ShowYesNoDialog"));
        }

        [Fact]
        public void AFrontEndWhoseProcessDiedIsDroppedAtTheNextUnregister()
        {
            var dead = new FakeGui(Sid, true);
            var alive = new FakeGui(OtherSid, false);
            _switchingProvider.RegisterGuiProvider(dead.Provider);
            _switchingProvider.RegisterGuiProvider(alive.Provider);
            // The dead front end is dropped during the unregister of a different one. After it is
            // revived, CloseGui to all is expected to reach neither of them.
            dead.Dead = true;

            _switchingProvider.UnRegisterGuiProvider(alive.Provider);
            dead.Dead = false;
            _switchingProvider.CurrentContext = GuiProviderContext.AllGui;
            _switchingProvider.CloseGui();

            Assert.Equal(0, dead.CountOf("CloseGui"));
            Assert.Equal(0, alive.CountOf("CloseGui"));
        }

        [Theory]
        [InlineData(Service.Login, Service.Password, false)]
        [InlineData(Service.CorporateLogin, Service.CorporatePassword, true)]
        public void OnlyACorporateDefaultUserStaysLoggedOnWithoutFrontEnds(string login, string password, bool staysLoggedOn)
        {
            // The true argument saves the user as a default user. The Consumer sets IsCorporate
            // from the fifth field of the account's line, and only the corporate account is
            // expected to stay logged on after its last front end leaves.
            ServiceFacade facade = Service.Logon(_administrator, new PlainAuthCredentials(login, password, Sid), true);
            var frontEnd = new FakeGui(Sid, true);
            facade.RegisterGuiProvider(frontEnd.Provider);

            facade.UnRegisterGuiProvider(frontEnd.Provider);

            Assert.Equal(staysLoggedOn, _administrator.FindLoggedUser(facade.LoggedUserContext.ProfileHash) != null);
        }

        [Fact]
        public void ShellHandlersAreFoundOnlyThroughAnInteractiveFrontEndOfTheSid()
        {
            ServiceFacade facade = Service.Logon(_administrator, Sid);
            // A non-interactive front end is not enough for the shell handlers to be found.
            facade.RegisterGuiProvider(new FakeGui(Sid, false).Provider);
            Assert.Null(_administrator.FindVirtualDriveHandler(Sid));

            facade.RegisterGuiProvider(new FakeGui(Sid, true).Provider);

            Assert.Equal(Service.Login, _administrator.FindVirtualDriveHandler(Sid).UserName);
            Assert.Equal(Service.Login, _administrator.FindContextMenuHandler(Sid).UserName);
            // Handlers are tied to the SID of the interactive front end, so another SID gets null.
            Assert.Null(_administrator.FindContextMenuHandler(OtherSid));
        }
    }
}
