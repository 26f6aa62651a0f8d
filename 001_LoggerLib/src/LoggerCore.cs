/*
 * Writes log lines to a file beside the running executable and echoes them to the console. The
 * constructor opens the file and starts a timer that calls Flush at once and then every 5000 ms.
 * WriteLine also flushes after every 101 lines, and all file access shares _lock with the timer
 * thread. Dispose stops the timer, writes a closing line and closes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace LoggerLib
{
    internal class LoggerCore : IDisposable
    {
        private StreamWriter _logWriter;

        private const int MsBeforeFlush = 5000;
        private const int LinesBeforeFlush = 100;

        private readonly Timer _flushTimer;
        private int _linesWritten;
        private bool _isLogWasUpdated;
        
        private readonly object _lock = new object();

        private string _composedName = "dummy.log";
        private readonly string _rootDirPath;


        public LoggerCore()
        {
            _rootDirPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            OpenLogFile();

            _flushTimer = new Timer(FlushTimerCallback, null, 0, MsBeforeFlush);
        }

        public void Dispose()
        {
            _flushTimer.Dispose();
            
            WriteLine("........................................................:' GARVONIX logger v1.0 ':.");
            CloseLogFile();
        }

        private void FlushTimerCallback(object sender)
        {
            Flush();
        }
        
        public void Flush()
        {
            lock (_lock)
            {
                if (_logWriter == null || !_isLogWasUpdated)
                {
                    return;
                }

                _logWriter.Flush();
                _logWriter.Close();
                _logWriter.Dispose();

                // Flushing, closing and reopening in append mode puts every line written so far
                // into the file on disk before writing continues under the same name.
                _logWriter = new StreamWriter(_composedName, true);
            }
        }

        private void OpenLogFile()
        {
            lock (_lock)
            {
                // The candidate names are the mask and then the mask with 1 to 9 appended, for
                // example "app.log", "app.log1" up to "app.log9". The first name that opens is
                // used, so when one cannot be opened, for example because another process holds
                // it, the next is tried.
                var fileMask = _rootDirPath + "\\" + Process.GetCurrentProcess().ProcessName + ".log";

                _logWriter = null;
                for (var i = 0; i < 10; i++)
                {
                    _composedName = fileMask;
                    if (i > 0)
                    {
                        _composedName += i.ToString("0");
                    }

                    try
                    {
                        _logWriter = new StreamWriter(_composedName, true);
                        break;
                    }
                    catch
                    {
                    }
                }

                // When all ten attempts fail, _logWriter stays null and WriteLine returns without
                // writing or echoing anything.
                if (_logWriter == null)
                {
                    Console.Write("General error: unable to open logfile for output");
                }
            }
        }

        private void CloseLogFile()
        {
            lock (_lock)
            {
                if (_logWriter == null)
                {
                    return;
                }
                    
                _logWriter.Flush();
                _logWriter.Close();
                _logWriter.Dispose();
                _logWriter = null;
            }
        }

        public void WriteLine(string message)
        {
            lock (_lock)
            {
                if (_logWriter == null)
                {
                    return;
                }
                
                _isLogWasUpdated = true;
                Console.WriteLine(message);
                _logWriter.WriteLine(message);
                _linesWritten++;

                // The count passes 100 only on the 101st line since the last reset. That line
                // triggers the flush, and the count starts again at 0.
                if (_linesWritten <= LinesBeforeFlush)
                {
                    return;
                }

                _linesWritten = 0;
                _logWriter.Flush();
            }
        }
    }
}
