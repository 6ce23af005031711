/*
 * Shared helpers for the service tests, which run one at a time because the helpers change
 * process-wide state such as CoreSettings.UserDataDirectory and the logger. FakeGui is a RealProxy
 * whose transparent proxy implements IGuiProvider, so every call on it goes through Invoke, which
 * records it and answers from a table. FakeHostingProcess is a single-instance WCF service that a
 * test opens over HTTP and then checks through its events. Service builds administrators over new
 * data folders and runs logons to completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;
using IBard.SQLServerDatabaseBackup;
using IBardCore;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardService.IPC;
using MiddleLayerSubsystems;
using Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IBardService.Tests
{
    /// <summary>
    /// A front end of the tests: records the calls that reach it and answers them from Answers.
    /// A dead one fails every call with RemotingException, as a front end whose process is gone.
    /// </summary>
    class FakeGui : RealProxy
    {
        /// <summary>
        /// Passing IGuiProvider to the base makes GetTransparentProxy return an object that can be
        /// cast to that interface.
        /// </summary>
        public FakeGui(string sid, bool interactive) : base(typeof(IGuiProvider))
        {
            Sid = sid;
            Interactive = interactive;
        }

        public string Sid { get; private set; }
        public bool Interactive { get; private set; }
        public bool Dead { get; set; }
        public TimeSpan Delay { get; set; }
        public TimeSpan InteractiveDelay { get; set; }
        /// <summary>
        /// Answers are keyed by method name only, so overloads share one entry.
        /// </summary>
        public Dictionary<string, object> Answers { get; } = new Dictionary<string, object>();
        /// <summary>
        /// Guarded by its own lock because calls may come in on several threads. Equals,
        /// get_IsInteractive, MatchesContext and calls made while Dead are never recorded.
        /// </summary>
        public List<IMethodCallMessage> Calls { get; } = new List<IMethodCallMessage>();

        public IGuiProvider Provider
        {
            get { return (IGuiProvider)GetTransparentProxy(); }
        }

        public int CountOf(string methodName)
        {
            lock (Calls)
            {
                return Calls.Count(call => call.MethodName == methodName);
            }
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            // Equals is answered before the Dead check and is true only for this same transparent
            // proxy.
            if (call.MethodName == "Equals")
            {
                return new ReturnMessage(ReferenceEquals(GetTransparentProxy(), call.Args[0]), null, 0, call.LogicalCallContext, call);
            }
            // A dead front end fails every other call before it is recorded or delayed.
            if (Dead)
            {
                return new ReturnMessage(new RemotingException("The front end is gone"), call);
            }

            object result;
            switch (call.MethodName)
            {
                case "get_IsInteractive":
                    // InteractiveDelay slows only this property; every other recorded call waits
                    // for Delay.
                    Thread.Sleep(InteractiveDelay);
                    result = Interactive;
                    break;
                case "MatchesContext":
                    // Matches when the context's SID equals the SID this front end was built with.
                    result = ((GuiProviderContext)call.Args[0]).Sid == Sid;
                    break;
                default:
                    lock (Calls)
                    {
                        Calls.Add(call);
                    }
                    Thread.Sleep(Delay);
                    Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
                    // With no answer, a bool method returns false and an int method 0, while a
                    // void or reference-type method returns null.
                    if (!Answers.TryGetValue(call.MethodName, out result) && returnType.IsValueType && returnType != typeof(void))
                    {
                        result = Activator.CreateInstance(returnType);
                    }
                    break;
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// The hosting process of the tests: keeps AutoDownload and records the restart and update calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class FakeHostingProcess : HostingProcessService
    {
        /// <summary>
        /// Starts true; the accessor-named methods below write and read this field.
        /// </summary>
        public bool AutoDownload = true;
        public const string Uri = "http://127.0.0.1:9093/HostingProcessService";
        /// <summary>
        /// Manual-reset events stay set once a call arrives, so a test can check them afterwards
        /// with WaitOne(0).
        /// </summary>
        public readonly ManualResetEvent RestartNowCalled = new ManualResetEvent(false);
        public readonly ManualResetEvent CheckAndDownloadNowCalled = new ManualResetEvent(false);

        public ServiceHost Open()
        {
            // Hosting this instance requires InstanceContextMode.Single, which the attribute sets,
            // so every call reaches this object and its events.
            var host = new ServiceHost(this, new System.Uri(Uri));
            // The empty relative address makes the endpoint listen at Uri itself.
            host.AddServiceEndpoint(typeof(HostingProcessService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }

        public void set_AutoDownload(bool value)
        {
            AutoDownload = value;
        }

        public bool get_AutoDownload()
        {
            return AutoDownload;
        }

        public string get_MajorUpgradePath()
        {
            return "/opt/iBard24/upgrade";
        }

        public void RequestRestart()
        {
        }

        public void RestartNow()
        {
            RestartNowCalled.Set();
        }

        public void CheckAndDownloadNow()
        {
            CheckAndDownloadNowCalled.Set();
        }

        /// <summary>
        /// Returns a fixed state; the process test expects VersionAvaliable to surface as the
        /// downloader state.
        /// </summary>
        public AutoUpdaterState GetState()
        {
            return new AutoUpdaterState { State = HostingProcessState.VersionAvaliable, DownloadProgress = 40, NewestVersion = "2.5.0.0" };
        }
    }

    static class Service
    {
        public const string Login = "jan.kowalski@example.com";
        public const string Password = "secret1";
        public const string CorporateLogin = "anna.nowak@example.com";
        public const string CorporatePassword = "secret2";

        /// <summary>
        /// An administrator as MainLogic makes it, over a data folder of its own.
        /// </summary>
        public static IBardServiceAdministrator NewAdministrator()
        {
            // The data folder is switched before IB24Profiles is created.
            NewDataDirectory();
            var profiles = new IB24Profiles();
            return new IBardServiceAdministrator(profiles, new ProfilesMappingManager(profiles), new SmoWrapperFactory(), false);
        }

        public static string NewDataDirectory()
        {
            // The GUID in N format (32 hex digits, no dashes) gives each call a folder of its own
            // under the shared ib24-tests temp folder.
            string directory = Path.Combine(Path.GetTempPath(), "ib24-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Replaces the setting for the whole process, including for administrators built
            // earlier.
            CoreSettings.UserDataDirectory = directory;
            return directory;
        }

        /// <summary>
        /// Sends the log to a file of the test's own and returns its path.
        /// </summary>
        public static string NewLog()
        {
            string directory = NewDataDirectory();
            Logger.Initialize("test.log", directory);
            return Path.Combine(directory, "test.log");
        }

        /// <summary>
        /// Runs the asynchronous logon to completion by waiting on its handle. BeginLogon takes the
        /// SID to log out before the save flag, the reverse of this method's parameter order. The
        /// cast throws if EndLogin returns anything other than a ServiceFacade.
        /// </summary>
        public static ServiceFacade Logon(IBardServiceAdministrator administrator, IAuthCredentials credentials,
                                          bool saveCredentials = false, string sidToLogout = null)
        {
            IAsyncResult result = administrator.BeginLogon(credentials, sidToLogout, saveCredentials, null, null);
            result.AsyncWaitHandle.WaitOne();
            return (ServiceFacade)administrator.EndLogin(result);
        }

        public static ServiceFacade Logon(IBardServiceAdministrator administrator, string sid = "S-1-22-1-1000")
        {
            // Logs on with the fixed test login and password for the given SID.
            return Logon(administrator, new PlainAuthCredentials(Login, Password, sid));
        }
    }
}
