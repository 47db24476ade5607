/*
 * Loads one PDM file's details from ApiClient and shows them as an info table, a custom-properties
 * grid and a version-history grid, with buttons to open a version, show relations and run file
 * actions. The constructor only builds controls; the Load event starts LoadAsync, which fetches
 * details off the UI thread, resolves the project id if it is unknown, then stores _details,
 * renders and recomputes menu states through UiInvoke. Check-out, check-in, rename and move wrap a
 * FileActions call between SetBusy(true) and SetBusy(false) and then reload. Deletion goes through
 * DeleteFromPdmForm and closes the window once the file object itself is gone. After the dialog
 * closes, the host reads DeleteResult, FileChanged, FileMoved and the Current* properties to
 * refresh its list.
 */
namespace PdmAddin.UI
{
    using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

    /// <summary>
    /// Карточка файла: основная информация, свойства (custom properties)
    /// и история версий с выбором нужной для открытия.
    /// </summary>
    public class FileDetailsForm : Form
    {
        /// <summary>Подсказка, когда кнопка недоступна из-за отсутствия права в проекте.</summary>
        private const string NoRightTip =
            "В этом проекте вам не выдано соответствующее право — их назначает администратор PDM";

        /// <summary>Результат удаления из этого окна (null, если удаления не было).</summary>
        public DeleteBatchResultDto DeleteResult { get; private set; }

        /// <summary>Менялось ли состояние файла в PDM (check-out, check-in, переименование,
        /// перемещение).</summary>
        public bool FileChanged { get; private set; }

        /// <summary>Файл перемещён в другую папку.</summary>
        public bool FileMoved { get; private set; }

        private readonly ApiClient _api;
        private readonly PdmService _pdmService;
        private readonly LocalWorkspace _workspace;
        /// <summary>
        /// Receives the file, the project id and the folder id (see OpenCurrent); when null, the
        /// Open item is disabled, and the same value is passed on to DeleteFromPdmForm and
        /// RelationsForm.
        /// </summary>
        private readonly Action<FileDto, Guid, Guid> _openFileCallback;
        private readonly Guid _fileId;
        /// <summary>
        /// Not readonly: Guid.Empty means "project unknown". ResolveProjectAsync fills it in from
        /// the file's folder, and MoveAsync resets it so the next load looks the project up again.
        /// </summary>
        private Guid _projectId;

        private TableLayoutPanel _infoTable;
        private DataGridView _propsGrid;
        private DataGridView _versionsGrid;
        private Button _openVersionButton;
        private Button _relationsButton;
        private Button _actionsButton;
        private ContextMenuStrip _actionsMenu;
        private ToolStripMenuItem _miOpen;
        private ToolStripMenuItem _miCheckout;
        private ToolStripMenuItem _miCheckin;
        private ToolStripMenuItem _miRename;
        private ToolStripMenuItem _miMove;
        private ToolStripMenuItem _miDeleteVersion;
        private ToolStripMenuItem _miDeleteObject;
        private Font _boldFont;

        /// <summary>
        /// Stays null until the first successful load, and each reload replaces it; a null value
        /// gates every action and the actions button.
        /// </summary>
        private FileDetailDto _details;
        /// <summary>
        /// True while an action runs; UpdateActionStates then disables the actions button so a
        /// second action cannot start on stale data.
        /// </summary>
        private bool _busy;

        /// <summary>Текущее состояние файла в PDM — нужно хосту, чтобы обновить выбранную строку
        /// списка после действий из карточки (переименование и т. п.).</summary>
        public FileDto CurrentFile => _details != null ? ToFileDto(_details) : null;

        /// <summary>Состояние блокировки после действий в окне (для обновления списка).</summary>
        public bool CurrentLocked => _details?.Locked ?? false;

        /// <summary>
        /// Null both before loading and when the file is not locked by a named user.
        /// </summary>
        public string CurrentLockedBy => _details?.LockedByUsername;

        /// <summary>
        /// Only stores dependencies and builds the controls; no server call happens until the form
        /// raises Load.
        /// </summary>
        public FileDetailsForm(ApiClient api, PdmService pdmService,
            Action<FileDto, Guid, Guid> openFileCallback, Guid fileId, Guid projectId,
            LocalWorkspace workspace = null)
        {
            _api = api;
            _pdmService = pdmService;
            _openFileCallback = openFileCallback;
            _fileId = fileId;
            _projectId = projectId;
            _workspace = workspace;

            BuildUi();
            // LoadAsync catches its own fetch errors, so this async handler only awaits it.
            Load += async (s, e) => await LoadAsync();
        }

        /// <summary>
        /// The actions menu is never added to Controls and the bold font is created in BuildUi, so
        /// the base disposal does not release them; they are disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _actionsMenu?.Dispose();
                _boldFont?.Dispose();
            }
        }

        /// <summary>
        /// Falls back to "CAD" when there is no service or no active CAD, so menu text never ends
        /// in an empty name.
        /// </summary>
        private string CadName => _pdmService?.Cad?.Name ?? "CAD";

        /// <summary>Выполнить действие в UI-потоке (окно могло закрыться по ходу async).</summary>
        private void UiInvoke(Action action)
        {
            // Continuations after ConfigureAwait(false) may run on a pool thread after the user
            // has closed the window; once disposed, the action is dropped.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has run the action; if the
                // form is disposed between the check and the call, the exception is swallowed and
                // the action is skipped.
                try { Invoke(action); }
                catch (ObjectDisposedException) { }
            }
            else
            {
                action();
            }
        }

        // ---------------- построение интерфейса ----------------

        private void BuildUi()
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            // Scaling is based on a 6x13 font cell at design DPI, so the fixed pixel sizes below
            // grow on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "Информация о файле";
            Width = 780;
            Height = 660;
            MinimumSize = new Size(560, 480);
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);
            // Shared by every bold info row and disposed in Dispose; SetInfoRows assigns it rather
            // than creating a new font per render.
            _boldFont = new Font(Font, FontStyle.Bold);

            _infoTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Padding = new Padding(10, 8, 10, 8)
            };
            _infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _infoTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Placeholder row with an empty caption (so no colon) until LoadAsync renders real
            // data or an error.
            SetInfoRows(new List<InfoRow> { new InfoRow("", "Загрузка...") });

            var propsLabel = new Label { Text = "Свойства (custom properties)", Dock = DockStyle.Top, Height = 20, Padding = new Padding(10, 0, 0, 0) };
            _propsGrid = new DataGridView
            {
                Dock = DockStyle.Top,
                Height = 140,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            _propsGrid.Columns.Add("Key", "Свойство");
            _propsGrid.Columns.Add("Value", "Значение");

            var versionsLabel = new Label { Text = "История версий (двойной клик — открыть; для сборок и чертежей спросим, какие версии компонентов брать)", Dock = DockStyle.Top, Height = 20, Padding = new Padding(10, 0, 0, 0) };
            _versionsGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            _versionsGrid.Columns.Add("Version", "Версия");
            _versionsGrid.Columns.Add("Date", "Дата");
            _versionsGrid.Columns.Add("Author", "Автор");
            _versionsGrid.Columns.Add("Comment", "Комментарий");
            _versionsGrid.Columns.Add("Size", "Размер");
            _versionsGrid.CellDoubleClick += VersionsGrid_CellDoubleClick;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                FlowDirection = FlowDirection.LeftToRight
            };
            _openVersionButton = new Button { Text = "Открыть выбранную версию", Width = 200, Height = 30 };
            _openVersionButton.Click += (s, e) => OpenSelectedVersion();
            _relationsButton = new Button { Text = "Связи (состав / где используется)", Width = 230, Height = 30 };
            _relationsButton.Click += (s, e) => ShowRelations();
            // Starts disabled; UpdateActionStates enables it once _details is loaded and no action
            // is running.
            _actionsButton = new Button { Text = "Действия с файлом ▾", Width = 170, Height = 30, Enabled = false };
            _actionsMenu = BuildActionsMenu();
            _actionsButton.Click += (s, e) =>
            {
                // States are recomputed right before the menu opens, so rights, lock state and
                // status reflect the latest load.
                UpdateActionStates();
                _actionsMenu.Show(_actionsButton, new Point(0, _actionsButton.Height));
            };
            buttons.Controls.Add(_openVersionButton);
            buttons.Controls.Add(_relationsButton);
            buttons.Controls.Add(_actionsButton);

            // WinForms docks the last-added control first. So the Fill grid goes in first and the
            // top-docked blocks in reverse, giving info table, properties label, properties grid
            // and versions label from the top, buttons at the bottom and the version grid filling
            // the rest.
            Controls.Add(_versionsGrid);
            Controls.Add(buttons);
            Controls.Add(versionsLabel);
            Controls.Add(_propsGrid);
            Controls.Add(propsLabel);
            Controls.Add(_infoTable);
        }

        private ContextMenuStrip BuildActionsMenu()
        {
            // ShowItemToolTips is required for the "why disabled" tooltips set by SetItemState to
            // appear at all.
            var menu = new ContextMenuStrip { ShowItemToolTips = true };
            _miOpen = new ToolStripMenuItem("Открыть");
            _miOpen.Click += (s, e) => OpenCurrent();
            _miCheckout = new ToolStripMenuItem("Check-out (взять в работу)");
            _miCheckout.Click += async (s, e) => await CheckoutAsync();
            _miCheckin = new ToolStripMenuItem("Check-in (снять блокировку)");
            _miCheckin.Click += async (s, e) => await CheckinAsync();
            _miRename = new ToolStripMenuItem("Переименовать...");
            _miRename.Click += async (s, e) => await RenameAsync();
            _miMove = new ToolStripMenuItem("Переместить...");
            _miMove.Click += async (s, e) => await MoveAsync();
            _miDeleteVersion = new ToolStripMenuItem("Удалить последнюю версию...");
            // The mode string is passed unchanged to DeleteFromPdmForm.Run: "last_version" here,
            // "object" for the next item.
            _miDeleteVersion.Click += (s, e) => DeleteFromPdm("last_version");
            _miDeleteObject = new ToolStripMenuItem("Удалить объект...");
            _miDeleteObject.Click += (s, e) => DeleteFromPdm("object");

            menu.Items.Add(_miOpen);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_miCheckout);
            menu.Items.Add(_miCheckin);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_miRename);
            menu.Items.Add(_miMove);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_miDeleteVersion);
            menu.Items.Add(_miDeleteObject);
            return menu;
        }

        /// <summary>Включить/выключить пункт и пояснить, почему он недоступен, — в подсказке.</summary>
        private static void SetItemState(ToolStripItem item, bool enabled, string whyNot)
        {
            item.Enabled = enabled;
            // Enabled items have their tooltip cleared, so an old explanation never lingers after
            // the state changes.
            item.ToolTipText = enabled ? null : whyNot;
        }

        /// <summary>Включает только те действия, которые разрешены состоянием файла и правами.
        /// Запрещённый пункт остаётся видимым с подсказкой-объяснением, а не пропадает молча.</summary>
        private void UpdateActionStates()
        {
            // Before loading or while busy, the method returns here and leaves the menu items in
            // their last state; they are recomputed when the menu next opens.
            var loaded = _details != null && !_busy;
            _actionsButton.Enabled = loaded;
            if (!loaded) return;

            // Rights are per project and keyed by string; they are looked up with the current
            // _projectId, which is why LoadAsync resolves the project before calling this.
            var canOpen = _api.Can(_projectId, "file.open_addin");
            var canEdit = _api.Can(_projectId, "file.edit");
            var canRename = _api.Can(_projectId, "file.rename");
            var canMove = _api.Can(_projectId, "file.move");
            var canDelete = _api.Can(_projectId, "file.delete");

            _miOpen.Text = "Открыть в " + CadName;
            // A file that belongs to another CAD (per CadFileCatalog) cannot be opened here even
            // with the right; the tooltip names the CAD to use instead.
            var foreignOpen = _pdmService?.Cad != null
                              && CadFileCatalog.IsForeign(_pdmService.Cad, _details.Name);
            // Order of reasons: a missing callback wins, then a foreign CAD, then a missing right;
            // only the first matching reason is shown.
            if (_openFileCallback == null)
                SetItemState(_miOpen, false, "Открытие недоступно из этого окна");
            else if (foreignOpen)
                SetItemState(_miOpen, false,
                    "Это файл " + CadFileCatalog.CadOf(_details.Name) +
                    " — откройте его из панели PDM в " + CadFileCatalog.CadOf(_details.Name));
            else
                SetItemState(_miOpen, canOpen, NoRightTip);
            // An enabled Open item gets an explanatory tooltip in place of the null that
            // SetItemState set.
            if (_miOpen.Enabled)
                _miOpen.ToolTipText = "Текущая версия — для работы (в отличие от «Открыть выбранную версию», которая открывает архивную копию)";

            // Check-out needs the edit right, an unlocked file and a status of exactly
            // "in_progress" (ordinal, case-sensitive). For example, an unlocked file in any other
            // status stays disabled, and the tooltip shows both status texts.
            if (!canEdit)
                SetItemState(_miCheckout, false, NoRightTip);
            else if (_details.Locked)
                SetItemState(_miCheckout, false, string.IsNullOrEmpty(_details.LockedByUsername)
                    ? "Файл уже заблокирован"
                    : "Файл уже заблокирован пользователем " + _details.LockedByUsername);
            else if (!string.Equals(_details.Status, "in_progress", StringComparison.Ordinal))
                SetItemState(_miCheckout, false, "Check-out разрешён только в статусе «" +
                    FileActions.StatusText("in_progress") + "», а у файла — «" +
                    FileActions.StatusText(_details.Status) + "»");
            else
                SetItemState(_miCheckout, true, null);

            // Check-in only needs the edit right and a lock; it does not check whose lock it is.
            if (!canEdit)
                SetItemState(_miCheckin, false, NoRightTip);
            else if (!_details.Locked)
                SetItemState(_miCheckin, false, "Файл не заблокирован");
            else
                SetItemState(_miCheckin, true, null);

            // Rename, move and both deletes depend on rights alone, not on lock or status.
            SetItemState(_miRename, canRename, NoRightTip);
            SetItemState(_miMove, canMove, NoRightTip);
            SetItemState(_miDeleteVersion, canDelete, NoRightTip);
            SetItemState(_miDeleteObject, canDelete, NoRightTip);
        }

        private void SetBusy(bool busy)
        {
            // Routed through UiInvoke because SetBusy(false) runs in finally blocks that may
            // execute on a pool thread after ConfigureAwait(false).
            UiInvoke(() =>
            {
                _busy = busy;
                UseWaitCursor = busy;
                UpdateActionStates();
            });
        }

        /// <summary>Перестроить строки блока «Основная информация» (без накопления меток).</summary>
        private void SetInfoRows(List<InfoRow> rows)
        {
            // Layout is suspended while rows are rebuilt and resumed once in finally, even if a
            // label throws.
            _infoTable.SuspendLayout();
            try
            {
                // Old labels are copied out, cleared and disposed, so repeated renders neither
                // pile up controls nor leak handles.
                var old = _infoTable.Controls.Cast<Control>().ToList();
                _infoTable.Controls.Clear();
                foreach (var c in old) c.Dispose();
                _infoTable.RowStyles.Clear();

                // One AutoSize row per item: caption in column 0 and value in column 1. For
                // example, three InfoRows yield RowCount 3 with six labels.
                _infoTable.RowCount = rows.Count;
                for (var i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    _infoTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    // UseMnemonic is false on both labels so an '&' in a file name or user name is
                    // shown literally instead of being turned into an access key.
                    var caption = new Label
                    {
                        Text = string.IsNullOrEmpty(row.Caption) ? "" : row.Caption + ":",
                        AutoSize = true,
                        ForeColor = SystemColors.GrayText,
                        Margin = new Padding(0, 2, 16, 2),
                        UseMnemonic = false
                    };
                    // Fixed-size value label with AutoEllipsis, anchored left and right so it
                    // stretches with the percent column and cuts long paths with "...".
                    var value = new Label
                    {
                        Text = row.Value ?? "",
                        AutoSize = false,
                        AutoEllipsis = true,
                        Anchor = AnchorStyles.Left | AnchorStyles.Right,
                        Margin = new Padding(0, 2, 0, 2),
                        UseMnemonic = false
                    };
                    if (row.Bold) value.Font = _boldFont;
                    if (row.Color.HasValue) value.ForeColor = row.Color.Value;
                    // высота = высоте текста: при обрезке есть всплывающая подсказка с полным значением
                    value.Height = value.PreferredHeight;

                    _infoTable.Controls.Add(caption, 0, i);
                    _infoTable.Controls.Add(value, 1, i);
                }
            }
            finally
            {
                _infoTable.ResumeLayout(true);
            }
        }

        private async Task LoadAsync()
        {
            FileDetailDto details;
            try
            {
                // No UI is touched between the await and the UiInvoke calls, because the
                // continuation may run on a pool thread.
                details = await _api.GetFileDetailsAsync(_fileId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On failure, _details keeps its previous value: null on first load, so the
                // actions button stays disabled; after an action, the last good data.
                UiInvoke(() =>
                {
                    SetInfoRows(new List<InfoRow>
                    {
                        new InfoRow("", "Не удалось загрузить: " + ex.Message, color: Color.DarkRed)
                    });
                    UpdateActionStates();
                });
                return;
            }

            // The project is resolved before _details is published, so the UpdateActionStates call
            // below already checks rights in the right project.
            await ResolveProjectAsync(details).ConfigureAwait(false);

            UiInvoke(() =>
            {
                // _details is assigned only on the UI thread, so Render and UpdateActionStates
                // never see a half-updated state.
                _details = details;
                Render();
                UpdateActionStates();
            });
        }

        /// <summary>Если id проекта не известен — берём его через папку файла
        /// (иначе права этого проекта не подтянулись бы).</summary>
        private async Task ResolveProjectAsync(FileDetailDto details)
        {
            if (_projectId != Guid.Empty) return;
            try
            {
                // On failure the error is logged and _projectId stays Guid.Empty; the window still
                // renders, and rights are checked against the empty id.
                var folder = await _api.GetFolderAsync(details.FolderId).ConfigureAwait(false);
                _projectId = folder.ProjectId;
            }
            catch (Exception ex)
            {
                Logger.LogException("FileDetailsForm: не удалось определить проект объекта", ex);
            }
        }

        private void Render()
        {
            // The first candidate present wins, in list order, not property order. For example,
            // with keys "designation" and "Number" both present, "Designation" matches first
            // ignoring case.
            var designation = FindProperty(new[]
                { "Обозначение", "Designation", "PartNumber", "Number", "Номер" });
            var title = FindProperty(new[]
                { "Наименование", "Title", "Description", "Name" });

            var rows = new List<InfoRow>
            {
                new InfoRow("Имя файла", _details.Name, bold: true)
            };
            // Designation and title rows are shown only when a matching non-empty property exists.
            if (!string.IsNullOrEmpty(designation)) rows.Add(new InfoRow("Обозначение", designation));
            if (!string.IsNullOrEmpty(title)) rows.Add(new InfoRow("Наименование", title));
            rows.Add(new InfoRow("Тип", GetFileTypeLabel(_details.Name)));
            rows.Add(new InfoRow("Статус", FileActions.StatusText(_details.Status)));
            rows.Add(new InfoRow("Текущая версия",
                _details.CurrentVersionNumber?.ToString() ?? "—"));
            // With no folder path the location is just the project name, otherwise "Project /
            // folder/path".
            rows.Add(new InfoRow("Расположение", string.IsNullOrEmpty(_details.FolderPath)
                ? _details.ProjectName
                : _details.ProjectName + " / " + _details.FolderPath));
            // The "g" format gives short date plus short time in the current culture.
            rows.Add(new InfoRow("Создал", $"{_details.CreatedByUsername} ({_details.CreatedAt:g})"));
            rows.Add(new InfoRow("Изменён", _details.UpdatedAt.ToString("g")));

            // A lock row is always present; the red colour marks only locks held by someone other
            // than the current user.
            if (!_details.Locked)
            {
                rows.Add(new InfoRow("Заблокирован", "нет"));
            }
            else
            {
                // Compared ignoring case, so a login typed in different case still counts as the
                // current user's own lock.
                var isMine = string.Equals(_details.LockedByUsername,
                    _api.CurrentUsername, StringComparison.OrdinalIgnoreCase);
                // With an empty lock owner the value is just "да", and isMine is false, so the row
                // is red.
                rows.Add(new InfoRow("Заблокирован",
                    string.IsNullOrEmpty(_details.LockedByUsername) ? "да" :
                        (isMine ? "да, вами (" + _details.LockedByUsername + ")"
                                : "да, пользователем " + _details.LockedByUsername),
                    color: isMine ? (Color?)null : Color.DarkRed));
            }

            SetInfoRows(rows);

            // Both grids are cleared before refilling so reloads after actions replace rows
            // instead of appending.
            _propsGrid.Rows.Clear();
            if (_details.CustomProperties != null)
            {
                foreach (var kv in _details.CustomProperties)
                    _propsGrid.Rows.Add(kv.Key, kv.Value?.ToString());
            }

            _versionsGrid.Rows.Clear();
            foreach (var version in _details.Versions)
            {
                // Rows follow the order of _details.Versions as returned by the server; no sorting
                // is applied here.
                _versionsGrid.Rows.Add(version.VersionNumber,
                    version.CreatedAt.ToString("g"),
                    version.CreatedByUsername,
                    version.Comment,
                    FormatSize(version.SizeBytes));
                // The version number is kept in the row Tag because OpenSelectedVersion reads it
                // back with an (int) cast instead of parsing the display cell.
                _versionsGrid.Rows[_versionsGrid.Rows.Count - 1].Tag = version.VersionNumber;
            }
        }

        /// <summary>Ищет custom property по списку возможных имён (без учёта регистра).</summary>
        private string FindProperty(params string[] candidateKeys)
        {
            // Returns null when there are no properties, no candidate matches, or the matched
            // value is null; Render treats all three as "no row".
            if (_details?.CustomProperties == null) return null;
            foreach (var key in candidateKeys)
            {
                // Each candidate scans all keys, so the cost is candidates × keys; the stored
                // key's own casing is then used for the indexer lookup.
                var actualKey = _details.CustomProperties.Keys.FirstOrDefault(
                    k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (actualKey != null)
                    return _details.CustomProperties[actualKey]?.ToString();
            }
            return null;
        }

        /// <summary>Тип файла по его имени.</summary>
        private static string GetFileTypeLabel(string fileName)
        {
            return CadFileCatalog.LabelOf(fileName);
        }

        /// <summary>
        /// Null size gives an empty cell. Values under 1024 KB show in КБ with one decimal, larger
        /// ones in МБ with up to two; the separator follows the current culture.
        /// </summary>
        private static string FormatSize(long? bytes)
        {
            if (!bytes.HasValue) return "";
            // For example, 1536 bytes gives 1.5 and "1,5 КБ"/"1.5 КБ", while 3145728 bytes gives
            // 3072 KB, which is at least 1024, so it becomes "3 МБ".
            double kb = bytes.Value / 1024.0;
            if (kb < 1024) return string.Format("{0:0.#} КБ", kb);
            return string.Format("{0:0.##} МБ", kb / 1024.0);
        }

        private static FileDto ToFileDto(FileDetailDto d)
        {
            // Only identity, name, status, properties and timestamps are set; lock state is not
            // set here, and the host reads it through CurrentLocked and CurrentLockedBy.
            return new FileDto
            {
                Id = d.Id,
                FolderId = d.FolderId,
                Name = d.Name,
                Status = d.Status,
                CustomProperties = d.CustomProperties,
                PendingProperties = d.PendingProperties ?? new Dictionary<string, string>(),
                CreatedAt = d.CreatedAt,
                UpdatedAt = d.UpdatedAt
            };
        }

        private void VersionsGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index means the header was double-clicked, which must not open
            // anything.
            if (e.RowIndex < 0) return;
            OpenSelectedVersion();
        }

        private void OpenSelectedVersion()
        {
            if (_details == null)
            {
                MessageBox.Show("Дождитесь загрузки информации о файле", "PDM");
                return;
            }
            if (_versionsGrid.SelectedRows.Count == 0)
            {
                MessageBox.Show("Выберите версию в таблице", "PDM");
                return;
            }
            // Only the first selected row is used; its Tag was set to the version number in
            // Render.
            int version = (int)_versionsGrid.SelectedRows[0].Tag;

            // Сборки и чертежи: сначала спросим (при необходимости), как раскрывать состав —
            // актуальные версии компонентов или состав на момент выбранной версии. Отмена — выйти.
            var choice = OpenVersionForm.AskIfDiffers(_api, _pdmService.Cad,
                _fileId, version, _details.Name, this);
            // A null choice means the user cancelled the component-version question; nothing is
            // opened.
            if (choice == null) return; // пользователь отменил

            var previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // The open is awaited synchronously on the UI thread, so the window stays frozen
                // under the wait cursor until it finishes; the previous cursor is restored in
                // finally.
                var result = _pdmService.OpenSpecificVersionAsync(
                    _fileId, version, _details.Name, _projectId, choice.Mode).GetAwaiter().GetResult();
                MessageBox.Show(result.Summary, "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Не удалось открыть версию {version}: {ex.Message}", "PDM");
            }
            finally
            {
                Cursor.Current = previousCursor;
            }
        }

        private void OpenCurrent()
        {
            // Silently does nothing before loading or without a callback; the menu item is already
            // disabled in both cases.
            if (_details == null || _openFileCallback == null) return;
            _openFileCallback(ToFileDto(_details), _projectId, _details.FolderId);
        }

        private async Task CheckoutAsync()
        {
            if (_details == null) return;
            // Busy is set before the call and cleared in finally; LoadAsync runs while still busy,
            // so the button reenables only after SetBusy(false) recomputes states.
            SetBusy(true);
            try
            {
                // FileActions returns whether the check-out succeeded; only success marks
                // FileChanged for the host.
                if (await FileActions.CheckoutAsync(_api, _fileId, "Check-out из карточки файла",
                        UiInvoke).ConfigureAwait(false))
                    FileChanged = true;
                // Reloads whether or not the action succeeded, so the card shows the server's
                // current lock state either way.
                await LoadAsync().ConfigureAwait(false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task CheckinAsync()
        {
            if (_details == null) return;
            SetBusy(true);
            try
            {
                // Same flow as check-out: a true result sets FileChanged, then the card reloads
                // from the server.
                if (await FileActions.CheckinAsync(_api, _fileId, UiInvoke).ConfigureAwait(false))
                    FileChanged = true;
                await LoadAsync().ConfigureAwait(false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task RenameAsync()
        {
            if (_details == null) return;
            // The snapshot is taken before the call because LoadAsync will replace _details
            // afterwards.
            var file = ToFileDto(_details);
            SetBusy(true);
            RenameResult result;
            try
            {
                result = await FileActions.RenameAsync(_api, _pdmService, file, UiInvoke).ConfigureAwait(false);
                // A null result ends the action here without reloading; finally still clears the
                // busy state.
                if (result == null) return;
                FileChanged = true;
                // Перечитываем данные с сервера и показываем итог переименования.
                await LoadAsync().ConfigureAwait(false);
                // The summary is shown only after the reload, so the card already displays the new
                // name behind the message box.
                UiInvoke(() => MessageBox.Show(result.SummaryMessage, "PDM"));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task MoveAsync()
        {
            if (_details == null) return;
            // The name is captured before the move because the reload replaces _details before the
            // message is shown.
            var fileName = _details.Name;
            SetBusy(true);
            try
            {
                var moved = await FileActions.MoveAsync(_api, _fileId, fileName, UiInvoke).ConfigureAwait(false);
                // Null means nothing was moved; no flags change and the card is not reloaded.
                if (moved == null) return;
                FileChanged = true;
                // Файл переехал в другую папку: сбрасываем проект, чтобы права подтянулись
                // из нового места, и перечитываем данные.
                FileMoved = true;
                _projectId = Guid.Empty;
                await LoadAsync().ConfigureAwait(false);
                UiInvoke(() => MessageBox.Show("Файл \"" + fileName + "\" перемещён", "PDM"));
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Returns void because it is called directly from menu click lambdas; unlike the other
        /// actions it does not set the busy state.
        /// </summary>
        private async void DeleteFromPdm(string mode)
        {
            if (_details == null)
            {
                MessageBox.Show("Дождитесь загрузки информации о файле", "PDM");
                return;
            }

            // Runs a modal delete dialog; a null result means nothing was deleted, and
            // DeleteResult then keeps its previous value.
            var result = DeleteFromPdmForm.Run(_api, _pdmService, _workspace, _fileId, _details.Name, mode,
                _openFileCallback, this);
            if (result == null) return;
            DeleteResult = result;

            // Удалён сам файл — открывать больше нечего.
            if (result.Items != null && result.Items.Any(i => i.FileId == _fileId && i.DeletedObject))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Версия удалена — метаданные в окне нужно перечитать.
            await LoadAsync();
        }

        private void ShowRelations()
        {
            if (_details == null)
            {
                MessageBox.Show("Дождитесь загрузки информации о файле", "PDM");
                return;
            }
            // The relations dialog is modal and disposed on return; the same open callback,
            // possibly null, is passed on.
            using (var dialog = new RelationsForm(_api, _pdmService, _openFileCallback, _fileId, _details.Name))
            {
                dialog.ShowDialog();
            }
        }

        /// <summary>Строка блока «Основная информация» (подпись и значение).</summary>
        private sealed class InfoRow
        {
            public string Caption;
            public string Value;
            public bool Bold;
            public Color? Color;

            public InfoRow(string caption, string value, bool bold = false, Color? color = null)
            {
                Caption = caption;
                Value = value;
                Bold = bold;
                Color = color;
            }
        }
    }
}
