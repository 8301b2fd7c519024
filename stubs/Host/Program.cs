// Stand-in for the host program that loads ISXDES plug-ins.
// Host.exe <plug-in dll> encry|dencry <argument>
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ISXDESInterface;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        //依赖从插件所在目录加载
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            String file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        Type type = Assembly.LoadFrom(args[0]).GetTypes().First(t => typeof(ISXDES).IsAssignableFrom(t));
        ISXDES plugin = (ISXDES)Activator.CreateInstance(type);
        plugin.Init();
        Console.WriteLine(plugin.Id + " " + plugin.Name + " " + plugin.Version + " " + plugin.Icon.Size);
        if (args[1] == "encry")
        {
            plugin.Encry(args[2]);
        }
        else
        {
            plugin.Dencry(args[2]);
        }
        Application.Run();
    }
}
