using System;

namespace RempackLib
{
    /// <summary>
    /// "ping", "pong", "quit" or "shutdown" between LogListener and a watched program; a pong and a
    /// quit carry the sender's process id.
    /// </summary>
    [Serializable]
    public class LogPing
    {
        public string Message;
        public int ProcessId;
    }
}
