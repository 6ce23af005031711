/*
 * Stands for the process that launched this one and forwards updater and restart requests to it
 * over a WCF HostingProcessServiceClient. The constructor reads the host's process ID and service
 * URI from the command-line arguments. If a positive ID is found, it subscribes to that process's
 * Exited event and re-raises it as its own Exited. Every service call goes through
 * ServiceOperation, which builds a new client for the stored URI, runs one action and disposes the
 * client, so _service is set only while an action runs. As a MarshalByRefObject, an instance can
 * be used from another application domain through a proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Text.RegularExpressions;
using IBardCommon;
using IBardService.IPC;
using ServiceClientCommon;

namespace IBardService
{
    class HostProcess : MarshalByRefObject, IAutoUpdater, IAppRestarter, IDisposable
    {
        readonly Process _hostProcess;
        HostingProcessServiceClient _service;
        /// <summary>
        /// Filled from the hostingProcessServiceUri argument and stays empty when that argument is
        /// absent; every client is built from it.
        /// </summary>
        private string hostProcessUri = "";

        public HostProcess(ICollection<string> args)
        {
            int hostProcessId = -1;
            string arg;
            // Example: the argument hostProcess:1234 yields ID 1234. A value with no digits after
            // the colon leaves the ID at -1, so no process is watched.
            if (CmdLineHelper.ExtractArg(args, "hostProcess", out args, out arg))
            {
                Match match = Regex.Match(arg, @"hostProcess:(\d+)");
                if (match.Success)
                {
                    hostProcessId = int.Parse(match.Groups[1].Value);
                }
            }
            if (CmdLineHelper.ExtractArg(args, "hostingProcessServiceUri", out args, out arg))
            {
                // The pattern takes the run of non-whitespace characters after the colon as the
                // URI.
                Match match = Regex.Match(arg, @"hostingProcessServiceUri:(\S+)");
                if (match.Success)
                {
                    hostProcessUri = match.Groups[1].Value;
                }
            }
            if (hostProcessId > 0)
            {
                // Process.GetProcessById throws ArgumentException if no process with this ID is
                // running. EnableRaisingEvents must be set for Exited to fire.
                _hostProcess = Process.GetProcessById(hostProcessId);
                _hostProcess.EnableRaisingEvents = true;
                _hostProcess.Exited += HostProcessExited;
            }
        }

        HostingProcessServiceClient CreateHostingClient()
        {
            return new HostingProcessServiceClient("HostingProcessService",
                new EndpointAddress(hostProcessUri));
        }

        /// <summary>
        /// Also false when no host process ID was given, not only while the host is running.
        /// </summary>
        public bool HasExited
        {
            get { return _hostProcess != null && _hostProcess.HasExited; }
        }

        public void RequestRestart()
        {
            ServiceOperation(() => _service.RequestRestart());
        }

        public void RestartNow()
        {
            ServiceOperation(() => _service.RestartNow());
            // Raises Exited right away instead of waiting for the process to end, so listeners can
            // react to the restart now; the process's own Exited is not passed on a second time.
            if (_hostProcess != null)
            {
                _hostProcess.Exited -= HostProcessExited;
            }
            HostProcessExited(this, EventArgs.Empty);
        }

        public AutoupdaterState AutoUpdaterState
        {
            get
            {
                // The lambda writes the result into this local because ServiceOperation returns
                // nothing.
                AutoupdaterState result = null;
                ServiceOperation(() =>
                    {
                        AutoUpdaterState state = _service.GetState();
                        // The service's state is mapped to DownloaderState by name, so the two
                        // enums must share member names; Enum.Parse throws ArgumentException for a
                        // name DownloaderState lacks.
                        Trace.Assert(Enum.IsDefined(typeof(DownloaderState), state.State.ToString()),
                                     state.State + " is not defined");
                        var downState = (DownloaderState)Enum.Parse(typeof(DownloaderState), state.State.ToString());
                        result = new AutoupdaterState
                            {
                                DownloaderState = downState,
                                DownloadProgress = state.DownloadProgress,
                                NewestVersion = state.NewestVersion
                            };
                    });
                return result;
            }
        }

        public string MajorVersionPath
        {
            get
            {
                string result = null;
                ServiceOperation(() => { result = _service.MajorUpgradePath; });
                return result;
            }
        }

        public bool AutoDownloadNewVersion
        {
            get
            {
                bool result = false;
                ServiceOperation(() => { result = _service.AutoDownload; });
                return result;
            }
            set { ServiceOperation(() => _service.AutoDownload = value); }
        }

        public void CheckAndDownloadNow()
        {
            ServiceOperation(() => _service.CheckAndDownloadNow());
        }

        /// <summary>
        /// Exceptions from closing the client are swallowed so that Dispose itself does not throw.
        /// </summary>
        public void Dispose()
        {
            if (_hostProcess != null)
            {
                _hostProcess.Dispose();
            }
            if (_service != null)
            {
                try
                {
                    _service.Close();
                }
                catch
                {
                }
                _service = null;
            }
        }

        public event EventHandler<EventArgs> Exited;

        /// <summary>
        /// Re-raises with this object as sender, so listeners see this wrapper rather than the
        /// Process instance.
        /// </summary>
        void HostProcessExited(object sender, EventArgs e)
        {
            if (Exited != null)
            {
                Exited(this, e);
            }
        }

        /// <summary>
        /// Each call opens its own client and disposes it when the action returns or throws. The
        /// action must use _service only synchronously, because the client is gone once the action
        /// returns.
        /// </summary>
        private void ServiceOperation(Action action)
        {
            using (_service = CreateHostingClient())
            {
                action.Invoke();
            }
            _service = null;
        }
    }
}
