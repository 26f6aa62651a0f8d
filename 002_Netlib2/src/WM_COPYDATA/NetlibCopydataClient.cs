using System;
using Netlib2.Interfaces;

namespace Netlib2.WM_COPYDATA
{
	internal class NetlibCopydataClient : INetlibLowLevelClient
	{
	    private const Int32 GuidSize = 16;
        private const Int32 MaxPacketLength = 16 * 1024 * 1024;

        public event DelegateOnDataIncome OnDataIncome;

	    private readonly NetlibCopydataWindow _netlibCopydataWindow;

        public String RemoteEndPoint { get; set; }

        public String LocalEndPoint
        {
            get { return _netlibCopydataWindow.GetLocalEndPoint(); }
            set { _netlibCopydataWindow.SetLocalEndPoint(value); }
        }

        private static readonly Random RandomInstance = new Random();
		
        public NetlibCopydataClient()
        {
            _netlibCopydataWindow = new NetlibCopydataWindow();
            _netlibCopydataWindow.OnDataIncome = OnRawDataIncome;
            LocalEndPoint = NetlibGuid.GuidHashFromString(DateTime.Now.ToLongDateString() + DateTime.Now.ToLongTimeString() + RandomInstance.NextDouble()).ToString();
        }

        private void OnRawDataIncome(Object sender, String endPoint, Guid noguid, Byte[] data)
	    {
	        if (OnDataIncome == null || data.Length < 20)
	        {
	            return;
	        }

            UInt32 packetLength = BitConverter.ToUInt32(data, 0);
            if (packetLength >= MaxPacketLength)
            {
                throw new NetlibException("NetlibCopyDataClient - packet length exceeding the limit");
            }

            if (packetLength + GuidSize + 4 != data.Length)
            {
                throw new NetlibException("NetlibCopyDataClient - packet length not equal to its content length");
            }

            Byte[] guidBuffer = new Byte[GuidSize];
            Array.Copy(data, 4, guidBuffer, 0, GuidSize);
            Guid guid = new Guid(guidBuffer);

            Byte[] cleanData = new Byte[packetLength];
            Array.Copy(data, 20, cleanData, 0, packetLength);

	        OnDataIncome(sender, endPoint, guid, cleanData);
	    }

		public void Dispose()
		{
            _netlibCopydataWindow.Close();
		    _netlibCopydataWindow.Dispose();
		}

	    public Boolean IsValid()
	    {
	        return true;
	    }

	    private static Byte[] PrepareBuffer(Guid guid, Byte[] buffer, Int32 offset, Int32 length)
	    {
            Int32 bufferLen = length;
            if (bufferLen == 0)
            {
                bufferLen = buffer.Length;
            }

            Byte[] guidBuffer = guid.ToByteArray();
            Byte[] allBuffer = new Byte[bufferLen + guidBuffer.Length + 4];
            Array.Copy(BitConverter.GetBytes((uint)bufferLen), allBuffer, 4);
            Array.Copy(guidBuffer, 0, allBuffer, 4, guidBuffer.Length);
            Array.Copy(buffer, offset, allBuffer, 4 + guidBuffer.Length, bufferLen);
            return allBuffer;
        }

		private void Send(String targetEndPoint, Guid guid, Byte[] buffer, Int32 offset, Int32 length)
		{
		    Byte[] allBuffer = PrepareBuffer(guid, buffer, offset, length);
            _netlibCopydataWindow.Send(targetEndPoint, allBuffer);
		}

	    public void SendPlain(String data)
	    {
	        SendPlain(Guid.Empty, System.Text.Encoding.UTF8.GetBytes(data));
	    }

	    public void SendPlain(Guid bufferTypeGuid, Byte[] data, Int32 offset = 0, Int32 length = 0)
	    {
            Send(RemoteEndPoint, bufferTypeGuid, data, offset, length);
	    }

		public void SendPlainTo(String targetEndPoint, String data)
		{
		    SendPlainTo(targetEndPoint, Guid.Empty, System.Text.Encoding.UTF8.GetBytes(data));
		}

	    public void SendPlainTo(String targetEndPoint, Guid bufferTypeGuid, Byte[] data, Int32 offset = 0, Int32 length = 0)
	    {
            Send(targetEndPoint, bufferTypeGuid, data, offset, length);
        }   
	}
}
