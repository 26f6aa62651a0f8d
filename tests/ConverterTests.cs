/*
 * Exercises the converter's helpers and the updater. ProcessService.RunProgramAsync is run against
 * small shell programs to check the exit code, the split between standard output and error lines,
 * cancellation and a program that cannot start. TaskToExecuteFactory is fed task files whose names
 * carry markers, and ItemConfig is filled step by step to see when it becomes valid and how its
 * labels are built. UpdaterCore is pointed at a closed port and then at a live HTTP listener
 * through the shared settings.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ConfigLib;
using VideoConverter;
using Xunit;

namespace VideoToolset.Tests
{
    public class ConverterTests
    {
        [Fact]
        public async Task ProgramGivesItsExitCodeAndOutputLines()
        {
            var lines = new ConcurrentQueue<Tuple<string, bool>>();

            // The shell prints one line to each stream and exits with 3; the callback's flag is
            // expected true only for the standard error line.
            var code = await ProcessService.RunProgramAsync("sh", "-c \"echo out; echo err >&2; exit 3\"", Path.GetTempPath(),
                default, (line, isError) => lines.Enqueue(Tuple.Create(line, isError)));

            Assert.Equal(3, code);
            Assert.Contains(Tuple.Create("out", false), lines);
            Assert.Contains(Tuple.Create("err", true), lines);
        }

        [Fact]
        public async Task CancelledProgramIsEndedAndGivesNull()
        {
            var lines = new BlockingCollection<string>();
            var cancel = new CancellationTokenSource();

            // The shell prints its own id, and exec then replaces the shell with sleep under that
            // same id, so the first line is the id of the process that has to be ended. Null lines
            // are dropped so they never reach the collection.
            var run = ProcessService.RunProgramAsync("sh", "-c \"echo $$; exec sleep 30\"", Path.GetTempPath(), cancel.Token,
                (line, isError) => { if (line != null) lines.Add(line); });
            // The test waits for the id before cancelling, so the cancellation reaches a program
            // that is already running.
            Assert.True(lines.TryTake(out var pid, 5000));
            cancel.Cancel();

            // A cancelled run completes with null rather than an exit code, and it reports the
            // cancellation message through the line callback.
            Assert.Null(await run);
            Assert.Contains("Отмена выполнения процесса", lines);
            // The end of the process is polled for up to 5 s.
            Assert.True(SpinWait.SpinUntil(() => Ended(int.Parse(pid)), 5000), "the program still runs");
        }

        /// <summary>
        /// Reports whether the process with the given id has ended, counting an id that no longer
        /// names any process as ended.
        /// </summary>
        private static bool Ended(int processId)
        {
            try
            {
                return Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id.
                return true;
            }
        }

        [Fact]
        public async Task ProgramThatCannotStartGivesNullAndTheReason()
        {
            var lines = new ConcurrentQueue<string>();

            // The path names a program that does not exist, and the working directory is left
            // null.
            var code = await ProcessService.RunProgramAsync(Path.Combine(Path.GetTempPath(), "no-such-ffmpeg"), "-i x", null,
                default, (line, isError) => lines.Enqueue(line));

            Assert.Null(code);
            // The reason is given as a line that starts with the message about being unable to
            // start the process.
            Assert.Contains(lines, line => line.StartsWith("Не могу запустить процесс"));
        }

        [Fact]
        public void TaskFilesMarkedLrOrCtAreLongRunning()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Only the first two names carry the lr or ct marker, and only those two are expected
            // to give long-running tasks.
            var names = new[] { "0.__0_lr.cmd", "0.0000000060__1ct.cmd", "0.0000000000_1.cmd", "0.x0.cmd" };
            foreach (var name in names)
            {
                // Each file holds "-i " plus its own name, so the Payload of a task can be matched
                // to the file it came from.
                File.WriteAllText(Path.Combine(folder, name), "-i " + name);
            }

            var tasks = names.Select(name => TaskToExecuteFactory.Create(Path.Combine(folder, name))).ToArray();

            Assert.Equal(new[] { true, true, false, false }, tasks.Select(task => task.LongRunning));
            Assert.Equal("-i 0.x0.cmd", tasks[3].Payload);
            // An empty path is expected to throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => TaskToExecuteFactory.Create(""));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ItemConfigIsValidOnlyWhenComplete()
        {
            // With only the point and the auditory set, the config is invalid and has no
            // timestamp, yet the Gid is already built.
            var config = new ItemConfig { ppe = "12", auditory = "3" };
            Assert.False(config.IsValid());
            Assert.Equal("", config.GetTimeStamp());
            // Both numbers are padded to four digits, and the camera index 0 is shown as 1.
            Assert.Equal("ППЭ 0012 Аудитория 0003 Камера 1", config.GetGid());
            // A config with nothing set gives an empty Gid.
            Assert.Equal("", new ItemConfig().GetGid());

            config.date = new DateTime(2024, 5, 20);
            config.time = new TimeSpan(10, 30, 0);
            config.camera = 2;

            Assert.True(config.IsValid());
            // The timestamp starts with a space so that it can be appended directly to the Gid.
            // Camera 2 is shown as 3 in the Id.
            Assert.Equal(" 2024-05-20 10:30", config.GetTimeStamp());
            Assert.Equal("ППЭ 0012 Аудитория 0003 Камера 3 2024-05-20 10:30", config.GetId());
            // The copy keeps every other field, so clearing the auditory alone makes it invalid.
            Assert.False(new ItemConfig(config) { auditory = "" }.IsValid());
        }
    }

    /// <summary>
    /// This class writes UpdateServerUrl into the shared settings, so it belongs to the Settings
    /// collection.
    /// </summary>
    [Collection("Settings")]
    public class UpdaterTests
    {
        [Fact]
        public void ServerThatAnswersIsReachedAndOneThatDoesNotIsNot()
        {
            // Binding to port 0 gets a free port from the system, and stopping the listener leaves
            // nothing answering there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            ConfigCorewrap._CfgSet("UpdateServerUrl", address);
            var unreached = new Updater.UpdaterCore();
            // The pause gives the updater time to try the address and fail before the flag is
            // checked.
            Thread.Sleep(1000);
            Assert.True(unreached.IsUnableToConnect);

            using (var server = new HttpListener())
            {
                server.Prefixes.Add(address);
                server.Start();
                // The listener answers one request with an empty response and then closes it.
                server.BeginGetContext(result => server.EndGetContext(result).Response.Close(), null);

                var reached = new Updater.UpdaterCore();
                // Once a server answers, the flag is expected to clear within 5 s.
                Assert.True(SpinWait.SpinUntil(() => !reached.IsUnableToConnect, 5000));
            }
        }
    }
}
