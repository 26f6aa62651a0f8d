using System;
using System.Threading;
using Netlib2.Basis;
using Netlib2.Interfaces;

namespace Netlib2.Timestamps
{
    public class NetlibMasterTimeCorrectionClient : NetlibThread, INetlibHandler
    {
        private const Int32 FirstSyncPeriodMs = 50;
        private const Int32 ResyncPeriodMs = 2000;
        private const Int32 SingleThreadSleepMs = 10;
        private const Int32 SingleExceptionSleepMs = 2000;

        public delegate void DlgSyncCallback(Int64 current, Int64 income, Int64 incomeCorrected, Int64 offset, Int64 roundtrip);

        public DlgSyncCallback SyncCallback;

        private readonly NetlibClient _serverConnection;
        private readonly NetlibMasterTime _clock;
    
        public NetlibMasterTimeCorrectionClient(NetlibClient serverConnection, NetlibMasterTime clock)
        {
            _serverConnection = serverConnection;
            _clock = clock;

            serverConnection.AddHandler(typeof(NetlibTimeSyncPacket), this);
            Start();
        }

        public void Dispose()
        {
            base.Dispose();
        }

        public void OnIncome(NetlibClient sender, String sourceEndPoint, Object value)
        {
            Int64 t = _clock.SyncTimestamp;
            NetlibTimeSyncPacket packet = (NetlibTimeSyncPacket) value;

            if (packet.SyncRequest == NetlibTimeSyncPacket.SyncRequestType.Packet2)
            {
                if (_clock.IsMaster)
                {
                    packet.T1 = packet.T3;
                    packet.T2 = t;
                    packet.Master = true;
                    packet.HashCode = GetHashCode();
                    packet.SyncRequest = NetlibTimeSyncPacket.SyncRequestType.Packet3;
                    packet.Valid = _clock.IsValid;

                    packet.T3 = _clock.SyncTimestamp;

                    _serverConnection?.Send(packet);
                }
                else
                {
                    packet.T4 = _clock.SyncTimestamp;

                    Int64 secOffset = (packet.T2 - packet.T1 - (packet.T4 - packet.T3)) / 2;
                    Int64 secRoundtrip = (packet.T2 - packet.T1 + (packet.T4 - packet.T3)) / 2;
                    Int64 secAbsolute = packet.T4 + secOffset;

                    if (packet.Valid)
                    {
                        _clock.ApplyCorrection(secAbsolute);
                    }

                    SyncCallback?.Invoke(packet.T4, packet.T3, secAbsolute, secOffset, secRoundtrip);
                }
            }
        }

        protected override void Go()
        {
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            Int32 lastSyncingMs = ResyncPeriodMs - (Int32)(new Random().NextDouble() * FirstSyncPeriodMs);

            while (!IsTerminated)
            {
                try
                {
                    if (_serverConnection != null && _clock != null)
                    {
                        // -- clock sync procedure
                        if (lastSyncingMs > ResyncPeriodMs)
                        {
                            lastSyncingMs = 0;

                            NetlibTimeSyncPacket packet = new NetlibTimeSyncPacket
                            {
                                Master = false,
                                HashCode = GetHashCode(),
                                SyncRequest = NetlibTimeSyncPacket.SyncRequestType.Packet1,
                                T1 = _clock.SyncTimestamp
                            };

                            _serverConnection.Send(packet);
                        }
                        // -- end of clock sync procedure
                    }

                    Thread.Sleep(SingleThreadSleepMs);
                    lastSyncingMs += SingleThreadSleepMs;
                }
                catch (Exception)
                {
                    Thread.Sleep(SingleExceptionSleepMs);
                }
            }
        }
    }
}
