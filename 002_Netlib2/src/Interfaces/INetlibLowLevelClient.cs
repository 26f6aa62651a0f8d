using System;

namespace Netlib2.Interfaces
{
    public delegate void DelegateOnDataIncome(Object sender, String sourceEndPoint, Guid guid, Byte[] data);

    /// <summary>
    /// The transport under NetlibClient: sends typed byte buffers to an endpoint by name and
    /// raises OnDataIncome for what reaches its own endpoint.
    /// </summary>
    public interface INetlibLowLevelClient : IDisposable
    {
        event DelegateOnDataIncome OnDataIncome;

        String LocalEndPoint { get; set; }

        String RemoteEndPoint { get; set; }

        void SendPlain(Guid bufferTypeGuid, Byte[] data, Int32 offset = 0, Int32 length = 0);

        void SendPlainTo(String targetEndPoint, Guid bufferTypeGuid, Byte[] data, Int32 offset = 0, Int32 length = 0);
    }
}
