/*
 * Shows the components of the active CAD assembly in a checklist and checks out the ticked ones
 * through the PDM API. Initialize must run before either button is used, because the refresh path
 * dereferences the CAD host and workspace. RefreshAsync loads the tree for the document's PDM
 * entry and fills the list and _currentItems together. CheckoutSelectedAsync maps ticked rows back
 * to those items, checks each one out separately, shows a summary and refreshes. Awaits use
 * ConfigureAwait(false), so every UI update afterwards goes through UiInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    /// <summary>
    /// UserControl для Task Pane в CAD-системе. Показывает BOM активной
    /// сборки с состояниями, умеет check-out выбранных файлов.
    /// </summary>
    public class BomTreeControl : UserControl
    {
        /// <summary>
        /// These stay null until Initialize is called.
        /// </summary>
        private ApiClient _api;
        private ICadHost _cad;
        private LocalWorkspace _workspace;

        private CheckedListBox _list;
        private Button _refreshButton;
        private Button _checkoutButton;
        private Label _statusLabel;

        private Guid _currentRootFileId;
        /// <summary>
        /// Row i of _list describes element i of this list, so checked indices can be used directly
        /// as indexes into it.
        /// </summary>
        private List<AssemblyTreeItemDto> _currentItems = new List<AssemblyTreeItemDto>();

        public BomTreeControl()
        {
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
        }

        public void Initialize(ApiClient api, ICadHost cad, LocalWorkspace workspace)
        {
            _api = api;
            _cad = cad;
            _workspace = workspace;
        }

        /// <summary>
        /// Runs the action on the UI thread and blocks until it finishes. The action is dropped if
        /// the control is already disposed, or becomes disposed before Invoke runs.
        /// </summary>
        private void UiInvoke(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { Invoke(action); } catch (ObjectDisposedException) { }
            }
            else
            {
                action();
            }
        }

        private void BuildUi()
        {
            Dock = DockStyle.Fill;

            _statusLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = "Откройте сборку и нажмите «Обновить»",
                AutoSize = false,
            };

            _refreshButton = new Button
            {
                Text = "Обновить",
                Dock = DockStyle.Top,
                Height = 30,
            };
            _refreshButton.Click += async (s, e) => await RefreshAsync();

            _list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
            };

            _checkoutButton = new Button
            {
                Text = "Check-out выбранные",
                Dock = DockStyle.Bottom,
                Height = 30,
            };
            _checkoutButton.Click += async (s, e) => await CheckoutSelectedAsync();

            // WinForms docks controls in reverse order of addition. The label takes the top edge
            // first, the refresh button sits below it, the checkout button takes the bottom, and
            // the list fills what remains.
            Controls.Add(_list);
            Controls.Add(_checkoutButton);
            Controls.Add(_refreshButton);
            Controls.Add(_statusLabel);
        }

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            // Each check that fails shows its reason and returns. Only the non-assembly case also
            // clears the list.
            if (_api == null || !_api.IsAuthenticated)
            {
                UiInvoke(() => _statusLabel.Text = "Не выполнен вход в PDM");
                return;
            }

            var doc = _cad.GetActiveDocument();
            if (doc == null)
            {
                UiInvoke(() => _statusLabel.Text = "Нет открытого документа");
                return;
            }

            var entry = _workspace.FindByLocalPath(doc.Path);
            if (entry == null)
            {
                UiInvoke(() => _statusLabel.Text = "Документ не связан с PDM");
                return;
            }

            if (!_cad.IsAssemblyFile(entry.FileName))
            {
                UiInvoke(() =>
                {
                    _statusLabel.Text = "Активный документ — не сборка";
                    _list.Items.Clear();
                });
                return;
            }

            _currentRootFileId = entry.FileId;
            List<AssemblyTreeItemDto> items;
            try
            {
                // After this await the method may continue on a pool thread. Only ApiException is
                // handled here; any other exception escapes to the caller.
                items = await _api.GetAssemblyTreeAsync(entry.FileId).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                UiInvoke(() => _statusLabel.Text = "Ошибка: " + ex.Message);
                return;
            }

            UiInvoke(() =>
            {
                _currentItems = items; // вместе со строками списка: отмеченные индексы относятся к ним
                _list.Items.Clear();
                foreach (var item in items)
                {
                    // For example, a locked item appears as "Name  [Status]  [checked-out: user]",
                    // and an unlocked one has no second bracket.
                    string text = item.Name + "  [" + item.Status + "]"
                                  + (item.Locked ? "  [checked-out: " + item.LockedByUsername + "]" : "");
                    _list.Items.Add(text);
                }
                _statusLabel.Text = string.Format("{0}: {1} компонент(ов)", entry.FileName, items.Count);
            });
        }

        private async System.Threading.Tasks.Task CheckoutSelectedAsync()
        {
            // This read happens on the UI thread, before the first await.
            var checkedIndices = _list.CheckedIndices.Cast<int>().ToList();
            if (checkedIndices.Count == 0)
            {
                MessageBox.Show("Отметьте галочками файлы для check-out", "PDM");
                return;
            }

            var chosen = checkedIndices.Select(i => _currentItems[i]).ToList();
            var succeeded = new List<string>();
            var failed = new List<string>();

            // Check-out по одному файлу: если какой-то файл занят — запоминаем и продолжаем, не прерывая пакет.
            foreach (var item in chosen)
            {
                try
                {
                    // Sending one file per call means a failure affects only that file. For
                    // example, if three files are ticked and the second is locked, two go to
                    // succeeded and one to failed, and the warning icon is shown.
                    await _api.CheckoutFilesAsync(new List<Guid> { item.FileId }, "Check-out через Task Pane").ConfigureAwait(false);
                    succeeded.Add(item.Name);
                }
                catch (ApiException ex)
                {
                    failed.Add(item.Name + " (" + ex.Message + ")");
                }
            }

            // The chosen list is never empty here, and each item lands in exactly one of the two
            // lists, so at least one line is written.
            var summary = new System.Text.StringBuilder();
            if (succeeded.Count > 0)
                summary.AppendLine("Заблокировано: " + string.Join(", ", succeeded));
            if (failed.Count > 0)
                summary.AppendLine("Не удалось: " + string.Join(", ", failed));

            UiInvoke(() =>
                MessageBox.Show(summary.ToString(), "PDM", MessageBoxButtons.OK,
                    failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information));

            // This refresh runs only after the modal summary box is closed, because Invoke waits
            // for it. It reloads the lock states shown in the list.
            await RefreshAsync().ConfigureAwait(false);
        }
    }
}
