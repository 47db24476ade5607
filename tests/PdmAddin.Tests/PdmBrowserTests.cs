/*
 * Drives the PDM panel as a user would, against the server fixture. Each test saves models through
 * AddinHarness, hosts a PdmBrowserControl in a CadWindow, and lets a DialogDriver answer the forms
 * and message boxes that menu commands open. Menu reaches context menus through the panel's
 * private click handler, and Pump waits in a hidden modal loop so Application.Idle keeps firing
 * for the driver. ServerError fails chosen requests with 500 until disposed. The using blocks
 * dispose the driver first, then CadWindow, which restores the previous synchronization context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;
using PdmAddin.UI;
using SolidWorks.Interop.sldworks;
using Xunit;
using static PdmAddin.Tests.AddinHarness;

namespace PdmAddin.Tests
{
    /// <summary>Панель PDM (PdmBrowserControl), открытие из PDM, карточка, поиск и удаление — против сервера-замены.</summary>
    [Collection(PdmServerFixture.Collection)]
    public class PdmBrowserTests
    {
        private readonly PdmServerFixture _server;

        public PdmBrowserTests(PdmServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void TreeAndMenusFollowUserRights()
        {
            // The admin saves and checks out a part, so the file node shows its state and the
            // checked-out mark, and the admin gets the full project menu and nine enabled file
            // items.
            using (var h = ForSolidWorks(_server, "admin", "admin123"))
            using (var host = new CadWindow())
            using (var driver = new DialogDriver())
            {
                string part = h.Name("планка", ".sldprt");
                h.Open(h.Write(part, SwPart("ПБ-01.001", "Планка")));
                SaveActive(h);
                // The checkout after the save is what adds the checked-out mark to the node text
                // below.
                h.Api.CheckoutFilesAsync(new List<Guid> { h.Workspace.FindByFileName(part).FileId }, "").Wait();

                var browser = Browser(h, host);
                Assert.True(Find<Button>(browser, b => b.Text == "+ Проект").Enabled);
                Assert.Equal(new[] { "Создать папку", "Переименовать", "Обновить", "Удалить" }, Enabled(browser, Project(browser)));
                Assert.Equal(part + "  (in_progress)  [checked-out]", FileNode(browser, part).Text);
                Assert.Equal(9, Enabled(browser, FileNode(browser, part)).Length);

                // «Сменить пользователя» в панели: Наблюдатель видит дерево, но правит в нём только «Обновить».
                driver.On<LoginForm>(f =>
                {
                    var boxes = f.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = "guest";
                    boxes[1].Text = "guest123";
                    // Click returns whether it pressed the button; false leaves the rule to run
                    // again on the next Idle.
                    return Click(f, "Войти");
                });
                Find<Button>(browser, b => b.Text == "Сменить пользователя").PerformClick();
                // Switching user reloads the panel asynchronously; the wait ends once the label
                // shows the guest and the project node is back.
                Pump(() => Find<Label>(browser, l => l.Text.StartsWith("Гость")) != null && Project(browser) != null);
                Assert.False(Find<Button>(browser, b => b.Text == "+ Проект").Enabled);
                Assert.Equal(new[] { "Обновить" }, Enabled(browser, Project(browser)));
                Assert.Equal(new[] { "Открыть", "Информация о файле", "Связи (состав / где используется)" },
                    Enabled(browser, FileNode(browser, part)));
            }
        }

        [Fact]
        public void SavedAssemblyOpensIntoEmptyWorkspaceWithHealedReferences()
        {
            using (var h = ForSolidWorks(_server))
            using (var host = new CadWindow())
            using (var driver = new DialogDriver())
            {
                // The assembly uses the same part twice, as components -1 and -2, so both
                // references have to be healed.
                string part = h.Name("стойка", ".sldprt"), renamed = h.Name("стойка-2", ".sldprt"), asm = h.Name("рама", ".sldasm");
                h.Write(part, SwPart("РМ-01.001", "Стойка"));
                h.Open(h.Write(asm, SwAsm(part, part)));
                SaveActive(h, "Сборки");
                // Renaming on the server after the save leaves the saved assembly still pointing
                // at the old part name.
                h.Api.RenameFileAsync(h.Workspace.FindByFileName(part).FileId, renamed, null).Wait();

                // Рабочая папка пуста: документы закрыты, локальных копий нет.
                h.Sw.CloseDoc(h.Sw.Active.GetPathName());
                // With the folder gone, opening has to download both files and resolve the renamed
                // part from the server.
                Directory.Delete(h.Dir, true);

                var browser = Browser(h, host);
                MenuClick(browser, FileNode(browser, asm, "Сборки"), "Открыть");

                // No message box was shown during the open.
                Assert.Empty(driver.Messages);
                string asmPath = h.Workspace.GetLocalPath(h.ProjectId, asm), partPath = h.Workspace.GetLocalPath(h.ProjectId, renamed);
                Assert.Equal(asmPath, h.Sw.Active.GetPathName());
                Assert.Equal(new[] { partPath, partPath }, ((SwAssembly)h.Sw.Active).Components.Select(c => c.GetPathName()));
                // Both the loaded components and the assembly file on disk now name the renamed
                // part, and the workspace records it at its new local path.
                Assert.Equal(new[] { renamed, renamed }, SwDocumentData.Read(asmPath).Components.Select(c => c.File));
                Assert.Equal(partPath, h.Workspace.FindByFileName(renamed).LocalPath);
            }
        }

        [Fact]
        public void HealOfModelIsRetriedWhenRenamedComponentWasNotDownloaded()
        {
            using (var h = ForSolidWorks(_server))
            using (var host = new CadWindow())
            using (var driver = new DialogDriver())
            {
                // The chain is drawing, assembly, part, so opening the drawing reaches the part
                // only through the assembly.
                string part = h.Name("ребро", ".sldprt"), renamed = h.Name("ребро-2", ".sldprt");
                string asm = h.Name("каркас", ".sldasm"), drw = h.Name("каркас", ".slddrw");
                h.Write(part, SwPart("КР-01.001", "Ребро"));
                h.Write(asm, SwAsm(part));
                h.Open(h.Write(drw, new
                {
                    type = "drawing",
                    sheets = new[] { new { name = "Лист1", views = new[] { new { name = "Вид1", type = "named", model = asm } } } }
                }));
                SaveActive(h, "Сборки");
                Guid partId = h.Workspace.FindByFileName(part).FileId;
                h.Sw.CloseDoc(h.Sw.Active.GetPathName());
                Directory.Delete(h.Dir, true);

                // Чертёж открыт из PDM (всё в кэше), затем деталь переименована в PDM.
                var browser = Browser(h, host);
                Action openDrawing = () =>
                {
                    MenuClick(browser, FileNode(browser, drw, "Сборки"), "Открыть");
                    h.Sw.CloseDoc(h.Sw.Active.GetPathName());
                };
                // The first open fills the local cache while the part still has its old name.
                openDrawing();
                h.Api.RenameFileAsync(partId, renamed, null).Wait();

                // Файл детали под новым именем не скачался — сборка не отмечается проверенной,
                // и при следующем открытии чертежа её ссылка переводится на новое имя.
                using (new ServerError(h.Api, "/files/" + partId + "/download-url")) openDrawing();
                Assert.Equal(new[] { part }, SwDocumentData.Read(h.Workspace.GetLocalPath(h.ProjectId, asm)).Components.Select(c => c.File));
                openDrawing();
                Assert.Equal(new[] { renamed }, SwDocumentData.Read(h.Workspace.GetLocalPath(h.ProjectId, asm)).Components.Select(c => c.File));
            }
        }

        [Fact]
        public void CardOpensHistoricVersionAsArchiveCopy()
        {
            using (var h = ForKompas(_server))
            using (var host = new CadWindow())
            using (var driver = new DialogDriver())
            {
                // The assembly is saved, checked out and saved again with only its root row, which
                // gives it a version after 1, so opening version 1 yields an archive copy.
                string part = h.Name("втулка", ".m3d"), asm = h.Name("узел", ".a3d");
                h.Write(part, KompasPart("УЗ-01.001", "Втулка"));
                string asmPath = h.Write(asm, new { Marking = "УЗ-01", Name = "Узел", Components = new[] { new { File = part } } });
                h.Open(asmPath);
                SaveActive(h, "Сборки");
                Guid asmId = h.Workspace.FindByFileName(asm).FileId;
                h.Api.CheckoutFilesAsync(new List<Guid> { asmId }, "").Wait();
                SaveActive(h, "Сборки", c => c.IsRoot);

                var browser = Browser(h, host);
                driver.On<FileDetailsForm>(f =>
                {
                    var versions = Find<DataGridView>(f, g => g.Columns.Contains("Version"));
                    // Version rows carry their number in Tag; until the row for version 1 appears,
                    // the rule returns false and waits for the next Idle.
                    var first = versions.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as int?) == 1);
                    if (first == null) return false;
                    versions.ClearSelection();
                    first.Selected = true;
                    Click(f, "Открыть выбранную версию");
                    f.Close();
                    return true;
                });
                MenuClick(browser, FileNode(browser, asm, "Сборки"), "Информация о файле");

                // Archive copies go under _versions in the project folder, in a subfolder named
                // after the file plus _v and the version number, here _v1, together with the part
                // they reference.
                string folder = Path.Combine(h.Workspace.GetProjectFolder(h.ProjectId), "_versions", Path.GetFileNameWithoutExtension(asm) + "_v1");
                Assert.StartsWith("Открыта версия 1 файла \"" + asm + "\".", driver.Messages.Single());
                Assert.Equal(Path.Combine(folder, asm), h.Pdm.Cad.GetActiveDocument().Path);
                Assert.True(File.Exists(Path.Combine(folder, part)));
                Assert.Equal(asmPath, h.Workspace.FindByFileId(asmId).LocalPath);   // рабочая копия не подменена архивной
            }
        }

        [Fact]
        public void RenameWritesDesignationAndNameIntoOpenModel()
        {
            using (var h = ForSolidWorks(_server))
            using (var host = new CadWindow())
            using (var driver = new DialogDriver())
            {
                string part = h.Name("опора", ".sldprt"), renamed = h.Name("опора-н", ".sldprt"), asm = h.Name("стенд", ".sldasm");
                h.Write(part, SwPart("СТ-02.001", "Опора"));
                h.Open(h.Write(asm, SwAsm(part)));
                SaveActive(h, "Сборки");

                // Деталь загружена в SolidWorks как компонент открытой сборки.
                var browser = Browser(h, host);
                // This rule uses the Action overload, so it counts as done on its first run; the
                // boxes are the new file name without extension, the designation and the name, in
                // that order.
                driver.On<RenameFileForm>(f =>
                {
                    var boxes = f.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = Path.GetFileNameWithoutExtension(renamed);
                    boxes[1].Text = "СТ-02.001-01";
                    boxes[2].Text = "Опора усиленная";
                    f.DialogResult = DialogResult.OK;
                });
                var node = FileNode(browser, part, "Сборки");

                // Без списка «где используется» (сбой сервера) файл не переименовывается: ссылки сборки не обновить.
                using (new ServerError(h.Api, "/where-used"))
                {
                    MenuClick(browser, node, "Переименовать");
                    // With no OnMessage rule, the driver closes the error box as OK and collects
                    // its text, which ends the wait.
                    Pump(() => driver.Messages.Count > 0);
                }
                Assert.StartsWith("Не удалось переименовать: не получен список сборок", driver.Messages.Single());
                // The server still holds the old name, so nothing was renamed.
                Assert.Equal(part, h.Api.GetFileAsync(h.Workspace.FindByFileName(part).FileId).Result.Name);
                // Clearing the messages lets the second attempt be checked with Single.
                driver.Messages.Clear();

                MenuClick(browser, node, "Переименовать");
                Pump(() => driver.Messages.Count > 0);

                Assert.Contains("записаны в открытую модель", driver.Messages.Single());
                Assert.Equal(renamed + "  (in_progress)", node.Text);
                string newPath = Path.Combine(h.Dir, renamed);
                // The open model under its new path carries the new designation in memory, the
                // file on disk carries the new name, and the assembly component points at the new
                // path.
                var model = h.Sw.Find(newPath);
                Assert.Equal("СТ-02.001-01", model.Data.Properties["Обозначение"]);
                Assert.Equal("Опора усиленная", SwDocumentData.Read(newPath).Properties["Наименование"]);
                Assert.Equal(newPath, ((SwAssembly)h.Sw.Find(Path.Combine(h.Dir, asm))).Components.Single().GetPathName());
                Assert.Equal(renamed, h.Api.GetFileAsync(h.Workspace.FindByLocalPath(newPath).FileId).Result.Name);
            }
        }

        [Fact]
        public void SearchFindsFileByMaskedPropertyValue()
        {
            using (var h = ForKompas(_server))
            using (var host = new CadWindow())
            using (var driver = new DialogDriver())
            {
                string part = h.Name("корпус", ".m3d"), marking = h.Name("КП-7");
                h.Open(h.Write(part, KompasPart(marking + ".001", "Корпус")));
                SaveActive(h);

                var browser = Browser(h, host);
                string[] found = null;
                driver.On<SearchForm>(f =>
                {
                    var grid = Find<DataGridView>(f);
                    var boxes = Find<TableLayoutPanel>(f).Controls.OfType<TextBox>().ToList();
                    // The first visit fills in the property name and mask and starts the search;
                    // later visits wait until the search button is enabled again and the grid has
                    // rows.
                    if (boxes[2].Text == "")
                    {
                        boxes[1].Text = "Обозначение";
                        // The mask drops the first three characters of the marking and wraps the
                        // rest in asterisks, so only a wildcard match can find the file.
                        boxes[2].Text = "*" + marking.Substring(3) + "*";
                        Click(f, "Искать");
                        return false;
                    }
                    if (!Find<Button>(f, b => b.Text == "Искать").Enabled || grid.Rows.Count == 0) return false;
                    // Each row is reduced to columns 0, 2 and 3 joined with " | ", which the
                    // assertion below compares as file, location and matched property.
                    found = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " | " + r.Cells[2].Value + " | " + r.Cells[3].Value).ToArray();
                    f.Close();
                    return true;
                });
                Find<Button>(browser, b => b.Text == "Поиск...").PerformClick();

                Assert.Equal(new[] { part + " | Демо-проект / Детали | Обозначение = " + marking + ".001" }, found);
            }
        }

        [Fact]
        public void DeleteIsBlockedByForeignCheckoutThenAllowed()
        {
            using (var h = ForSolidWorks(_server))
            using (var host = new CadWindow())
            {
                // The part sits in a saved assembly, so deleting the part also puts the assembly
                // that uses it into the plan.
                string part = h.Name("косынка", ".sldprt"), asm = h.Name("ферма", ".sldasm");
                h.Write(part, SwPart("ФР-01.001", "Косынка"));
                h.Open(h.Write(asm, SwAsm(part)));
                SaveActive(h, "Сборки");
                Guid partId = h.Workspace.FindByFileName(part).FileId, asmId = h.Workspace.FindByFileName(asm).FileId;
                var petrov = _server.Login("petrov", "petrov123");
                // Another user's checkout of the part is the lock that has to block the delete,
                // and lockDto is kept to check it in later.
                var lockDto = petrov.CheckoutFilesAsync(new List<Guid> { partId }, "").Result;
                var browser = Browser(h, host);

                // Деталь у Петрова: в плане — она и сборка с ней, удаление запрещено; снятая отметка очищает план.
                string[] plan = null;
                string title = null;
                using (var driver = new DialogDriver())
                {
                    driver.On<DeleteFromPdmForm>(f =>
                    {
                        var grid = Find<DataGridView>(f);
                        // The rule runs in two phases driven by plan: first it captures the plan
                        // and unticks the root row, then it waits for the emptied plan and
                        // cancels.
                        if (plan == null)
                        {
                            if (grid.Rows.Count == 0) return false;
                            plan = Rows(grid);
                            // With the part locked by another user, the permanent delete button
                            // starts disabled.
                            Assert.False(Find<Button>(f, b => b.Text == "Удалить безвозвратно").Enabled);
                            // The tick is changed through the editing cell, as a user click would
                            // do it, rather than by setting the cell value.
                            var root = grid.Rows[0].Cells[0];
                            grid.CurrentCell = root;
                            grid.BeginEdit(false);
                            ((IDataGridViewEditingCell)root).EditingCellFormattedValue = false;
                            grid.CurrentCell = grid.Rows[1].Cells[1];   // следующий щелчок пользователя фиксирует флажок
                            return false;
                        }
                        // Unticking the root has to clear the whole plan, so until the rows are
                        // gone the rule waits.
                        if (grid.Rows.Count > 0) return false;
                        // The bold label holds the form's summary title, checked below.
                        title = Find<Label>(f, l => l.Font.Bold).Text;
                        return Click(f, "Отмена");
                    });
                    MenuClick(browser, FileNode(browser, part, "Сборки"), "Удалить объект...");
                }
                // Each row is name, reason, lock holder and lock note, taken by Rows from grid
                // columns 1, 6, 5 and 7.
                Assert.Equal(new[]
                {
                    part + " | выбран вами | petrov | в check-out у пользователя petrov",
                    asm + " | входит в: " + part + " | нет | "
                }, plan);
                Assert.Equal("Не отмечено ни одного объекта", title);

                // Петров снял блокировку — удаляются оба объекта, локальный манифест чистится, дерево перечитывается.
                petrov.CheckinAsync(lockDto.Id).Wait();
                using (var driver = new DialogDriver())
                {
                    // The rule fires only once the delete button is enabled and then clicks it;
                    // the confirmation box naming two objects is answered Yes.
                    driver.On<DeleteFromPdmForm>(f => Find<Button>(f, b => b.Text == "Удалить безвозвратно").Enabled
                                                      && Click(f, "Удалить безвозвратно"))
                        .OnMessage("Будет удалено объектов: 2", DialogResult.Yes);
                    MenuClick(browser, FileNode(browser, part, "Сборки"), "Удалить объект...");
                    // The panel's status label reports the deletion once the server calls return,
                    // and the driver has also collected the final message box.
                    Pump(() => Find<Label>(browser, l => l.Text.StartsWith("Удалено объектов")) != null);
                    Assert.StartsWith("Удалено объектов: 2", driver.Messages.Last());
                }
                Assert.Null(h.Workspace.FindByFileId(partId));
                Assert.Null(h.Workspace.FindByFileId(asmId));
                // .Result wraps the server's 404 in an AggregateException, whose inner
                // ApiException shows the assembly is gone on the server.
                Assert.Equal(404, Assert.IsType<ApiException>(Assert.Throws<AggregateException>(() => h.Api.GetFileAsync(asmId).Result).InnerException).StatusCode);
            }
        }

        // ---- данные и панель ----

        /// <summary>
        /// Сбой сервера (500) на запросах клиента, путь которых содержит <c>path</c>; остальные уходят на сервер.
        /// Пока объект не освобождён, клиент ходит через него.
        /// </summary>
        private sealed class ServerError : DelegatingHandler
        {
            /// <summary>
            /// This is ApiClient's private HttpClient field, swapped for a client that routes
            /// through this handler and restored on dispose.
            /// </summary>
            private static readonly FieldInfo Http = typeof(ApiClient).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance);
            private readonly ApiClient _api;
            private readonly HttpClient _original;
            private readonly string _path;

            /// <summary>
            /// The HttpClientHandler passed to the base class carries the requests that do not
            /// match on to the real server.
            /// </summary>
            public ServerError(ApiClient api, string path) : base(new HttpClientHandler())
            {
                _api = api;
                _path = path;
                _original = (HttpClient)Http.GetValue(api);
                // disposeHandler false keeps this handler alive if the temporary client is
                // disposed; base address and authorization header are copied so passed-through
                // requests reach the server as the same user.
                var http = new HttpClient(this, false) { BaseAddress = _original.BaseAddress };
                http.DefaultRequestHeaders.Authorization = _original.DefaultRequestHeaders.Authorization;
                Http.SetValue(api, http);
            }

            /// <summary>
            /// Any request whose path contains the fragment gets a 500 with a JSON detail body and
            /// never reaches the server; for example, /files/{id}/download-url fails only for that
            /// one file id.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                request.RequestUri.AbsolutePath.Contains(_path)
                    ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("{\"detail\": \"сбой сервера\"}") })
                    : base.SendAsync(request, cancellationToken);

            protected override void Dispose(bool disposing)
            {
                // Putting the original client back ends the failure window, which is why tests
                // wrap the object in using.
                if (disposing) Http.SetValue(_api, _original);
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Builds assembly JSON with one component per argument, named file name plus a 1-based
        /// index; SwAsm("a.sldprt", "a.sldprt") yields a-1 and a-2, both pointing at a.sldprt.
        /// </summary>
        private static object SwAsm(params string[] parts) => new
        {
            type = "assembly",
            properties = new { Обозначение = "СБ", Наименование = "Сборка" },
            components = parts.Select((p, i) => new { name = Path.GetFileNameWithoutExtension(p) + "-" + (i + 1), file = p })
        };

        /// <summary>Сохранить активный документ с составом, как окно «Сохранить в PDM» с отметками по умолчанию.</summary>
        private static void SaveActive(AddinHarness h, string folder = "Детали", Func<SaveCandidate, bool> rows = null)
        {
            // The default filter keeps the rows the save form pre-ticks, and rows can pick others,
            // such as only the root.
            var plan = SavePlanBuilder.BuildAsync(h.Api, h.Workspace, h.Pdm.Cad, h.Pdm.Cad.GetActiveDocument()).Result
                .Where(rows ?? (c => c.Selected)).ToList();
            // Only new files get a target project and folder, and files already in PDM keep their
            // place.
            foreach (var c in plan.Where(c => c.IsNew))
            {
                c.TargetProjectId = h.ProjectId;
                c.TargetFolderId = h.Folder(folder);
            }
            // Every batch item has to succeed, and a failure reports its own message.
            Assert.All(h.Pdm.SaveBatchAsync(plan, "", true).Result.Items, i => Assert.True(i.Success, i.Message));
        }

        /// <summary>Панель PDM, подключённая так же, как в надстройках: открытие и вход — через PdmCommands.</summary>
        private static PdmBrowserControl Browser(AddinHarness h, CadWindow host)
        {
            var browser = new PdmBrowserControl();
            host.Controls.Add(browser);
            host.Show();
            browser.Initialize(h.Api, h.Pdm, h.Workspace, h.Commands.OpenFileInteractive, h.Commands.ShowLoginDialog);
            // Loading is waited for by pumping, since its continuations come back on this thread
            // through the window message queue.
            Wait(browser.LoadAsync());
            return browser;
        }

        /// <summary>
        /// Окно CAD, в котором живёт панель: пока оно есть, в потоке теста действует контекст синхронизации WinForms,
        /// как в потоке окна CAD, и продолжения await в окнах возвращаются в этот поток.
        /// </summary>
        private sealed class CadWindow : Form
        {
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the context
            /// that was current before the WinForms one is installed.
            /// </summary>
            private readonly SynchronizationContext _previous = SynchronizationContext.Current;

            public CadWindow() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }

            protected override void Dispose(bool disposing)
            {
                // Restoring on dispose undoes the swap, and it matches the earlier state only if
                // windows are disposed in reverse order of creation.
                if (disposing) SynchronizationContext.SetSynchronizationContext(_previous);
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Returns null while the tree has no demo project node, which the user-switch test's Pump
        /// relies on.
        /// </summary>
        private static TreeNode Project(PdmBrowserControl browser) =>
            Find<TreeView>(browser).Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == "[Проект] Демо-проект");

        private static TreeNode FileNode(PdmBrowserControl browser, string name, string folder = "Детали")
        {
            var folderNode = Expand(Expand(Project(browser)).Nodes.Cast<TreeNode>().Single(n => n.Text == "[Папка] " + folder));
            // Node text adds status suffixes after a space, so the match is on the name followed
            // by a space; Single fails on none or several.
            return folderNode.Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith(name + " "));
        }

        private static TreeNode Expand(TreeNode node)
        {
            node.Expand();
            // An unexpanded node holds a single __loading__ placeholder until its children arrive,
            // and expansion counts as done once that placeholder is replaced.
            Pump(() => node.Nodes.Count != 1 || node.Nodes[0].Text != "__loading__");
            return node;
        }

        /// <summary>Правый щелчок по узлу: контекстное меню панели.</summary>
        private static ContextMenuStrip Menu(PdmBrowserControl browser, TreeNode node)
        {
            // Raises the panel's private node-click handler with a right-button event, which
            // brings up the node's context menu.
            typeof(PdmBrowserControl).GetMethod("Tree_NodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(browser, new object[] { node.TreeView, new TreeNodeMouseClickEventArgs(node, MouseButtons.Right, 1, 0, 0) });
            // Показанное меню — среди ToolStrip, которые Mono запоминает при создании.
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Of the visible context menus, the one registered last is taken.
            return strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
        }

        private static string[] Enabled(PdmBrowserControl browser, TreeNode node)
        {
            var menu = Menu(browser, node);
            // Disabled items are dropped, so the result lists only what the user could click, in
            // menu order.
            var enabled = menu.Items.Cast<ToolStripItem>().Where(i => i.Enabled).Select(i => i.Text).ToArray();
            menu.Close();
            return enabled;
        }

        private static void MenuClick(PdmBrowserControl browser, TreeNode node, string item)
        {
            var menu = Menu(browser, node);
            // Single fails if the item is missing or listed twice, and the click runs before the
            // menu is closed.
            menu.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
            menu.Close();
        }

        /// <summary>
        /// Joins grid columns 1, 6, 5 and 7, in that order, with " | ".
        /// </summary>
        private static string[] Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join(" | ", r.Cells[1].Value, r.Cells[6].Value, r.Cells[5].Value, r.Cells[7].Value)).ToArray();

        private static void Wait(Task task)
        {
            Pump(() => task.IsCompleted);
            // GetResult rethrows the task's own exception rather than an AggregateException.
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Крутить очередь окон, пока не выполнится условие: ответы сервера возвращаются в панель через Invoke.
        /// Это модальный цикл, а не DoEvents: внутри DoEvents Mono не шлёт Application.Idle, и DialogDriver
        /// не увидел бы окна, открытые по ходу.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            // A condition that already holds returns at once without opening a window.
            if (done()) return;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The modal loop runs on a fully transparent 1×1 form placed off screen.
            using (var loop = new Form { ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-200, -200), Size = new System.Drawing.Size(1, 1) })
            using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
            {
                // Every 20 ms the timer tests the condition and closes the loop once it holds or
                // 30 seconds have passed.
                timer.Tick += (s, e) => { if (done() || DateTime.UtcNow > deadline) loop.Close(); };
                timer.Start();
                loop.ShowDialog();
            }
            // The condition is checked once more, so reaching the deadline turns into a
            // TimeoutException instead of a silent return.
            if (!done()) throw new TimeoutException("Панель PDM не дождалась ответа");
        }
    }
}
