// Stand-in for the rsync report server and SQL Server's management objects: a report is written as a file in the folder that the rsync address names.
using System;
using System.Collections.Generic;
using System.IO;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.FunctionalSubsystems.Reporting;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.RemoteCommunication.Actions;
using IBardCoreStructure.RemoteCommunication.RSync;
using MiddleLayerSubsystems.Proxy;

namespace IBardCoreStructure.FunctionalSubsystems.Reporting
{
    /// <summary>
    /// The texts of the logs sent with a report.
    /// </summary>
    [Serializable]
    public class LogCollection : List<string>
    {
    }
}

namespace IBardCoreStructure.RemoteCommunication.Actions
{
    public interface IRemoteAction
    {
        void Perform(TextWriter server);
    }
}

namespace IBardCoreStructure.RemoteCommunication.RSync
{
    public interface IReportRSyncSession : IDisposable
    {
        void PerformActionWithoutAuthentication(IRemoteAction action, string applicationName);
    }
}

namespace IBardRemoteActions.RSync
{
    public class ThrottledRSyncConnector
    {
        readonly string _machineSid;
        readonly IServersAddressing _addressing;

        public ThrottledRSyncConnector(string machineSid, TcpClientFactory clientFactory, IServersAddressing addressing, IAuthCredentials credentials)
        {
            _machineSid = machineSid;
            _addressing = addressing;
        }

        public IReportRSyncSession CreateReportSession()
        {
            return new ReportSession(_addressing.GetAddresses(AddressName.RsyncService)[0], _machineSid);
        }

        class ReportSession : IReportRSyncSession
        {
            readonly string _folder;
            readonly string _machineSid;

            public ReportSession(string folder, string machineSid)
            {
                _folder = folder;
                _machineSid = machineSid;
            }

            public void PerformActionWithoutAuthentication(IRemoteAction action, string applicationName)
            {
                Directory.CreateDirectory(_folder);
                string path = Path.Combine(_folder, string.Format("report-{0:yyyyMMdd-HHmmss}-{1:N}.txt", DateTime.Now, Guid.NewGuid()));
                using (var writer = new StreamWriter(path))
                {
                    writer.WriteLine("Application: {0}", applicationName);
                    writer.WriteLine("Machine: {0}", _machineSid);
                    action.Perform(writer);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace IBardRemoteActions.RSync.RemoteActions.Reporting
{
    public class AddLoginReportRemoteAction : IRemoteAction
    {
        readonly string _message;
        readonly LogCollection _logs;
        readonly string _version;
        readonly string _language;

        public AddLoginReportRemoteAction(string message, LogCollection logs, string version, string language)
        {
            _message = message;
            _logs = logs;
            _version = version;
            _language = language;
        }

        public void Perform(TextWriter server)
        {
            server.WriteLine("Version: {0}", _version);
            server.WriteLine("Language: {0}", _language);
            server.WriteLine("Message: {0}", _message);
            for (int i = 0; i < _logs.Count; i++)
            {
                server.WriteLine("--- log {0} ---", i + 1);
                server.WriteLine(_logs[i]);
            }
        }
    }
}

namespace IBard.SQLServerDatabaseBackup
{
    /// <summary>
    /// Plain stand-in for SQL Server's management objects, which this system does not have.
    /// </summary>
    public class SmoWrapperFactory
    {
        public void Initialize()
        {
        }
    }
}
