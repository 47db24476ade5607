// Заменитель Блокнота Windows (notepad.exe; NotepadStandIn.exe, запускается сценарием notepad.exe): окно с текстом файла из командной строки, только для чтения.
// Хост заменителя КОМПАС-3D ставит папку с ним в PATH, чтобы «Открыть журнал PDM» (notepad.exe "<журнал>") работало.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace NotepadStandIn
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0].Trim('"') : null;
            string text;
            try { text = path == null ? "" : File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { text = "Не удалось открыть файл: " + ex.Message; }
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
                Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F),
                Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            };
            var form = new Form { Text = (path == null ? "Безымянный" : Path.GetFileName(path)) + " — Блокнот (заменитель)", Width = 900, Height = 600 };
            form.Controls.Add(box);
            form.Shown += (s, e) => { box.SelectionStart = box.TextLength; box.ScrollToCaret(); };
            Application.Run(form);
        }
    }
}
