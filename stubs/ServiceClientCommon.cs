// Stand-in for the ServiceClientCommon library that the service shares with its front ends (GUI clients, API programs).
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.Proxy;

namespace ServiceClientCommon
{
    public interface IServiceAdministrator
    {
        IAsyncResult BeginLogon(IAuthCredentials credentials, string sidToLogout, bool saveCredentials, AsyncCallback callback, object state);
        IServiceFacade EndLogin(IAsyncResult result);
        IServiceFacade FindLoggedUser(string profileHash);
        IServiceFacade FindLoggedUserWithGUI(string sid);
        IServiceFacade FindLoggedUserWithGUI(IAuthCredentials authCredentials);
        void RequestRestart();
        ApplicationTrustLevel CanUseApi(string pathProcessImage, GuiProviderContext guiContext);
        IProxyProperties ProxyProperties { get; set; }
        IAutoUpdater AutoUpdaterService { get; }
        void SendReport(string message, LogCollection logsCollection);
    }

    public interface IServiceAdministratorProvider
    {
        IServiceAdministrator ServiceAdministrator { get; }
    }

    public interface IServiceFacade
    {
        void RegisterGuiProvider(IGuiProvider guiProvider);
        void UnRegisterGuiProvider(IGuiProvider guiProvider);
    }

    public interface IAutoUpdater
    {
        AutoupdaterState AutoUpdaterState { get; }
        bool AutoDownloadNewVersion { get; set; }
        void CheckAndDownloadNow();
        string MajorVersionPath { get; }
    }

    public enum DownloaderState
    {
        None, Idle, Downloading, Activating, VActivated, MActivated, VersionAvaliable
    }

    [Serializable]
    public class AutoupdaterState
    {
        public DownloaderState DownloaderState { get; set; }
        public int DownloadProgress { get; set; }
        public string NewestVersion { get; set; }
    }

    [Serializable]
    public class AutoDecisionProperties
    {
    }

    public interface IChannelConfigurator
    {
        IChannel ConfigureServerChannel();
        IChannel ConfigureClientChannel();
    }

    /// <summary>
    /// TCP channels on the loopback address. Full type filtering lets front ends pass their
    /// callback objects to the service.
    /// </summary>
    public class IBardChannelConfigurator : IChannelConfigurator
    {
        readonly int _port;

        IBardChannelConfigurator(int port)
        {
            _port = port;
        }

        public static IChannelConfigurator GetCurrentConfigurator(int port)
        {
            return new IBardChannelConfigurator(port);
        }

        /// <summary>
        /// Leases never run out, so callbacks and facades stay reachable while a front end lives.
        /// Mono takes a lease time of zero as one that has run out already, so it is a century.
        /// </summary>
        public static void ConfigureLifetimeServices()
        {
            LifetimeServices.LeaseTime = TimeSpan.FromDays(36500);
        }

        public IChannel ConfigureServerChannel()
        {
            var properties = new Hashtable { { "name", "IBardServer" }, { "port", _port }, { "bindTo", "127.0.0.1" } };
            return new TcpServerChannel(properties, new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
        }

        public IChannel ConfigureClientChannel()
        {
            var properties = new Hashtable { { "name", "IBardClient" } };
            return new TcpClientChannel(properties, new BinaryClientFormatterSinkProvider());
        }
    }

    public static class RemotingEventCreator
    {
        public static EventWaitHandle CreateCommonEvent(string name)
        {
            return new EventWaitHandle(false, EventResetMode.ManualReset, name);
        }
    }
}

namespace ServiceClientCommon.Exceptions
{
    [Serializable]
    public class InvalidLogonArgumentsException : Exception
    {
        public InvalidLogonArgumentsException(string message) : base(message) { }
        protected InvalidLogonArgumentsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class NotLoggedInException : Exception
    {
        public NotLoggedInException() { }
        protected NotLoggedInException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
