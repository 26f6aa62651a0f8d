/*
 * Tests the logger and the LogListener. Log lines are written through the _Log extension, and
 * WaitForLogLines polls the log file for them. The nested Module class stands in for a watched
 * program on its own NetlibClient: it announces itself with a LogChunk and answers LogPing pings
 * while Answering is set. The tests use it to check which events the listener raises for chunks,
 * quits, silent modules and shutdown messages. Each test gets its own listener endpoint, created
 * in the constructor and disposed afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LoggerLib;
using Netlib2;
using Netlib2.Interfaces;
using RempackLib;
using Xunit;

namespace VideoToolset.Tests
{
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// A watched program: answers pings with a pong and its process id while Answering.
        /// </summary>
        private class Module : INetlibHandler, IDisposable
        {
            /// <summary>
            /// A client with its own unique endpoint, made by the Netlib tests' helper.
            /// </summary>
            public readonly NetlibClient Client = NetlibTests.NewClient();
            /// <summary>
            /// Every ping message text this module receives, in order of arrival.
            /// </summary>
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
            /// <summary>
            /// Volatile because it is cleared on the test thread while pings are handled on the
            /// client's side.
            /// </summary>
            public volatile bool Answering = true;
            private readonly int _processId;

            public Module(int processId)
            {
                _processId = processId;
                // The module registers for LogPing only, so OnIncome can always cast its value to
                // LogPing.
                Client.AddHandler(typeof(LogPing), this);
            }

            public void OnIncome(NetlibClient sender, string sourceEndPoint, object value)
            {
                var message = ((LogPing)value).Message;
                // Only pings are answered, and only while Answering is set. Every message,
                // answered or not, is still recorded below.
                if (message == "ping" && Answering)
                {
                    sender.SendTo(sourceEndPoint, new LogPing { Message = "pong", ProcessId = _processId });
                }

                Received.Add(message);
            }

            public void WaitForPing()
            {
                // Consumes received messages until the first ping arrives. The 5 s token cancels
                // the wait and fails the test if no ping comes.
                Assert.Contains("ping", Received.GetConsumingEnumerable(new CancellationTokenSource(5000).Token));
                // The pause leaves time for the pong to reach the listener before the caller goes
                // on.
                Thread.Sleep(200);
            }

            public void Dispose()
            {
                Client.Dispose();
            }
        }

        /// <summary>
        /// A new endpoint for each test, so the listeners of different tests never share a name.
        /// </summary>
        private readonly string _endPoint = "test-log-" + Guid.NewGuid().ToString("N");
        private readonly LogListener _listener;
        private readonly int _ownProcessId = Process.GetCurrentProcess().Id;

        public LoggerTests()
        {
            _listener = new LogListener(_endPoint);
        }

        public void Dispose()
        {
            _listener.Dispose();
        }

        private static string[] WaitForLogLines(string text, int count)
        {
            var process = Process.GetCurrentProcess();
            // LoggerCore's own naming of the log file.
            var path = Path.GetDirectoryName(process.MainModule.FileName) + "\\" + process.ProcessName + ".log";
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // The logger is flushed before each read so that pending lines reach the file.
                LoggerCorewrap.Flush();
                // FileShare.ReadWrite lets the file be read while the logger still holds it open
                // for writing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    var lines = reader.ReadToEnd().Split('\n').Where(line => line.Contains(text)).ToArray();
                    // Returns once enough matching lines are found, or after 10 s with whatever
                    // was found, so the caller's assertions report the shortfall.
                    if (lines.Length >= count || watch.ElapsedMilliseconds > 10000)
                    {
                        return lines;
                    }
                }

                Thread.Sleep(100);
            }
        }

        [Fact]
        public void LogLinesReachTheFileWithTheirPrefixAndRepeatsAreCollapsed()
        {
            var id = Guid.NewGuid().ToString("N");
            // Three identical lines followed by a different one are expected to give three file
            // lines: the first line in full, then one line marked (2) for the two repeats, then
            // the new line.
            for (var i = 0; i < 3; i++)
            {
                "repeated {0}"._Log(id);
            }
            "after {0}"._Log(id);

            var lines = WaitForLogLines(id, 3);

            Assert.Equal(3, lines.Length);
            // A full line starts with the bracketed time, a number in braces, and the namespace,
            // class and method that logged it.
            Assert.Matches(@"^\[\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3}\] - \{\d+\} - .+\.LoggerTests\.LogLinesReachTheFileWithTheirPrefixAndRepeatsAreCollapsed: repeated " + id, lines[0]);
            Assert.Contains("] - (2) - {", lines[1]);
            // Splitting on '\n' leaves a trailing '\r' from CRLF line ends, so it is trimmed
            // before the check.
            Assert.EndsWith("repeated " + id, lines[1].TrimEnd('\r'));
            Assert.EndsWith("after " + id, lines[2].TrimEnd('\r'));
        }

        [Fact]
        public void ChunksReachOnLogLineAndTheLogAndQuitIsReported()
        {
            var lines = new BlockingCollection<string>();
            var quits = new BlockingCollection<int>();
            _listener.OnLogLine = lines.Add;
            _listener.OnModuleQuit += quits.Add;
            var id = Guid.NewGuid().ToString("N");

            using (var module = new Module(_ownProcessId))
            {
                // The chunk's MethodType and MethodName are expected to appear in the file as the
                // caller prefix, while OnLogLine receives only the message.
                module.Client.SendTo(_endPoint, new LogChunk { Message = "chunk " + id, MethodType = "Module.Type", MethodName = "Method" });
                Assert.True(lines.TryTake(out var line, 5000));
                Assert.Equal("chunk " + id, line);
                Assert.Contains("Module.Type.Method: chunk " + id, WaitForLogLines(id, 1).Single());

                // A "quit" ping makes the listener raise OnModuleQuit with the process id carried
                // in the ping.
                module.Client.SendTo(_endPoint, new LogPing { Message = "quit", ProcessId = 4242 });
                Assert.True(quits.TryTake(out var quit, 5000));
                Assert.Equal(4242, quit);
            }
        }

        [Fact]
        public void SilentModuleIsReportedHungWhileItsProcessRunsAndCrashedOnceItEnded()
        {
            var hung = new BlockingCollection<int>();
            var crashed = new BlockingCollection<int>();
            _listener.OnModuleHang += hung.Add;
            _listener.OnModuleCrashed += crashed.Add;
            // The child process has exited before the modules are made, so its id names a process
            // that has ended.
            var child = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true });
            child.WaitForExit();

            using (var alive = new Module(_ownProcessId))
            using (var ended = new Module(child.Id))
            using (var answering = new Module(_ownProcessId))
            {
                foreach (var module in new[] { alive, ended, answering })
                {
                    // Each module announces itself with a chunk and then waits for the listener's
                    // first ping, so all three modules are being watched before any of them falls
                    // silent.
                    module.Client.SendTo(_endPoint, new LogChunk { Message = "hello" });
                    module.WaitForPing();
                }
                // From here on, only the third module answers pings.
                alive.Answering = false;
                ended.Answering = false;

                // The silent module whose process still runs is expected to be reported hung.
                Assert.True(hung.TryTake(out var hungId, 10000));
                Assert.Equal(_ownProcessId, hungId);
                // The silent module whose process has ended is expected to be reported crashed.
                Assert.True(crashed.TryTake(out var crashedId, 5000));
                Assert.Equal(child.Id, crashedId);
                Thread.Sleep(1500);
                // No further hang reports are expected for the silent module.
                Assert.Empty(hung);
                // WaitForPing consumed the first ping, so this counts at least four later pings,
                // showing the answering module went on being pinged.
                Assert.True(answering.Received.Count(message => message == "ping") >= 4, "the answering module was not kept");
            }
        }

        [Fact]
        public void ShutdownReachesOnlyTheModulesOfThatProcess()
        {
            using (var own = new Module(_ownProcessId))
            using (var other = new Module(_ownProcessId + 100000))
            {
                foreach (var module in new[] { own, other })
                {
                    module.Client.SendTo(_endPoint, new LogChunk { Message = "hello" });
                    module.WaitForPing();
                }

                // The shutdown message is addressed by process id, so it should reach only the
                // module that carries the test's own id.
                _listener.SendProcessShutdownMessage(_ownProcessId);

                Assert.Contains("shutdown", own.Received.GetConsumingEnumerable(new CancellationTokenSource(5000).Token));
                Thread.Sleep(500);
                Assert.DoesNotContain("shutdown", other.Received);
            }
        }
    }
}
