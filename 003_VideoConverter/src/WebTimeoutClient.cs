/*
 * A WebClient that gives every request a timeout, in milliseconds, passed to the constructor and
 * defaulting to 5000.
 */
using System;
using System.Net;

namespace VideoConverter
{
    public class WebTimeoutClient : WebClient
    {
        private readonly int _timeoutMs = 5000;

        /// <summary>
        /// Создает объект с тайм аутом
        /// </summary>
        /// <param name="timeoutMs">Тайм аут в миллисекундах</param>
        public WebTimeoutClient(int timeoutMs = 5000)
        {
            _timeoutMs = timeoutMs;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            var wr = base.GetWebRequest(uri);
            // The base call may return null, so the timeout is set only on a real request.
            if (wr!= null)
            {
                wr.Timeout = _timeoutMs;
            }
            return wr;
        }
    }
}
