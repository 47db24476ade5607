/*
 * Shows every document that saving the open CAD document would involve, lets the user tick which
 * ones to save, and prepares that choice for the caller without saving anything itself.
 * `_candidates` is the single list all actions read and update, and each grid row points back to
 * its candidate through `Row.Tag`. `ReloadAsync` rebuilds the list from the root document and
 * carries ticks and chosen folders over by file name. Toolbar and menu actions change the PDM
 * state of highlighted rows (link, replace, rename, check-out, check-in, folder) and then repaint
 * only the affected rows. The save button runs a chain of checks, each of which can cancel. Only
 * when all checks pass does it fill `SelectedCandidates`, `Comment` and `CheckinAfterSave` and
 * close with `DialogResult.OK`.
 */
using PdmAddin.Api;
using PdmAddin.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PdmAddin.UI
{
    /// <summary>
    /// Предпросмотр сохранения активного SolidWorks-документа в PDM с зависимостями:
    /// пользователь решает, какие файлы сохранять, что делать с незалоченными файлами
    /// и куда складывать НОВЫЕ файлы.
    /// Существующие файлы всегда кладутся в свою текущую папку PDM.
    /// </summary>
    public class SaveToPdmForm : Form
    {
        /// <summary>
        /// These are held for the dialog's whole lifetime. `_pdmService.Cad` is the CAD adapter
        /// used throughout to classify file names, detect drawings and load documents.
        /// `_api.CurrentUserId` decides whether a lock belongs to this user or to someone else.
        /// </summary>
        private readonly ApiClient _api;
        private readonly PdmService _pdmService;
        private readonly LocalWorkspace _workspace;
        private readonly ICadDocument _rootDoc;                  // корневой документ — тот, что сейчас открыт

        /// <summary>Передаётся в карточку файла PDM.</summary>
        private readonly Action<FileDto, Guid, Guid> _openFileCallback;
        /// <summary>
        /// These are applied only to a new root row that has no folder yet, in `ReloadAsync`. That
        /// code checks only the folder id and then reads the project id with `.Value`, so callers
        /// pass the two together or not at all.
        /// </summary>
        private readonly Guid? _rootTargetProjectId;
        private readonly Guid? _rootTargetFolderId;
        /// <summary>
        /// Stays null until `LoadDerivativeRulesAsync` finishes, and is set back to null if the
        /// request fails. While it is null, `BuildDerivativeOptions` returns null, so the saved
        /// candidates carry no derivative options.
        /// </summary>
        private DerivativeRulesDto _derivativeRules;           // правила компании — грузятся с сервера
        /// <summary>
        /// Raised while code, not the user, writes checkbox cell values. `Grid_CellValueChanged`
        /// then does not spread one row's change to the whole highlighted selection, and does not
        /// re-enter itself through `ApplyCheck`.
        /// </summary>
        private bool _bulkCheckInProgress;
        /// <summary>
        /// Makes the missing-specification prompt run at most once per dialog, even though
        /// `ReloadAsync` can run many times.
        /// </summary>
        private bool _missingSpecsOffered;

        /// <summary>Имя CAD-системы для сообщений пользователю.</summary>
        private string CadName => _pdmService?.Cad?.Name ?? "CAD";

        /// <summary>
        /// The list is replaced whenever `ReloadAsync` succeeds and is appended to by
        /// `AttachDrawingsAsync`. Grid rows are rebuilt from it by `FillGrid`, and each row's `Tag`
        /// is the candidate itself. `RowOf` relies on this to find a row by reference.
        /// </summary>
        private List<SaveCandidate> _candidates = new List<SaveCandidate>();
        /// <summary>Имена, которые нужно отметить выбранными после следующего Reload —
        /// например, новое имя переименованного файла.</summary>
        private readonly HashSet<string> _forceSelectNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Чертежи, добавленные в список поиском «Связанные чертежи»: после каждого пересчёта
        /// состава их нужно подключить заново.
        /// </summary>
        private readonly List<RelatedDrawing> _extraDrawings = new List<RelatedDrawing>();

        /// <summary>
        /// These three results are set only on the success path of `OnSaveClickAsync`. After Cancel
        /// the caller sees the defaults: an empty list, an empty comment and `true`.
        /// </summary>
        public List<SaveCandidate> SelectedCandidates { get; private set; } = new List<SaveCandidate>();
        public string Comment { get; private set; } = "";
        public bool CheckinAfterSave { get; private set; } = true;

        public SaveToPdmForm(ApiClient api, PdmService pdmService, LocalWorkspace workspace, ICadDocument rootDoc,
            Action<FileDto, Guid, Guid> openFileCallback = null, Guid? rootTargetProjectId = null, Guid? rootTargetFolderId = null)
        {
            _api = api;
            _pdmService = pdmService;
            _workspace = workspace;
            _rootDoc = rootDoc;
            _openFileCallback = openFileCallback;
            _rootTargetProjectId = rootTargetProjectId;
            _rootTargetFolderId = rootTargetFolderId;

            // The controls must exist before the `Load` handler runs, because every step of that
            // handler writes to `_statusLabel`, `_saveButton` or `_derivativesPanel`.
            BuildUi();
            // The tooltip and the per-click context menu are never added to `Controls`, so
            // disposing the form does not reach them. They are disposed by hand here.
            Disposed += delegate { _derivativeTips.Dispose(); _rowMenu?.Dispose(); };
            // The order matters. `OfferMissingSpecificationsAsync` needs the root row that the
            // first reload produces. A second reload runs only when something was downloaded, so
            // the new specification can show up as a row. Derivative rules load last because the
            // checkboxes they offer depend on which document types are in the list.
            Load += async delegate
            {
                await ReloadAsync();
                List<string> downloadedSpecs = await OfferMissingSpecificationsAsync();
                if (downloadedSpecs.Count > 0)
                {
                    await ReloadAsync();
                    ReportSpecificationsNotLinked(downloadedSpecs);
                }
                await LoadDerivativeRulesAsync();
            };
        }

        // ------------------------------------------------------------------
        //  UI
        // ------------------------------------------------------------------

        private Label _titleLabel;
        private FlowLayoutPanel _toolbar;
        private MultiSelectGrid _grid;
        private Panel _bottomPanel;
        private TextBox _commentBox;
        private CheckBox _checkinBox;
        private GroupBox _derivativesGroup;
        private FlowLayoutPanel _derivativesPanel;
        private Label _statusLabel;
        private Button _saveButton;

        private void BuildUi()
        {
            // DPI scaling rescales the fixed pixel sizes and positions used below against a design
            // base of 6×13 font units.
            AutoScaleDimensions = new SizeF(6, 13);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "Сохранить в PDM";
            Width = 1180;
            Height = 740;
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);
            MinimumSize = new Size(940, 520);

            _titleLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(10, 6, 0, 0),
                Text = "Сбор состава...",
                Font = new Font(FontFamily.GenericSansSerif, 9.0f, FontStyle.Bold)
            };

            // Three explicit flow breaks split the buttons into three rows. Each row is 26 px of
            // button plus a 4 px bottom margin, so 3 × 30 + 3 px padding = 93 px, which fits
            // within `Height` 100.
            _toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 100,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(6, 3, 0, 0)
            };
            // Toolbar actions work on the highlighted rows (the grid selection), not on the ticked
            // checkboxes. The tick only decides what `OnSaveClickAsync` will save.
            _toolbar.Controls.Add(MakeButton("Check-out", 100, async delegate { await CheckoutSelectionAsync(); }));
            _toolbar.Controls.Add(MakeButton("Check-in", 100, async delegate { await CheckinSelectionAsync(); }));
            _toolbar.Controls.Add(MakeButton("Папка в PDM...", 130, delegate { ChooseFolderForSelection(); }));
            _toolbar.Controls.Add(MakeButton("Переименовать...", 130, async delegate { await RenameSelectedRowAsync(); }));
            Button relatedDrawingsButton = MakeButton("Связанные чертежи...", 165, async delegate { await AddRelatedDrawingsAsync(); });
            _toolbar.Controls.Add(relatedDrawingsButton);
            // Ends the first toolbar row after the related-drawings button. The uncheck button
            // below ends the second row the same way.
            _toolbar.SetFlowBreak(relatedDrawingsButton, true);
            _toolbar.Controls.Add(MakeButton("Связать с PDM...", 150, async delegate { await LinkSelectionAsync(); }));
            _toolbar.Controls.Add(MakeButton("Заменить файлом из PDM...", 190, async delegate { await ReplaceSelectedRowAsync(); }));
            _toolbar.Controls.Add(MakeButton("Отметить выделенные", 155, delegate { SetSelectionChecked(true); }));
            Button uncheckButton = MakeButton("Снять с выделенных", 155, delegate { SetSelectionChecked(false); });
            _toolbar.Controls.Add(uncheckButton);
            _toolbar.SetFlowBreak(uncheckButton, true);
            _toolbar.Controls.Add(MakeButton("Папка всем новым...", 165, delegate { ChooseFolderForAllNew(); }));
            _toolbar.Controls.Add(MakeButton("Отметить изменённые", 160, delegate { SelectChanged(); }));
            _toolbar.Controls.Add(MakeButton("Снять все отметки", 140, delegate { SelectNone(); }));
            _toolbar.Controls.Add(MakeButton("Обновить список", 130, async delegate { await ReloadAsync(); }));

            _grid = BuildGrid();

            // The bottom panel holds fixed-position controls on the left and the derivatives group
            // docked to its right edge. Its 150 px height is chosen to fit the comment box and the
            // checkbox at `Top` 96.
            _bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 150 };

            Label commentLabel = new Label
            {
                Text = "Комментарий к версии (применяется ко всем сохраняемым объектам):",
                Left = 10, Top = 8, Width = 520
            };

            _commentBox = new TextBox
            {
                Left = 10, Top = 28, Width = 700, Height = 60,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };

            _checkinBox = new CheckBox
            {
                Left = 10, Top = 96, Width = 700,
                Checked = true,
                Text = "Снять блокировку (check-in) после успешного сохранения каждого объекта"
            };

            // The button starts enabled but is disabled at the start of each `ReloadAsync` and
            // while `SetBusy` is active, so a save cannot start against a half-built list.
            _saveButton = new Button { Text = "Сохранить отмеченные", Left = 730, Top = 28, Width = 180, Height = 32 };
            _saveButton.Click += async delegate { await OnSaveClickAsync(); };

            Button cancelButton = new Button { Text = "Отмена", Left = 730, Top = 66, Width = 180, Height = 28 };
            // Cancel closes without touching the output properties, so the caller keeps their
            // initial values.
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            // The placeholder label added below stays until `LoadDerivativeRulesAsync` clears the
            // panel and fills it with either rule checkboxes or an explanation.
            _derivativesGroup = new GroupBox
            {
                Text = "Создавать при сохранении",
                Dock = DockStyle.Right,
                Width = 232
            };
            _derivativesPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(6, 4, 0, 0)
            };
            _derivativesPanel.Controls.Add(new Label
            {
                Text = "Загрузка правил компании...", AutoSize = true, ForeColor = Color.Gray
            });
            _derivativesGroup.Controls.Add(_derivativesPanel);

            _bottomPanel.Controls.Add(_derivativesGroup);
            // These controls use absolute `Left`/`Top` positions inside the panel. Only the
            // derivatives group is docked, so it takes the right edge without pushing them.
            _bottomPanel.Controls.AddRange(new Control[]
            {
                commentLabel, _commentBox, _checkinBox, _saveButton, cancelButton
            });
            _bottomPanel.Padding = new Padding(0, 2, 6, 2);

            _statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                Padding = new Padding(10, 4, 0, 0)
            };

            // WinForms docks controls from the last added to the first. The title docks first at
            // the top with the toolbar under it, then the status label docks at the bottom with
            // the bottom panel above it. The grid, added first, fills what is left.
            Controls.Add(_grid);
            Controls.Add(_bottomPanel);
            Controls.Add(_statusLabel);
            Controls.Add(_toolbar);
            Controls.Add(_titleLabel);
        }

        private static Button MakeButton(string text, int width, EventHandler onClick)
        {
            // The right and bottom margins space the buttons inside the wrapping flow panel. The
            // handler is attached once and is never detached.
            Button b = new Button { Text = text, Width = width, Height = 26, Margin = new Padding(0, 0, 6, 4) };
            b.Click += onClick;
            return b;
        }

        // ------------------------------------------------------------------
        //  Таблица
        // ------------------------------------------------------------------

        private const int ColSelect = 0, ColName = 1, ColState = 2, ColLock = 3,
                          ColStatus = 4, ColVersion = 5, ColRelation = 6, ColPdmDate = 7,
                          ColLocalDate = 8, ColPdmPath = 9;

        /// <summary>
        /// DataGridView, в которой ПРОБЕЛ отмечает/снимает выделенные строки к сохранению,
        /// а Ctrl+A выделяет все строки.
        /// </summary>
        private class MultiSelectGrid : DataGridView
        {
            /// <summary>
            /// Set by `BuildGrid` to `ToggleSelectionChecked`. While it is null, Space falls
            /// through to the grid's default handling.
            /// </summary>
            public Action ToggleSelectedRows;

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                // Space is intercepted only when more than one row is highlighted and no cell is
                // being edited. With a single row, the grid's own handling toggles the current
                // checkbox cell as usual. Returning true stops the key from reaching the grid a
                // second time.
                if (keyData == Keys.Space && !IsCurrentCellInEditMode && SelectedRows.Count > 1 && ToggleSelectedRows != null)
                {
                    ToggleSelectedRows();
                    return true;
                }
                // With `FullRowSelect`, `SelectAll` highlights every row. This is the highlight
                // only; no tick changes.
                if (keyData == (Keys.A | Keys.Control) && !IsCurrentCellInEditMode)
                {
                    SelectAll();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
        }

        private MultiSelectGrid BuildGrid()
        {
            // Row headers are hidden and rows cannot be added or deleted by the user. The grid's
            // contents come only from `FillGrid`.
            MultiSelectGrid grid = new MultiSelectGrid
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                RowHeadersVisible = false
            };

            // Columns must be added in the order of the `Col*` constants: the checkbox at index 0
            // (`ColSelect`), then nine text columns up to `ColPdmPath` (9). `FillGrid` passes its
            // values in this same positional order.
            grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                HeaderText = "Сохранить",
                FillWeight = 55,
                Resizable = DataGridViewTriState.True
            });
            AddTextColumn(grid, "Файл", 150);
            AddTextColumn(grid, "Состояние", 130);
            AddTextColumn(grid, "Блокировка", 110);
            AddTextColumn(grid, "Статус", 80);
            AddTextColumn(grid, "Версия", 90);
            // «Связь» объясняет, почему строка попала в список.
            AddTextColumn(grid, "Связь (почему в списке)", 170);
            AddTextColumn(grid, "Изменён в PDM", 100);
            AddTextColumn(grid, "Изменён локально", 100);
            AddTextColumn(grid, "Путь хранения в PDM", 180);

            // Every column except the checkbox is read-only. The checkbox column itself is made
            // read-only per cell for root and virtual rows in `FillGrid`.
            for (int i = ColName; i <= ColPdmPath; i++)
            {
                grid.Columns[i].ReadOnly = true;
            }

            // By default a checkbox cell commits its value only when focus leaves the cell.
            // Committing on the dirty event makes `CellValueChanged` fire at the moment of the
            // click, so the candidate and the status line update at once.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += Grid_CellValueChanged;
            grid.CellMouseDown += Grid_CellMouseDown;
            // Highlight changes affect the "rows highlighted" part of the status text, so the line
            // is redrawn on every selection change.
            grid.SelectionChanged += delegate { UpdateStatusLine(); };
            grid.ToggleSelectedRows = ToggleSelectionChecked;

            return grid;
        }

        private static void AddTextColumn(DataGridView grid, string header, int fillWeight)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                FillWeight = fillWeight,
                Resizable = DataGridViewTriState.True
            });
        }

        // ------------------------------------------------------------------
        //  Производные файлы
        // ------------------------------------------------------------------

        private async System.Threading.Tasks.Task LoadDerivativeRulesAsync()
        {
            // A failed request is logged and treated the same as a server that returned no rules.
            try
            {
                _derivativeRules = await _pdmService.GetDerivativeRulesAsync();
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: не удалось получить правила производных", ex);
                _derivativeRules = null;
            }

            // The panel is rebuilt from scratch because this method also runs again after related
            // drawings bring new document types into the list.
            _derivativesPanel.Controls.Clear();
            _derivativeChecks.Clear();
            _derivativeTips.RemoveAll();

            // With no rules or an empty catalog, the placeholder text is shown and no checkboxes
            // are created. `BuildDerivativeOptions` still builds options when rules exist but have
            // an empty catalog; they then have no kinds.
            if (_derivativeRules == null || _derivativeRules.Catalog == null || _derivativeRules.Catalog.Count == 0)
            {
                _derivativesPanel.Controls.Add(new Label
                {
                    Text = "Правила не получены —\nпроизводные создаваться\nне будут.",
                    AutoSize = true,
                    ForeColor = Color.Gray
                });
                return;
            }

            // Типы документов, которые встречаются в списке.
            HashSet<string> present = new HashSet<string>(
                _candidates.Select(c => CadDocTypes.Of(_pdmService.Cad.Classify(c.Node.FileName))).Where(t => t != null),
                StringComparer.OrdinalIgnoreCase);

            // None of the listed files maps to a document type that has derivatives, so the
            // catalog is not scanned.
            if (present.Count == 0)
            {
                _derivativesPanel.Controls.Add(new Label
                {
                    Text = "Для этих файлов\nпроизводные не\nпредусмотрены.",
                    AutoSize = true,
                    ForeColor = Color.Gray
                });
                return;
            }

            // The CAD system's server code narrows both the default kinds and the set of
            // applicable catalog entries to this CAD system.
            string cadCode = CadFileCatalog.ServerCodeOf(_pdmService.Cad);

            // По умолчанию отмечены производные, которые правила сервера задают для этих типов документов.
            HashSet<string> defaults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The defaults are the union over all types present. For example, if parts default to
            // kind X and drawings to kind Y, and both types are listed, both X and Y start ticked.
            foreach (string type in present)
            {
                defaults.UnionWith(DerivativeOptions.FromRules(_derivativeRules, type, cadCode).Kinds);
            }

            // Only catalog entries that apply to at least one present type get a checkbox, and
            // each starts ticked if its code is among the defaults. "Heavy" entries get a marker
            // in the label so the user can see they take long.
            foreach (DerivativeTypeDto type in _derivativeRules.Catalog)
            {
                if (!present.Any(t => type.AppliesTo(t, cadCode)))
                    continue;

                CheckBox box = new CheckBox
                {
                    Text = type.Label + (type.Heavy ? " (долго)" : ""),
                    AutoSize = true,
                    Checked = defaults.Contains(type.Code),
                    Margin = new Padding(0, 0, 0, 2)
                };
                _derivativeTips.SetToolTip(box, type.Description);
                // The checkbox is indexed by type code. `BuildDerivativeOptions` reads only this
                // dictionary, not the panel.
                _derivativeChecks[type.Code] = box;
                _derivativesPanel.Controls.Add(box);
            }

            // Rules exist and types are present, but no catalog entry applies to any of them.
            if (_derivativeChecks.Count == 0)
            {
                _derivativesPanel.Controls.Add(new Label
                {
                    Text = "Для этих файлов\nпроизводные не\nпредусмотрены.",
                    AutoSize = true,
                    ForeColor = Color.Gray
                });
            }
        }

        private readonly Dictionary<string, CheckBox> _derivativeChecks =
            new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        private readonly ToolTip _derivativeTips = new ToolTip();
        private ContextMenuStrip _rowMenu;

        /// <summary>
        /// Turns the ticked checkboxes into one options object. `Kinds` gets the code of each
        /// ticked box. The `edrawing_measure` option is read from the rules with `true` passed as
        /// the second argument. `OnSaveClickAsync` gives the same instance to every saved
        /// candidate.
        /// </summary>
        private DerivativeOptions BuildDerivativeOptions()
        {
            if (_derivativeRules == null)
                return null;

            DerivativeOptions options = new DerivativeOptions
            {
                Rules = _derivativeRules,
                EDrawingMeasure = _derivativeRules.Option("edrawing_measure", true)
            };
            // Iterates the dictionary, so the order of `Kinds` follows dictionary enumeration, not
            // the panel layout.
            foreach (var pair in _derivativeChecks)
            {
                if (pair.Value.Checked)
                    options.Kinds.Add(pair.Key);
            }
            return options;
        }

        // ------------------------------------------------------------------
        //  Загрузка и заполнение
        // ------------------------------------------------------------------

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            // The save button stays disabled while the list is rebuilding. If the build fails it
            // remains disabled until a later reload succeeds.
            _statusLabel.Text = "Сбор состава документа...";
            _saveButton.Enabled = false;

            // Запоминаем отметки и выбранные папки ДО пересчёта состава.
            HashSet<string> previouslySelected = new HashSet<string>(
                _candidates.Where(c => c.Selected).Select(c => c.Node.FileName),
                StringComparer.OrdinalIgnoreCase);
            // Only rows that already had a target folder are kept. Rows with the same file name
            // collapse to the first one.
            Dictionary<string, SaveCandidate> previousTargets = _candidates
                .Where(c => c.TargetFolderId.HasValue)
                .GroupBy(c => c.Node.FileName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // On the first load there is nothing to restore, so the ticks the builder chose stand
            // as they are.
            bool hadPreviousState = _candidates.Count > 0;

            // On failure `_candidates` keeps its old content but the grid is not refilled. The
            // status line shows the error and `_saveButton` stays disabled.
            try
            {
                _candidates = await SavePlanBuilder.BuildAsync(_api, _workspace, _pdmService.Cad, _rootDoc);
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Не удалось собрать список: " + ex.Message;
                Logger.LogException("SaveToPdmForm: сбор списка не удался", ex);
                return;
            }

            // The root row is skipped so the builder keeps control of its tick.
            if (hadPreviousState)
            {
                foreach (SaveCandidate c in _candidates)
                {
                    if (c.IsRoot)
                    {
                        continue;
                    }
                    // Rows that were not ticked before come back unticked, even if the builder
                    // ticked them. The one exception is a name queued in `_forceSelectNames`. For
                    // example, after renaming `a.prt` to `b.prt`, `b.prt` was never ticked but is
                    // queued, so it returns ticked.
                    c.Selected = previouslySelected.Contains(c.Node.FileName) || _forceSelectNames.Contains(c.Node.FileName);

                    SaveCandidate old;
                    if (previousTargets.TryGetValue(c.Node.FileName, out old))
                    {
                        c.TargetProjectId = old.TargetProjectId;
                        c.TargetFolderId = old.TargetFolderId;
                        c.TargetPdmPath = old.TargetPdmPath;
                    }
                }
            }
            // Forced names apply to exactly one reload, including a first load where nothing was
            // restored.
            _forceSelectNames.Clear();

            SaveCandidate root = _candidates.FirstOrDefault(c => c.IsRoot);
            // A folder the user picked inside this dialog survives through `previousTargets`, so
            // the caller's root folder only fills a gap.
            if (root != null && root.IsNew)
            {
                // Корневой файл ещё не в PDM — подставляем папку из диалога выбора,
                // если пользователь ещё не успел выбрать другую.
                if (!root.TargetFolderId.HasValue && _rootTargetFolderId.HasValue)
                {
                    root.TargetProjectId = _rootTargetProjectId;
                    root.TargetFolderId = _rootTargetFolderId;
                    // `DescribeTarget` waits synchronously for two API calls to build a readable
                    // "project / folder" label.
                    root.TargetPdmPath = DescribeTarget(_rootTargetProjectId.Value, _rootTargetFolderId.Value);
                }
            }

            // Passing null on the first load leaves re-attached drawings with their builder ticks.
            // `_extraDrawings` is empty at that point anyway.
            await ReattachExtraDrawingsAsync(hadPreviousState ? previouslySelected : null, previousTargets);

            // `FillGrid` runs after extra drawings are attached, so they appear in the same pass.
            FillGrid();
            _saveButton.Enabled = true;

            SaveCandidate rootAfterLoad = _candidates.FirstOrDefault(c => c.IsRoot);
            // The dependency count is every row except the root, including any manually added
            // drawings. For example, a root with 7 rows in total reads "зависимостей: 6".
            _titleLabel.Text = rootAfterLoad != null
                ? string.Format("Сохраняется: {0}   —   зависимостей: {1}   ", rootAfterLoad.Node.FileName, _candidates.Count - 1)
                  + "(выделяйте строки мышью с Shift/Ctrl — действия применяются ко всему выделению)"
                : "Сохранение в PDM";
        }

        /// <summary>
        /// Если к сборке из PDM подключена спецификация, которой нет в кэше, предлагает скачать её.
        /// Возвращает имена скачанных спецификаций.
        /// </summary>
        private async System.Threading.Tasks.Task<List<string>> OfferMissingSpecificationsAsync()
        {
            List<string> none = new List<string>();
            // The flag is set before the first await and before every early return, so a second
            // call returns empty even if the first one found nothing or failed.
            if (_missingSpecsOffered)
            {
                return none;
            }
            _missingSpecsOffered = true;
            SaveCandidate root = _candidates.FirstOrDefault(c => c.IsRoot);
            ManifestEntry rootEntry = root?.Manifest;
            // Only a root that is already stored in PDM (it has a manifest entry and is not new)
            // can have server-side specifications to compare against.
            if (rootEntry == null || root.IsNew)
            {
                return none;
            }

            // All file names already in the list are sent to the server so it reports only
            // specifications that are not among them.
            HashSet<string> inCache = new HashSet<string>(
                _candidates.Select(c => c.Node.FileName).Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.OrdinalIgnoreCase);

            List<BomItemDto> missing;
            try
            {
                missing = await _pdmService.FindSpecificationsMissingLocallyAsync(rootEntry.FileId, inCache);
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: поиск спецификаций в PDM не удался", ex);
                return none;
            }
            if (missing.Count == 0)
            {
                return none;
            }

            // The prompt lists at most `MaxReportLines` names through `Join`, and the rest are
            // summarised as a count.
            DialogResult answer = MessageBox.Show(this,
                "К «" + root.Node.FileName + "» в PDM подключена спецификация, которой нет в кэше:\n\n"
                + Join(missing.Select(m => m.FileName))
                + "\n\nБез неё спецификация не обновится вместе со сборкой. Скачать её из PDM (вместе со"
                + " сборочным чертежом, если его тоже нет) и добавить в список к сохранению?",
                "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                Logger.Log("SaveToPdmForm: пользователь отказался скачивать спецификацию: "
                    + string.Join(", ", missing.Select(m => m.FileName)));
                return none;
            }

            // The busy state is released in `finally`, so the form is usable again whether the
            // download succeeds or throws.
            SetBusy(true, "Скачивание спецификации из PDM...");
            List<string> downloaded;
            try
            {
                downloaded = await _pdmService.DownloadSpecificationsAsync(missing, rootEntry.FileId, rootEntry.ProjectId);
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: спецификация не скачана", ex);
                ShowApiError("Не удалось скачать спецификацию из PDM", ex);
                return none;
            }
            finally
            {
                SetBusy(false, null);
            }

            Logger.Log("SaveToPdmForm: скачано для спецификации: " + string.Join(", ", downloaded));
            // The service may also download related drawings. Only names classified as
            // specifications are returned, so only they trigger the second reload and the
            // not-linked report.
            return downloaded.Where(n => _pdmService.Cad.Classify(n) == CadDocKind.Specification).ToList();
        }

        /// <summary>
        /// Сообщает о скачанных спецификациях, которые не попали в список: открытая сборка на них не ссылается.
        /// </summary>
        private void ReportSpecificationsNotLinked(List<string> specs)
        {
            // A downloaded specification that the rebuilt list still does not contain by name is
            // one the open assembly does not reference. It can only be saved from its own window.
            List<string> notLinked = specs.Where(n => !_candidates.Any(
                c => string.Equals(c.Node.FileName, n, StringComparison.OrdinalIgnoreCase))).ToList();
            if (notLinked.Count == 0)
                return;

            Logger.Log("SaveToPdmForm: скачанная спецификация не попала в список (сборка на неё не ссылается): "
                + string.Join(", ", notLinked));
            MessageBox.Show(this,
                "Спецификация скачана в кэш, но в список не добавлена — открытая сборка на неё не ссылается:\n\n"
                + Join(notLinked)
                + "\n\nОткройте спецификацию в " + CadName + " и сохраните её в PDM из её собственного окна.",
                "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void FillGrid()
        {
            // Clearing the rows also clears the highlight and the current cell. Callers that
            // refill the grid lose the user's row selection, though not the ticks, which live on
            // the candidates.
            _grid.Rows.Clear();
            foreach (SaveCandidate c in _candidates)
            {
                int idx = _grid.Rows.Add(
                    c.Selected,
                    c.Node.FileName,
                    c.StateText,
                    c.LockText(_api.CurrentUserId),
                    c.StatusText,
                    c.VersionText,
                    c.Node.RelationText,
                    c.PdmModifiedText,
                    c.LocalModifiedText,
                    c.PdmPathText);
                DataGridViewRow row = _grid.Rows[idx];
                row.Tag = c;
                // Root and virtual rows show a tick that the user cannot change. `ApplyCheck` and
                // `ToggleSelectionChecked` skip them as well.
                if (c.IsRoot || c.Node.IsVirtual)
                {
                    row.Cells[ColSelect].ReadOnly = true;
                }
                // The style is applied after `Tag` is set, and is reapplied by `RefreshRow`
                // whenever the candidate's state changes.
                ApplyRowStyle(row, c);
            }
            UpdateStatusLine();
        }

        /// <summary>
        /// The checks run in priority order and the first match wins. For example, a stub that is
        /// also outdated is painted dark cyan, not orange. A name conflict overrides everything
        /// with white on red.
        /// </summary>
        private void ApplyRowStyle(DataGridViewRow row, SaveCandidate candidate)
        {
            // Это имя занято другим объектом PDM — сохранить под этим именем значит
            // потерять один из двух файлов. Краснее всего остального.
            if (candidate.HasNameConflict)
            {
                row.DefaultCellStyle.ForeColor = Color.White;
                row.DefaultCellStyle.BackColor = Color.Firebrick;
                return;
            }
            // The background is reset explicitly because `RefreshRow` restyles existing rows. A
            // row whose conflict was resolved must lose its red background.
            row.DefaultCellStyle.BackColor = Color.White;
            if (candidate.Node.IsVirtual)
            {
                row.DefaultCellStyle.ForeColor = Color.Gray;
            }
            else if (candidate.IsStub)
            {
                row.DefaultCellStyle.ForeColor = Color.DarkCyan;
            }
            else if (candidate.LockedByOther(_api.CurrentUserId))
            {
                row.DefaultCellStyle.ForeColor = Color.Firebrick;
            }
            else if (candidate.LinkedWithoutDownload)
            {
                row.DefaultCellStyle.ForeColor = Color.MediumBlue;
            }
            else if (candidate.IsNew)
            {
                row.DefaultCellStyle.ForeColor = Color.DarkGreen;
            }
            else if (candidate.IsOutdated)
            {
                row.DefaultCellStyle.ForeColor = Color.DarkOrange;
            }
            else
            {
                row.DefaultCellStyle.ForeColor = Color.Black;
            }
        }

        private void UpdateStatusLine()
        {
            // The grid is created in `BuildUi` before `_statusLabel`, so selection events during
            // construction can reach this method while the label is still null.
            if (_statusLabel == null)
                return;

            int selected = _candidates.Count(c => c.Selected);
            // Заглушки считаются отдельно: они в PDM есть, файла лишь нет.
            int fresh = _candidates.Count(c => c.IsNew && !c.Node.IsVirtual && !c.IsStub);
            int noFolder = _candidates.Count(c => c.NeedsTargetFolder);
            int stubs = _candidates.Count(c => c.IsStub);
            int blocked = _candidates.Count(c => c.LockedByOther(_api.CurrentUserId));
            int nameConflicts = _candidates.Count(c => c.HasNameConflict);
            int rowsSelected = _grid.SelectedRows.Count;

            // For example, with 12 rows, 5 ticked, 3 new files, 1 of them without a folder and no
            // locks, the text reads "Отмечено к сохранению: 5 из 12 | нет в PDM: 3 (без папки: 1)
            // | заблокировано другими: 0". Optional parts appear only when their count is
            // non-zero, or above one for highlighted rows.
            _statusLabel.Text = string.Format("Отмечено к сохранению: {0} из {1}   |   ", selected, _candidates.Count)
                + string.Format("нет в PDM: {0}", fresh)
                + (noFolder > 0 ? string.Format(" (без папки: {0})", noFolder) : "")
                + (stubs > 0 ? string.Format("   |   стандартных изделий: {0}", stubs) : "")
                + string.Format("   |   заблокировано другими: {0}", blocked)
                + (nameConflicts > 0 ? string.Format("   |   ИМЯ ЗАНЯТО: {0}", nameConflicts) : "")
                + (rowsSelected > 1 ? string.Format("   |   выделено строк: {0}", rowsSelected) : "");
        }

        /// <summary>Строка таблицы по кандидату.</summary>
        private DataGridViewRow RowOf(SaveCandidate candidate)
        {
            // This is a linear search by reference on `Tag`. It returns null for a candidate that
            // has no row yet, for example one appended after the last `FillGrid`.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag == candidate)
                    return row;
            }
            return null;
        }

        private void RefreshRow(SaveCandidate candidate)
        {
            DataGridViewRow row = RowOf(candidate);
            // Even without a row, the counts in the status line may have changed, so it is still
            // redrawn.
            if (row == null)
            {
                UpdateStatusLine();
                return;
            }

            // Writing the cell raises `CellValueChanged`. The flag keeps that handler from copying
            // this single row's tick onto the whole selection.
            _bulkCheckInProgress = true;    // здесь Value меняется кодом, а не пальцем
            try
            {
                row.Cells[ColSelect].Value = candidate.Selected;
            }
            finally
            {
                _bulkCheckInProgress = false;
            }
            // The local-date column is not rewritten here. It changes only when `FillGrid`
            // rebuilds the rows.
            row.Cells[ColState].Value = candidate.StateText;
            row.Cells[ColLock].Value = candidate.LockText(_api.CurrentUserId);
            row.Cells[ColStatus].Value = candidate.StatusText;
            row.Cells[ColVersion].Value = candidate.VersionText;
            // «Связь» тут намеренно не пересчитывается: почему строка в списке, от связывания
            // или замены файла не меняется.
            row.Cells[ColPdmDate].Value = candidate.PdmModifiedText;
            row.Cells[ColPdmPath].Value = candidate.PdmPathText;

            ApplyRowStyle(row, candidate);
            UpdateStatusLine();
        }

        // ------------------------------------------------------------------
        //  Выделение и меню
        // ------------------------------------------------------------------

        /// <summary>Выделенные строки в порядке таблицы.</summary>
        private List<DataGridViewRow> HighlightedRows()
        {
            // `SelectedRows` is not kept in display order, so it is sorted by row index. "First
            // highlighted row" then always means the topmost one.
            return _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList();
        }

        private List<SaveCandidate> HighlightedCandidates()
        {
            // Rows whose `Tag` is not a candidate are dropped, so the result can be shorter than
            // the highlight.
            return HighlightedRows()
                .Select(r => r.Tag as SaveCandidate)
                .Where(c => c != null)
                .ToList();
        }

        /// <summary>Кандидат первой из выделенных строк.</summary>
        private SaveCandidate CurrentCandidate()
        {
            // Shows the message itself when nothing is highlighted. Callers only need to check for
            // null.
            List<DataGridViewRow> rows = HighlightedRows();
            if (rows.Count == 0)
            {
                MessageBox.Show("Выберите строку в списке", "PDM");
                return null;
            }
            return rows[0].Tag as SaveCandidate;
        }

        /// <summary>
        /// Disables the toolbar, grid and save button together so no second action can start during
        /// a long operation. A message replaces the status text; releasing without a message
        /// redraws the normal counts. `Application.DoEvents` lets the cursor and label repaint
        /// before the caller blocks.
        /// </summary>
        private void SetBusy(bool busy, string message = null)
        {
            _toolbar.Enabled = !busy;
            _grid.Enabled = !busy;
            _saveButton.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (message != null)
            {
                _statusLabel.Text = message;
            }
            else if (!busy)
            {
                UpdateStatusLine();
            }
            Application.DoEvents();
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Only edits to the checkbox column on real rows matter. Header clicks carry row index
            // −1.
            if (e.RowIndex < 0 || e.ColumnIndex != ColSelect)
            {
                return;
            }
            DataGridViewRow row = _grid.Rows[e.RowIndex];
            SaveCandidate c = row.Tag as SaveCandidate;
            if (c == null)
            {
                return;
            }
            // A null cell value is read as unticked.
            bool value = Convert.ToBoolean(row.Cells[ColSelect].Value ?? false);
            c.Selected = value;

            // Галочка, поставленная на одной из выделенных строк, применяется ко всему выделению.
            if (!_bulkCheckInProgress && row.Selected && _grid.SelectedRows.Count > 1)
            {
                ApplyCheck(HighlightedRows(), value);
            }
            UpdateStatusLine();
        }

        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only right-clicks on data rows open a menu. Left-clicks keep the grid's own
            // selection behaviour.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0)
            {
                return;
            }

            DataGridViewRow row = _grid.Rows[e.RowIndex];
            SaveCandidate candidate = row.Tag as SaveCandidate;
            if (candidate == null)
            {
                return;
            }

            // Правый клик по строке из выделения не меняет его — меню относится ко всему выделению.
            // Иначе — как в проводнике: новое одиночное выделение.
            if (!row.Selected)
            {
                // Setting the current cell to the name column rather than the checkbox keeps the
                // right-click from putting a checkbox into edit mode.
                _grid.ClearSelection();
                _grid.CurrentCell = row.Cells[ColName];
                row.Selected = true;
            }

            // Only the most recent menu is kept, so each new right-click disposes the previous
            // one. The form's `Disposed` handler releases the last one.
            _rowMenu?.Dispose();
            // Two or more highlighted rows get the bulk menu, whose items act on the whole
            // selection. Otherwise the menu is built for the clicked row.
            ContextMenuStrip menu = _rowMenu = _grid.SelectedRows.Count > 1
                ? BuildBulkMenu(HighlightedCandidates())
                : BuildSingleRowMenu(candidate);
            menu.Show(_grid, e.Location);
        }

        private ContextMenuStrip BuildSingleRowMenu(SaveCandidate candidate)
        {
            // Menu sections are added in a fixed order: stub, conflict or replace, stub adoption,
            // folder or lock, tick, drawing search, local path. Each section appears only when its
            // conditions hold.
            ContextMenuStrip menu = new ContextMenuStrip();

            // Заглушка: только карточка, выбор папки и отметка.
            if (candidate.IsStub)
            {
                // For a stub row, the card shown comes from the conflicting object when it is
                // accessible, otherwise from the stub's own PDM info.
                if (candidate.NameTakenBy != null && candidate.NameTakenBy.IsAccessible)
                {
                    menu.Items.Add("Открыть карточку объекта в PDM", null, delegate { ShowExistingCard(candidate); });
                }
                else if (candidate.PdmInfo != null)
                {
                    menu.Items.Add("Открыть карточку объекта в PDM", null,
                        delegate { ShowPdmCard(candidate.PdmInfo.FileId, candidate.PdmInfo.ProjectId); });
                }
                menu.Items.Add("Выбрать папку в PDM...", null, delegate { ChooseFolder(candidate); });
                menu.Items.Add(new ToolStripSeparator());
                // The label and the action both follow the current tick, so the same item toggles
                // it. `ApplyCheck` is given the row itself so it updates both the cell and the
                // candidate.
                menu.Items.Add(candidate.Selected ? "Снять отметку «Сохранить»" : "Отметить к сохранению", null,
                    delegate { ApplyCheck(new[] { RowOf(candidate) }, !candidate.Selected); });
                return menu;
            }

            // Link and replace are offered only when the name belongs to an accessible PDM object.
            // Renaming is always offered for a conflict.
            if (candidate.HasNameConflict)
            {
                if (candidate.NameTakenBy != null)
                {
                    menu.Items.Add("Открыть карточку имеющегося файла", null, delegate { ShowExistingCard(candidate); });
                }
                if (candidate.CanLinkToExisting)
                {
                    menu.Items.Add("Связать с этим объектом PDM (обновить только ссылки)...", null,
                        async delegate { await LinkCandidateAsync(candidate, false); });
                    menu.Items.Add("Заменить файлом из PDM (скачать и переключить ссылку)...", null,
                        async delegate { await ReplaceWithPdmFileAsync(candidate); });
                }
                menu.Items.Add("Переименовать файл перед сохранением...", null,
                    async delegate { await RenameLocalFileAsync(candidate); });
                menu.Items.Add(new ToolStripSeparator());
            }
            else if (!candidate.IsNew && !candidate.IsRoot && !candidate.Node.IsVirtual)
            {
                // An existing, non-root, real component can always be swapped for the file stored
                // in PDM.
                menu.Items.Add("Заменить файлом из PDM (скачать и переключить ссылку)...", null,
                    async delegate { await ReplaceWithPdmFileAsync(candidate); });
                menu.Items.Add(new ToolStripSeparator());
            }

            // Для файла нашлась заглушка стандартного изделия в PDM.
            if (candidate.CanAdoptStub)
            {
                // Offered when a PDM stub (an object without a file) matches this local file, so
                // the file can take over the stub instead of creating a second object.
                menu.Items.Add("Заменить заглушку «" + candidate.StubMatch.Name + "» этим файлом...", null,
                    async delegate { await AdoptStubAsync(candidate); });
                menu.Items.Add("Открыть карточку заглушки", null,
                    delegate { ShowPdmCard(candidate.StubMatch.FileId, candidate.StubMatch.ProjectId ?? Guid.Empty); });
                menu.Items.Add(new ToolStripSeparator());
            }

            // A new object can only get a target folder. Lock commands apply only to objects that
            // already exist in PDM.
            if (candidate.IsNew)
            {
                menu.Items.Add("Выбрать папку в PDM...", null, delegate { ChooseFolder(candidate); });
            }
            else
            {
                menu.Items.Add("Check-out", null, async delegate { await CheckoutAsync(candidate); });
                menu.Items.Add("Check-in", null, async delegate { await CheckinAsync(candidate); });
            }

            // Root and virtual rows cannot be ticked or unticked, so the toggle item is left out
            // for them.
            if (!candidate.IsRoot && !candidate.Node.IsVirtual)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(candidate.Selected ? "Снять отметку «Сохранить»" : "Отметить к сохранению", null,
                    delegate { ApplyCheck(new[] { RowOf(candidate) }, !candidate.Selected); });
            }

            menu.Items.Add(new ToolStripSeparator());
            if (!candidate.Node.IsVirtual && !candidate.IsStub)
            {
                // Свой же чертёж не ищут — это для строки-модели.
                if (!_pdmService.Cad.IsDrawingFile(candidate.Node.FileName ?? ""))
                {
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add("Найти связанные чертежи...", null,
                        async delegate { await AddRelatedDrawingsAsync(); });
                }
            }

            // A document that has never been written to disk has no local path, so a notice is
            // shown instead.
            menu.Items.Add("Полный локальный путь...", null, delegate
            {
                MessageBox.Show(string.IsNullOrEmpty(candidate.Node.LocalPath)
                    ? "Документ ещё ни разу не сохранялся на диск"
                    : candidate.Node.LocalPath, "PDM");
            });

            return menu;
        }

        /// <summary>Меню на выделенное множество строк — те же действия, что и по одной, но сразу на всех выделенных.</summary>
        private ContextMenuStrip BuildBulkMenu(List<SaveCandidate> candidates)
        {
            // Each count is taken over the highlighted candidates and shown in its item's label.
            // An item is disabled when its count is zero, so the user sees at once how many rows
            // each action will touch.
            ContextMenuStrip menu = new ContextMenuStrip();

            int n = candidates.Count(c => c.IsNew && !c.Node.IsVirtual && !c.IsStub);
            int linkable = candidates.Count(c => c.CanLinkToExisting);
            int nCheckout = candidates.Count(c => !c.IsNew && c.PdmInfo != null && !c.PdmInfo.Locked);
            int nCheckin = candidates.Count(c => c.PdmInfo != null && c.PdmInfo.Locked);
            int nCheckable = candidates.Count(c => !c.IsRoot && !c.Node.IsVirtual);

            ToolStripMenuItem header = new ToolStripMenuItem(
                string.Format("Выделено строк: {0}", candidates.Count)) { Enabled = false };
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add(string.Format("Выбрать папку в PDM для новых ({0})...", n), null,
                delegate { ChooseFolderForSelection(); }).Enabled = (n > 0);
            menu.Items.Add(string.Format("Связать с объектами PDM ({0})...", linkable), null,
                async delegate { await LinkSelectionAsync(); }).Enabled = (linkable > 0);
            // These are the rows the drawing search would treat as models: real, not stubs, not
            // drawings.
            int discoverable = candidates.Count(c => !c.Node.IsVirtual && !c.IsStub
                && !_pdmService.Cad.IsDrawingFile(c.Node.FileName ?? ""));
            menu.Items.Add(string.Format("Найти связанные чертежи ({0})...", discoverable), null,
                async delegate { await AddRelatedDrawingsAsync(); }).Enabled = (discoverable > 0);
            menu.Items.Add(string.Format("Check-out ({0})", nCheckout), null,
                async delegate { await CheckoutSelectionAsync(); }).Enabled = (nCheckout > 0);
            menu.Items.Add(string.Format("Check-in ({0})", nCheckin), null,
                async delegate { await CheckinSelectionAsync(); }).Enabled = (nCheckin > 0);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(string.Format("Отметить к сохранению ({0})", nCheckable), null,
                delegate { SetSelectionChecked(true); }).Enabled = (nCheckable > 0);
            menu.Items.Add(string.Format("Снять отметку ({0})", nCheckable), null,
                delegate { SetSelectionChecked(false); }).Enabled = (nCheckable > 0);

            return menu;
        }

        private async System.Threading.Tasks.Task RenameSelectedRowAsync()
        {
            // Renaming needs a name typed by the user for each file, so it refuses more than one
            // highlighted row instead of prompting repeatedly.
            if (_grid.SelectedRows.Count > 1)
            {
                MessageBox.Show("Переименование выполняется по одному файлу: имя у каждого своё, и его"
                    + " нужно вводить руками. Выделите одну строку.", "PDM");
                return;
            }

            SaveCandidate candidate = CurrentCandidate();
            if (candidate == null)
            {
                return;
            }
            await RenameLocalFileAsync(candidate);
        }

        /// <summary>
        /// Ставит или снимает отметку сразу на нескольких строках.
        /// </summary>
        private void ApplyCheck(IEnumerable<DataGridViewRow> rows, bool value)
        {
            // The flag is released in `finally` so a failure in the middle cannot leave
            // `Grid_CellValueChanged` ignoring the user's clicks.
            _bulkCheckInProgress = true;
            try
            {
                foreach (DataGridViewRow row in rows)
                {
                    // `RowOf` can return null for candidates without a row. Root and virtual rows
                    // are skipped here as well as being read-only cells.
                    if (row == null)
                        continue;
                    SaveCandidate c = row.Tag as SaveCandidate;
                    if (c == null || c.IsRoot || c.Node.IsVirtual)
                    {
                        continue;
                    }
                    c.Selected = value;
                    row.Cells[ColSelect].Value = value;
                }
            }
            finally
            {
                _bulkCheckInProgress = false;
            }
            UpdateStatusLine();
        }

        private void SetSelectionChecked(bool value)
        {
            // The message tells the user how to highlight rows, since this action needs a
            // highlight rather than ticks.
            List<DataGridViewRow> rows = HighlightedRows();
            if (rows.Count == 0)
            {
                MessageBox.Show("Выделите строки в списке (мышью с Shift/Ctrl, Ctrl+A — все)", "PDM");
                return;
            }
            ApplyCheck(rows, value);
        }

        /// <summary>Пробел: отметить, если среди выделенных есть неотмеченные, иначе снять — так работает проводник.</summary>
        private void ToggleSelectionChecked()
        {
            // Only rows that can actually change decide the outcome. For example, with three rows
            // highlighted and two of them ticked, not all are ticked, so all three get ticked. If
            // all three are already ticked, all three are cleared.
            List<DataGridViewRow> rows = HighlightedRows();
            List<SaveCandidate> candidates = rows
                .Select(r => r.Tag as SaveCandidate)
                .Where(c => c != null && !c.IsRoot && !c.Node.IsVirtual)
                .ToList();
            if (candidates.Count == 0)
            {
                return;
            }
            bool allChecked = candidates.All(c => c.Selected);
            // All highlighted rows are passed in; `ApplyCheck` skips root, virtual and untagged
            // rows itself.
            ApplyCheck(rows, !allChecked);
        }

        private void ShowExistingCard(SaveCandidate candidate)
        {
            // A conflict with no PDM object behind it means two rows of this same list share a
            // name. There is no card to open.
            ExistingFileBriefDto existing = candidate.NameTakenBy;
            if (existing == null)
            {
                MessageBox.Show("Имя совпадает с другой строкой этого же списка — отдельного объекта"
                    + " в PDM за ним нет. Переименуйте один из файлов.", "PDM");
                return;
            }
            ShowPdmCard(existing.FileId, existing.ProjectId ?? Guid.Empty);
        }

        private void ShowPdmCard(Guid fileId, Guid projectId)
        {
            // The card opens modally on top of this dialog and is disposed when it closes.
            using (FileDetailsForm details = new FileDetailsForm(_api, _pdmService, _openFileCallback, fileId, projectId, null))
            {
                details.ShowDialog(this);
            }
        }

        /// <summary>
        /// Подкладывает локальный файл под найденную в PDM заглушку стандартного изделия.
        /// </summary>
        private async System.Threading.Tasks.Task AdoptStubAsync(SaveCandidate candidate)
        {
            // Without a matched stub there is nothing to adopt, so the method returns quietly.
            ExistingFileBriefDto stub = candidate.StubMatch;
            if (stub == null)
            {
                return;
            }
            string fileName = candidate.Node.FileName;

            DialogResult confirm = MessageBox.Show("В PDM есть стандартное изделие «" + stub.Name
                + "» — объект без файла, на который уже ссылаются сборки (" + stub.PdmPath + ").\n\n"
                + "Заменить его файлом «" + fileName + "»?\n\n"
                + "Объект будет переименован в имя файла (прежнее обозначение останется в истории имён),"
                + " перестанет быть «без файла» и будет взят в check-out. Связи всех сборок сохранятся —"
                + " они начнут ссылаться на настоящую модель.\n\n"
                + "Нет — оставить как есть: тогда в PDM будет два объекта на одно изделие, и связи сборок"
                + " останутся у заглушки.",
                "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            try
            {
                UseWaitCursor = true;
                // The continuation must run on the UI thread because it reloads the list and
                // touches grid cells.
                string message = await _pdmService.AdoptStubAsync(stub.FileId, fileName, candidate.Node.LocalPath, stub.Name)
                    .ConfigureAwait(true);
                // The reload rebuilds the list with the stub taken over. The adopted row is then
                // looked up by its local file name and ticked explicitly, since the restore step
                // would otherwise keep it unticked.
                await ReloadAsync();

                SaveCandidate adopted = _candidates.FirstOrDefault(
                    c => string.Equals(c.Node.FileName, fileName, StringComparison.OrdinalIgnoreCase));
                if (adopted != null)
                {
                    adopted.Selected = true;
                    DataGridViewRow row = RowOf(adopted);
                    if (row != null)
                    {
                        row.Cells[ColSelect].Value = true;
                    }
                    UpdateStatusLine();
                }
                MessageBox.Show(message, "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось заменить заглушку:\n" + DescribeError(ex), "PDM",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The wait cursor is cleared on success, failure or cancellation inside the
                // service call alike.
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Переименовывает новый (ещё не сохранённый в PDM) файл на диске перед сохранением.
        /// </summary>
        private async System.Threading.Tasks.Task RenameLocalFileAsync(SaveCandidate candidate)
        {
            // Virtual components have no file of their own to rename.
            if (candidate.Node.IsVirtual)
            {
                MessageBox.Show("Виртуальный компонент хранится внутри файла сборки — переименовать его как"
                    + " отдельный файл нельзя.", "PDM");
                return;
            }
            // Objects already stored in PDM are renamed through the PDM browser instead, so only
            // new files are renamed here.
            if (!candidate.IsNew)
            {
                MessageBox.Show("Этот объект уже есть в PDM. Переименовать его нужно командой «Переименовать»"
                    + " в PDM-браузере — это отдельная операция: она сохраняет прежнее имя в истории объекта"
                    + " и чинит ссылки в сборках.", "PDM");
                return;
            }

            // The document must be loaded in the CAD system, because the rename goes through the
            // document rather than the file system. A lightweight or unloaded component yields
            // null.
            ICadDocument doc = _pdmService.Cad.EnsureLoaded(candidate.Node);
            if (doc == null)
            {
                MessageBox.Show("Документ не загружен в " + _pdmService.Cad.Name + " — переименовать его отсюда"
                    + " нельзя. Откройте его полностью (компонент может быть облегчённым) и повторите.", "PDM");
                return;
            }

            // For a conflicting row, the prompt also states who holds the name. The proposed name
            // is the suggested free name when there is one, otherwise the current name.
            string prompt = candidate.HasNameConflict
                ? "Имя «" + candidate.Node.FileName + "» занято в PDM (" + candidate.NameConflictText + ").\n"
                  + "Новое имя файла (с расширением):"
                : "Новое имя файла (с расширением):";
            string newName;
            using (CommentForm form = new CommentForm(prompt, "Переименовать перед сохранением",
                candidate.SuggestedName ?? candidate.Node.FileName))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // An empty or whitespace-only answer is treated as cancel.
                newName = form.CommentText?.Trim();
            }
            if (string.IsNullOrEmpty(newName))
            {
                return;
            }
            // The comparison ignores case, so changing only the letter case counts as no change.
            if (string.Equals(newName, candidate.Node.FileName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Имя не изменилось", "PDM");
                return;
            }

            try
            {
                // The new name is checked on the server before touching the file. If the check
                // throws, the failure is only logged and the rename still goes ahead. A null
                // result is treated as "available".
                NameCheckResultDto check = await _api.CheckNameAsync(newName, null).ConfigureAwait(true);
                if (check != null && !check.Available)
                {
                    string where = check.Existing != null ? " в " + check.Existing.PdmPath : "";
                    MessageBox.Show("Имя «" + newName + "» тоже занято" + where + ". Введите другое."
                        + (string.IsNullOrEmpty(check.SuggestedName) ? "" : "\n\nСвободный вариант: " + check.SuggestedName),
                        "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: проверка нового имени не удалась", ex);
            }

            try
            {
                // On failure the list is not reloaded, so the grid keeps showing the old name.
                LocalDocumentRenamer.Rename(doc, newName);
            }
            catch (Exception ex)
            {
                ShowApiError("Не удалось переименовать файл", ex);
                return;
            }

            MessageBox.Show("Файл переименован в «" + newName + "».\n\n"
                + "Копия под прежним именем осталась на диске — " + CadName + " при «Сохранить как» исходный"
                + " файл не удаляет. Если на неё больше никто не ссылается, удалите её вручную.\n\n"
                + "Сборки, открытые сейчас в " + CadName + ", уже ссылаются на новое имя — не забудьте"
                + " сохранить их (в этом же окне они выгрузятся после своих компонентов).",
                "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The new name is queued so the reload ticks it even though the old name was the one
            // ticked before.
            _forceSelectNames.Add(newName);
            await ReloadAsync();
        }

        private async System.Threading.Tasks.Task LinkCandidateAsync(SaveCandidate candidate, bool alreadyConfirmed)
        {
            // Linking needs an existing PDM object in an accessible project. The message separates
            // a conflict inside the list from an inaccessible project.
            if (!candidate.CanLinkToExisting)
            {
                MessageBox.Show(candidate.NameTakenBy == null
                    ? "Имя занято не объектом PDM, а другой строкой этого же списка — связывать не с чем. Переименуйте один из файлов."
                    : "Объект, занявший имя, лежит в проекте, к которому у вас нет доступа. Связать с"
                      + " ним нельзя — сохранять в этот проект вам всё равно не дадут.",
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Linking records a local path against a PDM object, so a document with no file on
            // disk has nothing to record.
            if (string.IsNullOrEmpty(candidate.Node.LocalPath))
            {
                MessageBox.Show("Документ ни разу не сохранялся на диск — связывать нечего: у него нет файла.", "PDM");
                return;
            }
            // Callers that have already confirmed, as in a bulk flow, pass `true` to skip the
            // prompt.
            if (!alreadyConfirmed && !ConfirmLink(new List<SaveCandidate> { candidate }))
            {
                return;
            }

            // Once linked, the candidate has a manifest entry. That gives
            // `RefreshCandidateInfoAsync` a file id even if `PdmInfo` was null before.
            LinkOne(candidate);
            await RefreshCandidateInfoAsync(candidate).ConfigureAwait(true);
            // A null `PdmInfo` after the refresh means the state could not be read back. The link
            // itself is already stored in the workspace.
            if (candidate.PdmInfo == null)
            {
                MessageBox.Show("Связь записана, но состояние объекта в PDM перечитать не удалось."
                    + " Нажмите «Обновить список».", "PDM",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async System.Threading.Tasks.Task LinkSelectionAsync()
        {
            List<SaveCandidate> highlighted = HighlightedCandidates();
            if (highlighted.Count == 0)
            {
                MessageBox.Show("Выделите строки в списке (мышью с Shift/Ctrl, Ctrl+A — все)", "PDM");
                return;
            }
            // Only rows whose name is held by an accessible PDM object qualify. The rest are
            // counted and reported as skipped.
            List<SaveCandidate> targets = highlighted.Where(c => c.CanLinkToExisting).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show("Среди выделенных строк нет таких, которые можно связать с объектом PDM.\n\n"
                    + "Связывание применимо только к строкам, которых ещё нет в PDM и чьё имя занял"
                    + " существующий объект в доступном вам проекте.",
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> skipped = new List<string>();
            int n = highlighted.Count - targets.Count;
            if (n > 0)
                skipped.Add(string.Format("связывание неприменимо: {0}", n));

            // One confirmation covers the whole group. Declining leaves every row untouched.
            if (!ConfirmLink(targets))
                return;

            SetBusy(true, string.Format("Связывание: 0 из {0}...", targets.Count));
            try
            {
                // Each link is written synchronously with a UI repaint between files. All linked
                // rows are then refreshed with one batch request instead of one request per file.
                int i = 0;
                foreach (SaveCandidate c in targets)
                {
                    i++;
                    _statusLabel.Text = string.Format("Связывание: {0} из {1} — {2}", i, targets.Count, c.Node.FileName);
                    Application.DoEvents();
                    LinkOne(c);
                }
                await RefreshCandidatesInfoAsync(targets).ConfigureAwait(true);
            }
            finally
            {
                SetBusy(false, null);
            }

            // Success is judged by whether fresh PDM state could be read for the row. A link that
            // was written but could not be re-read is listed as a failure with a hint to reload.
            int ok = targets.Count(c => c.PdmInfo != null);
            List<string> failed = targets.Where(c => c.PdmInfo == null)
                .Select(c => c.Node.FileName + ": состояние в PDM не перечитано — нажмите «Обновить список»")
                .ToList();
            ReportBulk("Связано с объектами PDM", ok, targets.Count, failed, skipped);
        }

        private void LinkOne(SaveCandidate candidate)
        {
            // Callers reach this only through `CanLinkToExisting`, which is expected to guarantee
            // a non-null `NameTakenBy` with a project id. The project id is read with `.Value`. A
            // missing current version is recorded as 0.
            ExistingFileBriefDto existing = candidate.NameTakenBy;
            _workspace.LinkToPdmObject(existing.FileId, existing.ProjectId.Value, existing.FolderId,
                candidate.Node.FileName, candidate.Node.LocalPath, existing.CurrentVersionNumber ?? 0);
            // The candidate's manifest entry is re-read from the workspace so later refreshes look
            // up this PDM object.
            candidate.Manifest = _workspace.FindByFileId(existing.FileId);

            // Связанный файл не сохраняется: объект в PDM уже есть, нужна только ссылка.
            if (!candidate.IsRoot)
            {
                candidate.Selected = false;
            }
        }

        private bool ConfirmLink(List<SaveCandidate> targets)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Связать с существующими объектами PDM: {0} файл(ов).", targets.Count));
            sb.AppendLine();
            // Each line maps a local name to the PDM object and its path. `Join` caps the list at
            // `MaxReportLines`.
            sb.AppendLine(Join(targets.Select(c => c.Node.FileName + "  →  " + c.NameTakenBy.Name + " (" + c.NameTakenBy.PdmPath + ")")));
            sb.AppendLine();
            sb.AppendLine("Что произойдёт: аддин запомнит, что эти файлы на диске — вот эти объекты");
            sb.AppendLine("PDM. Файлы НЕ будут скачаны и НЕ изменятся; состав сборки в PDM запишется");
            sb.AppendLine("на правильные объекты, и сохранить сборку станет возможно.");
            sb.AppendLine();
            sb.AppendLine("Чего аддин НЕ проверял: совпадает ли геометрия ваших файлов с тем, что");
            sb.AppendLine("лежит в PDM. Это ваше утверждение, и отвечаете за него вы. Если файлы");
            sb.AppendLine("могут отличаться — используйте «Заменить файлом из PDM» (скачает настоящий");
            sb.AppendLine("файл и переключит на него ссылку сборки).");
            sb.AppendLine();
            sb.AppendLine("Продолжить?");
            return MessageBox.Show(sb.ToString(), "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private async System.Threading.Tasks.Task AddRelatedDrawingsAsync()
        {
            List<SaveCandidate> highlighted = HighlightedCandidates();
            if (highlighted.Count == 0)
            {
                MessageBox.Show("Выделите строки в списке (мышью с Shift/Ctrl, Ctrl+A — все)", "PDM");
                return;
            }
            // Drawings are searched for models only: real, non-stub rows that have a file name and
            // are not drawings themselves.
            List<SaveCandidate> models = highlighted
                .Where(c => !c.Node.IsVirtual && !c.IsStub && !string.IsNullOrEmpty(c.Node.FileName)
                    && !_pdmService.Cad.IsDrawingFile(c.Node.FileName))
                .ToList();
            if (models.Count == 0)
            {
                MessageBox.Show("Среди выделенных строк нет моделей: чертежи ищутся для деталей и сборок.",
                    "PDM");
                return;
            }

            HashSet<string> approved = new HashSet<string>(models.Select(c => c.Node.FileName), StringComparer.OrdinalIgnoreCase);

            // Full, normalised paths of every listed document, including non-models, are handed to
            // the search together with the approved model names and their folders. Unresolvable
            // paths are left out.
            HashSet<string> knownPaths = new HashSet<string>(
                _candidates.Select(c => SafeFullPath(c.Node.LocalPath)).Where(p => p != null),
                StringComparer.OrdinalIgnoreCase);

            // Every distinct folder that holds a listed document is searched, not only the folders
            // of the highlighted models.
            List<string> dirs = _candidates.Select(c => SafeDirectory(c.Node.LocalPath))
                .Where(d => d != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            SetBusy(true, "Поиск связанных чертежей...");
            List<RelatedDrawing> found;
            try
            {
                // The search runs synchronously on the UI thread. The callback updates the status
                // label and pumps messages so the progress text actually repaints.
                found = _pdmService.FindRelatedDrawings(approved, dirs, knownPaths, delegate(int done, int total, string file)
                {
                    _statusLabel.Text = string.Format("Поиск связанных чертежей: {0} из {1} — {2}", done, total, file);
                    Application.DoEvents();
                });
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: поиск связанных чертежей не удался", ex);
                ShowApiError("Не удалось выполнить поиск связанных чертежей", ex);
                return;
            }
            finally
            {
                SetBusy(false, null);
            }

            // When nothing is found the list stays unchanged, and the message explains where the
            // search looked.
            if (found.Count == 0)
            {
                MessageBox.Show(string.Format("Чертежей, ссылающихся на выделенные объекты ({0}), не найдено.\n\n", models.Count)
                    + "Где искали: рабочие папки кэша PDM, папки на диске, где лежат документы этого списка,"
                    + " и все чертежи, записанные в манифест.\n\n"
                    + "Чертёж, лежащий в другом месте, отсюда не виден — откройте его в " + CadName
                    + " и сохраните в PDM обычным образом.",
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!ConfirmAddDrawings(found))
            {
                return;
            }

            // This is measured before attaching. Rules are reloaded only when the list gains its
            // first drawing, so drawing-specific derivative checkboxes appear.
            bool hadDrawings = _candidates.Any(c => _pdmService.Cad.IsDrawingFile(c.Node.FileName ?? ""));
            // Null restore data means the added rows keep whatever tick and folder the plan
            // builder gave them. A null result means their PDM state could not be read, and
            // nothing is added.
            List<SaveCandidate> added = await AttachDrawingsAsync(found, null, null).ConfigureAwait(true);
            if (added == null)
            {
                return;
            }
            // Found drawings are remembered by path, without duplicates, so every later
            // `ReloadAsync` can attach them again after the list is rebuilt.
            foreach (RelatedDrawing drawing in found)
            {
                if (!_extraDrawings.Any(x => string.Equals(x.FilePath, drawing.FilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    _extraDrawings.Add(drawing);
                }
            }
            // `AttachDrawingsAsync` appended to `_candidates` but created no rows, so the grid is
            // rebuilt here.
            FillGrid();
            if (!hadDrawings)
            {
                await LoadDerivativeRulesAsync();
            }

            int fresh = added.Count(c => c.IsNew);
            MessageBox.Show(string.Format("Добавлено чертежей: {0} — все отмечены к сохранению.\n", added.Count)
                + (fresh > 0
                    ? string.Format("Из них ещё нет в PDM: {0} — им нужна папка ", fresh)
                      + "(кнопка «Папка всем новым...» или выделение строк и «Папка в PDM...»).\n"
                    : "")
                + "\nЧертежи откроются в " + CadName + " только в момент сохранения, после своих моделей,"
                + " и закроются сами — открывать их руками не нужно.",
                "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private bool ConfirmAddDrawings(List<RelatedDrawing> found)
        {
            // A drawing's other referenced model is unresolved when it is neither a row of this
            // list nor known to the workspace by name. Such drawings can be added, but saving them
            // will be refused.
            List<string> unresolved = new List<string>();
            foreach (RelatedDrawing drawing in found)
            {
                foreach (string other in drawing.OtherReferences)
                {
                    if (!_candidates.Any(c => string.Equals(c.Node.FileName, other, StringComparison.OrdinalIgnoreCase))
                        && _workspace.FindByFileName(other) == null)
                    {
                        unresolved.Add(drawing.FileName + ": " + other);
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Найдено чертежей: {0}", found.Count));
            sb.AppendLine();
            sb.AppendLine(Join(found.Select(d => d.Describe())));
            if (unresolved.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Внимание: эти чертежи ссылаются ещё и на модели, которых нет ни в");
                sb.AppendLine("списке, ни в PDM — пока эти модели туда не попадут, сохранение таких");
                sb.AppendLine("чертежей будет отклонено:");
                sb.AppendLine(Join(unresolved));
            }
            sb.AppendLine();
            sb.AppendLine("Добавить найденные чертежи в список к сохранению?");
            // The icon becomes a warning when any reference is unresolved. The answer is still a
            // plain yes or no.
            return MessageBox.Show(sb.ToString(), "PDM", MessageBoxButtons.YesNo,
                unresolved.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Добавляет найденные чертежи в список как отдельные объекты; возвращает добавленное
        /// или null, если их состояние в PDM получить не удалось.
        /// </summary>
        private async System.Threading.Tasks.Task<List<SaveCandidate>> AttachDrawingsAsync(List<RelatedDrawing> drawings,
            HashSet<string> previouslySelected, Dictionary<string, SaveCandidate> previousTargets)
        {
            // Model names map to their existing dependency nodes. When several rows share a name,
            // the first one wins.
            Dictionary<string, DependencyNode> byName = _candidates
                .Where(c => !string.IsNullOrEmpty(c.Node.FileName))
                .GroupBy(c => c.Node.FileName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Node, StringComparer.OrdinalIgnoreCase);

            // Each drawing becomes an external node with the "drawing for" relation, linked to
            // those of its models that are in the list. Model names with no matching row are
            // dropped instead of creating a node.
            List<DependencyNode> nodes = drawings
                .Select(d => DependencyNodes.CreateExternalNode(d.FilePath, CadRelationKinds.DrawingFor,
                    d.ModelFileNames
                        .Select(n =>
                        {
                            DependencyNode model;
                            return byName.TryGetValue(n, out model) ? model : null;
                        })
                        .Where(node => node != null)))
                .ToList();

            SetBusy(true, "Чтение состояния чертежей в PDM...");
            List<SaveCandidate> added;
            try
            {
                // The builder reads the PDM state for the new nodes and is given the current
                // candidates for context. Exceptions are logged and reported, and null tells
                // callers that nothing was added.
                added = await SavePlanBuilder.BuildForExtraNodesAsync(_api, _workspace, nodes, _candidates).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: состояние чертежей в PDM получить не удалось", ex);
                ShowApiError("Чертежи найдены, но их состояние в PDM получить не удалось", ex);
                return null;
            }
            finally
            {
                SetBusy(false, null);
            }

            // The restore data works the same way as in `ReloadAsync`: a tick is kept only if the
            // name was ticked before, and the target folder is copied from the same name.
            foreach (SaveCandidate c in added)
            {
                if (previouslySelected != null)
                {
                    c.Selected = previouslySelected.Contains(c.Node.FileName);
                }
                SaveCandidate old;
                if (previousTargets != null && previousTargets.TryGetValue(c.Node.FileName, out old))
                {
                    c.TargetProjectId = old.TargetProjectId;
                    c.TargetFolderId = old.TargetFolderId;
                    c.TargetPdmPath = old.TargetPdmPath;
                }
            }
            // The rows are appended to the live list, but no grid rows are created. Callers must
            // refill the grid.
            _candidates.AddRange(added);
            return added;
        }

        /// <summary>
        /// После пересчёта состава снова подключает добавленные вручную чертежи, которые ещё
        /// лежат на диске и не вошли в состав сами.
        /// </summary>
        private async System.Threading.Tasks.Task ReattachExtraDrawingsAsync(HashSet<string> previouslySelected,
            Dictionary<string, SaveCandidate> previousTargets)
        {
            if (_extraDrawings.Count == 0)
            {
                return;
            }
            // Drawings deleted from disk are removed from `_extraDrawings` for good, not just
            // skipped for this reload.
            _extraDrawings.RemoveAll(d => !File.Exists(d.FilePath));

            HashSet<string> known = new HashSet<string>(
                _candidates.Select(c => SafeFullPath(c.Node.LocalPath)).Where(p => p != null),
                StringComparer.OrdinalIgnoreCase);
            // A remembered drawing is attached again only if the rebuilt list does not already
            // contain its path, for example because the builder found it on its own. A path that
            // cannot be normalised is compared as written.
            List<RelatedDrawing> missing = _extraDrawings
                .Where(d => !known.Contains(SafeFullPath(d.FilePath) ?? d.FilePath))
                .ToList();
            if (missing.Count == 0)
            {
                return;
            }
            // The result is ignored. If attaching fails, the drawings stay in `_extraDrawings` and
            // the next reload tries again.
            await AttachDrawingsAsync(missing, previouslySelected, previousTargets).ConfigureAwait(true);
        }

        /// <summary>
        /// Returns null for an empty path or for any path that `Path.GetFullPath` rejects. Such
        /// paths drop out of path comparisons without raising errors.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as `SafeFullPath`, but yields the containing folder. A root path such as `C:\`
        /// yields null from `GetDirectoryName`.
        /// </summary>
        private static string SafeDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return Path.GetDirectoryName(Path.GetFullPath(path));
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        //  Действия над файлом в PDM
        // ------------------------------------------------------------------

        private async System.Threading.Tasks.Task ReplaceSelectedRowAsync()
        {
            if (_grid.SelectedRows.Count > 1)
            {
                // Each replacement changes the assembly, so only a single highlighted row is
                // accepted.
                MessageBox.Show("Замена выполняется по одному компоненту: каждая замена перестраивает"
                    + " сборку, и делать это пачкой, не показывая результата, слишком рискованно."
                    + " Выделите одну строку.", "PDM");
                return;
            }

            SaveCandidate candidate = CurrentCandidate();
            if (candidate == null)
            {
                return;
            }
            await ReplaceWithPdmFileAsync(candidate);
        }

        /// <summary>
        /// Скачивает файл объекта PDM и переключает на него ссылку сборки, затем пересобирает список.
        /// </summary>
        private async System.Threading.Tasks.Task ReplaceWithPdmFileAsync(SaveCandidate candidate)
        {
            // The root document is not a component of anything, so there is no reference in a
            // parent to switch.
            if (candidate.IsRoot)
            {
                MessageBox.Show("Это корневой документ — заменять его компонентом не в чем. Чтобы получить"
                    + " версию из PDM, закройте документ и откройте его из дерева PDM.", "PDM");
                return;
            }
            if (candidate.Node.IsVirtual)
            {
                MessageBox.Show("Виртуальный компонент хранится внутри файла сборки — отдельного объекта PDM"
                    + " у него нет и быть не может.", "PDM");
                return;
            }

            Guid fileId, projectId, folderId;
            string fileName;
            // The source object is chosen in this order: the accessible PDM object holding this
            // name, then the row's own PDM object, and otherwise nothing.
            if (candidate.CanLinkToExisting)
            {
                // Имя занято объектом PDM — заменяем файлом этого объекта.
                ExistingFileBriefDto existing = candidate.NameTakenBy;
                fileId = existing.FileId;
                projectId = existing.ProjectId.Value;
                folderId = existing.FolderId;
                fileName = existing.Name;
            }
            else if (candidate.PdmInfo != null)
            {
                fileId = candidate.PdmInfo.FileId;
                projectId = candidate.PdmInfo.ProjectId;
                folderId = candidate.PdmInfo.FolderId;
                fileName = candidate.PdmInfo.Name;
            }
            else
            {
                MessageBox.Show("Для этой строки не найден объект PDM, которым её можно заменить.", "PDM");
                return;
            }

            // The confirmation states that the assembly is not saved by the replacement. The new
            // reference reaches PDM only when the assembly is saved from this dialog.
            DialogResult confirm = MessageBox.Show("Скачать «" + fileName + "» из PDM в рабочую папку проекта"
                + " и переключить на этот файл ссылку сборки?\n\n"
                + "Сейчас компонент читается из:\n" + candidate.Node.LocalPath + "\n\n"
                + "После замены сборка будет работать с настоящей геометрией из PDM. Сама сборка при этом"
                + " НЕ сохраняется — новая ссылка попадёт в файл, когда вы сохраните её сами"
                + " (в этом же окне, кнопкой «Сохранить отмеченные»).",
                "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            SetBusy(true, "Загрузка «" + fileName + "» из PDM...");
            string message = null;
            try
            {
                // The root document is passed so the service can switch the component reference
                // inside it to the downloaded file.
                message = await _pdmService.ReplaceWithPdmFileAsync(_rootDoc, fileId, projectId, folderId,
                    fileName, candidate.Node.LocalPath).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: замена компонента " + candidate.Node.FileName, ex);
                ShowApiError("Не удалось заменить компонент файлом из PDM", ex);
            }
            finally
            {
                SetBusy(false, null);
            }
            if (message != null)
                MessageBox.Show(message, "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The list is reloaded after any confirmed attempt, including a failed one, so the
            // grid reflects whatever state the assembly ended in.
            await ReloadAsync();
        }

        private async System.Threading.Tasks.Task CheckoutAsync(SaveCandidate candidate)
        {
            // Only objects already in PDM can be locked. New ones are created at save time.
            if (candidate.IsNew)
            {
                MessageBox.Show("Этого объекта ещё нет в PDM — блокировать нечего. Отметьте его галочкой"
                    + " и укажите папку: он будет создан при сохранении.", "PDM");
                return;
            }
            if (candidate.LockedByMe(_api.CurrentUserId))
            {
                MessageBox.Show("Объект уже в check-out у вас", "PDM");
                return;
            }
            // At this point the row is not new, so `PdmInfo` is expected to be present. A lock
            // that is not the user's own belongs to someone else.
            if (candidate.PdmInfo.Locked)
            {
                MessageBox.Show("Объект заблокирован пользователем " + candidate.PdmInfo.LockedByUsername
                    + " — снять чужую блокировку может только он сам или администратор.", "PDM");
                return;
            }
            try
            {
                // Check-out goes through the list API with a single id and a fixed comment. The
                // row is then refreshed from the server instead of assuming the new lock state.
                await _api.CheckoutFilesAsync(new List<Guid> { candidate.PdmInfo.FileId },
                    "Check-out из окна «Сохранить в PDM»").ConfigureAwait(true);
                await RefreshCandidateInfoAsync(candidate).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowApiError("Не удалось выполнить check-out", ex);
            }
        }

        private async System.Threading.Tasks.Task CheckinAsync(SaveCandidate candidate)
        {
            // Lock state is read only from `PdmInfo`. A row without PDM info is treated as
            // unlocked.
            if (candidate.IsNew || candidate.PdmInfo == null || !candidate.PdmInfo.Locked)
            {
                MessageBox.Show("Объект не заблокирован", "PDM");
                return;
            }
            // The API is allowed to decide whether this user may release someone else's lock. The
            // dialog only asks for consent before trying.
            if (!candidate.LockedByMe(_api.CurrentUserId))
            {
                DialogResult confirm = MessageBox.Show("Блокировку держит " + candidate.PdmInfo.LockedByUsername
                    + ". Снять её может только владелец или администратор — попробовать?",
                    "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }
            // Check-in works by lock id, so a lock without an id cannot be released from here.
            if (!candidate.PdmInfo.LockId.HasValue)
            {
                MessageBox.Show("Не удалось определить блокировку — обновите список", "PDM");
                return;
            }
            try
            {
                await _api.CheckinAsync(candidate.PdmInfo.LockId.Value).ConfigureAwait(true);
                await RefreshCandidateInfoAsync(candidate).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowApiError("Не удалось выполнить check-in", ex);
            }
        }

        private async System.Threading.Tasks.Task CheckoutSelectionAsync()
        {
            List<SaveCandidate> highlighted = HighlightedCandidates();
            if (highlighted.Count == 0)
            {
                MessageBox.Show("Выделите строки в списке", "PDM");
                return;
            }
            // A single highlighted row goes through the per-row method so it gets that method's
            // specific messages.
            if (highlighted.Count == 1)
            {
                await CheckoutAsync(highlighted[0]);
                return;
            }

            // Targets are existing, unlocked rows with known PDM state. The skip counts below
            // cover the other groups, and rows that fall in no group are silently left out.
            List<SaveCandidate> targets = highlighted.Where(c => !c.IsNew && c.PdmInfo != null && !c.PdmInfo.Locked).ToList();
            List<string> skipped = new List<string>();
            int lockedByMe = highlighted.Count(c => c.LockedByMe(_api.CurrentUserId));
            int lockedByOther = highlighted.Count(c => c.LockedByOther(_api.CurrentUserId));
            int isNew = highlighted.Count(c => c.IsNew);
            if (isNew > 0)
                skipped.Add(string.Format("ещё нет в PDM — блокировать нечего: {0}", isNew));
            if (lockedByMe > 0)
                skipped.Add(string.Format("уже в check-out у вас: {0}", lockedByMe));
            if (lockedByOther > 0)
                skipped.Add(string.Format("заблокировано другими пользователями: {0}", lockedByOther));
            if (targets.Count == 0)
            {
                MessageBox.Show("Среди выделенных строк нечего брать в check-out:\n\n"
                    + string.Join("\n", skipped), "PDM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> failed = new List<string>();
            int done = 0;
            SetBusy(true, string.Format("Check-out: 0 из {0}...", targets.Count));
            try
            {
                // Files are checked out one request at a time, so one failure does not stop the
                // rest. `done` counts successes only.
                foreach (SaveCandidate c in targets)
                {
                    _statusLabel.Text = string.Format("Check-out: {0} из {1} — {2}", done + 1, targets.Count, c.Node.FileName);
                    Application.DoEvents();
                    try
                    {
                        await _api.CheckoutFilesAsync(new List<Guid> { c.PdmInfo.FileId },
                            "Check-out из окна «Сохранить в PDM»").ConfigureAwait(true);
                        done++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add(c.Node.FileName + ": " + DescribeError(ex));
                        Logger.LogException("SaveToPdmForm: check-out " + c.Node.FileName, ex);
                    }
                }
                // Every target is refreshed afterwards, including failed ones, so their rows show
                // the real server state.
                await RefreshCandidatesInfoAsync(targets).ConfigureAwait(true);
            }
            finally
            {
                SetBusy(false, null);
            }

            ReportBulk("Check-out", done, targets.Count, failed, skipped);
        }

        private async System.Threading.Tasks.Task CheckinSelectionAsync()
        {
            List<SaveCandidate> highlighted = HighlightedCandidates();
            if (highlighted.Count == 0)
            {
                MessageBox.Show("Выделите строки в списке", "PDM");
                return;
            }
            if (highlighted.Count == 1)
            {
                await CheckinAsync(highlighted[0]);
                return;
            }

            // Only locks with an id can be released. A locked row without a lock id is left out of
            // every count.
            List<SaveCandidate> locked = highlighted.Where(c => c.PdmInfo != null && c.PdmInfo.Locked && c.PdmInfo.LockId.HasValue).ToList();
            if (locked.Count == 0)
            {
                MessageBox.Show("Среди выделенных строк нет заблокированных объектов", "PDM");
                return;
            }

            List<SaveCandidate> locksOfMine = locked.Where(c => c.LockedByMe(_api.CurrentUserId)).ToList();
            List<SaveCandidate> locksOfOthers = locked.Where(c => !c.LockedByMe(_api.CurrentUserId)).ToList();

            List<SaveCandidate> toRelease = locksOfMine;
            List<string> skipped = new List<string>();
            // Yes tries every lock, No keeps only the user's own locks and reports the others as
            // skipped, and Cancel aborts.
            if (locksOfOthers.Count > 0)
            {
                // Чужую блокировку снимет только её владелец или администратор — спрашиваем, пробовать ли.
                DialogResult choice = MessageBox.Show(string.Format(
                    "Из выделенного {0} объект(ов) заблокированы другими ", locksOfOthers.Count)
                    + "пользователями. Снять чужую блокировку может только её владелец или администратор.\n\n"
                    + string.Format("Да — попробовать снять все ({0})\n", locked.Count)
                    + string.Format("Нет — снять только свои ({0})", locksOfMine.Count),
                    "PDM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (choice == DialogResult.Cancel)
                {
                    return;
                }
                if (choice == DialogResult.Yes)
                {
                    toRelease = locked;
                }
                else
                {
                    skipped.Add(string.Format("чужие блокировки не трогали: {0}", locksOfOthers.Count));
                }
            }
            if (toRelease.Count == 0)
            {
                MessageBox.Show("Своих блокировок среди выделенных строк нет", "PDM");
                return;
            }

            // Several files can share one lock id, so each lock is released once. For example,
            // three files under two lock ids make two calls, reported out of 2.
            List<Guid> lockIds = toRelease.Select(c => c.PdmInfo.LockId.Value).Distinct().ToList();
            List<string> failed = new List<string>();
            int done = 0;
            SetBusy(true, string.Format("Check-in: 0 из {0}...", lockIds.Count));
            try
            {
                foreach (Guid lockId in lockIds)
                {
                    _statusLabel.Text = string.Format("Check-in: {0} из {1}...", done + 1, lockIds.Count);
                    Application.DoEvents();
                    try
                    {
                        await _api.CheckinAsync(lockId).ConfigureAwait(true);
                        done++;
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported under the first released file that held that lock,
                        // or under the raw id if no file matches.
                        SaveCandidate c = toRelease.FirstOrDefault(t => t.PdmInfo.LockId == lockId);
                        failed.Add((c?.Node.FileName ?? lockId.ToString()) + ": " + DescribeError(ex));
                        Logger.LogException("SaveToPdmForm: check-in", ex);
                    }
                }
                // All locked rows are refreshed, including other users' locks that were left
                // alone, so every row matches the server afterwards.
                await RefreshCandidatesInfoAsync(locked).ConfigureAwait(true);
            }
            finally
            {
                SetBusy(false, null);
            }

            ReportBulk("Check-in (снято блокировок)", done, lockIds.Count, failed, skipped);
        }

        private async System.Threading.Tasks.Task RefreshCandidateInfoAsync(SaveCandidate candidate)
        {
            // Without either source of a file id there is nothing to ask the server, and the row
            // is left as it is.
            if (candidate.PdmInfo == null && candidate.Manifest == null)
            {
                return;
            }
            Guid fileId = candidate.PdmInfo != null ? candidate.PdmInfo.FileId : candidate.Manifest.FileId;
            try
            {
                List<FileBatchInfoDto> info = await _api.GetFilesBatchInfoAsync(new List<Guid> { fileId }).ConfigureAwait(true);
                // An empty server answer sets `PdmInfo` to null. An exception leaves the old
                // value. The row is redrawn in both cases.
                candidate.PdmInfo = info.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: не удалось обновить строку", ex);
            }
            RefreshRow(candidate);
        }

        private async System.Threading.Tasks.Task RefreshCandidatesInfoAsync(List<SaveCandidate> candidates)
        {
            // Rows are grouped by file id so duplicates of one object share a single entry in one
            // batch request.
            Dictionary<Guid, List<SaveCandidate>> byFileId = new Dictionary<Guid, List<SaveCandidate>>();
            foreach (SaveCandidate c in candidates)
            {
                Guid? id = c.PdmInfo != null ? c.PdmInfo.FileId : (c.Manifest != null ? (Guid?)c.Manifest.FileId : null);
                if (!id.HasValue)
                {
                    continue;
                }
                List<SaveCandidate> existing;
                if (!byFileId.TryGetValue(id.Value, out existing))
                {
                    existing = new List<SaveCandidate>();
                    byFileId[id.Value] = existing;
                }
                existing.Add(c);
            }
            if (byFileId.Count > 0)
            {
                try
                {
                    // Only ids the server returns are updated. A missing id keeps its old info; it
                    // is not cleared as in the single-row path.
                    List<FileBatchInfoDto> info = await _api.GetFilesBatchInfoAsync(byFileId.Keys.ToList()).ConfigureAwait(true);
                    foreach (FileBatchInfoDto item in info)
                    {
                        List<SaveCandidate> group;
                        if (!byFileId.TryGetValue(item.FileId, out group))
                        {
                            continue;
                        }
                        foreach (SaveCandidate c in group)
                        {
                            c.PdmInfo = item;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("SaveToPdmForm: не удалось обновить строки после массовой операции", ex);
                }
            }
            // Every given row is redrawn, including rows without an id and rows the request failed
            // for.
            foreach (SaveCandidate c in candidates)
            {
                RefreshRow(c);
            }
        }

        // ------------------------------------------------------------------
        //  Папки
        // ------------------------------------------------------------------

        private void ChooseFolderForSelection()
        {
            List<SaveCandidate> highlighted = HighlightedCandidates();
            if (highlighted.Count == 0)
            {
                MessageBox.Show("Выделите строки в списке", "PDM");
                return;
            }
            // Only new, real files can get a target folder. Existing objects keep their current
            // folder, since moving is a PDM browser action.
            List<SaveCandidate> withoutFolder = highlighted.Where(c => c.IsNew && !c.Node.IsVirtual).ToList();
            if (withoutFolder.Count == 0)
            {
                MessageBox.Show("Среди выделенных строк нет объектов, которых ещё нет в PDM."
                    + " У остальных папка уже есть — сменить её можно командой «Переместить...»"
                    + " в PDM-браузере.", "PDM");
                return;
            }
            // A single new file uses the per-file dialog, which is titled with its name, instead
            // of the group dialog.
            if (withoutFolder.Count == 1)
            {
                ChooseFolder(withoutFolder[0]);
                return;
            }

            int alreadyInPdm = highlighted.Count - withoutFolder.Count;
            string hint = string.Format("Выделено новых файлов: {0} — их ещё нет в PDM.\n", withoutFolder.Count)
                + "Выберите папку, в которой все они будут созданы при сохранении"
                + (alreadyInPdm > 0
                    ? string.Format(" (ещё {0} выделенных уже хранятся в PDM — они не затрагиваются):", alreadyInPdm)
                    : ":");
            AssignFolder(withoutFolder, hint);
        }

        /// <summary>Назначить одну папку сразу всем новым объектам, чтобы не выбирать по одному.</summary>
        private void ChooseFolderForAllNew()
        {
            // Stubs are excluded here, although the selection-based variant includes them.
            List<SaveCandidate> fresh = _candidates.Where(c => c.IsNew && !c.Node.IsVirtual && !c.IsStub).ToList();
            if (fresh.Count == 0)
            {
                MessageBox.Show("В списке нет объектов-файлов, которых ещё нет в PDM", "PDM");
                return;
            }
            // There are three cases. If every new file already has a folder, the user is asked to
            // confirm replacing them all. If some have one, Yes replaces all and No fills only the
            // gaps. For example, with 5 new files and 2 without a folder, Yes targets 5 and No
            // targets 2. If none has a folder, all are targeted.
            List<SaveCandidate> withoutFolder = fresh.Where(c => !c.TargetFolderId.HasValue).ToList();
            List<SaveCandidate> targets = withoutFolder;
            if (withoutFolder.Count == 0)
            {
                DialogResult resetAll = MessageBox.Show(string.Format(
                    "Папка уже выбрана для всех новых объектов ({0}).\n\n", fresh.Count)
                    + "Назначить им всем другую папку?", "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (resetAll != DialogResult.Yes)
                {
                    return;
                }
                targets = fresh;
            }
            else if (withoutFolder.Count < fresh.Count)
            {
                DialogResult choice = MessageBox.Show(string.Format(
                    "Новых объектов в списке: {0}. Папка не выбрана у {1}, ", fresh.Count, withoutFolder.Count)
                    + string.Format("у остальных {0} она уже задана.\n\n", fresh.Count - withoutFolder.Count)
                    + "Да — назначить одну папку ВСЕМ новым (заданные будут заменены)\n"
                    + string.Format("Нет — только тем, у кого папка не выбрана ({0})", withoutFolder.Count),
                    "PDM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (choice == DialogResult.Cancel)
                {
                    return;
                }
                if (choice == DialogResult.Yes)
                {
                    targets = fresh;
                }
            }
            string hint = string.Format("Файлов, которых ещё нет в PDM: {0}.\n", targets.Count)
                + "Выберите папку, в которой все они будут созданы при сохранении:";
            AssignFolder(targets, hint);
        }

        /// <summary>
        /// Диалог выбора папки и назначение результата сразу всей группе — как диалог для
        /// одного файла (<see cref="ChooseFolder"/>), но без повторного открытия диалога на каждом.
        /// </summary>
        private bool AssignFolder(List<SaveCandidate> targets, string hint)
        {
            // One picker sets the same project and folder on every target. The readable path is
            // resolved once and reused for each row.
            using (ProjectFolderPickerForm picker = new ProjectFolderPickerForm(_api,
                "Выбор папки в PDM", hint, string.Format("Назначить ({0})", targets.Count), false))
            {
                // Cancelling the picker changes no row, and `false` lets callers tell that apart.
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                string path = DescribeTarget(picker.SelectedProjectId, picker.SelectedFolderId);
                foreach (SaveCandidate c in targets)
                {
                    c.TargetProjectId = picker.SelectedProjectId;
                    c.TargetFolderId = picker.SelectedFolderId;
                    c.TargetPdmPath = path;
                    RefreshRow(c);
                }
                _statusLabel.Text = string.Format("Папка «{0}» назначена объектам: {1}", path, targets.Count);
                return true;
            }
        }

        private bool ChooseFolder(SaveCandidate candidate)
        {
            // Returns whether a folder was chosen. `EnsureTargetFolders` stops the save on
            // `false`.
            using (ProjectFolderPickerForm picker = new ProjectFolderPickerForm(_api, candidate.Node.FileName))
            {
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                candidate.TargetProjectId = picker.SelectedProjectId;
                candidate.TargetFolderId = picker.SelectedFolderId;
                candidate.TargetPdmPath = DescribeTarget(picker.SelectedProjectId, picker.SelectedFolderId);

                RefreshRow(candidate);
                return true;
            }
        }

        /// <summary>
        /// Blocks the UI thread on two API calls: the whole project list, searched for the id, and
        /// the folder itself. A missing project or folder shows as "?". Any error gives a neutral
        /// "папка выбрана" label instead of failing the pick.
        /// </summary>
        private string DescribeTarget(Guid projectId, Guid folderId)
        {
            try
            {
                ProjectDto project = _api.GetProjectsAsync().GetAwaiter().GetResult()
                    .FirstOrDefault(p => p.Id == projectId);
                FolderDto folder = _api.GetFolderAsync(folderId).GetAwaiter().GetResult();
                return (project?.Name ?? "?") + " / " + (folder?.Name ?? "?");
            }
            catch (Exception ex)
            {
                Logger.LogException("SaveToPdmForm: не удалось описать выбранную папку", ex);
                return "папка выбрана";
            }
        }

        // ------------------------------------------------------------------
        //  Быстрые кнопки выбора
        // ------------------------------------------------------------------

        private void SelectChanged()
        {
            // Root and virtual rows keep their ticks. Every other row is ticked if it is new or
            // marked dirty and unticked otherwise. A null dirty state counts as not dirty.
            foreach (SaveCandidate c in _candidates)
            {
                if (c.Node.IsVirtual)
                {
                    continue;
                }
                if (c.IsRoot)
                {
                    continue;
                }
                c.Selected = c.IsNew || (c.Node.IsDirty == true);
            }
            RefreshAllCheckboxes();
        }

        private void SelectNone()
        {
            // Virtual rows are reset here as well, even though their checkbox cells are read-only.
            foreach (SaveCandidate c in _candidates)
            {
                if (c.IsRoot) continue;
                c.Selected = false;
            }
            RefreshAllCheckboxes();
        }

        /// <summary>Галочки рисуются по кандидату, который знает про отметку.</summary>
        private void RefreshAllCheckboxes()
        {
            // Cells are rewritten from the candidates under the suppression flag, so the writes do
            // not spread to the highlighted selection.
            _bulkCheckInProgress = true;
            try
            {
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    SaveCandidate c = row.Tag as SaveCandidate;
                    if (c != null)
                    {
                        row.Cells[ColSelect].Value = c.Selected;
                    }
                }
            }
            finally
            {
                _bulkCheckInProgress = false;
            }
            UpdateStatusLine();
        }

        // ------------------------------------------------------------------
        //  Вспомогательное
        // ------------------------------------------------------------------

        private static string DescribeError(Exception ex)
        {
            // API errors carry a detail message meant for display. Any other exception falls back
            // to its own message.
            ApiException apiEx = ex as ApiException;
            return apiEx != null ? apiEx.DetailMessage : ex.Message;
        }

        /// <summary>
        /// Builds one summary box: the success count, then skipped groups in full, then failures
        /// capped at `MaxReportLines`. For example, 20 failures show 15 lines and "...и ещё 5". Any
        /// failure switches the icon to a warning.
        /// </summary>
        private static void ReportBulk(string title, int done, int total, List<string> failed, List<string> skipped)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("{0}: {1} из {2}", title, done, total));
            if (skipped != null && skipped.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Пропущено:");
                foreach (string s in skipped)
                {
                    sb.AppendLine("  " + s);
                }
            }
            if (failed.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format("Не удалось ({0}):", failed.Count));
                foreach (string f in failed.Take(MaxReportLines))
                {
                    sb.AppendLine("  " + f);
                }
                if (failed.Count > MaxReportLines)
                {
                    sb.AppendLine(string.Format("  ...и ещё {0} — подробности в журнале аддина", failed.Count - MaxReportLines));
                }
            }
            MessageBox.Show(sb.ToString(), "PDM",
                MessageBoxButtons.OK, failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// This one cap is shared by `Join` and `ReportBulk`, so every list in a message box is cut
        /// at the same length.
        /// </summary>
        private const int MaxReportLines = 15;

        // ------------------------------------------------------------------
        //  Сохранение
        // ------------------------------------------------------------------

        private async System.Threading.Tasks.Task OnSaveClickAsync()
        {
            // Each check below can cancel the save, and the order matters. Name conflicts and
            // foreign locks are checked before anything changes. New children may add ticks, so
            // the selection is taken again and re-checked for conflicts. Check-out and the
            // overwrite warning come next, and folder dialogs come last.
            List<SaveCandidate> selected = _candidates.Where(c => c.Selected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Не отмечено ни одного объекта", "PDM");
                return;
            }

            // A conflict always returns `false` after the user handles it, so the user must press
            // Save again once the list reflects the fix.
            if (!await EnsureNoNameConflictsAsync(selected).ConfigureAwait(true))
            {
                return;
            }
            if (!EnsureNoForeignLocks(selected))
            {
                return;
            }
            if (!EnsureNewChildrenSelected(selected))
            {
                return;
            }
            selected = _candidates.Where(c => c.Selected).ToList();
            if (!await EnsureNoNameConflictsAsync(selected).ConfigureAwait(true))
            {
                return;
            }
            if (!EnsureCheckedOut(selected))
            {
                return;
            }
            if (!EnsureLinkedNotOverwritten(selected))
            {
                return;
            }
            if (!EnsureTargetFolders(selected))
            {
                return;
            }

            // The final list is read again from the candidates because the checks above may have
            // ticked more rows.
            SelectedCandidates = _candidates.Where(c => c.Selected).ToList();
            // A single options instance, or null, is shared by every saved candidate, so the
            // derivative choice applies to all of them equally.
            DerivativeOptions derivatives = BuildDerivativeOptions();
            foreach (SaveCandidate c in SelectedCandidates)
            {
                c.Derivatives = derivatives;
            }
            Comment = _commentBox.Text;
            CheckinAfterSave = _checkinBox.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Имя, занятое другим объектом в PDM, нельзя принимать молча: сохранение обновило бы
        /// чужой объект. Конфликты разбираются по одному.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureNoNameConflictsAsync(List<SaveCandidate> selected)
        {
            // Only the first conflicting row is handled per click. `more` tells the user how many
            // remain to be handled from the row menu.
            List<SaveCandidate> conflicts = selected.Where(c => c.HasNameConflict).ToList();
            if (conflicts.Count == 0)
            {
                return true;
            }

            SaveCandidate c = conflicts[0];
            string more = conflicts.Count > 1
                ? string.Format("\n\nВсего строк с занятым именем: {0}. ", conflicts.Count)
                  + "Остальные разберите так же — через правую кнопку на строке."
                : "";

            // No PDM object behind the conflict means two rows in this list share a name. Only
            // renaming can settle that.
            if (c.NameTakenBy == null)
            {
                MessageBox.Show("Имя «" + c.Node.FileName + "» встречается в списке дважды: это два"
                    + " разных файла на диске с одинаковым именем. В PDM оба существовать не смогут —"
                    + " имена файлов уникальны во всём хранилище.\n\n"
                    + "Переименуйте один из них (правая кнопка на строке → «Переименовать файл"
                    + " перед сохранением»)." + more,
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Yes links the file, No opens the existing card, and Cancel returns to the list. In
            // every case `false` is returned, so the save needs another click.
            if (c.CanLinkToExisting)
            {
                DialogResult ans = MessageBox.Show("Имя «" + c.Node.FileName + "» уже занято в PDM: "
                    + c.NameConflictText + ".\n\n"
                    + "Похоже, это один и тот же объект: он уже есть в PDM, а на вашем диске лежит"
                    + " копия, которая через PDM не скачивалась.\n\n"
                    + "Да — связать: аддин запомнит, что ваш файл и есть этот объект PDM"
                    + " (файл не скачивается, за совпадение отвечаете вы)\n"
                    + "Нет — открыть карточку имеющегося объекта и посмотреть, что это\n"
                    + "Отмена — вернуться к списку\n\n"
                    + "Ещё два выхода — в контекстном меню строки: «Заменить файлом из PDM» (скачать"
                    + " настоящий файл и переключить на него ссылку сборки) и «Переименовать» (если"
                    + " это всё-таки РАЗНЫЕ объекты)." + more,
                    "PDM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (ans == DialogResult.Yes)
                {
                    await LinkCandidateAsync(c, false).ConfigureAwait(true);
                }
                else if (ans == DialogResult.No)
                {
                    ShowExistingCard(c);
                }
                return false;
            }

            // Here the name belongs to an object that cannot be linked. Yes opens its card, No
            // starts a rename, and either way the save stops.
            DialogResult choice = MessageBox.Show("Имя «" + c.Node.FileName + "» уже занято в PDM: "
                + c.NameConflictText + ".\n\n"
                + "Имена файлов в PDM уникальны во всём хранилище (регистр не различается, расширение"
                + " учитывается) — иначе аддин разложил бы два разных объекта по одному пути в рабочей"
                + " папке, и сборка открылась бы не с той геометрией.\n\n"
                + "Да — открыть карточку имеющегося файла (возможно, это тот же самый объект, и"
                + " сохранять его надо новой версией, а не заводить заново)\n"
                + "Нет — переименовать локальный файл перед сохранением\n"
                + "Отмена — вернуться к списку" + more,
                "PDM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (choice == DialogResult.Yes)
            {
                ShowExistingCard(c);
            }
            else if (choice == DialogResult.No)
            {
                await RenameLocalFileAsync(c).ConfigureAwait(true);
            }
            return false;
        }

        private bool EnsureNoForeignLocks(List<SaveCandidate> selected)
        {
            // `LockedByOther` compares the lock owner with the current user id. The listed names
            // come from `PdmInfo`, which such rows are expected to have.
            List<SaveCandidate> blocked = selected.Where(c => c.LockedByOther(_api.CurrentUserId)).ToList();
            if (blocked.Count == 0)
            {
                return true;
            }
            MessageBox.Show("Эти объекты заблокированы другими пользователями —"
                + " снимите с них отметку или дождитесь check-in:\n\n"
                + Join(blocked.Select(c => c.Node.FileName + " — " + c.PdmInfo.LockedByUsername)),
                "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Файлы, связанные с объектами PDM вручную, сохранение перезапишет локальными версиями.
        /// Спрашиваем один раз на всю группу.
        /// </summary>
        private bool EnsureLinkedNotOverwritten(List<SaveCandidate> selected)
        {
            // Manually linked files were never downloaded, so saving makes the local copy the
            // newest PDM version. One confirmation covers all of them.
            List<SaveCandidate> linked = selected.Where(c => c.LinkedWithoutDownload).ToList();
            if (linked.Count == 0)
            {
                return true;
            }
            DialogResult confirm = MessageBox.Show(
                "Эти объекты связаны вручную: их файлы на диске из PDM не скачивались, и совпадение"
                + " содержимого никто не проверял.\n\n"
                + Join(linked.Select(c => c.Node.FileName))
                + "\n\nСохранение создаст в PDM новые версии ИЗ ВАШИХ ЛОКАЛЬНЫХ ФАЙЛОВ — то, что"
                + " лежит в PDM сейчас, станет предыдущей версией.\n\nПродолжить?",
                "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            return confirm == DialogResult.Yes;
        }

        /// <summary>
        /// Новые дочерние объекты отмеченных сборок и чертежей тоже нужно сохранить, иначе
        /// состав родителя не на что записать. Предлагаем отметить забытые.
        /// </summary>
        private bool EnsureNewChildrenSelected(List<SaveCandidate> selected)
        {
            // Candidates are indexed by their node key so a parent's child keys can be resolved. A
            // repeated key keeps the last candidate.
            Dictionary<string, SaveCandidate> index = new Dictionary<string, SaveCandidate>(StringComparer.OrdinalIgnoreCase);
            foreach (SaveCandidate c in _candidates)
            {
                index[DependencyNodes.NodeKey(c.Node)] = c;
            }

            List<SaveCandidate> forgotten = new List<SaveCandidate>();
            // Only direct children of ticked parents are examined. A forgotten child that has new
            // children of its own does not pull them in during this pass.
            foreach (SaveCandidate parent in selected)
            {
                foreach (string childKey in parent.Node.ChildKeys)
                {
                    SaveCandidate child;
                    if (index.TryGetValue(childKey, out child) && !child.Node.IsVirtual && child.IsNew && !child.Selected && !forgotten.Contains(child))
                    {
                        forgotten.Add(child);
                    }
                }
            }
            if (forgotten.Count == 0)
            {
                return true;
            }

            DialogResult choice = MessageBox.Show(
                "Эти объекты ещё не существуют в PDM, но входят в состав сохраняемых:\n\n"
                + Join(forgotten.Select(c => c.Node.FileName))
                + "\n\nБез них сохранение родительской сборки/чертежа будет отклонено — связь состава"
                + " не на что записать.\n\nОтметить их к сохранению тоже?",
                "PDM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel stops the save, No continues with the selection as it is, and Yes ticks the
            // forgotten children and redraws the checkboxes.
            if (choice == DialogResult.Cancel)
            {
                return false;
            }
            if (choice == DialogResult.No)
            {
                return true;
            }

            foreach (SaveCandidate c in forgotten)
            {
                c.Selected = true;
            }
            RefreshAllCheckboxes();
            return true;
        }

        private bool EnsureCheckedOut(List<SaveCandidate> selected)
        {
            // These are existing rows that nobody holds locked. New objects need no check-out, and
            // foreign locks were already rejected by `EnsureNoForeignLocks`.
            List<SaveCandidate> notLocked = selected.Where(c => !c.IsNew && c.PdmInfo != null && !c.PdmInfo.Locked).ToList();
            if (notLocked.Count == 0)
            {
                return true;
            }

            DialogResult answer = MessageBox.Show("Эти объекты не в check-out — без него PDM не примет"
                + " новую версию:\n\n"
                + Join(notLocked.Select(c => c.Node.FileName))
                + "\n\nВыполнить check-out сейчас?",
                "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return false;
            }

            List<string> failed = new List<string>();
            int done = 0;
            SetBusy(true, string.Format("Check-out: 0 из {0}...", notLocked.Count));
            try
            {
                // Each check-out blocks on the UI thread. `done` counts attempts for the progress
                // text, not successes, and failures are collected for one report.
                foreach (SaveCandidate c in notLocked)
                {
                    done++;
                    _statusLabel.Text = string.Format("Check-out: {0} из {1} — {2}", done, notLocked.Count, c.Node.FileName);
                    Application.DoEvents();
                    try
                    {
                        _api.CheckoutFilesAsync(new List<Guid> { c.PdmInfo.FileId }, "Check-out перед сохранением в PDM").GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        failed.Add(c.Node.FileName + ": " + DescribeError(ex));
                        Logger.LogException("SaveToPdmForm: check-out перед сохранением " + c.Node.FileName, ex);
                    }
                }
                try
                {
                    // The rows are re-read in one batch so their lock state is current before the
                    // save. If the response repeats an id, `ToDictionary` throws, and that is
                    // logged like any other read failure.
                    List<Guid> ids = notLocked.Select(c => c.PdmInfo.FileId).Distinct().ToList();
                    List<FileBatchInfoDto> info = _api.GetFilesBatchInfoAsync(ids).GetAwaiter().GetResult();
                    Dictionary<Guid, FileBatchInfoDto> byId = info.ToDictionary(i => i.FileId);
                    foreach (SaveCandidate c in notLocked)
                    {
                        FileBatchInfoDto fresh;
                        if (byId.TryGetValue(c.PdmInfo.FileId, out fresh))
                        {
                            c.PdmInfo = fresh;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("SaveToPdmForm: не удалось перечитать состояние после check-out", ex);
                }
            }
            finally
            {
                SetBusy(false, null);
            }
            foreach (SaveCandidate c in notLocked)
            {
                RefreshRow(c);
            }

            // Any failed check-out stops the save. Rows that did get locked stay locked.
            if (failed.Count > 0)
            {
                MessageBox.Show("Не удалось выполнить check-out:\n\n" + Join(failed)
                    + "\n\nСнимите отметку с этих объектов или устраните причину"
                    + " (check-out разрешён только для статуса in_progress).",
                    "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private bool EnsureTargetFolders(List<SaveCandidate> selected)
        {
            List<SaveCandidate> missing = selected.Where(c => c.NeedsTargetFolder).ToList();
            if (missing.Count == 0)
            {
                return true;
            }

            // With several missing folders, the user may choose one dialog per file or go back and
            // assign a group folder.
            if (missing.Count > 1)
            {
                DialogResult ans = MessageBox.Show(string.Format(
                    "Папка в PDM не выбрана у {0} объект(ов) — сейчас откроется ", missing.Count)
                    + "по одному диалогу на каждый.\n\n"
                    + "Да — выбирать папку каждому по очереди\n"
                    + "Отмена — вернуться к списку и назначить папку сразу всем "
                    + "(кнопка «Папка всем новым...» или выделение строк с Shift/Ctrl и «Папка в PDM...»)",
                    "PDM", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (ans != DialogResult.OK)
                {
                    return false;
                }
            }
            // Folders are picked in list order. Cancelling any picker stops the save, but folders
            // chosen so far stay set on their rows.
            foreach (SaveCandidate c in missing)
            {
                if (!ChooseFolder(c))
                {
                    MessageBox.Show("Для файла \"" + c.Node.FileName + "\" не выбрана папка PDM — сохранение отменено.", "PDM");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// At most `MaxReportLines` lines are kept, followed by a count of the rest. For example,
        /// 18 names show 15 and "...и ещё 3". Nothing is added when there are 15 or fewer.
        /// </summary>
        private static string Join(IEnumerable<string> lines)
        {
            List<string> list = lines.ToList();
            string text = string.Join("\n", list.Take(MaxReportLines));
            return list.Count <= MaxReportLines ? text : text + string.Format("\n...и ещё {0}", list.Count - MaxReportLines);
        }

        /// <summary>
        /// Shows the caller's title followed by the API detail message, or the plain exception
        /// message for other errors, in an error box.
        /// </summary>
        private static void ShowApiError(string title, Exception ex)
        {
            ApiException apiEx = ex as ApiException;
            MessageBox.Show(apiEx != null ? title + ":\n" + apiEx.DetailMessage : title + ":\n" + ex.Message,
                "PDM", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
