using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PdmAddin.Core;
using PdmAddin.UI;
using SolidWorks.Interop.swconst;
using Xunit;
using static PdmAddin.Tests.AddinHarness;

namespace PdmAddin.Tests
{
    /// <summary>«Сохранить в PDM» в обеих надстройках: команда, окна, пакетное сохранение — против сервера-замены.</summary>
    [Collection(PdmServerFixture.Collection)]
    public class SaveToPdmTests
    {
        /// <summary>
        /// Caption of the dialog's save button. The tests press buttons by their text, so it must
        /// match the form exactly.
        /// </summary>
        private const string Save = "Сохранить отмеченные";
        private readonly PdmServerFixture _server;

        public SaveToPdmTests(PdmServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void NeverSavedDocumentIsSavedAsNewPart()
        {
            using (var h = ForSolidWorks(_server))
            using (var driver = new DialogDriver())
            {
                string name = h.Name("деталь");
                h.Sw.NewDocument("part");
                driver.On<ProjectFolderPickerForm>(f => PickFolder(f, "Детали"))
                    .On<CommentForm>(f => Answer(f, name))
                    .On<SaveToPdmForm>(f => Ready(f) && Click(f, Save));
                h.Commands.SaveToPdm();

                Assert.Contains("OK  " + name + ".sldprt: Файл добавлен в PDM как новый (версия 1)", driver.Messages.Last());
                var entry = h.Workspace.FindByFileName(name + ".sldprt");
                Assert.Equal(h.Sw.Active.GetPathName(), entry.LocalPath);
                Assert.Equal(h.Folder("Детали"), h.Api.GetFileAsync(entry.FileId).Result.FolderId);
                Assert.Equal(name, h.Api.GetFileDetailsAsync(entry.FileId).Result.Versions.Single().CustomProperties["Обозначение"]);
            }
        }

        [Fact]
        public void NewVersionOnlyUnderOwnCheckout()
        {
            using (var h = ForSolidWorks(_server))
            {
                string name = h.Name("скоба", ".sldprt");
                string path = h.Write(name, SwPart("ЗК-01.002", "Скоба"));
                h.Open(path);
                SaveToPdm(h, f => Ready(f) && Click(f, Save));
                Guid id = h.Workspace.FindByLocalPath(path).FileId;

                // Без check-out сервис новую версию не выгружает.
                var plan = SavePlanBuilder.BuildAsync(h.Api, h.Workspace, h.Pdm.Cad, h.Pdm.Cad.GetActiveDocument()).Result;
                // No dialog takes part here, so the refusal is read from the batch result item
                // itself.
                var refused = h.Pdm.SaveBatchAsync(plan, "", true).Result.Items.Single();
                Assert.False(refused.Success);
                Assert.Contains("не в check-out", refused.Message);

                // Чужой check-out: окно не сохраняет и называет владельца.
                var petrov = _server.Login("petrov", "petrov123");
                var foreign = petrov.CheckoutFilesAsync(new List<Guid> { id }, "").Result;
                Assert.Equal("Эти объекты заблокированы другими пользователями — снимите с них отметку или дождитесь check-in:\n\n"
                    + name + " — petrov", SaveToPdm(h, f => Ready(f) && Click(f, Save) && Click(f, "Отмена")).Single());
                // Releases the other user's lock so that our own check-out below can take it.
                petrov.CheckinAsync(foreign.Id).Wait();

                // Свой check-out, правка, версия с комментарием и check-in после сохранения.
                using (new DialogDriver()) h.Commands.Checkout();
                // A changed property, so the new version can be told apart from version 1.
                h.Sw.Active.Extension[""].Add3("Наименование", (int)swCustomInfoType_e.swCustomInfoText, "Скоба удлинённая",
                    (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                var summary = SaveToPdm(h, f =>
                {
                    if (!Ready(f)) return false;
                    Find<TextBox>(f, t => t.Multiline).Text = "удлинена";
                    return Click(f, Save);
                }).Last();
                Assert.Contains("OK  " + name + ": Версия 2 сохранена в PDM", summary);
                var details = h.Api.GetFileDetailsAsync(id).Result;
                // Versions come newest first, so Versions[0] is version 2.
                Assert.Equal(new[] { 2, 1 }, details.Versions.Select(v => v.VersionNumber));
                Assert.Equal("удлинена", details.Versions[0].Comment);
                Assert.Equal("Скоба удлинённая", details.Versions[0].CustomProperties["Наименование"]);
                // Saving from our own check-out checks the file back in.
                Assert.False(details.Locked);
            }
        }

        [Fact]
        public void AssemblyIsSavedWithComponentsStubSpecificationAndDrawing()
        {
            using (var h = ForKompas(_server))
            {
                string part = h.Name("стойка", ".m3d"), asm = h.Name("рама", ".a3d"), drw = h.Name("рама", ".cdw"), spec = h.Name("рама", ".spw");
                // A standard item has no file of its own and is named by its marking plus the
                // model extension.
                string bolt = h.Name("Болт М8") + ".m3d";
                h.Write(part, KompasPart("ИЦ.200.001", "Стойка"));
                h.Write(drw, new { Views = new[] { new { Name = "Вид 1", Source = asm } } });
                h.Write(spec, new { Attached = new[] { asm, drw } });
                // The part appears twice, so its link to the assembly gets quantity 2. The bolt
                // carries quantity 4.
                h.Open(h.Write(asm, new
                {
                    Marking = "ИЦ.200.000",
                    Components = new object[]
                    {
                        new { File = part }, new { File = part, Offset = new[] { 0, 0, 50 } },
                        new { Standard = true, Marking = h.Name("Болт М8"), Name = "Болт", Quantity = 4 }
                    },
                    Specifications = new[] { spec }
                }));

                // "Папка всем новым..." assigns the picked folder ("Сборки") to every new row,
                // including the part.
                var summary = SaveToPdm(h, f => Ready(f) && Click(f, "Папка всем новым...") && Click(f, Save), "Сборки")
                    .Last().Split('\n').Where(l => l.StartsWith("OK")).ToList();
                // Part, assembly, drawing, specification and the bolt stub each give one OK line.
                Assert.Equal(5, summary.Count);
                Assert.Contains("OK  " + bolt + ": Стандартное изделие заведено в PDM объектом без файла", summary);

                Func<string, Guid> id = n => h.Workspace.FindByFileName(n).FileId;
                // Sorted by name so the comparison does not depend on the order the server
                // returns.
                Func<string, string[]> children = n => h.Api.GetChildrenAsync(id(n)).Result
                    .OrderBy(c => c.FileName).Select(c => c.FileName + " x" + c.Quantity).ToArray();
                Assert.Equal(new[] { bolt + " x4", part + " x2" }, children(asm));
                // A drawing is linked to the model its view is taken from.
                Assert.Equal(new[] { asm + " x1" }, children(drw));
                // A specification is linked to each attached document.
                Assert.Equal(new[] { asm + " x1", drw + " x1" }, children(spec));
                Assert.True(h.Api.CheckNameAsync(bolt).Result.Existing.IsStub);
                Assert.Equal(h.Folder("Сборки"), h.Api.GetFileAsync(id(part)).Result.FolderId);
            }
        }

        [Fact]
        public void DerivativesAreExportedAndUploaded()
        {
            using (var h = ForKompas(_server))
            {
                string part = h.Name("планка", ".m3d"), drw = h.Name("планка", ".cdw");
                h.Write(drw, new { Views = new[] { new { Name = "Вид 1", Source = part } } });
                h.Open(h.Write(part, KompasPart("ИЦ.100.001", "Планка", sheetMetal: true)));

                // Чертёж находит «Связанные чертежи...»; к производным по умолчанию добавляется развёртка.
                int step = 0;
                string summary = SaveToPdm(h, f =>
                {
                    if (!Ready(f)) return false;
                    // Negated because the click succeeding must still mean "not finished yet".
                    if (step++ == 0) return !Click(f, "Связанные чертежи...");
                    Find<CheckBox>(f, c => c.Text.StartsWith("Развёртка")).Checked = true;
                    return Click(f, "Папка всем новым...") && Click(f, Save);
                }, "Детали", "Добавить найденные чертежи").Last();
                Assert.Contains("OK  " + part + ": Файл добавлен в PDM как новый (версия 1); производные: 3D модель (*.glb), STEP (*.step), Развёртка (*.dxf)", summary);
                Assert.Contains("OK  " + drw + ": Файл добавлен в PDM как новый (версия 1); производные: PDF (*.pdf)", summary);

                Assert.Equal(new[] { "dxf_flat", "step", "web3d" }, Derivatives(h, part).Select(d => (string)d["kind"]).OrderBy(k => k));
                Assert.Equal("pdf", (string)Derivatives(h, drw).Single()["kind"]);

                // GLB (VRML детали через VrmlToGlb) читается: glTF 2.0, JSON-чанк с сеткой пластины — 12 треугольников.
                byte[] glb = Derivative(h, part, "web3d");
                // GLB header: bytes 0–3 are the magic, 4–7 the container version (2), and 8–11 the
                // total file length.
                Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
                Assert.Equal(2u, BitConverter.ToUInt32(glb, 4));
                Assert.Equal((uint)glb.Length, BitConverter.ToUInt32(glb, 8));
                // The first chunk's length sits at offset 12 and its type at 16, so the JSON text
                // starts at offset 20.
                var gltf = JObject.Parse(Encoding.UTF8.GetString(glb, 20, (int)BitConverter.ToUInt32(glb, 12)));
                // Index counts summed over all primitives: 12 triangles × 3 = 36.
                Assert.Equal(36, gltf["meshes"][0]["primitives"].Sum(p => (int)gltf["accessors"][(int)p["indices"]]["count"]));
            }
        }

        [Fact]
        public void SolidWorksDrawingOfTwoSheetsIsSavedWithBothModelsAndFlatPattern()
        {
            using (var h = ForSolidWorks(_server))
            {
                // Лист 1 — деталь, лист 2 — листовая пластина (образец заменителя) с развёрткой.
                string part = h.Name("ось", ".sldprt"), plate = h.Name("пластина", ".sldprt"), drw = h.Name("ось", ".slddrw");
                h.Write(part, SwPart("ОС-01.001", "Ось"));
                File.Copy(Path.Combine(Root(), "stubs", "SolidWorks", "samples", "plate.sldprt"), Path.Combine(h.Dir, plate));
                h.Open(h.Write(drw, new
                {
                    type = "drawing",
                    sheets = new[] { part, plate }.Select((m, i) => new
                    {
                        name = "Лист" + (i + 1),
                        views = new[] { new { name = "Вид" + (i + 1), type = "named", model = m } }
                    })
                }));

                SaveToPdm(h, f =>
                {
                    if (!Ready(f)) return false;
                    Find<CheckBox>(f, c => c.Text.StartsWith("Развёртка")).Checked = true;
                    return Click(f, Save);
                });
                Func<string, Guid> id = n => h.Workspace.FindByFileName(n).FileId;
                // Both sheets' models become children, compared without regard to order.
                Assert.Equal(new[] { part, plate }.OrderBy(n => n), h.Api.GetChildrenAsync(id(drw)).Result.Select(c => c.FileName).OrderBy(n => n));
                // POLYLINE entities show the flat pattern contains geometry.
                Assert.Contains("POLYLINE", Encoding.UTF8.GetString(Derivative(h, plate, "dxf_flat")));
            }
        }

        [Fact]
        public void DialogRowsShowPdmState()
        {
            using (var h = ForKompas(_server))
            {
                string fresh = h.Name("новая", ".m3d"), taken = h.Name("занятая", ".m3d"), locked = h.Name("чужая", ".m3d");
                string asm = h.Name("узел", ".a3d"), stub = h.Name("Шайба 8") + ".m3d", adoptable = h.Name("втулка", ".m3d");
                h.Write(fresh, KompasPart("ИЦ.300.001", "Новая"));
                string takenPath = h.Write(taken, KompasPart("ИЦ.300.002", "Занятая"));
                string lockedPath = h.Write(locked, KompasPart("ИЦ.300.003", "Чужая"));
                string adoptablePath = h.Write(adoptable, KompasPart(h.Name("ИЦ.300.005"), "Втулка"));
                string asmPath = h.Write(asm, new
                {
                    Components = new object[]
                    {
                        new { File = fresh }, new { File = taken }, new { File = locked },
                        new { Standard = true, Marking = h.Name("Шайба 8"), Name = "Шайба" }
                    }
                });

                // Имя «занятой» уже у файла Петрова; «чужая» — в PDM и в check-out у Петрова;
                // у Петрова же заглушка с именем по обозначению «втулки».
                var petrov = _server.Login("petrov", "petrov123");
                // The other user's file is created through the full upload sequence: request a
                // URL, upload the file, confirm with its SHA-256.
                var upload = petrov.RequestUploadUrlAsync(h.Folder("Детали"), null, taken, "").Result;
                petrov.UploadToS3Async(upload.UploadUrl, takenPath).Wait();
                petrov.ConfirmUploadAsync(upload.VersionId, PdmService.ComputeSha256(takenPath), null).Wait();
                // This stub's name equals the adoptable part's marking plus extension.
                petrov.CreateStubAsync(h.Name("ИЦ.300.005") + ".m3d", h.Folder("Детали"), null).Wait();
                var doc = h.Pdm.Cad.Open(lockedPath, out _);
                // Uploaded by us so the workspace holds the FileId the check-out below needs.
                h.Pdm.UploadNewFileAsync(doc, h.ProjectId, h.Folder("Детали"), "").Wait();
                h.Pdm.Cad.Close(doc);
                petrov.CheckoutFilesAsync(new List<Guid> { h.Workspace.FindByLocalPath(lockedPath).FileId }, "").Wait();

                // Rows are in dialog order, not component order. The file checked out by another
                // user is the only unticked row.
                Assert.Equal(new[]
                {
                    asm + " | новый (ещё не в PDM) | — | True",
                    taken + " | имя занято в PDM | — | True",
                    fresh + " | новый (ещё не в PDM) | — | True",
                    locked + " | не загружен (облегчённый) | check-out: petrov | False",
                    stub + " | стандартное изделие (будет заведено без файла) | — | True"
                }, Rows(h, asmPath));
                // A stub with the same marking does not make the name taken; the row stays new and
                // ticked.
                Assert.Equal(adoptable + " | новый (в PDM есть заглушка с тем же обозначением) | — | True", Rows(h, adoptablePath).Single());
            }
        }

        /// <summary>
        /// Two levels above this source file's directory, taken from the compile-time path, so the
        /// sources must still be at that location.
        /// </summary>
        private static string Root([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", ".."));

        /// <summary>Производные первой версии файла <paramref name="name"/>, как их отдаёт сервер.</summary>
        private JArray Derivatives(AddinHarness h, string name)
        {
            // Only version 1 is queried, which fits the single-version files these tests check.
            using (var http = Authorized(h))
                return JArray.Parse(http.GetStringAsync(_server.BaseUrl + "/files/"
                    + h.Workspace.FindByFileName(name).FileId + "/derivatives?version_number=1").Result);
        }

        /// <summary>Содержимое производной <paramref name="kind"/> первой версии файла <paramref name="name"/>.</summary>
        private byte[] Derivative(AddinHarness h, string name, string kind)
        {
            using (var http = Authorized(h))
                return http.GetByteArrayAsync((string)Derivatives(h, name).Single(d => (string)d["kind"] == kind)["download_url"]).Result;
        }

        /// <summary>
        /// The caller owns the client and disposes it.
        /// </summary>
        private static HttpClient Authorized(AddinHarness h)
        {
            var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", h.Api.AccessToken);
            return http;
        }

        /// <summary>
        /// Команда «Сохранить в PDM»: окно ведёт <paramref name="form"/>, папка новых — <paramref name="folder"/>,
        /// на сообщения с <paramref name="yes"/> — «Да». Возвращает тексты показанных сообщений (последнее — итог).
        /// </summary>
        private static List<string> SaveToPdm(AddinHarness h, Func<SaveToPdmForm, bool> form, string folder = "Детали", string yes = null)
        {
            using (var driver = new DialogDriver())
            {
                // Registered before the command starts, because the prompt appears while the
                // command runs.
                if (yes != null) driver.OnMessage(yes, DialogResult.Yes);
                driver.On<ProjectFolderPickerForm>(f => PickFolder(f, folder)).On(form);
                h.Commands.SaveToPdm();
                return driver.Messages;
            }
        }

        /// <summary>Строки окна «Сохранить в PDM» для документа: файл | состояние | блокировка | отметка (окно — «Отмена»).</summary>
        private static string[] Rows(AddinHarness h, string path)
        {
            h.Open(path);
            string[] rows = null;
            SaveToPdm(h, f =>
            {
                if (!Ready(f)) return false;
                // Cells 1–3 come first and cell 0, the tick box, comes last, giving the "file |
                // state | lock | tick" format.
                rows = Find<DataGridView>(f).Rows.Cast<DataGridViewRow>()
                    .Select(r => string.Join(" | ", r.Cells[1].Value, r.Cells[2].Value, r.Cells[3].Value, r.Cells[0].Value)).ToArray();
                // Cancel, so reading the rows saves nothing.
                return Click(f, "Отмена");
            });
            return rows;
        }
    }
}
