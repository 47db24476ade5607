// Small working replacement for the PDM backend that ApiClient talks to (the real backend can't be had).
// Stored state: one JSON file in the data folder, rewritten after each change, plus blob files and the token secret.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdmServer
{
    public class Project { public Guid Id; public string Name; public string Description; public DateTime CreatedAt; }

    public class Folder { public Guid Id; public Guid ProjectId; public Guid? ParentFolderId; public string Name; public DateTime CreatedAt; }

    public class FileRec
    {
        public Guid Id; public Guid FolderId; public string Name; public string Status = "in_progress"; public bool IsStub;
        public Dictionary<string, string> CustomProperties = new Dictionary<string, string>();
        public Dictionary<string, string> PendingProperties = new Dictionary<string, string>();
        public List<string> PreviousNames = new List<string>();
        public Guid CreatedBy; public DateTime CreatedAt; public DateTime UpdatedAt;
        public List<VersionRec> Versions = new List<VersionRec>();
        public VersionRec Current => Versions.Count == 0 ? null : Versions[Versions.Count - 1];
        public VersionRec Version(int? number) => number == null ? Current : Versions.FirstOrDefault(v => v.Number == number);
    }

    public class VersionRec
    {
        public Guid Id; public int Number; public Guid CreatedBy; public DateTime CreatedAt; public string Comment;
        public long SizeBytes; public string Sha256; public Guid BlobId;
        public Dictionary<string, string> CustomProperties = new Dictionary<string, string>();
        public List<SnapItem> Snapshot; // null: состав версии не записан
        public List<DerivRec> Derivatives = new List<DerivRec>();
    }

    public class SnapItem { public Guid ChildFileId; public int? VersionNumber; public string ChildReferenceName; public int? Quantity; }

    public class DerivRec
    {
        public Guid Id; public string Kind; public string ConfigName; public string Filename; public long SizeBytes;
        public string Sha256; public Guid BlobId; public DateTime CreatedAt;
    }

    public class LockRec { public Guid Id; public Guid CreatedBy; public DateTime CreatedAt; public string Comment; public List<Guid> FileIds = new List<Guid>(); }

    public class Relation
    {
        public Guid Id; public Guid ParentId; public Guid ChildId; public int Quantity; public string ReferenceDesignator;
        public string ChildReferenceName; public DateTime CreatedAt;
    }

    public class State
    {
        public string About = "State of the small working replacement for the PDM backend (stubs/PdmServer), rewritten after each change.";
        public List<Project> Projects = new List<Project>();
        public List<Folder> Folders = new List<Folder>();
        public List<FileRec> Files = new List<FileRec>();
        public List<LockRec> Locks = new List<LockRec>();
        public List<Relation> Relations = new List<Relation>();
        public Dictionary<Guid, string> DemoDevices = new Dictionary<Guid, string>();
    }

    public class Access { public Guid ProjectId; public List<string> Roles = new List<string>(); }

    public class User
    {
        public Guid Id; public string Username; public string FullName; public string Email; public bool IsAdmin; public bool Demo;
        public string Salt; public string PasswordSha256; public List<Access> Projects = new List<Access>();
    }

    public class Seed
    {
        public Dictionary<string, List<string>> Roles = new Dictionary<string, List<string>>();
        public List<SeedProject> Projects = new List<SeedProject>();
        public List<User> Users = new List<User>();
    }

    public class SeedProject { public Guid Id; public string Name; public List<string> Folders = new List<string>(); }

    /// <summary>Тело любого запроса клиента: поля в snake_case, отсутствующие — null.</summary>
    public class Req
    {
        public string Name; public Guid? ProjectId; public Guid? ParentFolderId; public Guid? TargetProjectId;
        public Guid? TargetParentFolderId; public Guid? TargetFolderId; public Dictionary<string, string> Properties;
        public List<string> Names; public Guid? ExcludeFileId; public List<Guid> FileIds; public Guid? FolderId;
        public Dictionary<string, string> CustomProperties; public Guid? FileId; public string Filename; public string Comment;
        public Guid? VersionId; public string ChecksumSha256; public Dictionary<string, string> AppliedProperties;
        public string Kind; public string ConfigName; public long? SizeBytes; public Guid? DerivativeId; public string Mode;
        public Guid? ParentFileId; public Guid? ChildFileId; public int? Quantity; public string ReferenceDesignator;
        public string ChildReferenceName; public List<SnapItem> Items; public string NewStatus;
    }

    public class ApiError : Exception
    {
        public int Status; public string Code; public object Extra;
        public ApiError(int status, string code, string message, object extra = null) : base(message) { Status = status; Code = code; Extra = extra; }
    }

    public class PendingUpload { public Guid VersionId, FileId, FolderId, UserId, BlobId; public bool IsNew, AdoptStub; public string Name, Comment; public int Number; }

    public class PendingDeriv { public Guid Id, FileId, UserId, BlobId; public int Number; public string Kind, ConfigName, Filename; }

    public class Ticket { public Guid Blob; public bool Put; public DateTime Expires; }

    public static class Db
    {
        public static State S;
        public static Seed Seed;
        public static string DataDir;
        static byte[] _secret;
        public static readonly JsonSerializerOptions Json = Configure(new JsonSerializerOptions { WriteIndented = true });
        public static readonly JsonSerializerOptions Wire = Configure(new JsonSerializerOptions());
        public static readonly Dictionary<Guid, PendingUpload> Uploads = new Dictionary<Guid, PendingUpload>();
        public static readonly Dictionary<Guid, PendingDeriv> Derivs = new Dictionary<Guid, PendingDeriv>();
        public static readonly ConcurrentDictionary<string, Ticket> Tickets = new ConcurrentDictionary<string, Ticket>();

        public static DateTime Now => DateTime.UtcNow;

        public static JsonSerializerOptions Configure(JsonSerializerOptions o)
        {
            o.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.PropertyNameCaseInsensitive = true;
            o.IncludeFields = true;
            o.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            return o;
        }

        public static void Open(string dataDir, string seedPath)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(DataDir, "blobs"));
            Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Json);
            var keyPath = Path.Combine(DataDir, "secret.key");
            if (!File.Exists(keyPath)) File.WriteAllText(keyPath, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            _secret = Convert.FromHexString(File.ReadAllText(keyPath).Trim());
            var statePath = Path.Combine(DataDir, "state.json");
            if (File.Exists(statePath))
            {
                S = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json);
                return;
            }
            // Новая папка данных: проекты и папки из файла начальных данных.
            S = new State();
            foreach (var p in Seed.Projects)
            {
                S.Projects.Add(new Project { Id = p.Id, Name = p.Name, CreatedAt = Now });
                foreach (var f in p.Folders)
                    S.Folders.Add(new Folder { Id = Guid.NewGuid(), ProjectId = p.Id, Name = f, CreatedAt = Now });
            }
            Save();
        }

        public static void Save()
        {
            var path = Path.Combine(DataDir, "state.json");
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(S, Json));
            File.Move(path + ".tmp", path, true);
        }

        public static string BlobPath(Guid id) => Path.Combine(DataDir, "blobs", id.ToString("N"));

        public static string Sha256Of(string path)
        {
            using (var fs = File.OpenRead(path)) return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        // ---------- вход и токен ----------

        public static bool PasswordOk(User u, string password) =>
            u.PasswordSha256 != null && string.Equals(u.PasswordSha256,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(u.Salt + (password ?? "")))), StringComparison.OrdinalIgnoreCase);

        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] UnB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        public static string Token(User u)
        {
            var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = u.Id.ToString(), name = u.Username, iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
            return head + "." + payload + "." + B64(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(head + "." + payload)));
        }

        public static User Auth(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
            var parts = token.Split('.');
            User user = null;
            try
            {
                if (parts.Length == 3 && CryptographicOperations.FixedTimeEquals(UnB64(parts[2]),
                        HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))))
                {
                    var sub = JsonDocument.Parse(UnB64(parts[1])).RootElement.GetProperty("sub").GetString();
                    user = Seed.Users.FirstOrDefault(u => u.Id.ToString() == sub);
                }
            }
            catch (Exception) { user = null; }
            if (user == null) throw new ApiError(401, "not_authenticated", "Требуется вход в PDM (нет действительного токена)");
            return user;
        }

        // ---------- права ----------

        public static HashSet<string> PermissionsIn(User u, Guid projectId) =>
            new HashSet<string>(u.Projects.Where(a => a.ProjectId == projectId).SelectMany(a => a.Roles)
                .SelectMany(r => Seed.Roles.TryGetValue(r, out var p) ? p : new List<string>()));

        /// <summary>Есть ли у пользователя право в проекте; code == null — проект просто виден.</summary>
        public static bool Can(User u, Guid projectId, string code) =>
            u.IsAdmin || u.Projects.Any(a => a.ProjectId == projectId) && (code == null || PermissionsIn(u, projectId).Contains(code));

        public static void Need(User u, Guid projectId, string code)
        {
            if (Can(u, projectId, code)) return;
            var name = S.Projects.FirstOrDefault(p => p.Id == projectId)?.Name;
            throw new ApiError(403, "permission_denied", code == null
                ? $"Нет доступа к проекту «{name}»"
                : $"Недостаточно прав: в проекте «{name}» у вас нет права «{code}»");
        }

        public static void NeedAdmin(User u)
        {
            if (!u.IsAdmin) throw new ApiError(403, "admin_required", "Действие доступно только администратору PDM");
        }

        public static List<object> AccessOf(User u) =>
            u.Projects.Where(a => S.Projects.Any(p => p.Id == a.ProjectId))
                .Select(a => (object)new
                {
                    project_id = a.ProjectId, project_name = S.Projects.First(p => p.Id == a.ProjectId).Name,
                    roles = a.Roles, permissions = PermissionsIn(u, a.ProjectId).OrderBy(x => x).ToList()
                }).ToList();

        public static string UserName(Guid id) => Seed.Users.FirstOrDefault(u => u.Id == id)?.Username;

        // ---------- поиск объектов ----------

        public static Project GetProject(Guid id) =>
            S.Projects.FirstOrDefault(p => p.Id == id) ?? throw new ApiError(404, "not_found", "Проект не найден");

        public static Folder GetFolder(Guid id) =>
            S.Folders.FirstOrDefault(f => f.Id == id) ?? throw new ApiError(404, "not_found", "Папка не найдена");

        public static FileRec FindFile(Guid id) => S.Files.FirstOrDefault(f => f.Id == id);

        public static FileRec GetFile(Guid id) => FindFile(id) ?? throw new ApiError(404, "not_found", "Файл не найден в PDM");

        public static Guid ProjectOf(FileRec f) => GetFolder(f.FolderId).ProjectId;

        public static FileRec FindByName(string name, Guid? exclude) =>
            S.Files.FirstOrDefault(f => f.Id != exclude && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public static string FolderPath(Guid folderId)
        {
            var names = new List<string>();
            for (var f = S.Folders.FirstOrDefault(x => x.Id == folderId); f != null;
                 f = f.ParentFolderId == null ? null : S.Folders.FirstOrDefault(x => x.Id == f.ParentFolderId))
                names.Insert(0, f.Name);
            return string.Join(" / ", names);
        }

        /// <summary>Папка и все вложенные в неё.</summary>
        public static List<Folder> Subtree(Folder root)
        {
            var list = new List<Folder> { root };
            for (int i = 0; i < list.Count; i++)
                list.AddRange(S.Folders.Where(f => f.ParentFolderId == list[i].Id));
            return list;
        }

        public static LockRec LockOf(Guid fileId) => S.Locks.FirstOrDefault(l => l.FileIds.Contains(fileId));

        public static void RequireName(string name, string what)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new ApiError(400, "bad_name", $"Недопустимое имя {what}: «{name}»");
        }

        // ---------- ответы ----------

        public static object ProjectDto(Project p) => new { id = p.Id, name = p.Name, description = p.Description, created_at = p.CreatedAt };

        public static object FolderDto(Folder f) =>
            new { id = f.Id, project_id = f.ProjectId, parent_folder_id = f.ParentFolderId, name = f.Name, created_at = f.CreatedAt };

        public static object FileDto(FileRec f) => new
        {
            id = f.Id, folder_id = f.FolderId, name = f.Name, status = f.Status, custom_properties = f.CustomProperties,
            pending_properties = f.PendingProperties, created_at = f.CreatedAt, updated_at = f.UpdatedAt,
            is_stub = f.IsStub, previous_names = f.PreviousNames
        };

        public static object LockDto(LockRec l) =>
            new { id = l.Id, created_by = l.CreatedBy, created_at = l.CreatedAt, comment = l.Comment, file_ids = l.FileIds };

        // ---------- одноразовые ссылки на содержимое ----------

        public static string BlobUrl(HttpContext c, Guid blob, bool put)
        {
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            foreach (var old in Tickets.Where(t => t.Value.Expires < Now).Select(t => t.Key).ToList()) Tickets.TryRemove(old, out _);
            Tickets[key] = new Ticket { Blob = blob, Put = put, Expires = Now.AddHours(2) };
            return $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}/blobs/{blob:N}?t={key}";
        }

        public static void DeleteBlob(Guid id)
        {
            try { File.Delete(BlobPath(id)); } catch (IOException) { /* останется лишний файл */ }
        }

        /// <summary>Удаляет объект со всеми версиями, производными, связями и из блокировок.</summary>
        public static void RemoveFile(FileRec f)
        {
            foreach (var v in f.Versions)
            {
                DeleteBlob(v.BlobId);
                foreach (var d in v.Derivatives) DeleteBlob(d.BlobId);
            }
            S.Files.Remove(f);
            S.Relations.RemoveAll(r => r.ParentId == f.Id || r.ChildId == f.Id);
            foreach (var l in S.Locks) l.FileIds.Remove(f.Id);
            S.Locks.RemoveAll(l => l.FileIds.Count == 0);
        }
    }
}
