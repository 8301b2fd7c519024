/*
 * Runs the encryption job when the form loads. It decodes the URL-safe Base64 JSON argument and,
 * under a GUID stem in a fixed temp folder, writes EncryContent as the input file together with an
 * envelope parameter file. It launches the client registered under the FJGGFWSIGNUU key with
 * Base64 JSON listing the four paths, then polls for both output files. The encrypted file's MD5,
 * the result parameters and identifying fields are handed to QNHelper.ELDERA_Submit. The upload
 * callbacks run on the UI thread: completion shows the server reply and exits, while an error
 * shows a message and re-shows the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CA.Common;
using ISXDESInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELDERA.Plugin.SELDEBEX
{
    public partial class FrmEncry : Form
    {
        /// <summary>
        /// Here in_file holds the plaintext written from EncryContent, and out_param_file must also
        /// appear before anything is submitted.
        /// </summary>
        String in_file = "";
        String out_file = "";
        String in_param_file = "";
        String out_param_file = "";
        String Arg;
        private ISXDES ELDERA;
        public FrmEncry(ISXDES eldera, String arg)
        {
            InitializeComponent();
            Arg = arg;
            this.ELDERA = eldera;
        }

        private void FrmEncry_Load(object sender, EventArgs e)
        {
            // Arg must decode to a JSON object with EncryContent, SubmitUrl, QNTokenUrl and P; no
            // UP field is read because the protocol name is fixed below.
            JObject argJsonObject = JsonConvert.DeserializeObject(CA.Common.Common.FromUrlSafeBase64String(Arg)) as JObject;
            String EncryContent = argJsonObject["EncryContent"].ToString();
            String SubmitUrl = argJsonObject["SubmitUrl"].ToString();
            String QNTokenUrl = argJsonObject["QNTokenUrl"].ToString();
            String P = argJsonObject["P"].ToString();
            //==================================加密文件 start====================================
            //1.创建 加密输入文件和加密输出文件
            String g_str = Guid.NewGuid().ToString();
            String ca_temp = "c:/ELDERA/TEMP";
            if (!Directory.Exists(ca_temp))
            {
                Directory.CreateDirectory(ca_temp);
            }
            in_file = ca_temp + "/" + g_str;//准备加密的文件（原文）
            out_file = ca_temp + "/" + g_str + ".sxdesdata";//加密输出文件
            in_param_file = ca_temp + "/" + g_str + ".sxdesinparaminfo";//加密输入参数文件（参数）
            out_param_file = ca_temp + "/" + g_str + ".sxdesoutparaminfo";//加密输出参数文件（结果参数）
            //2.输出参数文件
            File.WriteAllText(in_file, EncryContent);
            // Written after in_file, this parameter file selects envelope_file with an empty
            // rcpt_erts.
            File.WriteAllText(in_param_file, "{\"operation\":\"envelope_file\",\"rcpt_erts\":\"\"}");
            //7.启动插件step1
            //----------------------------启动 加密插件 start--------------------
            String run_protocol = "FJGGFWSIGNUU://" + CA.Common.Common.ToBase64String("{\"in_file\":\"" + in_file + "\",\"out_file\":\"" + out_file + "\",\"in_param_file\":\"" + in_param_file + "\",\"out_param_file\":\"" + out_param_file + "\"}");
            // The client path is the default value of HKCR\FJGGFWSIGNUU\Shell\open\command; if any
            // key or the value is absent, the ?. chain yields null and the form fails before
            // launching.
            object ca_client_command = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("FJGGFWSIGNUU")?.OpenSubKey("Shell")?.OpenSubKey("open")?.OpenSubKey("command")?.GetValue("");
            if (ca_client_command == null)
            {
                label.Text = "加密失败";
                MessageBox.Show("加密失败：请检查一下是否已安装省公共CA软件并正确操作", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            String ca_client_path = ca_client_command.ToString();
            // Stripping quotes and %1 turns the registered open command into a bare executable
            // path.
            ca_client_path = ca_client_path.Replace("\"", "").Replace("%1", "").Trim();
            Process p1 = new Process()
            {
                StartInfo = new ProcessStartInfo(ca_client_path, run_protocol)
            };
            p1.Start();
            // The exit code is not read; success is judged only by the files checked below.
            p1.WaitForExit();
            int tryi = 0;
            do
            {
                // Both files must exist to stop early; each try sleeps one second, for at most 60
                // tries, and the check after the loop reports failure if either file is still
                // missing.
                if (File.Exists(out_file)&&File.Exists(out_param_file))
                {
                    break;
                }
                System.Threading.Thread.Sleep(1000);
                tryi++;
            } while (tryi < 60);
            if (!File.Exists(out_file)||!File.Exists(out_param_file))
            {
                label.Text = "加密失败";
                MessageBox.Show("加密失败：请检查一下是否已安装省公共CA软件并正确操作", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                //读取参数文件，然后提交
                String info = File.ReadAllText(out_param_file);
                // The same MD5 goes into the submit fields and into the token URL.
                String md5 = CA.Common.Common.GetMD5HashFromFile(out_file);
                Dictionary<string, string> keys = new Dictionary<string, string>();
                //将数据提交到七牛云存储
                keys.Add("md5", md5);
                keys.Add("caType", this.ELDERA.Id.ToLower());
                keys.Add("Version", this.ELDERA.Version);
                keys.Add("P", P);
                keys.Add("Info", info);
                // The handlers are attached to QNHelper's events through the type name, so each
                // load of a FrmEncry adds another subscription.
                QNHelper.UpLoadProgressChanged += upQN_prc;
                QNHelper.UpLoadCompleted += upQN_completed;
                QNHelper.ErrorMsg += upQN_error;
                // Both $(md5) and $(MD5) are replaced, e.g. a template ending h=$(md5) ends with
                // h= followed by the hash.
                String tokenUrl = QNTokenUrl.Replace("$(md5)", md5).Replace("$(MD5)", md5);
                // The uploaded object is named eldera_ plus the GUID stem plus .sxdesdata; a fresh
                // GUID is passed as the last argument.
                QNHelper.ELDERA_Submit(tokenUrl, out_file, "eldera_" + g_str + ".sxdesdata", SubmitUrl, keys, "ELDERA", Guid.NewGuid().ToString());
            }

            Application.Exit();
        }
        void upQN_prc(long value, long max, String tips, string contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new QNHelper.UpLoadProgressChangedEventHandler(upQN_prc), new object[] { value, max, tips, contextId });
                return;
            }
        }

        /// <summary>
        /// The upload result must be JSON with msg and result; result selects the caption and icon,
        /// and the application exits once the box is closed.
        /// </summary>
        void upQN_completed(string result, string contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new QNHelper.UpLoadCompletedEventHandler(upQN_completed), new object[] { result, contextId });
                return;
            }
            JObject r = JsonConvert.DeserializeObject(result) as JObject;
            String msg_r = r["msg"].ToString();
            Boolean result_r = r["result"].ToObject<Boolean>();
            MessageBox.Show(msg_r, result_r ? "提示" : "错误", MessageBoxButtons.OK, result_r ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            Application.Exit();
        }
        /// <summary>
        /// An upload error hides the form only for the message box and then shows it again, leaving
        /// the application running.
        /// </summary>
        void upQN_error(string content, string contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new QNHelper.ErrorMsgEventHandler(upQN_error), new object[] { content, contextId });
                return;
            }
            this.Hide();
            MessageBox.Show(content, "错误提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            this.Show();
        }

        private void btn_jm_Click(object sender, EventArgs e)
        {
            btn_jm.Enabled = false;
        }

        private void btn_qx_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

    }
}
