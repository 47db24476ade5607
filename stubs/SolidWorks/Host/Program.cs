// Stand-in for SolidWorks: entry point of the host program. Usage:
//   SwHost.exe [--addin <path to PdmAddin.SolidWorks.dll>] [documents...]
// Without --addin the add-in is looked for beside SwHost.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace SwHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string addin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PdmAddin.SolidWorks.dll");
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--addin" && i + 1 < args.Length) addin = args[++i];
                else files.Add(args[i]);
            }
            Application.EnableVisualStyles();
            Application.Run(new HostForm(addin, files));
        }
    }
}
