/*
 * Downloads a URL into a file synchronously, copying it in 8 KB chunks. It reports through events
 * rather than throwing: progress for each chunk, completion once at the end, or an error message.
 * None of these calls passes a context id, so handlers always receive the default empty string.
 */
using System;
using System.IO;
using System.Net;

namespace CA.Common
{
    public class HttpHelper
    {
        public delegate void DownLoadProgressChangedEventHandler(long value, long max, string contextId = "");
        public delegate void DownLoadCompletedEventHandler(string downFilePath, string contextId = "");
        public delegate void ErrorMsgEventHandler(string content, string contextId = "");
        public event DownLoadProgressChangedEventHandler DownLoadProgressChanged;
        public event DownLoadCompletedEventHandler DownLoadCompleted;
        public event ErrorMsgEventHandler ErrorMsg;

        //同步下载url到filePath
        public void DownFile(string url, string filePath, string userAgent)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(filePath))
                {
                    byte[] buffer = new byte[8192];
                    long value = 0;
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        value += n;
                        // max is the response's ContentLength, which is -1 when the server sends
                        // none, so value can then exceed max.
                        DownLoadProgressChanged?.Invoke(value, response.ContentLength);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure lands here and reports only its message, including a 404, which
                // GetResponse throws as a WebException. A partly written file can stay on disk,
                // and DownLoadCompleted is not raised.
                ErrorMsg?.Invoke(ex.Message);
                return;
            }
            DownLoadCompleted?.Invoke(filePath);
        }
    }
}
