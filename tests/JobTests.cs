using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CA.Common;
using ISXDESInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELDERA.Plugin.SELDEBEX.Tests
{
    //CA客户端替身已注册，平台替身在App.config的端口上，它打印的行收在Lines
    public class StandIns : IDisposable
    {
        /// <summary>
        /// The port matches the argument passed to the server below, which binds only 127.0.0.1.
        /// </summary>
        public const String Url = "http://127.0.0.1:8791/";
        public readonly List<String> Lines = new List<String>();
        readonly Process server;

        public StandIns()
        {
            Register();
            server = Process.Start(new ProcessStartInfo(Exe("PlatformServer"), "8791") { UseShellExecute = false, RedirectStandardOutput = true });
            // The first line printed is the listening banner, written after the listener starts.
            // Reading it waits for the server to be ready, and the banner is kept out of Lines.
            server.StandardOutput.ReadLine();
            // The background reader keeps draining stdout so the server never blocks on a full
            // pipe, and it won't keep the test process alive.
            new Thread(() =>
            {
                String line;
                while ((line = server.StandardOutput.ReadLine()) != null)
                {
                    lock (Lines) Lines.Add(line);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Waits for exit so the key exists before any job starts; tests also call it to restore
        /// the key after deleting it.
        /// </summary>
        public static void Register() => Process.Start(Exe("CAClient"), "--register").WaitForExit();

        static String Exe(String name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");

        public void Dispose() => server.Kill();
    }

    public class JobTests : IClassFixture<StandIns>
    {
        readonly StandIns stand;

        public JobTests(StandIns stand)
        {
            this.stand = stand;
        }

        /// <summary>
        /// Builds a job argument: JSON, then UTF-8, then Base64 with padding trimmed and '+' to
        /// '-', '/' to '_', the form that Common.FromUrlSafeBase64String reads back.
        /// </summary>
        static String Arg(object arg) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(arg))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static String EncryArg(String content) => Arg(new { EncryContent = content, SubmitUrl = StandIns.Url + "submit", QNTokenUrl = StandIns.Url + "token?md5=$(md5)", P = "p1" });

        /// <summary>
        /// DencryContent is JSON whose url is the storage key, and MFileServerUrl is the address
        /// the server serves stored files under. UP names the CA client; these tests expect only
        /// FJGGFWSIGNUU to succeed.
        /// </summary>
        static String DencryArg(String key, String up) => Arg(new { DencryContent = JsonConvert.SerializeObject(new { url = key }), SubmitUrl = StandIns.Url + "submit", MFileServerUrl = StandIns.Url + "files/", P = "p2", UP = up });

        //运行action并关掉它弹出的消息框：返回各框的标题，以及平台替身其间打印的提交
        (List<String> Boxes, List<JObject> Submits, int Printed) Run(Action action)
        {
            List<String> boxes = new List<String>();
            // Lines printed before this run are skipped, so only this job's server output is
            // counted.
            int before = stand.Lines.Count;
            //每次在新线程上：Application.Exit()之后，本线程不再显示消息框
            Thread thread = new Thread(() =>
            {
                // A WinForms timer fires on this thread's message loop, which also runs while a
                // modal box is shown. Every 100 ms it records the title of each open form whose
                // type is named MessageBoxForm and closes it.
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
                {
                    timer.Tick += (sender, e) =>
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                        {
                            boxes.Add(box.Text);
                            box.Close();
                        }
                    };
                    // action runs on this same thread so its message loops fire the timer; the
                    // thread ends when action returns.
                    action();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // Gives the reader thread half a second to collect the lines the server printed for
            // this job.
            Thread.Sleep(500);
            lock (stand.Lines)
            {
                List<String> printed = stand.Lines.Skip(before).ToList();
                // Submits are the "submit " lines with those 7 characters removed, parsed as JSON.
                // /token prints nothing, so a Printed of 0 means no upload or submit reached the
                // server.
                return (boxes, printed.Where(l => l.StartsWith("submit ")).Select(l => JObject.Parse(l.Substring(7))).ToList(), printed.Count);
            }
        }

        [Fact]
        public void HostListsTheIdentity()
        {
            ISXDES plugin = new ELDERA();
            Assert.Equal(new[] { "SELDEBEX", "省公共统一CA", "20190618" }, new[] { plugin.Id, plugin.Name, plugin.Version });
            Assert.Equal(16, plugin.Icon.Width);
        }

        [Fact]
        public void EncryUploadsTheEnvelopeAndSubmitsItsMd5()
        {
            var run = Run(() => new ELDERA().Encry(EncryArg("hello")));
            //窗体每次加载都订阅QNHelper的静态事件，先前测试的窗体会再弹同一个框
            JObject submit = run.Submits.Single();
            // The md5 sent with the submit must equal the hash from the upload response, which the
            // server computes as the MD5 of the stored bytes.
            Assert.Equal(JObject.Parse(submit["Content"].ToString())["hash"], submit["md5"]);
            Assert.Equal(new[] { "seldebex", "20190618", "p1" }, new[] { submit["caType"], submit["Version"], submit["P"] }.Select(v => v.ToString()));
            Assert.Equal("提示", run.Boxes.Distinct().Single());
        }

        [Fact]
        public void DencryDownloadsUnenvelopesAndSubmitsThePlainText()
        {
            // Encrypts first so that the server holds an envelope; the upload response in the
            // submit's Content gives its key.
            JObject upload = JObject.Parse(Run(() => new ELDERA().Encry(EncryArg("密文 hello"))).Submits.Single()["Content"].ToString());
            var run = Run(() => new ELDERA().Dencry(DencryArg(upload["key"].ToString(), "FJGGFWSIGNUU")));
            Assert.Equal("密文 hello", run.Submits.Single()["Content"].ToString());
            Assert.Equal("提示", run.Boxes.Distinct().Single());
        }

        [Fact]
        public void DencryForAnotherCaClientShowsTheErrorAndSendsNothing()
        {
            // Both the CA client name and the key are unknown here; the test expects one error box
            // and no printed server line.
            var run = Run(() => new ELDERA().Dencry(DencryArg("none", "OTHER")));
            Assert.Equal(new[] { "错误" }, run.Boxes);
            Assert.Equal(0, run.Printed);
        }

        [Fact]
        public void WithoutTheCaClientRegisteredEachJobShowsTheErrorAndSendsNothing()
        {
            // Uploads while the client is still registered, so that the later Dencry has a stored
            // key to fetch.
            JObject upload = JObject.Parse(Run(() => new ELDERA().Encry(EncryArg("hello"))).Submits.Single()["Content"].ToString());
            // Removing the protocol key leaves no registered CA client; finally re-registers it so
            // later tests see it again.
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree("FJGGFWSIGNUU");
            try
            {
                var encry = Run(() => new ELDERA().Encry(EncryArg("hello")));
                var dencry = Run(() => new ELDERA().Dencry(DencryArg(upload["key"].ToString(), "FJGGFWSIGNUU")));
                Assert.Equal(new[] { "错误", "错误" }, encry.Boxes.Concat(dencry.Boxes));
                Assert.Equal(0, encry.Printed + dencry.Printed);
            }
            finally
            {
                StandIns.Register();
            }
        }

        [Fact]
        public void SubmitWithAFailingTokenAddressRaisesErrorMsgAndSendsNothing()
        {
            String error = null;
            QNHelper.ErrorMsgEventHandler handler = (content, contextId) => error = content;
            QNHelper.ErrorMsg += handler;
            // /missing makes the server throw KeyNotFoundException and answer 404; WebClient
            // raises that as a WebException whose message contains 404.
            var run = Run(() => QNHelper.ELDERA_Submit(StandIns.Url + "missing", Path.GetTempFileName(), "k", StandIns.Url + "submit", new Dictionary<string, string>(), "ELDERA", ""));
            // Unsubscribed right away because the static event outlives the test.
            QNHelper.ErrorMsg -= handler;
            Assert.Contains("404", error);
            Assert.Equal(0, run.Printed);
        }

        [Fact]
        public void DownFileOfAMissingFileRaisesErrorMsgAndNotCompleted()
        {
            String error = null, completed = null;
            HttpHelper helper = new HttpHelper();
            helper.ErrorMsg += (content, contextId) => error = content;
            helper.DownLoadCompleted += (path, contextId) => completed = path;
            // Called on the test thread because DownFile shows no box; the 404 thrown by
            // GetResponse is caught and reported through ErrorMsg.
            helper.DownFile(StandIns.Url + "files/missing", Path.GetTempFileName(), "ELDERA");
            Assert.Contains("404", error);
            Assert.Null(completed);
        }
    }
}
