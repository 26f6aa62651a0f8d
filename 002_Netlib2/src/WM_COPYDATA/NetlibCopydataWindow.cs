using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Netlib2.Interfaces;

namespace Netlib2.WM_COPYDATA
{
    /// <summary>
    /// The endpoint NetlibCopydataClient sends through and receives from. On Windows it was a
    /// hidden window, found by its title, receiving WM_COPYDATA; window messages do not cross
    /// processes everywhere, so it is a named pipe under the local endpoint name. Each incoming
    /// sender gets its own pipe instance; Send returns once the receiver has handled the bytes.
    /// </summary>
    internal class NetlibCopydataWindow : IDisposable
    {
        private const Int32 ConnectTimeoutMs = 1000;
        private const Int32 ListenRetryMs = 100;

        public DelegateOnDataIncome OnDataIncome;

        private readonly Object _lock = new Object();
        private String _localEndPoint;
        private Int32 _generation;

        public String GetLocalEndPoint()
        {
            lock (_lock)
            {
                return _localEndPoint;
            }
        }

        public void SetLocalEndPoint(String endPoint)
        {
            String stopped;
            lock (_lock)
            {
                stopped = _localEndPoint;
                _localEndPoint = endPoint;
                Int32 generation = ++_generation;
                new Thread(() => Listen(endPoint, generation)) { IsBackground = true }.Start();
            }

            Wake(stopped);
        }

        /// <summary>
        /// A listener waits for a sender without a timeout, so a connection of its own wakes it to
        /// see that it is stopped.
        /// </summary>
        private static void Wake(String endPoint)
        {
            if (endPoint == null)
            {
                return;
            }

            NetlibException.ExecuteNoException(() =>
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", endPoint, PipeDirection.InOut))
                {
                    wake.Connect(ConnectTimeoutMs);
                }
            });
        }

        private void Listen(String endPoint, Int32 generation)
        {
            NamedPipeServerStream pipe = null;
            while (true)
            {
                try
                {
                    NamedPipeServerStream connected = pipe;
                    lock (_lock)
                    {
                        if (generation != _generation)
                        {
                            pipe?.Dispose();
                            return;
                        }
                    }

                    // The next instance is made before the connected one can close, so the name
                    // never lapses while a sender connects.
                    pipe = new NamedPipeServerStream(endPoint, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    if (connected != null)
                    {
                        new Thread(() => Receive(connected)) { IsBackground = true }.Start();
                    }

                    pipe.WaitForConnection();
                }
                catch (Exception e)
                {
                    pipe?.Dispose();
                    pipe = null;
                    NetlibLogwrapper.Log("NetlibCopydataWindow.Listen '{0}': {1}", endPoint, e.Message);
                    Thread.Sleep(ListenRetryMs);
                }
            }
        }

        private void Receive(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(pipe);
                    String sourceEndPoint = reader.ReadString();
                    Byte[] data = reader.ReadBytes(reader.ReadInt32());
                    try
                    {
                        OnDataIncome?.Invoke(this, sourceEndPoint, Guid.Empty, data);
                    }
                    catch (Exception e)
                    {
                        NetlibLogwrapper.Log("NetlibCopydataWindow: bad packet from '{0}': {1}", sourceEndPoint, e.Message);
                    }

                    pipe.WriteByte(1);
                    pipe.Flush();
                }
                catch (IOException e)
                {
                    NetlibLogwrapper.Log("NetlibCopydataWindow.Receive: {0}", e.Message);
                }
            }
        }

        public void Send(String targetEndPoint, Byte[] data)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", targetEndPoint, PipeDirection.InOut))
            {
                try
                {
                    pipe.Connect(ConnectTimeoutMs);

                    BinaryWriter writer = new BinaryWriter(pipe);
                    writer.Write(GetLocalEndPoint());
                    writer.Write(data.Length);
                    writer.Write(data);
                    writer.Flush();

                    if (pipe.ReadByte() < 0)
                    {
                        throw new IOException("the receiver closed the connection");
                    }
                }
                catch (Exception e) when (e is TimeoutException || e is IOException)
                {
                    throw new NetlibException(String.Format("Unable to send to endpoint '{0}': {1}", targetEndPoint, e.Message));
                }
            }
        }

        public void Close()
        {
            String stopped;
            lock (_lock)
            {
                stopped = _localEndPoint;
                _generation++;
            }

            Wake(stopped);
        }

        public void Dispose()
        {
            // Close has released the endpoint; nothing else is held.
        }
    }
}
