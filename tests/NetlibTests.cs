/*
 * Tests NetlibClient messaging between two clients on unique named-pipe endpoints. It covers
 * delivery of objects to the handler registered for their type, raw byte slices, ordered
 * asynchronous sends with their callbacks, the errors for duplicate handlers and unknown
 * endpoints, and what the receiver logs for unhandled, unexpected or malformed input. Log checks
 * subscribe to the shared NetlibLogwrapper only for the length of one action. The last tests run a
 * time server between a master and a slave clock, and check the Unix time conversion under a
 * forced local time zone.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Netlib2;
using Netlib2.Interfaces;
using Netlib2.Timestamps;
using Xunit;

namespace VideoToolset.Tests
{
    [Serializable]
    public class TextMessage : IDisposable
    {
        public string Text;

        public void Dispose()
        {
        }
    }

    [Serializable]
    public class UnexpectedMessage
    {
        /// <summary>
        /// Static and set only by the deserialization callback, so a test can tell whether any
        /// instance was ever rebuilt from data.
        /// </summary>
        public static bool Made;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Made = true;
        }
    }

    public class NetlibTests : IDisposable
    {
        /// <summary>
        /// Queues each incoming object with the endpoint it came from, so tests can take messages
        /// in order of arrival.
        /// </summary>
        private class Collector : INetlibHandler
        {
            public readonly BlockingCollection<Tuple<string, object>> Received = new BlockingCollection<Tuple<string, object>>();

            public void OnIncome(NetlibClient sender, string sourceEndPoint, object value)
            {
                Received.Add(Tuple.Create(sourceEndPoint, value));
            }

            /// <summary>
            /// Returns the next received pair, failing the test if nothing arrives within 5 s.
            /// </summary>
            public Tuple<string, object> Next()
            {
                Assert.True(Received.TryTake(out var item, 5000), "nothing received");
                return item;
            }
        }

        private readonly NetlibClient _a = NewClient();
        private readonly NetlibClient _b = NewClient();
        private readonly Collector _collector = new Collector();

        public NetlibTests()
        {
            // Only _b handles TextMessage, so every test sends from _a to _b.
            _b.AddHandler(typeof(TextMessage), _collector);
        }

        public void Dispose()
        {
            _a.Dispose();
            _b.Dispose();
        }

        internal static NetlibClient NewClient()
        {
            // A Guid in the endpoint name keeps clients made by concurrent tests apart. The method
            // is internal so the logger tests can reuse it.
            return new NetlibClient("test") { LocalEndPoint = "test-" + Guid.NewGuid().ToString("N") };
        }

        [Fact]
        public void ObjectReachesTheHandlerOfItsTypeWithTheSender()
        {
            _a.SendTo(_b.LocalEndPoint, new TextMessage { Text = "hello" });

            var received = _collector.Next();
            Assert.Equal(_a.LocalEndPoint, received.Item1);
            Assert.Equal("hello", ((TextMessage)received.Item2).Text);
        }

        [Fact]
        public void RawDataReachesOnRawDataWithItsGuid()
        {
            var received = new BlockingCollection<Tuple<Guid, byte[]>>();
            _b.OnRawData = (sender, source, guid, data) => received.Add(Tuple.Create(guid, data));
            var id = Guid.NewGuid();

            _a.RemoteEndPoint = _b.LocalEndPoint;
            // Offset 1 and count 3 send only the middle slice of the array, so the receiver should
            // get 2, 3, 4 under the same Guid.
            _a.Send(id, new byte[] { 1, 2, 3, 4, 5 }, 1, 3);

            Assert.True(received.TryTake(out var item, 5000));
            Assert.Equal(id, item.Item1);
            Assert.Equal(new byte[] { 2, 3, 4 }, item.Item2);
        }

        [Fact]
        public void AsyncSendsGoOutInOrderAndReportTheirSending()
        {
            // Three object sends have to be reported. The raw send is tracked apart through its
            // own callback.
            var sent = new CountdownEvent(3);
            var rawSent = new ManualResetEventSlim();
            var rawReceived = new BlockingCollection<byte[]>();
            _a.OnAsyncSent = (sender, obj) => { sent.Signal(); return true; };
            _a.OnRawAsyncSent = (sender, guid) => { rawSent.Set(); return true; };
            _b.OnRawData = (sender, source, guid, data) => rawReceived.Add(data);
            var watch = Stopwatch.StartNew();

            foreach (var text in new[] { "one", "two", "three" })
            {
                _a.SendAsyncTo(_b.LocalEndPoint, new TextMessage { Text = text });
            }
            _a.SendAsyncTo(_b.LocalEndPoint, Guid.NewGuid(), new byte[] { 9 });

            // The three texts are expected in the order they were queued.
            var texts = Enumerable.Range(0, 3).Select(i => ((TextMessage)_collector.Next().Item2).Text).ToArray();
            Assert.Equal(new[] { "one", "two", "three" }, texts);
            Assert.True(sent.Wait(5000));
            Assert.True(rawSent.Wait(5000));
            Assert.True(rawReceived.TryTake(out var raw, 5000));
            Assert.Equal(new byte[] { 9 }, raw);
            // The whole exchange is also expected to finish within 1.5 s.
            Assert.True(watch.ElapsedMilliseconds < 1500, $"took {watch.ElapsedMilliseconds} ms");
        }

        [Fact]
        public void SecondHandlerForOneTypeThrows()
        {
            // Only one handler may be registered per type.
            Assert.Throws<NetlibException>(() => _b.AddHandler(typeof(TextMessage), new Collector()));
        }

        [Fact]
        public void UnknownEndpointThrows()
        {
            // Sending to an endpoint no client listens on is expected to throw NetlibException.
            Assert.Throws<NetlibException>(() => _a.SendTo("test-nobody-" + Guid.NewGuid().ToString("N"), new TextMessage()));
        }

        /// <summary>
        /// Runs the action and fails unless a Netlib log line containing the text appears within 5
        /// s. The handler is removed in finally so it never stays attached to the shared log
        /// instance after the test.
        /// </summary>
        private static void AssertNetlibLogs(string text, Action action)
        {
            var lines = new BlockingCollection<string>();
            NetlibLogwrapper.DelegateOnLogLine log = (s, p) => lines.Add(string.Format(s, p));
            NetlibLogwrapper.Instance().OnLogLine += log;
            try
            {
                action();
                Assert.Contains(lines.GetConsumingEnumerable(new CancellationTokenSource(5000).Token), line => line.Contains(text));
            }
            finally
            {
                NetlibLogwrapper.Instance().OnLogLine -= log;
            }
        }

        [Fact]
        public void ObjectWithoutHandlerIsLoggedAndDropped()
        {
            _b.RemoveHandler(typeof(TextMessage));

            // After its handler is removed, the type is no longer accepted, and the receiver logs
            // the missing handler with the type name in lower case.
            AssertNetlibLogs("Handler for textmessage was not found", () => _a.SendTo(_b.LocalEndPoint, new TextMessage()));
        }

        [Fact]
        public void ObjectOfATypeNoHandlerWasAddedForIsRefusedUnmade()
        {
            // A type that was never registered is refused before it is deserialized, so the
            // callback never runs and Made stays false.
            AssertNetlibLogs("UnexpectedMessage' is not expected", () => _a.SendTo(_b.LocalEndPoint, new UnexpectedMessage()));
            Assert.False(UnexpectedMessage.Made);
        }

        [Fact]
        public void BadPacketIsRefusedAndTheEndpointGoesOnListening()
        {
            // The declared length (100) is not the length of what follows the Guid.
            var packet = new byte[24];
            // The length 100 goes in the first four bytes, and the rest of the array stays zero.
            BitConverter.GetBytes(100u).CopyTo(packet, 0);

            AssertNetlibLogs("packet length not equal to its content length", () =>
            {
                // The test writes straight to _b's named pipe, bypassing NetlibClient, so the
                // malformed packet reaches the receiver as it is.
                using (var pipe = new NamedPipeClientStream(".", _b.LocalEndPoint, PipeDirection.InOut))
                {
                    pipe.Connect(1000);
                    var writer = new BinaryWriter(pipe);
                    // The packet is framed by hand as a sender name, a length and then the bytes.
                    writer.Write("intruder");
                    writer.Write(packet.Length);
                    writer.Write(packet);
                    writer.Flush();
                    // The receiver is expected to answer the refused packet with the single byte
                    // 1.
                    Assert.Equal(1, pipe.ReadByte());
                }
            });

            // A normal message sent afterwards must still arrive, proving the endpoint survived
            // the bad packet.
            _a.SendTo(_b.LocalEndPoint, new TextMessage { Text = "after" });
            Assert.Equal("after", ((TextMessage)_collector.Next().Item2).Text);
        }

        [Fact]
        public void SlaveClockFollowsTheMasterThroughTheTimeServer()
        {
            var serverEndPoint = "test-time-" + Guid.NewGuid().ToString("N");
            var masterClock = new NetlibMasterTime();
            // The master clock is corrected to an hour behind real time, so the slave can only
            // match it by taking the master's time through the server.
            masterClock.ApplyCorrection(DateTime.Now.AddHours(-1), true);
            var slaveClock = new NetlibMasterTime();
            _a.RemoteEndPoint = serverEndPoint;
            // Both clients address the time server, and the server is told that _a carries the
            // master clock.
            _b.RemoteEndPoint = serverEndPoint;

            var syncs = new CountdownEvent(2);

            using (new NetlibTimeServer.NetlibTimeServer(serverEndPoint, _a.LocalEndPoint))
            using (new NetlibMasterTimeCorrectionClient(_a, masterClock))
            using (new NetlibMasterTimeCorrectionClient(_b, slaveClock) { SyncCallback = (c, i, ic, o, r) => syncs.Signal() })
            {
                // Blocks until the slave clock is marked valid.
                slaveClock.WaitUntilValid(new ManualResetEvent(false));
                Assert.True(slaveClock.IsValid);

                // The first exchange warms up the transport; the second is measured evenly.
                Assert.True(syncs.Wait(10000));
                // After two syncs the two clocks' SyncTimestamp values are expected to differ by
                // no more than 50000.
                Assert.InRange(slaveClock.SyncTimestamp - masterClock.SyncTimestamp, -50000, 50000);
            }
        }
    }

    /// <summary>
    /// The TZ variable is process-wide, so this collection is kept from running alongside any
    /// other.
    /// </summary>
    [CollectionDefinition("Local time zone", DisableParallelization = true)]
    public class LocalTimeZoneCollection
    {
    }

    [Collection("Local time zone")]
    public class MasterTimeZoneTests
    {
        [Fact]
        public void UnixTimeOfALocalSummerDateIsItsUtcTime()
        {
            // The current TZ value is kept so it can be restored afterwards.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            // Cleared caches make TimeZoneInfo read the local zone again from the new TZ value.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // 12:00 in Berlin on 1 July 2026 is 10:00 UTC; in 1970 Berlin was an hour ahead, not two.
                var summerNoon = new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Local);
                // 2026-07-01 is 20635 days after 1970-01-01, and 20635 × 86400 + 10 × 3600 =
                // 1782900000.
                Assert.Equal(1782900000, NetlibMasterTime.DateTimeToTimestamp(summerNoon));
                Assert.Equal(summerNoon, NetlibMasterTime.TimestampToDateTime(1782900000));
            }
            finally
            {
                // Restoring in finally puts the zone back even when an assertion fails.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
