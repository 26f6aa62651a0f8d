using System;
using System.Security.Cryptography;
using System.Text;

namespace Netlib2
{
    public class NetlibGuid
    {
        public static Guid GuidHashFromString(String input)
        {
            using (MD5 hash = MD5.Create())
            {
                Byte[] buffer = Encoding.Default.GetBytes(input);
                Byte[] md5 = hash.ComputeHash(buffer);
                return new Guid(md5);
            }
        }
    }
}
