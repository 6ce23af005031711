/*
 * Runs the service as a console process. It starts MainLogic and blocks on one event, which is set
 * by Ctrl-C or by the host process exiting. It then stops MainLogic first and the API task
 * executer's deadlock detector second.
 */
using System;
using System.Linq;
using System.Threading;
using IBardService.API;

namespace IBardService
{
    static class Program
    {
        /// <summary>
        /// Runs the service until Ctrl-C, or until the hosting process named by "hostProcess:&lt;pid&gt;"
        /// exits or asks for a restart.
        /// </summary>
        static void Main(string[] args)
        {
            // A host process is made only when some argument starts with hostProcess:, and it is
            // given the whole argument array.
            HostProcess hostProcess = args.Any(arg => arg.StartsWith("hostProcess:")) ? new HostProcess(args) : null;
            // The same object, or null, serves as both the host process and the app restarter.
            var mainLogic = new MainLogic(true) { HostProcess = hostProcess, AppRestarter = hostProcess };
            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive after Ctrl-C, so the stop steps below still
                // run.
                e.Cancel = true;
                stopRequested.Set();
            };
            if (hostProcess != null)
            {
                hostProcess.Exited += (sender, e) => stopRequested.Set();
            }

            mainLogic.Start();
            // A host that has already exited skips the wait, so a missed Exited event cannot leave
            // Main blocked.
            if (hostProcess == null || !hostProcess.HasExited)
            {
                stopRequested.WaitOne();
            }
            mainLogic.Stop();
            APIImpl.TaskExecuter.Stop();
        }
    }
}
