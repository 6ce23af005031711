/*
 * Runs the service executable under mono as a child process and tests it end to end. The test
 * opens the WCF hosting-process endpoint and starts a sleep process before the service, because
 * the service's command line names both. It then reaches the service through .NET Remoting over
 * TCP and through two named pipes. Killing the sleep process must make the service exit, and after
 * that the log's last line and the single new report file are checked. A second test covers when
 * PackageCompressionFeature ensures availability.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceModel;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using ServiceClientCommon;
using Xunit;

namespace IBardService.Tests
{
    public class ServiceProcessTests
    {
        /// <summary>
        /// The service log is read from here after the service has exited.
        /// </summary>
        const string LogPath = "/usr/share/iBard24/IBardService.log";

        /// <summary>
        /// The test is the service's hosting process: it answers the update calls, and the end of
        /// the process named as host stops the service.
        /// </summary>
        [Fact]
        public void TheServiceStartsServesFrontEndsShellAndReportsAndStopsWithItsHost()
        {
            // Creates the folder that holds LogPath before the service starts.
            Directory.CreateDirectory("/usr/share/iBard24");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string reports = Path.Combine(bin, "reports");
            // TrimEnd drops the trailing slash so GetDirectoryName gives the parent folder:
            // "/a/bin/" becomes "/a/bin" and then "/a", not "/a/bin".
            string oldConfig = Path.Combine(Path.GetDirectoryName(bin.TrimEnd('/')), "iBard24Service.exe.config");
            // Seeds an old update address; the assertion after connecting expects the service to
            // have rewritten this file with the new address.
            File.WriteAllText(oldConfig, "<configuration><client address=\"https://ws.legacy-updates.example/update\"/></configuration>");
            // Reports already present are remembered so that Except can single out the one this
            // run adds. The list is empty when the folder does not exist yet.
            string[] reportsBefore = Directory.Exists(reports) ? Directory.GetFiles(reports) : new string[0];
            // Activator.GetObject in Connect needs a client tcp channel, and registering a second
            // channel with the same name throws, hence the check.
            if (ChannelServices.GetChannel("tcp") == null)
            {
                ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            }
            var hostingProcess = new FakeHostingProcess();
            ServiceHost host = hostingProcess.Open();
            // The id of this long sleep goes to the service as hostProcess; killing it in finally
            // is what the service must answer by stopping.
            Process hostStandIn = Process.Start("sleep", "60");
            var startInfo = new ProcessStartInfo("mono", string.Format("IBardService.exe hostProcess:{0} hostingProcessServiceUri:{1}", hostStandIn.Id, FakeHostingProcess.Uri))
            {
                WorkingDirectory = bin,
                UseShellExecute = false
            };
            // Lets mono map Windows-style file paths, case-insensitively, onto the file system.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";

            using (Process service = Process.Start(startInfo))
            {
                try
                {
                    // Connect returns only once the service answers over remoting, so the checks
                    // below run against a started service.
                    IServiceAdministrator administrator = Connect();
                    Assert.Contains("https://updates-service.example/update", File.ReadAllText(oldConfig));
                    // WaitOne(0) only samples the event: CheckAndDownloadNow must already have
                    // been called while the service started.
                    Assert.True(hostingProcess.CheckAndDownloadNowCalled.WaitOne(0));
                    // The state comes from FakeHostingProcess.GetState, which reports
                    // VersionAvaliable.
                    Assert.Equal(DownloaderState.VersionAvaliable, administrator.AutoUpdaterService.AutoUpdaterState.DownloaderState);
                    administrator.SendReport("I cannot log in", new LogCollection { "first log", "second log" });
                    // Each pipe is sent the SID as one line and must answer with an empty line.
                    Assert.Equal("", AskPipe("IB24VirtualDrive", "S-1-22-1-1000"));
                    Assert.Equal("", AskPipe("IB24ContextMenu", "S-1-22-1-1000"));
                }
                finally
                {
                    // Killing the process named by hostProcess must stop the service within ten
                    // seconds. The WCF host is closed only after the service has exited.
                    hostStandIn.Kill();
                    Assert.True(service.WaitForExit(10000));
                    host.Close();
                }
            }

            Assert.EndsWith("] Stop", File.ReadAllLines(LogPath).Last());
            // Single fails the test unless exactly one new report file appeared during this run.
            string report = File.ReadAllText(Directory.GetFiles(reports).Except(reportsBefore).Single());
            Assert.Contains("Message: I cannot log in", report);
            Assert.Contains("first log", report);
            Assert.Contains("second log", report);
            Assert.Contains("Version: 2.4.0.0", report);
            Assert.Contains("Language: pl", report);
        }

        /// <summary>
        /// Reads the administrator through the remoting provider and retries every 200 ms. The
        /// filter rethrows once attempt reaches 100, so the error reaches the test after about 20
        /// seconds of waiting.
        /// </summary>
        static IServiceAdministrator Connect()
        {
            // GetObject only builds a proxy without contacting the server; the first property read
            // is what fails while the service is still starting.
            var provider = (IServiceAdministratorProvider)Activator.GetObject(typeof(IServiceAdministratorProvider),
                                                                              "tcp://127.0.0.1:9091/ServiceAdministratorProvider");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return provider.ServiceAdministrator;
                }
                catch (Exception) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Writes the SID as one line and returns the first line read back, or null if the pipe
        /// closes first. Connect throws after five seconds without a server.
        /// </summary>
        static string AskPipe(string pipeName, string sid)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                // AutoFlush sends the line at once; without it the data could stay buffered while
                // the reader waits for a reply.
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(sid);
                return new StreamReader(pipe).ReadLine();
            }
        }

        [Fact]
        public void PackageCompressionIsEnsuredOnlyWhenEnabled()
        {
            // Availability is ensured only when the feature is enabled and the argument is true;
            // these four cases cover every combination.
            Assert.False(new PackageCompressionFeature(false).EnsureAvaliability(true));
            Assert.False(new PackageCompressionFeature(false).EnsureAvaliability(false));
            Assert.True(new PackageCompressionFeature(true).EnsureAvaliability(true));
            Assert.False(new PackageCompressionFeature(true).EnsureAvaliability(false));
        }
    }
}
