/*
 * Tests of HostProcess and of restart requests. HostProcess reads "name:value" arguments, taking a
 * host process id to watch and the service URI of the hosting process, which a FakeHostingProcess
 * opened as a WCF ServiceHost answers here. Through that service it reads the updater state and
 * version path, changes the auto-download setting, and ends the host with RestartNow. The restart
 * test checks that the administrator refuses a restart with two interactive front ends and
 * restarts only once the last one leaves.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using IBardCoreStructure.DataModel.LocalModel;
using ServiceClientCommon;
using Xunit;

namespace IBardService.Tests
{
    public class HostProcessTests
    {
        /// <summary>
        /// Counts restart calls so the test can tell a request from an actual restart.
        /// </summary>
        class AppRestarter : IAppRestarter
        {
            public int Requests;
            public int Restarts;

            public void RestartNow()
            {
                Restarts++;
            }

            public void RequestRestart()
            {
                Requests++;
            }
        }

        [Fact]
        public void HostProcessReadsAndSetsTheHostsStateAndRestartNowEndsIt()
        {
            var hostingProcess = new FakeHostingProcess();
            ServiceHost host = hostingProcess.Open();
            try
            {
                // The current process is named as the host, so it does not exit during the test;
                // Exited is expected to fire from RestartNow instead.
                var hostProcess = new HostProcess(new[] { "hostProcess:" + Process.GetCurrentProcess().Id, "hostingProcessServiceUri:" + FakeHostingProcess.Uri });
                bool exited = false;
                hostProcess.Exited += (sender, e) => exited = true;

                AutoupdaterState state = hostProcess.AutoUpdaterState;
                // This setting is expected to reach the fake hosting process, which the
                // AutoDownload check below confirms.
                hostProcess.AutoDownloadNewVersion = false;

                Assert.Equal(DownloaderState.VersionAvaliable, state.DownloaderState);
                Assert.Equal(40, state.DownloadProgress);
                Assert.Equal("2.5.0.0", state.NewestVersion);
                Assert.False(hostingProcess.AutoDownload);
                Assert.False(hostProcess.AutoDownloadNewVersion);
                Assert.Equal("/opt/iBard24/upgrade", hostProcess.MajorVersionPath);
                hostProcess.RestartNow();
                Assert.True(exited);
                // Waits up to 5 s for the fake to record the restart call.
                Assert.True(hostingProcess.RestartNowCalled.WaitOne(5000));
            }
            finally
            {
                // Closing the host in finally releases its endpoint even when an assertion fails.
                host.Close();
            }
        }

        [Fact]
        public void OnlyAValidHostPidIsWatched()
        {
            // "none" is not a process id, so nothing is watched and HasExited stays false.
            Assert.False(new HostProcess(new[] { "hostProcess:none" }).HasExited);

            Process child = Process.Start("sleep", "0.2");
            // The unrelated "other" argument is skipped. The child exits after 0.2 s, and Exited
            // is expected within 5 s.
            var hostProcess = new HostProcess(new[] { "other", "hostProcess:" + child.Id });
            var exited = new ManualResetEvent(false);
            hostProcess.Exited += (sender, e) => exited.Set();

            Assert.True(exited.WaitOne(5000));
            Assert.True(hostProcess.HasExited);
        }

        [Fact]
        public void RestartIsRefusedWithTwoInteractiveFrontEndsAndFollowsTheLastOneLeaving()
        {
            IBardServiceAdministrator administrator = Service.NewAdministrator();
            var restarter = new AppRestarter();
            administrator.AppRestarter = restarter;
            ServiceFacade first = Service.Logon(administrator, "S-1-22-1-1000");
            ServiceFacade second = Service.Logon(administrator, new PlainAuthCredentials(Service.CorporateLogin, Service.CorporatePassword, "S-1-22-1-1001"));
            var firstFrontEnd = new FakeGui("S-1-22-1-1000", true);
            var secondFrontEnd = new FakeGui("S-1-22-1-1001", true);
            first.RegisterGuiProvider(firstFrontEnd.Provider);
            second.RegisterGuiProvider(secondFrontEnd.Provider);

            // Two interactive front ends make RequestRestart throw, exactly Exception.
            Assert.Throws<Exception>(() => administrator.RequestRestart());
            second.UnRegisterGuiProvider(secondFrontEnd.Provider);
            // With one interactive front end left, the request is expected to be passed on without
            // an immediate restart; the single restart follows when that front end leaves.
            administrator.RequestRestart();
            Assert.Equal(0, restarter.Restarts);
            first.UnRegisterGuiProvider(firstFrontEnd.Provider);

            Assert.Equal(1, restarter.Requests);
            Assert.Equal(1, restarter.Restarts);
        }
    }
}
