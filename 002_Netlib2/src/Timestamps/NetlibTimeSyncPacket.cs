using System;

namespace Netlib2.Timestamps
{
    [Serializable]
    public class NetlibTimeSyncPacket
    {
        public Boolean Master;
        public Int32 HashCode;
        public SyncRequestType SyncRequest;

        public Int64 T1;
        public Int64 T2;
        public Int64 T3;
        public Int64 T4;
        public Boolean Valid;

        public enum SyncRequestType
        {
            Packet1,
            Packet2,
            Packet3
        }
    }
}
