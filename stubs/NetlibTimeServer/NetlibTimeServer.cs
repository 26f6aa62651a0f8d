// Stand-in for the time server that NetlibMasterTimeCorrectionClient talks to (the real server is
// not part of this code): a NetlibClient at its own endpoint that relays NetlibTimeSyncPacket
// between the slaves and one master clock.
//   slave's Packet1  -> master, as Packet2 with T3 = T1 (the slave's endpoint is kept by T1)
//   master's Packet3 -> the slave whose T1 it carries, as Packet2
//   master's Packet1 -> dropped
using System;
using System.Collections.Concurrent;
using Netlib2;
using Netlib2.Interfaces;
using Netlib2.Timestamps;

namespace NetlibTimeServer
{
    public class NetlibTimeServer : INetlibHandler, IDisposable
    {
        private readonly NetlibClient _client = new NetlibClient("TimeServer");
        private readonly String _masterEndPoint;
        private readonly ConcurrentDictionary<Int64, String> _waitingSlaves = new ConcurrentDictionary<Int64, String>();

        public NetlibTimeServer(String endPoint, String masterEndPoint)
        {
            _masterEndPoint = masterEndPoint;
            _client.LocalEndPoint = endPoint;
            _client.AddHandler(typeof(NetlibTimeSyncPacket), this);
        }

        public void OnIncome(NetlibClient sender, String sourceEndPoint, Object value)
        {
            NetlibTimeSyncPacket packet = (NetlibTimeSyncPacket)value;
            String target;

            if (packet.SyncRequest == NetlibTimeSyncPacket.SyncRequestType.Packet1 && sourceEndPoint != _masterEndPoint)
            {
                _waitingSlaves[packet.T1] = sourceEndPoint;
                packet.T3 = packet.T1;
                target = _masterEndPoint;
            }
            else if (packet.SyncRequest != NetlibTimeSyncPacket.SyncRequestType.Packet3 || !_waitingSlaves.TryRemove(packet.T1, out target))
            {
                return;
            }

            packet.SyncRequest = NetlibTimeSyncPacket.SyncRequestType.Packet2;
            NetlibException.ExecuteNoException(() => _client.SendTo(target, packet));
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
