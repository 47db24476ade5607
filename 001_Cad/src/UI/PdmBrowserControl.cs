/*
 * Shows the PDM server's projects, folders and files as a lazily loaded tree, and runs project,
 * folder and file operations from a right-click menu whose items are enabled by the user's
 * permissions. After construction, Initialize must supply the API client, the services and the
 * open and login callbacks; until then the panel shows the logged-out state. Server calls use
 * ConfigureAwait(false), so control updates made after an await are routed through UiInvoke, which
 * runs them synchronously on the UI thread. Each node carries its ProjectDto, FolderDto or FileDto
 * in Tag. Handlers choose their behaviour by that type and find the project by walking up to the
 * nearest project node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    public class PdmBrowserControl : UserControl
    {
        /// <summary>
        /// Text of the single placeholder child given to every unexpanded project or folder node.
        /// It makes the expand glyph appear, and Tree_BeforeExpand loads real children only while
        /// this placeholder is the node's lone child.
        /// </summary>
        private const string LoadingMarker = "__loading__";
        private ApiClient _api;
        private PdmService _pdmService;
        private LocalWorkspace _workspace;
        /// <summary>
        /// Called by the Open menu item, by a double-click, and by the detail, relation and search
        /// forms it is passed to.
        /// </summary>
        private Action<FileDto, Guid, Guid> _openFileCallback; // файл + его проект + его папка
        /// <summary>
        /// Runs the login dialog and returns true on success. LoginButton_Click then refreshes the
        /// header and reloads the tree; on false nothing changes.
        /// </summary>
        private Func<bool> _loginCallback;

        private TreeView _tree;
        private Label _statusLabel;
        private Button _loginButton;
        private Button _newProjectButton;
        private Label _userLabel;
        private ContextMenuStrip _nodeMenu;

        /// <summary>
        /// Host application name used in messages, falling back to "CAD" when the service or its
        /// Cad is not set.
        /// </summary>
        private string CadName => _pdmService?.Cad?.Name ?? "CAD";

        public PdmBrowserControl()
        {
            // Dpi scaling with a 6x13 base lets the fixed pixel widths and heights set in BuildUi
            // grow on high-DPI screens.
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
            // Each right-click replaces _nodeMenu and disposes the previous one, so only the last
            // menu is still alive when the control goes away.
            Disposed += delegate { _nodeMenu?.Dispose(); };
        }

        public void Initialize(ApiClient api, PdmService pdmService, LocalWorkspace workspace,
            Action<FileDto, Guid, Guid> openFileCallback, Func<bool> loginCallback)
        {
            _api = api;
            _pdmService = pdmService;
            _workspace = workspace;
            _openFileCallback = openFileCallback;
            _loginCallback = loginCallback;
            // The header was first drawn in BuildUi while _api and _loginCallback were still null.
            // It is redrawn here so the login button becomes enabled and the user line reflects
            // the supplied client.
            RefreshAuthState();
        }

        /// <summary>
        /// Marshals an action to the UI thread and waits for it to finish. Callers can therefore
        /// read variables the action assigned, as PromptForText and the delete confirmations do. If
        /// the control is already disposed, or is disposed during the Invoke, the action is dropped
        /// silently.
        /// </summary>
        private void UiInvoke(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { Invoke(action); }
                catch (ObjectDisposedException) { }
            }
            else action();
        }

        /// <summary>Диалог ввода строки в UI-потоке. Возвращает null при отмене.</summary>
        private string PromptForText(string prompt, string title, string defaultValue)
        {
            // Assigned inside the marshalled delegate. Because UiInvoke blocks until the dialog
            // closes, the value is final by the return below and stays null on Cancel.
            string result = null;
            UiInvoke(() =>
            {
                using (var form = new CommentForm(prompt, title, defaultValue))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                        result = form.CommentText?.Trim();
                }
            });
            return result;
        }

        // ==================== UI ====================

        private void BuildUi()
        {
            // Docking is resolved from the last-added control backwards: the status label takes
            // the bottom, the auth panel the top, the toolbar sits below it, and the tree, added
            // first, fills what is left.
            Dock = DockStyle.Fill;

            var authPanel = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(0, 2, 4, 2) };
            _userLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                Padding = new Padding(8, 0, 0, 0) };
            // Added to the panel after the Fill label, so it is docked first and the label fills
            // the remaining width. It stays disabled until a login callback is supplied.
            _loginButton = new Button { Dock = DockStyle.Left, Width = 160, Enabled = false };
            _loginButton.Click += LoginButton_Click;
            authPanel.Controls.Add(_userLabel);
            authPanel.Controls.Add(_loginButton);

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, FlowDirection = FlowDirection.LeftToRight };
            // Enabled only for a logged-in system administrator; RefreshAuthState sets this.
            _newProjectButton = new Button { Text = "+ Проект", Width = 100, Height = 28, Enabled = false };
            _newProjectButton.Click += async (s, e) => await CreateProjectAsync();
            var refreshButton = new Button { Text = "Обновить", Width = 100, Height = 28 };
            refreshButton.Click += async (s, e) => await LoadAsync();
            var searchButton = new Button { Text = "Поиск...", Width = 100, Height = 28 };
            searchButton.Click += (s, e) => ShowSearch();
            toolbar.Controls.Add(_newProjectButton);
            toolbar.Controls.Add(refreshButton);
            toolbar.Controls.Add(searchButton);

            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20, Text = "" };

            _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            // With a node sorter set, nodes added later go into sorted position, which
            // ReinsertSorted relies on to re-place renamed nodes.
            _tree.TreeViewNodeSorter = PdmNodeSorter.Instance;
            _tree.BeforeExpand += Tree_BeforeExpand;
            _tree.NodeMouseClick += Tree_NodeMouseClick;
            _tree.NodeMouseDoubleClick += Tree_NodeMouseDoubleClick;

            Controls.Add(_tree);
            Controls.Add(toolbar);
            Controls.Add(authPanel);
            Controls.Add(_statusLabel);

            // Runs before Initialize, with _api and _loginCallback still null: it shows "not
            // logged in" and disables both buttons.
            RefreshAuthState();
        }

        /// <summary>
        /// Пересобирает переключатель входа, кнопку создания проекта и текст
        /// «кто вошёл · роль» — по текущему состоянию _api: администратор системы
        /// или список ролей пользователя в проектах (или их отсутствие).
        /// Безопасно из любого потока.
        /// </summary>
        public void RefreshAuthState()
        {
            UiInvoke(() =>
            {
                // A null client counts as logged out, so this is safe to call before Initialize.
                bool loggedIn = _api != null && _api.IsAuthenticated;
                _loginButton.Text = loggedIn ? "Сменить пользователя" : "Войти в PDM";
                _loginButton.Enabled = _loginCallback != null;
                _newProjectButton.Enabled = loggedIn && _api.CurrentIsAdmin;
                if (loggedIn)
                {
                    // Falls back to the login name when the server gave no full name.
                    string who = string.IsNullOrEmpty(_api.CurrentFullName) ? _api.CurrentUsername : _api.CurrentFullName;
                    string role;
                    if (_api.CurrentIsAdmin) role = "Администратор системы";
                    else
                    {
                        // Roles from every project are joined with commas; an empty list shows
                        // that the user has no project assignments.
                        var roles = _api.AllRoles();
                        role = roles.Count > 0 ? string.Join(", ", roles) : "нет назначений в проектах";
                    }
                    _userLabel.Text = who + "  ·  " + role;
                    _userLabel.ForeColor = SystemColors.ControlText;
                }
                else
                {
                    _userLabel.Text = "Вход не выполнен";
                    _userLabel.ForeColor = Color.DimGray;
                }
            });
        }

        /// <summary>
        /// Async void because it is an event handler. The button is re-enabled in finally, so a
        /// callback that throws does not leave it disabled.
        /// </summary>
        private async void LoginButton_Click(object sender, EventArgs e)
        {
            if (_loginCallback == null) return;
            _loginButton.Enabled = false;
            bool ok;
            try { ok = _loginCallback(); }
            finally { _loginButton.Enabled = true; }
            if (!ok) return;
            RefreshAuthState();
            // After ConfigureAwait(false) the rest of this handler may run off the UI thread;
            // LoadAsync routes its own control updates through UiInvoke.
            await LoadAsync().ConfigureAwait(false);
        }

        // Корень = список проектов, видимых текущему пользователю.
        public async Task LoadAsync()
        {
            // Without a session the tree is emptied instead of being left showing a previous
            // user's projects.
            if (_api == null || !_api.IsAuthenticated)
            {
                UiInvoke(() =>
                {
                    _tree.Nodes.Clear();
                    _statusLabel.Text = "Не выполнен вход в PDM";
                });
                return;
            }

            // Подтянуть роль/имя пользователя с сервера.
            await _api.RefreshAccessAsync().ConfigureAwait(false);
            // RefreshAuthState marshals by itself; it is called here after the access refresh so
            // the role text matches what the server now reports.
            UiInvoke(RefreshAuthState);

            List<ProjectDto> projects;
            // Only ApiException is reported in the status bar; the existing tree stays as it was
            // in that case.
            try { projects = await _api.GetProjectsAsync().ConfigureAwait(false); }
            catch (ApiException ex)
            {
                UiInvoke(() => _statusLabel.Text = "Ошибка: " + ex.Message);
                return;
            }

            UiInvoke(() =>
            {
                // Rebuilds the whole root, so nodes held by open dialogs are detached.
                // ShowFileDetailsAsync checks node.TreeView for this.
                _tree.Nodes.Clear();
                foreach (var p in projects)
                {
                    var node = new TreeNode(ProjectText(p)) { Tag = p };
                    // Placeholder child, so the project shows an expand glyph without its folders
                    // being fetched yet.
                    node.Nodes.Add(new TreeNode(LoadingMarker));
                    _tree.Nodes.Add(node);
                }
                // An empty list is explained as missing role assignments rather than an error.
                _statusLabel.Text = projects.Count > 0
                    ? $"Проектов: {projects.Count}"
                    : "Нет проектов: вам не назначена роль ни в одном — обратитесь к администратору PDM";
            });
        }

        private static string ProjectText(ProjectDto p) => $"[Проект] {p.Name}";
        private static string FolderText(FolderDto f) => $"[Папка] {f.Name}";
        /// <summary>
        /// Example: Name "Bracket", Status "Draft", locked with lockedBy "user1" gives "Bracket
        /// (Draft)  [checked-out: user1]". Locked with a null or empty lockedBy gives just
        /// "[checked-out]", and when not locked only the name and status appear.
        /// </summary>
        private static string FileText(FileDto f, bool locked, string lockedBy)
            => f.Name + $"  ({f.Status})"
               + (locked ? $"  [checked-out{(string.IsNullOrEmpty(lockedBy) ? "" : ": " + lockedBy)}]" : "");

        // ==================== Ленивое развёртывание ====================

        private async void Tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            // Loads only when the sole child is the placeholder, so an already loaded node, or a
            // folder message node such as "(empty)", is just expanded. RefreshNode puts the
            // placeholder back to force a reload.
            if (node.Nodes.Count != 1 || node.Nodes[0].Text != LoadingMarker) return;

            try
            {
                // Expansion is not cancelled: the node opens at once showing the placeholder, and
                // the children replace it once the awaits below complete.
                if (node.Tag is ProjectDto project)
                {
                    // The server returns every folder in the project; only those without a parent
                    // become direct children of the project node.
                    var folders = await _api.GetFoldersAsync(project.Id).ConfigureAwait(false);
                    var rootFolders = folders.Where(f => !f.ParentFolderId.HasValue).ToList();

                    UiInvoke(() =>
                    {
                        node.Nodes.Clear();
                        foreach (var f in rootFolders)
                        {
                            var folderNode = new TreeNode(FolderText(f)) { Tag = f };
                            folderNode.Nodes.Add(new TreeNode(LoadingMarker));
                            node.Nodes.Add(folderNode);
                        }
                        // A grey, untagged text node marks an empty project. It has no Tag, so
                        // right-click adds no items and it cannot be loaded again.
                        if (node.Nodes.Count == 0)
                            node.Nodes.Add(new TreeNode("(папок нет)") { ForeColor = Color.Gray });
                    });
                }
                else if (node.Tag is FolderDto folder)
                {
                    // Read before the first await, while still on the UI thread, because after
                    // ConfigureAwait(false) the rest runs on a pool thread.
                    Guid projectId = GetProjectIdForFolderNode(node);

                    // Folders are fetched per project and filtered by ParentFolderId, so each
                    // expand downloads the project's full folder list.
                    var folders = await _api.GetFoldersAsync(projectId).ConfigureAwait(false);
                    var subfolders = folders.Where(f => f.ParentFolderId == folder.Id).ToList();
                    var files = await _api.GetFilesAsync(folder.Id).ConfigureAwait(false);

                    // Статусы блокировки — по одному запросу на файл.
                    var fileLockPairs = new List<(FileDto File, bool Locked)>();
                    foreach (var file in files)
                    {
                        bool locked = false;
                        try { locked = (await _api.GetLockStatusAsync(file.Id).ConfigureAwait(false)).Locked; }
                        catch { /* нет прав / файл удалён — показываем без статуса */ }
                        fileLockPairs.Add((file, locked));
                    }

                    // Subfolders are added before files, each with a placeholder. Files get no
                    // placeholder, so they are leaves, and this is why every file node's parent is
                    // a folder node.
                    UiInvoke(() =>
                    {
                        node.Nodes.Clear();
                        foreach (var f in subfolders)
                        {
                            var subNode = new TreeNode(FolderText(f)) { Tag = f };
                            subNode.Nodes.Add(new TreeNode(LoadingMarker));
                            node.Nodes.Add(subNode);
                        }
                        foreach (var (file, locked) in fileLockPairs)
                        {
                            // The lock owner is not fetched here, so a locked file shows
                            // "[checked-out]" without a name.
                            node.Nodes.Add(new TreeNode(FileText(file, locked, null)) { Tag = file });
                        }
                        if (node.Nodes.Count == 0)
                            node.Nodes.Add(new TreeNode("(пусто)") { ForeColor = Color.Gray });
                    });
                }
            }
            catch (ApiException ex)
            {
                // The error is appended after the placeholder, which stays in place. The node
                // therefore still meets the lone-placeholder test only if nothing was added, and
                // the user sees both lines.
                UiInvoke(() => node.Nodes.Add(new TreeNode($"Ошибка: {ex.Message}") { ForeColor = Color.Red }));
            }
        }

        /// <summary>Проект папки — ближайший родительский узел проекта.</summary>
        private Guid GetProjectIdForFolderNode(TreeNode folderNode)
        {
            // Starts from the parent because the node passed in is a folder or, from the file
            // menu, the file's folder. The nearest ProjectDto ancestor wins.
            TreeNode n = folderNode.Parent;
            while (n != null)
            {
                if (n.Tag is ProjectDto project) return project.Id;
                n = n.Parent;
            }
            // Reached only for a folder node with no project ancestor, which the tree built by
            // this control does not create.
            throw new InvalidOperationException("Не удалось определить проект для этой папки");
        }

        // ==================== Узел: помощник ====================

        /// <summary>Свернуть и развернуть заново — перечитать содержимое с сервера.</summary>
        private void RefreshNode(TreeNode node)
        {
            // Collapsing first makes the following Expand raise BeforeExpand again. With only the
            // placeholder left, that handler reloads the children from the server.
            node.Collapse();
            node.Nodes.Clear();
            node.Nodes.Add(new TreeNode(LoadingMarker));
            node.Expand();
        }

        /// <summary>
        /// Удерживает уже развёрнутые папки развёрнутыми: после Remove+Add узел
        /// становится новым, свёрнутым — иначе переименованная/перемещённая папка
        /// захлопывалась бы после каждой такой операции. Выделение узла тоже сохраняется.
        /// </summary>
        private void ReinsertSorted(TreeNode node)
        {
            // Expanded nodes are recorded, including the node and any of its descendants, because
            // re-adding a node returns it collapsed.
            var expanded = new List<TreeNode>();
            CollectExpanded(node, expanded);
            bool wasSelected = _tree.SelectedNode == node;

            TreeNode parent = node.Parent;
            TreeNodeCollection siblings = parent != null ? parent.Nodes : _tree.Nodes;

            _tree.BeginUpdate();
            try
            {
                // Removing and adding again makes the sorter place the node by its new text.
                // BeginUpdate and EndUpdate hide the intermediate flicker.
                siblings.Remove(node);
                siblings.Add(node);
                // Re-expanding already loaded nodes does not reload them, because they no longer
                // hold the placeholder.
                foreach (var n in expanded) n.Expand();
                if (wasSelected) _tree.SelectedNode = node;
            }
            finally
            {
                _tree.EndUpdate();
            }
            node.EnsureVisible();
        }

        private static void CollectExpanded(TreeNode node, List<TreeNode> into)
        {
            if (node.IsExpanded) into.Add(node);
            foreach (TreeNode child in node.Nodes) CollectExpanded(child, into);
        }

        private static ToolStripItem AddItem(ContextMenuStrip menu, string text, bool allowed, EventHandler handler)
        {
            // The handler is attached even for a disabled item; it simply cannot be clicked.
            var item = menu.Items.Add(text, null, handler);
            if (!allowed)
            {
                item.Enabled = false;
                // Explains the disabled state on hover.
                item.ToolTipText = "В этом проекте вам не выдано соответствующее право — их назначает администратор PDM";
            }
            return item;
        }

        // ==================== Правый клик ====================

        private void Tree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            // Selecting the node gives visual feedback for which node the menu acts on.
            _tree.SelectedNode = e.Node;
            // A new menu is built on each right-click, so its items reflect the current
            // permissions and the node's current Tag.
            _nodeMenu?.Dispose();
            var menu = _nodeMenu = new ContextMenuStrip();

            if (e.Node.Tag is ProjectDto project)
            {
                // Permission checks are by project id and a permission key string. Folder creation
                // under a project passes a null parent, which creates a root folder.
                AddItem(menu, "Создать папку", _api.Can(project.Id, "folder.create"), async (s, ev) => await CreateFolderAsync(project.Id, null, e.Node));
                // Project rename and delete depend on the system-admin flag, not on a per-project
                // permission.
                AddItem(menu, "Переименовать", _api.CurrentIsAdmin, async (s, ev) => await RenameProjectAsync(project, e.Node));
                // Refresh has no permission check; it only rereads what the user can already list.
                menu.Items.Add("Обновить", null, (s, ev) => RefreshNode(e.Node));
                AddItem(menu, "Удалить", _api.CurrentIsAdmin, async (s, ev) => await DeleteProjectAsync(project, e.Node));
            }
            else if (e.Node.Tag is FolderDto folder)
            {
                // Resolved once for all items. The lambdas capture it along with e.Node, so they
                // act on this node even if the selection changes before a click.
                Guid projectId = GetProjectIdForFolderNode(e.Node);
                AddItem(menu, "Создать вложенную папку", _api.Can(projectId, "folder.create"), async (s, ev) => await CreateFolderAsync(projectId, folder.Id, e.Node));
                AddItem(menu, "Переименовать", _api.Can(projectId, "folder.rename"), async (s, ev) => await RenameFolderAsync(folder, e.Node));
                AddItem(menu, "Переместить...", _api.Can(projectId, "folder.move"), async (s, ev) => await MoveFolderAsync(folder, e.Node));
                menu.Items.Add("Обновить", null, (s, ev) => RefreshNode(e.Node));
                AddItem(menu, "Удалить", _api.Can(projectId, "folder.delete"), async (s, ev) => await DeleteFolderAsync(folder, e.Node));
            }
            else if (e.Node.Tag is FileDto file)
            {
                var parentNode = e.Node.Parent;
                // Safe to cast because files are only ever added under folder nodes.
                var parentFolder = (FolderDto)parentNode.Tag;
                Guid projectId = GetProjectIdForFolderNode(parentNode);

                AddItem(menu, "Открыть", _api.Can(projectId, "file.open_addin"), (s, ev) => _openFileCallback?.Invoke(file, projectId, parentFolder.Id));
                AddItem(menu, "Информация о файле", _api.Can(projectId, "file.view"), async (s, ev) => await ShowFileDetailsAsync(file, projectId, e.Node));
                AddItem(menu, "Связи (состав / где используется)", _api.Can(projectId, "file.view"), (s, ev) => ShowRelations(file, projectId));
                AddItem(menu, "Check-out", _api.Can(projectId, "file.edit"), async (s, ev) => await CheckoutFileAsync(file, e.Node));
                AddItem(menu, "Check-in", _api.Can(projectId, "file.edit"), async (s, ev) => await CheckinFileAsync(file, e.Node));
                AddItem(menu, "Переименовать", _api.Can(projectId, "file.rename"), async (s, ev) => await RenameFileAsync(file, e.Node));
                AddItem(menu, "Переместить...", _api.Can(projectId, "file.move"), async (s, ev) => await MoveFileAsync(file, e.Node));
                // Both delete items open the same dialog; the mode string "last_version" or
                // "object" tells DeleteFromPdmForm what to remove.
                AddItem(menu, "Удалить последнюю версию...", _api.Can(projectId, "file.delete"), async (s, ev) => await DeleteFromPdmAsync(file, e.Node, "last_version"));
                AddItem(menu, "Удалить объект...", _api.Can(projectId, "file.delete"), async (s, ev) => await DeleteFromPdmAsync(file, e.Node, "object"));
            }

            // Nodes with no Tag, such as placeholders and messages, produce an empty menu, which
            // is not shown.
            if (menu.Items.Count > 0) menu.Show(_tree, e.Location);
        }

        private void Tree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Requires both a file node and a folder parent, so double-clicking placeholders or
            // folders does nothing here. Folders still expand by default.
            if (e.Node.Tag is FileDto file && e.Node.Parent?.Tag is FolderDto parentFolder)
            {
                Guid projectId = GetProjectIdForFolderNode(e.Node.Parent);
                // Unlike the menu, which disables the item, a double-click without the permission
                // explains the reason in a message box.
                if (!_api.Can(projectId, "file.open_addin"))
                {
                    MessageBox.Show(
                        "В этом проекте вам не выдано право «Открытие через аддин» — получить файл в " + CadName + " нельзя.\n\nПрава назначает администратор PDM.",
                        "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _openFileCallback?.Invoke(file, projectId, parentFolder.Id);
            }
        }

        // ==================== Создание проекта / папки ====================

        private async Task CreateProjectAsync()
        {
            string name;
            // Runs on the UI thread because it is called directly from the button click before any
            // await.
            using (var form = new CommentForm("Название нового проекта:", "Новый проект", ""))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                name = form.CommentText?.Trim();
            }
            // Input that is empty or only spaces after trimming counts as a cancel.
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                await _api.CreateProjectAsync(name).ConfigureAwait(false);
                // A full reload is used because the new project needs its own root node and
                // server-provided id.
                await LoadAsync().ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось создать проект: " + ex.DetailMessage, "PDM"));
            }
        }

        private async Task CreateFolderAsync(Guid projectId, Guid? parentFolderId, TreeNode parentNode)
        {
            string name;
            using (var form = new CommentForm("Название папки:", "Новая папка", ""))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                name = form.CommentText?.Trim();
            }
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                await _api.CreateFolderAsync(projectId, parentFolderId, name).ConfigureAwait(false);
                // Reloads the parent so the new folder appears in its sorted place with its server
                // id.
                UiInvoke(() => RefreshNode(parentNode));   // свернуть и развернуть с перечитыванием
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось создать папку: " + ex.DetailMessage, "PDM"));
            }
        }

        private async Task RenameProjectAsync(ProjectDto project, TreeNode node)
        {
            string newName;
            using (var form = new CommentForm("Новое название проекта:", "Переименовать", ""))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                newName = form.CommentText?.Trim();
            }
            if (string.IsNullOrEmpty(newName)) return;
            try
            {
                var updated = await _api.RenameProjectAsync(project.Id, newName).ConfigureAwait(false);
                // The server's returned object replaces the Tag, so later menu actions use the
                // updated name.
                UiInvoke(() => { node.Tag = updated; node.Text = ProjectText(updated); ReinsertSorted(node); });
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось переименовать: " + ex.DetailMessage, "PDM"));
            }
        }

        private async Task RenameFolderAsync(FolderDto folder, TreeNode node)
        {
            string newName;
            using (var form = new CommentForm("Новое название папки:", "Переименовать", ""))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                newName = form.CommentText?.Trim();
            }
            if (string.IsNullOrEmpty(newName)) return;
            try
            {
                var updated = await _api.RenameFolderAsync(folder.Id, newName).ConfigureAwait(false);
                UiInvoke(() => { node.Tag = updated; node.Text = FolderText(updated); ReinsertSorted(node); });
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось переименовать: " + ex.DetailMessage, "PDM"));
            }
        }

        private async Task RenameFileAsync(FileDto file, TreeNode node)
        {
            // UiInvoke is passed in so FileActions can show its dialogs on the UI thread; a null
            // result means cancel.
            var result = await FileActions.RenameAsync(_api, _pdmService, file, UiInvoke).ConfigureAwait(false);
            if (result == null) return;   // отмена
            UiInvoke(() =>
            {
                node.Tag = result.UpdatedFile;
                // The new text always shows the file as not checked out, whatever its lock state
                // is on the server.
                node.Text = FileText(result.UpdatedFile, false, null);
                ReinsertSorted(node);
                MessageBox.Show(result.SummaryMessage, "PDM");
            });
        }

        private async Task MoveFileAsync(FileDto file, TreeNode node)
        {
            // FileActions picks the target and moves the file; a null result means cancel or
            // failure.
            var moved = await FileActions.MoveAsync(_api, file.Id, file.Name, UiInvoke).ConfigureAwait(false);
            if (moved == null) return;
            // The node is only removed; the target folder shows the file when it is next expanded
            // or refreshed.
            UiInvoke(() => { node.Remove(); MessageBox.Show($"Файл \"{file.Name}\" перемещён", "PDM"); });
        }

        private async Task MoveFolderAsync(FolderDto folder, TreeNode node)
        {
            Guid targetProjectId;
            Guid? folderId;
            // allowRoot lets the picker return null as folderId, which moves the folder to the top
            // level of the chosen project.
            using (var picker = ProjectFolderPickerForm.ForMove(_api, "папку \"" + folder.Name + "\" (со всем содержимым)", allowRoot: true))
            {
                if (picker.ShowDialog() != DialogResult.OK) return;
                targetProjectId = picker.SelectedProjectId;
                folderId = picker.SelectedFolderIdOrRoot;
            }
            try
            {
                await _api.MoveFolderAsync(folder.Id, targetProjectId, folderId).ConfigureAwait(false);
                // The source node is removed without reloading the target, as for files.
                UiInvoke(() => { node.Remove(); MessageBox.Show("Папка \"" + folder.Name + "\" перемещена", "PDM"); });
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось переместить папку: " + ex.DetailMessage, "PDM"));
            }
        }

        private async Task ShowFileDetailsAsync(FileDto file, Guid projectId, TreeNode node)
        {
            DeleteBatchResultDto deleteResult;
            bool changed;
            bool moved;
            FileDto current;
            bool locked;
            string lockedBy;
            using (var form = new FileDetailsForm(_api, _pdmService, _openFileCallback, file.Id, projectId, _workspace))
            {
                // All results are copied into locals before the form is disposed at the end of the
                // using block.
                form.ShowDialog();
                deleteResult = form.DeleteResult;
                changed = form.FileChanged;
                moved = form.FileMoved;
                current = form.CurrentFile;
                locked = form.CurrentLocked;
                lockedBy = form.CurrentLockedBy;
            }

            if (changed)
            {
                UiInvoke(() =>
                {
                    // Если открывший окно узел уже исчез (дерево перезагружалось) — ничего не трогать.
                    if (node.TreeView == null) return;
                    // A moved file's node is removed, since the file no longer belongs under this
                    // folder.
                    if (moved) { node.Remove(); return; }   // файл теперь в другой папке
                    // With no current file reported, the node is left unchanged.
                    if (current == null) return;
                    node.Tag = current;
                    node.Text = FileText(current, locked, lockedBy);
                    // Unlike the plain rename, this path shows the lock owner that the form
                    // reported.
                    ReinsertSorted(node);
                });
            }

            if (deleteResult == null) return;   // объект не удалялся
            // Falls back to the original file when the form reported no current file. Only its Id
            // and Name are used.
            await ApplyDeletionToTreeAsync(current ?? file, node, deleteResult).ConfigureAwait(false);
        }

        private void ShowRelations(FileDto file, Guid projectId)
        {
            using (var form = new RelationsForm(_api, _pdmService, _openFileCallback, file.Id, file.Name))
                form.ShowDialog();
        }

        private void ShowSearch()
        {
            using (var form = new SearchForm(_api, _pdmService, _openFileCallback))
                form.ShowDialog();
        }

        // ==================== Check-out / Check-in ====================

        private async Task CheckoutFileAsync(FileDto file, TreeNode node)
        {
            // A false result means the user cancelled or the check-out failed, and the node is
            // left as it was.
            if (!await FileActions.CheckoutAsync(_api, file.Id, "Check-out из PDM-браузера", UiInvoke).ConfigureAwait(false))
                return;
            // The label is rebuilt from the FileDto captured when the menu opened, with the
            // current user as owner, without asking the server again.
            UiInvoke(() => node.Text = FileText(file, true, _api.CurrentUsername));
        }

        private async Task CheckinFileAsync(FileDto file, TreeNode node)
        {
            if (!await FileActions.CheckinAsync(_api, file.Id, UiInvoke).ConfigureAwait(false))
                return;
            UiInvoke(() => node.Text = FileText(file, false, null));
        }

        private async Task DeleteFromPdmAsync(FileDto file, TreeNode node, string mode)
        {
            // Run shows its dialog synchronously and returns null when nothing was deleted.
            var result = DeleteFromPdmForm.Run(_api, _pdmService, _workspace, file.Id, file.Name, mode, _openFileCallback, this);
            if (result == null) return;   // ничего не удалено
            await ApplyDeletionToTreeAsync(file, node, result).ConfigureAwait(false);
        }

        // ==================== Удаление объектов ====================

        /// <summary>
        /// Отражает удаление в дереве: если удалён только этот объект — снимает его узел,
        /// если удалено больше — перечитывает дерево целиком.
        /// </summary>
        private async Task ApplyDeletionToTreeAsync(FileDto file, TreeNode node, DeleteBatchResultDto result)
        {
            // Zero deleted objects means only versions went: e.g. DeletedObjects 0 and
            // DeletedVersions 2 leave the node in place and show "deleted versions: 2".
            if (result.DeletedObjects == 0)
            {
                UiInvoke(() => _statusLabel.Text = $"Удалено версий: {result.DeletedVersions}");
                return;
            }

            // e.g. DeletedObjects 1 with an item for this file marked DeletedObject removes just
            // this node. DeletedObjects 3 means other objects went too, possibly elsewhere in the
            // tree, so the whole tree is reloaded.
            bool onlyThisObject = result.DeletedObjects == 1 && result.Items != null &&
                                  result.Items.Any(i => i.FileId == file.Id && i.DeletedObject);
            if (onlyThisObject)
            {
                UiInvoke(() => { node.Remove(); _statusLabel.Text = $"Объект \"{file.Name}\" удалён"; });
                return;
            }

            // Reloading rebuilds the tree from the projects level, so every expanded node
            // collapses.
            await LoadAsync().ConfigureAwait(false);
            UiInvoke(() => _statusLabel.Text = $"Удалено объектов: {result.DeletedObjects}, версий: {result.DeletedVersions}");
        }

        private async Task DeleteFolderAsync(FolderDto folder, TreeNode node)
        {
            DeletePreviewResponse preview;
            // A failure to get the preview stops the deletion before any confirmation is asked.
            try { preview = await _api.GetFolderDeletePreviewAsync(folder.Id).ConfigureAwait(false); }
            catch (ApiException ex) { UiInvoke(() => MessageBox.Show("Не удалось получить сведения о папке: " + ex.DetailMessage, "PDM")); return; }

            // Any blocker, meaning a file used from outside the folder, aborts before
            // confirmation. Each message line lists the file and the names of its users.
            if (preview.Blockers.Count > 0)
            {
                var lines = preview.Blockers.Select(b => $"{b.FileName} — используется в: {string.Join(", ", b.UsedBy.Select(u => u.Name))}");
                UiInvoke(() => MessageBox.Show(
                    "Удаление невозможно — часть файлов используется вне этой папки:\n\n" +
                    string.Join("\n", lines) +
                    "\n\nУдалите эти объекты по отдельности (правая кнопка на файле → «Удалить объект...»): там показывается весь список того, что придётся удалить вместе с ними.",
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            bool confirmed = false;
            UiInvoke(() =>
            {
                // FolderCount includes the folder being deleted: e.g. FolderCount 3 and FileCount
                // 5 report 2 subfolders and 5 files, while FolderCount 1 and FileCount 0 use the
                // short "empty folder" prompt.
                int subfolders = preview.FolderCount - 1;
                string prompt = preview.FileCount > 0 || subfolders > 0
                    ? $"Папка \"{folder.Name}\" содержит {subfolders} вложенных папок и {preview.FileCount} файлов.\n\nУдалить папку СО ВСЕМ содержимым безвозвратно?"
                    : $"Удалить пустую папку \"{folder.Name}\"?";
                // Assigned inside the marshalled call; UiInvoke waits for it, so the check below
                // sees the answer. If the control was disposed, it stays false.
                confirmed = MessageBox.Show(prompt, "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            });
            if (!confirmed) return;

            try
            {
                await _api.DeleteFolderAsync(folder.Id).ConfigureAwait(false);
                // Removing the node drops its whole subtree from view without a reload.
                UiInvoke(() => node.Remove());
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось удалить папку: " + ex.DetailMessage, "PDM"));
            }
        }

        private async Task DeleteProjectAsync(ProjectDto project, TreeNode node)
        {
            DeletePreviewResponse preview;
            try { preview = await _api.GetProjectDeletePreviewAsync(project.Id).ConfigureAwait(false); }
            catch (ApiException ex) { UiInvoke(() => MessageBox.Show("Не удалось получить сведения о проекте: " + ex.DetailMessage, "PDM")); return; }

            // Same blocker rule as for folders, but without the advice to delete each object one
            // by one.
            if (preview.Blockers.Count > 0)
            {
                var lines = preview.Blockers.Select(b => $"{b.FileName} — используется в: {string.Join(", ", b.UsedBy.Select(u => u.Name))}");
                UiInvoke(() => MessageBox.Show(
                    "Удаление невозможно — часть файлов используется вне этого проекта:\n\n" + string.Join("\n", lines),
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            bool confirmed = false;
            UiInvoke(() =>
            {
                // Unlike the folder case, FolderCount is used as is, since a project is not a
                // folder and is not counted in it.
                string prompt = preview.FileCount > 0 || preview.FolderCount > 0
                    ? $"Проект \"{project.Name}\" содержит {preview.FolderCount} папок и {preview.FileCount} файлов.\n\nУдалить проект СО ВСЕМ содержимым безвозвратно?"
                    : $"Удалить пустой проект \"{project.Name}\"?";
                confirmed = MessageBox.Show(prompt, "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            });
            if (!confirmed) return;

            try
            {
                await _api.DeleteProjectAsync(project.Id).ConfigureAwait(false);
                // Only this project's node is removed; other projects are not reloaded.
                UiInvoke(() => node.Remove());
            }
            catch (ApiException ex)
            {
                UiInvoke(() => MessageBox.Show("Не удалось удалить проект: " + ex.DetailMessage, "PDM"));
            }
        }
    }
}
