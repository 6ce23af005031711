/*
 * Watches method calls that report their start and end, and logs those that run too long. Callers
 * take a Guid from SignalMethodStart and must pass it to SignalMethodEnd. Between the two, the
 * call sits in _runningMethods, which the worker thread started by the constructor scans about
 * every 3 seconds under the same lock. A call still running after 20 seconds is logged once with
 * its captured stack frame, and on later scans it counts as a possible deadlock. A call that ends
 * after more than 3 seconds is logged by SignalMethodEnd. Stop ends the worker by setting a flag
 * and pulsing it awake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Utils;

namespace IBardService.GuiCommunication
{
    internal class DeadlockDetector
    {
        private readonly Thread _worker;

        private readonly TimeSpan _deadlockTimeout = TimeSpan.FromSeconds(20);
        private readonly TimeSpan _methodTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Keyed by the Guid returned from SignalMethodStart; locked by both the worker and the
        /// callers.
        /// </summary>
        private readonly Dictionary<Guid, MethodExecutionInfo> _runningMethods = new Dictionary<Guid, MethodExecutionInfo>();
        /// <summary>
        /// Used only so the worker can sleep between scans and be woken early by Stop.
        /// </summary>
        private readonly object _waitLock = new object();

        public DeadlockDetector()
        {
            Stopped = false;
            _worker = new Thread(WorkerMethod);
            _worker.Start();
        }

        private bool Stopped { get; set; }

        private void WorkerMethod()
        {
            Thread.CurrentThread.Name = "DeadlockDetector";
            while (!Stopped)
            {
                //waiting for a pulse
                lock (_waitLock)
                {
                    // Returns after 3 seconds or on a pulse; the Stopped check after it lets Stop
                    // end the loop without a final scan.
                    Monitor.Wait(_waitLock, _methodTimeout);
                    if (Stopped)
                    {
                        break;
                    }
                }
                var possibleDeadlocks = new List<MethodExecutionInfo>();
                bool anyTimeout = false;
                lock (_runningMethods)
                {
                    DateTime now = DateTime.Now;
                    foreach (var d in _runningMethods)
                    {
                        MethodExecutionInfo info = d.Value;
                        TimeSpan diff = now - info.StartTime;
                        // Example: a call that started 21 s before a scan is logged and marked
                        // here. On the next scan, about 3 s later, it goes into possibleDeadlocks
                        // instead.
                        if (diff > _deadlockTimeout)
                        {
                            if (!info.DeadlockTimeoutExceeded)
                            {
                                Logger.WriteText("deadlock timeout ({0})", diff);
                                Logger.WriteText(info.MyStackFrame.ToString());
                                info.DeadlockTimeoutExceeded = true;
                                anyTimeout = true;
                                // Skips the method-timeout check for this call on this pass; that
                                // flag is set on a later pass.
                                continue;
                            }
                            else
                            {
                                possibleDeadlocks.Add(info);
                            }
                        }
                        if (diff > _methodTimeout)
                        {
                            if (!info.MethodTimeoutExceeded)
                            {
                                info.MethodTimeoutExceeded = true;
                            }
                        }
                    }
                }
                // The list is printed only in a pass where some call newly crossed 20 seconds and
                // at least three calls already past their first warning are still running.
                if (anyTimeout && possibleDeadlocks.Count > 2)
                {
                    Logger.WriteText("Possible deadlocks:");
                    foreach (var info in possibleDeadlocks)
                    {
                        Logger.WriteText(info.MyStackFrame.ToString());
                    }
                }
            }
        }

        public Guid SignalMethodStart()
        {
            Guid guid = Guid.NewGuid();
            lock (_runningMethods)
            {
                var methodStartInfo = new MethodExecutionInfo();
                _runningMethods.Add(guid, methodStartInfo);
                methodStartInfo.StartTime = DateTime.Now;
            }
            return guid;
        }

        /// <summary>
        /// The Guid must come from SignalMethodStart and be passed exactly once; an unknown or
        /// reused Guid makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public void SignalMethodEnd(Guid methodGuid)
        {
            DateTime now = DateTime.Now;
            MethodExecutionInfo info;
            lock (_runningMethods)
            {
                info = _runningMethods[methodGuid];
                _runningMethods.Remove(methodGuid);
            }
            // Uses the time read before taking the lock, so waiting for the lock does not count
            // toward the duration.
            if (now - info.StartTime > _methodTimeout)
            {
                Logger.WriteText("MethodTooLong");
                Logger.WriteText(info.MyStackFrame.ToString());
            }
        }

        public void Stop()
        {
            Stopped = true;
            Pulse();
        }

        private void Pulse()
        {
            lock (_waitLock)
            {
                Monitor.PulseAll(_waitLock);
            }
        }
    }

    public class MethodExecutionInfo
    {
        public MethodExecutionInfo()
        {
            DeadlockTimeoutExceeded = false;
            MethodTimeoutExceeded = false;
            // Frame 0 is this constructor and frame 1 is SignalMethodStart, so frame 3 is the
            // caller of whatever called SignalMethodStart; that frame is what gets logged for this
            // call.
            MyStackFrame = new StackFrame(3);
        }

        public StackFrame MyStackFrame { get; private set; }

        public bool DeadlockTimeoutExceeded { get; set; }

        public bool MethodTimeoutExceeded { get; set; }

        public DateTime StartTime { get; set; }
    }
}
