/*
 * Uploads a file to Qiniu storage through its HTTP form-upload endpoint and then posts the result
 * to a submit address. ELDERA_Submit fetches a JSON upload token and calls Upload, which streams a
 * hand-built multipart body and returns the storage server's response text. It then sends that
 * text as the Content field alongside the caller's keys. The events are static, so every
 * subscriber receives every progress, completion and error raised by any caller. A failure at any
 * step ends in ErrorMsg, with no exception and no completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CA.Common
{
    //七牛云存储表单上传（HTTP接口，不用SDK）
    public static class QNHelper
    {
        public delegate void UpLoadProgressChangedEventHandler(long value, long max, String tips, string contextId = "");
        public delegate void UpLoadCompletedEventHandler(string result, string contextId = "");
        public delegate void ErrorMsgEventHandler(string content, string contextId = "");
        public static event UpLoadProgressChangedEventHandler UpLoadProgressChanged;
        public static event UpLoadCompletedEventHandler UpLoadCompleted;
        public static event ErrorMsgEventHandler ErrorMsg;

        /// <summary>
        /// Read from the QNUploadUrl app setting on each access; the public Qiniu upload host is
        /// used when the setting is absent.
        /// </summary>
        static String UploadUrl => ConfigurationManager.AppSettings["QNUploadUrl"] ?? "https://upload.qiniup.com";

        //取上传凭证，上传文件，再把keys和上传结果(Content)提交到submitUrl
        public static void ELDERA_Submit(string tokenUrl, string filePath, string key, string submitUrl, Dictionary<string, string> keys, string userAgent, string contextId)
        {
            String result;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = userAgent;
                    // The token response must be a JSON object with an uptoken member; anything
                    // else throws here and is reported through ErrorMsg.
                    String token = JObject.Parse(client.DownloadString(tokenUrl))["uptoken"].ToString();
                    String upload = Upload(token, filePath, key, userAgent, contextId);
                    NameValueCollection nv = new NameValueCollection();
                    foreach (KeyValuePair<string, string> kv in keys)
                    {
                        nv.Add(kv.Key, kv.Value);
                    }
                    // The upload response text is appended after the caller's keys.
                    nv.Add("Content", upload);
                    result = Encoding.UTF8.GetString(client.UploadValues(submitUrl, "POST", nv));
                }
            }
            catch (Exception ex)
            {
                ErrorMsg?.Invoke(ex.Message, contextId);
                return;
            }
            // Raised only after the submit response was read; result is that response decoded as
            // UTF-8.
            UpLoadCompleted?.Invoke(result, contextId);
        }

        static String Upload(string token, string filePath, string key, string userAgent, string contextId)
        {
            String boundary = Guid.NewGuid().ToString("N");
            // Part header template: {0} is the field name, and {1} is extra header text that only
            // the file part uses, for its filename and Content-Type.
            String field = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"{1}\r\n\r\n";
            // Parts go in the order token, key, file. The head ends with the file part's blank
            // line, so the raw file bytes follow directly.
            byte[] head = Encoding.UTF8.GetBytes(String.Format(field, "token", "") + token + "\r\n" + String.Format(field, "key", "") + key + "\r\n"
                + String.Format(field, "file", "; filename=\"" + key + "\"\r\nContent-Type: application/octet-stream"));
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UploadUrl);
            request.Method = "POST";
            request.UserAgent = userAgent;
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            using (FileStream file = File.OpenRead(filePath))
            {
                // Set before GetRequestStream. It must equal exactly the bytes written (head, the
                // whole file, tail), or the request fails.
                request.ContentLength = head.Length + file.Length + tail.Length;
                using (Stream output = request.GetRequestStream())
                {
                    output.Write(head, 0, head.Length);
                    byte[] buffer = new byte[8192];
                    int n;
                    while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        // Progress is the file position over its length, so it reaches the full
                        // length before the tail is sent and before the server answers.
                        UpLoadProgressChanged?.Invoke(file.Position, file.Length, "正在上传", contextId);
                    }
                    output.Write(tail, 0, tail.Length);
                }
            }
            // A non-success status throws a WebException here, which ELDERA_Submit's catch turns
            // into ErrorMsg.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
