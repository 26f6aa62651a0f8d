// LoggerLib in short: lines logged with _Log, and a LogListener watching a module that sends the
// command line's words as log lines, is told to shut down and says it quits.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LoggerLib;
using Netlib2;
using Netlib2.Interfaces;
using RempackLib;

namespace LoggerExample
{
    /// <summary>
    /// The watched module: answers pings with its process id, and quits when told to shut down.
    /// </summary>
    public class Module : INetlibHandler
    {
        private readonly ManualResetEvent _quit = new ManualResetEvent(false);

        public void OnIncome(NetlibClient sender, string sourceEndPoint, object value)
        {
            var message = ((LogPing)value).Message;
            var processId = Process.GetCurrentProcess().Id;
            Console.WriteLine("module received '{0}'", message);
            if (message == "ping")
            {
                sender.SendTo(sourceEndPoint, new LogPing { Message = "pong", ProcessId = processId });
            }
            else if (message == "shutdown")
            {
                sender.SendTo(sourceEndPoint, new LogPing { Message = "quit", ProcessId = processId });
                _quit.Set();
            }
        }

        public static void Main(string[] args)
        {
            "Example started with {0} line(s) to send"._Log(args.Length);

            using (var listener = new LogListener("example-logger"))
            using (var client = new NetlibClient("module") { LocalEndPoint = "example-module" })
            {
                listener.OnLogLine = line => Console.WriteLine("OnLogLine: {0}", line);
                listener.OnModuleQuit += processId => Console.WriteLine("OnModuleQuit: {0}", processId);
                listener.OnModuleHang += processId => Console.WriteLine("OnModuleHang: {0}", processId);
                listener.OnModuleCrashed += processId => Console.WriteLine("OnModuleCrashed: {0}", processId);

                var module = new Module();
                client.AddHandler(typeof(LogPing), module);
                foreach (var line in args.Length > 0 ? args : new[] { "hello from the module" })
                {
                    client.SendTo("example-logger", new LogChunk { Message = line, MethodType = "LoggerExample.Module", MethodName = "Main" });
                }

                // The listener pings the module and learns its process id from the pong.
                Thread.Sleep(1500);
                listener.SendProcessShutdownMessage(Process.GetCurrentProcess().Id);
                module._quit.WaitOne(5000);
                Thread.Sleep(500);
            }

            var process = Process.GetCurrentProcess();
            Console.WriteLine("Log file: {0}", Path.GetDirectoryName(process.MainModule.FileName) + "\\" + process.ProcessName + ".log");
            LoggerCorewrap.Dispose();
        }
    }
}
