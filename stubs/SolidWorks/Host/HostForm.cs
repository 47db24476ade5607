// Stand-in for SolidWorks: the host window. Does SolidWorks' part for an add-in and no more: loads the add-in
// assembly, creates its ISwAddin class and calls ConnectToSW; shows its command groups as menus and toolbars
// whose entries ask the …Enable callback and call the command's method; docks its task pane controls; opens
// documents (command line, File → Open), creates new ones not yet saved (File → New), keeps the active one;
// calls DisconnectFromSW on close.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace SwHost
{
    internal sealed class HostForm : Form
    {
        /// <summary>
        /// The cookie is always 1 for the one add-in this host loads, whereas SolidWorks assigns
        /// each add-in's cookie itself.
        /// </summary>
        private const int Cookie = 1;
        private readonly SwApplication _app = new SwApplication();
        private readonly string _addinPath;
        private readonly List<string> _files;
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly ToolStrip _toolbar = new ToolStrip();
        private readonly TabControl _taskpane = new TabControl { Dock = DockStyle.Right, Width = 380 };
        private readonly ListBox _docList = new ListBox { Dock = DockStyle.Left, Width = 200, IntegralHeight = false };
        private readonly TreeView _docTree = new TreeView { Dock = DockStyle.Fill };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        /// <summary>
        /// The toolbar's enable state is polled every 500 ms by this timer, and menu items are
        /// refreshed just before their menu opens; SolidWorks decides on its own when to call the
        /// …Enable methods.
        /// </summary>
        private readonly Timer _enableTimer = new Timer { Interval = 500 };
        private readonly List<ToolStripItem> _commandItems = new List<ToolStripItem>();
        private ISwAddin _addin;
        private string _commandsShown;
        private bool _refreshingDocs;

        public HostForm(string addinPath, List<string> files)
        {
            _addinPath = addinPath;
            _files = files;
            Text = "SolidWorks (заглушка)";
            Size = new Size(1200, 760);

            var file = new ToolStripMenuItem("Файл");
            var create = new ToolStripMenuItem("Создать");
            create.DropDownItems.Add("Деталь", null, (s, e) => _app.NewDocument("part"));
            create.DropDownItems.Add("Сборка", null, (s, e) => _app.NewDocument("assembly"));
            create.DropDownItems.Add("Чертёж", null, (s, e) => _app.NewDocument("drawing"));
            file.DropDownItems.Add(create);
            file.DropDownItems.Add("Открыть...", null, (s, e) => OpenWithDialog());
            file.DropDownItems.Add("Сохранить", null, (s, e) => SaveActive());
            file.DropDownItems.Add("Закрыть документ", null, (s, e) => { if (_app.Active != null) _app.CloseDoc(_app.Active.GetTitle()); });
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Выход", null, (s, e) => Close());
            _menu.Items.Add(file);

            _docList.SelectedIndexChanged += (s, e) =>
            {
                if (_refreshingDocs || !(_docList.SelectedItem is SwDocument doc) || doc == _app.Active) return;
                int err = 0;
                _app.ActivateDoc3(doc.GetPathName(), true, 1, ref err);
            };

            Controls.Add(_docTree);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(_docList);
            Controls.Add(new Splitter { Dock = DockStyle.Right });
            Controls.Add(_taskpane);
            Controls.Add(_toolbar);
            Controls.Add(_menu);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);
            Controls.Add(statusStrip);
            MainMenuStrip = _menu;

            _app.Changed += (s, e) => RefreshUi();
            _enableTimer.Tick += (s, e) => UpdateToolbarState();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ConnectAddin();
            foreach (string f in _files) Open(f);
            RefreshUi();
            _enableTimer.Start();
        }

        private void ConnectAddin()
        {
            try
            {
                Assembly asm = Assembly.LoadFrom(_addinPath);
                // The add-in class is the first non-abstract ISwAddin implementation found by
                // reflection in the given assembly, whereas SolidWorks creates registered add-ins
                // through COM.
                Type type = asm.GetTypes().First(t => t.IsClass && !t.IsAbstract && typeof(ISwAddin).IsAssignableFrom(t));
                _addin = (ISwAddin)Activator.CreateInstance(type);
                bool ok = _addin.ConnectToSW(_app, Cookie);
                _status.Text = "Надстройка " + type.FullName + (ok ? " подключена" : ": ConnectToSW вернул false");
            }
            catch (Exception ex)
            {
                _status.Text = "Надстройка не загружена: " + ex.Message;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _enableTimer.Stop();
            if (_addin != null)
            {
                bool ok = _addin.DisconnectFromSW();
                Console.WriteLine("DisconnectFromSW: " + ok);
                _addin = null;
            }
            base.OnFormClosing(e);
        }

        private void OpenWithDialog()
        {
            using (var dlg = new OpenFileDialog { Filter = "Документы SolidWorks (*.sldprt;*.sldasm;*.slddrw)|*.sldprt;*.sldasm;*.slddrw|Все файлы|*.*" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) Open(dlg.FileName);
            }
        }

        private void Open(string path)
        {
            string full = Path.GetFullPath(path);
            int type = Array.IndexOf(SwDocumentData.Types, SwDocumentData.TypeOfExtension(full)) + 1;
            int err = 0, warn = 0;
            if (_app.OpenDoc6(full, type, 1, "", ref err, ref warn) == null)
                MessageBox.Show(this, $"Не удалось открыть «{full}» (ошибка {err}).", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void SaveActive()
        {
            int err = 0, warn = 0;
            if (_app.Active != null && !_app.Active.Save3(1, ref err, ref warn))
                MessageBox.Show(this, $"Не удалось сохранить (ошибка {err}).", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void RefreshUi()
        {
            RefreshCommands();
            RefreshTaskpane();
            RefreshDocuments();
        }

        // --- команды надстройки: меню и панель инструментов ---

        private void RefreshCommands()
        {
            var groups = _app.Commands.Groups.Values.Where(g => g.IsActive).ToList();
            string shown = string.Join(";", groups.Select(g => g.UserId + ":" + g.Items.Count));
            if (shown == _commandsShown) return;
            _commandsShown = shown;
            foreach (var item in _commandItems)
            {
                item.Owner?.Items.Remove(item);
                item.Dispose();
            }
            _commandItems.Clear();
            foreach (var g in groups)
            {
                // Only the first existing file in IconList is used, cut into squares as tall as
                // the strip, and MainIconList is not read; SolidWorks chooses among the listed
                // strips by icon size and uses MainIconList for the group's own icon.
                Image[] icons = IconStrip(g.IconList as string[], g.Items.Count == 0 ? 0 : g.Items.Max(i => i.ImageIndex) + 1);
                if (g.HasMenu)
                {
                    var menu = new ToolStripMenuItem(g.Title) { ToolTipText = g.ToolTip };
                    foreach (var item in g.Items.Where(i => (i.MenuTBOption & 1) != 0))
                        menu.DropDownItems.Add(CommandButton(new ToolStripMenuItem(item.Name), item, icons));
                    menu.DropDownOpening += (s, e) => UpdateState(menu.DropDownItems.Cast<ToolStripItem>());
                    _menu.Items.Add(menu);
                    _commandItems.Add(menu);
                }
                if (g.HasToolbar)
                {
                    if (_toolbar.Items.Count > 0)
                        AddToolbarItem(new ToolStripSeparator());
                    foreach (var item in g.Items.Where(i => (i.MenuTBOption & 2) != 0))
                        AddToolbarItem(CommandButton(new ToolStripButton(item.Name) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText }, item, icons));
                }
            }
        }

        private void AddToolbarItem(ToolStripItem item)
        {
            _toolbar.Items.Add(item);
            _commandItems.Add(item);
        }

        private ToolStripItem CommandButton(ToolStripItem button, SwCommandItem item, Image[] icons)
        {
            button.Tag = item;
            button.ToolTipText = item.ToolTip;
            if (item.ImageIndex >= 0 && item.ImageIndex < icons.Length) button.Image = icons[item.ImageIndex];
            button.Click += (s, e) => RunCommand(item);
            return button;
        }

        /// <summary>Картинки команд из полосы значков (квадраты высотой с полосу); пустой массив, если её нет.</summary>
        private static Image[] IconStrip(string[] files, int count)
        {
            string file = files?.FirstOrDefault(File.Exists);
            if (file == null) return new Image[0];
            using (var strip = new Bitmap(file))
            {
                int size = strip.Height;
                return Enumerable.Range(0, Math.Min(count, strip.Width / size))
                    .Select(i => (Image)strip.Clone(new Rectangle(i * size, 0, size, size), strip.PixelFormat)).ToArray();
            }
        }

        private void RunCommand(SwCommandItem item)
        {
            try
            {
                if (!item.Run()) _status.Text = "Команда «" + item.Name + "» сейчас недоступна";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Команда «" + item.Name + "» завершилась ошибкой:\n" + ex, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Доступность пунктов по их …Enable-методам, как SolidWorks спрашивает её перед показом.</summary>
        private void UpdateState(IEnumerable<ToolStripItem> buttons)
        {
            foreach (var b in buttons.Where(b => b.Tag is SwCommandItem))
            {
                int state;
                try { state = ((SwCommandItem)b.Tag).EnableState(); }
                catch (Exception) { state = 0; }
                b.Visible = state != 4;
                b.Enabled = (state & 1) == 1;
                if (b is ToolStripMenuItem m) m.Checked = state == 2 || state == 3;
                if (b is ToolStripButton t) t.Checked = state == 2 || state == 3;
            }
        }

        private void UpdateToolbarState() => UpdateState(_toolbar.Items.Cast<ToolStripItem>().ToList());

        // --- Task Pane ---

        private void RefreshTaskpane()
        {
            foreach (TabPage page in _taskpane.TabPages.Cast<TabPage>().ToList())
            {
                if (_app.TaskpaneViews.Contains(page.Tag)) continue;
                _taskpane.TabPages.Remove(page);
                page.Dispose();
            }
            foreach (var view in _app.TaskpaneViews)
            {
                TabPage page = _taskpane.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Tag == view);
                if (page == null)
                {
                    // The tab is titled with the view's tooltip, and the view's Images are not
                    // shown, whereas SolidWorks shows the icon on the tab.
                    page = new TabPage(view.ToolTip ?? "") { Tag = view };
                    _taskpane.TabPages.Add(page);
                }
                if (view.Control is Control c && c.Parent != page)
                {
                    c.Dock = DockStyle.Fill;
                    page.Controls.Add(c);
                }
            }
            _taskpane.Visible = _taskpane.TabPages.Count > 0;
        }

        // --- документы ---

        private void RefreshDocuments()
        {
            _refreshingDocs = true;
            try
            {
                var visible = _app.Documents.Where(d => d.Visible).ToList();
                if (!visible.SequenceEqual(_docList.Items.Cast<SwDocument>()))
                {
                    _docList.Items.Clear();
                    foreach (var d in visible) _docList.Items.Add(d);
                }
                _docList.SelectedItem = _app.Active;
            }
            finally { _refreshingDocs = false; }

            SwDocument doc = _app.Active;
            Text = "SolidWorks (заглушка)" + (doc == null ? "" : " - " + doc.GetTitle() + (doc.GetSaveFlag() ? " *" : ""));
            _docTree.BeginUpdate();
            _docTree.Nodes.Clear();
            if (doc != null) { TreeNode node = DocumentNode(doc); _docTree.Nodes.Add(node); node.Expand(); }
            _docTree.EndUpdate();
        }

        private static TreeNode DocumentNode(SwDocument doc)
        {
            var node = new TreeNode(doc.GetPathName());
            var props = node.Nodes.Add("Свойства");
            foreach (var p in doc.Data.Properties) props.Nodes.Add(p.Key + " = " + p.Value);
            foreach (var c in doc.Data.Configurations)
            {
                var cfg = node.Nodes.Add("Конфигурация «" + c.Name + "»");
                foreach (var p in c.Properties) cfg.Nodes.Add(p.Key + " = " + p.Value);
            }
            if (doc is SwAssembly asm)
            {
                var comps = node.Nodes.Add("Компоненты");
                foreach (var c in asm.Components)
                    comps.Nodes.Add($"{c.Name2}: {c.GetPathName()} [{c.Data.State}{(c.Data.Virtual ? ", виртуальный" : "")}{(c.Document == null ? ", не загружен" : "")}]");
                comps.Expand();
            }
            foreach (var s in doc.Data.Sheets ?? new List<SwSheetData>())
            {
                var sheet = node.Nodes.Add("Лист «" + s.Name + "»");
                foreach (var v in s.Views)
                    sheet.Nodes.Add(v.Name + ": " + (v.Model ?? "по виду «" + v.Base + "»"));
                sheet.Expand();
            }
            if (doc.Data.Mesh != null)
                node.Nodes.Add($"Сетка: {doc.Data.Mesh.Triangles.Length / 3} треугольников");
            props.Expand();
            return node;
        }
    }
}
