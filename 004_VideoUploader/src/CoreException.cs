/*
 * Defines an application exception type and a helper that runs an action while discarding any
 * exception it throws.
 */
using System;

namespace VideoUploader
{
    public class CoreException : Exception
    {
        public CoreException()
        {
        }
        public CoreException(string message) : base(message)
        {
        }
        public static void ExecuteNoExceptions(Action a)
        {
            try
            {
                a();
            }
            catch { }
        }
    }
}
