/*
 * Listens on a network endpoint for log lines and ping replies from other processes, copies their
 * lines into the local log, and watches those processes for silence. OnIncome runs for each
 * LogChunk or LogPing the client receives and records the sender in _knownClients. The background
 * loop in Go pings clients that are due and drops those that stop answering, raising the hang or
 * crash event for the ones whose process id is known. Both sides share the two dictionaries under
 * _lock, and the shutdown methods read the same table to address clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Netlib2;
using Netlib2.Basis;
using Netlib2.Interfaces;
using RempackLib;

namespace LoggerLib
{
    public class LogListener : NetlibThread, IDisposable, INetlibHandler
    {
        public delegate void DlgOnModuleHang(int processId);
        public delegate void DlgOnModuleCrashed(int processId);
        public delegate void DlgOnModuleQuit(int processId);
        public delegate void DlgOnLogLine(string line);

        public event DlgOnModuleHang OnModuleHang;
        public event DlgOnModuleCrashed OnModuleCrashed;
        public event DlgOnModuleQuit OnModuleQuit;
        
        public DlgOnLogLine OnLogLine;

        private const int PingEveryMs = 1000;
        /// <summary>
        /// 5000 ms is five ping intervals, so a client that misses about five pings in a row is
        /// treated as gone.
        /// </summary>
        private const int InstanceDeadAfterMs = PingEveryMs * 5;

        private readonly NetlibClient _listener = new NetlibClient("Logger");
        private readonly object _lock = new object();

        /// <summary>
        /// Value is (time of the last pong, or of first contact; process id). The id stays 0 until
        /// the first pong, and only pongs set it.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, int>> _knownClients = new Dictionary<string, Tuple<DateTime, int>>();

        /// <summary>
        /// Time of the last ping sent to each known client.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastPings = new Dictionary<string, DateTime>();

        public LogListener(string listenEndPoint)
        {
            _listener.LocalEndPoint = listenEndPoint;

            // Both message types are delivered to OnIncome on this object.
            _listener.AddHandler(typeof(LogChunk), this);
            _listener.AddHandler(typeof(LogPing), this);

            // Starts the background loop in Go, so monitoring is live as soon as the constructor
            // returns.
            Start();
        }

        public void BroadcastShutdown()
        {
            var logMessage = new LogPing
            {
                Message = "shutdown"
            };

            lock (_lock)
            {
                // Every client in the table gets the message, including ones that have not
                // answered a ping yet. The table is left unchanged, so clients leave it later only
                // by quit or by silence.
                foreach (var client in _knownClients.Keys)
                {
                    NetlibException.ExecuteNoException(() =>
                    {
                        _listener.SendTo(client, logMessage);
                    });
                }
            }

            // Runs after the lock is released and holds the caller for 500 ms once the sends are
            // done.
            Thread.Sleep(500);
        }
        
        public void SendProcessShutdownMessage(int processId)
        {
            // Each send is tried on its own, so one failure does not keep the shutdown message from
            // the other endpoints of that process.
            lock (_lock)
            {
                foreach (var keyValue in _knownClients)
                {
                    // Endpoints that never sent a pong still carry process id 0, so a call with 0
                    // matches all of them.
                    if (keyValue.Value.Item2 != processId)
                    {
                        continue;
                    }
                    
                    var logMessage = new LogPing
                    {
                        Message = "shutdown"
                    };
                        
                    NetlibException.ExecuteNoException(() => _listener.SendTo(keyValue.Key, logMessage));
                }
            }
        }

        public void OnIncome(NetlibClient sender, string sourceEndPoint, object logObject)
        {
            lock (_lock)
            {
                // Any message adds an unknown sender with the current time and id 0, not only a
                // ping reply. An existing entry is not refreshed here, so a client that sends only
                // chunks is dropped about 5000 ms after first contact.
                if (!_knownClients.ContainsKey(sourceEndPoint))
                {
                    _knownClients.Add(sourceEndPoint, new Tuple<DateTime, int>(DateTime.Now, 0));
                }
            }

            if (logObject is LogChunk)
            {
                var chunk = (LogChunk) logObject;
                OnLogLine?.Invoke(chunk.Message);
                // Writes the remote line into this process's log with the sender's type and method
                // as its prefix. For example, type "App.Worker" and method "Run" put
                // "App.Worker.Run: " before the text.
                chunk.Message._LogRaw(chunk.MethodType, chunk.MethodName);
            }
            else if (logObject is LogPing)
            {
                var logMessage = (LogPing) logObject;
                var processId = logMessage.ProcessId;
                
                lock (_lock)
                {
                    if (logMessage.Message == "pong")
                    {
                        // Go can remove the sender between the first lock and this one. Without
                        // this check, the indexer assignment would add that sender back.
                        if (_knownClients.ContainsKey(sourceEndPoint))
                        {
                            // Every pong refreshes the time the client was last seen alive.
                            _knownClients[sourceEndPoint] = new Tuple<DateTime, int>(DateTime.Now, processId);
                        }
                    }
                    else if (logMessage.Message == "quit")
                    {
                        // Removing the client from both tables stops its pings and keeps the
                        // silence check from later reporting the process as hung or crashed.
                        _knownClients.Remove(sourceEndPoint);
                        _lastPings.Remove(sourceEndPoint);
                        $"Process {processId} was shutted down ........................"._LogRaw();
                        OnModuleQuit?.Invoke(processId);
                    }
                }
            }
        }

        private void SendPing(string targetEndPoint)
        {
            // Send failures are caught and written to the console, so one unreachable client does
            // not end the loop in Go.
            try
            {
                var pingMessage = new LogPing
                {
                    Message = "ping",
                    ProcessId = 0
                };

                _listener.SendTo(targetEndPoint, pingMessage);
            }
            catch (NetlibException e)
            {
                Console.WriteLine("[                       ] - NetlibException: {0}", e.Message);
            }
            catch (SocketException e)
            {
                Console.WriteLine("[                       ] - SocketException: {0}", e.Message);
            }
        }
        
        protected override void Go()
        {
            while (!IsTerminated)
            {
                var needPingToClient = "";
                var isNeedPing = false;

                lock (_lock)
                {
                    // At most one client is pinged per pass, and its ping time is set before
                    // sending, so each client is pinged about once every 1000 ms.
                    foreach (var knownClient in _knownClients.Where(knownClient => !_lastPings.TryGetValue(knownClient.Key, out var lastPing) || DateTime.Now - lastPing >= TimeSpan.FromMilliseconds(PingEveryMs)))
                    {
                        needPingToClient = knownClient.Key;
                        _lastPings[needPingToClient] = DateTime.Now;
                        isNeedPing = true;
                        break;
                    }
                }

                if (isNeedPing)
                {
                    // Sent outside the lock, so a slow send does not block OnIncome or the
                    // shutdown methods.
                    SendPing(needPingToClient);
                }

                // Keys are collected first and removed after the scan, because a Dictionary cannot
                // be changed while it is being enumerated.
                var toRemove = new List<string>();

                lock (_lock)
                {
                    foreach (var pair in _knownClients)
                    {
                        var lastSeen = pair.Value.Item1;
                        var existingClient = pair.Key;
                        var processId = pair.Value.Item2;

                        // A client is dropped once 5000 ms pass without a pong.
                        if (DateTime.Now - lastSeen <= TimeSpan.FromMilliseconds(InstanceDeadAfterMs))
                        {
                            continue;
                        }

                        toRemove.Add(existingClient);

                        // An id of 0 means no pong ever arrived, so there is no process to check
                        // and the entry is dropped without an event.
                        if (processId == 0)
                        {
                            continue;
                        }

                        try
                        {
                            // GetProcessById throws ArgumentException when no process with that id
                            // is running. A live process that stopped answering raises the hang
                            // event, and a missing one raises the crash event; both events are
                            // raised while _lock is held.
                            Process.GetProcessById(processId);

                            $"Process {processId} is not responding ........................"._LogRaw();
                            OnModuleHang?.Invoke(processId);
                        }
                        catch (ArgumentException)
                        {
                            $"Process {processId} was terminated by unusual way ........................"._LogRaw();
                            OnModuleCrashed?.Invoke(processId);
                        }
                    }

                    foreach (var keyToRemove in toRemove)
                    {
                        _knownClients.Remove(keyToRemove);
                        _lastPings.Remove(keyToRemove);
                    }
                }
                
                // A short pause on each pass. Because only one due client is pinged per pass, this
                // pause sets how fast the loop works through many due clients.
                Thread.Sleep(10);
            }
        }
    }
}
