// Stand-in for the product's hosting process (bootstrapper).
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace HostingProcess
{
    static class Program
    {
        /// <summary>
        /// Usage: HostingProcess.exe &lt;path to IBardService.exe&gt; [port]. Hosts the
        /// HostingProcessService, starts the service and runs until Ctrl-C. The service is not
        /// killed on exit: it stops by itself when it sees this process end.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: mono HostingProcess.exe <path to IBardService.exe> [port]");
                return 2;
            }
            string servicePath = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 9092;
            string uri = "http://127.0.0.1:" + port + "/HostingProcessService";

            var service = new HostingService(servicePath, uri);
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IBardService.IPC.HostingProcessService), new BasicHttpBinding(), uri);
            host.Open();
            Console.WriteLine("Listening on " + uri);

            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            Console.WriteLine("Service started, pid " + service.StartService());
            stopRequested.WaitOne();

            Console.WriteLine("Stopping");
            host.Close();
            return 0;
        }
    }
}
