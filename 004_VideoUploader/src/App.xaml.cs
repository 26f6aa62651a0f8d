/*
 * Keeps a single copy of the application running. At startup it takes a machine-wide named mutex.
 * If another process created that mutex first, this copy finds that process by name, restores its
 * main window if minimized and brings it forward, then exits with code 1. The static paths point
 * to working folders next to the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Linq;
using System.Threading;

namespace VideoUploader
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
        private const int SwRestore = 9;

        /// <summary>
        /// Задать приложению единственное отображение значка в процессах
        /// </summary>

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint hWnd);

        private const string AppId = "9a4fc8dc-3e25-11e8-a6d8-089e010b9c6e";
        private static Mutex _appLockMutex;

        public static string AppRootPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";
        public static string TasksPath = AppRootPath + "upload_tasks\\";
        public static string BinPath = AppRootPath + "curl\\";
        public static string CurlBinary = "";
        public static string CurlBinaryEx = BinPath + "curl.exe";

        private static bool IsAlreadyRunning()
        {
            bool createdNew;
            // The Global\ prefix makes the name visible across all sessions. The handle stays open
            // in the static field, so the named mutex exists while this process runs and a later
            // start sees createdNew as false.
            _appLockMutex = new Mutex(true, @"Global\" + AppId, out createdNew);
            if (createdNew)
            {
                _appLockMutex.ReleaseMutex();
            }
            return !createdNew;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (IsAlreadyRunning())
            {
                try
                {
                    var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                    if (processes.Length > 0)
                    {
                        Process currentProcess = Process.GetCurrentProcess();
                        var runningProcess = processes.FirstOrDefault(process => process.Id != currentProcess.Id);
                        if (runningProcess != null)
                        {
                            // Refresh drops cached process data, so MainWindowHandle reflects the
                            // window that exists now.
                            runningProcess.Refresh();
                            var foregroundWindow = runningProcess.MainWindowHandle;

                            // If iconic, we need to restore the window first
                            if (IsIconic(foregroundWindow))
                                ShowWindowAsync(foregroundWindow, SwRestore);

                            SetForegroundWindow(foregroundWindow);
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Any failure while activating the other window is ignored, so the second copy
                // still shuts down.
                Shutdown(1);
            }
        }
    }
}
