// Заменитель КОМПАС-3D: запуск окна-хоста. Аргументы: документы для открытия (.m3d .a3d .cdw .spw)
// и необязательно --library <путь к PdmAddin.Kompas.dll> (по умолчанию — рядом с хостом).
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace KompasStandIn.Host
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // На Windows notepad.exe есть в системе; вне её заменитель (сценарий notepad.exe) лежит рядом с хостом.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string library = Path.Combine(dir, "PdmAddin.Kompas.dll");
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--library" && i + 1 < args.Length) library = args[++i];
                else files.Add(args[i]);
            }
            Application.EnableVisualStyles();
            Application.Run(new KompasHostForm(new KompasApplication(), library, files));
        }
    }
}
