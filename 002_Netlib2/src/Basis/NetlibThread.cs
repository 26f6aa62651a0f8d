using System;
using System.Threading;

namespace Netlib2.Basis
{
    /// <summary>
    /// Runs the derived Go() on a background thread. Go loops until IsTerminated is set; Start
    /// after Go has returned runs it again.
    /// </summary>
    public abstract class NetlibThread : IDisposable
    {
        /// <summary>
        /// Stop waits at most this long for Go to return, so a Go that waits on the stopping thread
        /// (a UI dispatcher it logs to) cannot hold it for ever; Go then returns once that thread
        /// goes on.
        /// </summary>
        private const Int32 StopWaitMs = 5000;

        private readonly Object _threadLock = new Object();
        private Thread _thread;
        private volatile Boolean _isTerminated;

        protected Boolean IsTerminated
        {
            get { return _isTerminated; }
        }

        protected abstract void Go();

        public void Start()
        {
            lock (_threadLock)
            {
                if (_thread != null && _thread.IsAlive)
                {
                    return;
                }

                _isTerminated = false;
                _thread = new Thread(Go) { IsBackground = true };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_threadLock)
            {
                _isTerminated = true;
                thread = _thread;
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(StopWaitMs);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
