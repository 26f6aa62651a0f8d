/*
 * Finds recording folders ready for upload under a start path. A start path that is itself a date
 * folder inside a video folder and holds files matching the file mask becomes the only result.
 * Otherwise the tree is walked breadth-first for folders matching a fixed name mask. Each one that
 * passes the video-folder pattern has its date subfolders checked, and each date subfolder with
 * matching files is parsed into a FolderInfo.
 */
using LoggerLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VideoUploader
{
    public class UploadTaskBuilder
    {
        public enum ExamType
        {
            Gia9,
            Gia11
        };
        
        private static bool IsDateDirectory( string pathName )
        {
            string recordingDir = Path.GetFileName( pathName );
            // The null check guards against a null path, because Path.GetFileName returns null
            // only for null input.
            return recordingDir != null && Regex.IsMatch( recordingDir , FolderInfo.DateDirectoryConvPattern );
        }

        private static bool IsVideoDirectory(string pathName)
        {
            string videoDir = Path.GetFileName( pathName );
            return videoDir != null && Regex.IsMatch( videoDir , FolderInfo.VideoDirectoryPattern ) ;
        }

        /// <summary>
        /// Walks breadth-first with a queue and collects matches from every level below root, but
        /// never root itself. The two try blocks are separate so that a failure to list matches
        /// still lets the walk go deeper. Folders that throw are skipped silently.
        /// </summary>
        private static IEnumerable<string> EnumerateDirectoriesEx(string root, string mask, bool searchSubfolders)
        {
            var directories = new Queue<string>();
            var result = new List<string>();

            directories.Enqueue(root);

            while (directories.Count > 0)
            {
                var currentDir = directories.Dequeue();
                try
                {
                    result.AddRange(Directory.GetDirectories(currentDir, mask, SearchOption.TopDirectoryOnly));
                }
                catch
                {
                    // Пропускаем папки с ошибками (например, отсутствие прав доступа)
                }
                try
                {
                    if (searchSubfolders)
                    {
                        foreach (var subDir in Directory.GetDirectories(currentDir, "*", SearchOption.TopDirectoryOnly))
                        {
                            directories.Enqueue(subDir);
                        }
                    }
                }
                catch
                {
                    // Пропускаем папки с ошибками (например, отсутствие прав доступа)
                }
                       
            }
            return result;
        }
        public static FolderInfo[] EnumerateDirectories(string startPath)
        {
            List<FolderInfo> tasks = new List<FolderInfo>();

            // startPath это папка с датой ".../P08-K6015-A6430-H02/2024-10-31-09-48-UTC+03"

            if (IsDateDirectory(startPath))
            {
                // The parent of a date folder is expected to be the video folder.
                string videoFolder = Path.GetDirectoryName(startPath);
                if (videoFolder != null && IsVideoDirectory(videoFolder) && Directory.EnumerateFiles(startPath, FolderInfo.SpifFileMask).Any())
                {
                    FolderInfo folderInfo = new FolderInfo();
                    folderInfo.Parse(startPath);
                    tasks.Add(folderInfo);
                    // Returning early skips the full tree walk.
                    return tasks.ToArray();
                }
            }

            // The start path is included so that a video folder passed in directly is also
            // scanned.
            List<string> folders = new List<string> { startPath };
            folders.AddRange(EnumerateDirectoriesEx(startPath, "P??-K????-A????-H??", true));

            // The wildcard mask is coarse, and the regex decides the final match.
            foreach (var folder in folders.Where(IsVideoDirectory).ToList())
            {
                foreach (string recordingFolder in Directory.EnumerateDirectories(folder, FolderInfo.DateDirectoryMask))
                {
                    if (Directory.EnumerateFiles(recordingFolder, FolderInfo.SpifFileMask).Any())
                    {

                        // One folder that fails to parse is logged and skipped without aborting
                        // the rest.
                        try {
                            FolderInfo folderInfo = new FolderInfo();
                            folderInfo.Parse(recordingFolder);
                            tasks.Add(folderInfo);
                        }
                        catch (Exception ex)
                        {
                            LoggerCorewrap._Log("Folder {0} exception: {1}",recordingFolder, ex.Message);                        
                        }
                   }
                }

            }

            return tasks.ToArray();
        }
    }
}
