using System;

namespace Netlib2
{
    public class NetlibException : Exception
    {
        public NetlibException()
        {
        }

        public NetlibException(String message) : base(message)
        {
        }

        public static Boolean ShowHiddenExceptionsInConsole;

        public static void ExecuteNoException(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                if (ShowHiddenExceptionsInConsole)
                {
                    Console.WriteLine(e.Message + e.StackTrace);
                }
            }
        }
    }
}
