/*
 * Runs the uploader's TaskWorker against an UploadService on a free local port, over a temporary
 * tree of camera and recording folders. The constructor loads the settings the program ships with
 * and builds one well-named recording folder of three segments plus a stray text file. Upload
 * drives a single worker through prepare, start, finish and stop, then returns the status recorded
 * for that folder. The tests check that every segment is sent once, the outcome of a wrong
 * password, deleting only the uploaded segments, stopping early, and which folder names
 * EnumerateDirectories accepts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ConfigLib;
using VideoUploader;
using Xunit;

namespace VideoToolset.Tests
{
    /// <summary>
    /// The constructor writes the shipped settings into the shared settings, so the class belongs
    /// to the Settings collection.
    /// </summary>
    [Collection("Settings")]
    public class UploaderTests : IDisposable
    {
        private const string Login = "operator";
        private const string Password = "secret";

        /// <summary>
        /// A fresh root for each test, deleted in Dispose together with everything under it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "uploader-" + Guid.NewGuid().ToString("N"));
        private readonly string _folder;
        private readonly int _port = FreePort();
        private readonly UploadService.UploadService _service;
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        private readonly TaskWorker _worker = new TaskWorker();

        public UploaderTests()
        {
            // The settings the program ships with, as it reads them.
            foreach (var pair in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "VideoUploader.cfg")).Select(line => line.Split('=', 2)))
            {
                ConfigCorewrap._CfgSet(pair[0], pair[1]);
            }

            // Under the expected naming, this folder parses as region 5, point 1234, auditory
            // 0012, camera 3 and a UTC offset of 3, as the enumeration test checks.
            _folder = MakeFolder("P05-K1234-A0012-H03", "2024-10-31-09-48-UTC+03", 3);
            // A file without the .spif extension, used to check that it is never uploaded or
            // deleted.
            File.WriteAllText(Path.Combine(_folder, "notes.txt"), "not a segment");
            _service = new UploadService.UploadService(_port, Login, Password);
        }

        public void Dispose()
        {
            _service.Dispose();
            Directory.Delete(_root, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back before the listener is
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string MakeFolder(string camera, string recording, int segments)
        {
            var folder = Path.Combine(_root, camera, recording);
            Directory.CreateDirectory(folder);
            for (var i = 0; i < segments; i++)
            {
                // Segment names are spaced 60 apart. Each file is 1000 + i bytes with its own byte
                // pattern, so no two files have equal contents.
                File.WriteAllBytes(Path.Combine(folder, $"{1730357280 + 60 * i}.spif"), Enumerable.Range(0, 1000 + i).Select(b => (byte)(b * (i + 7))).ToArray());
            }

            return folder;
        }

        private ActionTypes Upload(string password, bool removeFiles, out string message)
        {
            // One worker for every run, as MainWindow has.
            var finished = new ManualResetEventSlim();
            // The callbacks and the flag are set again on every call because the same worker is
            // reused across runs.
            _worker.OnFinishProcessing = finished.Set;
            _worker.ExLog = _log.Enqueue;
            _worker.RemoveFiles = removeFiles;
            // The worker is prepared with every recording folder found under the root.
            _worker.PrepareUploadTasks(UploadTaskBuilder.EnumerateDirectories(_root), $"http://127.0.0.1:{_port}", Login, password, UploadTaskBuilder.ExamType.Gia11);
            _worker.Start();

            // Waits up to 60 s for the worker to report that processing has finished.
            Assert.True(finished.Wait(60000), "the upload did not finish");
            _worker.Stop();
            // The status is read for the main folder, together with the message recorded for it.
            return _worker.GetTaskStatus(_folder, out message);
        }

        [Fact]
        public void UploadSendsEveryFileOnceAndEndsDone()
        {
            var files = Directory.GetFiles(_folder, "*.spif");

            Assert.Equal(ActionTypes.Done, Upload(Password, false, out _));

            Assert.Equal(files.Length, _service.Received.Count);
            foreach (var file in files)
            {
                // Each file has to appear once, under a key ending in "/" plus its name without
                // extension, with the same bytes.
                Assert.Contains(_service.Received, pair => pair.Key.EndsWith("/" + Path.GetFileNameWithoutExtension(file)) && pair.Value.SequenceEqual(File.ReadAllBytes(file)));
            }

            _log.Clear();
            // A second run over the same folder must send nothing again: no "Upload " lines are
            // logged, and the files stay because removal is off.
            Assert.Equal(ActionTypes.Done, Upload(Password, false, out _));
            Assert.DoesNotContain(_log, line => line.StartsWith("Upload "));
            Assert.Equal(files.Length, Directory.GetFiles(_folder, "*.spif").Length);
        }

        [Fact]
        public void WrongPasswordFailsWithTheServiceMessageAndKeepsTheFiles()
        {
            // File removal is on here, so the unchanged count below shows that a failed upload
            // deletes nothing.
            Assert.Equal(ActionTypes.Error, Upload("wrong", true, out var message));

            // The error message is expected to be the service's own text, passed through
            // unchanged.
            Assert.Equal("Неверный логин или пароль", message);
            Assert.Empty(_service.Received);
            Assert.Equal(3, Directory.GetFiles(_folder, "*.spif").Length);
        }

        [Fact]
        public void RemoveFilesDeletesOnlyTheUploadedSegments()
        {
            Assert.Equal(ActionTypes.Done, Upload(Password, true, out _));

            Assert.Equal(3, _service.Received.Count);
            // Only notes.txt is left, since only the .spif segments are removed.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(_folder).Select(Path.GetFileName));
        }

        [Fact]
        public void StopEndsTheUploadWithoutFinishing()
        {
            var finished = new ManualResetEventSlim();
            _worker.OnFinishProcessing = finished.Set;
            _worker.PrepareUploadTasks(UploadTaskBuilder.EnumerateDirectories(_root), $"http://127.0.0.1:{_port}", Login, Password, UploadTaskBuilder.ExamType.Gia11);

            _worker.Start();
            // Stopping straight after starting must keep the finish callback from running.
            _worker.Stop();

            Assert.False(finished.Wait(500));
            // At most one file is allowed to reach the server, since one upload may already be
            // under way when Stop is called.
            Assert.True(_service.Received.Count <= 1);
        }

        [Fact]
        public void EnumerateDirectoriesTakesOnlyWellNamedFoldersWithSegments()
        {
            // A negative UTC offset is accepted and parsed as -5.
            MakeFolder("P05-K1234-A0012-H03", "2024-11-01-10-00-UTC-05", 1);
            // A camera folder without the H part is expected to be skipped.
            MakeFolder("P05-K1234-A0012", "2024-10-31-09-48-UTC+03", 1);
            // A recording name without hours and minutes is expected to be skipped.
            MakeFolder("P05-K1234-A0012-H03", "2024-10-31-UTC+03", 1);
            // A well-named folder with no segments is expected to be skipped.
            MakeFolder("P05-K1234-A0012-H04", "2024-10-31-09-48-UTC+03", 0);

            // Ordering by path puts the original folder (2024-10-31) before the new one
            // (2024-11-01).
            var found = UploadTaskBuilder.EnumerateDirectories(_root).OrderBy(info => info.FullPath).ToArray();

            Assert.Equal(2, found.Length);
            Assert.Equal(_folder, found[0].FullPath);
            Assert.Equal((5, "1234", "0012", 3, 3), (found[0].RegionId, found[0].PointId, found[0].AuditoryNumber, found[0].CameraNumber, found[0].Timezone));
            Assert.Equal(-5, found[1].Timezone);
            Assert.Equal(new DateTime(2024, 10, 31, 9, 48, 0), found[0].FilesTimestampFrom);
            // Given a recording folder itself, EnumerateDirectories is expected to return just
            // that folder.
            Assert.Single(UploadTaskBuilder.EnumerateDirectories(_folder));
            // Parsing a path whose camera folder lacks the H part is expected to throw.
            Assert.ThrowsAny<Exception>(() => new FolderInfo().Parse(Path.Combine(_root, "P05-K1234-A0012", "2024-10-31-09-48-UTC+03")));
        }
    }
}
