/*
 * WebClient whose every request gets a configurable timeout, 5000 ms by default.
 */
using System;
using System.Net;

namespace VideoUploader
{
    public class WebTimeoutClient : WebClient
    {
        private readonly int _timeoutMs = 5000;
        public WebTimeoutClient(int timeoutMs = 5000)
        {
            _timeoutMs = timeoutMs;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            // The base may return null, so the timeout is set only when a request exists.
            if (request != null)
            {
                request.Timeout = _timeoutMs;
            }
            return request;
            
        }

    }
}
