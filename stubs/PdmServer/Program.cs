// Small working replacement for the PDM backend that ApiClient talks to (the real backend can't be had).
// Start: dotnet run --project stubs/PdmServer -- --urls http://127.0.0.1:8000 --data <folder>
// This file: start-up, errors, login, blob links, projects and folders, derivative catalogue.
using System.Text.Json;
using Microsoft.AspNetCore.Http.Json;

namespace PdmServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.Configure<JsonOptions>(o => Db.Configure(o.SerializerOptions));
            var app = builder.Build();
            Db.Open(app.Configuration["data"] ?? "pdm-data", Path.Combine(AppContext.BaseDirectory, "users.json"));

            // Запросы к данным выполняются по одному; содержимое файлов передаётся параллельно.
            var gate = new SemaphoreSlim(1, 1);
            app.Use(async (c, next) =>
            {
                bool blob = c.Request.Path.StartsWithSegments("/blobs");
                if (!blob) await gate.WaitAsync();
                try
                {
                    await next();
                    if (!blob && !HttpMethods.IsGet(c.Request.Method) && c.Response.StatusCode < 400) Db.Save();
                }
                catch (ApiError e) { await Error(c, e.Status, e.Code, e.Message, e.Extra); }
                catch (BadHttpRequestException e) { await Error(c, 400, "bad_request", "Неверный запрос: " + e.Message, null); }
                catch (Exception e) { await Error(c, 500, "internal_error", "Внутренняя ошибка сервера PDM: " + e.Message, null); }
                finally { if (!blob) gate.Release(); }
            });

            MapAuth(app);
            MapBlobs(app);
            MapProjects(app);
            Files.Map(app);
            app.MapFallback(() => { throw new ApiError(404, "not_found", "Нет такого адреса в API PDM"); });
            app.Run();
        }

        static Task Error(HttpContext c, int status, string code, string message, object extra)
        {
            c.Response.Clear();
            c.Response.StatusCode = status;
            var detail = new Dictionary<string, object> { ["code"] = code, ["message"] = message };
            if (extra != null) detail["plan"] = extra;
            return c.Response.WriteAsJsonAsync(new { detail }, Db.Wire);
        }

        static void MapAuth(WebApplication app)
        {
            app.MapPost("/auth/login", async (HttpContext c) =>
            {
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                string username = form?["username"], password = form?["password"];
                var u = Db.Seed.Users.FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
                if (u == null || !Db.PasswordOk(u, password))
                    throw new ApiError(401, "invalid_credentials", "Неверный логин или пароль");
                if (u.Demo)
                {
                    // Демо-доступ привязывается к первому компьютеру, с которого выполнен вход.
                    string device = c.Request.Headers["X-PDM-Device"].FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(device))
                        throw new ApiError(403, "device_unknown", "Демо-доступ работает только с аддином, который сообщает идентификатор компьютера. Обновите аддин.");
                    if (Db.S.DemoDevices.TryGetValue(u.Id, out var bound) && bound != device)
                        throw new ApiError(403, "demo_device_used", "Демо-доступ уже используется на другом компьютере. Для работы с этого компьютера нужна полная учётная запись.");
                    Db.S.DemoDevices[u.Id] = device;
                }
                return new { access_token = Db.Token(u), token_type = "bearer", is_admin = u.IsAdmin };
            });
            app.MapGet("/auth/me", (HttpContext c) =>
            {
                var u = Db.Auth(c);
                return new { id = u.Id, username = u.Username, full_name = u.FullName, email = u.Email, is_admin = u.IsAdmin, projects = Db.AccessOf(u) };
            });
            app.MapGet("/auth/my-access", (HttpContext c) => Db.AccessOf(Db.Auth(c)));
        }

        /// <summary>Загрузка и скачивание содержимого по одноразовым ссылкам, без токена.</summary>
        static void MapBlobs(WebApplication app)
        {
            Ticket Take(HttpContext c, Guid id, bool put)
            {
                string key = c.Request.Query["t"];
                if (key == null || !Db.Tickets.TryRemove(key, out var t) || t.Blob != id || t.Put != put || t.Expires < Db.Now)
                    throw new ApiError(403, "bad_link", "Ссылка недействительна или уже использована");
                return t;
            }
            app.MapPut("/blobs/{id:guid}", async (HttpContext c, Guid id) =>
            {
                Take(c, id, true);
                var path = Db.BlobPath(id);
                await using (var fs = File.Create(path + ".part")) await c.Request.Body.CopyToAsync(fs);
                File.Move(path + ".part", path, true);
                return new { size_bytes = new FileInfo(path).Length };
            });
            app.MapGet("/blobs/{id:guid}", (HttpContext c, Guid id) =>
            {
                Take(c, id, false);
                var path = Db.BlobPath(id);
                if (!File.Exists(path)) throw new ApiError(404, "not_found", "Содержимое не найдено");
                return Results.File(path, "application/octet-stream");
            });
        }

        /// <summary>Файлы в папках и те из них, что используются сборками вне этих папок.</summary>
        static (List<FileRec> Files, List<object> Blockers) Inside(List<Folder> folders)
        {
            var ids = folders.Select(f => f.Id).ToHashSet();
            var files = Db.S.Files.Where(f => ids.Contains(f.FolderId)).ToList();
            var inside = files.Select(f => f.Id).ToHashSet();
            var blockers = new List<object>();
            foreach (var f in files)
            {
                var usedBy = Db.S.Relations.Where(r => r.ChildId == f.Id && !inside.Contains(r.ParentId))
                    .Select(r => Db.FindFile(r.ParentId)).Where(p => p != null)
                    .Select(p => (object)new { file_id = p.Id, name = p.Name }).ToList();
                if (usedBy.Count > 0) blockers.Add(new { file_id = f.Id, file_name = f.Name, used_by = usedBy });
            }
            return (files, blockers);
        }

        static object Preview(List<Folder> folders)
        {
            var (files, blockers) = Inside(folders);
            return new { folder_count = folders.Count, file_count = files.Count, blockers };
        }

        static void DeleteFolders(List<Folder> folders)
        {
            var (files, blockers) = Inside(folders);
            if (blockers.Count > 0)
                throw new ApiError(409, "used_outside", "Удаление невозможно: часть файлов используется в сборках вне удаляемого содержимого");
            foreach (var f in files) Db.RemoveFile(f);
            Db.S.Folders.RemoveAll(folders.Contains);
        }

        static void CheckSiblingName(Guid projectId, Guid? parentId, string name, Guid? self)
        {
            Db.RequireName(name, "папки");
            if (Db.S.Folders.Any(f => f.ProjectId == projectId && f.ParentFolderId == parentId && f.Id != self &&
                                      string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "name_taken", $"Папка «{name}» здесь уже есть");
        }

        static void CheckProjectName(string name, Guid? self)
        {
            Db.RequireName(name, "проекта");
            if (Db.S.Projects.Any(p => p.Id != self && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "name_taken", $"Проект «{name}» уже есть");
        }

        static void MapProjects(WebApplication app)
        {
            app.MapGet("/projects", (HttpContext c) =>
            {
                var u = Db.Auth(c);
                return Db.S.Projects.Where(p => Db.Can(u, p.Id, null)).OrderBy(p => p.Name).Select(Db.ProjectDto).ToList();
            });
            app.MapPost("/projects", (HttpContext c, Req b) =>
            {
                Db.NeedAdmin(Db.Auth(c));
                CheckProjectName(b.Name, null);
                var p = new Project { Id = Guid.NewGuid(), Name = b.Name.Trim(), CreatedAt = Db.Now };
                Db.S.Projects.Add(p);
                return Db.ProjectDto(p);
            });
            app.MapPatch("/projects/{id:guid}", (HttpContext c, Guid id, Req b) =>
            {
                Db.NeedAdmin(Db.Auth(c));
                var p = Db.GetProject(id);
                CheckProjectName(b.Name, id);
                p.Name = b.Name.Trim();
                return Db.ProjectDto(p);
            });
            app.MapGet("/projects/{id:guid}/folders", (HttpContext c, Guid id) =>
            {
                Db.Need(Db.Auth(c), Db.GetProject(id).Id, null);
                return Db.S.Folders.Where(f => f.ProjectId == id).OrderBy(f => f.Name).Select(Db.FolderDto).ToList();
            });
            app.MapGet("/projects/{id:guid}/delete-preview", (HttpContext c, Guid id) =>
            {
                Db.NeedAdmin(Db.Auth(c));
                return Preview(Db.S.Folders.Where(f => f.ProjectId == Db.GetProject(id).Id).ToList());
            });
            app.MapDelete("/projects/{id:guid}", (HttpContext c, Guid id) =>
            {
                Db.NeedAdmin(Db.Auth(c));
                var p = Db.GetProject(id);
                DeleteFolders(Db.S.Folders.Where(f => f.ProjectId == id).ToList());
                Db.S.Projects.Remove(p);
                return Results.NoContent();
            });

            app.MapPost("/folders", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                var p = Db.GetProject(b.ProjectId ?? Guid.Empty);
                Db.Need(u, p.Id, "folder.create");
                if (b.ParentFolderId != null && Db.GetFolder(b.ParentFolderId.Value).ProjectId != p.Id)
                    throw new ApiError(400, "bad_parent", "Родительская папка принадлежит другому проекту");
                CheckSiblingName(p.Id, b.ParentFolderId, b.Name, null);
                var f = new Folder { Id = Guid.NewGuid(), ProjectId = p.Id, ParentFolderId = b.ParentFolderId, Name = b.Name.Trim(), CreatedAt = Db.Now };
                Db.S.Folders.Add(f);
                return Db.FolderDto(f);
            });
            app.MapGet("/folders/{id:guid}", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFolder(id);
                Db.Need(Db.Auth(c), f.ProjectId, null);
                return Db.FolderDto(f);
            });
            app.MapPatch("/folders/{id:guid}", (HttpContext c, Guid id, Req b) =>
            {
                var f = Db.GetFolder(id);
                Db.Need(Db.Auth(c), f.ProjectId, "folder.rename");
                CheckSiblingName(f.ProjectId, f.ParentFolderId, b.Name, f.Id);
                f.Name = b.Name.Trim();
                return Db.FolderDto(f);
            });
            app.MapPatch("/folders/{id:guid}/move", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFolder(id);
                var target = Db.GetProject(b.TargetProjectId ?? Guid.Empty);
                Db.Need(u, f.ProjectId, "folder.move");
                Db.Need(u, target.Id, "folder.move");
                var subtree = Db.Subtree(f);
                if (b.TargetParentFolderId != null)
                {
                    var parent = Db.GetFolder(b.TargetParentFolderId.Value);
                    if (parent.ProjectId != target.Id) throw new ApiError(400, "bad_parent", "Папка назначения принадлежит другому проекту");
                    if (subtree.Contains(parent)) throw new ApiError(400, "bad_parent", "Папку нельзя переместить в неё саму или во вложенную в неё папку");
                }
                CheckSiblingName(target.Id, b.TargetParentFolderId, f.Name, f.Id);
                f.ParentFolderId = b.TargetParentFolderId;
                foreach (var x in subtree) x.ProjectId = target.Id;
                return Db.FolderDto(f);
            });
            app.MapGet("/folders/{id:guid}/files", (HttpContext c, Guid id) =>
            {
                Db.Need(Db.Auth(c), Db.GetFolder(id).ProjectId, null);
                return Db.S.Files.Where(f => f.FolderId == id).OrderBy(f => f.Name).Select(Db.FileDto).ToList();
            });
            app.MapGet("/folders/{id:guid}/delete-preview", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFolder(id);
                Db.Need(Db.Auth(c), f.ProjectId, "folder.delete");
                return Preview(Db.Subtree(f));
            });
            app.MapDelete("/folders/{id:guid}", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFolder(id);
                Db.Need(Db.Auth(c), f.ProjectId, "folder.delete");
                DeleteFolders(Db.Subtree(f));
                return Results.NoContent();
            });

            app.MapGet("/settings/derivatives", (HttpContext c) => new
            {
                rules = Files.Rules, can_edit = Db.Auth(c).IsAdmin, catalog = Files.Catalog
            });
        }
    }
}
