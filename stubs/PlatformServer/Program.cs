// Stand-in for the web platform that starts the plug-in, and for the Qiniu storage it uploads to.
// PlatformServer.exe [port]: on 127.0.0.1, GET /token, POST /upload, GET /files/<key>, POST /submit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    static readonly HashSet<string> tokens = new HashSet<string>();
    static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8790") + "/");
        listener.Start();
        Console.WriteLine("listening on " + listener.Prefixes.First());
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerResponse response = context.Response;
            byte[] answer;
            try
            {
                answer = Answer(context.Request);
            }
            catch (Exception ex)
            {
                response.StatusCode = ex is KeyNotFoundException ? 404 : 400;
                answer = Encoding.UTF8.GetBytes(ex.Message);
            }
            response.OutputStream.Write(answer, 0, answer.Length);
            response.Close();
        }
    }

    static byte[] Answer(HttpListenerRequest request)
    {
        String path = request.Url.AbsolutePath;
        if (path.StartsWith("/files/"))
        {
            return files[path.Substring("/files/".Length)];
        }
        if (path == "/token")
        {
            String token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return Json(new { uptoken = token });
        }
        if (path != "/upload" && path != "/submit")
        {
            throw new KeyNotFoundException(path);
        }
        StreamContent content = new StreamContent(request.InputStream);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
        if (path == "/upload")
        {
            Dictionary<string, HttpContent> form = content.ReadAsMultipartAsync().Result.Contents.ToDictionary(part => part.Headers.ContentDisposition.Name.Trim('"'));
            // Any token that this process handed out at /token is accepted; Qiniu instead checks a
            // signed upload token.
            if (!tokens.Contains(form["token"].ReadAsStringAsync().Result))
            {
                throw new ArgumentException("unknown token");
            }
            String key = form["key"].ReadAsStringAsync().Result;
            files[key] = form["file"].ReadAsByteArrayAsync().Result;
            Console.WriteLine("stored " + key);
            // hash is the MD5 of the stored bytes, so it can be compared with a submitted md5;
            // Qiniu answers uploads with its own etag hash, which is not an MD5.
            return Json(new { key, hash = Md5(files[key]) });
        }
        var fields = content.ReadAsFormDataAsync().Result;
        Console.WriteLine("submit " + JsonConvert.SerializeObject(fields.AllKeys.ToDictionary(k => k, k => fields[k])));
        String why = null;
        if (fields["md5"] != null)
        {
            files.TryGetValue(JObject.Parse(fields["Content"])["key"].ToString(), out byte[] stored);
            why = stored == null ? "文件未上传" : Md5(stored) != fields["md5"] ? "md5不符" : null;
        }
        return Json(new { result = why == null, msg = why ?? "提交成功" });
    }

    static String Md5(byte[] bytes)
    {
        return BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", "").ToLower();
    }

    static byte[] Json(object value)
    {
        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
    }
}
