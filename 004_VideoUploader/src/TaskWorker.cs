/*
 * Uploads the files of prepared folders to a server over HTTP and tracks each folder's status so
 * other threads can read it. PrepareUploadTasks must run first: it builds one FolderState per
 * folder and fixes the credentials and URLs. Go then walks the folders in turn. For each one it
 * sends an init request, queries the checksum of every file not yet marked uploaded, uploads each
 * file the server lacks or whose checksum does not match, and sends a complete request, ending in
 * Done or Error. All HTTP traffic goes through PerformRequest, which applies the configured
 * timeout and retry settings. Status and per-file flags are shared with readers under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConfigLib;
using LoggerLib;
using Netlib2.Basis;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
namespace VideoUploader
{
    internal class TaskWorker : NetlibThread
    {
        // Every status read and write takes this lock, so a reader always sees a whole update and
        // the callers need no lock of their own.
        private readonly object _statusLock = new object();
        /// <summary>
        /// Maps each folder's full path to its state. The per-file dictionary inside each state
        /// maps a file path to an uploaded flag, and a pass works only on entries that are still
        /// false.
        /// </summary>
        private Dictionary<string, FolderState> folders = new Dictionary<string, FolderState>();

        public static int MaxErrorsPerTaskDirectory = 3;
        public static int ErrorSleepTimeoutMilliseconds = 1000;

        public delegate void DlgOnFinishProcessing();
        /// <summary>
        /// Called only after a pass that visits every folder; it is not called when there are no
        /// folders or when the pass stops on termination.
        /// </summary>
        public DlgOnFinishProcessing OnFinishProcessing = null;

        public delegate void ExternalLog(string s);
        /// <summary>
        /// When set, Log sends all messages here instead of to the shared logger, and Go also
        /// reports per-file progress through it.
        /// </summary>
        public ExternalLog ExLog = null;

        /// <summary>
        /// "Удалять файлы после загрузки": the files of a folder that ends Done are deleted.
        /// </summary>
        public bool RemoveFiles;

        private string user, password, url_init, url_complete, url_checksum, url_upload;

        /// <summary>
        /// Returns 0 for an unknown folder, the same as for a folder with nothing uploaded.
        /// </summary>
        public int GetTaskFilesUploaded( string taskDirectory )
        {
            lock(_statusLock)
            {
                if(folders.ContainsKey(taskDirectory))
                {
                    return folders[taskDirectory].GetUploaded();
                }
                return 0;
            }
        }

        public int GetTaskFiles()
        {
            lock (_statusLock)
            {
                // Totals the file counts of all folders; folders with 3 and 5 files give 8.
                return folders.Sum(f=>f.Value.GetFiles());
            }
        }

        public ActionTypes GetTaskStatus( string taskDirectory, out string message )
        {
            lock (_statusLock)
            {
                message = "";
                // An unknown folder reports None with an empty message.
                if( !folders.ContainsKey(taskDirectory) )
                {
                    return ActionTypes.None;
                }

                message = folders[taskDirectory].message;
                return folders[taskDirectory].status;
            }
        }

        private void SetTaskStatus( string taskDirectory, ActionTypes status, string message = "" )
        {
            lock (_statusLock)
            {
                // Status changes for folders not in the dictionary are ignored. Because message
                // defaults to empty, each change made without a message clears the previous one.
                if(folders.ContainsKey(taskDirectory))
                {
                    folders[taskDirectory].status  = status;
                    folders[taskDirectory].message = message;
                }            
            }
        }

        protected override void Go()
        {
            if(folders.Count == 0)
            {
                return;
            }

            // Keys are copied before iterating, and any folder no longer present is skipped by the
            // check below.
            List<string> keysToProcess = new List<string>(folders.Keys);
            foreach( var folderPath in keysToProcess )
            {
                // Stop ends the pass after the current request, without OnFinishProcessing.
                if (IsTerminated)
                {
                    return;
                }

                if(!folders.ContainsKey( folderPath ) )
                {
                    continue;
                }

                FolderState current_folder = folders[folderPath];

                if( current_folder == null )
                {
                    continue;
                }

                SetTaskStatus(folderPath, ActionTypes.Idle);

                try
                {

                    // If RunInit returns false without throwing, the file and complete steps are
                    // skipped and the status stays Init. Any exception from the steps below sets
                    // Error with the exception's message.
                    SetTaskStatus(folderPath, ActionTypes.Init);
                    // FOLDER task bind to INIT request
                    if (RunInit(current_folder.initBody, current_folder))
                    {
                        // TASK LIST bind to folder FILE LIST
                        List<string> keys = new List<string>(current_folder.files.Keys);
                        foreach (var fileName in keys)
                        {
                            // This check can stop the pass partway through a folder, leaving its
                            // status at Checking or Upload.
                            if (IsTerminated)
                            {
                                return;
                            }

                            // A file missing from the dictionary counts as uploaded and is
                            // skipped.
                            bool uploaded = true;

                            // Возьмём из общего пула АЙДИШНИКОВ  ФАЙЛОВ. Если такого ещё не было, uploaded стала true, 
                            // и не гонялась !чексумма!.
                            lock (_statusLock)
                            {
                                if(current_folder.files.ContainsKey(fileName))
                                {
                                    uploaded = current_folder.files[fileName];
                                }
                            }

                            if (!uploaded)
                            {
                                // Будем проверять !чексуммы!.
                                SetTaskStatus(folderPath, ActionTypes.Checking);

                                bool match = false;
                                // If the checksum query itself fails, the flag stays false and the
                                // file is tried again on the next pass. A 404 comes back as
                                // success with no match, which leads to an upload.
                                if (RunChecksum(fileName, current_folder, out match))
                                {
                                    if (!match)
                                    {
                                        SetTaskStatus(folderPath, ActionTypes.Upload);
                                        if (RunUpload(fileName, current_folder))
                                        {
                                            uploaded = true;
                                        }
                                    }
                                    else
                                    {
                                        uploaded = true;
                                    }

                                    lock (_statusLock)
                                    {
                                        if( current_folder.files.ContainsKey(fileName) )
                                        {
                                            // A failed upload writes false back, so the file
                                            // counts against the total checked below.
                                            current_folder.files[fileName] = uploaded;
                                        }
                                    }
                                }
                                // Progress is reported only through ExLog, after each file that
                                // still needed work.
                                ExLog?.Invoke(string.Format("Uploaded {0}/{1}", current_folder.GetUploaded(), current_folder.files.Count));
                            }
                        }

                        SetTaskStatus(folderPath, ActionTypes.Completing);
                        // Its result is not checked; the outcome rests only on the uploaded count.
                        RunComplete(current_folder.completeBody, current_folder);

                        // For example, with 5 files of which 3 are flagged uploaded, the folder
                        // ends in Error with the message Загружено файлов 3/5.
                        if(current_folder.GetUploaded() != current_folder.files.Count)
                        {
                            SetTaskStatus(folderPath, ActionTypes.Error, string.Format("Загружено файлов {0}/{1}", current_folder.GetUploaded(), current_folder.files.Count ));
                        }
                        else
                        {
                            SetTaskStatus(folderPath, ActionTypes.Done);
                            if (RemoveFiles)
                            {
                                // Deletion uses the same key list, so every file of the folder is
                                // removed, including ones uploaded before this pass. An exception
                                // here turns the Done status into Error.
                                foreach (var fileName in keys)
                                {
                                    File.Delete(fileName);
                                }
                            }
                        }
                    }
                }
                catch( InvalidOperationException e )
                {
                    Log("Inavlid operation in task worker thread: " + e.Message + " " + e.StackTrace);
                    SetTaskStatus(folderPath, ActionTypes.Error, e.Message);
                }
                catch( Exception e )
                {
                    Log("Error in task worker thread: " + e.Message + " " + e.StackTrace);
                    SetTaskStatus(folderPath, ActionTypes.Error, e.Message);
                }
            }

            OnFinishProcessing?.Invoke();
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when the platform's own validation found no policy
            // errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private bool RunInit(string reqbody, FolderState f)
        {
            var req = WebRequest.Create(url_init) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "application/json";
 
            using (var writer = new System.IO.BinaryWriter(req.GetRequestStream()))
            {
                writer.Write(Encoding.UTF8.GetBytes(reqbody));
                writer.Close();
            }
            req.Credentials = new NetworkCredential(user, password);
            req.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

            bool ret;
            string body, rcode;
            ret = PerformRequest(req, out body, out rcode);

            Log(String.Format("Init: ret={0} body={1}", ret, body));
            // The body is parsed even when the request failed, and a non-empty folder message is
            // then preferred over rcode as the exception text.
            var initResult = f.ParseInit(body);
            if (!ret)
            {
                throw new Exception(f.message != "" ? f.message : rcode);
            }

            // A null result means the reply could not be read as an init answer. Otherwise the
            // true or false from ParseInit is returned as is and decides whether Go processes the
            // files.
            if (!initResult.HasValue)
            {
                throw new Exception("Ошибка авторизации: некорректный ответ сервера");
            }

            return initResult.Value;
        }

        private bool RunChecksum(string fname, FolderState f, out bool match)
        {
            var req = (HttpWebRequest)WebRequest.Create(f.PrepareChecksumRequest(url_checksum, fname));
            req.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback( ValidateServerCertificate );
            var localFileName = Path.GetFileName(fname);
            match = false;

            string body, rcode;
            // The last argument keeps a 404 out of the log. Below, a 404, reported in rcode as 404
            // Not Found, becomes success with match false.
            var ret = PerformRequest( req, out body, out rcode, true );
            Log( "Checksum: " + localFileName + " ret="+body);
        
            if( !ret && rcode.StartsWith("404") )
            {
                match = false;
                return true;
            }
            if(!ret)
            {
                return false;
            }

            // Тут анализируем !чексумму!

            match = f.ParseChecksum(fname, body);

            Log(String.Format("Checksum: {0} md5sum={1} match={2}", localFileName, body, match));
            return true;
        }

        private bool RunUpload(string fname, FolderState f)
        {
            var localFileName = Path.GetFileName(fname);
            try
            {
                var req = (HttpWebRequest)WebRequest.Create( f.PrepareUploadRequest(url_upload, fname) );

                // The "N" format gives 32 hex digits with no dashes, so the boundary cannot occur
                // in the part headers.
                var boundary = string.Format("-------------{0:N}", System.Guid.NewGuid());

                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.ServicePoint.Expect100Continue = true;
                req.KeepAlive = false;
                req.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                // The whole file is read into memory before the request stream opens. An IO
                // exception here is not caught by this method, so it reaches Go and marks the
                // folder Error.
                byte[] source = File.ReadAllBytes(fname);

                using (var writer = new System.IO.BinaryWriter(req.GetRequestStream()))
                {
                    // The body is one multipart part: the opening boundary line, the part headers
                    // with the file name in UTF-8, a blank line, the raw bytes, then the closing
                    // boundary with a trailing double dash.
                    writer.Write(Encoding.ASCII.GetBytes("--" + boundary + "\r\n"));
                    writer.Write(Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName( fname ) + "\"\r\n"));
                    writer.Write(Encoding.ASCII.GetBytes("Content-Type: application/octet-stream\r\n\r\n"));
                    writer.Write(source);
                    writer.Write(Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n"));
                    writer.Close();
                }
                Log( "Upload " + localFileName );

                string body, code;
                bool ret = PerformRequest(req, out body, out code);
                Log(String.Format("Upload {0} result={1}", localFileName, ret));
                return ret;
            }
            catch (WebException e)
            {
                // Only web exceptions are turned into a false result here.
                Log(string.Format("{0}", e));
            }
            return false;
        }
        
        private bool RunComplete(string reqbody, FolderState f)
        {
            var req = WebRequest.Create(url_complete) as HttpWebRequest;
            
            req.Method = "POST";
            req.ContentType = "application/json";
 
            using (var writer = new System.IO.BinaryWriter(req.GetRequestStream()))
            {
                writer.Write(Encoding.UTF8.GetBytes(reqbody));
                writer.Close();
            }
            req.Credentials = new NetworkCredential(user, password);
            req.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback( ValidateServerCertificate );

            string body, rcode;
            bool result;
            result = PerformRequest(req, out body, out rcode);

            Log(String.Format("Complete: ret={0} body={1}", result, body));

            if( result )
            {
                // A successful request still returns false if ParseComplete rejects the body.
                result = f.ParseComplete(body);
            }

            return result;
        }

        private bool PerformRequest(WebRequest req, out string body, out string rcode, bool swallow404WithoutLogging = false)
        {
            body = rcode = string.Empty;
            int tryCnt = 0;
            // Retry, Timeout and RetryTimeout are read from the configuration on each call;
            // Timeout and RetryTimeout are in seconds and are converted to milliseconds.
            int retryCount = ConfigCorewrap._CfgGetInt("Retry");
            int timeoutSeconds = ConfigCorewrap._CfgGetInt("Timeout");
            int retryTimeoutSeconds = ConfigCorewrap._CfgGetInt("RetryTimeout");
            req.Timeout = timeoutSeconds * 1000;
            bool serverProcessedRequest = false;
            // The loop makes Retry attempts; with Retry set to 0 no request is sent and false is
            // returned.
            while (tryCnt != retryCount)
            { 
                try
                {
                    var response = (HttpWebResponse)req.GetResponse();

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        // Trailing line breaks are trimmed from the body before callers parse it.
                        body = reader.ReadToEnd().TrimEnd('\r', '\n');

                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            LoggerCorewrap._Log("HTTP: {0} {1} BODY=[{2}]",
                                    (int)response.StatusCode,
                                    response.StatusDescription,
                                    body);
                        }
                        rcode = response.StatusDescription;
                    }

                    // A 200 returns at once. Any other status that reaches here repeats the
                    // request, with a pause only for 400, since other statuses leave
                    // serverProcessedRequest true.
                    serverProcessedRequest = true;

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        serverProcessedRequest = false;
                    }
                    continue;
                }
                catch (WebException webEx)
                {
                    // Any WebException ends the method with false and no pause, whether or not the
                    // server answered, so timeouts and error statuses are not retried.
                    var resp = (HttpWebResponse)webEx.Response;

                    if (resp != null)
                    {
                        var reader = new StreamReader(resp.GetResponseStream());
                        body = reader.ReadToEnd().TrimEnd('\r', '\n');
                        if( !(resp.StatusCode == HttpStatusCode.NotFound && swallow404WithoutLogging) )
                        {
                            Log(string.Format("HTTP ERROR {0} {1} BODY=[{2}]", (int)resp.StatusCode,resp.StatusDescription,body) );
                        }
                        // rcode gets the numeric code and the description, for example 404 Not
                        // Found, which RunChecksum tests by its prefix.
                        rcode = string.Format("{0} {1}", (int)resp.StatusCode, resp.StatusDescription);
                        resp.Close();
                    }
                    else
                    {
                        Log("ERROR: " + webEx.Message);
                        rcode = webEx.Message ?? "";
                    }

                    serverProcessedRequest = true;
                    return false;
                }
                catch(Exception ex)
                {
                    // Other exceptions are retried after the pause. With Retry 3, RetryTimeout 5
                    // and a failure on every attempt, there are three attempts, each followed by 5
                    // seconds of sleep, and then false.
                    LoggerCorewrap._Log("HTTP ERROR: {0}", ex.Message );
                    continue;
                }
                finally
                {
                    tryCnt++;
                    if (!serverProcessedRequest)
                    {
                        Thread.Sleep(retryTimeoutSeconds * 1000);
                    }
                }
            }
            return false;
        }

        public void PrepareUploadTasks(FolderInfo[] foldersInfo, string hostName, string userName, string userPass,
            UploadTaskBuilder.ExamType examType)
        {
            // Any previous folder set is discarded, and a FullPath repeated in foldersInfo makes
            // Dictionary.Add throw.
            folders.Clear();
            foreach (var folderInfo in foldersInfo)
            {
                folders.Add(folderInfo.FullPath, new FolderState(folderInfo, examType ));
            }

            user = userName;
            password = userPass;
            // The host is substituted into the init and complete templates only; the checksum and
            // upload templates go unchanged to FolderState, which builds the per-file URLs.
            url_init = ConfigCorewrap._CfgGet("GetChannelTemplate").Replace("(host)", hostName );
            url_complete = ConfigCorewrap._CfgGet("CompleteUploadTemplate").Replace("(host)",hostName);
            url_checksum = ConfigCorewrap._CfgGet("CheckFileUploaded");
            url_upload = ConfigCorewrap._CfgGet("UploadFileTemplate");
        }

        private void Log( string s )
        {
            if( ExLog != null )
            {
                ExLog?.Invoke(s);
            }
            else 
            {
                LoggerCorewrap._Log("{0}",s);
            }
        }
    }
}
