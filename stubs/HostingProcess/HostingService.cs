// Stand-in for the product's hosting process (bootstrapper).
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using IBardService.IPC;

namespace HostingProcess
{
    /// <summary>
    /// Answers the service's calls. Updates are never found; RestartNow waits for the service
    /// process to exit and starts it again.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class HostingService : HostingProcessService
    {
        readonly string _servicePath;
        readonly string _uri;
        readonly object _lock = new object();
        volatile bool _autoDownload = true;
        Process _process;

        public HostingService(string servicePath, string uri)
        {
            _servicePath = servicePath;
            _uri = uri;
        }

        /// <summary>Starts the service process and returns its pid.</summary>
        public int StartService()
        {
            var info = new ProcessStartInfo("mono")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(_servicePath)
            };
            info.Arguments = string.Format("\"{0}\" hostProcess:{1} hostingProcessServiceUri:{2}",
                                           _servicePath, Process.GetCurrentProcess().Id, _uri);
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            lock (_lock)
            {
                _process = Process.Start(info);
                return _process.Id;
            }
        }

        public void set_AutoDownload(bool value)
        {
            _autoDownload = value;
        }

        public bool get_AutoDownload()
        {
            return _autoDownload;
        }

        public string get_MajorUpgradePath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "updates");
        }

        public void RequestRestart()
        {
            Console.WriteLine("RequestRestart");
        }

        public void RestartNow()
        {
            Console.WriteLine("RestartNow");
            Process process;
            lock (_lock)
            {
                process = _process;
            }
            new Thread(() =>
                {
                    process.WaitForExit();
                    Console.WriteLine("Service restarted, pid " + StartService());
                }) { IsBackground = true }.Start();
        }

        public void CheckAndDownloadNow()
        {
            Console.WriteLine("CheckAndDownloadNow");
        }

        public AutoUpdaterState GetState()
        {
            return new AutoUpdaterState
                {
                    State = HostingProcessState.Idle,
                    DownloadProgress = 0,
                    NewestVersion = AssemblyName.GetAssemblyName(_servicePath).Version.ToString()
                };
        }
    }
}
