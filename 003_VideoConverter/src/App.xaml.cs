/*
 * Keeps one instance of the application running across sessions. On startup a named global mutex
 * tells whether another copy already exists. If one does, the new process finds it by process
 * name, restores its main window if minimized, brings it to the front and exits with code 1. The
 * static paths point to two ffmpeg builds and to the preview and task folders beside the
 * executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace VideoConverter
{
    public partial class App
    {
        private const int SwRestore = 9;
        private const string AppId = "c345356f-527d-af2a-8db2-62fa1fe163ce";
        public static string AppRootPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        public static string FFmpegOrigPathName = Path.Combine(AppRootPath, "ffmpeg-orig", "ffmpeg.exe");
        public static string FFmpegSpifPathName = Path.Combine(AppRootPath, "ffmpeg-spif", "ffmpeg.exe");
        public static string PreviewPath = Path.Combine(AppRootPath, "previews");
        public static string TasksPath = Path.Combine(AppRootPath, "tasks");

        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        private static Mutex _appLockMutex;

        /// <summary>
        /// Returns true when the named mutex already existed. The first instance gives up ownership
        /// at once but keeps the object in the static field, so the name stays registered until the
        /// process ends.
        /// </summary>
        private static bool IsAlreadyRunning()
        {
            // The Global\ prefix shares the name across all sessions on the machine, not just the
            // current one.
            _appLockMutex = new Mutex(true, $@"Global\{AppId}", out var newMutexCreated);
            if (newMutexCreated)
            {
                _appLockMutex.ReleaseMutex();
            }

            return !newMutexCreated;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only a second instance goes on from here; the first continues normal startup.
            if (!IsAlreadyRunning())
            {
                return;
            }

            try
            {
                var runningProcesses = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

                if (runningProcesses.Length <= 0)
                {
                    return;
                }

                var currentProcess = Process.GetCurrentProcess();
                var otherProcess = runningProcesses.FirstOrDefault(process => process.Id != currentProcess.Id);

                if (otherProcess == null)
                {
                    return;
                }

                // Refresh drops cached process data so MainWindowHandle is read anew.
                otherProcess.Refresh();

                var processHWnd = otherProcess.MainWindowHandle;

                if (IsIconic(processHWnd))
                {
                    ShowWindowAsync(processHWnd, SwRestore);
                }

                SetForegroundWindow(processHWnd);
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                // Runs even when the lookup throws or finds no other process, so a duplicate
                // instance always exits.
                Shutdown(1);
            }
        }
    }
}
