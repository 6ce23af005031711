/*
 * Runs the background service's start and stop sequence. Start sets up directories and settings
 * and migrates older profile data. When run as a separate process it also sets up logging and
 * crash handling. It then builds the service administrator, exposes it through .NET Remoting
 * singletons, static provider properties and two named-pipe shell services, and starts it. Stop
 * takes these down and raises Stopped. A null-object provider stands in for updating and
 * restarting when no host process is given, and a serializable flag gates package compression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using iBard24;
using IBard.SQLServerDatabaseBackup;
using IBardCommon;
using IBardCommon.Paths;
using IBardCore;
using IBardCore.Application;
using IBardCore.Communication.Shell;
using IBardCoreStructure.FunctionalSubsystems;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.RemoteCommunication;
using IBardService.API;
using MiddleLayerSubsystems.Proxy;
using ServiceClientCommon;
using Utils;
using IChannelConfigurator = ServiceClientCommon.IChannelConfigurator;
using IBardChannelConfigurator = ServiceClientCommon.IBardChannelConfigurator;

namespace IBardService
{
    public class MainLogic
    {
        /// <summary>
        /// Chooses whether Start sets up the unhandled-exception handler, the logger, the updater
        /// config migration and remoting lifetime settings. Its negation is passed to the
        /// administrator.
        /// </summary>
        readonly bool _asSeperateProcess;
        IChannel _clientChannel;
        string _currentDirectory;
        IChannel _serverChannel;
        IBardServiceAdministrator _serviceAdministrator;
        string _tempDirectory;
        string _userDataDirectory;
        /// <summary>
        /// Named event in the Global namespace, so processes in other sessions can open it.
        /// StartRemoting sets it once every endpoint is registered, and StopRemoting resets it.
        /// </summary>
        readonly EventWaitHandle _remotingReadinessEvent = RemotingEventCreator.CreateCommonEvent("Global\\1IB24RemotingReady1");
        TrustedApplicationsManager _trustedManager;
        ShellInformationProvider _currentShellInformationProvider;
        ContextMenuInformationProvider _currentContextMenuInformationProvider;

        public event EventHandler<EventArgs> Stopped;

        static void InitSslValidator()
        {
            // The handler is added with +=, so each call adds the validator again rather than
            // replacing an earlier one.
            ServicePointManager.ServerCertificateValidationCallback += CertificateValidator.Validate;
        }

        static Version GetAssemblyVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version;
        }

        public MainLogic(bool asSeperateProcess)
        {
            _asSeperateProcess = asSeperateProcess;
        }

        public IAutoUpdater HostProcess
        {
            get; set;
        }

        internal IAppRestarter AppRestarter { get; set; }

        [SecurityPermission(SecurityAction.Demand)]
        void StartRemoting()
        {
            try
            {
                // One configurator supplies both the server and the client channel for the port
                // given here, so both share its settings.
                IChannelConfigurator lConfigurator = IBardChannelConfigurator.GetCurrentConfigurator(9091);
                _serverChannel = lConfigurator.ConfigureServerChannel();
                ChannelServices.RegisterChannel(_serverChannel, ensureSecurity: false);
                _clientChannel = lConfigurator.ConfigureClientChannel();
                ChannelServices.RegisterChannel(_clientChannel, ensureSecurity: false);

                // The three types are published as singletons: every client call to one of these
                // URIs reaches a single shared instance. That instance reads the static properties
                // Start fills in.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(IBardServiceAdministratorProvider),
                                                                   "ServiceAdministratorProvider",
                                                                   WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(ApiProvider),
                                                                   "ApiProvider",
                                                                   WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(APIImpl),
                                                                   "ServiceAPI",
                                                                   WellKnownObjectMode.Singleton);
                // The event is signalled only after all three registrations succeed. A failure
                // before this point leaves it unset, and the exception is logged and rethrown.
                _remotingReadinessEvent.Set();
                Logger.WriteText("Remoting start");
            }
            catch (Exception e)
            {
                Logger.WriteText("error in remoting " + e.Message);
                throw;
            }
        }

        void SetupEnvironment()
        {
            // The working directory becomes the installation path from the registry, so relative
            // file paths used later resolve there.
            _currentDirectory = RegistryIBardSettingsProxy.InstallationPath;
            // Builds the shared data folder under CommonApplicationData. The trailing backslash is
            // part of the value passed to CoreSettings and to the profile migration.
            _userDataDirectory = string.Format(@"{0}\{1}\",
                                               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                               "iBard24");
            _tempDirectory = Path.GetTempPath();

            CoreSettings.UserDataDirectory = _userDataDirectory;
            CoreSettings.TempDir = _tempDirectory;

            Environment.CurrentDirectory = _currentDirectory;
        }

        private void LoadServiceConfig() {
            // Copies the shared-files location from the app config into CoreSettings, then saves
            // the config back.
            CoreSettings.SharedDataDirectory = Utils.Translation.AppConfig.Instance.SharedFilesLocation;
            Utils.Translation.AppConfig.Instance.SaveAppConfig();
        }
        
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public void Start()
        {
            // SetupEnvironment must run first because the migration reads _userDataDirectory.
            SetupEnvironment();
            var lAppSettings = new RegistyApplicationSettings();
            // The migration runs before the logger is initialised, so its errors are collected and
            // written out only after logging is set up.
            ICollection<Exception> exceptions = DoProfilesMigration(lAppSettings);
                       
            if (_asSeperateProcess)
            {
                UnhandledExceptionHandler.Initalize(Language.Resource.L_ErrorMsg, "iBard24");

                Logger.Initialize(CoreSettings.LogServiceFileName, _userDataDirectory);
                Logger.WriteHeaders(GetAssemblyVersion().ToString());
                Logger.WriteText("iBard24");
                MigrateAutoUpdater();
            }

            LoadServiceConfig();

            // These are the access-denied errors the migration caught. Other migration errors were
            // traced or logged there and do not reach this list.
            if (exceptions.Count > 0)
            {
                foreach (Exception ex in exceptions)
                {
                    Logger.WriteException(ex);
                }
            }

            try
            {
                ShellInformationProvider.ResetPipeReadinessManifester();
                if (_asSeperateProcess)
                {
                    IBardChannelConfigurator.ConfigureLifetimeServices();
                }
                InitSslValidator();

                IBard24Proxy.LoadProxy(lAppSettings);

                var lProfiles = new MiddleLayerSubsystems.IB24Profiles();
                var mappingsManager = new MiddleLayerSubsystems.ProfilesMappingManager(lProfiles);
                var factory = new SmoWrapperFactory();
                factory.Initialize();

                // The administrator receives the profiles, the mapping manager and a SMO wrapper
                // factory that must be initialised before this call.
                _serviceAdministrator = new IBardServiceAdministrator(lProfiles, mappingsManager, factory, !_asSeperateProcess);

                // Start fills these static slots before StartRemoting, so the remoted types have
                // an administrator once registration completes.
                APIImpl.TaskExecuter.IBardServiceAdministrator = _serviceAdministrator;

                _trustedManager = new TrustedApplicationsManager(CoreSettings.TrustedApplicationsFilePath, _serviceAdministrator);

                IBardServiceAdministratorProvider.DefaultServiceAdministrator = _serviceAdministrator;
                // With a host process, the real updater checks and downloads right away and its
                // restarter is passed on. Without one, the null provider fills both roles.
                if (HostProcess != null)
                {
                    _serviceAdministrator.AutoUpdaterService = HostProcess;
                    _serviceAdministrator.AutoUpdaterService.CheckAndDownloadNow();
                    _serviceAdministrator.AppRestarter = AppRestarter;
                }
                else
                {
                    _serviceAdministrator.AutoUpdaterService = new NullAutoUpdateDataProvider();
                    _serviceAdministrator.AppRestarter = new NullAutoUpdateDataProvider();
                }

                StartRemoting();

                StartApiHost();

                // The pipe services are handed resolver delegates bound to the administrator, so
                // each request looks up its handler at the time it arrives.
                StartVirtualDriveService(_serviceAdministrator.FindVirtualDriveHandler);
                StartContextMenuService(_serviceAdministrator.FindContextMenuHandler);
                
                // An exception here is rethrown and aborts Start before the administrator's own
                // Start runs.
                MigrateVirtualDrive();

                _serviceAdministrator.Start();
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

        }

        void MigrateVirtualDrive()
        {
            // Two GetParent calls from the assembly file give the folder one level above the
            // assembly's folder. The launcher is looked for there.
            string lPath = Path.Combine(IBardLocalPath.Wrap(Assembly.GetExecutingAssembly().Location).GetParent().GetParent().ToString(), FileNames.VirtualDriveLauncherExe);
            Logger.WriteText("Checking if VirtualDriveLauncher.exe should be deleted: " + lPath);
            if (File.Exists(lPath)) 
            {
                try
                {
                    FileInfo fi = new FileInfo(lPath);
                    fi.Delete();
                    Logger.WriteText("VirtualDriveLauncher.exe deleted.");
                }
                catch(Exception e)
                {                
                    Logger.WriteText(e.Message);
                    throw;
                }
            }

        }

        void MigrateAutoUpdater()
        {
            // CodeBase is a file URI, and LocalPath turns it into a plain path. Two
            // GetDirectoryName calls then give the folder above the executable's folder, where the
            // service config is expected.
            string url = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
            string basePath = Path.GetDirectoryName(Path.GetDirectoryName(url));
            
            if (basePath != null)
            {
                string configFile = Path.Combine(basePath, "iBard24Service.exe.config");
                if (File.Exists(configFile))
                {
                    string content = File.ReadAllText(configFile);
                    // A plain text replacement is written back only when the old host string is
                    // present. Write failures are logged and swallowed, so Start carries on.
                    if (content.Contains("ws.legacy-updates.example"))
                    {
                        try
                        {
                            Logger.WriteText("MigrateAutoUpdater");
                            content = content.Replace("ws.legacy-updates.example", "updates-service.example");
                            File.WriteAllText(configFile, content);
                        }
                        catch (Exception e)
                        {
                            Logger.WriteText("MigrateAutoUpdater exception");
                            Logger.WriteException(e);
                        }
                    }
                }
                else
                {
                    Logger.WriteText(configFile + "not exists ");
                    return;
                }
            }
            else
            {
                Logger.WriteText("No MigrateAutoUpdater. Base path is null");
            }
        }

        void StartApiHost()
        {
            // Gives the ApiProvider singleton the administrator and the trusted-applications list
            // it serves through remoting.
            ApiProvider.ServiceAdministrator = _serviceAdministrator;
            ApiProvider.TrustedApplications = _trustedManager;
        }

        ICollection<Exception> DoProfilesMigration(IApplicationSettings settings)
        {
            var migration = new ProfilesMigration(_userDataDirectory, settings);
            migration.Start();
            return migration.Exceptions;
        }

        public void Stop()
        {
            // Pipe services stop first, then remoting readiness is withdrawn, then the
            // administrator stops. Client processes are then killed and Stopped is raised.
            StopVirtualDriveService();
            StopContextMenuService();
            StopRemoting();
            _serviceAdministrator.Stop();
            KillIBardProcesses("IBardClient");

            Logger.WriteText("Stop");

            OnStopped();
        }

        void StopRemoting()
        {
            // Only resets the readiness event. The channels and service registrations made in
            // StartRemoting stay in place.
            _remotingReadinessEvent.Reset();
        }

        void KillIBardProcesses(string name)
        {
            // Each kill is tried separately. Any failure, such as a process that has already
            // exited, is ignored so the rest are still attempted.
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        void OnStopped()
        {
            // The null check avoids an exception when nobody has subscribed.
            if (Stopped != null)
            {
                Stopped(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts both pipe services with their resolvers and logs it. Start itself calls the two
        /// start methods directly.
        /// </summary>
        void StartShellServices(Func<string, RequestHandlerFactory> facadeResolver, Func<string, LocalFilesIBardOperationsHandler> handlerResolver)
        {
            StartVirtualDriveService(facadeResolver);
            StartContextMenuService(handlerResolver);

            Logger.WriteText("Shell services started");
        }

        void StopShellServices()
        {
            StopVirtualDriveService();
            StopContextMenuService();
        }

        void StopVirtualDriveService()
        {
            // The pipe registration is removed before the provider stops. This throws if
            // StartVirtualDriveService never ran, because the provider field is still null.
            PipeServerHelper.UnregisterDrive();
            _currentShellInformationProvider.Stop();
        }

        void StopContextMenuService()
        {
            PipeServerHelper.UnregisterMenu();
            _currentContextMenuInformationProvider.Stop();
        }

        void StartVirtualDriveService(Func<string, RequestHandlerFactory> facadeResolver)
        {
            // Each start replaces the provider field, so only the newest instance is reachable by
            // the stop methods.
            _currentShellInformationProvider = new ShellInformationProvider(facadeResolver);
            _currentShellInformationProvider.Start();
            PipeServerHelper.RegisterDrive();
        }

        void StartContextMenuService(Func<string, LocalFilesIBardOperationsHandler> handlerResolver)
        {
            // Encoding.GetEncoding(0) is the system's default ANSI code page on .NET Framework.
            // The context-menu provider reads and writes text in that encoding.
            _currentContextMenuInformationProvider = new ContextMenuInformationProvider(handlerResolver, Encoding.GetEncoding(0));
            _currentContextMenuInformationProvider.Start();
            PipeServerHelper.RegisterMenu();
        }
    }

    /// <summary>
    /// Null object used when no host process is given. Restart requests throw
    /// NotSupportedException, the check does nothing, auto-download is fixed at false, and the
    /// version path is null.
    /// </summary>
    internal class NullAutoUpdateDataProvider : IAutoUpdater, IAppRestarter
    {
        /// <summary>
        /// One instance is made per provider and returned on every read, so callers share and can
        /// change the same state object.
        /// </summary>
        readonly AutoupdaterState _defaultValueAutoUpdaterState = new AutoupdaterState();

        public void RestartNow()
        {
            throw new NotSupportedException();
        }

        public void RequestRestart()
        {
            throw new NotSupportedException();
        }

        public AutoupdaterState AutoUpdaterState
        {
            get { return _defaultValueAutoUpdaterState; }
        }

        public bool AutoDownloadNewVersion
        {
            get { return false; }
            set {}
        }

        public void CheckAndDownloadNow()
        {
        }

        public string MajorVersionPath
        {
            get { return null; }
        }
    }
    
    [Serializable]
    public class PackageCompressionFeature : AbstractPackageCompressionFeature
    {
        readonly bool _isEnabled;

        public PackageCompressionFeature(bool isEnabled)
        {
            _isEnabled = isEnabled;
        }

        /// <summary>
        /// Returns true only when true is requested and the feature is enabled. A request for true
        /// when disabled gives false, and a request for false always gives false.
        /// </summary>
        public bool EnsureAvaliability(bool valueToEnsure)
        {
            if (valueToEnsure)
            {
                if (!IsEnabled)
                {
                    return false;
                }
            }
            return valueToEnsure;
        }

        /// <summary>
        /// 'new' hides the base IsEnabled. Code that holds the object as
        /// AbstractPackageCompressionFeature reads the base member, not this field.
        /// </summary>
        public new bool IsEnabled
        {
            get { return _isEnabled; }
        }
    }
}
