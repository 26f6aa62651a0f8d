// Netlib2 in short: two clients exchange an object and raw bytes made of the command line, then a
// slave clock follows a master clock, five minutes ahead, through the time-server stand-in.
using System;
using System.Text;
using System.Threading;
using Netlib2;
using Netlib2.Interfaces;
using Netlib2.Timestamps;

namespace NetlibExample
{
    [Serializable]
    public class Greeting
    {
        public String Text;
    }

    public class Program : INetlibHandler
    {
        /// <summary>
        /// Bob registers this handler for Greeting alone, so the cast expects a Greeting; sender is
        /// the receiving client.
        /// </summary>
        public void OnIncome(NetlibClient sender, String sourceEndPoint, Object value)
        {
            Console.WriteLine("{0} received from {1}: Greeting '{2}'", sender.LocalEndPoint, sourceEndPoint, ((Greeting)value).Text);
        }

        public static void Main(String[] args)
        {
            // The command-line words joined by spaces, so the args "hi" and "there" give "hi
            // there"; no args give "hello".
            String text = args.Length > 0 ? String.Join(" ", args) : "hello";
            // Sends Netlib2's own log lines, a format plus its values, to the console, so send and
            // listen errors are visible.
            NetlibLogwrapper.Instance().OnLogLine += (format, values) => Console.WriteLine(format, values);

            using (NetlibClient alice = new NetlibClient("alice") { LocalEndPoint = "example-alice" })
            using (NetlibClient bob = new NetlibClient("bob") { LocalEndPoint = "example-bob" })
            {
                bob.AddHandler(typeof(Greeting), new Program());
                // Raw buffers skip the handlers and arrive here with the type guid the sender
                // chose.
                bob.OnRawData = (sender, source, guid, data) =>
                    Console.WriteLine("{0} received from {1}: {2} bytes '{3}' of type {4}", sender.LocalEndPoint, source, data.Length, Encoding.UTF8.GetString(data), guid);

                alice.SendTo(bob.LocalEndPoint, new Greeting { Text = text });
                // A fresh guid as buffer type: bob prints it back, showing that the guid travels
                // with the bytes.
                alice.SendTo(bob.LocalEndPoint, Guid.NewGuid(), Encoding.UTF8.GetBytes(text));

                NetlibMasterTime master = new NetlibMasterTime();
                // The master clock runs five minutes ahead of local time, so a synced slave should
                // also end up about five minutes ahead.
                master.ApplyCorrection(DateTime.Now.AddMinutes(5), true);
                NetlibMasterTime slave = new NetlibMasterTime();
                // Both correction clients talk to the time server, which relays between the slave
                // and alice as master.
                alice.RemoteEndPoint = bob.RemoteEndPoint = "example-time";
                // Two slave corrections end the wait in Main.
                CountdownEvent syncs = new CountdownEvent(2);

                // A slave's Packet1 is relayed to alice, and alice's Packet3 goes back to that
                // slave; alice's own Packet1 is dropped.
                using (new NetlibTimeServer.NetlibTimeServer("example-time", alice.LocalEndPoint))
                using (new NetlibMasterTimeCorrectionClient(alice, master))
                using (new NetlibMasterTimeCorrectionClient(bob, slave)
                {
                    SyncCallback = (current, income, corrected, offset, roundtrip) =>
                    {
                        Console.WriteLine("slave clock corrected by {0} us (roundtrip {1} us)", offset, roundtrip);
                        syncs.Signal();
                    }
                })
                {
                    // Waits for two syncs or ten seconds, whichever comes first; the clocks are
                    // printed either way.
                    syncs.Wait(10000);
                    Console.WriteLine("master {0:HH:mm:ss.fff}, slave {1:HH:mm:ss.fff}, slave - master = {2} us",
                        master.SyncDateTime, slave.SyncDateTime, slave.SyncTimestamp - master.SyncTimestamp);
                }
            }
        }
    }
}
