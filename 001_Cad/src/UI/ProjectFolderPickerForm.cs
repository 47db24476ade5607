/*
 * Shows a dialog in which the user picks a PDM project and one of its folders, or the project
 * itself when the root is allowed. Projects are fetched when the form loads, and each project node
 * gets a placeholder child. Expanding a project replaces that placeholder with its whole folder
 * tree, fetched in one call. Every selection change toggles the OK button. Accept repeats the same
 * test before it stores the chosen project and folder and closes with DialogResult.OK, after which
 * callers read SelectedProjectId and SelectedFolderIdOrRoot or SelectedFolderId.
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
    /// <summary>
    /// Выбор проекта и папки PDM по дереву сервера. OK доступен, когда выбрана папка
    /// (или сам проект — корень проекта, если это разрешено).
    /// </summary>
    public class ProjectFolderPickerForm : Form
    {
        /// <summary>
        /// Text of the dummy child put under each project node so the tree shows an expand arrow;
        /// Tree_BeforeExpand loads folders only while this single child is present.
        /// </summary>
        private const string LoadingMarker = "__loading__";

        private readonly ApiClient _api;
        /// <summary>
        /// When true, selecting a project node counts as choosing the project root.
        /// </summary>
        private readonly bool _allowRoot;
        private TreeView _tree;
        private Label _statusLabel;
        private Button _okButton;

        public Guid SelectedProjectId { get; private set; }

        /// <summary>null — корень проекта (только когда он разрешён).</summary>
        public Guid? SelectedFolderIdOrRoot { get; private set; }

        /// <summary>
        /// Guid.Empty stands for the project root here, where SelectedFolderIdOrRoot would be null.
        /// </summary>
        public Guid SelectedFolderId => SelectedFolderIdOrRoot ?? Guid.Empty;

        public ProjectFolderPickerForm(ApiClient api, string fileName)
            : this(api, "Выбор папки в PDM", "Выберите проект и папку PDM для «" + fileName + "»:", "OK", false)
        {
        }

        public ProjectFolderPickerForm(ApiClient api, string title, string hint, string okButtonText, bool allowRoot)
        {
            _api = api;
            _allowRoot = allowRoot;
            BuildUi(title, hint, okButtonText);
            // Projects are requested when the form loads, not in the constructor, so a failure is
            // written into the status label of the shown form.
            Load += async (s, e) => await LoadProjectsAsync();
        }

        /// <summary>
        /// Builds a move dialog whose OK button reads "Переместить"; the hint mentions the root
        /// option only when allowRoot is true.
        /// </summary>
        public static ProjectFolderPickerForm ForMove(ApiClient api, string what, bool allowRoot)
        {
            return new ProjectFolderPickerForm(api, "Переместить",
                "Куда переместить " + what + "?" + (allowRoot ? "\nВыбор самого проекта — в корень проекта." : ""),
                "Переместить", allowRoot);
        }

        private void BuildUi(string title, string hint, string okButtonText)
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title;
            Width = 460;
            Height = 520;
            MinimumSize = new Size(360, 360);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            DialogOwner.Attach(this);

            var hintLabel = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 8, 8, 0), Text = hint };

            _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, TreeViewNodeSorter = PdmNodeSorter.Instance };
            _tree.BeforeExpand += Tree_BeforeExpand;
            _tree.AfterSelect += (s, e) => UpdateButtons();

            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20, Padding = new Padding(8, 2, 0, 0), Text = "Загрузка проектов..." };

            // Right-to-left flow puts the first added button, Cancel, at the right edge with OK to
            // its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 5, 8, 0) };
            var cancel = new Button { Text = "Отмена", Width = 100, Height = 28, DialogResult = DialogResult.Cancel };
            _okButton = new Button { Text = okButtonText, Width = 140, Height = 28, Enabled = false };
            _okButton.Click += (s, e) => Accept();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(_okButton);

            // The Fill tree is added before the docked controls, so they claim their edges first
            // and the tree gets the space left over; the buttons, added after the status label,
            // end up below it at the very bottom.
            Controls.Add(_tree);
            Controls.Add(_statusLabel);
            Controls.Add(buttons);
            Controls.Add(hintLabel);
            AcceptButton = _okButton;
            CancelButton = cancel;
        }

        private async Task LoadProjectsAsync()
        {
            List<ProjectDto> projects;
            try
            {
                projects = await _api.GetProjectsAsync();
            }
            catch (Exception ex)
            {
                // On failure the message stays in the status label and the tree stays as it was;
                // this form has no retry.
                _statusLabel.Text = "Ошибка: " + ex.Message;
                return;
            }
            _tree.Nodes.Clear();
            foreach (var p in projects)
            {
                var node = new TreeNode("[Проект] " + p.Name) { Tag = p };
                // The placeholder makes the project expandable before its folders are known.
                node.Nodes.Add(new TreeNode(LoadingMarker));
                _tree.Nodes.Add(node);
            }
            // The prompt matches what the OK button will accept: a project or a folder when the
            // root is allowed, otherwise only a folder.
            _statusLabel.Text = projects.Count > 0
                ? (_allowRoot ? "Выберите проект или папку" : "Выберите папку")
                : "Нет доступных проектов";
        }

        /// <summary>
        /// Declared async void because it is an event handler; it never cancels the expand, so the
        /// node opens showing the placeholder while the folder request runs.
        /// </summary>
        private async void Tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            // Only project nodes still holding just the placeholder trigger a load; after a load
            // or a failed load the placeholder is gone, so expanding again sends no new request.
            if (node.Tag is ProjectDto && node.Nodes.Count == 1 && node.Nodes[0].Text == LoadingMarker)
                await LoadFoldersAsync(node);
        }

        /// <summary>Папки проекта приходят с сервера одним плоским списком — дерево строится сразу целиком.</summary>
        private async Task LoadFoldersAsync(TreeNode projectNode)
        {
            List<FolderDto> folders;
            try
            {
                folders = await _api.GetFoldersAsync(((ProjectDto)projectNode.Tag).Id);
            }
            catch (Exception ex)
            {
                // The error text replaces the placeholder as a red child without a Tag, so it can
                // be selected but never accepted.
                projectNode.Nodes.Clear();
                projectNode.Nodes.Add(new TreeNode("Ошибка: " + ex.Message) { ForeColor = Color.Red });
                return;
            }
            projectNode.Nodes.Clear();
            // Starts from top-level folders, those whose ParentFolderId is null.
            AddFolders(projectNode, folders, null);
            // An empty project gets a grey "(папок нет)" child, also without a Tag.
            if (projectNode.Nodes.Count == 0)
                projectNode.Nodes.Add(new TreeNode("(папок нет)") { ForeColor = Color.Gray });
        }

        /// <summary>
        /// Adds each folder whose parent id equals parentId and recurses with that folder's id,
        /// scanning the whole list once per call. For A with a null parent and B with parent A the
        /// result is project → A → B; a folder whose parent id is not in the list is never reached.
        /// </summary>
        private static void AddFolders(TreeNode parent, List<FolderDto> all, Guid? parentId)
        {
            foreach (var f in all.Where(f => f.ParentFolderId == parentId))
            {
                var node = new TreeNode("[Папка] " + f.Name) { Tag = f };
                parent.Nodes.Add(node);
                AddFolders(node, all, f.Id);
            }
        }

        /// <summary>
        /// Walks up through parents to the node tagged with a ProjectDto; returns null for a null
        /// start.
        /// </summary>
        private static TreeNode ProjectNodeOf(TreeNode node)
        {
            while (node != null && !(node.Tag is ProjectDto)) node = node.Parent;
            return node;
        }

        private void UpdateButtons()
        {
            var node = _tree.SelectedNode;
            // Enabled for folder nodes, and for project nodes only when the root is allowed;
            // placeholder, error and empty-marker nodes carry no matching Tag.
            _okButton.Enabled = node?.Tag is FolderDto || (_allowRoot && node?.Tag is ProjectDto);
        }

        private void Accept()
        {
            var node = _tree.SelectedNode;
            var project = ProjectNodeOf(node)?.Tag as ProjectDto;
            // Same test as UpdateButtons; a null selection stops at the project check before
            // node.Tag is read.
            if (project == null || !(node.Tag is FolderDto || (_allowRoot && node.Tag is ProjectDto))) return;
            SelectedProjectId = project.Id;
            // Null when the project node itself was picked, which is how the root choice is
            // reported.
            SelectedFolderIdOrRoot = (node.Tag as FolderDto)?.Id;
            DialogResult = DialogResult.OK;
        }
    }
}
