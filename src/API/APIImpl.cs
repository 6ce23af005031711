using System;
using IBardService.GuiCommunication;
using ServiceClientCommon.Exceptions;

namespace IBardService.API
{
    /// <summary>
    /// The API's operations for other programs (remoting name ServiceAPI); each runs as a task of
    /// TaskExecuter.
    /// </summary>
    public class APIImpl : MarshalByRefObject
    {
        internal static readonly TaskExecuter TaskExecuter = new TaskExecuter();
    }

    /// <summary>
    /// Runs an API task on the facade of the calling program's user, timed by a deadlock detector.
    /// </summary>
    internal class TaskExecuter
    {
        private readonly DeadlockDetector _deadlockDetector = new DeadlockDetector();

        public IBardServiceAdministrator IBardServiceAdministrator { get; set; }

        /// <summary>
        /// Must be called by the API method itself: the detector records its caller's frame.
        /// </summary>
        public T Execute<T>(string sid, Func<ServiceFacade, T> task)
        {
            Guid methodGuid = _deadlockDetector.SignalMethodStart();
            try
            {
                var facade = (ServiceFacade)IBardServiceAdministrator.FindLoggedUserWithGUI(sid);
                if (facade == null)
                {
                    throw new NotLoggedInException();
                }
                return task(facade);
            }
            finally
            {
                _deadlockDetector.SignalMethodEnd(methodGuid);
            }
        }

        public void Stop()
        {
            _deadlockDetector.Stop();
        }
    }
}
