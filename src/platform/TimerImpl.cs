/*
 * Runs an action over and over on its own thread, sleeping a fixed number of milliseconds after
 * each run, until it is cancelled. Cancel clears the running flag and interrupts the thread so
 * that a pending sleep ends at once, Wait joins the thread, and Dispose does both once under a
 * lock.
 */
using System;
using System.Threading;

namespace DalriNo.platform
{
    public class TimerImpl
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Volatile so that the loop thread sees Cancel's write.
        /// </summary>
        private volatile bool _running = true;
        private bool _disposed;
        private readonly Thread _timerThread;

        public static TimerImpl StartTimer(Action action, int period)
        {
            return new TimerImpl(action, period);
        }

        private TimerImpl(Action action, int period)
        {
            _timerThread = new Thread(() =>
            {
                try
                {
                    while (_running)
                    {
                        action.Invoke();
                        Thread.Sleep(period);
                    }
                }
                catch (ThreadInterruptedException)
                { }
            });

            _timerThread.Start();
        }

        public void Cancel()
        {
            lock (_syncRoot)
            {
                if (_disposed) return;
            }

            _running = false;
            // Interrupt ends a Sleep with ThreadInterruptedException, which the loop catches; if
            // the action is running, it finishes first and the interrupt hits the following Sleep.
            _timerThread.Interrupt();
        }

        public void Wait()
        {
            lock (_syncRoot)
            {
                if (_disposed) return;
            }

            // Blocks until the loop thread ends, which happens only after Cancel.
            _timerThread.Join();
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed) return;
                // Cancel and Wait take the same lock again; Monitor locks are reentrant, so this
                // does not deadlock.
                Cancel();
                Wait();
                _disposed = true;
            }
        }
    }
}
