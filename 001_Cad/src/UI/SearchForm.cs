/*
 * Dialog that searches the vault by file-name mask and/or property value through
 * ApiClient.SearchFilesAsync and lists the matches in a read-only grid. Each data row carries its
 * FileSearchResultDto in Tag; the double-click and right-click handlers read it back from there.
 * The context menu either hands a minimal FileDto to the open callback supplied by the caller or
 * shows a modal details dialog. The form keeps at most one context menu alive, replacing it on
 * each right click and disposing the last one when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    /// <summary>
    /// Общий поиск по хранилищу: по имени файла и/или значениям свойств, с масками *.
    /// Двойной клик показывает информацию о файле, правое меню — открытие и информация.
    /// </summary>
    public class SearchForm : Form
    {
        private readonly ApiClient _api;
        private readonly PdmService _pdmService;
        /// <summary>
        /// Receives the file plus its project and folder ids. It may be null, and OpenInCad checks
        /// for that before calling it.
        /// </summary>
        private readonly Action<FileDto, Guid, Guid> _openFileCallback;

        private TextBox _nameBox;
        private TextBox _propertyKeyBox;
        private TextBox _propertyValueBox;
        private Button _searchButton;
        private DataGridView _resultsGrid;
        private Label _statusLabel;
        /// <summary>
        /// Only the latest menu is held; the previous one is disposed before a new one is built.
        /// </summary>
        private ContextMenuStrip _rowMenu;

        /// <summary>
        /// Falls back to "CAD" when the service or its Cad is null; used in the "open in" menu
        /// text.
        /// </summary>
        private string CadName => _pdmService?.Cad?.Name ?? "CAD";

        public SearchForm(ApiClient api, PdmService pdmService, Action<FileDto, Guid, Guid> openFileCallback)
        {
            _api = api;
            _pdmService = pdmService;
            _openFileCallback = openFileCallback;
            BuildUi();
            // The menu is never added to Controls, so the form would not dispose it on its own.
            Disposed += delegate { _rowMenu?.Dispose(); };
        }

        private void BuildUi()
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Поиск по PDM";
            Width = 860;
            Height = 580;
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 150,
                ColumnCount = 2,
                Padding = new Padding(10, 10, 10, 4),
                AutoSize = false
            };
            // The label column sizes to its text, and the input column takes the remaining width.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Four auto-sized rows: file name, property key, property value, and the search
            // button.
            for (int i = 0; i < 4; i++)
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _nameBox = new TextBox { Width = 420 };
            // Enter in the name or value box starts a search; the property-key box has no such
            // handler.
            _nameBox.KeyDown += NameOrValue_KeyDown;
            panel.Controls.Add(new Label { Text = "Имя файла (маска через *):", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 8, 0) }, 0, 0);
            panel.Controls.Add(_nameBox, 1, 0);

            _propertyKeyBox = new TextBox { Width = 220 };
            panel.Controls.Add(new Label { Text = "Свойство (необязательно, например \"Материал\"):", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 8, 0) }, 0, 1);
            panel.Controls.Add(_propertyKeyBox, 1, 1);

            _propertyValueBox = new TextBox { Width = 420 };
            _propertyValueBox.KeyDown += NameOrValue_KeyDown;
            panel.Controls.Add(new Label { Text = "Значение свойства (маска через *):", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 8, 0) }, 0, 2);
            panel.Controls.Add(_propertyValueBox, 1, 2);

            _searchButton = new Button { Text = "Искать", Width = 120, Height = 28, Margin = new Padding(0, 8, 0, 0) };
            // The async lambda lets the click handler await the search without blocking the UI
            // thread.
            _searchButton.Click += async (s, e) => await SearchAsync();
            panel.Controls.Add(_searchButton, 1, 3);

            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20, Text = "Укажите имя и/или значение свойства (можно с *) и нажмите «Искать»." };

            _resultsGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };
            _resultsGrid.Columns.Add("Name", "Имя файла");
            _resultsGrid.Columns.Add("Status", "Статус");
            _resultsGrid.Columns.Add("Location", "Расположение (проект / папка)");
            _resultsGrid.Columns.Add("MatchedProp", "Совпавшее свойство");
            _resultsGrid.Columns.Add("Updated", "Изменён");
            _resultsGrid.CellDoubleClick += (s, e) => ShowInfoForSelected();
            _resultsGrid.CellMouseDown += ResultsGrid_CellMouseDown;

            // The Fill grid is added first so that the top panel and the bottom status label claim
            // their edges and the grid takes whatever space is left.
            Controls.Add(_resultsGrid);
            Controls.Add(_statusLabel);
            Controls.Add(panel);

            AcceptButton = _searchButton;
        }

        /// <summary>
        /// The method is async void because it is an event handler. SuppressKeyPress stops the
        /// Enter key from reaching the text box.
        /// </summary>
        private async void NameOrValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;
            e.SuppressKeyPress = true;
            await SearchAsync();
        }

        private void ResultsGrid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Reacts only to right clicks on data rows, because a row index of -1 is the header.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0)
                return;

            // The "nothing found" placeholder row has no Tag, so it gets no menu.
            var item = _resultsGrid.Rows[e.RowIndex].Tag as FileSearchResultDto;
            if (item == null)
                return;

            // The clicked row is selected so that the highlight matches the item the menu acts on.
            _resultsGrid.ClearSelection();
            _resultsGrid.Rows[e.RowIndex].Selected = true;

            _rowMenu?.Dispose();
            var menu = _rowMenu = new ContextMenuStrip();
            // Each handler captures the clicked item, so the menu acts on that row even if the
            // selection changes later.
            menu.Items.Add($"Открыть в {CadName}", null, (s2, ev) => OpenInCad(item));
            menu.Items.Add("Информация о файле", null, (s2, ev) => ShowInfo(item));
            menu.Show(_resultsGrid, e.Location);
        }

        private void ShowInfoForSelected()
        {
            if (_resultsGrid.SelectedRows.Count == 0)
                return;

            var item = _resultsGrid.SelectedRows[0].Tag as FileSearchResultDto;
            if (item == null)
                return;

            ShowInfo(item);
        }

        private async Task SearchAsync()
        {
            var name = _nameBox.Text.Trim();
            var propKey = _propertyKeyBox.Text.Trim();
            var propValue = _propertyValueBox.Text.Trim();

            // A property key alone is not enough; a name or a value mask is required.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(propValue))
            {
                MessageBox.Show("Укажите имя файла и/или значение свойства для поиска", "PDM");
                return;
            }

            // The button is disabled while the request runs and re-enabled in finally, whether the
            // search succeeds or fails.
            _searchButton.Enabled = false;
            _statusLabel.Text = "Поиск...";

            try
            {
                // Blank fields are passed as null rather than as empty strings.
                var results = await _api.SearchFilesAsync(
                    string.IsNullOrEmpty(name) ? null : name,
                    string.IsNullOrEmpty(propKey) ? null : propKey,
                    string.IsNullOrEmpty(propValue) ? null : propValue,
                    200);

                Fill(results);
                _statusLabel.Text = $"Найдено: {results.Count}";
            }
            catch (ApiException ex)
            {
                _statusLabel.Text = "Ошибка поиска: " + ex.Message;
            }
            finally
            {
                _searchButton.Enabled = true;
            }
        }

        private void Fill(List<FileSearchResultDto> results)
        {
            _resultsGrid.Rows.Clear();
            foreach (var r in results)
            {
                // Example: with project "P" and folder "A/B" the location reads "P / A/B"; with an
                // empty folder path it reads just "P".
                var location = string.IsNullOrEmpty(r.FolderPath)
                    ? r.ProjectName
                    : r.ProjectName + " / " + r.FolderPath;
                // The matched-property column stays empty when the result reports no matched key.
                var matched = r.MatchedPropertyKey != null
                    ? r.MatchedPropertyKey + " = " + r.MatchedPropertyValue
                    : "";

                var rowIndex = _resultsGrid.Rows.Add(
                    r.Name,
                    r.Status,
                    location,
                    matched,
                    r.UpdatedAt.ToString("g"));
                _resultsGrid.Rows[rowIndex].Tag = r;
            }

            // The placeholder row has no Tag, so both handlers ignore it.
            if (results.Count == 0)
                _resultsGrid.Rows.Add("(ничего не найдено)", "", "", "", "");
        }

        private void OpenInCad(FileSearchResultDto item)
        {
            if (_openFileCallback == null)
            {
                MessageBox.Show("Открытие недоступно из этого контекста", "PDM");
                return;
            }

            // Only the id, folder, name and status are copied into the FileDto; its other fields
            // keep their defaults.
            var file = new FileDto
            {
                Id = item.FileId,
                FolderId = item.FolderId,
                Name = item.Name,
                Status = item.Status
            };
            _openFileCallback(file, item.ProjectId, item.FolderId);
        }

        private void ShowInfo(FileSearchResultDto item)
        {
            // Opened modally and disposed when it closes; the last constructor argument is null.
            using (var dlg = new FileDetailsForm(_api, _pdmService, _openFileCallback, item.FileId, item.ProjectId, null))
                dlg.ShowDialog();
        }
    }
}
