/*
 * Tracks the upload of one recording folder against a remote service. The constructor marks every
 * file as not uploaded and prepares the JSON init request. ParseInit reads the token, channel id
 * and receiver URL from the reply, and the Prepare methods fill URL templates or the completion
 * body from those values. ParseInit must succeed before the request builders are used, because
 * they depend on the fields it sets.
 */
using LoggerLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoUploader
{
    public class FolderState
    {
        public ActionTypes status;
        public string message;
        /// <summary>
        /// Maps each file path to whether it has been uploaded, with keys kept sorted by path.
        /// </summary>
        public SortedDictionary<String, bool> files = new SortedDictionary<String, bool>();
        public string initBody;
        public string completeBody;
        private UploadTaskBuilder.ExamType examType;
        private DateTime date;
        private String token;
        private String channel_uid;
        private String url;

        public FolderState(FolderInfo folderInfo, UploadTaskBuilder.ExamType examType)
        {
            foreach (var f in folderInfo.DirectoryFiles)
            {
                // Dictionary.Add throws on a duplicate key; the paths come from a single directory
                // listing.
                files.Add(f, false);
            }
            this.examType = examType;
            date = folderInfo.DirectoryTimestamp;
            status = ActionTypes.None;

            JObject p = new JObject();
            p.Add("region_code", folderInfo.RegionId.ToString("D2"));
            p.Add("point_code", folderInfo.PointId);
            p.Add("room_number", folderInfo.AuditoryNumber);
            p.Add("camera_view", folderInfo.CameraNumber);
            // A directory date of 2021-03-07 is sent as "2021-03-07".
            p.Add("date", String.Format("{0:D4}-{1:D2}-{2:D2}", date.Year, date.Month, date.Day));
            p.Add("exam_type", examType.ToString().ToLower());
            // The offset is sent in minutes, so a Timezone of 3 becomes 180.
            p.Add("offset", folderInfo.Timezone * 60);
            initBody = p.ToString(Newtonsoft.Json.Formatting.None);
        }

        public int GetUploaded()
        {
            // Counts only files flagged as uploaded.
            return files.Sum(f => f.Value ? 1 : 0);
        }

        public int GetFiles()
        {
            // Counts the files still flagged false, that is the remaining ones, not the total.
            return files.Sum(f => f.Value ? 0 : 1);
        }

        /// <summary>
        /// Returns true when all three keys are read, null when the body is not valid JSON, and
        /// false when a key is missing. In the false case, an "error" or "message" value from the
        /// reply is kept in message, and "message" wins if both exist.
        /// </summary>
        public bool? ParseInit(String body)
        {
            bool success = false;
            JObject p = null;
            try
            {
                p = JObject.Parse(body);
                // A missing key makes the indexer return null, so ToString throws
                // NullReferenceException, which leads to the false result.
                token = p["token"].ToString();
                channel_uid = p["channel_uid"].ToString();
                url = p["receiver_url"].ToString();
                completeBody = PrepareCompleteRequest();
                success = true;
            }
            catch (JsonReaderException)
            {
                LoggerCorewrap._Log("Init parse JsonReader error: {0}", body);
                return null;
            }
            catch (NullReferenceException ex)
            {
                LoggerCorewrap._Log("Init parse invalid key: {0}", ex);
                if (p.ContainsKey("error"))
                {
                    message = p["error"].ToString();
                    LoggerCorewrap._Log("error: {0}", p["error"]);
                }
                if (p.ContainsKey("message"))
                {
                    message = p["message"].ToString();
                    LoggerCorewrap._Log("message: {0}", p["message"]);
                }
            }
            return success;
        }

        public bool ParseChecksum(String fname, String md5)
        {
            // Compares the local file's MD5 with the first 32 characters of the server value,
            // ignoring case; a value shorter than 32 characters makes Substring throw.
            return UploadHelpers.CalculateFileMd5(fname).ToLower() == md5.Substring(0,32).ToLower();
        }

        public bool ParseComplete(String body)
        {
            return false;
        }

        /// <summary>
        /// Built inside ParseInit because it needs the channel_uid returned there.
        /// </summary>
        private String PrepareCompleteRequest()
        {
            JObject p = new JObject();
            p.Add("channel_uid", channel_uid);
            p.Add("date", String.Format("{0:D4}-{1:D2}-{2:D2}", date.Year, date.Month, date.Day));
            p.Add("exam_type", examType.ToString().ToLower());
            return p.ToString(Formatting.None);
        }

        public String PrepareChecksumRequest(String template, String fname)
        {
            // Plain text substitution of (host), (channeluid), (minuteid) and (token); (minuteid)
            // is the file name without extension, so 1600000000.spif gives 1600000000.
            return template.Replace("(host)", url)
                    .Replace("(channeluid)", channel_uid)
                    .Replace("(minuteid)", System.IO.Path.GetFileNameWithoutExtension(fname))
                    .Replace("(token)", token);
        }

        public String PrepareUploadRequest(String template, String fname)
        {

            // Also fills (md5), which hashes the whole file on every call.
            return template.Replace("(host)", url)
                    .Replace("(channeluid)", channel_uid)
                    .Replace("(minuteid)", System.IO.Path.GetFileNameWithoutExtension(fname))
                    .Replace("(token)", token)
                    .Replace("(md5)", UploadHelpers.CalculateFileMd5(fname));
        }
    }
}
