/*
 * Shows a file's PDM relations in two tabs, its direct components and the direct parents that use
 * it. After the form loads both lists are fetched, and each row keeps its BomItemDto in Tag. A
 * double click or the Open button takes the selected row of the active tab and asks the server for
 * that file's project and folder. A FileDto built from the answer is then passed to the host
 * callback. Errors and missing data end in a message box and nothing is opened.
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
    /// Связи файла в PDM: состав (прямые компоненты) и где используется (прямые родители).
    /// Двойной клик или «Открыть» открывает выбранный файл через обратный вызов хоста.
    /// </summary>
    public class RelationsForm : Form
    {
        private readonly ApiClient _api;
        private readonly PdmService _pdmService;
        /// <summary>
        /// Receives the file plus its project id and folder id; when null, opening only shows a
        /// message.
        /// </summary>
        private readonly Action<FileDto, Guid, Guid> _openFileCallback;
        private readonly Guid _fileId;
        private readonly string _fileName;

        private TabControl _tabs;
        private TabPage _childrenPage;
        private TabPage _parentsPage;
        private DataGridView _childrenGrid;
        private DataGridView _parentsGrid;
        private Label _statusLabel;

        /// <summary>
        /// Falls back to "CAD" when there is no service or no Cad; used in the button text and the
        /// status hint.
        /// </summary>
        private string CadName => _pdmService?.Cad?.Name ?? "CAD";

        public RelationsForm(ApiClient api, PdmService pdmService, Action<FileDto, Guid, Guid> openFileCallback, Guid fileId, string fileName)
        {
            _api = api;
            _pdmService = pdmService;
            _openFileCallback = openFileCallback;
            _fileId = fileId;
            _fileName = fileName;
            // BuildUi runs after the fields are set because the title uses _fileName and the Open
            // button text uses CadName.
            BuildUi();
            Load += async (s, e) => await LoadAsync();
        }

        private void BuildUi()
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Связи: " + _fileName;
            Width = 700;
            Height = 480;
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);

            _childrenGrid = BuildGrid("Компонент");
            // Only the components grid gets this third column, and Fill is told which grid has it.
            _childrenGrid.Columns.Add("RefName", "Имя ссылки в сборке");
            _parentsGrid = BuildGrid("Сборка / документ");

            _childrenPage = new TabPage("Состав");
            _childrenPage.Controls.Add(_childrenGrid);
            _parentsPage = new TabPage("Где используется");
            _parentsPage.Controls.Add(_parentsGrid);
            _tabs = new TabControl { Dock = DockStyle.Fill };
            _tabs.TabPages.Add(_childrenPage);
            _tabs.TabPages.Add(_parentsPage);

            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20, Padding = new Padding(8, 2, 0, 0), Text = "Загрузка..." };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 5, 8, 0) };
            var close = new Button { Text = "Закрыть", Width = 100, Height = 28, DialogResult = DialogResult.Cancel };
            var open = new Button { Text = "Открыть в " + CadName, Width = 160, Height = 28 };
            open.Click += async (s, e) => await OpenSelectedAsync();
            buttons.Controls.Add(close);
            buttons.Controls.Add(open);

            // Added first so the docked status label and buttons take the bottom edge and the tabs
            // fill the rest.
            Controls.Add(_tabs);
            Controls.Add(_statusLabel);
            Controls.Add(buttons);
            CancelButton = close;
        }

        private DataGridView BuildGrid(string nameHeader)
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false
            };
            grid.Columns.Add("Name", nameHeader);
            grid.Columns.Add("Qty", "Кол-во");
            // With Fill column sizing, a weight of 25 against the default 100 makes the quantity
            // column about a quarter as wide as the name column.
            grid.Columns["Qty"].FillWeight = 25;
            grid.CellDoubleClick += async (s, e) =>
            {
                // Row index -1 is the column header, so double-clicking a header opens nothing.
                if (e.RowIndex >= 0) await OpenSelectedAsync();
            };
            return grid;
        }

        private async Task LoadAsync()
        {
            try
            {
                // The two requests run one after the other; if either throws, neither grid is
                // filled and only the status label shows the error.
                var children = await _api.GetChildrenAsync(_fileId);
                var parents = await _api.GetWhereUsedAsync(_fileId);
                Fill(_childrenGrid, children, true);
                Fill(_parentsGrid, parents, false);
                // Tab captions carry the row counts, e.g. "Состав (3)" for three components.
                _childrenPage.Text = $"Состав ({children.Count})";
                _parentsPage.Text = $"Где используется ({parents.Count})";
                _statusLabel.Text = "Двойной клик — открыть файл в " + CadName;
            }
            catch (Exception ex)
            {
                // ApiException details are preferred over the plain exception message.
                _statusLabel.Text = "Не удалось загрузить связи: " + ((ex as ApiException)?.DetailMessage ?? ex.Message);
            }
        }

        private static void Fill(DataGridView grid, List<BomItemDto> items, bool withRefName)
        {
            grid.Rows.Clear();
            // Rows are ordered by file name with NameComparer.Comparer.
            foreach (var item in items.OrderBy(i => i.FileName, NameComparer.Comparer))
            {
                // The components grid gets a third value, an empty string when the reference name
                // is null; the where-used grid has only two columns.
                int index = withRefName
                    ? grid.Rows.Add(item.FileName, item.Quantity, item.ChildReferenceName ?? "")
                    : grid.Rows.Add(item.FileName, item.Quantity);
                // The item stays on the row so OpenSelectedAsync can read it back.
                grid.Rows[index].Tag = item;
            }
        }

        /// <summary>Для открытия нужны проект и папка файла — их даёт files/batch-info.</summary>
        private async Task OpenSelectedAsync()
        {
            // The active tab decides the grid; MultiSelect is off, so at most one row is selected.
            var grid = _tabs.SelectedTab == _childrenPage ? _childrenGrid : _parentsGrid;
            var item = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as BomItemDto : null;
            if (item == null)
            {
                MessageBox.Show("Выберите файл в списке", "PDM");
                return;
            }
            if (_openFileCallback == null)
            {
                MessageBox.Show("Открытие недоступно из этого контекста", "PDM");
                return;
            }

            FileBatchInfoDto info;
            try
            {
                // One id is sent; an empty answer becomes null through FirstOrDefault.
                info = (await _api.GetFilesBatchInfoAsync(new List<Guid> { item.FileId })).FirstOrDefault();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось получить сведения о файле: " + ((ex as ApiException)?.DetailMessage ?? ex.Message), "PDM");
                return;
            }
            if (info == null)
            {
                // A null answer means the file is unknown to PDM or not visible to this user.
                MessageBox.Show($"Файла \"{item.FileName}\" нет в PDM или он вам недоступен", "PDM");
                return;
            }

            // Only id, folder, name and status are copied into the FileDto; project and folder are
            // also passed as separate arguments.
            var file = new FileDto { Id = info.FileId, FolderId = info.FolderId, Name = info.Name, Status = info.Status };
            _openFileCallback(file, info.ProjectId, info.FolderId);
        }
    }
}
