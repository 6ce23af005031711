/*
 * Carries one LogonStatus, fixed at construction, for ServiceFacade's LogonStatusChanged event.
 */
using System;

namespace IBardService
{
    internal class LogonStatusEventArgs : EventArgs
    {
        public LogonStatusEventArgs(LogonStatus status)
        {
            Status = status;
        }

        public LogonStatus Status { get; private set; }
    }
}
