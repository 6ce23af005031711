/*
 * Tests of the API connection path: a program, identified by its process id, calls
 * ApiProvider.Connect, and the service asks the front end of the process owner's user whether to
 * trust it. The answer decides whether Connect returns a Guid or throws, whether the program's
 * path is written to the trusted applications file, and how often the user is asked. The
 * constructor points the static administrator and trusted-applications hooks of
 * APIImpl.TaskExecuter and ApiProvider at this test's own administrator and file. Each test must
 * therefore log on and register its FakeGui before calling Connect. Other tests cover context
 * matching for API front ends, finding a process owner's SID, and the log entry for a slow
 * Connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using iBard24.Api;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardService.API;
using IBardService.GuiCommunication;
using ServiceClientCommon.Exceptions;
using Xunit;

namespace IBardService.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Builds the SID from the real uid, which is the first tab-separated field after "Uid:" in
        /// /proc/self/status; uid 1000 gives "S-1-22-1-1000". The same form makes pid 1, owned by
        /// root, give "S-1-22-1-0" in the owner test.
        /// </summary>
        static readonly string OwnSid = "S-1-22-1-" + File.ReadAllLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t')[1];
        static readonly int OwnPid = Process.GetCurrentProcess().Id;
        readonly IBardServiceAdministrator _administrator = Service.NewAdministrator();
        /// <summary>
        /// The true argument is what the front-end tests use for an interactive front end; its
        /// Answers table supplies the replies to the questions the service asks.
        /// </summary>
        readonly FakeGui _frontEnd = new FakeGui(OwnSid, true);
        readonly string _trustedApplicationsFile;

        /// <summary>
        /// Counts pings so that a test can check how many times the service called back a connected
        /// program.
        /// </summary>
        class Callback : IApiCallback
        {
            public int Pings;

            public void Ping()
            {
                Pings++;
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the static hooks are reset here to a fresh
        /// administrator and to a trusted file in a new data directory before every test.
        /// </summary>
        public ApiTests()
        {
            _trustedApplicationsFile = Path.Combine(Service.NewDataDirectory(), "trustedApps.xml");
            APIImpl.TaskExecuter.IBardServiceAdministrator = _administrator;
            ApiProvider.ServiceAdministrator = _administrator;
            ApiProvider.TrustedApplications = new TrustedApplicationsManager(_trustedApplicationsFile, _administrator);
        }

        /// <summary>
        /// The answer is stored before the provider is registered, so it is already in place when
        /// Connect later asks the trust question.
        /// </summary>
        ServiceFacade LogonWithFrontEnd(ApplicationTrustLevel answer)
        {
            ServiceFacade facade = Service.Logon(_administrator, OwnSid);
            _frontEnd.Answers["ShowAnotherProcessUseAPIWindow"] = answer;
            facade.RegisterGuiProvider(_frontEnd.Provider);
            return facade;
        }

        [Fact]
        public void ATrustedProgramConnectsAndItsCallbackIsPinged()
        {
            ServiceFacade facade = LogonWithFrontEnd(ApplicationTrustLevel.Trusted);
            var callback = new Callback();

            // The second Connect from the same pid is expected to be let in without a second
            // question, because the first answer was saved; the final count of 1 checks this.
            Guid apiGuid = new ApiProvider().Connect(OwnPid, callback);
            new ApiProvider().Connect(OwnPid, new Callback());
            // Unregistering a separate non-interactive front end of the same SID is the step after
            // which the first program's callback is expected to have been pinged exactly once.
            facade.UnRegisterGuiProvider(new FakeGui(OwnSid, false).Provider);

            Assert.NotEqual(Guid.Empty, apiGuid);
            Assert.Equal(1, _frontEnd.CountOf("ShowAnotherProcessUseAPIWindow"));
            Assert.Contains(Process.GetCurrentProcess().MainModule.FileName, File.ReadAllText(_trustedApplicationsFile));
            Assert.Equal(1, callback.Pings);
        }

        /// <summary>
        /// Both Connect calls are refused. AlwaysUntrusted and No are expected to be asked once
        /// across the two calls, while Untrusted is asked both times.
        /// </summary>
        [Theory]
        [InlineData(ApplicationTrustLevel.AlwaysUntrusted, 1)]
        [InlineData(ApplicationTrustLevel.Untrusted, 2)]
        [InlineData(ApplicationTrustLevel.No, 1)]
        public void RefusalsAreKeptOnlyWhenTheUserSaidAlways(ApplicationTrustLevel answer, int timesAsked)
        {
            LogonWithFrontEnd(answer);

            Assert.Throws<UnauthorizedAccessException>(() => new ApiProvider().Connect(OwnPid, new Callback()));
            Assert.Throws<UnauthorizedAccessException>(() => new ApiProvider().Connect(OwnPid, new Callback()));

            Assert.Equal(timesAsked, _frontEnd.CountOf("ShowAnotherProcessUseAPIWindow"));
        }

        /// <summary>
        /// No front end is registered, so Connect is expected to throw NotLoggedInException without
        /// asking anyone and without creating the trusted file.
        /// </summary>
        [Fact]
        public void AProgramWhoseUserHasNoFrontEndIsRefusedWithoutAsking()
        {
            Service.Logon(_administrator, OwnSid);

            Assert.Throws<NotLoggedInException>(() => new ApiProvider().Connect(OwnPid, new Callback()));
            Assert.False(File.Exists(_trustedApplicationsFile));
        }

        /// <summary>
        /// Matching goes by ApiGuid alone: a different SID with the same Guid matches, while the
        /// same SID with another Guid or no Guid does not.
        /// </summary>
        [Fact]
        public void AnApiFrontEndMatchesOnlyItsOwnContext()
        {
            var context = new GuiProviderContext(OwnSid) { ApiGuid = Guid.NewGuid() };
            var provider = new ApiGuiProvider(context, new Callback());

            Assert.True(provider.MatchesContext(new GuiProviderContext("S-1-22-1-1") { ApiGuid = context.ApiGuid }));
            Assert.False(provider.MatchesContext(new GuiProviderContext(OwnSid) { ApiGuid = Guid.NewGuid() }));
            Assert.False(provider.MatchesContext(new GuiProviderContext(OwnSid)));
        }

        [Fact]
        public void TheOwnerOfALiveProcessIsFoundAndAMissingProcessThrows()
        {
            Assert.Equal(OwnSid, ProcessSidUtil.GetProcessOwnerByPID(OwnPid));
            Assert.Equal("S-1-22-1-0", ProcessSidUtil.GetProcessOwnerByPID(1));
            // No live process has pid int.MaxValue. Assert.Throws demands exactly Exception here,
            // not a subclass.
            Assert.Throws<Exception>(() => ProcessSidUtil.GetProcessOwnerByPID(int.MaxValue));
        }

        /// <summary>
        /// The 3.5 s front-end delay exceeds the three seconds in the test name. If no line ended
        /// in "MethodTooLong", FindIndex would return -1 and the check would fall on the first log
        /// line instead.
        /// </summary>
        [Fact]
        public void AConnectThatWaitsOnTheUserOverThreeSecondsIsLoggedWithItsMethod()
        {
            string log = Service.NewLog();
            LogonWithFrontEnd(ApplicationTrustLevel.Trusted);
            _frontEnd.Delay = TimeSpan.FromSeconds(3.5);

            new ApiProvider().Connect(OwnPid, new Callback());

            string[] lines = File.ReadAllLines(log);
            int methodTooLong = Array.FindIndex(lines, line => line.EndsWith("MethodTooLong"));
            Assert.Contains("Connect", lines[methodTooLong + 1]);
        }
    }
}
