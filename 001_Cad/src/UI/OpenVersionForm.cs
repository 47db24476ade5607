/*
 * Decides which component versions to use when opening a stored file version. AskIfDiffers is the
 * entry point: files that are not assemblies, drawings or specifications go straight to "latest".
 * For the others it fetches the snapshot composition tree from the server, blocking the calling
 * thread. The dialog is shown only when that tree reports components that have newer versions. The
 * Open button builds a VersionOpenChoice, and cancelling the dialog makes AskIfDiffers return
 * null. UseCanonicalOpen follows whether a version number was given, except that choosing the
 * snapshot in the dialog always clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    /// <summary>
    /// In the shown code Mode is either "snapshot" or "latest". Every "latest" result leaves Tree
    /// null.
    /// </summary>
    public class VersionOpenChoice
    {
        public string Mode { get; set; } = "snapshot";
        public VersionTreeDto Tree { get; set; }   // заданы, когда Mode == "snapshot"
        public bool UseCanonicalOpen { get; set; }
    }

    // Спрашивает, с какими версиями компонентов открыть старую версию сборки/чертежа —
    // как она выглядела на момент сохранения или же с последними
    // актуальными версиями. Когда ничего не поменялось — диалог не нужен: возвращается
    // "snapshot".
    public class OpenVersionForm : Form
    {
        /// <summary>
        /// A null versionNumber means the current version. Callers must handle a null result, which
        /// means the user cancelled.
        /// </summary>
        public static VersionOpenChoice AskIfDiffers(ApiClient api, PdmAddin.Core.ICadHost cad, Guid fileId, int? versionNumber, string fileName, IWin32Window owner = null)
        {
            bool isHistoricVersion = versionNumber != null;
            // Only these three kinds of document get the composition check. Any other file returns
            // "latest" without contacting the server.
            if (!(cad.IsAssemblyFile(fileName)
                  || cad.IsDrawingFile(fileName)
                  || cad.Classify(fileName) == CadDocKind.Specification))
            {
                return new VersionOpenChoice { Mode = "latest", UseCanonicalOpen = !isHistoricVersion };
            }

            VersionTreeDto tree;
            try
            {
                // GetAwaiter().GetResult() blocks until the request finishes and rethrows the
                // original exception, not an AggregateException.
                tree = api.GetVersionTreeAsync(fileId, versionNumber, "snapshot").GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Не смогли получить состав — открываем обычным путём (последние версии), без диалога.
                PdmAddin.Core.Logger.LogException("OpenVersionForm: не удалось получить состав версии — открываем с последними версиями", ex);
                return new VersionOpenChoice { Mode = "latest", UseCanonicalOpen = !isHistoricVersion };
            }

            // With nothing outdated, the snapshot matches the latest state, so the snapshot is
            // returned without asking. UseCanonicalOpen still follows isHistoricVersion here.
            if (!tree.DiffersFromLatest)
            {
                return new VersionOpenChoice { Mode = "snapshot", Tree = tree, UseCanonicalOpen = !isHistoricVersion };
            }

            // Choice is read inside the using block, before the dialog is disposed.
            using (var dialog = new OpenVersionForm(tree, isHistoricVersion))
            {
                var result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
                if (result != DialogResult.OK)
                {
                    return null;
                }
                return dialog.Choice;
            }
        }

        /// <summary>
        /// Set only by the Open button handler, which is also the only code that sets DialogResult
        /// to OK.
        /// </summary>
        public VersionOpenChoice Choice { get; private set; }

        private readonly VersionTreeDto _tree;
        private readonly bool _isHistoricVersion;

        private RadioButton _snapshotRadio;
        private RadioButton _latestRadio;

        private OpenVersionForm(VersionTreeDto tree, bool isHistoricVersion)
        {
            _tree = tree;
            _isHistoricVersion = isHistoricVersion;
            BuildUi();
        }

        private void BuildUi()
        {
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = "С какими версиями компонентов открыть";
            Width = 760;
            Height = 520;
            StartPosition = FormStartPosition.CenterScreen;
            DialogOwner.Attach(this);
            MinimizeBox = false;
            MaximizeBox = false;

            // A tree without a version number is described as the current version.
            string versionText = _tree.VersionNumber != null
                ? $"версии {_tree.VersionNumber}"
                : "текущей версии";

            var infoLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 92,
                AutoSize = false,
                Padding = new Padding(10, 8, 10, 0),
                Text = $"В составе {versionText} файла \"{_tree.RootName}\" есть компоненты, " +
                       $"у которых с тех пор появились новые версии ({_tree.OutdatedCount} шт.).\r\n\r\n" +
                       "Выберите, что открыть: то, как эта версия выглядела при сохранении, " +
                       "или её же с последними актуальными компонентами."
            };

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false
            };
            grid.Columns.Add("Name", "Компонент");
            grid.Columns.Add("Saved", "В этой версии");
            grid.Columns.Add("Latest", "Сейчас в PDM");
            grid.Columns.Add("Parents", "Входит в");
            grid.Columns["Saved"].FillWeight = 45;
            grid.Columns["Latest"].FillWeight = 45;

            // A null Items list yields an empty grid. The root and any up-to-date components are
            // left out.
            foreach (var item in (_tree.Items ?? new List<VersionTreeItemDto>()).Where(i => !i.IsRoot && i.IsOutdated))
            {
                grid.Rows.Add(
                    item.Name,
                    item.VersionNumber?.ToString() ?? "—",
                    item.CurrentVersionNumber?.ToString() ?? "—",
                    item.Parents != null ? string.Join(", ", item.Parents) : "");
            }

            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 132 };

            _snapshotRadio = new RadioButton
            {
                Left = 12, Top = 6, Width = 700, Height = 34, Checked = false,
                Text = "Версии на момент сохранения — как эта версия выглядела, когда её сохраняли"
            };
            // The hint warns that the composition is approximate when it was reconstructed from
            // dates. Otherwise it explains that the files are a read-only archive copy placed in a
            // separate version folder.
            var snapshotHint = new Label
            {
                Left = 32, Top = 38, Width = 690, Height = 32, AutoSize = false,
                ForeColor = SystemColors.GrayText,
                Text = _tree.IsReconstructed
                    ? "ВНИМАНИЕ: снимок состава для этой версии не записан (она сохранена до появления снимков) — состав ВОССТАНОВЛЕН ПО ДАТАМ, то есть приблизительно."
                    : "Файлы лягут в отдельную папку версии; это архивная копия для просмотра, сохранить её обратно в PDM нельзя."
            };

            // Both radio buttons sit in bottomPanel, so they are mutually exclusive. "Latest" is
            // checked by default, so pressing Enter at once opens with the latest versions.
            _latestRadio = new RadioButton
            {
                Left = 12, Top = 72, Width = 700, Height = 24, Checked = true,
                Text = "Последние актуальные версии компонентов"
            };

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 40,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 4, 8, 0)
            };
            // Its DialogResult of Cancel closes the modal form with a non-OK result.
            var cancelButton = new Button { Text = "Отмена", Width = 110, Height = 28, DialogResult = DialogResult.Cancel };
            var openButton = new Button { Text = "Открыть", Width = 130, Height = 28 };
            openButton.Click += (s, e) =>
            {
                // Example: for version 5 with "latest" chosen, isHistoricVersion is true, so
                // UseCanonicalOpen is false. For the current version with "latest" chosen it is
                // true. Choosing the snapshot always gives false.
                Choice = new VersionOpenChoice
                {
                    Mode = _snapshotRadio.Checked ? "snapshot" : "latest",
                    Tree = _snapshotRadio.Checked ? _tree : null,
                    UseCanonicalOpen = !_snapshotRadio.Checked && !_isHistoricVersion
                };
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            };
            // With RightToLeft flow, Cancel is added first and ends up rightmost, with Open to its
            // left.
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(openButton);

            bottomPanel.Controls.Add(_snapshotRadio);
            bottomPanel.Controls.Add(snapshotHint);
            bottomPanel.Controls.Add(_latestRadio);

            // The Fill grid is added first, so the docked controls added after it claim their
            // edges first and the grid takes the remaining space. buttonPanel is added after
            // bottomPanel, so it sits below it.
            Controls.Add(grid);
            Controls.Add(bottomPanel);
            Controls.Add(buttonPanel);
            Controls.Add(infoLabel);
            // Enter triggers Open and Esc triggers Cancel.
            AcceptButton = openButton;
            CancelButton = cancelButton;
        }
    }
}
