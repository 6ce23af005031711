// Stand-in for the shell services of IBardCore: the named pipes that the virtual drive and context menu extensions ask.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using iBard24;
using Utils;

namespace IBardCore.Communication.Shell
{
    /// <summary>
    /// Serves the virtual drive of one logged-on user.
    /// </summary>
    public class RequestHandlerFactory
    {
        public RequestHandlerFactory(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }
    }

    /// <summary>
    /// Serves the context menu of one logged-on user.
    /// </summary>
    public class LocalFilesIBardOperationsHandler
    {
        public LocalFilesIBardOperationsHandler(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }
    }

    public class ShellInformationProvider : PipeInformationProvider
    {
        public ShellInformationProvider(Func<string, RequestHandlerFactory> handlerResolver)
            : base("IB24VirtualDrive", new UTF8Encoding(false), sid =>
            {
                RequestHandlerFactory handler = handlerResolver(sid);
                return handler == null ? "" : handler.UserName;
            })
        {
        }

        /// <summary>
        /// Plain stand-in: there is no shell extension waiting for the pipes here.
        /// </summary>
        public static void ResetPipeReadinessManifester()
        {
        }
    }

    public class ContextMenuInformationProvider : PipeInformationProvider
    {
        public ContextMenuInformationProvider(Func<string, LocalFilesIBardOperationsHandler> handlerResolver, Encoding encoding)
            : base("IB24ContextMenu", encoding, sid =>
            {
                LocalFilesIBardOperationsHandler handler = handlerResolver(sid);
                return handler == null ? "" : handler.UserName;
            })
        {
        }
    }

    /// <summary>
    /// Answers each line (a user's SID) that a client writes to the pipe with one line: the name
    /// of the user whose handler serves that SID, or an empty line.
    /// </summary>
    public abstract class PipeInformationProvider
    {
        readonly string _pipeName;
        readonly Encoding _encoding;
        readonly Func<string, string> _answer;
        readonly Thread _worker;
        volatile bool _stopped;

        protected PipeInformationProvider(string pipeName, Encoding encoding, Func<string, string> answer)
        {
            _pipeName = pipeName;
            _encoding = encoding;
            _answer = answer;
            _worker = new Thread(Serve) { IsBackground = true, Name = pipeName };
        }

        public void Start()
        {
            _worker.Start();
        }

        /// <summary>
        /// Wakes the waiting server with a connection of its own, then waits for it to end.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
            {
                client.Connect(1000);
            }
            _worker.Join();
        }

        void Serve()
        {
            while (!_stopped)
            {
                using (var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    try
                    {
                        var reader = new StreamReader(pipe, _encoding);
                        string sid;
                        while (!_stopped && (sid = reader.ReadLine()) != null)
                        {
                            byte[] answer = _encoding.GetBytes(_answer(sid) + Environment.NewLine);
                            pipe.Write(answer, 0, answer.Length);
                        }
                    }
                    catch (IOException e)
                    {
                        Logger.WriteException(e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plain stand-in for registering the shell extension DLLs with Explorer, which this system
    /// does not have.
    /// </summary>
    public static class PipeServerHelper
    {
        public static void RegisterDrive()
        {
            Logger.WriteText("Shell extension {0} registered", FileNames.IB24VirtualDriveDll);
        }

        public static void UnregisterDrive()
        {
            Logger.WriteText("Shell extension {0} unregistered", FileNames.IB24VirtualDriveDll);
        }

        public static void RegisterMenu()
        {
            Logger.WriteText("Shell extension {0} registered", FileNames.IB24ContextMenuDll);
        }

        public static void UnregisterMenu()
        {
            Logger.WriteText("Shell extension {0} unregistered", FileNames.IB24ContextMenuDll);
        }
    }
}
