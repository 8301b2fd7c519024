/*
 * Runs the whole decryption job when the form loads. It decodes the URL-safe Base64 JSON argument,
 * downloads the ciphertext into a GUID-named file under a fixed temp folder and writes an
 * unenvelope parameter file. It then launches the client registered for the UP protocol, passing
 * Base64 JSON that lists the four file paths. After the client exits, it polls for the output
 * file, posts that file's text with identifying fields to SubmitUrl and shows the server's msg.
 * ErrorMsg is the only download callback that reports anything; it ends the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CA.Common;
using ISXDESInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELDERA.Plugin.SELDEBEX
{
    public partial class FrmDencry : Form
    {
        /// <summary>
        /// The four paths share one GUID stem and differ by extension, e.g. stem g gives g,
        /// g.sxdesdata, g.sxdesinparaminfo and g.sxdesoutparaminfo.
        /// </summary>
        String in_file = "";
        String out_file = "";
        String in_param_file = "";
        String out_param_file = "";
        String Arg;
        /// <summary>
        /// The plugin object that opened this form; its Id and Version are sent with the decrypted
        /// content.
        /// </summary>
        private ISXDES ELDERA;
        public FrmDencry(ISXDES eldera, String arg)
        {
            InitializeComponent();
            Arg = arg;
            this.ELDERA = eldera;
        }

        private void FrmDencry_Load(object sender, EventArgs e)
        {
            // Arg must be URL-safe Base64 of a JSON object holding DencryContent, SubmitUrl,
            // MFileServerUrl, P and UP; a missing key makes the indexer return null, and ToString
            // then throws.
            JObject argJsonObject = JsonConvert.DeserializeObject(CA.Common.Common.FromUrlSafeBase64String(Arg)) as JObject;
            String DencryContent = argJsonObject["DencryContent"].ToString();
            String SubmitUrl = argJsonObject["SubmitUrl"].ToString();
            String MFileServerUrl = argJsonObject["MFileServerUrl"].ToString();
            String P = argJsonObject["P"].ToString();
            String UP = argJsonObject["UP"].ToString();
            // UP must equal this protocol name, ignoring case; otherwise the form reports failure
            // and exits before any file is written.
            if (!String.Equals(UP, "FJGGFWSIGNUU", StringComparison.OrdinalIgnoreCase))
            {
                label.Text = "解密失败";
                MessageBox.Show("解密失败：请检查一下是否已安装省公共CA软件并正确操作", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            //==================================解密文件 start====================================
            //1.创建 解密输入文件和解密输出文件
            String g_str = Guid.NewGuid().ToString();
            String ca_temp = "c:/ELDERA/TEMP";
            if (!Directory.Exists(ca_temp))
            {
                Directory.CreateDirectory(ca_temp);
            }
            in_file = ca_temp + "/" + g_str;//准备解密的文件（密文）
            out_file = ca_temp + "/" + g_str + ".sxdesdata";//解密输出文件
            in_param_file = ca_temp + "/" + g_str + ".sxdesinparaminfo";//解密输入参数文件（参数）
            out_param_file = ca_temp + "/" + g_str + ".sxdesoutparaminfo";//解密输出参数文件（结果参数）
            //2.输出参数文件
            File.WriteAllText(in_param_file, "{\"operation\":\"unenvelope_file\",\"rcpt_erts\":\"\"}");


            // DencryContent is itself a JSON string whose url field is appended directly to
            // MFileServerUrl, so the two must agree on the slash between them.
            String url = ((JObject)JsonConvert.DeserializeObject(DencryContent))["url"].ToString();
            var helper = new HttpHelper();
            helper.DownLoadCompleted += dn_completed;
            helper.DownLoadProgressChanged += dn_prc;
            helper.ErrorMsg += ErrorMsg;
            // The ciphertext is saved to in_file, the same path handed to the client as its input;
            // the client is launched right after this call returns.
            helper.DownFile(MFileServerUrl + url, in_file, "ELDERA");
            //7.启动插件step1
            //----------------------------启动 解密插件 start--------------------

            //parse参数
            String run_protocol = UP + "://" + CA.Common.Common.ToBase64String("{\"in_file\":\"" + in_file + "\",\"out_file\":\"" + out_file + "\",\"in_param_file\":\"" + in_param_file + "\",\"out_param_file\":\"" + out_param_file + "\"}");
            // The launch string is UP, then ://, then Base64 of a JSON object with the four paths,
            // built by concatenation so any quote in a path would break the JSON. The executable
            // comes from the default value of HKCR\UP\Shell\open\command; a missing key at any
            // level yields null through the ?. chain.
            object ca_client_command = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(UP)?.OpenSubKey("Shell")?.OpenSubKey("open")?.OpenSubKey("command")?.GetValue("");
            if (ca_client_command == null)
            {
                label.Text = "解密失败";
                MessageBox.Show("解密失败：请检查一下是否已安装省公共CA软件并正确操作", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            String ca_client_path = ca_client_command.ToString();
            // Quotes and the %1 placeholder are removed, e.g. "C:\x\client.exe" "%1" becomes
            // C:\x\client.exe after Trim; any other arguments in the command stay in the path.
            ca_client_path = ca_client_path.Replace("\"", "").Replace("%1", "").Trim();
            Process ps = new Process();
            ps.StartInfo = new ProcessStartInfo(ca_client_path, run_protocol);
            bool started = ps.Start();
            // Blocks the UI thread until the client process ends, so the form does not respond
            // while the client runs.
            ps.WaitForExit();
            // A .sxdencryurl log beside the data files records, one per line, the client path, the
            // launch string, the exit code and whether Start reported a new process.
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", ca_client_path);
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", "\r\n");
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", run_protocol);
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", "\r\n");
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", ps.ExitCode.ToString());
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", "\r\n");
            File.AppendAllText(ca_temp + "/" + g_str + ".sxdencryurl", started.ToString());
            // Polls once a second for at most 60 tries, about a minute after the client exits;
            // only out_file is checked, not out_param_file.
            int tryi = 0;
            do
            {
                if (File.Exists(out_file))
                {
                    break;
                }
                System.Threading.Thread.Sleep(1000);
                tryi++;
            } while (tryi < 60);
            if (!File.Exists(out_file))
            {
                label.Text = "解密失败";
                MessageBox.Show("解密失败：请检查一下是否已安装省公共CA软件并正确操作", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                //读取解密结果，然后提交
                String content = File.ReadAllText(out_file);

                // The decrypted text is posted as form fields together with P, the lowercased
                // plugin id, its version and client info.
                using (System.Net.WebClient serviceclient = new System.Net.WebClient())
                {
                    System.Collections.Specialized.NameValueCollection nv = new System.Collections.Specialized.NameValueCollection();
                    nv.Add("P", P);
                    nv.Add("caType", this.ELDERA.Id.ToLower());
                    nv.Add("Version", this.ELDERA.Version);
                    nv.Add("Other", CA.Common.Common.GetClientInfo());
                    nv.Add("Content", content);
                    nv.Add("Info", "{}");
                    // The reply bytes are decoded as UTF-8 and must parse to JSON with msg and
                    // result, otherwise the lookups throw; result selects the caption and icon.
                    JObject r = JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(serviceclient.UploadValues(SubmitUrl, "POST", nv))) as JObject;
                    String msg_r = r["msg"].ToString();
                    Boolean result_r = r["result"].ToObject<Boolean>();
                    MessageBox.Show(msg_r, result_r ? "提示" : "错误", MessageBoxButtons.OK, result_r ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                }
            }

            // Every path through the load handler ends the whole application, not just this form.
            Application.Exit();
        }

        void dn_prc(long value, long max, string contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.DownLoadProgressChangedEventHandler(dn_prc), new object[] { value, max, contextId });
                return;
            }
        }

        void dn_completed(string downFilePath, string contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.DownLoadCompletedEventHandler(dn_completed), new object[] { downFilePath, contextId });
                return;
            }
        }

        /// <summary>
        /// When called off the UI thread, the handler re-runs itself through Invoke with the same
        /// arguments and the first call returns. The UI-thread pass hides the form, shows the
        /// message and exits the application.
        /// </summary>
        void ErrorMsg(string content, string contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.ErrorMsgEventHandler(ErrorMsg), new object[] { content, contextId });
                return;
            }
            this.Hide();
            MessageBox.Show(content, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Application.Exit();
        }

        private void btn_qx_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

    }
}
