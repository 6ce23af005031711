/*
 * Holds one signed-in user. LogonAndStart signs in through the SSO consumer and then fills
 * Credentials, LoggedUserContext and the two handlers, which are null until then. All prompts and
 * front-end commands go through one SwitchingGuiProvider built around a DummyGuiProvider. Before a
 * call meant for particular front ends, a method sets that provider's CurrentContext and then
 * makes the call. Logon and GUI changes go out as LogonStatusChanged and GuiStatusChanged, both
 * with the facade as sender.
 */
using System;
using IBard.SQLServerDatabaseBackup;
using IBardCore.Communication.Shell;
using IBardCore.Communication.WebServices;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.Subsystems;
using IBardService.GuiCommunication;
using MiddleLayerSubsystems;
using ServiceClientCommon;
using Utils;

namespace IBardService
{
    /// <summary>
    /// One logged-on user of the service. Front ends reach it through a proxy and register their
    /// GUI providers with it; what it asks the user goes through the switching provider.
    /// </summary>
    internal class ServiceFacade : MarshalByRefObject, IServiceFacade
    {
        private readonly IIB24Profiles _profilesManager;
        private readonly ProfilesMappingManager _mappingManager;
        private readonly IStaticDataProvider _staticDataProvider;
        /// <summary>
        /// One switching provider lives for the whole life of the facade. Front ends join it
        /// through RegisterGuiProvider and leave it through UnRegisterGuiProvider.
        /// </summary>
        private readonly SwitchingGuiProvider _guiProvider = new SwitchingGuiProvider(new DummyGuiProvider());
        /// <summary>
        /// This is null until LogonAndStart succeeds, and IsCorporateAccount needs it, so that
        /// method requires a completed logon.
        /// </summary>
        private SSOLogOnResult _ssoUser;

        public ServiceFacade(IIB24Profiles profilesManager, ProfilesMappingManager mappingManager, SmoWrapperFactory smoWrapperFactory,
                             IServersAddressing serversAddressing)
        {
            _profilesManager = profilesManager;
            _mappingManager = mappingManager;
            _staticDataProvider = new Consumer(serversAddressing, profilesManager);
            // The administrator reads the facade as the sender of GUI changes.
            _guiProvider.GuiStatusChanged += (sender, e) => OnGuiStatusChanged(e);
        }

        public event EventHandler<LogonStatusEventArgs> LogonStatusChanged;
        public event EventHandler<GuiStatusChangedEventArgs> GuiStatusChanged;

        public IAuthCredentials Credentials { get; private set; }
        public LoggedUserContext LoggedUserContext { get; private set; }
        public LocalFilesIBardOperationsHandler ContextMenuHandler { get; private set; }
        public RequestHandlerFactory VirtualDriveHandler { get; private set; }

        /// <summary>
        /// Sign-in errors propagate to the caller. With sidToLogout, the front ends of that SID
        /// are logged out once the user is logged on here.
        /// </summary>
        public bool LogonAndStart(IAuthCredentials credentials, bool saveCredentials, string sidToLogout)
        {
            // Sign-in comes first, so if LogOnToSSO throws, the properties below keep their
            // earlier values.
            _ssoUser = _staticDataProvider.LogOnToSSO(credentials);
            Credentials = credentials;
            // ProfileHash comes from the mapping manager, looked up by the SSO user hash. The
            // other three fields copy the sign-in answer.
            LoggedUserContext = new LoggedUserContext
            {
                ProfileHash = _mappingManager.GetProfileHash(_ssoUser.UserHash),
                Email = _ssoUser.Email,
                SystemLogin = _ssoUser.SystemLogin,
                SSOUserHash = _ssoUser.UserHash
            };
            // Both handlers are built from the login, and a later LogonAndStart replaces them.
            ContextMenuHandler = new LocalFilesIBardOperationsHandler(credentials.Login);
            VirtualDriveHandler = new RequestHandlerFactory(credentials.Login);

            if (saveCredentials)
            {
                // The saved default user holds the login, the SID and the SSO hash, with no
                // password.
                _profilesManager.AddDefaultUser(new AutoAuthCredentials(credentials.Login, credentials.Sid, _ssoUser.UserHash));
            }
            if (sidToLogout != null)
            {
                // The context is set to the given SID just before LogoutGui, so the logout is
                // aimed at that SID's front ends.
                _guiProvider.CurrentContext = new GuiProviderContext(sidToLogout);
                _guiProvider.LogoutGui();
            }

            Logger.WriteText("User '{0}' logged on", credentials.Login);
            // The event fires only after every property is set. The method returns true in every
            // case that gets this far, so sign-in failure reaches the caller only as an exception.
            OnLogonStatusChanged(LogonStatus.LoggedIn);
            return true;
        }

        /// <summary>
        /// When the service itself stops, every front end is told to close.
        /// </summary>
        public void Stop(bool serviceStopping)
        {
            if (serviceStopping)
            {
                // AllGui has a null Sid and is set before CloseGui, so the close is meant for
                // every front end.
                _guiProvider.CurrentContext = GuiProviderContext.AllGui;
                _guiProvider.CloseGui();
            }
            // Pending user operations are cleared, and Logout is raised, whether or not the
            // service is stopping.
            _guiProvider.ClearPendingUserSpecificOperations();
            OnLogonStatusChanged(LogonStatus.Logout);
        }

        public void RegisterGuiProvider(IGuiProvider guiProvider)
        {
            _guiProvider.RegisterGuiProvider(guiProvider);
        }

        public void UnRegisterGuiProvider(IGuiProvider guiProvider)
        {
            _guiProvider.UnRegisterGuiProvider(guiProvider);
        }

        public bool HasInteractiveGui(GuiProviderContext context)
        {
            return _guiProvider.HasInteractiveGui(context);
        }

        public bool IsCorporateAccount()
        {
            return _ssoUser.IsCorporate;
        }

        public ApplicationTrustLevel CanUseApi(string pathProcessImage, GuiProviderContext guiContext)
        {
            // The caller's context is set first, so the trust question goes to that user's front
            // ends.
            _guiProvider.CurrentContext = guiContext;
            return _guiProvider.ShowAnotherProcessUseAPIWindow(pathProcessImage);
        }

        private void OnLogonStatusChanged(LogonStatus status)
        {
            // The delegate is copied before the null check, so a subscriber that leaves on another
            // thread cannot make the call throw.
            var handler = LogonStatusChanged;
            if (handler != null)
            {
                handler(this, new LogonStatusEventArgs(status));
            }
        }

        private void OnGuiStatusChanged(GuiStatusChangedEventArgs e)
        {
            // The args from the switching provider pass through unchanged, and only the sender
            // becomes the facade.
            var handler = GuiStatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
