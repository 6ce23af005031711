/*
 * Completion token for an asynchronous connect. The constructor hands the caller a
 * ManualResetEvent that the completing code must signal itself. IsCompleted changes only through
 * SetAsCompleted, so the event and the flag are set independently. ServiceFacade and
 * ExceptionThrown carry the outcome to whoever ends the operation.
 */
using System;
using System.Threading;

namespace IBardService
{
    class ConnectToIBardAsyncResult : MarshalByRefObject, IAsyncResult
    {
        private readonly object _state;
        private readonly WaitHandle _waitHandle;
        private bool _isCompleted;

        public ConnectToIBardAsyncResult(out ManualResetEvent waitHandle, object state)
        {
            _state = state;
            waitHandle = new ManualResetEvent(false);
            _waitHandle = waitHandle;
        }

        public object AsyncState
        {
            get { return _state; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return _waitHandle; }
        }

        public bool CompletedSynchronously
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsCompleted
        {
            get { return _isCompleted; }
        }

        public ServiceFacade ServiceFacade { get; set; }

        internal Exception ExceptionThrown { get; set; }

        internal void SetAsCompleted()
        {
            _isCompleted = true;
        }
    }
}
