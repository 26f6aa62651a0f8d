/*
 * Computes a file's MD5 digest by streaming it from disk and returns it as lowercase hex, two
 * digits per byte, so 16 bytes give 32 characters.
 */
using System.IO;
using System.Linq;

namespace VideoUploader
{
    public class UploadHelpers
    {
        public static string CalculateFileMd5(string fileName)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    return md5.ComputeHash(stream).Aggregate("", (current, b) => current + $"{b:x2}");
                }
            }
        }
    }
}
