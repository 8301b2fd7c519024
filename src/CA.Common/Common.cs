/*
 * Static helpers that decode URL-safe Base64 into UTF-8 text, Base64-encode UTF-8 text, hash a
 * file's bytes with MD5 as lowercase hex, and serialize the machine name, OS version and user name
 * as JSON.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CA.Common
{
    public static class Common
    {
        //url安全的Base64（'-'、'_'，可省略'='）转为UTF-8文本
        public static String FromUrlSafeBase64String(String s)
        {
            s = s.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            // Trimmed '=' are put back to reach a multiple of four: an 11-character input pads to
            // (11+3)/4*4 = 12, which adds one '='.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')));
        }

        public static String ToBase64String(String s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        public static String GetMD5HashFromFile(String path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream file = File.OpenRead(path))
            {
                // Dashes are removed from BitConverter's output, so the result is 32 lowercase hex
                // characters.
                return BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToLower();
            }
        }

        public static String GetClientInfo()
        {
            return JsonConvert.SerializeObject(new { MachineName = Environment.MachineName, OSVersion = Environment.OSVersion.ToString(), UserName = Environment.UserName });
        }
    }
}
