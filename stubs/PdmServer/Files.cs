// Small working replacement for the PDM backend that ApiClient talks to (the real backend can't be had).
// This file: files, versions, derivatives, locks, relations, version trees, deletion and search.
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PdmServer
{
    public class DerivType
    {
        public string Code, Label, Description; public bool Inline, SheetMetalOnly, Heavy;
        public List<string> DocTypes; public Dictionary<string, string> Extensions; public List<string> Cads;
    }

    public class TreeItem
    {
        public Guid FileId; public string Name; public int Depth; public bool IsRoot; public Guid? VersionId; public int? VersionNumber;
        public int? CurrentVersionNumber; public long? SizeBytes; public string Status; public string Source; public bool HasContent;
        public bool IsStub; public List<string> ReferenceNames = new List<string>(); public List<string> Parents = new List<string>();
        public int Quantity; public List<int> OtherVersions = new List<int>();
    }

    public record Blocker(string Code, string Message);

    public class PlanItem
    {
        [JsonIgnore] public FileRec F; [JsonIgnore] public HashSet<Guid> By = new HashSet<Guid>();
        public Guid FileId; public string Name; public string Mode; public bool Requested; public List<object> RequiredBy = new List<object>();
        public bool DeletesObject; public Guid? ProjectId; public string ProjectName; public string FolderPath; public string Status;
        public bool Locked; public string LockedByUsername; public int VersionCount; public int? CurrentVersionNumber;
        public int? DeleteVersionNumber; public int DerivativeCount; public bool CanDelete; public List<Blocker> Blockers = new List<Blocker>();
    }

    public static class Files
    {
        public static readonly Dictionary<string, object> Rules = new Dictionary<string, object>
        {
            ["part"] = new[] { "web3d", "step" }, ["assembly"] = new[] { "web3d" }, ["drawing"] = new[] { "pdf" },
            ["specification"] = new[] { "pdf" }, ["options"] = new Dictionary<string, object> { ["edrawing_measure"] = true }
        };

        public static readonly List<DerivType> Catalog = new List<DerivType>
        {
            new DerivType { Code = "web3d", Label = "3D модель (*.glb)", Description = "Модель для просмотра в браузере", Inline = true,
                DocTypes = new List<string> { "part", "assembly" }, Extensions = new Dictionary<string, string> { ["part"] = ".glb", ["assembly"] = ".glb" },
                Cads = new List<string> { "kompas", "solidworks" } },
            new DerivType { Code = "edrawing", Label = "eDrawings", Description = "Файл eDrawings для просмотра и измерений",
                DocTypes = new List<string> { "part", "assembly", "drawing" },
                Extensions = new Dictionary<string, string> { ["part"] = ".eprt", ["assembly"] = ".easm", ["drawing"] = ".edrw" },
                Cads = new List<string> { "solidworks" } },
            new DerivType { Code = "step", Label = "STEP (*.step)", Description = "Обменный формат 3D", Heavy = true,
                DocTypes = new List<string> { "part", "assembly" }, Extensions = new Dictionary<string, string> { ["part"] = ".step", ["assembly"] = ".step" },
                Cads = new List<string>() },
            new DerivType { Code = "dxf_flat", Label = "Развёртка (*.dxf)", Description = "Развёртка листовой детали", SheetMetalOnly = true,
                DocTypes = new List<string> { "part" }, Extensions = new Dictionary<string, string> { ["part"] = ".dxf" }, Cads = new List<string>() },
            new DerivType { Code = "pdf", Label = "PDF (*.pdf)", Description = "Чертёж или спецификация в PDF",
                DocTypes = new List<string> { "drawing", "specification" },
                Extensions = new Dictionary<string, string> { ["drawing"] = ".pdf", ["specification"] = ".pdf" }, Cads = new List<string>() },
        };

        static readonly Dictionary<string, string> DocTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".sldprt"] = "part", [".m3d"] = "part", [".sldasm"] = "assembly", [".a3d"] = "assembly",
            [".slddrw"] = "drawing", [".cdw"] = "drawing", [".spw"] = "specification"
        };

        const int MaxPlan = 500;

        static int? QInt(HttpContext c, string key) => int.TryParse(c.Request.Query[key], out var n) ? n : (int?)null;

        static string Q(HttpContext c, string key)
        {
            string v = c.Request.Query[key];
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }

        static string StatusText(string s) => s == "in_progress" ? "В работе" : s == "review" ? "На согласовании" : s == "released" ? "Утверждён" : s;

        static void NeedWrite(User u, FileRec f)
        {
            var p = Db.ProjectOf(f);
            if (!Db.Can(u, p, "file.edit") && !Db.Can(u, p, "file.create")) Db.Need(u, p, "file.edit");
        }

        static void NeedMyLock(User u, FileRec f)
        {
            var l = Db.LockOf(f.Id);
            if (l == null || l.CreatedBy != u.Id)
                throw new ApiError(409, "not_locked", l == null
                    ? $"Файл «{f.Name}» не в check-out — выполните Check-out перед сохранением"
                    : $"Файл «{f.Name}» в check-out у пользователя {Db.UserName(l.CreatedBy)}");
        }

        static void SetName(FileRec f, string name)
        {
            if (!string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && !f.PreviousNames.Contains(f.Name))
                f.PreviousNames.Add(f.Name);
            f.Name = name;
        }

        static void NameFree(User u, string name, Guid? self)
        {
            var e = Db.FindByName(name, self);
            if (e == null) return;
            var where = Db.Can(u, Db.ProjectOf(e), null)
                ? $"{Db.GetProject(Db.ProjectOf(e)).Name} / {Db.FolderPath(e.FolderId)}" : "проекте, к которому у вас нет доступа";
            throw new ApiError(409, "name_taken", $"Имя «{name}» уже занято объектом в {where}. Имена файлов в PDM уникальны во всём хранилище.");
        }

        static string Suggest(string name, Guid? exclude)
        {
            var ext = Path.GetExtension(name);
            var stem = name.Substring(0, name.Length - ext.Length);
            for (int i = 2; ; i++)
                if (Db.FindByName($"{stem}_{i}{ext}", exclude) == null) return $"{stem}_{i}{ext}";
        }

        static object Lockish(FileRec f)
        {
            var l = Db.LockOf(f.Id);
            return new { locked = l != null, lock_id = l?.Id, locked_by = l?.CreatedBy, locked_at = l?.CreatedAt, comment = l?.Comment, locked_by_username = l == null ? null : Db.UserName(l.CreatedBy) };
        }

        static object BatchInfo(FileRec f)
        {
            var l = Db.LockOf(f.Id);
            var pid = Db.ProjectOf(f);
            return new
            {
                file_id = f.Id, name = f.Name, status = f.Status, project_id = pid, project_name = Db.GetProject(pid).Name,
                folder_id = f.FolderId, folder_path = Db.FolderPath(f.FolderId), locked = l != null, lock_id = l?.Id,
                locked_by = l?.CreatedBy, locked_by_username = l == null ? null : Db.UserName(l.CreatedBy), locked_at = l?.CreatedAt,
                current_version_number = f.Current?.Number, current_version_created_at = f.Current?.CreatedAt, updated_at = f.UpdatedAt,
                is_stub = f.IsStub
            };
        }

        static object Brief(User u, FileRec f)
        {
            var pid = Db.ProjectOf(f);
            bool vis = Db.Can(u, pid, null);
            return new
            {
                file_id = f.Id, name = f.Name, status = f.Status, project_id = vis ? pid : (Guid?)null,
                project_name = vis ? Db.GetProject(pid).Name : null, folder_id = f.FolderId, folder_path = vis ? Db.FolderPath(f.FolderId) : null,
                has_content = f.Versions.Count > 0, is_stub = f.IsStub, current_version_number = f.Current?.Number, updated_at = f.UpdatedAt
            };
        }

        static object StubDto(FileRec f, bool created) => new
        {
            file_id = f.Id, name = f.Name, project_id = Db.ProjectOf(f), folder_id = f.FolderId, created, has_content = f.Versions.Count > 0
        };

        static object Bom(Relation r, FileRec other) => new
        {
            relation_id = r.Id, file_id = other.Id, file_name = other.Name, quantity = r.Quantity,
            reference_designator = r.ReferenceDesignator, child_reference_name = r.ChildReferenceName
        };

        static object RelationDto(Relation r) => new
        {
            id = r.Id, parent_file_id = r.ParentId, child_file_id = r.ChildId, quantity = r.Quantity,
            reference_designator = r.ReferenceDesignator, child_reference_name = r.ChildReferenceName
        };

        /// <summary>Все потомки по связям (без самого файла), каждый один раз.</summary>
        static List<FileRec> Descendants(FileRec root)
        {
            var list = new List<FileRec>();
            var queue = new Queue<Guid>(new[] { root.Id });
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                foreach (var r in Db.S.Relations.Where(r => r.ParentId == id))
                {
                    var c = Db.FindFile(r.ChildId);
                    if (c == null || c == root || list.Contains(c)) continue;
                    list.Add(c);
                    queue.Enqueue(c.Id);
                }
            }
            return list;
        }

        static LockRec Checkout(User u, List<FileRec> files, string comment)
        {
            foreach (var f in files)
            {
                Db.Need(u, Db.ProjectOf(f), "file.edit");
                var l = Db.LockOf(f.Id);
                if (l != null && l.CreatedBy != u.Id)
                    throw new ApiError(409, "locked", $"Файл «{f.Name}» уже в check-out у пользователя {Db.UserName(l.CreatedBy)}");
                if (f.Status != "in_progress")
                    throw new ApiError(409, "status", $"Check-out разрешён только в статусе «В работе», а у «{f.Name}» — «{StatusText(f.Status)}»");
            }
            var free = files.Where(f => Db.LockOf(f.Id) == null).Select(f => f.Id).ToList();
            if (free.Count == 0) return Db.LockOf(files[0].Id);
            var lk = new LockRec { Id = Guid.NewGuid(), CreatedBy = u.Id, CreatedAt = Db.Now, Comment = comment, FileIds = free };
            Db.S.Locks.Add(lk);
            return lk;
        }

        // ---------- состав версий ----------

        record Child(Guid Id, FileRec F, VersionRec V, string RefName, int Qty, string Source);

        static VersionRec At(FileRec c, DateTime t) => c.Versions.LastOrDefault(x => x.CreatedAt <= t) ?? c.Versions.FirstOrDefault();

        /// <summary>Прямой состав версии: из снимка, а без снимка — по связям и датам версий.</summary>
        static List<Child> ChildrenOf(FileRec f, VersionRec v, bool latest)
        {
            var list = new List<Child>();
            if (v?.Snapshot != null)
                foreach (var s in v.Snapshot)
                {
                    var c = Db.FindFile(s.ChildFileId);
                    var cv = c == null ? null : latest ? c.Current : c.Version(s.VersionNumber) ?? At(c, v.CreatedAt);
                    list.Add(new Child(s.ChildFileId, c, cv, s.ChildReferenceName, s.Quantity ?? 1, c == null ? "missing" : latest ? "latest" : "snapshot"));
                }
            else
                foreach (var r in Db.S.Relations.Where(r => r.ParentId == f.Id))
                {
                    var c = Db.FindFile(r.ChildId);
                    var cv = latest || v == null || v == f.Current ? c.Current : At(c, v.CreatedAt);
                    list.Add(new Child(r.ChildId, c, cv, r.ChildReferenceName, r.Quantity, latest ? "latest" : "reconstructed"));
                }
            return list;
        }

        static TreeItem Item(Guid id, FileRec f, VersionRec v, string source, int depth) => new TreeItem
        {
            FileId = id, Name = f?.Name, Depth = depth, VersionId = v?.Id, VersionNumber = v?.Number, CurrentVersionNumber = f?.Current?.Number,
            SizeBytes = v?.SizeBytes, Status = f?.Status, Source = source, HasContent = v != null && !f.IsStub, IsStub = f?.IsStub ?? false
        };

        static object VersionTree(HttpContext c, FileRec f)
        {
            var n = QInt(c, "version_number");
            bool latest = Q(c, "mode") == "latest";
            var v = f.Version(n);
            if (n != null && v == null) throw new ApiError(404, "version_not_found", $"У «{f.Name}» нет версии {n}");
            var source = v == null ? "missing" : latest ? "latest" : v.Snapshot != null ? "snapshot"
                : Db.S.Relations.Any(r => r.ParentId == f.Id) ? "reconstructed" : "snapshot";
            var root = Item(f.Id, f, v, source, 0);
            root.IsRoot = true;
            var items = new List<TreeItem> { root };
            bool truncated = false;
            void Walk(FileRec parent, VersionRec pv, int depth)
            {
                foreach (var ch in ChildrenOf(parent, pv, latest).Where(x => x.Id != f.Id))
                {
                    var it = items.FirstOrDefault(i => i.FileId == ch.Id);
                    bool fresh = it == null;
                    if (fresh) items.Add(it = Item(ch.Id, ch.F, ch.V, ch.Source, depth));
                    else if (ch.V != null && ch.V.Number != it.VersionNumber && !it.OtherVersions.Contains(ch.V.Number)) it.OtherVersions.Add(ch.V.Number);
                    if (it.Name == null) it.Name = ch.RefName;
                    it.Quantity += ch.Qty;
                    if (!string.IsNullOrEmpty(ch.RefName) && !it.ReferenceNames.Contains(ch.RefName, StringComparer.OrdinalIgnoreCase)) it.ReferenceNames.Add(ch.RefName);
                    if (!it.Parents.Contains(parent.Name)) it.Parents.Add(parent.Name);
                    if (fresh && ch.F != null)
                    {
                        if (depth >= 64) truncated = true;
                        else Walk(ch.F, ch.V, depth + 1);
                    }
                }
            }
            Walk(f, v, 1);
            var outdated = items.Count(i => !i.IsRoot && i.VersionNumber != null && i.CurrentVersionNumber != null && i.VersionNumber != i.CurrentVersionNumber);
            return new
            {
                root_file_id = f.Id, root_name = f.Name, version_number = v?.Number, mode = latest ? "latest" : "snapshot", source,
                snapshot_available = v?.Snapshot != null, differs_from_latest = !latest && (outdated > 0 || items.Any(i => i.Source == "missing")),
                outdated_count = outdated, truncated, items
            };
        }

        // ---------- удаление ----------

        static (object Dto, bool Allowed, List<PlanItem> Items) Plan(User u, List<Guid> ids, string mode)
        {
            bool last = mode == "last_version";
            if (!last && mode != "object") throw new ApiError(400, "bad_mode", $"Неизвестный режим удаления «{mode}»");
            var items = new List<PlanItem>();
            var missing = new List<Guid>();
            bool truncated = false;
            PlanItem Add(FileRec f, PlanItem by)
            {
                var it = items.FirstOrDefault(i => i.F == f);
                if (it == null)
                {
                    if (items.Count >= MaxPlan) { truncated = true; return null; }
                    items.Add(it = new PlanItem { F = f, FileId = f.Id, Name = f.Name, Mode = mode, DeletesObject = !last || f.Versions.Count <= 1 });
                }
                if (by == null) it.Requested = true;
                else if (it.By.Add(by.FileId)) it.RequiredBy.Add(new { file_id = by.FileId, name = by.Name });
                return it;
            }
            foreach (var id in (ids ?? new List<Guid>()).Distinct())
            {
                var f = Db.FindFile(id);
                if (f == null) missing.Add(id); else Add(f, null);
            }
            // Вместе с объектом удаляются сборки, в которые он входит; с версией — сборки, в сохранённом составе которых она лежит.
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var parents = new List<FileRec>();
                if (it.DeletesObject) parents.AddRange(Db.S.Relations.Where(r => r.ChildId == it.FileId).Select(r => Db.FindFile(r.ParentId)));
                var v = it.F.Current;
                if (last && v != null)
                    foreach (var p in Db.S.Files)
                        foreach (var pv in p.Versions.Where(x => x.Snapshot != null && x.Snapshot.Any(s => s.ChildFileId == it.FileId && s.VersionNumber == v.Number)))
                        {
                            if (pv == p.Current) { parents.Add(p); continue; }
                            Add(p, it)?.Blockers.Add(new Blocker("not_last_version",
                                $"версия {v.Number} «{it.Name}» входит в состав версии {pv.Number} «{p.Name}», а она не последняя"));
                        }
                foreach (var p in parents.Where(p => p != null).Distinct()) Add(p, it);
            }
            foreach (var it in items)
            {
                var f = it.F;
                var pid = Db.ProjectOf(f);
                bool vis = Db.Can(u, pid, null);
                var l = Db.LockOf(f.Id);
                it.ProjectId = vis ? pid : (Guid?)null;
                it.ProjectName = vis ? Db.GetProject(pid).Name : null;
                it.FolderPath = vis ? Db.FolderPath(f.FolderId) : null;
                it.Status = f.Status;
                it.Locked = l != null;
                it.LockedByUsername = l == null ? null : Db.UserName(l.CreatedBy);
                it.VersionCount = f.Versions.Count;
                it.CurrentVersionNumber = f.Current?.Number;
                it.DeleteVersionNumber = last ? f.Current?.Number : null;
                it.DerivativeCount = it.DeletesObject ? f.Versions.Sum(x => x.Derivatives.Count) : f.Current?.Derivatives.Count ?? 0;
                if (!vis) it.Blockers.Add(new Blocker("no_access", "нет доступа к проекту этого объекта"));
                else if (!Db.Can(u, pid, "file.delete")) it.Blockers.Add(new Blocker("no_permission", "нет права на удаление в проекте «" + it.ProjectName + "»"));
                if (l != null && l.CreatedBy != u.Id) it.Blockers.Add(new Blocker("locked", "в check-out у пользователя " + it.LockedByUsername));
                if (f.Status != "in_progress") it.Blockers.Add(new Blocker("status", "статус «" + StatusText(f.Status) + "» — удалять можно только объекты «В работе»"));
                it.CanDelete = it.Blockers.Count == 0;
            }
            int blocked = items.Count(i => !i.CanDelete);
            bool allowed = blocked == 0 && !truncated && items.Count > 0;
            return (new
            {
                mode, allowed, object_count = items.Count(i => i.DeletesObject),
                version_count = items.Sum(i => i.DeletesObject ? i.VersionCount : 1), derivative_count = items.Sum(i => i.DerivativeCount),
                blocked_count = blocked, truncated, items, missing_file_ids = missing
            }, allowed, items);
        }

        static object DeleteBatch(User u, List<Guid> ids, string mode)
        {
            var (plan, allowed, items) = Plan(u, ids, mode);
            if (!allowed)
                throw new ApiError(409, "delete_blocked", "Удаление запрещено: " + string.Join("; ",
                    items.Where(i => !i.CanDelete).Select(i => i.Name + " — " + string.Join(", ", i.Blockers.Select(b => b.Message)))), plan);
            var done = new List<object>();
            int versions = 0;
            foreach (var it in items)
            {
                var f = it.F;
                var v = f.Current;
                versions += it.DeletesObject ? f.Versions.Count : 1;
                if (it.DeletesObject) Db.RemoveFile(f);
                else
                {
                    f.Versions.Remove(v);
                    Db.DeleteBlob(v.BlobId);
                    foreach (var d in v.Derivatives) Db.DeleteBlob(d.BlobId);
                    f.UpdatedAt = Db.Now;
                    var snap = f.Current?.Snapshot;
                    if (snap != null) Db.S.Relations.RemoveAll(r => r.ParentId == f.Id && !snap.Any(s => s.ChildFileId == r.ChildId));
                }
                done.Add(new { file_id = f.Id, name = f.Name, deleted_object = it.DeletesObject, deleted_version_number = v?.Number,
                    current_version_number = it.DeletesObject ? null : f.Current?.Number });
            }
            return new { deleted_objects = items.Count(i => i.DeletesObject), deleted_versions = versions, items = done };
        }

        static Regex Mask(string mask)
        {
            if (mask.IndexOfAny(new[] { '*', '?' }) < 0) mask = "*" + mask + "*";
            return new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }

        public static void Map(WebApplication app)
        {
            app.MapGet("/files/{id:guid}", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                return Db.FileDto(f);
            });
            app.MapGet("/files/{id:guid}/details", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                var pid = Db.ProjectOf(f);
                Db.Need(Db.Auth(c), pid, "file.view");
                var l = Db.LockOf(f.Id);
                return new
                {
                    id = f.Id, name = f.Name, folder_id = f.FolderId, project_name = Db.GetProject(pid).Name, folder_path = Db.FolderPath(f.FolderId),
                    status = f.Status, custom_properties = f.CustomProperties, pending_properties = f.PendingProperties,
                    created_by_username = Db.UserName(f.CreatedBy), created_at = f.CreatedAt, updated_at = f.UpdatedAt,
                    current_version_number = f.Current?.Number, locked = l != null, locked_by_username = l == null ? null : Db.UserName(l.CreatedBy),
                    is_stub = f.IsStub, previous_names = f.PreviousNames,
                    versions = f.Versions.AsEnumerable().Reverse().Select(v => new
                    {
                        id = v.Id, version_number = v.Number, created_by_username = Db.UserName(v.CreatedBy), created_at = v.CreatedAt,
                        comment = v.Comment, size_bytes = v.SizeBytes, checksum_sha256 = v.Sha256, custom_properties = v.CustomProperties
                    }).ToList()
                };
            });
            app.MapPost("/files/batch-info", (HttpContext c, Req b) =>
            {
                Db.Auth(c);
                return (b.FileIds ?? new List<Guid>()).Distinct().Select(Db.FindFile).Where(f => f != null).Select(BatchInfo).ToList();
            });
            app.MapPost("/files/name-check", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                return (b.Names ?? new List<string>()).Select(n =>
                {
                    var e = string.IsNullOrWhiteSpace(n) ? null : Db.FindByName(n.Trim(), b.ExcludeFileId);
                    return new
                    {
                        name = n, available = e == null && !string.IsNullOrWhiteSpace(n),
                        suggested_name = e == null ? null : Suggest(n.Trim(), b.ExcludeFileId), existing = e == null ? null : Brief(u, e)
                    };
                }).ToList();
            });
            app.MapPost("/files/stub", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                Db.RequireName(b.Name, "файла");
                var name = b.Name.Trim();
                var e = Db.FindByName(name, null);
                if (e != null) return StubDto(e, false);
                if (b.FolderId == null) throw new ApiError(400, "folder_required", "Не указана папка PDM для стандартного изделия");
                var folder = Db.GetFolder(b.FolderId.Value);
                Db.Need(u, folder.ProjectId, "file.create");
                var f = new FileRec
                {
                    Id = Guid.NewGuid(), FolderId = folder.Id, Name = name, IsStub = true, CreatedBy = u.Id, CreatedAt = Db.Now, UpdatedAt = Db.Now,
                    CustomProperties = b.CustomProperties ?? new Dictionary<string, string>()
                };
                Db.S.Files.Add(f);
                return StubDto(f, true);
            });
            app.MapPost("/files/{id:guid}/adopt-stub", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                Db.Need(u, Db.ProjectOf(f), "file.create");
                if (!f.IsStub) throw new ApiError(409, "not_stub", $"«{f.Name}» — не стандартное изделие, заменять нечего");
                Db.RequireName(b.Name, "файла");
                NameFree(u, b.Name.Trim(), f.Id);
                f.IsStub = false;
                SetName(f, b.Name.Trim());
                f.UpdatedAt = Db.Now;
                return StubDto(f, false);
            });
            app.MapPatch("/files/{id:guid}", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                Db.Need(u, Db.ProjectOf(f), "file.rename");
                var name = b.Name?.Trim() ?? f.Name;
                Db.RequireName(name, "файла");
                NameFree(u, name, f.Id);
                foreach (var p in b.Properties ?? new Dictionary<string, string>())
                {
                    // Изменённые в PDM свойства ждут записи в файл модели (pending_properties).
                    if (f.CustomProperties.TryGetValue(p.Key, out var old) && old == p.Value) continue;
                    f.CustomProperties[p.Key] = p.Value;
                    f.PendingProperties[p.Key] = p.Value;
                }
                SetName(f, name);
                f.UpdatedAt = Db.Now;
                return Db.FileDto(f);
            });
            app.MapPatch("/files/{id:guid}/move", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                var target = Db.GetFolder(b.TargetFolderId ?? Guid.Empty);
                Db.Need(u, Db.ProjectOf(f), "file.move");
                Db.Need(u, target.ProjectId, "file.move");
                f.FolderId = target.Id;
                f.UpdatedAt = Db.Now;
                return Db.FileDto(f);
            });
            app.MapPost("/files/{id:guid}/status", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                Db.Need(u, Db.ProjectOf(f), "file.status");
                NeedMyLock(u, f);
                if (b.NewStatus != "in_progress" && b.NewStatus != "review" && b.NewStatus != "released")
                    throw new ApiError(400, "bad_status", $"Неизвестный статус «{b.NewStatus}»");
                f.Status = b.NewStatus;
                f.UpdatedAt = Db.Now;
                return new { id = f.Id, status = f.Status, comment = b.Comment };
            });
            app.MapDelete("/files/{id:guid}", (HttpContext c, Guid id) =>
            {
                var u = Db.Auth(c);
                var (plan, _, items) = Plan(u, new List<Guid> { Db.GetFile(id).Id }, "object");
                if (items.Count > 1)
                    throw new ApiError(409, "delete_blocked", "Объект входит в состав других файлов — удалите его вместе с ними", plan);
                DeleteBatch(u, new List<Guid> { id }, "object");
                return Results.NoContent();
            });

            // ---------- версии ----------

            app.MapPost("/files/upload-url", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                var p = new PendingUpload { VersionId = Guid.NewGuid(), BlobId = Guid.NewGuid(), UserId = u.Id, Comment = b.Comment, Number = 1 };
                if (b.FileId != null)
                {
                    var f = Db.GetFile(b.FileId.Value);
                    Db.Need(u, Db.ProjectOf(f), "file.edit");
                    NeedMyLock(u, f);
                    p.FileId = f.Id; p.FolderId = f.FolderId; p.Name = f.Name;
                    p.Number = f.Versions.Count == 0 ? 1 : f.Versions.Max(v => v.Number) + 1;
                }
                else
                {
                    var folder = Db.GetFolder(b.FolderId ?? Guid.Empty);
                    Db.Need(u, folder.ProjectId, "file.create");
                    Db.RequireName(b.Filename, "файла");
                    p.Name = b.Filename.Trim();
                    var e = Db.FindByName(p.Name, null);
                    if (e != null && !e.IsStub) NameFree(u, p.Name, null);
                    // Новый файл с именем стандартного изделия занимает его объект: связи сборок сохраняются.
                    p.AdoptStub = e != null;
                    p.IsNew = e == null;
                    p.FileId = e?.Id ?? Guid.NewGuid();
                    p.FolderId = folder.Id;
                }
                Db.Uploads[p.VersionId] = p;
                return new
                {
                    file_id = p.FileId, version_id = p.VersionId, version_number = p.Number, upload_url = Db.BlobUrl(c, p.BlobId, true),
                    s3_key = $"files/{p.FileId}/v{p.Number}/{p.BlobId:N}", adopted_stub = p.AdoptStub
                };
            });
            app.MapPost("/files/upload-confirm", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                if (!Db.Uploads.TryGetValue(b.VersionId ?? Guid.Empty, out var p) || p.UserId != u.Id)
                    throw new ApiError(404, "upload_not_found", "Загрузка не найдена: ссылка устарела или запрошена другим пользователем");
                var path = Db.BlobPath(p.BlobId);
                if (!File.Exists(path)) throw new ApiError(400, "upload_missing", "Содержимое файла не было загружено");
                var sha = Db.Sha256Of(path);
                if (!string.Equals(sha, b.ChecksumSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Db.DeleteBlob(p.BlobId);
                    Db.Uploads.Remove(p.VersionId);
                    throw new ApiError(400, "checksum_mismatch", "Контрольная сумма не совпадает: файл повреждён при передаче, сохраните ещё раз");
                }
                Db.GetFolder(p.FolderId);
                FileRec f;
                if (p.IsNew)
                {
                    NameFree(u, p.Name, null);
                    f = new FileRec { Id = p.FileId, FolderId = p.FolderId, Name = p.Name, CreatedBy = u.Id, CreatedAt = Db.Now };
                    Db.S.Files.Add(f);
                }
                else
                {
                    f = Db.GetFile(p.FileId);
                    if (p.AdoptStub)
                    {
                        NameFree(u, p.Name, f.Id);
                        f.IsStub = false;
                        f.FolderId = p.FolderId;
                        SetName(f, p.Name);
                    }
                    else NeedMyLock(u, f);
                }
                var custom = b.CustomProperties ?? new Dictionary<string, string>();
                var applied = b.AppliedProperties ?? new Dictionary<string, string>();
                var versionProps = new Dictionary<string, string>(custom);
                foreach (var a in applied) versionProps[a.Key] = a.Value;
                // Значение из модели не затирает изменённое в PDM, пока оно не записано в модель.
                foreach (var x in custom) if (!f.PendingProperties.ContainsKey(x.Key)) f.CustomProperties[x.Key] = x.Value;
                foreach (var a in applied) f.CustomProperties[a.Key] = a.Value;
                foreach (var k in f.PendingProperties.Keys.ToList())
                    if (versionProps.TryGetValue(k, out var val) && val == f.PendingProperties[k]) f.PendingProperties.Remove(k);
                var v = new VersionRec
                {
                    Id = p.VersionId, Number = p.Number, CreatedBy = u.Id, CreatedAt = Db.Now, Comment = p.Comment,
                    SizeBytes = new FileInfo(path).Length, Sha256 = sha, BlobId = p.BlobId, CustomProperties = versionProps
                };
                f.Versions.Add(v);
                f.UpdatedAt = Db.Now;
                Db.Uploads.Remove(p.VersionId);
                return new { file_id = f.Id, version_id = v.Id, version_number = v.Number, size_bytes = v.SizeBytes, checksum_sha256 = sha };
            });
            app.MapGet("/files/{id:guid}/download-url", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), "file.open_addin");
                if (f.IsStub || f.Versions.Count == 0)
                    throw new ApiError(409, "stub_no_content", f.IsStub
                        ? $"«{f.Name}» хранится в PDM без файла (стандартное изделие)"
                        : $"У «{f.Name}» в PDM нет ни одной загруженной версии");
                var n = QInt(c, "version_number");
                var v = f.Version(n) ?? throw new ApiError(404, "version_not_found", $"У «{f.Name}» нет версии {n}");
                return new { download_url = Db.BlobUrl(c, v.BlobId, false), version_number = v.Number, filename = f.Name };
            });

            // ---------- производные ----------

            app.MapPost("/files/{id:guid}/versions/{n:int}/derivatives/upload-url", (HttpContext c, Guid id, int n, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                NeedWrite(u, f);
                if (f.Version(n) == null) throw new ApiError(404, "version_not_found", $"У «{f.Name}» нет версии {n}");
                var type = Catalog.FirstOrDefault(t => t.Code == b.Kind) ?? throw new ApiError(400, "unknown_kind", $"Неизвестный вид производного файла «{b.Kind}»");
                DocTypes.TryGetValue(Path.GetExtension(f.Name), out var docType);
                var ext = docType != null && type.Extensions.TryGetValue(docType, out var e) ? e : "." + type.Code;
                var d = new PendingDeriv
                {
                    Id = Guid.NewGuid(), FileId = f.Id, UserId = u.Id, BlobId = Guid.NewGuid(), Number = n, Kind = type.Code, ConfigName = b.ConfigName,
                    Filename = Path.GetFileNameWithoutExtension(f.Name) + (string.IsNullOrEmpty(b.ConfigName) ? "" : "_" + b.ConfigName) + ext
                };
                Db.Derivs[d.Id] = d;
                return new
                {
                    derivative_id = d.Id, version_number = n, kind = d.Kind, filename = d.Filename, upload_url = Db.BlobUrl(c, d.BlobId, true),
                    s3_key = $"files/{f.Id}/v{n}/derivatives/{d.BlobId:N}"
                };
            });
            app.MapPost("/derivatives/confirm", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                if (!Db.Derivs.TryGetValue(b.DerivativeId ?? Guid.Empty, out var d) || d.UserId != u.Id)
                    throw new ApiError(404, "upload_not_found", "Загрузка производного файла не найдена");
                var path = Db.BlobPath(d.BlobId);
                if (!File.Exists(path)) throw new ApiError(400, "upload_missing", "Содержимое производного файла не было загружено");
                var sha = Db.Sha256Of(path);
                if (!string.Equals(sha, b.ChecksumSha256, StringComparison.OrdinalIgnoreCase))
                    throw new ApiError(400, "checksum_mismatch", "Контрольная сумма производного файла не совпадает");
                var v = Db.GetFile(d.FileId).Version(d.Number) ?? throw new ApiError(404, "version_not_found", "Версия удалена");
                foreach (var old in v.Derivatives.Where(x => x.Kind == d.Kind && x.ConfigName == d.ConfigName).ToList())
                {
                    Db.DeleteBlob(old.BlobId);
                    v.Derivatives.Remove(old);
                }
                var rec = new DerivRec { Id = d.Id, Kind = d.Kind, ConfigName = d.ConfigName, Filename = d.Filename, SizeBytes = new FileInfo(path).Length, Sha256 = sha, BlobId = d.BlobId, CreatedAt = Db.Now };
                v.Derivatives.Add(rec);
                Db.Derivs.Remove(d.Id);
                return new { id = rec.Id, kind = rec.Kind, config_name = rec.ConfigName, version_number = d.Number, filename = rec.Filename, size_bytes = rec.SizeBytes };
            });
            app.MapGet("/files/{id:guid}/derivatives", (HttpContext c, Guid id) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                var pid = Db.ProjectOf(f);
                Db.Need(u, pid, "derivative.view");
                var v = f.Version(QInt(c, "version_number"));
                return (v?.Derivatives ?? new List<DerivRec>()).Select(d => new
                {
                    id = d.Id, kind = d.Kind, config_name = d.ConfigName, version_number = v.Number, filename = d.Filename, size_bytes = d.SizeBytes,
                    checksum_sha256 = d.Sha256, created_at = d.CreatedAt,
                    download_url = Db.Can(u, pid, "derivative.download") ? Db.BlobUrl(c, d.BlobId, false) : null
                }).ToList();
            });

            // ---------- блокировки ----------

            app.MapPost("/locks", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                var files = (b.FileIds ?? new List<Guid>()).Distinct().Select(Db.GetFile).ToList();
                if (files.Count == 0) throw new ApiError(400, "no_files", "Не указаны файлы для check-out");
                return Db.LockDto(Checkout(u, files, b.Comment));
            });
            app.MapPost("/files/{id:guid}/checkout-assembly", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var root = Db.GetFile(id);
                // Компоненты, заблокированные другими или недоступные для check-out, пропускаются.
                var files = new List<FileRec> { root };
                files.AddRange(Descendants(root).Where(f => (Db.LockOf(f.Id) == null || Db.LockOf(f.Id).CreatedBy == u.Id)
                    && f.Status == "in_progress" && Db.Can(u, Db.ProjectOf(f), "file.edit")));
                return Db.LockDto(Checkout(u, files, b.Comment));
            });
            app.MapGet("/files/{id:guid}/lock-status", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                return Lockish(f);
            });
            app.MapGet("/locks/mine", (HttpContext c) =>
            {
                var u = Db.Auth(c);
                return Db.S.Locks.Where(l => l.CreatedBy == u.Id).Select(Db.LockDto).ToList();
            });
            app.MapDelete("/locks/{id:guid}", (HttpContext c, Guid id) =>
            {
                var u = Db.Auth(c);
                var l = Db.S.Locks.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, "not_found", "Блокировка не найдена (уже снята)");
                if (l.CreatedBy != u.Id && !u.IsAdmin)
                    throw new ApiError(403, "not_lock_owner", $"Снять блокировку может только её владелец ({Db.UserName(l.CreatedBy)}) или администратор");
                Db.S.Locks.Remove(l);
                return Results.NoContent();
            });

            // ---------- связи и состав ----------

            app.MapPost("/relations", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                var parent = Db.GetFile(b.ParentFileId ?? Guid.Empty);
                var child = Db.GetFile(b.ChildFileId ?? Guid.Empty);
                NeedWrite(u, parent);
                if (child == parent || Descendants(child).Contains(parent))
                    throw new ApiError(409, "cycle", $"Связь «{parent.Name}» → «{child.Name}» образует цикл");
                var r = Db.S.Relations.FirstOrDefault(x => x.ParentId == parent.Id && x.ChildId == child.Id);
                if (r == null) Db.S.Relations.Add(r = new Relation { Id = Guid.NewGuid(), ParentId = parent.Id, ChildId = child.Id, CreatedAt = Db.Now });
                r.Quantity = b.Quantity ?? 1;
                r.ReferenceDesignator = b.ReferenceDesignator;
                r.ChildReferenceName = b.ChildReferenceName;
                return RelationDto(r);
            });
            app.MapPatch("/relations/reference-name", (HttpContext c, Req b) =>
            {
                var u = Db.Auth(c);
                Guid.TryParse(Q(c, "parent_file_id"), out var pid);
                Guid.TryParse(Q(c, "child_file_id"), out var cid);
                var r = Db.S.Relations.FirstOrDefault(x => x.ParentId == pid && x.ChildId == cid) ?? throw new ApiError(404, "not_found", "Связь не найдена");
                NeedWrite(u, Db.GetFile(pid));
                r.ChildReferenceName = b.Name;
                return RelationDto(r);
            });
            app.MapGet("/files/{id:guid}/children", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                return Db.S.Relations.Where(r => r.ParentId == id).Select(r => (r, x: Db.FindFile(r.ChildId))).Where(t => t.x != null)
                    .OrderBy(t => t.x.Name).Select(t => Bom(t.r, t.x)).ToList();
            });
            app.MapGet("/files/{id:guid}/where-used", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                return Db.S.Relations.Where(r => r.ChildId == id).Select(r => (r, x: Db.FindFile(r.ParentId))).Where(t => t.x != null)
                    .OrderBy(t => t.x.Name).Select(t => Bom(t.r, t.x)).ToList();
            });
            app.MapGet("/files/{id:guid}/assembly-tree", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                return Descendants(f).Select(x =>
                {
                    var l = Db.LockOf(x.Id);
                    return new
                    {
                        file_id = x.Id, name = x.Name, previous_names = x.PreviousNames, status = x.Status, locked = l != null,
                        locked_by_username = l == null ? null : Db.UserName(l.CreatedBy), is_stub = x.IsStub,
                        has_content = !x.IsStub && x.Versions.Count > 0, pending_properties = x.PendingProperties
                    };
                }).ToList();
            });
            app.MapPost("/files/{id:guid}/version-snapshot", (HttpContext c, Guid id, Req b) =>
            {
                var u = Db.Auth(c);
                var f = Db.GetFile(id);
                NeedWrite(u, f);
                var n = QInt(c, "version_number");
                var v = f.Version(n ?? -1) ?? throw new ApiError(404, "version_not_found", $"У «{f.Name}» нет версии {n}");
                v.Snapshot = (b.Items ?? new List<SnapItem>()).Where(i => Db.FindFile(i.ChildFileId) != null).Select(i => new SnapItem
                {
                    ChildFileId = i.ChildFileId, VersionNumber = i.VersionNumber ?? Db.FindFile(i.ChildFileId).Current?.Number,
                    ChildReferenceName = i.ChildReferenceName, Quantity = i.Quantity ?? 1
                }).ToList();
                // Снимок текущей версии — это и есть текущий состав: связи, которых в нём нет, снимаются.
                if (v == f.Current) Db.S.Relations.RemoveAll(r => r.ParentId == f.Id && !v.Snapshot.Any(s => s.ChildFileId == r.ChildId));
                return new { version_number = v.Number, items_written = v.Snapshot.Count };
            });
            app.MapGet("/files/{id:guid}/version-tree", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                return VersionTree(c, f);
            });
            app.MapGet("/files/{id:guid}/version-children", (HttpContext c, Guid id) =>
            {
                var f = Db.GetFile(id);
                Db.Need(Db.Auth(c), Db.ProjectOf(f), null);
                var n = QInt(c, "version_number");
                var v = f.Version(n);
                if (n != null && v == null) throw new ApiError(404, "version_not_found", $"У «{f.Name}» нет версии {n}");
                return ChildrenOf(f, v, Q(c, "mode") == "latest").Select(ch => new
                {
                    file_id = ch.Id, name = ch.F?.Name ?? ch.RefName, reference_name = ch.RefName, quantity = ch.Qty, version_id = ch.V?.Id,
                    version_number = ch.V?.Number, current_version_number = ch.F?.Current?.Number, size_bytes = ch.V?.SizeBytes,
                    status = ch.F?.Status, source = ch.Source, has_content = ch.V != null && !ch.F.IsStub
                }).ToList();
            });

            // ---------- удаление и поиск ----------

            app.MapPost("/files/delete-plan", (HttpContext c, Req b) => Plan(Db.Auth(c), b.FileIds, b.Mode ?? "object").Dto);
            app.MapPost("/files/delete-batch", (HttpContext c, Req b) => DeleteBatch(Db.Auth(c), b.FileIds, b.Mode ?? "object"));
            app.MapGet("/search/files", (HttpContext c) =>
            {
                var u = Db.Auth(c);
                string name = Q(c, "name"), key = Q(c, "property_key"), value = Q(c, "property_value");
                if (name == null && key == null && value == null)
                    throw new ApiError(400, "query_required", "Укажите имя файла и/или значение свойства для поиска");
                var nameRx = name == null ? null : Mask(name);
                var valueRx = value == null ? null : Mask(value);
                var result = new List<object>();
                foreach (var f in Db.S.Files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var pid = Db.ProjectOf(f);
                    if (!Db.Can(u, pid, "file.view") || nameRx != null && !nameRx.IsMatch(f.Name)) continue;
                    string mk = null, mv = null;
                    if (key != null || valueRx != null)
                    {
                        var hit = f.CustomProperties.FirstOrDefault(p => (key == null || string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                                                                         && (valueRx == null || valueRx.IsMatch(p.Value ?? "")));
                        if (hit.Key == null) continue;
                        mk = hit.Key;
                        mv = hit.Value;
                    }
                    result.Add(new
                    {
                        file_id = f.Id, name = f.Name, status = f.Status, project_id = pid, project_name = Db.GetProject(pid).Name,
                        folder_id = f.FolderId, folder_path = Db.FolderPath(f.FolderId), updated_at = f.UpdatedAt,
                        matched_property_key = mk, matched_property_value = mv
                    });
                    if (result.Count >= Math.Clamp(QInt(c, "limit") ?? 200, 1, 1000)) break;
                }
                return result;
            });
        }
    }
}
