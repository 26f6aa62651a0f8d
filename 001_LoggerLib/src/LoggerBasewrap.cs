/*
 * Holds the process-wide logger. Instance lazily builds one LoggerBasewrap joined to one
 * LoggerWriter and hands out that pair until Dispose clears both. Log turns a class, a method and
 * a format into one line, adds the thread id when the call does not come from the root thread, and
 * passes the line to the writer through OnLogLine.
 */
using System;
using System.Threading;

namespace LoggerLib
{
    public class LoggerBasewrap : IDisposable
    {
        private static readonly object Lock = new object();
        public delegate void DlgLogline(string message);

        public event DlgLogline OnLogLine;
        
        public static LoggerBasewrap Instance()
        {
            // The first, unlocked test keeps the common path free of the lock. The second test,
            // inside the lock, stops two racing threads from each building a pair.
            if (_instance == null)
            {
                lock (Lock)
                {
                    if (_instance == null)
                    {
                        var newInstance = new LoggerBasewrap();
                        var newWriter = new LoggerWriter();
                        newInstance.OnLogLine += newWriter.Push;
                        // Both objects are fully constructed and joined before either static is
                        // published, so a thread passing the unlocked check never sees a
                        // half-built instance or one whose lines go nowhere.
                        Thread.MemoryBarrier();

                        _instance = newInstance;
                        _writer = newWriter;
                    }
                }
            }

            return _instance;
        }

        public void Dispose()
        {
            lock (Lock)
            {
                // After this, the next Instance call builds a fresh instance and writer.
                _writer.Dispose();
                _writer = null;
                _instance = null;
            }
        }
        
        public void Flush()
        {
            lock (Lock)
            {
                _writer?.Flush();
            }
        }

        public void SetRootThreadId(int threadId)
        {
            lock (Lock)
            {
                _rootThreadId = threadId;
            }
        }

        public void Log(string className, string methodName, string format, params object[] args)
        {
            var prefix = "";

            lock (Lock)
            {
                var currentThreadId = Thread.CurrentThread.ManagedThreadId;
                // _rootThreadId is 0 until SetRootThreadId runs. For example, with root 1, a call
                // on thread 7 gets the prefix "{7} - ".
                if (currentThreadId != _rootThreadId)
                {
                    prefix += "{" + currentThreadId.ToString("0") + "} - ";
                }
            }
                
            if (className != "" || methodName != "")
            {
                prefix += className + "." + methodName + ": ";
            }

            // From thread 7, class "A", method "B", format "x={0}" and argument 5 give "{7} - A.B:
            // x=5".
            var log = prefix + string.Format(format, args);
                
            OnLogLine?.Invoke(log);
        }

        private static LoggerWriter _writer;
        private static LoggerBasewrap _instance;
        private static int _rootThreadId;
    }
}
