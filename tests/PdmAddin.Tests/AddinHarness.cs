using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KompasStandIn;
using Newtonsoft.Json;
using PdmAddin.Api;
using PdmAddin.Core;
using PdmAddin.Kompas;
using PdmAddin.UI;
using SolidWorks.Interop.sldworks;

namespace PdmAddin.Tests
{
    /// <summary>
    /// Надстройка в заменителе SolidWorks или КОМПАС, собранная так, как её собирают SwAddin.ConnectToSW и
    /// PdmKompasLibrary.InitLibrary (клиент PDM, рабочая папка, хост CAD, PdmService, PdmCommands), но вошедшая
    /// на сервер-замену из PdmServerFixture. Документы — во временной папке; действия с окнами — для DialogDriver.
    /// </summary>
    public sealed class AddinHarness : IDisposable
    {
        private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        private AddinHarness(PdmServerFixture server, string user, string password, SwApplication sw, KompasApplication kompas)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DATA_HOME")))
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "pdm-tests-data"));
            Sw = sw;
            Kompas = kompas;
            Api = server.Login(user, password);
            Workspace = new LocalWorkspace();
            Pdm = new PdmService(sw != null ? (ICadHost)new SwCadHost(sw) : new KompasCadHost(kompas), Api, Workspace);
            Commands = new PdmCommands(Api, Pdm, Workspace);
            Dir = Path.Combine(Path.GetTempPath(), "pdm-addin-" + _tag);
            Directory.CreateDirectory(Dir);
            ProjectId = Api.GetProjectsAsync().GetAwaiter().GetResult().Single(p => p.Name == "Демо-проект").Id;
        }

        public static AddinHarness ForSolidWorks(PdmServerFixture server, string user = "ivanov", string password = "ivanov123")
            => new AddinHarness(server, user, password, new SwApplication(), null);

        public static AddinHarness ForKompas(PdmServerFixture server, string user = "ivanov", string password = "ivanov123")
            => new AddinHarness(server, user, password, null, new KompasApplication());

        public SwApplication Sw { get; }
        public KompasApplication Kompas { get; }
        public ApiClient Api { get; }
        public LocalWorkspace Workspace { get; }
        public PdmService Pdm { get; }
        public PdmCommands Commands { get; }
        public string Dir { get; }
        public Guid ProjectId { get; }

        public Guid Folder(string name) =>
            Api.GetFoldersAsync(ProjectId).GetAwaiter().GetResult().Single(f => f.Name == name).Id;

        /// <summary>Имя, своё для каждого теста: имена в PDM уникальны во всём хранилище, а сервер у тестов общий.</summary>
        public string Name(string stem, string extension = "") => stem + "-" + _tag + extension;

        /// <summary>Документ заменителя (объект пишется в JSON) в папке теста; возвращает полный путь.</summary>
        public string Write(string fileName, object document)
        {
            string path = Path.Combine(Dir, fileName);
            File.WriteAllText(path, JsonConvert.SerializeObject(document, Formatting.Indented));
            return path;
        }

        /// <summary>Открыть документ в окне CAD, как его открывает пользователь.</summary>
        public void Open(string path)
        {
            if (Kompas != null)
            {
                Kompas.Documents.Open(path, true, false);
                return;
            }
            int errors = 0, warnings = 0;
            Sw.OpenDoc6(path, Array.IndexOf(SwDocumentData.Types, SwDocumentData.TypeOfExtension(path)) + 1, 1, "", ref errors, ref warnings);
        }

        private static readonly double[] BoxVertices = { 0, 0, 0, 40, 0, 0, 0, 30, 0, 40, 30, 0, 0, 0, 3, 40, 0, 3, 0, 30, 3, 40, 30, 3 };
        private static readonly int[] BoxTriangles = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

        /// <summary>Деталь SolidWorks (заменитель): свойства и сетка — пластина 40×30×3 мм.</summary>
        public static object SwPart(string designation, string name) => new
        {
            type = "part",
            properties = new { Обозначение = designation, Наименование = name },
            mesh = new { vertices = BoxVertices, triangles = BoxTriangles }
        };

        /// <summary>Деталь КОМПАС (заменитель): обозначение, наименование, масса и та же пластина (может быть листовой).</summary>
        public static object KompasPart(string marking, string name, bool sheetMetal = false) => new
        {
            Marking = marking,
            Name = name,
            Mass = 28.3,
            SheetMetal = sheetMetal,
            Mesh = new
            {
                Vertices = Enumerable.Range(0, 8).Select(i => BoxVertices.Skip(i * 3).Take(3).ToArray()),
                Triangles = Enumerable.Range(0, 12).Select(i => BoxTriangles.Skip(i * 3).Take(3).ToArray())
            }
        };

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // ---- окна надстройки ----

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && (match == null || match(t))) return t;
                var inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Нажать кнопку окна по надписи (true — для цепочек в правилах DialogDriver).</summary>
        public static bool Click(Control root, string text)
        {
            Find<Button>(root, b => b.Text == text).PerformClick();
            return true;
        }

        /// <summary>Выбор папки «Демо-проект / <paramref name="folder"/>»: раскрыть проект, дождаться папок, выбрать, принять.</summary>
        public static bool PickFolder(ProjectFolderPickerForm form, string folder)
        {
            var tree = Find<TreeView>(form);
            var project = tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == "[Проект] Демо-проект");
            var node = project?.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == "[Папка] " + folder);
            if (node == null)
            {
                project?.Expand();
                return false;
            }
            tree.SelectedNode = node;
            ((Button)form.AcceptButton).PerformClick();
            return true;
        }

        /// <summary>Ввести текст в окно ввода (CommentForm) и нажать OK.</summary>
        public static bool Answer(CommentForm form, string text)
        {
            Find<TextBox>(form).Text = text;
            ((Button)form.AcceptButton).PerformClick();
            return true;
        }

        /// <summary>Окно «Сохранить в PDM» собрало состав и правила производных, не занято и ничем не перекрыто.</summary>
        public static bool Ready(SaveToPdmForm form) =>
            !Application.OpenForms.Cast<Form>().Any(o => o != form && o.Visible && o.Modal)
            && Find<Button>(form, b => b.Text == "Сохранить отмеченные").Enabled
            && Find<DataGridView>(form).Enabled
            && Find<Label>(form, l => l.Text.StartsWith("Загрузка правил")) == null;
    }
}
