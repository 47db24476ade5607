using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdmAddin.Api;
using PdmAddin.Core;
using Xunit;

namespace PdmAddin.Tests
{
    /// <summary>Сервер-замена PDM через ApiClient проекта: вход, версии, блокировки, связи и удаление, поиск.</summary>
    [Collection(PdmServerFixture.Collection)]
    public class PdmServerApiTests : IDisposable
    {
        private readonly PdmServerFixture _server;
        private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "pdm-api-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 6);

        public PdmServerApiTests(PdmServerFixture server)
        {
            _server = server;
            Directory.CreateDirectory(_tempDir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_tempDir, true); } catch (IOException) { }
        }

        private static Task<ApiException> Fails(Func<Task> call) => Assert.ThrowsAsync<ApiException>(call);

        /// <summary>Новая папка в демо-проекте.</summary>
        private async Task<FolderDto> NewFolderAsync(ApiClient api, string name)
        {
            var project = (await api.GetProjectsAsync()).Single(p => p.Name == "Демо-проект");
            return await api.CreateFolderAsync(project.Id, null, name + " " + _tag);
        }

        /// <summary>Выгрузка версии так, как это делает PdmService: upload-url, PUT по ссылке, upload-confirm.</summary>
        private async Task<UploadUrlResponse> UploadAsync(ApiClient api, Guid folderId, Guid? fileId, string name, string content,
                                                          Dictionary<string, string> properties = null)
        {
            var path = Path.Combine(_tempDir, name);
            File.WriteAllText(path, content);
            var upload = await api.RequestUploadUrlAsync(folderId, fileId, name, "версия");
            await api.UploadToS3Async(upload.UploadUrl, path);
            await api.ConfirmUploadAsync(upload.VersionId, PdmService.ComputeSha256(path), properties ?? new Dictionary<string, string>());
            return upload;
        }

        private async Task<string> DownloadAsync(ApiClient api, Guid fileId, int? version)
        {
            var link = await api.RequestDownloadUrlAsync(fileId, version);
            var path = Path.Combine(_tempDir, "download-" + Guid.NewGuid().ToString("N"));
            await api.DownloadFromS3Async(link.DownloadUrl, path);
            return File.ReadAllText(path);
        }

        [Fact]
        public async Task Login_ChecksPasswordTokenAndDemoDevice()
        {
            var admin = _server.Login("admin", "admin123");
            Assert.True(admin.CurrentIsAdmin);
            Assert.NotNull(admin.CurrentUserId);
            var project = (await admin.GetProjectsAsync()).Single(p => p.Name == "Демо-проект");

            var ivanov = _server.Login("ivanov", "ivanov123");
            Assert.False(ivanov.CurrentIsAdmin);
            Assert.NotEqual(admin.CurrentUserId, ivanov.CurrentUserId);
            Assert.True(ivanov.Can(project.Id, "file.edit"));
            Assert.Equal(403, (await Fails(() => ivanov.CreateProjectAsync("Чужой " + _tag))).StatusCode);
            var guest = _server.Login("guest", "guest123");
            Assert.False(guest.Can(project.Id, "file.edit"));

            var wrong = new ApiClient(_server.BaseUrl);
            Assert.Equal(401, (await Fails(() => wrong.LoginAsync("ivanov", "не тот"))).StatusCode);
            Assert.False(wrong.IsAuthenticated);
            Assert.Equal(401, (await Fails(() => wrong.GetProjectsAsync())).StatusCode);

            // Демо-доступ привязывается к первому компьютеру; с другого и без идентификатора вход отклоняется.
            var demo = _server.Login("demo", "demo123");
            Assert.Contains(await demo.GetProjectsAsync(), p => p.Id == project.Id);
            using (var http = new HttpClient())
            {
                foreach (var device in new[] { "other-computer", null })
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, _server.BaseUrl + "/auth/login")
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "demo", ["password"] = "demo123" })
                    };
                    if (device != null) request.Headers.Add("X-PDM-Device", device);
                    var response = await http.SendAsync(request);
                    Assert.Equal(403, (int)response.StatusCode);
                    var code = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["detail"]["code"];
                    Assert.Equal(device != null ? "demo_device_used" : "device_unknown", code);
                }
            }
        }

        [Fact]
        public async Task Upload_NewFileThenSecondVersion_DownloadsBackEqual()
        {
            var api = _server.Login("ivanov", "ivanov123");
            var folder = await NewFolderAsync(api, "Версии");
            var name = "Вал-" + _tag + ".m3d";

            var first = await UploadAsync(api, folder.Id, null, name, "версия один",
                new Dictionary<string, string> { ["Обозначение"] = "АБВ." + _tag });
            Assert.Equal(1, first.VersionNumber);
            var taken = await api.CheckNameAsync(name.ToUpperInvariant());
            Assert.False(taken.Available);
            Assert.Equal(first.FileId, taken.Existing.FileId);
            Assert.Equal(409, (await Fails(() => api.RequestUploadUrlAsync(folder.Id, first.FileId, name, null))).StatusCode);

            await api.CheckoutFilesAsync(new List<Guid> { first.FileId }, "");
            var second = await UploadAsync(api, folder.Id, first.FileId, name, "версия два");
            Assert.Equal(first.FileId, second.FileId);
            Assert.Equal(2, second.VersionNumber);

            // Содержимое, не совпавшее с контрольной суммой, версией не становится.
            var bad = await api.RequestUploadUrlAsync(folder.Id, first.FileId, name, null);
            var badPath = Path.Combine(_tempDir, "bad.m3d");
            File.WriteAllText(badPath, "испорчено");
            await api.UploadToS3Async(bad.UploadUrl, badPath);
            Assert.Equal(400, (await Fails(() => api.ConfirmUploadAsync(bad.VersionId, new string('0', 64), null))).StatusCode);

            Assert.Equal("версия два", await DownloadAsync(api, first.FileId, null));
            Assert.Equal("версия один", await DownloadAsync(api, first.FileId, 1));
            var details = await api.GetFileDetailsAsync(first.FileId);
            Assert.Equal(2, details.CurrentVersionNumber);
            Assert.Equal(new[] { 2, 1 }, details.Versions.Select(v => v.VersionNumber));
            Assert.Equal("АБВ." + _tag, details.CustomProperties["Обозначение"].ToString());
        }

        [Fact]
        public async Task Lock_HeldByOneUser_RefusesAnothersCheckinAndCheckout()
        {
            var ivanov = _server.Login("ivanov", "ivanov123");
            var petrov = _server.Login("petrov", "petrov123");
            var folder = await NewFolderAsync(ivanov, "Блокировки");
            var file = await UploadAsync(ivanov, folder.Id, null, "Корпус-" + _tag + ".m3d", "корпус");

            await ivanov.CheckoutFilesAsync(new List<Guid> { file.FileId }, "");
            var status = await petrov.GetLockStatusAsync(file.FileId);
            Assert.True(status.Locked);
            Assert.Equal(ivanov.CurrentUserId, status.LockedBy);

            Assert.Equal(403, (await Fails(() => petrov.CheckinAsync(status.LockId.Value))).StatusCode);
            Assert.Equal(409, (await Fails(() => petrov.CheckoutFilesAsync(new List<Guid> { file.FileId }, ""))).StatusCode);
            Assert.Equal(409, (await Fails(() => petrov.RequestUploadUrlAsync(folder.Id, file.FileId, "x", null))).StatusCode);
            Assert.True((await ivanov.GetLockStatusAsync(file.FileId)).Locked);

            await ivanov.CheckinAsync(status.LockId.Value);
            Assert.False((await petrov.GetLockStatusAsync(file.FileId)).Locked);
            Assert.DoesNotContain(await ivanov.GetMyLocksAsync(), l => l.FileIds.Contains(file.FileId));
        }

        [Fact]
        public async Task Relation_KeepsChildFromGoingAlone()
        {
            var ivanov = _server.Login("ivanov", "ivanov123");
            var petrov = _server.Login("petrov", "petrov123");
            var parts = await NewFolderAsync(ivanov, "Детали связи");
            var assemblies = await NewFolderAsync(ivanov, "Сборки связи");
            var part = await UploadAsync(ivanov, parts.Id, null, "Втулка-" + _tag + ".m3d", "втулка");
            var assembly = await UploadAsync(ivanov, assemblies.Id, null, "Узел-" + _tag + ".a3d", "узел");
            await ivanov.AddRelationAsync(assembly.FileId, part.FileId, 2, null, "Втулка-" + _tag + ".m3d");
            Assert.Equal(assembly.FileId, (await ivanov.GetWhereUsedAsync(part.FileId)).Single().FileId);

            // Папку с деталью, которую использует сборка из другой папки, удалить нельзя.
            var preview = await ivanov.GetFolderDeletePreviewAsync(parts.Id);
            Assert.Equal(assembly.FileId, preview.Blockers.Single().UsedBy.Single().FileId);
            Assert.Equal(409, (await Fails(() => ivanov.DeleteFolderAsync(parts.Id))).StatusCode);

            // Деталь удаляется только вместе со сборкой; сборка в check-out у другого — удаление запрещено целиком.
            var plan = await ivanov.GetDeletePlanAsync(new List<Guid> { part.FileId }, "object");
            var parent = plan.Items.Single(i => i.FileId == assembly.FileId);
            Assert.False(parent.Requested);
            Assert.Equal(part.FileId, parent.RequiredBy.Single().FileId);
            Assert.True(plan.Allowed);
            await petrov.CheckoutFilesAsync(new List<Guid> { assembly.FileId }, "");
            var refused = await Fails(() => ivanov.DeleteBatchAsync(new List<Guid> { part.FileId }, "object"));
            var fresh = ivanov.ReadDetailField<DeletePlanDto>(refused, "plan");
            Assert.False(fresh.Allowed);
            Assert.Equal("locked", fresh.Items.Single(i => i.FileId == assembly.FileId).Blockers.Single().Code);

            var lockId = (await petrov.GetLockStatusAsync(assembly.FileId)).LockId.Value;
            await petrov.CheckinAsync(lockId);
            var result = await ivanov.DeleteBatchAsync(new List<Guid> { part.FileId }, "object");
            Assert.Equal(2, result.DeletedObjects);
            Assert.Equal(404, (await Fails(() => ivanov.GetLockStatusAsync(part.FileId))).StatusCode);
            Assert.Empty(await ivanov.GetFilesBatchInfoAsync(new List<Guid> { part.FileId, assembly.FileId }));
        }

        [Fact]
        public async Task Search_ByMaskedNameAndProperty()
        {
            var ivanov = _server.Login("ivanov", "ivanov123");
            var folder = await NewFolderAsync(ivanov, "Поиск");
            var shaft = await UploadAsync(ivanov, folder.Id, null, "Ось-" + _tag + "-100.m3d", "ось 100",
                new Dictionary<string, string> { ["Наименование"] = "Ось длинная " + _tag });
            await UploadAsync(ivanov, folder.Id, null, "Ось-" + _tag + "-200.m3d", "ось 200");
            await UploadAsync(ivanov, folder.Id, null, "Крышка-" + _tag + ".m3d", "крышка");

            var byName = await ivanov.SearchFilesAsync("ось-" + _tag + "-*.M3D", null, null);
            Assert.Equal(new[] { "Ось-" + _tag + "-100.m3d", "Ось-" + _tag + "-200.m3d" }, byName.Select(r => r.Name));
            Assert.All(byName, r => Assert.Null(r.MatchedPropertyKey));

            var byValue = await ivanov.SearchFilesAsync(null, null, "*длинная " + _tag);
            Assert.Equal(shaft.FileId, byValue.Single().FileId);
            Assert.Equal("Наименование", byValue.Single().MatchedPropertyKey);
            Assert.Empty(await ivanov.SearchFilesAsync("Ось-" + _tag + "-*", "Наименование", "*короткая*"));
        }
    }
}
