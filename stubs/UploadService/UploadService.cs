// Stand-in for the receiving service that VideoUploader's TaskWorker uploads to (the real service
// is not part of this code). An HttpListener on this machine answering the four requests that
// VideoUploader.cfg's templates form:
//   POST /init        Basic credentials, JSON folder description -> token, channel_uid, receiver_url
//   GET  /checksum/<channel>/<minute>?token=..          -> md5 of the held segment, 404 if none
//   POST /upload/<channel>/<minute>?token=..&md5=..     multipart file; stored in memory
//   POST /complete    Basic credentials, JSON with channel_uid
// Usage: UploadService <port> <login> <password>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UploadService
{
    public class UploadService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _credentials;
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The segments received, by "channel/minute".
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> Received = new ConcurrentDictionary<string, byte[]>();

        public UploadService(int port, string login, string password)
        {
            _credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: UploadService <port> <login> <password>");
                return;
            }

            using (new UploadService(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine($"Receiving on http://127.0.0.1:{args[0]}/; press Enter to stop.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // the listener was closed
            }

            var response = context.Response;
            try
            {
                var status = Handle(context.Request, out var answer);
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {status}");
                response.StatusCode = status;
                if (status == 401)
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"upload\"");
                }

                var bytes = Encoding.UTF8.GetBytes(answer);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                response.StatusCode = 500;
            }

            response.Close();
        }

        private int Handle(HttpListenerRequest request, out string answer)
        {
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            answer = "";
            switch (path[0])
            {
                case "init":
                case "complete":
                    if (request.Headers["Authorization"] != "Basic " + _credentials)
                    {
                        answer = new JObject { ["error"] = "Неверный логин или пароль" }.ToString();
                        return 401;
                    }

                    var json = JObject.Parse(Encoding.UTF8.GetString(body));
                    if (path[0] == "complete")
                    {
                        answer = new JObject { ["channel_uid"] = json["channel_uid"], ["received"] = Received.Keys.Count(key => key.StartsWith(json["channel_uid"] + "/")) }.ToString();
                        return 200;
                    }

                    var token = Guid.NewGuid().ToString("N");
                    _tokens[token] = true;
                    answer = new JObject
                    {
                        ["token"] = token,
                        ["channel_uid"] = string.Join("-", json["region_code"], json["point_code"], json["room_number"], json["camera_view"], json["date"], json["exam_type"]),
                        ["receiver_url"] = request.Url.GetLeftPart(UriPartial.Authority)
                    }.ToString();
                    return 200;

                case "checksum":
                case "upload":
                    if (path.Length != 3)
                    {
                        return 404;
                    }

                    if (!_tokens.ContainsKey(request.QueryString["token"] ?? ""))
                    {
                        answer = new JObject { ["error"] = "Неверный токен" }.ToString();
                        return 403;
                    }

                    var key = path[1] + "/" + path[2];
                    if (path[0] == "checksum")
                    {
                        if (!Received.TryGetValue(key, out var held))
                        {
                            return 404;
                        }

                        answer = Md5(held);
                        return 200;
                    }

                    // One part: headers, a blank line, the bytes, then the closing boundary.
                    var boundary = Encoding.ASCII.GetBytes("\r\n--" + request.ContentType.Split("boundary=")[1] + "--");
                    var start = body.AsSpan().IndexOf("\r\n\r\n"u8) + 4;
                    var file = body.AsSpan(start, body.AsSpan().LastIndexOf(boundary) - start).ToArray();
                    if (Md5(file) != request.QueryString["md5"])
                    {
                        answer = new JObject { ["error"] = "Контрольная сумма не совпадает" }.ToString();
                        return 400;
                    }

                    Received[key] = file;
                    return 200;
            }

            return 404;
        }

        private static string Md5(byte[] data)
        {
            return Convert.ToHexStringLower(MD5.HashData(data));
        }
    }
}
