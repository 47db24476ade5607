// Заменитель КОМПАС-3D: главное окно хоста. Делает для библиотеки то, что делает КОМПАС, и не больше:
// создаёт класс библиотеки из её сборки, вызывает InitLibrary(IApplication), FillLibraryMenu в своё меню «PDM»,
// спрашивает GetLibraryCommandState/GetDisableReason для доступности и галочек, RunLibraryCommand(id, 0) по щелчку,
// ставит кнопки на панель по appCommand из PdmKompas.xml рядом с библиотекой, держит открытые документы
// с активным (открытые и новые, ещё без файла) и вызывает BeginUnloadLibrary при закрытии.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Kompas6Constants;
using KompasAPI7;
using KompasLibrary;

namespace KompasStandIn.Host
{
    /// <summary>
    /// A Windows Forms window that hosts a library assembly. On load it stores its window handle in
    /// the application object, then loads and initialises the library and lets it fill the PDM menu
    /// through the nested menu builder. It then adds toolbar buttons from the XML file beside the
    /// library and opens the start files. Menu items and buttons carry their command id in Tag.
    /// RefreshCommandStates runs every 500 ms, when the menu opens, after each command and after
    /// each redraw of the document list, and it reads enable, check and disable reason for every
    /// item with an int tag. Document changes from other threads reach ShowDocuments through
    /// BeginInvoke. ShowDocuments rebuilds the list under _showingDocuments, so the selection it
    /// sets does not make a document active.
    /// </summary>
    public sealed class KompasHostForm : Form
    {
        private const string InterfaceFileName = "PdmKompas.xml";

        private readonly KompasApplication _app;
        private readonly string _libraryPath;
        private readonly List<string> _startFiles;
        private readonly ToolStrip _toolbar = new ToolStrip();
        private readonly ListBox _documents = new ListBox { Dock = DockStyle.Fill, FormattingEnabled = true };
        private readonly TextBox _content = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false
        };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private readonly Timer _idle = new Timer { Interval = 500 };
        private readonly SplitContainer _split = new SplitContainer { Dock = DockStyle.Fill };
        private bool _showingDocuments;

        public KompasHostForm(KompasApplication app, string libraryPath, IEnumerable<string> files)
        {
            _app = app;
            _libraryPath = Path.GetFullPath(libraryPath);
            _startFiles = files?.ToList() ?? new List<string>();
            Text = "КОМПАС-3D (заменитель)";
            Width = 1100;
            Height = 700;
            StartPosition = FormStartPosition.CenterScreen;

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("Файл");
            var create = new ToolStripMenuItem("Создать");
            foreach (var kind in KindNames)
                create.DropDownItems.Add(kind.Value, null, (s, e) => _app.Documents.Add(kind.Key, true));
            file.DropDownItems.Add(create);
            file.DropDownItems.Add(new ToolStripMenuItem("Открыть...", null, (s, e) => OpenInteractive()) { ShortcutKeys = Keys.Control | Keys.O });
            file.DropDownItems.Add(new ToolStripMenuItem("Закрыть документ", null, (s, e) => CloseActive()));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(new ToolStripMenuItem("Выход", null, (s, e) => Close()));
            LibraryMenu = new ToolStripMenuItem("PDM");
            LibraryMenu.DropDownOpening += (s, e) => RefreshCommandStates();
            menu.Items.Add(file);
            menu.Items.Add(LibraryMenu);
            MainMenuStrip = menu;

            _documents.Format += (s, e) =>
            {
                var d = (KompasDocument)e.ListItem;
                e.Value = d.Name + (d.Changed ? " *" : "") + (d.ReadOnly ? " [только чтение]" : "");
            };
            _documents.SelectedIndexChanged += (s, e) =>
            {
                if (!_showingDocuments && _documents.SelectedItem is KompasDocument d) d.Active = true;
            };
            _split.Panel1.Controls.Add(_documents);
            _split.Panel2.Controls.Add(_content);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);

            Controls.Add(_split);
            Controls.Add(_toolbar);
            Controls.Add(menu);
            Controls.Add(statusStrip);

            // Документы меняются и из потоков библиотеки: окно обновляется в своём потоке.
            _app.DocumentsChanged += (s, e) =>
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)ShowDocuments);
            };
            // Как КОМПАС в простое: доступность и галочки команд библиотеки.
            _idle.Tick += (s, e) => RefreshCommandStates();
        }

        /// <summary>Подключённая библиотека (null — не загружена или уже выгружена).</summary>
        public IKompasLibrary Library { get; private set; }

        /// <summary>Что вернула InitLibrary (false — библиотека не подключилась, см. строку состояния).</summary>
        public bool Initialized { get; private set; }

        /// <summary>Меню «PDM», заполненное библиотекой.</summary>
        public ToolStripMenuItem LibraryMenu { get; }

        /// <summary>Панель кнопок по appCommand из PdmKompas.xml.</summary>
        public ToolStrip Toolbar => _toolbar;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _split.SplitterDistance = 260;
            _app.MainWindowHandle = Handle.ToInt64();
            LoadLibrary();
            foreach (var path in _startFiles) OpenDocument(path);
            ShowDocuments();
            _idle.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            _idle.Stop();
            if (Library != null && Has(ksKompasLibraryFunctionEnum.ksLFBeginUnloadLibrary)) Library.BeginUnloadLibrary();
            Library = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _idle.Dispose();
            base.Dispose(disposing);
        }

        private bool Has(ksKompasLibraryFunctionEnum function) => Library.get_IsFunctionEnable(function);

        private void LoadLibrary()
        {
            try
            {
                var type = Assembly.LoadFrom(_libraryPath).GetExportedTypes()
                    .First(t => t.IsClass && !t.IsAbstract && typeof(IKompasLibrary).IsAssignableFrom(t));
                Library = (IKompasLibrary)Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                _status.Text = "Библиотека " + _libraryPath + " не загружена: " + ex.Message;
                return;
            }
            Initialized = !Has(ksKompasLibraryFunctionEnum.ksLFInitLibrary) || Library.InitLibrary(_app);
            _status.Text = "Библиотека «" + Library.DisplayLibraryName + "» "
                           + (Initialized ? "подключена" : "не подключена: InitLibrary вернула false");
            if (Has(ksKompasLibraryFunctionEnum.ksLFFillLibraryMenu)) Library.FillLibraryMenu(new MenuBuilder(this));
            FillToolbar();
            RefreshCommandStates();
        }

        private void FillToolbar()
        {
            var xml = Path.Combine(Path.GetDirectoryName(_libraryPath) ?? "", InterfaceFileName);
            if (!File.Exists(xml)) return;
            var doc = new XmlDocument();
            doc.Load(xml);
            foreach (XmlElement command in doc.SelectNodes("//appCommand[@id]"))
            {
                if (!int.TryParse(command.GetAttribute("id"), out int id)) continue;
                string title = command.GetAttribute("title");
                _toolbar.Items.Add(new ToolStripButton(string.IsNullOrEmpty(title) ? "#" + id : title, null, (s, e) => Run(id))
                {
                    Tag = id, DisplayStyle = ToolStripItemDisplayStyle.Text
                });
            }
        }

        public void RefreshCommandStates()
        {
            if (Library == null) return;
            var items = LibraryMenu.DropDownItems.Cast<ToolStripItem>().Concat(_toolbar.Items.Cast<ToolStripItem>());
            foreach (var item in items)
            {
                if (!(item.Tag is int id)) continue;
                bool enable = true;
                int check = 0;
                if (Has(ksKompasLibraryFunctionEnum.ksLFGetLibraryCommandState))
                    Library.GetLibraryCommandState(id, out enable, out check);
                item.Enabled = enable;
                item.ToolTipText = enable || !Has(ksKompasLibraryFunctionEnum.ksLFGetDisableReason) ? null : Library.GetDisableReason(id);
                if (item is ToolStripMenuItem menuItem) menuItem.Checked = check != 0;
                if (item is ToolStripButton button) button.Checked = check != 0;
            }
        }

        private void Run(int id)
        {
            if (Library == null || !Has(ksKompasLibraryFunctionEnum.ksLFRunLibraryCommand)) return;
            Library.RunLibraryCommand(id, 0);
            RefreshCommandStates();
        }

        public IKompasDocument OpenDocument(string path)
        {
            _app.KompasError.Clear();
            var doc = _app.Documents.Open(path, true, false);
            if (doc == null)
                MessageBox.Show(this, "Документ не открыт: " + _app.KompasError.Description, "КОМПАС-3D",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return doc;
        }

        private void OpenInteractive()
        {
            using (var dialog = new OpenFileDialog { Filter = "Документы КОМПАС (*.m3d;*.a3d;*.cdw;*.spw)|*.m3d;*.a3d;*.cdw;*.spw" })
                if (dialog.ShowDialog(this) == DialogResult.OK) OpenDocument(dialog.FileName);
        }

        private void CloseActive()
        {
            if (!(_app.ActiveDocument is KompasDocument doc)) return;
            if (doc.Changed)
            {
                var answer = MessageBox.Show(this, "Сохранить изменения в «" + doc.Name + "»?", "КОМПАС-3D",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel) return;
                if (answer == DialogResult.Yes)
                {
                    _app.KompasError.Clear();
                    doc.Save();
                    if (doc.Changed)
                    {
                        MessageBox.Show(this, "Документ не сохранён: " + _app.KompasError.Description, "КОМПАС-3D");
                        return;
                    }
                }
            }
            doc.Close(DocumentCloseOptions.kdDoNotSaveChanges);
        }

        private void ShowDocuments()
        {
            if (IsDisposed) return;
            var active = _app.ActiveDocument as KompasDocument;
            _showingDocuments = true;
            _documents.BeginUpdate();
            _documents.Items.Clear();
            foreach (var doc in _app.OpenDocuments.Where(d => d.Visible)) _documents.Items.Add(doc);
            _documents.SelectedItem = active;
            _documents.EndUpdate();
            _showingDocuments = false;
            _content.Text = active == null ? "" : Describe(active);
            _content.Select(0, 0);
            Text = "КОМПАС-3D (заменитель)" + (active == null ? "" : " — " + active.PathName);
            RefreshCommandStates();
        }

        private static readonly Dictionary<DocumentTypeEnum, string> KindNames = new Dictionary<DocumentTypeEnum, string>
        {
            [DocumentTypeEnum.ksDocumentPart] = "деталь", [DocumentTypeEnum.ksDocumentAssembly] = "сборка",
            [DocumentTypeEnum.ksDocumentDrawing] = "чертёж", [DocumentTypeEnum.ksDocumentSpecification] = "спецификация",
        };

        private static string Describe(KompasDocument doc)
        {
            var d = doc.Data;
            var sb = new StringBuilder();
            sb.AppendLine("Файл: " + (doc.PathName.Length > 0 ? doc.PathName : doc.Name));
            sb.AppendLine("Тип: " + KindNames[doc.DocumentType] + (doc.ReadOnly ? ", только чтение" : "") + (doc.Changed ? ", изменён" : ""));
            if (doc is IKompasDocument3D model)
            {
                var top = model.TopPart;
                sb.AppendLine("Обозначение: " + top.Marking);
                sb.AppendLine("Наименование: " + top.Name);
                sb.AppendLine("Материал: " + top.Material);
                sb.AppendLine("Масса, г: " + top.Mass);
                if (d.SheetMetal) sb.AppendLine("Листовая деталь");
                if (d.Mesh != null) sb.AppendLine("Сетка: вершин " + d.Mesh.Vertices.Count + ", треугольников " + d.Mesh.Triangles.Count);
                foreach (IPart7 part in top.Parts)
                    sb.AppendLine("  компонент: " + (part.IsLocal ? "(локальная) " : part.Standard ? "(стандартное) " : "")
                                  + part.Marking + " " + part.Name + (part.FileName.Length > 0 ? " — " + part.FileName : ""));
            }
            foreach (var v in d.Views ?? new List<ViewData>())
                sb.AppendLine("  вид «" + v.Name + "»" + (v.Source == null ? "" : " → " + v.Source) + (v.Unfold ? " (развёртка)" : ""));
            foreach (var a in d.Attached ?? new List<string>()) sb.AppendLine("  подключён: " + a);
            foreach (var s in d.Specifications ?? new List<string>()) sb.AppendLine("  спецификация: " + s);
            foreach (var cell in d.Stamp ?? new Dictionary<int, string>())
                sb.AppendLine("  графа " + cell.Key + ": " + cell.Value.Replace("\n", " / "));
            return sb.ToString();
        }

        private sealed class MenuBuilder : IKompasLibraryMenu
        {
            private readonly KompasHostForm _form;

            public MenuBuilder(KompasHostForm form)
            {
                _form = form;
            }

            public bool AddMenuCommand(int Id, string Title)
            {
                _form.LibraryMenu.DropDownItems.Add(new ToolStripMenuItem(Title, null, (s, e) => _form.Run(Id)) { Tag = Id });
                return true;
            }

            public bool AddSeparator()
            {
                _form.LibraryMenu.DropDownItems.Add(new ToolStripSeparator());
                return true;
            }
        }
    }
}
