/*
 * Describes one recording directory laid out as <P..-K....-A....-H..>/<date-UTC±TZ>. Parse splits
 * the two folder names into region, point, room, camera, date and timezone. The file-backed
 * properties then lazily list the ten-digit .spif files inside it. That list is read once and
 * cached until Parse runs again, and it drives both the local time range of the recording and the
 * hash-based task directory name. Instances compare equal when their FullPath strings match.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VideoUploader
{
    public class FolderInfo : IEquatable<FolderInfo>
    {

        public const string VideoDirectoryPattern = @"^P\d\d-K\d\d\d\d-A\d\d\d\d-H\d\d$";
        /// <summary>
        /// Same as DateDirectoryPattern but without the end anchor, so it also matches names with
        /// trailing text.
        /// </summary>
        public const string DateDirectoryConvPattern = @"^\d\d\d\d-\d\d-\d\d-\d\d-\d\d-UTC.\d\d";
        public const string DateDirectoryPattern = @"^\d\d\d\d-\d\d-\d\d-\d\d-\d\d-UTC.\d\d$";
        /// <summary>
        /// Wildcard masks for directory enumeration; EnumerateFiles filters the results again with
        /// a regex.
        /// </summary>
        public const string DateDirectoryMask = "????-??-??-??-??-UTC???";
        public const string SpifFileMask = "??????????.spif";

        public string FullPath { get; set; }
        public DateTime DirectoryTimestamp { get; private set; }
        public int Timezone { get; set; }

        private DateTime _filesTimestampFrom;
        public DateTime FilesTimestampFrom
        {
            get {
                // Reading either time bound triggers the cached file scan first, so the values
                // depend on the directory contents, not only on Parse.
                EnumerateFiles();
                return _filesTimestampFrom;
            }
            set { _filesTimestampFrom = value; }
        }

        private DateTime _filesTimestampTo;
        public DateTime FilesTimestampTo
        {
            get {
                EnumerateFiles();
                return _filesTimestampTo;
            }
            set { _filesTimestampTo = value; }
        }

        private string[] _directoryFiles;
        public string[] DirectoryFiles
        {
            get
            {
                EnumerateFiles();
                return _directoryFiles;
            }
        }

        public int RegionId { get; set; }
        public string PointId { get; set; }
        public string AuditoryNumber { get; set; }
        public int CameraNumber { get; set; }

        /// <summary>
        /// Expects a path whose last segment matches DateDirectoryPattern and whose parent matches
        /// VideoDirectoryPattern, and throws otherwise.
        /// </summary>
        public void Parse(string pathName)
        {
            FullPath = pathName;
            string directory = Path.GetFileName(pathName);
            string parent = Path.GetFileName(Path.GetDirectoryName(pathName));

            if (directory == null)
                throw new Exception("Unable to extract current directory name from specified path");
            if (parent == null)
                throw new Exception("Unable to extract parent directory name from specified path");
            if (!Regex.IsMatch(parent, VideoDirectoryPattern))
                throw new Exception(@"Invalid parent directory name format - must be P??-K????-A????-H??");
            if (!Regex.IsMatch(directory, DateDirectoryPattern))
                throw new Exception("Invalid video directory name format - must be YYYY-MM-DD-HH-mm-UTC<+/->TZ");

            // Fixed offsets follow the pattern: for the parent "P12-K3456-A7890-H01" this gives
            // RegionId 12, PointId "3456", AuditoryNumber "7890" and CameraNumber 1.
            RegionId = int.Parse(parent.Substring(1, 2));
            PointId = parent.Substring(5, 4);
            AuditoryNumber = parent.Substring(11, 4);
            CameraNumber = int.Parse(parent.Substring(17, 2));
         
            // Only the leading yyyy-MM-dd part is parsed, so DirectoryTimestamp is midnight of
            // that date and the hour and minute in the name are ignored.
            DirectoryTimestamp = DateTime.Parse(directory.Substring(0, 10));

            // The last three characters hold the sign and two offset digits: "...-UTC+03" parses
            // "03" to 3, and "...-UTC-05" parses "-05" to -5.
            int si = directory.Length - 3;
            Timezone = directory[si] == '+'
                ? int.Parse(directory.Substring(si + 1)) 
                : int.Parse(directory.Substring(si));

            // Clearing both caches makes the next property read rescan the new path and rebuild
            // the task name.
            _directoryFiles = null;
            _directoryName = null;
        }

        private void EnumerateFiles()
        {
            if (_directoryFiles != null)
                return;
            // The regex accepts any path containing ten digits followed by .spif; sorting the
            // strings also orders them numerically because all names have the same digit count.
            var directoryFiles = Directory.EnumerateFiles(FullPath, SpifFileMask).Where(file => Regex.IsMatch(file, "\\d\\d\\d\\d\\d\\d\\d\\d\\d\\d\\.spif")).ToList();
            directoryFiles.Sort();
            _directoryFiles = directoryFiles.ToArray();
            if (_directoryFiles.Any()) {
                // File names are read as Unix seconds and shifted by Timezone hours into local
                // time. The end bound gets 59 more seconds, to the last second of that minute.
                // With no matching files, both bounds keep their earlier values.
                FilesTimestampFrom = UnixTimeToDateTime(int.Parse(Path.GetFileNameWithoutExtension(_directoryFiles.First()).Substring(0, 10))) + TimeSpan.FromHours(Timezone);
                FilesTimestampTo = UnixTimeToDateTime(int.Parse(Path.GetFileNameWithoutExtension(_directoryFiles.Last()).Substring(0, 10))) + TimeSpan.FromHours(Timezone) + TimeSpan.FromSeconds(59);
            }
        }

        public bool Equals(FolderInfo info)
        {
            if (info == null)
            {
                return false;
            }
            // Equality is an exact, case-sensitive comparison of the path string only.
            return FullPath == info.FullPath;
        }

        /// <summary>
        /// Both conversions use a 1970-01-01 origin with unspecified Kind and apply no time-zone
        /// conversion; for example, 90 seconds past the origin converts to 90.0 and back.
        /// </summary>
        public static double DateTimeToUnixTime(DateTime datetime)
        {
            var unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (datetime - unixStart).TotalMilliseconds / 1000.0;
        }

        public static DateTime UnixTimeToDateTime(double timestamp)
        {
            var unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return unixStart.AddSeconds(timestamp);
        }

        private string _directoryName;
        /// <summary>
        /// Builds the name once and caches it. The MD5 of all file names without extension, one per
        /// line, is rendered as uppercase hex. It goes after the parent-style prefix and the first
        /// file's ten-digit timestamp, giving P12-K3456-A7890-H01-T&lt;first&gt;-M&lt;32 hex
        /// chars&gt;. At least one file is required, since First() throws on an empty list.
        /// </summary>
        public string GetTaskDirectoryName()
        {
            if(String.IsNullOrEmpty(_directoryName))
            {
                EnumerateFiles();
                var md5source = new StringBuilder();
                foreach(var file in _directoryFiles)
                {
                    var fn = Path.GetFileNameWithoutExtension(file) ?? "null";
                    md5source.AppendLine(fn);
                }
                
                using (var md5 = MD5.Create())
                {
                    String md5_string = md5
                        .ComputeHash(Encoding.UTF8.GetBytes(md5source.ToString()))
                        .Aggregate("", (current, hashNibble) => current + string.Format("{0:X2}", hashNibble));
                    _directoryName = String.Format("P{0:D2}-K{1}-A{2}-H{3:D2}-T{4}-M{5}", 
                        RegionId, PointId, AuditoryNumber, CameraNumber, 
                        Path.GetFileName(_directoryFiles.First()).Substring(0, 10),
                        md5_string);
                }
            }
            return _directoryName;
        }
    }
}
