/*
 * Keeps the service's set of logged-on user sessions (ServiceFacade) and sends each caller to the
 * right one. Logons come either from callers, through the asynchronous BeginLogon/EndLogin pair,
 * or from a one-minute timer that logs on the profile manager's default users with a per-user
 * back-off. Logon holds _logonPendingLock while it looks up or creates a facade, and adds the
 * facade to the shared list only when the logon succeeds. A facade removes itself from that list
 * when it raises a logout status. GUI registration events keep a count of interactive GUIs, which
 * lets a requested restart wait for the last GUI to close and stops sessions left with no
 * providers.
 */
#region using section

using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

using IBard.SQLServerDatabaseBackup;

using IBardCommon;
using IBardCommon.Exceptions;
using IBardCommon.Exceptions.Credentials;

using IBardCore.Communication;
using IBardCore.Communication.Shell;
using IBardCore.Communication.WebServices;

using IBardCoreStructure.Configuration;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.Proxy;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.Exceptions;
using IBardCoreStructure.RemoteCommunication.Exceptions.CriticalExceptions;
using IBardCoreStructure.RemoteCommunication.RSync;
using IBardCoreStructure.Subsystems;

using IBardRemoteActions.RSync;
using IBardRemoteActions.RSync.RemoteActions.Reporting;

using IBardService.GuiCommunication;

using MiddleLayerSubsystems;

using Utils;
using Utils.Helpers;

using ServiceClientCommon;
using ServiceClientCommon.Exceptions;

using CoreSettings = IBardCore.CoreSettings;

#endregion

namespace IBardService
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another AppDomain reach this instance by
    /// reference and not through a copy.
    /// </summary>
    internal class IBardServiceAdministrator : MarshalByRefObject, IServiceAdministrator
    {
        private readonly ProfilesMappingManager _profileMappingManager;
        /// <summary>
        /// Facades whose logon succeeded. Every access holds _loggedFacadesLock, and most readers
        /// copy the list so they can call into facades without holding the lock.
        /// </summary>
        private readonly List<ServiceFacade> _loggedFacades = new List<ServiceFacade>();
        private readonly object _loggedFacadesLock = new object();
        /// <summary>
        /// Guards the creation and disposal of _timer.
        /// </summary>
        private readonly object _timerLock = new object();
        private readonly SmoWrapperFactory _smoWrapperFactory;
        /// <summary>
        /// Used only by SendReport, to open report sessions.
        /// </summary>
        private readonly ThrottledRSyncConnector _rsyncConnector;
        private readonly ThreadSafeEventWrapper<AutoDecisionPropertiesChangedEventArgs> _autoDecisionPropertiesChanged = new ThreadSafeEventWrapper<AutoDecisionPropertiesChangedEventArgs>();

        /// <summary>
        /// Timer that controls login attempts for users with auto login property
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Back-off state for each auto-login user, keyed by the credentials that GetDefaultUsers
        /// returns. Entries for users who are no longer default are dropped on each tick.
        /// </summary>
        private readonly Dictionary<IAuthCredentials, AutoLoginDelays> autologinBlacklist = new Dictionary<IAuthCredentials, AutoLoginDelays>();

        /// <summary>
        /// Serializes logons with the lookups that depend on them, so the same user does not get
        /// two facades. Monitor locks are reentrant, so Logon can call FindLoggedUser while it
        /// holds this lock.
        /// </summary>
        private readonly object _logonPendingLock = new object();
        /// <summary>
        /// Guards _noOfInteractiveGuis and ZeroInteractiveGuiHandler.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Net number of interactive GUIs across all facades. It goes up on each Registred event
        /// and down on each UnRegistred event that has InteractiveChanged set.
        /// </summary>
        private int _noOfInteractiveGuis;

        public IBardServiceAdministrator(IIB24Profiles profilesManager, ProfilesMappingManager mappingManager, SmoWrapperFactory smoWrapperFactory,
                                                bool isSingleProcess)
        {
            if (profilesManager == null)
            {
                throw new ArgumentNullException("profilesManager");
            }

            if (mappingManager == null)
            {
                throw new ArgumentNullException("mappingManager");
            }

            ProfilesManager = profilesManager;
            ServersAddressing = new RSWSServersAddressing(ServersConfigurationSection.GetConfiguration());

            StaticDataProvider = new IBardCore.Communication.WebServices.Consumer(ServersAddressing, ProfilesManager);
            // The rsync address is read from the static data provider and put into
            // ServersAddressing before the connector that is given ServersAddressing is built.
            ServersAddressing.ConfigureAddresses(AddressName.RsyncService, new[] { StaticDataProvider.GetUrlsByLang().RsyncAdress });
            _rsyncConnector = new ThrottledRSyncConnector(WindowsPrincipalHelper.MachineSid, new MiddleLayerSubsystems.Proxy.TcpClientFactory(), ServersAddressing, null);

            if (isSingleProcess)
            {
                Logger.WriteText("Starting as a single process [in debug mode]. Expect strange behaviour and beware !");
            }
            SingleProcess = isSingleProcess;
            _profileMappingManager = mappingManager;
            _smoWrapperFactory = smoWrapperFactory;


            // Proxy settings are loaded from the registry-backed settings before any facade opens
            // a connection.
            MiddleLayerSubsystems.Proxy.IBard24Proxy.LoadProxy(new IBardCore.RegistyApplicationSettings());
            CurrrentUserDirectory = Environment.CurrentDirectory;
            UserDataDirectory = CoreSettings.UserDataDirectory;
            SharedDataDirectory = CoreSettings.SharedDataDirectory;
            TempDirectory = CoreSettings.TempDir;
        }

        protected virtual void OnAutoDecisionPropertiesChanged(AutoDecisionPropertiesChangedEventArgs e)
        {
            _autoDecisionPropertiesChanged.Raise(this, e);
        }

        public void Start()
        {
            // The timer's first tick is due at once (TimeSpan.Zero), so default users are logged
            // on as soon as the service starts.
            StartAutoLoginTimer();
        }

        public void Stop()
        {
            // The timer is stopped first, so no tick starts a new auto-logon while the facades are
            // being stopped.
            StopAutologinTimer();
            ServiceFacade[] loggedFacadesCopy;
            lock (_loggedFacadesLock)
            {
                loggedFacadesCopy = _loggedFacades.ToArray();
            }

            // Iterating a copy means that a facade which logs out during Stop can remove itself
            // from the list without breaking this loop.
            foreach (ServiceFacade serviceFacade in loggedFacadesCopy)
            {
                serviceFacade.Stop(true);
            }
        }

        public string CurrrentUserDirectory { get; private set; }
        public string UserDataDirectory { get; private set; }
        public string SharedDataDirectory { get; private set; }
        public string TempDirectory { get; private set; }

        public IIB24Profiles ProfilesManager { get; set; }

        public IServersAddressing ServersAddressing { get; private set; }

        #region IDL: IAsyncConnectToIBard

        /// <summary>
        /// The logon runs on a thread-pool thread, and the returned result carries either the
        /// facade or the exception to EndLogin. Throws at once only when credentials is null.
        /// </summary>
        public IAsyncResult BeginLogon(IAuthCredentials credentials, string sidToLogout, bool saveCredentials, AsyncCallback callback, Object state)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException("credentials");
            }

            ManualResetEvent waitHandle;
            var asyncResult = new ConnectToIBardAsyncResult(out waitHandle, state);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception exception = null;
                try
                {
                    asyncResult.ServiceFacade = Logon(credentials, saveCredentials, sidToLogout);
                }
                catch (Exception e)
                {
                    Logger.WriteException(e);
                    exception = e;
                }
                finally
                {
                    // This step is in finally, so waiters and the callback are signalled even when
                    // Logon throws.
                    asyncResult.SetAsCompleted();
                    SignalCallback(callback, waitHandle, asyncResult, exception);
                }
            });
            return asyncResult;
        }

        /// <summary>
        /// Does not block. It rethrows any exception from the worker, and calling it before the
        /// worker has finished throws NotLoggedInException. It also throws ArgumentNullException
        /// when the result did not come from BeginLogon.
        /// </summary>
        public IServiceFacade EndLogin(IAsyncResult result)
        {
            var returnAsyncResult = result as ConnectToIBardAsyncResult;
            if (returnAsyncResult == null)
            {
                throw new ArgumentNullException("result");
            }

            if (returnAsyncResult.ExceptionThrown != null)
            {
                if (!(returnAsyncResult.ExceptionThrown is InvalidLogonArgumentsException))
                {
                    Logger.WriteException(returnAsyncResult.ExceptionThrown);
                    Logger.WriteText("Rethrowing exception");
                }
                throw returnAsyncResult.ExceptionThrown;
            }

            if (!returnAsyncResult.IsCompleted)
            {
                Logger.WriteText("Wrong login state");
                throw new NotLoggedInException();
            }

            // Logon returns the facade even when LogonAndStart reported failure, so the caller can
            // get a facade that is not in the logged list.
            return returnAsyncResult.ServiceFacade;
        }

        #endregion

        #region IDL: IConnectToIBard

        /// <summary>
        /// Returns the first logged facade with a matching ProfileHash, or null if there is none.
        /// </summary>
        public IServiceFacade FindLoggedUser(string profileHash)
        {
            ServiceFacade serviceFacade;
            lock (_logonPendingLock)
            {
                // Facades are removed under _loggedFacadesLock, so the list is read under it too.
                lock (_loggedFacadesLock)
                {
                    serviceFacade = _loggedFacades.FirstOrDefault(sf => sf.LoggedUserContext.ProfileHash == profileHash);
                }
            }
            return serviceFacade;
        }

        public IServiceFacade FindLoggedUserWithGUI(string sid)
        {
            ServiceFacade serviceFacade;
            lock (_logonPendingLock)
            {
                // The front ends are asked on a copy taken under the lock, so a facade can log off
                // and remove itself while they answer.
                ServiceFacade[] loggedFacades;
                lock (_loggedFacadesLock)
                {
                    loggedFacades = _loggedFacades.ToArray();
                }
                // Returns the first facade that reports an interactive GUI for this sid, or null.
                serviceFacade = loggedFacades.FirstOrDefault(sf => sf.HasInteractiveGui(new GuiProviderContext(sid)));
            }
            return serviceFacade;
        }

        public IServiceFacade FindLoggedUserWithGUI(IAuthCredentials authCredentials)
        {
            // The lock keeps a logon from changing the facade list between the lookup and the GUI
            // check. It is the lock that Logon takes first, so both take the two locks in one order.
            lock (_logonPendingLock)
            {
                var serviceFacade = FindLoggedUser(authCredentials);

                if (serviceFacade == null)
                {
                    return null;
                }

                // Returns a facade only if it matches the credentials and also has an interactive
                // GUI for credentials.Sid.
                if (serviceFacade.HasInteractiveGui(new GuiProviderContext(authCredentials.Sid)))
                {
                    return serviceFacade;
                }

                return null;
            }
        }

        #endregion
        private void StartAutoLoginTimer()
        {
            lock (_timerLock)
            {
                // Each tick runs AutologinUsers on a thread-pool thread.
                _timer = new Timer(AutologinUsers, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            }
        }


        private void AutologinUsers(object state)
        {
            // A tick that runs long overlaps the next one on another thread; the lock lets one
            // tick at a time read and change the back-off entries.
            lock (autologinBlacklist)
            {
                var defaultUsers = ProfilesManager.GetDefaultUsers();

                // ToList takes a snapshot of the keys, so the entries can be removed while the
                // dictionary is not being enumerated.
                var clearedBlacklistUsers = autologinBlacklist.Keys.Where(ac => !defaultUsers.Contains(ac)).ToList();
                clearedBlacklistUsers.ForEach(ac => autologinBlacklist.Remove(ac));

                foreach (var user in defaultUsers)
                {
                    if (!autologinBlacklist.ContainsKey(user))
                    {
                        autologinBlacklist.Add(user, new AutoLoginDelays());
                    }

                    AutoLoginDelays delays = autologinBlacklist[user];

                    // While a back-off is running, each tick only takes one minute off it, clamped
                    // at zero, and skips the logon attempt.
                    if (delays.RemainingDelay != TimeSpan.Zero)
                    {
                        autologinBlacklist[user] = new AutoLoginDelays(delays.CurrentDelay, MathUtils.Max(delays.RemainingDelay - TimeSpan.FromMinutes(1), TimeSpan.Zero));
                        continue;
                    }

                    try
                    {
                        Logon(user, false, null);
                        // A successful logon resets the user's back-off to zero.
                        autologinBlacklist[user] = new AutoLoginDelays();
                    }
                    catch (ConnectionLostException ex)
                    {
                        Logger.WriteException(ex);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException(ex);

                        // Only these failure types start or extend a back-off. Any other exception
                        // is just logged and retried on the next tick.
                        if (ex is InvalidCredentialsException ||
                            ex is WebServiceLogOnFailedException ||
                            ex is ClientVersionInvalidException ||
                            ex is AccountException)
                        {
                            // The first failure waits MinimalLag (15 minutes), and each later
                            // failure doubles the wait up to MaximalLag: 15, 30, 60, 120, 120
                            // minutes. With 15 remaining, the ticks count it down to zero, and the
                            // attempt comes on the 16th tick after the failure.
                            TimeSpan delay = MathUtils.Min(delays.CurrentDelay == TimeSpan.Zero ? AutoLoginDelays.MinimalLag : delays.CurrentDelay + delays.CurrentDelay,
                                                           AutoLoginDelays.MaximalLag);
                            autologinBlacklist[user] = new AutoLoginDelays(delay, delay);
                            Logger.WriteText("Next {0} login attempt in {1} minutes", user.Login, delay);
                        }
                    }
                }
            }
        }

        private void StopAutologinTimer()
        {
            lock (_timerLock)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// The visitor picks the matching rule by credential type. Plain credentials are first
        /// logged on to SSO and matched by the returned user hash, auto credentials are matched by
        /// their SSO user hash, and any other credentials are matched by login. Returns null when
        /// no facade matches.
        /// </summary>
        private ServiceFacade FindLoggedUser(IAuthCredentials credentials)
        {
            ServiceFacade serviceFacade;
            lock (_logonPendingLock)
            {
                // The visitor may log on to SSO, so it matches on a copy taken under the lock.
                List<ServiceFacade> loggedFacades;
                lock (_loggedFacadesLock)
                {
                    loggedFacades = _loggedFacades.ToList();
                }
                var findAttachableServiceFacadeVisitor = new FindAttachableServiceFacadeVisitor(loggedFacades, StaticDataProvider);
                credentials.Accept(findAttachableServiceFacadeVisitor);
                serviceFacade = findAttachableServiceFacadeVisitor.FoundServiceFacade;
            }
            return serviceFacade;
        }

        #region Helper Logons

        private ServiceFacade Logon(IAuthCredentials credentials, bool saveCredentials, string sidToLogout)
        {
            ServiceFacade serviceFacade;
            lock (_logonPendingLock)
            {
                serviceFacade = FindLoggedUser(credentials);

                bool logonSuccessful;
                // An existing facade for the same user is logged on again instead of creating a
                // second one.
                if (serviceFacade != null)
                {
                    logonSuccessful = serviceFacade.LogonAndStart(credentials, saveCredentials, sidToLogout);
                }
                else
                {
                    var newServiceFacade = new ServiceFacade(ProfilesManager, _profileMappingManager, _smoWrapperFactory, ServersAddressing);
                    logonSuccessful = newServiceFacade.LogonAndStart(credentials, saveCredentials, sidToLogout);
                    serviceFacade = newServiceFacade;
                    // Handlers are attached only to newly created facades, and only after
                    // LogonAndStart, so events raised during this first logon do not reach this
                    // class.
                    serviceFacade.LogonStatusChanged += SfOnLogonStatusChanged;
                    serviceFacade.GuiStatusChanged += SfOnGuiStatusChanged;
                }

                // A failed logon leaves the list unchanged, but the facade is still returned.
                if (logonSuccessful)
                {
                    lock (_loggedFacadesLock)
                    {
                        // A reused facade is in the collection already.
                        if (!_loggedFacades.Contains(serviceFacade))
                        {
                            _loggedFacades.Add(serviceFacade);
                        }
                    }
                }
            }
            return serviceFacade;
        }

        /// <summary>
        /// Runs under _lock so that the count and the restart handler change together. For example,
        /// with two GUIs registered, RequestRestart refuses. After one unregisters, a restart can
        /// be requested, and when the last one unregisters the count reaches 0 and the handler
        /// runs.
        /// </summary>
        private void SfOnGuiStatusChanged(object sender, GuiStatusChangedEventArgs args)
        {
            var serviceFacade = sender as ServiceFacade;

            lock (_lock)
            {
                switch (args.StatusChangeAction)
                {
                    case ChangeAction.Registred:
                        if (args.InteractiveChanged) _noOfInteractiveGuis += 1;
                        break;
                    case ChangeAction.UnRegistred:
                        if (args.InteractiveChanged)
                        {
                            _noOfInteractiveGuis -= 1;
                            if (_noOfInteractiveGuis == 0 && ZeroInteractiveGuiHandler != null)
                            {
                                ZeroInteractiveGuiHandler.Invoke();
                            }
                        }
                        StopIfNecessary(args, serviceFacade);
                        break;
                    default:
                        StopIfNecessary(args, serviceFacade);
                        break;
                }
            }
        }

        private void StopIfNecessary(GuiStatusChangedEventArgs args, ServiceFacade sf)
        {
            // A facade is stopped once no providers are registered, unless it belongs to an
            // auto-login user, whose session must stay up.
            if (!args.HasAnyRegistratedProviders)
            {
                if (!ShouldAutoLogin(sf))
                {
                    sf.Stop(false);
                }
            }
        }

        /// <summary>
        /// Only corporate accounts qualify. A default user matches when its login equals the
        /// session's email or its system login.
        /// </summary>
        private bool ShouldAutoLogin(ServiceFacade serviceFacade)
        {
            if (!serviceFacade.IsCorporateAccount()) return false;

            string loggedUserEmail = serviceFacade.LoggedUserContext.Email;
            string loggedUserSystemLogin = serviceFacade.LoggedUserContext.SystemLogin;
            return ProfilesManager.GetDefaultUsers().Any(
                defaultUser => defaultUser.Login == loggedUserEmail || defaultUser.Login == loggedUserSystemLogin);
        }

        private void SfOnLogonStatusChanged(object sender, LogonStatusEventArgs logonStatusEventArgs)
        {
            var serviceFacade = sender as ServiceFacade;
            switch (logonStatusEventArgs.Status)
            {
                // Only the logout status is handled. The facade unsubscribes from status events
                // and leaves the logged list, so lookups no longer return it.
                case LogonStatus.Logout:
                    serviceFacade.LogonStatusChanged -= SfOnLogonStatusChanged;
                    lock (_loggedFacadesLock)
                    {
                        _loggedFacades.Remove(serviceFacade);
                        Logger.WriteText("Remove facade of user '{0}' from logged collection", serviceFacade.Credentials.Login);
                    }
                    break;
            }
        }

        #endregion

        public void RequestRestart()
        {
            lock (_lock)
            {
                // With more than one interactive GUI active, a restart is refused. Otherwise the
                // restart happens immediately when the count of interactive GUIs next drops to
                // zero.
                if (_noOfInteractiveGuis > 1) throw new Exception("More than one gui is active");

                ZeroInteractiveGuiHandler = AppRestarter.RestartNow;
            }
            // Called outside _lock.
            AppRestarter.RequestRestart();
        }

        /// <summary>
        /// The first facade that gives a definite answer (Trusted, Untrusted or AlwaysUntrusted)
        /// decides. Any other level moves on to the next facade, and with no answer at all, or no
        /// facades, the result is AlwaysUntrusted.
        /// </summary>
        public ApplicationTrustLevel CanUseApi(string pathProcessImage, GuiProviderContext guiContext)
        {
            ServiceFacade[] loggedFacades;
            lock (_loggedFacadesLock)
            {
                loggedFacades = _loggedFacades.ToArray();
            }

            foreach (var serviceFacade in loggedFacades)
            {
                var trustLevel = serviceFacade.CanUseApi(pathProcessImage, guiContext);
                if (trustLevel == ApplicationTrustLevel.Trusted || trustLevel == ApplicationTrustLevel.Untrusted || trustLevel == ApplicationTrustLevel.AlwaysUntrusted)
                {
                    return trustLevel;
                }
            }

            return ApplicationTrustLevel.AlwaysUntrusted;
        }

        /// <summary>
        /// Null until RequestRestart sets it. It is read and written under _lock.
        /// </summary>
        private Action ZeroInteractiveGuiHandler { get; set; }

        private static void SignalCallback(AsyncCallback callback, ManualResetEvent waitHandle, ConnectToIBardAsyncResult asyncResult, Exception exception)
        {
            // The exception is stored before the wait handle is set, so a thread woken by the
            // handle sees it in EndLogin.
            asyncResult.ExceptionThrown = exception;
            waitHandle.Set();
            if (callback != null)
            {
                // The callback runs on the worker thread that did the logon.
                callback(asyncResult);
            }
        }

        #region IDL: IServiceAdministrator2


        public LocalFilesIBardOperationsHandler FindContextMenuHandler(string sid)
        {
            return FindHandler(sid, serviceFacade => serviceFacade.ContextMenuHandler);
        }

        public RequestHandlerFactory FindVirtualDriveHandler(string sid)
        {
            return FindHandler(sid, serviceFacade => serviceFacade.VirtualDriveHandler);
        }

        /// <summary>
        /// Returns the selected handler from the first facade that has an interactive GUI for the
        /// sid, or default(TResult), which is null for these handler types, if none has one.
        /// </summary>
        private TResult FindHandler<TResult>(string sid, Func<ServiceFacade, TResult> func)
        {
            ServiceFacade[] loggedFacades;
            lock (_loggedFacadesLock)
            {
                loggedFacades = _loggedFacades.ToArray();
            }

            foreach (ServiceFacade serviceFacade in loggedFacades)
            {
                if (serviceFacade.HasInteractiveGui(new GuiProviderContext(sid)))
                {
                    return func(serviceFacade);
                }
            }
            return default(TResult);
        }

        #endregion

        public IProxyProperties ProxyProperties
        {
            get
            {
                return MiddleLayerSubsystems.Proxy.IBard24Proxy.DefaultProxyProperties;
            }
            set
            {
                // The new value is saved to the registry-backed settings right away.
                MiddleLayerSubsystems.Proxy.IBard24Proxy.DefaultProxyProperties = value;
                MiddleLayerSubsystems.Proxy.IBard24Proxy.SaveProxy(new IBardCore.RegistyApplicationSettings());
            }
        }

        public IAutoUpdater AutoUpdaterService { get; internal set; }

        public IAppRestarter AppRestarter { get; internal set; }

        public IStaticDataProvider StaticDataProvider { get; set; }

        public bool SingleProcess { get; private set; }

        public void SendReport(string message, LogCollection logsCollection)
        {
            try
            {
                // The report is sent over a session that is disposed at the end of the block, and
                // the action is performed without authentication. Failures are logged and rethrown
                // to the caller.
                using (IReportRSyncSession reportSession = _rsyncConnector.CreateReportSession())
                {

                    var addReportAction = new AddLoginReportRemoteAction(message, logsCollection, GetAssemblyVersion().ToString(),
                                                                 "pl");
                    reportSession.PerformActionWithoutAuthentication(addReportAction, "iBard24");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
                throw;
            }
        }

        private static Version GetAssemblyVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        }

        #region Nested types

        /// <summary>
        /// Runs as a visitor over the credentials: Accept calls the Visit method that fits their
        /// type, and FoundServiceFacade stays null when no facade in the given snapshot matches.
        /// </summary>
        private class FindAttachableServiceFacadeVisitor : IAuthCredentialsVisitor
        {
            private readonly List<ServiceFacade> _serviceFacades;
            private readonly IStaticDataProvider _staticDataProvider;

            public ServiceFacade FoundServiceFacade { get; private set; }


            public FindAttachableServiceFacadeVisitor(List<ServiceFacade> serviceFacades, IStaticDataProvider staticDataProvider)
            {
                _serviceFacades = serviceFacades;
                _staticDataProvider = staticDataProvider;
            }

            public void VisitPlainAuthCredentials(IPlainAuthCredentials aac)
            {
                // This lookup performs an SSO logon as a side effect.
                var sso = _staticDataProvider.LogOnToSSO(aac);

                FoundServiceFacade = _serviceFacades.FirstOrDefault(sf => sf.LoggedUserContext.SSOUserHash == sso.UserHash);
            }

            public void VisitAutoAuthCredentials(IAutoAuthCredentials aac)
            {
                FoundServiceFacade = _serviceFacades.FirstOrDefault(sf => sf.LoggedUserContext.SSOUserHash == aac.SSOUserHash);
            }

            public void VisitAuthCredentials(IAuthCredentials aac)
            {
                FoundServiceFacade = _serviceFacades.FirstOrDefault(sf => sf.Credentials.Login == aac.Login);
            }
        }

        /// <summary>
        /// Immutable back-off state. CurrentDelay is the length of the last back-off, and
        /// RemainingDelay is the part still left to wait. Both are zero when an attempt is allowed.
        /// </summary>
        private class AutoLoginDelays
        {
            public static readonly TimeSpan MinimalLag = TimeSpan.FromMinutes(15);
            public static readonly TimeSpan MaximalLag = TimeSpan.FromHours(2);

            public AutoLoginDelays()
            {
                CurrentDelay = TimeSpan.Zero;
                RemainingDelay = TimeSpan.Zero;
            }

            public AutoLoginDelays(TimeSpan currentDelay, TimeSpan remainingDelay)
            {
                CurrentDelay = currentDelay;
                RemainingDelay = remainingDelay;
            }

            public TimeSpan CurrentDelay { get; private set; }
            public TimeSpan RemainingDelay { get; private set; }
        }

        #endregion
    }
}
