/*
 * Queues timestamped log lines and writes them to a LoggerCore from its own thread, so callers of
 * Push do not wait on file access. Push folds runs of the same message into one line with a repeat
 * count, and PushLow stamps the time and adds the line to _messages. Go takes the lines one at a
 * time, in order, and hands them to the core.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Netlib2.Basis;

namespace LoggerLib
{
    internal class LoggerWriter : NetlibThread, IDisposable
    {
        private int _previousMessageCount;

        private readonly object _lock = new object();
        private readonly List<string> _messages = new List<string>();
        private LoggerCore _core = new LoggerCore();
        private string _previousMessage = "";

        public LoggerWriter()
        {
            Start();
        }

        public void Dispose()
        {
            base.Dispose();
            if (_core != null)
            {
                _core.Dispose();
                _core = null;
            }
        }

        /// <summary>
        /// Push holds the lock, so the repeat state stays whole when several threads log at once.
        /// </summary>
        public void Push(string message)
        {
            lock (_lock)
            {
                // For A, A, A, B the output is "A", then "(2) - A" and "B". The count is written
                // only once a different message arrives.
                if (message == _previousMessage)
                {
                    _previousMessageCount++;
                    return;
                }

                if (_previousMessageCount > 0)
                {
                    PushLow($"({_previousMessageCount}) - {_previousMessage}");
                }
                
                PushLow(message);

                _previousMessage = message;
                _previousMessageCount = 0;
            }
        }

        private void PushLow(string message)
        {
            var now = DateTime.Now;
            // The time is taken when the line is queued, not when Go writes it.
            var prefix = $"[{now.Day:00}/{now.Month:00}/{now.Year:0000} {now.Hour:00}:{now.Minute:00}:{now.Second:00}.{now.Millisecond:000}] - ";
            message = prefix + message;
            
            // Monitor locks are re-entrant, so taking _lock again while Push already holds it does
            // not block.
            lock (_lock)
            {
                _messages.Add(message);
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                _core.Flush();
            }
        }
        
        protected override void Go()
        {
            while (!IsTerminated)
            {
                string message = null;

                lock (_lock)
                {
                    if (_messages.Count > 0)
                    {
                        message = _messages[0];
                        _messages.RemoveAt(0);
                    }
                }

                if (message != null)
                {
                    // Written outside _lock, so Push is not held up by file and console output.
                    _core.WriteLine(message);
                    Thread.Sleep(1);
                }
                else
                {
                    Thread.Sleep(25);
                }
            }
        }
    }
}
