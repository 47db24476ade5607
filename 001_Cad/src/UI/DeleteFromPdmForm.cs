/*
 * Builds a deletion plan on the server for the requested files in a mode ("object" or
 * "last_version"), shows it as a grid, and performs the deletion with the same roots and mode.
 * Loading the form triggers ReloadAsync, which fetches the plan for the current _roots and renders
 * it through FillGrid, ApplyRowStyle and UpdateStatusLine. Ticking or unticking a requested row
 * edits _roots and fetches the plan again, and a request counter discards replies that arrive
 * late. DeleteAsync asks for confirmation, sends the batch, clears local cached copies of deleted
 * files, and closes with OK so that Run returns the result.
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
    /// Окно удаления объекта или последней версии.
    ///
    /// Перед удалением показывается ровно тот список объектов и версий, которые будут удалены.
    /// Запрошенный объект изначально отмечен; отметку можно снять только у запрошенных объектов,
    /// зависимые удаляются вместе с ними. Каждый флажок пересчитывает план на сервере: он один и тот же
    /// при удалении и просмотре того, что будет удалено. Препятствия перечисляются в столбце «Препятствия».
    /// </summary>
    public class DeleteFromPdmForm : Form
    {
        /// <summary>
        /// Shared by plan requests, the delete call and the object card opened from the context
        /// menu.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// May be null; local copies are then simply not removed after deletion.
        /// </summary>
        private readonly LocalWorkspace _workspace;
        private readonly Action<FileDto, Guid, Guid> _openFileCallback;
        private readonly PdmService _pdmService;
        /// <summary>
        /// Passed unchanged to both the plan and the delete call; the UI tells apart only
        /// "last_version", and every other value gets the object-deletion texts.
        /// </summary>
        private readonly string _mode;
        /// <summary>
        /// Requested file ids sent to the server; starts with the single root and grows or shrinks
        /// only through checkboxes on requested rows.
        /// </summary>
        private readonly List<Guid> _roots = new List<Guid>();
        private readonly string _rootName;
        /// <summary>
        /// Last applied plan; null before the first reply, after a failed request, or when no root
        /// is ticked.
        /// </summary>
        private DeletePlanDto _plan;
        private int _planRequest; // номер последнего запроса плана: ответ на более ранний не применяется
        /// <summary>
        /// Kept so that the previous context menu can be disposed when a new one is built and when
        /// the form is disposed.
        /// </summary>
        private ContextMenuStrip _rowMenu;

        private Label _titleLabel;
        private Label _hintLabel;
        private DataGridView _grid;
        private Label _statusLabel;
        private Button _deleteButton;

        /// <summary>
        /// Indices must match the order in which BuildGrid adds columns and the order of values
        /// passed to Rows.Add in FillGrid.
        /// </summary>
        private const int ColSelect = 0, ColName = 1, ColAction = 2, ColPath = 3, ColStatus = 4,
                          ColLock = 5, ColReason = 6, ColBlockers = 7;

        /// <summary>Результат удаления, заполняется при успешном удалении.</summary>
        public DeleteBatchResultDto Result { get; private set; }

        public DeleteFromPdmForm(ApiClient api, PdmService pdmService,
                                 LocalWorkspace workspace, Guid rootFileId, string rootName, string mode,
                                 Action<FileDto, Guid, Guid> openFileCallback = null)
        {
            _api = api;
            _pdmService = pdmService;
            _workspace = workspace;
            // A null or empty mode becomes "object", so whole-object deletion is the default.
            _mode = string.IsNullOrEmpty(mode) ? "object" : mode;
            _rootName = rootName;
            _openFileCallback = openFileCallback;
            _roots.Add(rootFileId);
            BuildUi();
            // The first plan is requested only when the form loads, so the grid starts empty and
            // the delete button starts disabled.
            Load += async (s, e) => await ReloadAsync();
            Disposed += delegate { _rowMenu?.Dispose(); };
        }

        private void BuildUi()
        {
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = _mode == "last_version"
                ? "Удалить последнюю версию"
                : "Удалить объект из PDM";
            Width = 1120;
            Height = 640;
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);
            MinimumSize = new Size(880, 460);

            _titleLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(10, 6, 0, 0),
                Text = "Считаем, что придётся удалить...",
                Font = new Font(FontFamily.GenericSansSerif, 9F, FontStyle.Bold)
            };

            _hintLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 54,
                Padding = new Padding(10, 2, 10, 0),
                ForeColor = Color.DimGray,
                Text = _mode == "last_version"
                    ? "Удаляется только последняя версия — объект остаётся в PDM, текущей станет предыдущая версия. "
                      + "Если версия единственная, будет удалён сам объект.\n"
                      + "Строки без галочки-переключателя удаляются обязательно: в их сохранённом составе лежит удаляемая версия."
                    : "Удаляется объект со всеми версиями и историей. Сборки, в состав которых он входит, "
                      + "тоже удаляются — иначе они остались бы без компонента и перестали открываться.\n"
                      + "Чтобы список стал короче, снимите отметку с исходного объекта."
            };

            _grid = BuildGrid();

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 5, 10, 0)
            };
            var cancel = new Button { Text = "Отмена", Width = 120, Height = 28 };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Stays disabled until a plan arrives whose Allowed flag is set and which has at least
            // one row.
            _deleteButton = new Button { Text = "Удалить безвозвратно", Width = 190, Height = 28, Enabled = false };
            _deleteButton.Click += async delegate { await DeleteAsync(); };
            panel.Controls.Add(cancel);
            panel.Controls.Add(_deleteButton);

            _statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                Padding = new Padding(10, 4, 0, 0)
            };

            // WinForms docks controls in reverse order of addition: the fill grid, added first,
            // gets the space left over, and the title, added last, ends up above the hint.
            Controls.Add(_grid);
            Controls.Add(panel);
            Controls.Add(_statusLabel);
            Controls.Add(_hintLabel);
            Controls.Add(_titleLabel);
        }

        private DataGridView BuildGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false
            };
            grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                HeaderText = "Удалить", FillWeight = 45F, Resizable = DataGridViewTriState.True
            });
            AddTextColumn(grid, "Объект", 150);
            AddTextColumn(grid, "Что будет удалено", 140);
            AddTextColumn(grid, "Расположение в PDM", 160);
            AddTextColumn(grid, "Статус", 80);
            AddTextColumn(grid, "Блокировка", 100);
            AddTextColumn(grid, "Почему в списке", 150);
            AddTextColumn(grid, "Препятствия", 200);

            // Every column except the checkbox is read-only; dependent rows also get a read-only
            // checkbox in FillGrid.
            for (int i = ColName; i <= ColBlockers; i++)
            {
                grid.Columns[i].ReadOnly = true;
            }

            // A checkbox edit normally commits only when the cell loses focus; committing at once
            // makes CellValueChanged fire on the click itself.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += Grid_CellValueChanged;
            grid.CellMouseDown += Grid_CellMouseDown;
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

        // ---------------------------------------------------------------------------
        // План удаления — один и тот же для просмотра и для удаления
        // ---------------------------------------------------------------------------

        private async Task ReloadAsync()
        {
            // Each request takes a new number. For example, two quick toggles start requests 3 and
            // 4; if reply 3 arrives after request 4 has begun, 3 != 4 and the older reply is
            // dropped.
            int request = ++_planRequest;
            _deleteButton.Enabled = false;
            _statusLabel.Text = "Запрашиваем план удаления...";

            // The server is not called with an empty root list; the grid is cleared and the button
            // stays disabled.
            if (_roots.Count == 0)
            {
                // Снят последний переключатель — удалять нечего, план не пересобирается.
                _plan = null;
                _grid.Rows.Clear();
                _titleLabel.Text = "Не отмечено ни одного объекта";
                _statusLabel.Text = "Отметьте объект в списке или закройте окно.";
                return;
            }

            try
            {
                // Sends a snapshot, so toggles made during the await change _roots but not the
                // list already handed to this request.
                var roots = new List<Guid>(_roots);
                // ConfigureAwait(true) resumes on the UI thread, which the grid and label updates
                // that follow require.
                var plan = await _api.GetDeletePlanAsync(roots, _mode).ConfigureAwait(true);
                if (request != _planRequest) return;
                _plan = plan;
            }
            catch (Exception ex)
            {
                // A failure of a request that has already been replaced is ignored, so it cannot
                // wipe a newer plan.
                if (request != _planRequest) return;
                _plan = null;
                _grid.Rows.Clear();
                _statusLabel.Text = "Не удалось построить план: " + Describe(ex);
                Logger.LogException("DeleteFromPdmForm: план удаления не построен", ex);
                return;
            }

            FillGrid();
        }

        private void FillGrid()
        {
            _grid.Rows.Clear();
            if (_plan == null)
            {
                return;
            }

            foreach (var item in _plan.Items)
            {
                // Requested rows are ticked only while their id is still in _roots; dependent rows
                // always show as ticked because they are deleted whenever their root is.
                int idx = _grid.Rows.Add(
                    item.Requested ? _roots.Contains(item.FileId) : true, // переключатель
                    item.Name,
                    item.ActionText,
                    item.PdmPath,
                    StatusText(item.Status),
                    item.Locked ? (item.LockedByUsername ?? "да") : "нет",
                    item.ReasonText,
                    item.BlockersText);
                DataGridViewRow row = _grid.Rows[idx];
                // Tag links the row to its plan item; both grid event handlers read it back from
                // here.
                row.Tag = item;
                if (!item.Requested)
                {
                    // Зависимый объект не отключается вручную: снимается только запрошенный.
                    row.Cells[ColSelect].ReadOnly = true;
                }
                // Colouring is derived from each item, so rebuilding the grid after a new plan
                // recolours every row.
                ApplyRowStyle(row, item);
            }

            _titleLabel.Text = _mode == "last_version"
                ? string.Format("Удаление последней версии: {0}   —   всего строк: {1}", _rootName, _plan.Items.Count)
                : string.Format("Удаление объекта: {0}   —   всего строк: {1}", _rootName, _plan.Items.Count);
            UpdateStatusLine();
            // Items.Count > 0 keeps the button disabled for an allowed but empty plan.
            _deleteButton.Enabled = _plan.Allowed && _plan.Items.Count > 0;
        }

        /// <summary>
        /// Строки красятся так, чтобы запрет был виден до вызова «Удалить».
        /// Красный — удаление запрещено; обычный — допустимо.
        /// </summary>
        private static void ApplyRowStyle(DataGridViewRow row, DeletePlanItemDto item)
        {
            // Blocked rows get white text on firebrick whether or not they were requested.
            if (!item.CanDelete)
            {
                row.DefaultCellStyle.ForeColor = Color.White;
                row.DefaultCellStyle.BackColor = Color.Firebrick;
                return;
            }
            row.DefaultCellStyle.BackColor = Color.White;
            // Allowed rows have a white background; dependent rows are set apart by dark orange
            // text.
            row.DefaultCellStyle.ForeColor = item.Requested ? Color.Black : Color.DarkOrange;
        }

        private void UpdateStatusLine()
        {
            if (_plan == null)
            {
                return;
            }
            // Counts come from the plan itself, not from the number of grid rows.
            string head = string.Format("объектов целиком: {0}   |   версий: {1}",
                _plan.ObjectCount, _plan.VersionCount);
            // Blocked rows take precedence: if BlockedCount > 0, the truncation message is not
            // shown even when Truncated is set.
            if (_plan.BlockedCount > 0)
            {
                _statusLabel.ForeColor = Color.Firebrick;
                _statusLabel.Text = head
                    + string.Format("   |   УДАЛЕНИЕ ЗАПРЕЩЕНО: недоступных строк {0} ", _plan.BlockedCount)
                    + "(операция выполняется целиком или не выполняется вовсе)";
            }
            else if (_plan.Truncated)
            {
                _statusLabel.ForeColor = Color.Firebrick;
                // Replaces the whole line, including the object and version counts.
                _statusLabel.Text = "Зависимых объектов слишком много для одной операции — удаляйте частями, начиная со сборок верхнего уровня.";
            }
            else
            {
                _statusLabel.ForeColor = SystemColors.ControlText;
                _statusLabel.Text = head + "   |   препятствий нет";
            }
            // Appended after whichever branch ran, so it can follow the blocked, truncated or
            // clean message.
            if (_plan.MissingFileIds != null && _plan.MissingFileIds.Count > 0)
            {
                _statusLabel.Text += string.Format("   |   уже нет в PDM: {0}", _plan.MissingFileIds.Count);
            }
        }

        private static string StatusText(string status)
        {
            // Unknown codes, including null, are shown as they come from the server.
            switch (status)
            {
                case "in_progress": return "В работе";
                case "review": return "На согласовании";
                case "released": return "Утверждён";
                default: return status;
            }
        }

        private async void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores the header row (index -1) and every column except the checkbox.
            if (e.RowIndex < 0 || e.ColumnIndex != ColSelect)
            {
                return;
            }
            var item = _grid.Rows[e.RowIndex].Tag as DeletePlanItemDto;
            // Rows that have no plan item in Tag yet are skipped; Tag is set only after Rows.Add
            // has returned.
            if (item == null)
            {
                return;
            }
            // Зависимый объект не открепляется: снимается только запрошенный. У зависимых стоит
            // ReadOnly, но переключатель читается обратно из строки — на всякий случай.
            if (!item.Requested)
            {
                return;
            }

            // A null cell value counts as unticked, so the item is removed from _roots.
            if (Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells[ColSelect].Value ?? false))
            {
                // The Contains check stops a repeated tick from adding the same id to _roots
                // twice.
                if (!_roots.Contains(item.FileId))
                {
                    _roots.Add(item.FileId);
                }
            }
            else
            {
                _roots.Remove(item.FileId);
            }
            await Task.Yield(); // таблицу перестраиваем после фиксации флажка, не внутри неё
            await ReloadAsync();
        }

        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only right-clicks on data rows open the menu; left-clicks keep the default grid
            // behaviour.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0)
            {
                return;
            }
            var item = _grid.Rows[e.RowIndex].Tag as DeletePlanItemDto;
            if (item == null)
            {
                return;
            }
            // Selects the clicked row, so the menu clearly refers to that row.
            _grid.ClearSelection();
            _grid.Rows[e.RowIndex].Selected = true;

            // A fresh menu is built for each click because its handlers capture this row's item.
            _rowMenu?.Dispose();
            var menu = _rowMenu = new ContextMenuStrip();
            var card = new ToolStripMenuItem("Информация об объекте", null,
                delegate { ShowCard(item); });
            // The card needs a project id, so items without one get a disabled menu entry.
            card.Enabled = item.ProjectId.HasValue;
            menu.Items.Add(card);
            // The explanation entry is added only when the server listed blockers for the row.
            if (item.Blockers != null && item.Blockers.Count > 0)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Почему нельзя удалить...", null, delegate
                {
                    MessageBox.Show(item.Name + ":\n\n" + string.Join("\n\n", item.Blockers.ConvertAll(
                        delegate(DeletePlanBlockerDto b) { return "• " + b.Message; })),
                        "PDM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            }
            menu.Show(_grid, e.Location);
        }

        /// <summary>Карточка объекта открывается из списка удаления.</summary>
        private void ShowCard(DeletePlanItemDto item)
        {
            // ShowCard is only reachable from the enabled menu entry, so ProjectId has a value
            // there and the Guid.Empty fallback is not used on that path.
            using (var form = new FileDetailsForm(_api, _pdmService, _openFileCallback,
                item.FileId, item.ProjectId ?? Guid.Empty, null))
            {
                form.ShowDialog(this);
            }
        }

        // ---------------------------------------------------------------------------
        // Подтверждение и удаление
        // ---------------------------------------------------------------------------

        private async Task DeleteAsync()
        {
            // The same conditions that gate the button are checked again, since a plan reload can
            // run while the click is being handled.
            if (_plan == null || !_plan.Allowed || _roots.Count == 0)
            {
                return;
            }

            // In object mode the message gives only the object count; version counts appear only
            // for "last_version".
            string what = _mode == "last_version"
                ? string.Format("Будет удалено: объектов целиком {0}, версий {1}.", _plan.ObjectCount, _plan.VersionCount)
                : string.Format("Будет удалено объектов: {0}.", _plan.ObjectCount);
            var answer = MessageBox.Show(
                what + "\n\nДействие НЕОБРАТИМО: восстановить удалённые версии и историю нечем.\n\nПродолжить?",
                "PDM", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            _deleteButton.Enabled = false;
            _statusLabel.Text = "Удаляем...";
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // Deletes exactly the roots whose plan is displayed; the server builds the set
                // from the same roots and mode as GetDeletePlanAsync.
                var roots = new List<Guid>(_roots);
                Result = await _api.DeleteBatchAsync(roots, _mode).ConfigureAwait(true);
            }
            catch (ApiException ex)
            {
                // Сервер отклонил удаление целиком: если он вернул актуальный план,
                // таблица перестраивается по нему.
                var fresh = _api.ReadDetailField<DeletePlanDto>(ex, "plan");
                if (fresh != null)
                {
                    _plan = fresh;
                    FillGrid();
                }
                MessageBox.Show("Удаление отклонено:\n" + ex.DetailMessage, "PDM",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // After a refusal the button follows whichever plan is now shown, so a refreshed
                // plan that forbids deletion keeps it disabled.
                _deleteButton.Enabled = _plan != null && _plan.Allowed;
                return;
            }
            catch (Exception ex)
            {
                Logger.LogException("DeleteFromPdmForm: удаление не удалось", ex);
                MessageBox.Show("Не удалось удалить: " + Describe(ex), "PDM",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Other failures, such as network errors, re-enable the button without checking
                // the plan, so the same deletion can simply be retried.
                _deleteButton.Enabled = true;
                return;
            }
            finally
            {
                // Runs on every path, including the early returns from the catch blocks, so the
                // wait cursor is always reset.
                Cursor.Current = Cursors.Default;
            }

            // Локальный кэш удалённых объектов чистится, чтобы «Открыть» не схватился за
            // устаревший файл из кэша и не вернул объект, которого в PDM больше нет.
            if (_workspace != null && Result != null && Result.Items != null)
            {
                // Each item reported as deleted is removed, whether the whole object or only its
                // last version was deleted.
                foreach (var item in Result.Items)
                {
                    try
                    {
                        _workspace.RemoveByFileId(item.FileId);
                    }
                    catch (Exception ex)
                    {
                        // Неудачная очистка локальной копии не прерывает завершение удаления.
                        Logger.LogException("DeleteFromPdmForm: не удалось убрать локальную копию", ex);
                    }
                }
            }

            MessageBox.Show(BuildSummary(Result), "PDM",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult to OK is what makes Run return Result instead of null.
            DialogResult = DialogResult.OK;
            Close();
        }

        private static string BuildSummary(DeleteBatchResultDto result)
        {
            // A successful call that returned no body still produces a summary.
            if (result == null)
            {
                return "Удаление завершено.";
            }
            var lines = new List<string>();
            if (result.DeletedObjects > 0)
            {
                lines.Add(string.Format("Удалено объектов: {0}", result.DeletedObjects));
            }
            if (result.DeletedVersions > 0)
            {
                lines.Add(string.Format("Удалено версий: {0}", result.DeletedVersions));
            }
            // The empty line always separates the totals from the per-item list, even when both
            // totals are zero.
            lines.Add("");
            foreach (var item in result.Items ?? new List<DeleteResultItemDto>())
            {
                // The "+" applies only to the version branch of the conditional. For example,
                // version 5 deleted with CurrentVersionNumber 4 gives "• Name — удалена версия 5,
                // текущей стала 4", while a whole deleted object never gets that suffix.
                lines.Add(item.DeletedObject
                    ? string.Format("• {0} — удалён целиком", item.Name)
                    : string.Format("• {0} — удалена версия {1}", item.Name, item.DeletedVersionNumber)
                      + (item.CurrentVersionNumber.HasValue
                          ? string.Format(", текущей стала {0}", item.CurrentVersionNumber)
                          : ""));
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static string Describe(Exception ex)
        {
            var api = ex as ApiException;
            // API errors show the server's detail message; any other exception shows its own
            // Message.
            return api != null ? api.DetailMessage : ex.Message;
        }

        /// <summary>
        /// Показать окно удаления. Возвращает результат или null, если пользователь закрыл окно без
        /// удаления. <paramref name="owner"/> — окно-владелец.
        /// </summary>
        public static DeleteBatchResultDto Run(ApiClient api, PdmService pdmService,
                                               LocalWorkspace workspace, Guid fileId, string fileName,
                                               string mode,
                                               Action<FileDto, Guid, Guid> openFileCallback = null,
                                               IWin32Window owner = null)
        {
            using (var form = new DeleteFromPdmForm(api, pdmService, workspace, fileId, fileName, mode,
                openFileCallback))
            {
                // Without an owner, ShowDialog uses the active window, and DialogOwner.Attach may
                // then assign the host's main window as owner.
                var answer = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                // Cancel, the window's close button and every failed deletion all end in null; the
                // form is disposed after Result has been read.
                return answer == DialogResult.OK ? form.Result : null;
            }
        }
    }
}
