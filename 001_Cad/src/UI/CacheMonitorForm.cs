/*
 * Shows each local workspace manifest entry next to its current PDM version, whether its file is
 * on disk and whether it is loaded in the CAD, and runs actions on the selected entries. The
 * constructor builds the controls, and the first fill happens on Load through ReloadAsync, which
 * reads the manifest, the CAD's loaded paths and one batch-info request, then stores a Row in each
 * grid row's Tag. Each action gets its rows back through SelectedRows, works through them one by
 * one, gathers one result line per row and ends with a reload. AddButton keeps the toolbar
 * disabled while an action runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    /// <summary>
    /// Монитор кэша PDM: записи манифеста рабочей папки против текущих версий в PDM,
    /// есть ли файл на диске и загружен ли он в CAD. Действия над выбранными строками:
    /// обновить из PDM, открыть локальную копию, сохранить в PDM из кэша, отметить версию
    /// без загрузки, забыть запись.
    /// </summary>
    public class CacheMonitorForm : Form
    {
        /// <summary>
        /// _api answers the batch version query, _pdmService downloads, opens and saves files and
        /// lists loaded documents, and _workspace owns the manifest entries that the grid shows and
        /// that MarkVersion and Forget change.
        /// </summary>
        private readonly ApiClient _api;
        private readonly PdmService _pdmService;
        private readonly LocalWorkspace _workspace;

        private DataGridView _grid;
        private FlowLayoutPanel _toolbar;
        private Label _statusLabel;

        /// <summary>
        /// Falls back to "CAD" when the service or its Cad is null; it is read in BuildUi, so
        /// button and column captions are fixed once the form is built.
        /// </summary>
        private string CadName => _pdmService?.Cad?.Name ?? "CAD";

        /// <summary>Строка монитора: запись манифеста и её состояние.</summary>
        private sealed class Row
        {
            public ManifestEntry Entry;
            /// <summary>
            /// Exists is false for a stub even when a path is set; Loaded compares LocalPath
            /// against the set of open document paths.
            /// </summary>
            public FileBatchInfoDto Info;   // null — объекта нет в PDM (или PDM не ответил)
            public bool Exists;
            public bool Loaded;
        }

        public CacheMonitorForm(ApiClient api, PdmService pdmService, LocalWorkspace workspace)
        {
            _api = api;
            _pdmService = pdmService;
            _workspace = workspace;
            BuildUi();
            // The grid is filled only when the form is first shown, after BuildUi has created
            // every control that ReloadAsync touches.
            Load += async (s, e) => await ReloadAsync();
        }

        private void BuildUi()
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Монитор кэша PDM";
            Width = 1150;
            Height = 600;
            MinimumSize = new Size(800, 400);
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);

            var rootLabel = new Label { Dock = DockStyle.Top, Height = 22, Padding = new Padding(8, 6, 8, 0), AutoEllipsis = true, Text = "Рабочая папка: " + _workspace.RootPath };

            _toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(4, 4, 4, 0) };
            // Every button goes through AddButton, so a second action cannot start while one is
            // still awaiting.
            AddButton("Обновить список", async () => await ReloadAsync());
            AddButton("Обновить из PDM", UpdateFromPdmAsync);
            AddButton("Открыть в " + CadName, OpenAsync);
            AddButton("Сохранить в PDM...", SaveAsync);
            AddButton("Отметить версию PDM", MarkVersionAsync);
            AddButton("Забыть запись", ForgetAsync);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                RowHeadersVisible = false
            };
            _grid.Columns.Add("Name", "Файл");
            _grid.Columns.Add("Local", "Версия локально");
            _grid.Columns.Add("Pdm", "Версия в PDM");
            _grid.Columns.Add("State", "Состояние");
            _grid.Columns.Add("Loaded", "В " + CadName);
            _grid.Columns.Add("Lock", "Блокировка");
            _grid.Columns.Add("PdmPath", "Расположение в PDM");
            _grid.Columns.Add("Path", "Локальный путь");
            // With Fill sizing, a weight of 45 against the default 100 gives these short columns a
            // bit under half the width of the others.
            foreach (var name in new[] { "Local", "Pdm", "Loaded" })
                _grid.Columns[name].FillWeight = 45;

            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(8, 4, 0, 0) };

            // Right-to-left flow puts the Close button at the right edge; its Cancel result closes
            // the form, and CancelButton maps Escape to it.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 5, 8, 0) };
            var close = new Button { Text = "Закрыть", Width = 110, Height = 28, DialogResult = DialogResult.Cancel };
            bottom.Controls.Add(close);
            CancelButton = close;

            // Docking is laid out from the last-added control inward: rootLabel ends up topmost
            // with the toolbar under it, the status label sits above the close panel, and the
            // grid, added first, fills whatever remains.
            Controls.Add(_grid);
            Controls.Add(_statusLabel);
            Controls.Add(bottom);
            Controls.Add(_toolbar);
            Controls.Add(rootLabel);
        }

        private void AddButton(string text, Func<Task> action)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 28 };
            button.Click += async (s, e) =>
            {
                // The finally re-enables the toolbar whether the action finishes or throws.
                _toolbar.Enabled = false;
                try { await action(); }
                finally { _toolbar.Enabled = true; }
            };
            _toolbar.Controls.Add(button);
        }

        // ---------------- список ----------------

        private async Task ReloadAsync()
        {
            _statusLabel.ForeColor = SystemColors.ControlText;
            _statusLabel.Text = "Сверяем кэш с PDM...";
            var entries = _workspace.AllEntries();

            HashSet<string> loaded;
            try
            {
                // If the CAD cannot list its open documents, the error is logged and nothing
                // counts as loaded, so the list still appears.
                loaded = _pdmService.GetLoadedDocumentPaths();
            }
            catch (Exception ex)
            {
                Logger.LogException("CacheMonitorForm: не удалось получить открытые документы", ex);
                loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            Dictionary<Guid, FileBatchInfoDto> infos = null;
            string pdmError = null;
            try
            {
                // An empty manifest skips the request. On any failure infos stays null, which
                // StateOf and the counters read as "PDM unknown", unlike an empty dictionary,
                // which means no entry exists in PDM.
                var list = entries.Count == 0
                    ? new List<FileBatchInfoDto>()
                    : await _api.GetFilesBatchInfoAsync(entries.Select(e => e.FileId).ToList());
                infos = list.ToDictionary(i => i.FileId);
            }
            catch (Exception ex)
            {
                Logger.LogException("CacheMonitorForm: batch-info не получен", ex);
                pdmError = Describe(ex);
            }

            _grid.Rows.Clear();
            int outdated = 0, missing = 0, gone = 0, loadedCount = 0;
            foreach (var entry in entries.OrderBy(e => e.FileName, NameComparer.Comparer))
            {
                FileBatchInfoDto info = null;
                // info stays null both when PDM did not answer and when this FileId is absent from
                // the reply.
                infos?.TryGetValue(entry.FileId, out info);
                var row = new Row
                {
                    Entry = entry,
                    Info = info,
                    Exists = !entry.IsStub && File.Exists(entry.LocalPath),
                    Loaded = !string.IsNullOrEmpty(entry.LocalPath) && loaded.Contains(entry.LocalPath)
                };
                Color color;
                string state = StateOf(row, infos != null, out color);
                // The lifted comparison is false when info or its version is null. Example: local
                // version 3, PDM version 5, file present: counted as outdated. missing counts
                // non-stub entries without a file, and gone counts only when PDM did answer.
                if (row.Exists && info?.CurrentVersionNumber > entry.VersionNumber) outdated++;
                if (!entry.IsStub && !row.Exists) missing++;
                if (infos != null && info == null) gone++;
                if (row.Loaded) loadedCount++;

                // Values must follow the column order of BuildUi; the lock cell shows the locker's
                // name, or "да" when PDM gives none.
                int index = _grid.Rows.Add(
                    entry.FileName,
                    entry.IsStub ? "—" : entry.VersionNumber + (entry.LinkedWithoutDownload ? " (без загрузки)" : ""),
                    info?.CurrentVersionNumber?.ToString() ?? "—",
                    state,
                    row.Loaded ? "загружен" : "",
                    info == null || !info.Locked ? "" : (info.LockedByUsername ?? "да"),
                    info?.PdmPath ?? "",
                    entry.LocalPath);
                // The Tag is how SelectedRows and the actions get back to the entry and its state.
                _grid.Rows[index].Tag = row;
                _grid.Rows[index].DefaultCellStyle.ForeColor = color;
            }

            _statusLabel.Text = $"Записей: {entries.Count}   |   устарели: {outdated}   |   нет файла на диске: {missing}   |   нет в PDM: {gone}   |   загружены в {CadName}: {loadedCount}";
            // A PDM error is appended to the counts and turns the whole status line red.
            if (pdmError != null)
            {
                _statusLabel.ForeColor = Color.Firebrick;
                _statusLabel.Text += "   |   PDM не ответил: " + pdmError;
            }
        }

        /// <summary>
        /// Checks run in order: absent from PDM (only when PDM answered), then no file on disk,
        /// both red; then stub and in-sync cases in the normal colour; any version mismatch in
        /// orange. Example: local 5, PDM 4 gives "local version newer". A known object with no
        /// current version counts as up to date.
        /// </summary>
        private static string StateOf(Row row, bool pdmKnown, out Color color)
        {
            color = Color.Firebrick;
            if (pdmKnown && row.Info == null) return "Нет в PDM (удалён или нет доступа)";
            if (!row.Entry.IsStub && !row.Exists) return "Нет файла на диске";
            color = SystemColors.ControlText;
            if (row.Entry.IsStub) return "Объект без файла (стандартное изделие)";
            int? current = row.Info?.CurrentVersionNumber;
            if (current == null || current == row.Entry.VersionNumber) return pdmKnown ? "Актуален" : "—";
            color = Color.DarkOrange;
            return current > row.Entry.VersionNumber ? "Устарел: в PDM новая версия" : "Локальная версия новее, чем в PDM";
        }

        /// <summary>Выбранные строки, к которым применимо действие; иначе — сообщение, почему нет.</summary>
        private List<Row> SelectedRows(Func<Row, bool> applicable = null, string whyNot = null)
        {
            // Grid rows without a Row tag are dropped.
            var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as Row).Where(r => r != null).ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show("Выберите файлы в списке", "PDM");
                return rows;
            }
            if (applicable == null) return rows;
            // Rows that fail the filter in a mixed selection are skipped silently; whyNot is shown
            // only when none remain.
            var result = rows.Where(applicable).ToList();
            if (result.Count == 0)
                MessageBox.Show(whyNot, "PDM");
            return result;
        }

        private static string Describe(Exception ex)
        {
            var api = ex as ApiException;
            // ApiException carries the server's detail text, which is more useful in the result
            // list than the generic message.
            return api != null ? api.DetailMessage : ex.Message;
        }

        private async Task ShowResultAndReloadAsync(List<string> lines)
        {
            // The reload runs even with no lines, so the grid shows the state after the action.
            if (lines.Count > 0)
                MessageBox.Show(string.Join("\n", lines), "PDM");
            await ReloadAsync();
        }

        // ---------------- действия ----------------

        private async Task UpdateFromPdmAsync()
        {
            var rows = SelectedRows(r => r.Info != null && !r.Entry.IsStub,
                "Обновлять нечего: выбранных объектов нет в PDM или они хранятся без файла");
            if (rows.Count == 0) return;
            // Documents loaded in the CAD are named up front because the download closes them
            // without saving.
            string loadedNote = rows.Any(r => r.Loaded)
                ? $"\n\nЗагруженные в {CadName} документы будут закрыты без сохранения: " + string.Join(", ", rows.Where(r => r.Loaded).Select(r => r.Entry.FileName))
                : "";
            if (MessageBox.Show($"Скачать из PDM текущие версии файлов ({rows.Count}) поверх локальных копий?\n\nНесохранённые в PDM изменения локальных копий будут потеряны." + loadedNote,
                    "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var lines = new List<string>();
            foreach (var r in rows)
            {
                try
                {
                    // Folder and name come from PDM's current info, not from the manifest entry.
                    await _pdmService.DownloadToWorkspaceAsync(r.Entry.FileId, r.Entry.ProjectId, r.Info.FolderId, r.Info.Name);
                    lines.Add($"«{r.Info.Name}» — обновлён до версии {r.Info.CurrentVersionNumber}");
                }
                catch (IOException)
                {
                    // An IOException is reported as the file being held open, since an assembly
                    // using the part keeps the file busy.
                    lines.Add($"«{r.Entry.FileName}» — файл занят: закройте в {CadName} сборку, в которую он входит, и повторите");
                }
                catch (Exception ex)
                {
                    Logger.LogException("CacheMonitorForm: обновление из PDM не удалось", ex);
                    lines.Add($"«{r.Entry.FileName}» — не обновлён: {Describe(ex)}");
                }
            }
            await ShowResultAndReloadAsync(lines);
        }

        private async Task OpenAsync()
        {
            var lines = new List<string>();
            // No filter here: rows without a file are reported rather than opened, and one failure
            // does not stop the others.
            foreach (var r in SelectedRows())
            {
                if (!r.Exists)
                {
                    lines.Add($"«{r.Entry.FileName}» — нет файла на диске, сначала обновите его из PDM");
                    continue;
                }
                try
                {
                    await _pdmService.OpenLocalFile(r.Entry);
                }
                catch (Exception ex)
                {
                    Logger.LogException("CacheMonitorForm: открытие локальной копии не удалось", ex);
                    lines.Add($"«{r.Entry.FileName}» — не открыт: {Describe(ex)}");
                }
            }
            await ShowResultAndReloadAsync(lines);
        }

        private async Task SaveAsync()
        {
            // Saving needs both a file on disk and an existing PDM object to hold the new version.
            var rows = SelectedRows(r => r.Exists && r.Info != null,
                "Сохранять нечего: у выбранных записей нет файла на диске или объекта в PDM");
            if (rows.Count == 0) return;
            string comment;
            using (var form = new CommentForm($"Комментарий к новой версии (файлов: {rows.Count}):", "Сохранить в PDM"))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // The comment is trimmed, and an empty comment is allowed.
                comment = form.CommentText?.Trim() ?? "";
            }
            // Yes saves and checks in, No saves and keeps the lock, Cancel leaves before anything
            // is saved.
            var answer = MessageBox.Show("Снять блокировку (check-in) после сохранения?", "PDM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;

            var lines = new List<string>();
            foreach (var r in rows)
            {
                try
                {
                    // SaveFromCacheAsync supplies its own result line for the summary.
                    lines.Add(await _pdmService.SaveFromCacheAsync(r.Entry, r.Entry.ProjectId, r.Info.FolderId, comment, answer == DialogResult.Yes));
                }
                catch (Exception ex)
                {
                    Logger.LogException("CacheMonitorForm: сохранение из кэша не удалось", ex);
                    lines.Add($"«{r.Entry.FileName}» — не сохранён: {Describe(ex)}");
                }
            }
            await ShowResultAndReloadAsync(lines);
        }

        private async Task MarkVersionAsync()
        {
            var rows = SelectedRows(r => !r.Entry.IsStub && r.Info?.CurrentVersionNumber != null,
                "Отмечать нечего: у выбранных объектов нет версии в PDM");
            if (rows.Count == 0) return;
            if (MessageBox.Show($"Отметить локальные копии ({rows.Count}) как текущие версии PDM, ничего не скачивая?\n\n" +
                    "Делайте это, только если уверены, что файлы на диске совпадают с версиями в PDM.",
                    "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            foreach (var r in rows)
                _workspace.SetVersionNumber(r.Entry.FileId, r.Info.CurrentVersionNumber.Value);
            await ReloadAsync();
        }

        private async Task ForgetAsync()
        {
            var rows = SelectedRows();
            if (rows.Count == 0) return;
            if (MessageBox.Show($"Убрать из кэша записи ({rows.Count})?\n\nФайлы на диске не удаляются — забывается только их связь с объектами PDM.",
                    "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            foreach (var r in rows)
                _workspace.RemoveByFileId(r.Entry.FileId);
            await ReloadAsync();
        }
    }
}
