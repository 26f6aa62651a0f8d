/*
 * Static entry points and string extension methods that send log calls to the shared
 * LoggerBasewrap instance, with _Log naming the calling method from the stack.
 */
using System.Diagnostics;

namespace LoggerLib
{
    public static class LoggerCorewrap
    {
        /// <summary>
        /// Instance creates a logger if none exists, so this call can build one only to dispose it.
        /// </summary>
        public static void Dispose()
        {
            LoggerBasewrap.Instance().Dispose();
        }

        public static void Flush()
        {
            LoggerBasewrap.Instance().Flush();
        }
        
        public static void _Log(this string format, params object[] args)
        {
            // Frame 1 is the method that called _Log. A call in Worker.Run from App.exe gets the
            // prefix "App.exe.Worker.Run: ".
            var method = new StackTrace().GetFrame(1).GetMethod();
            var methodName = method.Name;
            var methodType = Process.GetCurrentProcess().MainModule.ModuleName;
            if (method.DeclaringType != null)
            {
                methodType += "." + method.DeclaringType.Name;
            }
            
            LoggerBasewrap.Instance().Log(methodType, methodName, format, args);
        }

        public static void _LogRaw(this string message, string methodType = "", string methodName = "")
        {
            // The message is passed as the argument to "{0}", so braces inside it are not read as
            // format items.
            LoggerBasewrap.Instance().Log(methodType, methodName, "{0}", message);
        }
    }
}
