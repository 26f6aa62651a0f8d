using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Netlib2.Basis;
using Netlib2.Interfaces;
using Netlib2.WM_COPYDATA;

namespace Netlib2
{
    internal class AsyncSendQueueItem
    {
        public DateTime CreateTimestamp;
        public DateTime LastSendRetry;
        public String TargetEndpoint;
        public IDisposable QueuedObject;
        public Boolean DisableDispose;

        public Guid DataGuid;
        public Byte[] DataBytes;

        public AsyncSendQueueItem()
        {
            CreateTimestamp = DateTime.Now;
            LastSendRetry = DateTime.MinValue;
        }
    }

    public class NetlibClient : NetlibThread, IDisposable
    {
        public static Boolean LogEverything;

        public delegate Boolean DelegateOnAsyncSent(Object sender, IDisposable myObject);

        public delegate Boolean DelegateOnRawAsyncSent(Object sender, Guid guid);

        public delegate void DelegateOnRawData(NetlibClient sender, String sourceEndPoint,
            Guid guid, Byte[] data);

        private const Int32 AsyncSendIdleTickMs = 50;
        private const Int32 AsyncSendExceptionTickMs = 1000;
        private const Int32 AsyncSendTimeoutMs = 10000;
        private const Int32 AsyncSendRetryTimeout = 2000;

        public DelegateOnAsyncSent OnAsyncSent;
        public DelegateOnRawAsyncSent OnRawAsyncSent;
        public DelegateOnRawData OnRawData;
        
        public Int32 LastSentPacketSize { get; set; }
        public Int32 LastReceivedPacketSize { get; set; }

        private readonly INetlibLowLevelClient _client = new NetlibCopydataClient();
        private readonly String _clientName;
        private readonly Dictionary<String, INetlibHandler> _handlers = new Dictionary<String, INetlibHandler>();
        private readonly NetlibTypeBinder _binder = new NetlibTypeBinder();

        public String LocalEndPoint
        {
            get { return _client.LocalEndPoint; }
            set { _client.LocalEndPoint = value; }
        }

        public String RemoteEndPoint
        {
            get { return _client.RemoteEndPoint; }
            set { _client.RemoteEndPoint = value; }
        }

        private readonly NetlibSafelist<AsyncSendQueueItem> _asyncSendQueue =
            new NetlibSafelist<AsyncSendQueueItem>();

        private readonly NetlibSafelist<AsyncSendQueueItem> _asyncRawSendQueue =
            new NetlibSafelist<AsyncSendQueueItem>();


        private void WriteInfoLog(String addInfo = "")
        {
            StackFrame[] frames = new StackTrace().GetFrames();
            if (frames != null)
            {
                String methodName = frames[1].GetMethod().Name;
                NetlibLogwrapper.Log("[{0}] - {1} {2}", _clientName, methodName, addInfo);
            }
        }

        public NetlibClient(String clientName)
        {
            _clientName = clientName;

            if (LogEverything)
            {
                WriteInfoLog();
            }

            Initialize();
        }

        public void Initialize()
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            _client.OnDataIncome += _client_OnDataIncome;
            Start();
        }

        public void Dispose()
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            base.Dispose();
            NetlibException.ExecuteNoException(_client.Dispose);
        }

        public void AddHandler(Type type, INetlibHandler handler)
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            String tName = type.Name.ToLower();
            lock (_handlers)
            {
                if (_handlers.ContainsKey(tName))
                {
                    throw new NetlibException(String.Format("Type handler '{0}' already added into NetlibClient handlers", type.Name));
                }

                _handlers.Add(tName, handler);
                _binder.Allow(type);
            }
        }

        public void RemoveHandler(Type type)
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            String tName = type.Name.ToLower();
            lock (_handlers)
            {
                if (!_handlers.ContainsKey(tName))
                {
                    return;
                }

                _handlers.Remove(tName);
            }
        }

        private void _client_OnDataIncome(Object sender, String sourceEndPoint,
            Guid incomeTypeGuid, Byte[] serialData)
        {
            try
            {
                LastReceivedPacketSize = serialData.Length;

                if (incomeTypeGuid.Equals(Guid.Empty))
                {
                    // Its own thread, not the pool's: a handler that sends holds its thread until the
                    // receiver answers, and the pipe transport completes connections on the pool.
                    Task.Factory.StartNew(() =>
                    {
                        IFormatter formatter = new BinaryFormatter { Binder = _binder };
                        using (MemoryStream ms = new MemoryStream(serialData))
                        {
                            Object obj = formatter.Deserialize(ms);

                            String tName = obj.GetType().Name.ToLower();

                            if (LogEverything)
                            {
                                WriteInfoLog("Type: " + tName);
                            }

                            INetlibHandler handler;
                            lock (_handlers)
                            {
                                _handlers.TryGetValue(tName, out handler);
                            }

                            if (handler == null)
                            {
                                NetlibLogwrapper.Log(
                                    "NetlibClient.OnDataIncome: Warning! Handler for {0} was not found! (Port: {1})",
                                    tName, _client.RemoteEndPoint);
                                return;
                            }

                            handler.OnIncome(this, sourceEndPoint, obj);
                        }
                    }, TaskCreationOptions.LongRunning).ContinueWith(task => NetlibLogwrapper.Log(
                        "NetlibClient.OnDataIncome exception: {0} (port {1})\n{2}", task.Exception.InnerException.Message,
                        _client.RemoteEndPoint, task.Exception.InnerException.StackTrace), TaskContinuationOptions.OnlyOnFaulted);
                }
                else
                {
                    OnRawData?.Invoke(this, sourceEndPoint, incomeTypeGuid, serialData);
                }
            }
            catch (Exception e)
            {
                NetlibLogwrapper.Log("NetlibClient.OnDataIncome exception: {0} (port {1})\n{2}", e.Message, _client.RemoteEndPoint,
                    e.StackTrace);
            }
        }

        public void Send(Object myObject)
        {
            SendTo("", myObject);
        }

        public void SendTo(String targetEndPoint, Object myObject)
        {
            if (LogEverything)
            {
                WriteInfoLog("Type: " + myObject.GetType());
            }

            IFormatter formatter = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                formatter.Serialize(ms, myObject);
                LastSentPacketSize = (Int32)ms.Length;

                if (targetEndPoint == "")
                {
                    _client.SendPlain(Guid.Empty, ms.ToArray());
                    return;
                }

                _client.SendPlainTo(targetEndPoint, Guid.Empty, ms.ToArray());
            }
        }

        public void Send(Guid guid, Byte[] data, Int32 offset = 0, Int32 length = 0)
        {
            SendTo("", guid, data, offset, length);      
        }

        public void SendTo(String targetEndPoint, Guid guid, Byte[] data, Int32 offset = 0, Int32 length = 0)
        {
            if (LogEverything)
            {
                WriteInfoLog("Guid = " + guid);
            }

            LastSentPacketSize = length == 0 ? data.Length : length;

            if (targetEndPoint == "")
            {
                _client.SendPlain(guid, data, offset, length);
                return;
            }

            _client.SendPlainTo(targetEndPoint, guid, data, offset, length);
        }

        public void SendAsync(IDisposable myObject, Boolean disableDispose = false)
        {
            SendAsyncTo("", myObject, disableDispose);
        }

        public void SendAsyncTo(String targetEndPoint, IDisposable myObject, Boolean disableDispose = false)
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            AsyncSendQueueItem item = new AsyncSendQueueItem
            {
                TargetEndpoint = targetEndPoint,
                QueuedObject = myObject,
                DisableDispose = disableDispose
            };

            _asyncSendQueue.Add(item);
        }

        public void SendAsync(Guid guid, Byte[] myBuffer)
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            AsyncSendQueueItem item = new AsyncSendQueueItem
            {
                TargetEndpoint = "",
                DataGuid = guid,
                DataBytes = myBuffer
            };

            _asyncRawSendQueue.Add(item);
        }

        public void SendAsyncTo(String targetEndPoint, Guid guid, Byte[] myBuffer)
        {
            if (LogEverything)
            {
                WriteInfoLog();
            }

            AsyncSendQueueItem item = new AsyncSendQueueItem
            {
                TargetEndpoint = targetEndPoint,
                DataGuid = guid,
                DataBytes = myBuffer
            };

            _asyncRawSendQueue.Add(item);
        }

        private void CleanUpAsyncQueues()
        {
            DateTime now = DateTime.Now;

            List<AsyncSendQueueItem> expired = new List<AsyncSendQueueItem>();
            for (Int32 i = 0; i < _asyncSendQueue.Count; i++)
            {
                AsyncSendQueueItem item = _asyncSendQueue.GetAt(i);
                if (now - item.CreateTimestamp >= TimeSpan.FromMilliseconds(AsyncSendTimeoutMs))
                {
                    expired.Add(item);
                }
            }

            foreach (AsyncSendQueueItem item in expired)
            {
                _asyncSendQueue.Remove(item);
                if (!item.DisableDispose)
                {
                    item.QueuedObject.Dispose();
                }
            }


            List<AsyncSendQueueItem> expiredRaw = new List<AsyncSendQueueItem>();
            for (Int32 i = 0; i < _asyncRawSendQueue.Count; i++)
            {
                AsyncSendQueueItem item = _asyncRawSendQueue.GetAt(i);
                if (now - item.CreateTimestamp >= TimeSpan.FromMilliseconds(AsyncSendTimeoutMs))
                {
                    expiredRaw.Add(item);
                }
            }

            foreach (AsyncSendQueueItem item in expiredRaw)
            {
                _asyncRawSendQueue.Remove(item);
            }
        }

        protected override void Go()
        {
            while (!IsTerminated)
            {
                try
                {
                    if (_asyncSendQueue.Count == 0 && _asyncRawSendQueue.Count == 0)
                    {
                        Thread.Sleep(AsyncSendIdleTickMs);
                        continue;
                    }

                    if (_asyncSendQueue.Count > 0)
                    {
                        CleanUpAsyncQueues();

                        DateTime now = DateTime.Now;
                        AsyncSendQueueItem readyToSend = null;
                        for (Int32 i = 0; i < _asyncSendQueue.Count; i++)
                        {
                            AsyncSendQueueItem item = _asyncSendQueue.GetAt(i);
                            if (now - item.LastSendRetry > TimeSpan.FromMilliseconds(AsyncSendRetryTimeout))
                            {
                                readyToSend = item;
                                item.LastSendRetry = now;
                                break;
                            }
                        }

                        if (readyToSend != null)
                        {
                            String endPoint = readyToSend.TargetEndpoint;
                            IDisposable obj = readyToSend.QueuedObject;

                            if (endPoint == "")
                            {
                                Send(obj);
                            }
                            else
                            {
                                SendTo(endPoint, obj);
                            }

                            _asyncSendQueue.Remove(readyToSend);

                            if (OnAsyncSent != null)
                            {
                                if (OnAsyncSent.Invoke(this, obj))
                                {
                                    obj.Dispose();
                                }
                            }
                            else if (!readyToSend.DisableDispose)
                            {
                                obj.Dispose();
                            }

                            continue;
                        }

                        Thread.Sleep(AsyncSendIdleTickMs);
                    }

                    if (_asyncRawSendQueue.Count > 0)
                    {
                        CleanUpAsyncQueues();

                        DateTime now = DateTime.Now;
                        AsyncSendQueueItem readyToSend = null;
                        for (Int32 i = 0; i < _asyncRawSendQueue.Count; i++)
                        {
                            AsyncSendQueueItem item = _asyncRawSendQueue.GetAt(i);
                            if (now - item.LastSendRetry > TimeSpan.FromMilliseconds(AsyncSendRetryTimeout))
                            {
                                readyToSend = item;
                                item.LastSendRetry = now;
                                break;
                            }
                        }

                        if (readyToSend != null)
                        {
                            if (readyToSend.TargetEndpoint == "")
                            {
                                Send(readyToSend.DataGuid, readyToSend.DataBytes);
                            }
                            else
                            {
                                SendTo(readyToSend.TargetEndpoint, readyToSend.DataGuid, readyToSend.DataBytes);
                            }

                            _asyncRawSendQueue.Remove(readyToSend);

                            if (OnRawAsyncSent != null)
                            {
                                OnRawAsyncSent(this, readyToSend.DataGuid);
                            }
                        }
                        else
                        {
                            Thread.Sleep(AsyncSendIdleTickMs);
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    NetlibLogwrapper.Log("NetlibClient async send exception: {0}", e.Message);
                    Thread.Sleep(AsyncSendExceptionTickMs);
                }
            }
        }
    }
}
