// Stand-in for the provincial CA client program, which holds the user's certificate on a device.
// CAClient.exe --register             writes HKEY_CLASSES_ROOT\FJGGFWSIGNUU\Shell\open\command
// CAClient.exe FJGGFWSIGNUU://<Base64 of {in_file, out_file, in_param_file, out_param_file}>
// Its envelope is NOT real cryptography: a marker line and the Base64 of the bytes, to be turned back.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

static class Program
{
    const String Marker = "STAND-IN ENVELOPE\n";

    static void Main(string[] args)
    {
        if (args[0] == "--register")
        {
            Registry.ClassesRoot.CreateSubKey(@"FJGGFWSIGNUU\Shell\open\command").SetValue("", "\"" + Assembly.GetExecutingAssembly().Location + "\" \"%1\"");
            return;
        }
        JObject files = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(args[0].Substring(args[0].IndexOf("://") + 3))));
        String inFile = files["in_file"].ToString(), outFile = files["out_file"].ToString();
        String operation = JObject.Parse(File.ReadAllText(files["in_param_file"].ToString()))["operation"].ToString();
        if (!File.Exists(inFile))
        {
            return;
        }
        if (operation == "envelope_file")
        {
            File.WriteAllText(outFile, Marker + Convert.ToBase64String(File.ReadAllBytes(inFile)));
        }
        else if (operation == "unenvelope_file" && File.ReadAllText(inFile).StartsWith(Marker))
        {
            File.WriteAllBytes(outFile, Convert.FromBase64String(File.ReadAllText(inFile).Substring(Marker.Length)));
        }
        else
        {
            return;
        }
        File.WriteAllText(files["out_param_file"].ToString(), new JObject { ["operation"] = operation, ["result"] = "ok" }.ToString());
    }
}
