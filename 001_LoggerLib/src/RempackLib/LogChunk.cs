using System;

namespace RempackLib
{
    /// <summary>
    /// One log line that a watched program sends to LogListener.
    /// </summary>
    [Serializable]
    public class LogChunk
    {
        public string Message;
        public string MethodType;
        public string MethodName;
    }
}
