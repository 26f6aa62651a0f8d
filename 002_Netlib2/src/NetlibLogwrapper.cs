using System.Threading;

namespace Netlib2
{
    public class NetlibLogwrapper
    {
        public delegate void DelegateOnLogLine(string s, params object[] p);

        public DelegateOnLogLine OnLogLine;

        private static readonly object InstanceLock = new object();
        private static NetlibLogwrapper _netlibLogwrapper;

        public static NetlibLogwrapper Instance()
        {
            if (_netlibLogwrapper == null)
            {
                lock (InstanceLock)
                {
                    if (_netlibLogwrapper == null)
                    {
                        NetlibLogwrapper tmp = new NetlibLogwrapper();
                        Thread.MemoryBarrier();
                        _netlibLogwrapper = tmp;
                    }
                }
            }
            return _netlibLogwrapper;
        }

        public static void Log(string s, params object[] p)
        {
            Instance().OnLogLine?.Invoke(s, p);
        }
    }
}
