// Stand-in for the Utils and IBardCommon helper libraries and the Language resources of the product.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// Writes to the console until Initialize names the log file.
    /// </summary>
    public static class Logger
    {
        static readonly object _lock = new object();
        static string _logFilePath;

        public static void Initialize(string fileName, string directory)
        {
            Directory.CreateDirectory(directory);
            _logFilePath = Path.Combine(directory, fileName);
        }

        public static void WriteHeaders(string version)
        {
            WriteText("==== {0} {1}, .NET {2} ====", Path.GetFileName(_logFilePath), version, Environment.Version);
        }

        public static void WriteText(string format, params object[] args)
        {
            WriteText(string.Format(format, args));
        }

        public static void WriteText(string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, text);
            lock (_lock)
            {
                if (_logFilePath == null)
                {
                    Console.WriteLine(line);
                }
                else
                {
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
            }
        }

        public static void WriteException(Exception exception)
        {
            WriteText(exception.ToString());
        }
    }

    public class ThreadSafeEventWrapper<T> where T : EventArgs
    {
        readonly object _lock = new object();
        EventHandler<T> _handlers;

        public void AddHandler(EventHandler<T> handler)
        {
            lock (_lock)
            {
                _handlers += handler;
            }
        }

        public void RemoveHandler(EventHandler<T> handler)
        {
            lock (_lock)
            {
                _handlers -= handler;
            }
        }

        public void Raise(object sender, T e)
        {
            EventHandler<T> handlers;
            lock (_lock)
            {
                handlers = _handlers;
            }
            if (handlers != null)
            {
                handlers(sender, e);
            }
        }
    }

    [Serializable]
    public class ExceptionUserNotifyPolicy
    {
    }

    public static class MathUtils
    {
        public static TimeSpan Max(TimeSpan first, TimeSpan second)
        {
            return first > second ? first : second;
        }

        public static TimeSpan Min(TimeSpan first, TimeSpan second)
        {
            return first < second ? first : second;
        }
    }

    public static class UnhandledExceptionHandler
    {
        public static void Initalize(string errorMessage, string applicationName)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                Logger.WriteText("{0}: {1}{2}{3}", applicationName, errorMessage, Environment.NewLine, e.ExceptionObject);
        }
    }
}

namespace Utils.Translation
{
    /// <summary>
    /// The application's own settings file.
    /// </summary>
    public class AppConfig
    {
        static readonly AppConfig _instance = new AppConfig();
        readonly Configuration _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        public static AppConfig Instance
        {
            get { return _instance; }
        }

        public string SharedFilesLocation
        {
            get { return ConfigurationManager.AppSettings["SharedFilesLocation"]; }
        }

        public void SaveAppConfig()
        {
            _configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}

namespace Utils.Helpers
{
    public static class WindowsPrincipalHelper
    {
        /// <summary>
        /// A SID for this machine, the same on every run: derived from its name.
        /// </summary>
        public static string MachineSid
        {
            get
            {
                byte[] digest = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return string.Format("S-1-5-21-{0}-{1}-{2}", BitConverter.ToUInt32(digest, 0), BitConverter.ToUInt32(digest, 4), BitConverter.ToUInt32(digest, 8));
            }
        }
    }
}

namespace IBardCommon
{
    public static class Extensions
    {
        const int RemotingAttempts = 3;

        /// <summary>
        /// Calls again when the remoting layer fails, up to three attempts; the last failure is
        /// thrown.
        /// </summary>
        public static T RetryOnEvilRemotingException<T>(Func<T> call)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return call();
                }
                catch (RemotingException)
                {
                    if (attempt == RemotingAttempts)
                    {
                        throw;
                    }
                }
            }
        }

        public static void RetryOnEvilRemotingException(Action call)
        {
            RetryOnEvilRemotingException(() => { call(); return true; });
        }
    }

    public static class CmdLineHelper
    {
        /// <summary>
        /// Finds the argument "name:value"; rest gets the other arguments.
        /// </summary>
        public static bool ExtractArg(ICollection<string> args, string name, out ICollection<string> rest, out string arg)
        {
            string found = args.FirstOrDefault(a => a.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
            rest = args.Where(a => !ReferenceEquals(a, found)).ToList();
            arg = found;
            return found != null;
        }
    }
}

namespace Language
{
    public static class Resource
    {
        public static string L_ErrorMsg
        {
            get { return "Wystąpił nieoczekiwany błąd aplikacji."; }
        }
    }
}
