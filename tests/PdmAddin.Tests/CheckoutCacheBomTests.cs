/*
 * Drives the add-in's check-out/check-in, model reload, cache monitor and assembly-structure tab
 * through an AddinHarness bound to a SolidWorks application and the shared PDM server fixture. The
 * tests check server lock state, workspace records, open documents and the messages DialogDriver
 * collects. Each test creates its documents with WriteDoc, which writes them into the project's
 * workspace folder, and then with Upload, which opens each one and uploads it as a new PDM object,
 * so the workspace knows every file id before any command runs. Modal windows are handled by rules
 * built with Steps. UploadVersion adds server versions that bypass the workspace, which leaves the
 * local copies outdated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;
using PdmAddin.UI;
using Xunit;
using static PdmAddin.Tests.AddinHarness;

namespace PdmAddin.Tests
{
    /// <summary>
    /// Check-out/check-in, «Обновить модель из PDM», монитор кэша и вкладка «Состав сборки» надстройки
    /// в заменителе SolidWorks против сервера-замены PDM.
    /// </summary>
    [Collection(PdmServerFixture.Collection)]
    public class CheckoutCacheBomTests : IDisposable
    {
        private readonly PdmServerFixture _server;
        private readonly AddinHarness _h;
        /// <summary>
        /// Looked up once per test by the name "Детали"; Upload and UploadVersion both target this
        /// folder.
        /// </summary>
        private readonly Guid _folderId;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own harness and
        /// tag-suffixed names while all tests share one server through the collection fixture.
        /// </summary>
        public CheckoutCacheBomTests(PdmServerFixture server)
        {
            _server = server;
            _h = ForSolidWorks(server);
            _folderId = _h.Folder("Детали");
        }

        /// <summary>
        /// Only the harness temp directory is deleted here; nothing uploaded to the server is
        /// removed, which is why every name carries the harness tag.
        /// </summary>
        public void Dispose() => _h.Dispose();

        [Fact]
        public void CheckoutAndCheckinOfActiveDocument()
        {
            // Upload leaves the document open and active, so Checkout and Checkin act on it. The
            // first Checkin releases the lock, and the second Checkin meets an unlocked file,
            // which produces the third expected message.
            var id = Upload(WriteDoc(_h.Name("деталь", ".sldprt"), Part("v1")));
            // A second session on the same server. After petrov takes the lock, this user's
            // check-in and check-out both fail with messages that name him.
            var petrov = _server.Login("petrov", "petrov123");
            using (var driver = new DialogDriver())
            {
                _h.Commands.Checkout();
                Assert.Equal(_h.Api.CurrentUserId, Lock(id).LockedBy);
                _h.Commands.Checkin();
                Assert.False(Lock(id).Locked);
                _h.Commands.Checkin();

                // Файл другого пользователя: ни check-in, ни check-out.
                petrov.CheckoutFilesAsync(new List<Guid> { id }, "").GetAwaiter().GetResult();
                _h.Commands.Checkin();
                _h.Commands.Checkout();
                // The failed Checkout did not take the lock over: petrov still owns it.
                Assert.Equal(petrov.CurrentUserId, Lock(id).LockedBy);

                // A new unsaved document has no workspace record, which leads to the sixth
                // message.
                _h.Sw.NewDocument("part");
                _h.Commands.Checkout();

                // Messages appear in the order the commands ran: three results while the file is
                // this user's, then two failures caused by petrov's lock, then the unlinked
                // document.
                Assert.Equal(new[] { "Файл заблокирован (check-out)", "Блокировка снята (check-in)", "Файл не заблокирован" },
                    driver.Messages.Take(3));
                Assert.StartsWith("Не удалось выполнить check-in:\nСнять блокировку может только её владелец (petrov)", driver.Messages[3]);
                Assert.StartsWith("Не удалось выполнить check-out:", driver.Messages[4]);
                Assert.Contains("petrov", driver.Messages[4]);
                Assert.Equal("Документ не связан с PDM", driver.Messages[5]);
            }
        }

        [Fact]
        public void ReloadReplacesEditedLocalCopyWithLatestVersion()
        {
            var name = _h.Name("деталь", ".sldprt");
            var path = WriteDoc(name, Part("v1"));
            var id = Upload(path);
            // The file is checked out by this user before UploadVersion stores version 2 from
            // outside the workspace.
            _h.Api.CheckoutFilesAsync(new List<Guid> { id }, "").GetAwaiter().GetResult();
            UploadVersion(id, name, Part("v2"));
            // The local file now differs from both server versions, like an unsaved local edit
            // that the reload has to replace.
            File.WriteAllText(path, Part("правка"));

            // The driver answers Yes to the "Перезагрузить" prompt, and Assert.Single shows that
            // no other message appeared.
            using (var driver = new DialogDriver().OnMessage("Перезагрузить", DialogResult.Yes))
            {
                _h.Commands.ReloadModel();
                Assert.Single(driver.Messages);
            }
            // After the reload, the active document keeps its path, holds the v2 properties and v2
            // file content, and the workspace record says version 2. Exactly one open document has
            // this path, so the reload did not leave a second copy open.
            Assert.Equal(path, _h.Sw.Active.GetPathName());
            Assert.Equal("v2", _h.Sw.Active.Data.Properties["Наименование"]);
            Assert.Contains("\"v2\"", File.ReadAllText(path));
            Assert.Equal(2, _h.Workspace.FindByFileId(id).VersionNumber);
            Assert.Single(_h.Sw.Documents, d => d.GetPathName() == path);
        }

        [Fact]
        public void CacheMonitorShowsStatesAndUpdatesFromPdm()
        {
            // One file per expected state: current stays as uploaded, outdated gets version 2 from
            // outside, and missing is deleted from disk after its upload.
            string current = _h.Name("актуальная", ".sldprt"), outdated = _h.Name("устаревшая", ".sldprt"), missing = _h.Name("удалённая", ".sldprt");
            Upload(WriteDoc(current, Part("a")));
            var outdatedId = Upload(WriteDoc(outdated, Part("b1")));
            var missingPath = WriteDoc(missing, Part("c"));
            Upload(missingPath);
            _h.Api.CheckoutFilesAsync(new List<Guid> { outdatedId }, "").GetAwaiter().GetResult();
            UploadVersion(outdatedId, outdated, Part("b2"));
            // Upload leaves each document open, so missing is closed before its file is deleted.
            _h.Pdm.CloseIfOpen(missingPath);
            File.Delete(missingPath);

            Dictionary<string, string> before = null, after = null;
            string loaded = null;
            using (var tick = new Timer { Interval = 50 })
            using (var driver = new DialogDriver().OnMessage("Скачать из PDM", DialogResult.Yes))
            {
                // The steps first record the states of all three rows, repeating while States
                // returns null. They then read the Loaded cell of current, select only outdated
                // and missing, and click "Обновить из PDM". Last, they wait until both selected
                // rows read "Актуален".
                driver.On(Steps<CacheMonitorForm>(
                    f => (before = States(f, current, outdated, missing)) != null,
                    f =>
                    {
                        var grid = Find<DataGridView>(f);
                        loaded = Row(grid, current).Cells["Loaded"].Value as string;
                        grid.ClearSelection();
                        // The chained assignment marks both rows. ClearSelection first ensures
                        // that current is not updated as well.
                        Row(grid, outdated).Selected = Row(grid, missing).Selected = true;
                        return Click(f, "Обновить из PDM");
                    },
                    f => (after = States(f, outdated, missing))?.Values.All(s => s == "Актуален") == true));
                tick.Start();
                _h.Commands.CacheMonitor();
                // before?[n] gives null entries if the first step never ran, so the assertion
                // fails with a readable mismatch instead of throwing NullReferenceException.
                Assert.Equal(new[] { "Актуален", "Устарел: в PDM новая версия", "Нет файла на диске" },
                    new[] { current, outdated, missing }.Select(n => before?[n]));
                Assert.Equal("загружен", loaded);
                Assert.NotNull(after);
                // Both results arrive in the last message: outdated went from version 1 to 2, and
                // missing was downloaded again at version 1.
                Assert.Contains($"«{outdated}» — обновлён до версии 2", driver.Messages.Last());
                Assert.Contains($"«{missing}» — обновлён до версии 1", driver.Messages.Last());
            }
            Assert.True(File.Exists(missingPath));
            Assert.Equal(2, _h.Workspace.FindByFileId(outdatedId).VersionNumber);
            Assert.Contains("\"b2\"", File.ReadAllText(_h.Workspace.FindByFileId(outdatedId).LocalPath));
        }

        [Fact]
        public void BomTabShowsAssemblyAndChecksOutTickedRows()
        {
            string p = _h.Name("p", ".sldprt"), q = _h.Name("q", ".sldprt"), asm = _h.Name("сборка", ".sldasm");
            var pId = Upload(WriteDoc(p, Part("p")));
            var qId = Upload(WriteDoc(q, Part("q")));
            // The assembly refers to p twice (p-1, p-2) and to q once. The tab later reports 2
            // components and lists two rows, one for each distinct file.
            Upload(WriteDoc(asm, "{\"type\":\"assembly\",\"properties\":{},\"components\":[{\"name\":\"p-1\",\"file\":\"" + p +
                "\"},{\"name\":\"p-2\",\"file\":\"" + p + "\"},{\"name\":\"q-1\",\"file\":\"" + q + "\"}]}"));
            // Upload leaves the assembly active, so its workspace path is read from the active
            // document.
            var asmPath = _h.Sw.Active.GetPathName();
            // petrov holds q, so when every row is ticked the check-out can succeed only for p.
            _server.Login("petrov", "petrov123").CheckoutFilesAsync(new List<Guid> { qId }, "").GetAwaiter().GetResult();

            // Вкладка «Состав сборки», как её подключает SwAddin.SetupTaskpane.
            var bom = new BomTreeControl();
            // Wired with the same API client, CAD host and workspace the harness built for its
            // PdmService.
            bom.Initialize(_h.Api, _h.Pdm.Cad, _h.Workspace);
            var status = Find<Label>(bom);
            var list = Find<CheckedListBox>(bom);
            var seen = new List<string>();
            List<string> rows = null, rowsAfter = null;
            // refresh makes a document active, clears the status label and clicks "Обновить".
            // shown waits until the label is non-empty and then records its text. Clearing the
            // label first is what lets shown tell a new result from the previous one.
            Func<Action, Func<BomHost, bool>> refresh = activate => f =>
            {
                activate();
                status.Text = "";
                return Click(bom, "Обновить");
            };
            Func<BomHost, bool> shown = f =>
            {
                if (status.Text == "") return false;
                seen.Add(status.Text);
                return true;
            };

            using (var host = new BomHost(bom))
            using (var driver = new DialogDriver())
            {
                // The sequence opens a new unsaved part, then part p, then the assembly, and
                // records the status after each. It then ticks every row and checks them out, and
                // waits until a row shows ivanov's lock before capturing the rows.
                driver.On(Steps<BomHost>(
                    refresh(() => _h.Sw.NewDocument("part")), shown,
                    refresh(() => _h.Open(_h.Workspace.GetLocalPath(_h.ProjectId, p))), shown,
                    refresh(() => _h.Open(asmPath)), shown,
                    f =>
                    {
                        rows = list.Items.Cast<string>().ToList();
                        for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
                        return Click(bom, "Check-out выбранные");
                    },
                    f => list.Items.Cast<string>().Any(i => i.Contains("checked-out: ivanov"))
                         && (rowsAfter = list.Items.Cast<string>().ToList()) != null));
                // Blocks until the last step sets DialogResult to Cancel or the one-minute
                // deadline passes.
                host.ShowDialog();

                Assert.Equal(new[] { "Документ не связан с PDM", "Активный документ — не сборка", asm + ": 2 компонент(ов)" }, seen);
                // Rows are sorted so the test does not depend on list order. Each row is the file
                // name, then the state in brackets, then the check-out owner when the file is
                // locked.
                Assert.Equal(new[] { p + "  [in_progress]", q + "  [in_progress]  [checked-out: petrov]" }, rows.OrderBy(r => r));
                Assert.Equal(new[] { p + "  [in_progress]  [checked-out: ivanov]", q + "  [in_progress]  [checked-out: petrov]" },
                    rowsAfter.OrderBy(r => r));
                // One summary message reports both the success for p and the failure for q.
                var message = Assert.Single(driver.Messages);
                Assert.StartsWith("Заблокировано: " + p, message);
                Assert.Contains("Не удалось: " + q, message);
            }
            var mine = _h.Api.GetMyLocksAsync().GetAwaiter().GetResult().Single(l => l.FileIds.Contains(pId));
            // This user's lock that includes p holds p alone, so the failed q was not added to it.
            Assert.Equal(new[] { pId }, mine.FileIds);
        }

        // ---------- помощники ----------

        /// <summary>Окно с вкладкой «Состав сборки», как панель задач SolidWorks.</summary>
        private sealed class BomHost : Form
        {
            private readonly Timer _tick = new Timer { Interval = 50 };

            public BomHost(Control bom)
            {
                Controls.Add(bom);
                _tick.Start();
            }

            /// <summary>
            /// The timer belongs to the form and is released when the using block disposes the
            /// host.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing) _tick.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>Правило DialogDriver: шаги по порядку, каждый повторяется на простое, пока не вернёт true;
        /// после последнего (или через минуту) окно закрывается.</summary>
        private static Func<T, bool> Steps<T>(params Func<T, bool>[] steps) where T : Form
        {
            // next and deadline are captured by the returned rule, so progress and the time limit
            // carry over between its calls. One rule therefore serves one window. Example: with
            // three steps where the second keeps returning false, next stays 1 and the rule
            // returns false until that step succeeds or a minute passes.
            int next = 0;
            var deadline = DateTime.UtcNow.AddMinutes(1);
            return f =>
            {
                while (next < steps.Length && steps[next](f)) next++;
                if (next < steps.Length && DateTime.UtcNow < deadline) return false;
                f.DialogResult = DialogResult.Cancel;
                return true;
            };
        }

        /// <summary>
        /// Matches on the Name cell; returns null when no row has that name.
        /// </summary>
        private static DataGridViewRow Row(DataGridView grid, string name) =>
            grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["Name"].Value == name);

        /// <summary>Состояния строк монитора кэша или null, пока каких-то строк нет.</summary>
        private static Dictionary<string, string> States(CacheMonitorForm form, params string[] names)
        {
            var grid = Find<DataGridView>(form);
            var rows = names.Select(n => Row(grid, n)).ToList();
            // One absent row makes the whole result null. This is what makes the first
            // cache-monitor step repeat until the grid is filled.
            return rows.Contains(null) ? null : names.Zip(rows, (n, r) => new { n, s = (string)r.Cells["State"].Value }).ToDictionary(x => x.n, x => x.s);
        }

        /// <summary>
        /// A minimal part document whose only property is Наименование; tests tell versions apart
        /// by this title.
        /// </summary>
        private static string Part(string title) => "{\"type\":\"part\",\"properties\":{\"Наименование\":\"" + title + "\"}}";

        /// <summary>Документ заменителя SolidWorks в рабочей папке проекта (там, куда его скачивает PDM).</summary>
        private string WriteDoc(string fileName, string json)
        {
            // The file is written at the path the workspace assigns, so FindByLocalPath finds the
            // record after Upload.
            var path = _h.Workspace.GetLocalPath(_h.ProjectId, fileName);
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>Открыть документ в SolidWorks и выгрузить новым объектом PDM (без производных); id объекта.</summary>
        private Guid Upload(string path)
        {
            _h.Open(path);
            // Runs synchronously. The workspace record created by the upload is then looked up by
            // path to get the new file id.
            _h.Pdm.UploadNewFileAsync(_h.Pdm.Cad.GetActiveDocument(), _h.ProjectId, _folderId, "", null, new DerivativeOptions())
                .GetAwaiter().GetResult();
            return _h.Workspace.FindByLocalPath(path).FileId;
        }

        /// <summary>Новая версия объекта, сохранённая мимо этой рабочей папки (как с другого компьютера).</summary>
        private void UploadVersion(Guid fileId, string fileName, string json)
        {
            // The file goes to the harness temp directory, not the workspace, so the local copy
            // and its record stay at the previous version.
            var tmp = Path.Combine(_h.Dir, fileName);
            File.WriteAllText(tmp, json);
            // Requests an upload URL and version id, sends the bytes, then confirms with the
            // SHA-256 of the same temp file and no properties.
            var up = _h.Api.RequestUploadUrlAsync(_folderId, fileId, fileName, "").GetAwaiter().GetResult();
            _h.Api.UploadToS3Async(up.UploadUrl, tmp).GetAwaiter().GetResult();
            _h.Api.ConfirmUploadAsync(up.VersionId, PdmService.ComputeSha256(tmp), new Dictionary<string, string>()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads the lock status from the server on every call, so each assertion sees the current
        /// state.
        /// </summary>
        private LockStatusResponse Lock(Guid fileId) => _h.Api.GetLockStatusAsync(fileId).GetAwaiter().GetResult();
    }
}
