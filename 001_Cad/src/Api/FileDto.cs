/*
 * Maps the PDM server's JSON bodies to C# types with Newtonsoft.Json. The types cover files and
 * versions, name checks, upload and download links, the derivative catalog and rules, locks,
 * assembly and version trees, delete previews and plans, search hits and errors. Each stored
 * property is bound to a snake_case key by JsonProperty. A key that no longer matches leaves the
 * property at its default instead of raising an error. Get-only helpers such as PdmPath,
 * ActionText and IsOutdated are never filled from JSON, but Json.NET writes them under their C#
 * names if these objects are serialized. ApiException carries an HTTP status and the raw error
 * detail, which its accessors read either as a JSON object or as a plain value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PdmAddin.Api
{
    // ---------- Файлы ----------

    public class FileDto
    {
        /// <summary>
        /// A missing "id" leaves the default Guid in place rather than failing, while an explicit
        /// JSON null here makes Json.NET throw, because Guid is not nullable.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("folder_id")]
        public Guid FolderId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Values arrive typed as object: Json.NET yields string, long, double or bool for scalars
        /// and JObject or JArray for nested values, so readers must type-check. There is no
        /// initializer, so an absent key leaves this null, unlike PendingProperties below.
        /// </summary>
        [JsonProperty("custom_properties")]
        public Dictionary<string, object> CustomProperties { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so an absent key gives an empty map instead of null; its
        /// values are plain strings, not objects as in CustomProperties.
        /// </summary>
        [JsonProperty("pending_properties")]
        public Dictionary<string, string> PendingProperties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// CreatedAt and UpdatedAt are non-nullable DateTime, so an absent key reads as
        /// DateTime.MinValue and a JSON null throws; the lock and version dates in FileBatchInfoDto
        /// are nullable instead.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }
    }

    // ---------- Детальные (FileForCheckin/FileForCheckout) ----------

    public class VersionDetailDto
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// One entry of FileDetailDto.Versions. VersionNumber is a plain int, so an absent key
        /// reads as 0.
        /// </summary>
        [JsonProperty("version_number")]
        public int VersionNumber { get; set; }

        [JsonProperty("created_by_username")]
        public string CreatedByUsername { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Nullable: an absent or null size stays null rather than 0, so any total or formatted
        /// size has to handle null first.
        /// </summary>
        [JsonProperty("size_bytes")]
        public long? SizeBytes { get; set; }

        [JsonProperty("checksum_sha256")]
        public string ChecksumSha256 { get; set; }

        [JsonProperty("custom_properties")]
        public Dictionary<string, object> CustomProperties { get; set; }
    }

    /// <summary>
    /// Fuller file record than FileDto, adding project name, folder path, creator, lock owner and
    /// the version list. Versions and PendingProperties start empty, while CustomProperties stays
    /// null when absent.
    /// </summary>
    public class FileDetailDto
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("folder_id")]
        public Guid FolderId { get; set; }

        [JsonProperty("project_name")]
        public string ProjectName { get; set; }

        [JsonProperty("folder_path")]
        public string FolderPath { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("custom_properties")]
        public Dictionary<string, object> CustomProperties { get; set; }

        [JsonProperty("pending_properties")]
        public Dictionary<string, string> PendingProperties { get; set; } = new Dictionary<string, string>();

        [JsonProperty("created_by_username")]
        public string CreatedByUsername { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Null when the key is absent or null; nothing in this type derives it from Versions.
        /// </summary>
        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }

        /// <summary>
        /// Starts empty, so an absent key still allows iteration without a null check; entries keep
        /// the order the server sends.
        /// </summary>
        [JsonProperty("versions")]
        public List<VersionDetailDto> Versions { get; set; } = new List<VersionDetailDto>();

        /// <summary>
        /// Defaults to false when absent. LockedByUsername is a separate string and is not checked
        /// against this flag here.
        /// </summary>
        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("locked_by_username")]
        public string LockedByUsername { get; set; }
    }

    // ---------- Файл из batch-выборки ----------

    public class FileBatchInfoDto
    {
        /// <summary>
        /// Keyed by "file_id" rather than "id" as in FileDto, so FileDto-shaped JSON read into this
        /// type leaves FileId unset.
        /// </summary>
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("project_id")]
        public Guid ProjectId { get; set; }

        [JsonProperty("project_name")]
        public string ProjectName { get; set; }

        [JsonProperty("folder_id")]
        public Guid FolderId { get; set; }

        /// <summary>
        /// May be null or empty, in which case PdmPath returns the project name alone.
        /// </summary>
        [JsonProperty("folder_path")]
        public string FolderPath { get; set; }

        /// <summary>Заблокирован ли файл.</summary>
        [JsonProperty("locked")]
        public bool Locked { get; set; }

        /// <summary>
        /// Each lock field is nullable and read independently of Locked; this type does not keep
        /// them consistent with each other.
        /// </summary>
        [JsonProperty("lock_id")]
        public Guid? LockId { get; set; }

        [JsonProperty("locked_by")]
        public Guid? LockedBy { get; set; }

        [JsonProperty("locked_by_username")]
        public string LockedByUsername { get; set; }

        [JsonProperty("locked_at")]
        public DateTime? LockedAt { get; set; }

        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }

        [JsonProperty("current_version_created_at")]
        public DateTime? CurrentVersionCreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>Путь в дереве PDM: "проект" или "проект / папка / …".</summary>
        public string PdmPath
        {
            get
            {
                // The folder is joined with " / " only when FolderPath is non-empty: ProjectName
                // "Alpha" with FolderPath "Рамы" gives "Alpha / Рамы".
                if (!string.IsNullOrEmpty(FolderPath))
                    return ProjectName + " / " + FolderPath;
                // An empty FolderPath gives "Alpha". A null ProjectName with a folder gives " /
                // Рамы" in the branch above, because string concatenation treats null as empty.
                return ProjectName;
            }
        }
    }

    // Сводка о существующем файле при конфликте имени. Пустой project_id означает,
    // что проект этого файла пользователю недоступен.
    public class ExistingFileBriefDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Nullable, and IsAccessible depends only on whether it has a value. Nothing here blanks
        /// ProjectName or FolderPath when it is null.
        /// </summary>
        [JsonProperty("project_id")]
        public Guid? ProjectId { get; set; }

        [JsonProperty("project_name")]
        public string ProjectName { get; set; }

        [JsonProperty("folder_id")]
        public Guid FolderId { get; set; }

        [JsonProperty("folder_path")]
        public string FolderPath { get; set; }

        /// <summary>
        /// HasContent and IsStub are independent flags read as sent, and each defaults to false
        /// when absent.
        /// </summary>
        [JsonProperty("has_content")]
        public bool HasContent { get; set; }

        [JsonProperty("is_stub")]
        public bool IsStub { get; set; }

        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Same rule as FileBatchInfoDto.PdmPath. It does not consult IsAccessible, so an
        /// inaccessible file still gets a path built from whatever names were sent.
        /// </summary>
        public string PdmPath
        {
            get
            {
                if (!string.IsNullOrEmpty(FolderPath))
                    return ProjectName + " / " + FolderPath;
                return ProjectName;
            }
        }

        /// <summary>
        /// True exactly when "project_id" is present in the JSON with a non-null value.
        /// </summary>
        public bool IsAccessible => ProjectId.HasValue;
    }

    /// <summary>
    /// Answer to a name availability check. SuggestedName and Existing are read as sent; neither is
    /// filled in or cleared here based on Available.
    /// </summary>
    public class NameCheckResultDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("suggested_name")]
        public string SuggestedName { get; set; }

        [JsonProperty("existing")]
        public ExistingFileBriefDto Existing { get; set; }
    }

    // ---------- Первое сохранение в CAD ----------

    public class StubFileDto
    {
        /// <summary>
        /// Reply describing a file record that may not yet have content. Created and HasContent are
        /// separate flags, and absent keys give false.
        /// </summary>
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("project_id")]
        public Guid ProjectId { get; set; }

        [JsonProperty("folder_id")]
        public Guid FolderId { get; set; }

        [JsonProperty("created")]
        public bool Created { get; set; }

        [JsonProperty("has_content")]
        public bool HasContent { get; set; }
    }

    /// <summary>
    /// Gives UploadUrl as the address for a version's content and S3Key as its storage key,
    /// together with the file id, version id and version number.
    /// </summary>
    public class UploadUrlResponse
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("version_id")]
        public Guid VersionId { get; set; }

        [JsonProperty("version_number")]
        public int VersionNumber { get; set; }

        [JsonProperty("upload_url")]
        public string UploadUrl { get; set; }

        [JsonProperty("s3_key")]
        public string S3Key { get; set; }

        [JsonProperty("adopted_stub")]
        public bool AdoptedStub { get; set; }
    }

    // ---------- Скачивание ----------

    public class DownloadUrlResponse
    {
        /// <summary>
        /// DownloadUrl and Filename are plain strings and stay null when absent; VersionNumber
        /// reads as 0 when absent.
        /// </summary>
        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("version_number")]
        public int VersionNumber { get; set; }

        [JsonProperty("filename")]
        public string Filename { get; set; }
    }

    // ---------- Derivatives ----------

    public static class DerivativeKinds
    {
        /// <summary>
        /// DerivativeRulesDto.Type looks codes up ignoring case, so "STEP" finds a catalog entry
        /// coded "step".
        /// </summary>
        public const string Web3d = "web3d";
        public const string EDrawing = "edrawing";
        public const string Step = "step";
        public const string DxfFlat = "dxf_flat";
        public const string Pdf = "pdf";
    }

    /// <summary>Описание вида производного файла из серверного каталога.</summary>
    public class DerivativeTypeDto
    {
        /// <summary>
        /// Key used by DerivativeRulesDto.Type and LabelOf to find this entry.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("inline")]
        public bool Inline { get; set; }

        [JsonProperty("sheet_metal_only")]
        public bool SheetMetalOnly { get; set; }

        [JsonProperty("heavy")]
        public bool Heavy { get; set; }

        /// <summary>Расширение для конкретного типа документа, либо null.</summary>
        public string ExtensionFor(string docType)
        {
            // Looks docType up as a key in Extensions: with {"part": "stp"}, "part" gives "stp",
            // while an unknown key, a null docType or a null Extensions gives null. The dictionary
            // created here uses the default case-sensitive comparer, so "Part" misses.
            if (Extensions == null || docType == null) return null;
            return Extensions.TryGetValue(docType, out string ext) ? ext : null;
        }

        /// <summary>Применим ли тип к документу этого типа вообще.</summary>
        public bool AppliesTo(string docType) => !string.IsNullOrEmpty(ExtensionFor(docType));

        /// <summary>
        /// Применим ли тип к документу этого типа в данном CAD. Пустой код CAD или пустой
        /// список CAD — тип подходит любому CAD.
        /// </summary>
        public bool AppliesTo(string docType, string cadCode)
        {
            // The single-argument check runs first, so an empty extension string rejects the type
            // before the CAD list is looked at.
            if (!AppliesTo(docType)) return false;
            if (string.IsNullOrEmpty(cadCode) || Cads == null || Cads.Count == 0)
                return true;
            // Otherwise cadCode must match an entry ignoring case: Cads ["abc"] accepts "ABC" and
            // rejects "xyz".
            return Cads.Exists(c => string.Equals(c, cadCode, StringComparison.OrdinalIgnoreCase));
        }

        [JsonProperty("doc_types")]
        public List<string> DocTypes { get; set; } = new List<string>();

        /// <summary>Расширение производного файла по типу документа.</summary>
        [JsonProperty("extensions")]
        public Dictionary<string, string> Extensions { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// AppliesTo(docType, cadCode) treats a null list the same as an empty one.
        /// </summary>
        [JsonProperty("cads")]
        public List<string> Cads { get; set; } = new List<string>();
    }

    public class DerivativeRulesDto
    {
        /// <summary>
        /// Raw rule object kept as JObject. Keys are document types that map to arrays of
        /// derivative codes, and an "options" object holds named flags; CodesFor and Option read
        /// these two shapes.
        /// </summary>
        [JsonProperty("rules")]
        public JObject Rules { get; set; }

        [JsonProperty("can_edit")]
        public bool CanEdit { get; set; }

        /// <summary>Коды производных для типа документа; пустой список, если правил нет.</summary>
        public List<string> CodesFor(string docType)
        {
            // Builds a new list on each call, so callers may modify the result without touching
            // Rules.
            var codes = new List<string>();
            if (Rules == null || string.IsNullOrEmpty(docType)) return codes;
            // Rules[docType] is null for a missing key and fails the pattern, as does a string or
            // object value, so both cases return the empty list.
            if (!(Rules[docType] is JArray arr)) return codes;
            foreach (var t in arr)
            {
                // Each token is turned into text and empty results are skipped: ["step", "",
                // "pdf"] gives ["step", "pdf"]. Order and duplicates are kept as sent.
                var s = t?.ToString();
                if (!string.IsNullOrEmpty(s)) codes.Add(s);
            }
            return codes;
        }

        /// <summary>Значение опции; fallback — если опции нет, она null или не приводится к bool.</summary>
        public bool Option(string name, bool fallback)
        {
            // Reads Rules.options[name]: {"options": {"x": true}} gives true for "x". A missing
            // Rules, a missing "options" object or a non-object "options" all end with a null
            // token.
            var opts = Rules?["options"] as JObject;
            var token = opts?[name];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            // ToObject<bool> converts the token. A value it cannot convert, such as the string
            // "yes", throws, and the catch turns that into fallback.
            try { return token.ToObject<bool>(); }
            catch { return fallback; }
        }

        /// <summary>
        /// Type treats a null Catalog as empty.
        /// </summary>
        [JsonProperty("catalog")]
        public List<DerivativeTypeDto> Catalog { get; set; } = new List<DerivativeTypeDto>();

        /// <summary>
        /// Returns the first entry whose Code equals code ignoring case, or null when none matches.
        /// A null code matches only an entry whose Code is null, because string.Equals accepts two
        /// nulls.
        /// </summary>
        public DerivativeTypeDto Type(string code) =>
            (Catalog ?? new List<DerivativeTypeDto>()).Find(t =>
                string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Falls back to the code itself when no entry matches or the matching entry has a null
        /// Label: LabelOf("xyz") with no such entry returns "xyz".
        /// </summary>
        public string LabelOf(string code) => Type(code)?.Label ?? code;
    }

    public class DerivativeUploadUrlResponse
    {
        /// <summary>
        /// Same shape as UploadUrlResponse but for a derived file, adding the kind code and file
        /// name to the target URL and storage key.
        /// </summary>
        [JsonProperty("derivative_id")]
        public Guid DerivativeId { get; set; }

        [JsonProperty("version_number")]
        public int VersionNumber { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("filename")]
        public string Filename { get; set; }

        [JsonProperty("upload_url")]
        public string UploadUrl { get; set; }

        [JsonProperty("s3_key")]
        public string S3Key { get; set; }
    }

    // ---------- Блокировки ----------

    public class LockDto
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("created_by")]
        public Guid CreatedBy { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// There is no initializer, so an absent key leaves this null rather than an empty list.
        /// </summary>
        [JsonProperty("file_ids")]
        public List<Guid> FileIds { get; set; }
    }

    public class LockStatusResponse
    {
        /// <summary>
        /// The other fields are nullable and are not cleared here when Locked is false.
        /// </summary>
        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("lock_id")]
        public Guid? LockId { get; set; }

        [JsonProperty("locked_by")]
        public Guid? LockedBy { get; set; }

        [JsonProperty("locked_at")]
        public DateTime? LockedAt { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }

    // ---------- Дерево сборки ----------

    /// <summary>Элемент дерева сборки.</summary>
    public class AssemblyTreeItemDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Starts empty, so an absent key gives no previous names rather than null.
        /// </summary>
        [JsonProperty("previous_names")]
        public List<string> PreviousNames { get; set; } = new List<string>();

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("locked_by_username")]
        public string LockedByUsername { get; set; }

        [JsonProperty("is_stub")]
        public bool IsStub { get; set; }

        /// <summary>
        /// Defaults to true, unlike the HasContent flags elsewhere in this file, so an item whose
        /// JSON lacks the key counts as having content.
        /// </summary>
        [JsonProperty("has_content")]
        public bool HasContent { get; set; } = true;

        /// <summary>Несохранённые изменения свойств.</summary>
        [JsonProperty("pending_properties")]
        public Dictionary<string, string> PendingProperties { get; set; } = new Dictionary<string, string>();
    }

    // ---------- Состав одной ревизии ----------

    public class BomItemDto
    {
        [JsonProperty("relation_id")]
        public Guid RelationId { get; set; }

        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("file_name")]
        public string FileName { get; set; }

        /// <summary>
        /// A plain int, so an absent quantity reads as 0.
        /// </summary>
        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("reference_designator")]
        public string ReferenceDesignator { get; set; }

        /// <summary>Имя ссылки на дочерний файл в этой ревизии; null, если ссылки нет.</summary>
        [JsonProperty("child_reference_name")]
        public string ChildReferenceName { get; set; }
    }

    /// <summary>Дочерний файл ревизии.</summary>
    public class VersionChildDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("reference_name")]
        public string ReferenceName { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        /// <summary>
        /// Nullable. This type has no IsOutdated helper, so any comparison with
        /// CurrentVersionNumber is left to callers.
        /// </summary>
        [JsonProperty("version_id")]
        public Guid? VersionId { get; set; }

        [JsonProperty("version_number")]
        public int? VersionNumber { get; set; }

        /// <summary>Текущая версия дочернего файла.</summary>
        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }

        [JsonProperty("size_bytes")]
        public long? SizeBytes { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("has_content")]
        public bool HasContent { get; set; }
    }

    /// <summary>Узел дерева версии сборки.</summary>
    public class VersionTreeItemDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Depth and IsRoot place the node within the flat Items list of VersionTreeDto; relations
        /// to other nodes come only as strings in Parents.
        /// </summary>
        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("is_root")]
        public bool IsRoot { get; set; }

        [JsonProperty("version_id")]
        public Guid? VersionId { get; set; }

        [JsonProperty("version_number")]
        public int? VersionNumber { get; set; }

        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }

        [JsonProperty("size_bytes")]
        public long? SizeBytes { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("has_content")]
        public bool HasContent { get; set; }

        [JsonProperty("is_stub")]
        public bool IsStub { get; set; }

        /// <summary>Имена ссылок на этот файл в этой версии.</summary>
        [JsonProperty("reference_names")]
        public List<string> ReferenceNames { get; set; } = new List<string>();

        /// <summary>Родители этого файла в этой версии.</summary>
        [JsonProperty("parents")]
        public List<string> Parents { get; set; } = new List<string>();

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        /// <summary>
        /// Starts empty, so an absent key gives an empty list of version numbers.
        /// </summary>
        [JsonProperty("other_versions")]
        public List<int> OtherVersions { get; set; } = new List<int>();

        /// <summary>
        /// Not read from or written to JSON, so it is false after deserialization until code sets
        /// it.
        /// </summary>
        [JsonIgnore]
        public bool VersionConflict { get; set; }

        /// <summary>
        /// Both numbers must be present and different: 3 and 5 give true, 5 and 5 give false, and a
        /// null on either side gives false.
        /// </summary>
        public bool IsOutdated =>
            VersionNumber.HasValue && CurrentVersionNumber.HasValue &&
            VersionNumber.Value != CurrentVersionNumber.Value;
    }

    public class VersionTreeDto
    {
        [JsonProperty("root_file_id")]
        public Guid RootFileId { get; set; }

        [JsonProperty("root_name")]
        public string RootName { get; set; }

        [JsonProperty("version_number")]
        public int? VersionNumber { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("snapshot_available")]
        public bool SnapshotAvailable { get; set; }

        [JsonProperty("differs_from_latest")]
        public bool DiffersFromLatest { get; set; }

        /// <summary>
        /// Taken as sent; it is not recomputed from the items' IsOutdated values.
        /// </summary>
        [JsonProperty("outdated_count")]
        public int OutdatedCount { get; set; }

        [JsonProperty("truncated")]
        public bool Truncated { get; set; }

        [JsonProperty("items")]
        public List<VersionTreeItemDto> Items { get; set; } = new List<VersionTreeItemDto>();

        /// <summary>
        /// Exact, case-sensitive comparison with the same text that VersionSource.Reconstructed
        /// holds, so "Reconstructed" gives false.
        /// </summary>
        public bool IsReconstructed => Source == "reconstructed";
    }

    /// <summary>Режим построения дерева версии.</summary>
    public static class VersionMode
    {
        public const string Snapshot = "snapshot";
        public const string Latest = "latest";
    }

    public static class VersionSource
    {
        /// <summary>
        /// VersionSource shares its "snapshot" and "latest" texts with VersionMode and adds
        /// "reconstructed" and "missing".
        /// </summary>
        public const string Snapshot = "snapshot";
        public const string Reconstructed = "reconstructed";
        public const string Latest = "latest";
        public const string Missing = "missing";
    }

    public class VersionSnapshotItemDto
    {
        [JsonProperty("child_file_id")]
        public Guid ChildFileId { get; set; }

        [JsonProperty("version_number")]
        public int? VersionNumber { get; set; }

        [JsonProperty("child_reference_name")]
        public string ChildReferenceName { get; set; }

        /// <summary>
        /// VersionNumber and Quantity are nullable here, unlike BomItemDto.Quantity, so an absent
        /// value stays null rather than reading as 0.
        /// </summary>
        [JsonProperty("quantity")]
        public int? Quantity { get; set; }
    }

    public class VersionSnapshotResultDto
    {
        [JsonProperty("version_number")]
        public int VersionNumber { get; set; }

        [JsonProperty("items_written")]
        public int ItemsWritten { get; set; }
    }

    public class UsedByItemDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class DeleteBlockerDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("file_name")]
        public string FileName { get; set; }

        /// <summary>
        /// There is no initializer, so an absent key leaves this null.
        /// </summary>
        [JsonProperty("used_by")]
        public List<UsedByItemDto> UsedBy { get; set; }
    }

    public class DeletePreviewResponse
    {
        [JsonProperty("folder_count")]
        public int FolderCount { get; set; }

        [JsonProperty("file_count")]
        public int FileCount { get; set; }

        /// <summary>
        /// There is no initializer, so an absent key leaves this null rather than an empty list.
        /// </summary>
        [JsonProperty("blockers")]
        public List<DeleteBlockerDto> Blockers { get; set; }
    }

    // ---------- Батч: план и исход массового удаления ----------

    public class DeletePlanBlockerDto
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// BlockersText joins these messages for display; Code is kept as an unchecked string.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>Файл, из-за которого элемент попал в план удаления.</summary>
    public class DeletePlanRequiredByDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class DeletePlanItemDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        /// <summary>Запрошен исходным выбором, а не добавлен в план по составу.</summary>
        [JsonProperty("requested")]
        public bool Requested { get; set; }

        /// <summary>
        /// Starts empty. ReasonText joins the Name of each entry, and it treats a null list as
        /// empty.
        /// </summary>
        [JsonProperty("required_by")]
        public List<DeletePlanRequiredByDto> RequiredBy { get; set; } = new List<DeletePlanRequiredByDto>();

        [JsonProperty("deletes_object")]
        public bool DeletesObject { get; set; }

        [JsonProperty("project_id")]
        public Guid? ProjectId { get; set; }

        [JsonProperty("project_name")]
        public string ProjectName { get; set; }

        [JsonProperty("folder_path")]
        public string FolderPath { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("locked_by_username")]
        public string LockedByUsername { get; set; }

        [JsonProperty("version_count")]
        public int VersionCount { get; set; }

        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }

        /// <summary>
        /// Nullable. ActionText prints it as written, and a null value becomes empty text in the
        /// interpolation.
        /// </summary>
        [JsonProperty("delete_version_number")]
        public int? DeleteVersionNumber { get; set; }

        [JsonProperty("derivative_count")]
        public int DerivativeCount { get; set; }

        [JsonProperty("can_delete")]
        public bool CanDelete { get; set; }

        [JsonProperty("blockers")]
        public List<DeletePlanBlockerDto> Blockers { get; set; } = new List<DeletePlanBlockerDto>();

        /// <summary>Путь в дереве PDM: «проект / папка / …».</summary>
        public string PdmPath
        {
            get
            {
                // Unlike the other PdmPath helpers, the folder is added only when ProjectId has a
                // value. With ProjectId null, ProjectName "Alpha" and FolderPath "Рамы", the
                // result is "Alpha"; with ProjectId set, it is "Alpha / Рамы".
                if (ProjectId.HasValue)
                    return string.IsNullOrEmpty(FolderPath)
                        ? ProjectName
                        : $"{ProjectName} / {FolderPath}";
                return ProjectName;
            }
        }

        /// <summary>Что будет сделано с этим объектом.</summary>
        public string ActionText
        {
            get
            {
                // DeletesObject true, VersionCount 4 and DerivativeCount 2 give "объект целиком,
                // версий: 4, производных: 2". DeletesObject false, DeleteVersionNumber 4,
                // VersionCount 4 and DerivativeCount 0 give "версия 4 (останется 3)".
                var core = DeletesObject
                    ? $"объект целиком, версий: {VersionCount}"
                    : $"версия {DeleteVersionNumber} (останется {VersionCount - 1})";
                // The derivative suffix is added only for a positive count; 0 or less leaves the
                // core text unchanged.
                return DerivativeCount > 0
                    ? $"{core}, производных: {DerivativeCount}"
                    : core;
            }
        }

        /// <summary>Почему элемент попал в план.</summary>
        public string ReasonText =>
            Requested ? "выбран вами"
                      : "входит в: " + string.Join(", ",
                          (RequiredBy ?? new List<DeletePlanRequiredByDto>()).ConvertAll(r => r.Name));

        /// <summary>
        /// Two blockers with messages "A" and "B" give "A; B". A null or empty list gives the empty
        /// string, not null.
        /// </summary>
        public string BlockersText =>
            Blockers == null || Blockers.Count == 0
                ? ""
                : string.Join("; ", Blockers.ConvertAll(b => b.Message));
    }

    public class DeletePlanDto
    {
        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        /// <summary>
        /// Totals are taken as sent and are not summed from Items here.
        /// </summary>
        [JsonProperty("object_count")]
        public int ObjectCount { get; set; }

        [JsonProperty("version_count")]
        public int VersionCount { get; set; }

        [JsonProperty("derivative_count")]
        public int DerivativeCount { get; set; }

        [JsonProperty("blocked_count")]
        public int BlockedCount { get; set; }

        [JsonProperty("truncated")]
        public bool Truncated { get; set; }

        [JsonProperty("items")]
        public List<DeletePlanItemDto> Items { get; set; } = new List<DeletePlanItemDto>();

        /// <summary>
        /// Starts empty, so an absent key gives no missing ids rather than null.
        /// </summary>
        [JsonProperty("missing_file_ids")]
        public List<Guid> MissingFileIds { get; set; } = new List<Guid>();
    }

    /// <summary>Исход удаления одного объекта.</summary>
    public class DeleteResultItemDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// DeletedObject is a plain bool, while both version numbers are nullable and stay null
        /// when absent.
        /// </summary>
        [JsonProperty("deleted_object")]
        public bool DeletedObject { get; set; }

        [JsonProperty("deleted_version_number")]
        public int? DeletedVersionNumber { get; set; }

        [JsonProperty("current_version_number")]
        public int? CurrentVersionNumber { get; set; }
    }

    public class DeleteBatchResultDto
    {
        [JsonProperty("deleted_objects")]
        public int DeletedObjects { get; set; }

        [JsonProperty("deleted_versions")]
        public int DeletedVersions { get; set; }

        [JsonProperty("items")]
        public List<DeleteResultItemDto> Items { get; set; } = new List<DeleteResultItemDto>();
    }

    public static class DeleteMode
    {
        public const string Object = "object";
        public const string LastVersion = "last_version";
    }

    public static class DeleteBlockCodes
    {
        public const string NoAccess = "no_access";
        public const string NoPermission = "no_permission";
        public const string Locked = "locked";
        public const string Status = "status";
        public const string NotLastVersion = "not_last_version";
    }

    // ---------- Поиск по свойствам ----------

    public class FileSearchResultDto
    {
        [JsonProperty("file_id")]
        public Guid FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Not nullable here, so this type has no counterpart to ExistingFileBriefDto.IsAccessible.
        /// </summary>
        [JsonProperty("project_id")]
        public Guid ProjectId { get; set; }

        [JsonProperty("project_name")]
        public string ProjectName { get; set; }

        [JsonProperty("folder_id")]
        public Guid FolderId { get; set; }

        [JsonProperty("folder_path")]
        public string FolderPath { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>Ключ свойства, по которому найдено; null — совпадение по имени файла.</summary>
        [JsonProperty("matched_property_key")]
        public string MatchedPropertyKey { get; set; }

        /// <summary>Значение найденного свойства.</summary>
        [JsonProperty("matched_property_value")]
        public string MatchedPropertyValue { get; set; }
    }

    // ---------- Ошибка API ----------

    public class ApiErrorResponse
    {
        /// <summary>
        /// Typed as object, so Json.NET stores a JSON object as JObject and a scalar as its plain
        /// value; ApiException's accessors handle both.
        /// </summary>
        [JsonProperty("detail")]
        public object Detail { get; set; }
    }

    public class ApiException : Exception
    {
        public int StatusCode { get; }

        public object Detail { get; }

        /// <summary>
        /// The message goes to Exception.Message, while statusCode and detail are stored unchanged
        /// for the accessors below.
        /// </summary>
        public ApiException(int statusCode, object detail, string message) : base(message)
        {
            StatusCode = statusCode;
            Detail = detail;
        }

        /// <summary>Код ошибки из detail.code, если сервер его прислал.</summary>
        public string Code => (Detail as JObject)?["code"]?.ToString();

        /// <summary>Текст из detail.message, иначе detail целиком.</summary>
        public string DetailMessage
        {
            get
            {
                // Detail {"code": "x", "message": "Нет доступа"} gives "Нет доступа". A string
                // detail "Not found" is not a JObject and is returned as is. A JObject without
                // "message" gives its JSON text, and a null detail gives an empty string.
                var message = (Detail as JObject)?["message"]?.ToString();
                return !string.IsNullOrEmpty(message) ? message : Convert.ToString(Detail);
            }
        }

        /// <summary>
        /// Returns null when Detail is not a JSON object or lacks the field; otherwise it returns
        /// the raw token.
        /// </summary>
        public JToken DetailField(string name) => (Detail as JObject)?[name];

        /// <summary>
        /// Both conditions are needed: a 403 whose detail carries no code, or carries a different
        /// code, gives false.
        /// </summary>
        public bool IsPermissionDenied =>
            StatusCode == 403 && (Code == "permission_denied" || Code == "admin_required");
    }

    // ---------- Ключи разрешений ----------

    public static class PdmPermissions
    {
        /// <summary>
        /// Permission keys are dotted strings grouped under file, derivative and folder actions.
        /// </summary>
        public const string FileView = "file.view";
        public const string DerivativeView = "derivative.view";
        public const string DerivativeDownload = "derivative.download";
        public const string FileDownloadWeb = "file.download_web";
        public const string FileOpenAddin = "file.open_addin";
        public const string FileCreate = "file.create";
        public const string FileEdit = "file.edit";
        public const string FileRename = "file.rename";
        public const string FileMove = "file.move";
        public const string FileDelete = "file.delete";
        public const string FileStatus = "file.status";
        public const string FolderCreate = "folder.create";
        public const string FolderRename = "folder.rename";
        public const string FolderMove = "folder.move";
        public const string FolderDelete = "folder.delete";
    }
}
