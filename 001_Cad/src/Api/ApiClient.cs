using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PdmAddin.Api
{
    /// <summary>
    /// Client for the PDM backend REST API. One instance holds one session: the bearer token, the
    /// identity fields and a per-project access cache. LoginAsync, RefreshAccessAsync and Logout
    /// replace that state, and the other members only read it.
    /// </summary>
    public class ApiClient
    {
        private readonly HttpClient _http;
        private readonly JsonSerializerSettings _jsonSettings;
        private const string ClientHeaderName = "X-PDM-Client";
        private static readonly string ClientHeaderValue =
            "addin/" + typeof(ApiClient).Assembly.GetName().Version?.ToString();

        public string AccessToken { get; private set; }
        public string CurrentUsername { get; private set; }
        public string CurrentFullName { get; private set; }
        public bool CurrentIsAdmin { get; private set; }
        public Guid? CurrentUserId { get; private set; }

        /// <summary>Per-project cache: permission codes the user has.</summary>
        private readonly Dictionary<Guid, HashSet<string>> _permissions = new Dictionary<Guid, HashSet<string>>();
        /// <summary>Per-project cache: roles the user has.</summary>
        private readonly Dictionary<Guid, List<string>> _roles = new Dictionary<Guid, List<string>>();

        /// <summary>
        /// SecurityProtocol is process-wide, so this setting also applies to HttpClient instances
        /// created elsewhere, including the storage clients below.
        /// </summary>
        public ApiClient(string baseUrl)
        {
            // Force TLS 1.1/1.2 where it isn't the default.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The base must end in exactly one slash because relative paths such as "auth/login"
            // are resolved against it. Without the slash, a base ending in ".../api" would have
            // "api" replaced instead of extended.
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            // Snake-case naming maps AccessToken to access_token and similar. Null values are left
            // out of request bodies, so an optional argument passed as null (a root parent folder,
            // no applied properties) sends no key at all rather than an explicit null.
            _jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Only checks that a token is present. Expiry is not inspected, so a stale token still
        /// counts until a request fails.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

        /// <summary>
        /// Login posts a form body, not JSON. If EnsureSuccess throws, no session field has been
        /// touched yet, so an earlier session stays as it was.
        /// </summary>
        public async Task LoginAsync(string username, string password)
        {
            var form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("username", username),
                new KeyValuePair<string, string>("password", password),
            });
            var req = new HttpRequestMessage(HttpMethod.Post, "auth/login") { Content = form };
            // Added to this request only, not to the default headers.
            req.Headers.TryAddWithoutValidation(ClientHeaderName, ClientHeaderValue);

            // Send device fingerprint so the backend can cap simultaneous sessions per client.
            var fingerprint = Core.DeviceFingerprint.HeaderValue;
            // No device header is sent when the fingerprint is null or empty.
            if (!string.IsNullOrEmpty(fingerprint))
            {
                req.Headers.TryAddWithoutValidation("X-PDM-Device", fingerprint);
            }

            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonConvert.DeserializeObject<LoginResponse>(json, _jsonSettings);
            AccessToken = dto.AccessToken;
            CurrentUsername = username;
            // The full name is reset here and only /auth/me fills it, so it stays null if that
            // call fails.
            CurrentFullName = null;
            CurrentIsAdmin = dto.IsAdmin;
            CurrentUserId = ExtractUserIdFromJwt(AccessToken);
            // Dropping the old matrix first means a new user never inherits the previous user's
            // project rights. Until /auth/me answers, Can and IsProjectVisible return false for
            // non-admins.
            ClearAccess(); // fallback will populate when /auth/me fetches /my-access
            // This must be set before GetMeAsync below, which depends on the default Authorization
            // header. It then applies to every later call made through _http.
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", AccessToken);

            // Best-effort: pull /auth/me so we get fullname + permissions in one call.
            try
            {
                // A failure here is swallowed. The user stays logged in with the form username,
                // the user id from the token, no full name and an empty access cache, until
                // RefreshAccessAsync succeeds.
                var me = await GetMeAsync().ConfigureAwait(false);
                ApplyMe(me);
            }
            catch { /* non-fatal */ }
        }

        public Task<MeDto> GetMeAsync() => GetAsync<MeDto>("auth/me");

        /// <summary>Re-pull just the project-access matrix and update the local cache.
        /// Used by background refresh loops that don't want /auth/me semantics.</summary>
        public async Task<bool> RefreshAccessAsync()
        {
            // Returns false without sending a request when no token is held. Any failure,
            // including a non-success status, also returns false and leaves the existing cache
            // untouched, because SetAccess is never reached.
            if (!IsAuthenticated) return false;
            try
            {
                var list = await GetAsync<List<ProjectAccessDto>>("auth/my-access").ConfigureAwait(false);
                // The list fully replaces the cache, so a project missing from it loses access
                // locally.
                SetAccess(list);
                return true;
            }
            catch { return false; }
        }

        private void ApplyMe(MeDto me)
        {
            // A null response changes nothing. Username and id replace the login-time values only
            // when present (non-empty string, non-empty GUID). Full name and the admin flag are
            // always overwritten, even with null or false.
            if (me == null) return;
            if (!string.IsNullOrEmpty(me.Username)) CurrentUsername = me.Username;
            if (me.Id != Guid.Empty) CurrentUserId = me.Id;
            CurrentFullName = me.FullName;
            CurrentIsAdmin = me.IsAdmin;
            SetAccess(me.Projects);
        }

        private void SetAccess(List<ProjectAccessDto> rows)
        {
            // Clearing first makes the response authoritative. A null list leaves the user with no
            // project access.
            ClearAccess();
            if (rows == null) return;
            foreach (var p in rows)
            {
                // Codes are compared ordinally, so they are case-sensitive. A null permission list
                // still creates an entry, so the project counts as visible with no permissions. If
                // a project id repeats, the last row wins.
                _permissions[p.ProjectId] = new HashSet<string>(p.Permissions ?? new List<string>(), StringComparer.Ordinal);
                // A null roles list is stored as an empty list, so RolesIn never returns null.
                _roles[p.ProjectId] = p.Roles ?? new List<string>();
            }
        }

        private void ClearAccess()
        {
            _permissions.Clear();
            _roles.Clear();
        }

        /// <summary>Return true if the current user has the given permission code on the project.
        /// Admin always returns true.</summary>
        public bool Can(Guid projectId, string permissionCode)
        {
            // Admins pass before the cache is consulted, so this holds even while the cache is
            // empty.
            if (CurrentIsAdmin) return true;
            return _permissions.TryGetValue(projectId, out var set) && set.Contains(permissionCode);
        }

        /// <summary>True if the user has any access to this project (any permission) — used to
        /// filter the project list to only those they can see. Admin sees everything.</summary>
        public bool IsProjectVisible(Guid projectId)
        {
            if (CurrentIsAdmin) return true;
            // Visibility means the project has an entry, even if its permission set is empty.
            return _permissions.ContainsKey(projectId);
        }

        /// <summary>Roles the user has in a given project (raw role codes from the cached
        /// /auth/my-access response). Empty when the user has no matrix row.</summary>
        public IReadOnlyList<string> RolesIn(Guid projectId)
            => _roles.TryGetValue(projectId, out var list) ? list : (IReadOnlyList<string>)new List<string>();

        /// <summary>Union of all roles the user holds across every project — used by the manage
	/// dialog's default role picker.</summary>
        public IReadOnlyList<string> AllRoles()
            => _roles.Values.SelectMany(v => v).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase).ToList();

        /// <summary>Pull the `sub` claim (user UUID) out of the locally-generated JWT so we can
        /// compute "is this lock mine?" without a round-trip.</summary>
        private static Guid? ExtractUserIdFromJwt(string token)
        {
            // Any malformed token, including null, yields null instead of throwing. The payload is
            // decoded only to read sub.
            try
            {
                // A JWT has the form header.payload.signature, so parts[1] is the payload.
                var parts = token.Split('.');
                if (parts.Length < 2) return null;
                // base64url → base64
                var raw = parts[1].Replace('-', '+').Replace('_', '/');
                // base64url drops padding, so it is restored to a multiple of four characters. A
                // 22-character segment gets "==" to reach 24, and a 23-character one gets "=". A
                // remainder of 1 cannot be valid, so FromBase64String throws and the catch returns
                // null.
                switch (raw.Length % 4) { case 2: raw += "=="; break; case 3: raw += "="; break; }
                var bytes = Convert.FromBase64String(raw);
                var payload = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
                var sub = payload["sub"]?.ToString();
                // A sub that is not a GUID yields null.
                return Guid.TryParse(sub, out var g) ? g : (Guid?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Clears local state only. No request is sent to the backend.
        /// </summary>
        public void Logout()
        {
            AccessToken = null;
            CurrentUsername = null;
            CurrentFullName = null;
            CurrentIsAdmin = false;
            CurrentUserId = null;
            ClearAccess();
            // Later calls through _http go out without credentials.
            _http.DefaultRequestHeaders.Authorization = null;
        }

        public Task<List<ProjectDto>> GetProjectsAsync() =>
            GetAsync<List<ProjectDto>>("projects");

        public Task<ProjectDto> CreateProjectAsync(string name) =>
            PostAsync<ProjectDto>("projects", new { name });

        public Task<ProjectDto> RenameProjectAsync(Guid projectId, string name) =>
            PatchAsync<ProjectDto>($"projects/{projectId}", new { name });

        public Task<List<FolderDto>> GetFoldersAsync(Guid projectId) =>
            GetAsync<List<FolderDto>>($"projects/{projectId}/folders");

        public Task<FolderDto> CreateFolderAsync(Guid projectId, Guid? parentFolderId, string name) =>
            PostAsync<FolderDto>("folders", new { project_id = projectId, parent_folder_id = parentFolderId, name });

        public Task<FolderDto> RenameFolderAsync(Guid folderId, string name) =>
            PatchAsync<FolderDto>($"folders/{folderId}", new { name });

        /// <summary>Move a folder to a new parent (or to project root if target parent is null).
        /// Subtree follows along; backend swaps the materialized path prefix on every descendant.</summary>
        public Task<FolderDto> MoveFolderAsync(Guid folderId, Guid targetProjectId, Guid? targetParentFolderId) =>
            PatchAsync<FolderDto>($"folders/{folderId}/move", new { target_project_id = targetProjectId, target_parent_folder_id = targetParentFolderId });

        public Task<List<FileDto>> GetFilesAsync(Guid folderId) =>
            GetAsync<List<FileDto>>($"folders/{folderId}/files");

        /// <summary>
        /// When properties is null the key is omitted from the PATCH body, and only the name is
        /// sent.
        /// </summary>
        public Task<FileDto> RenameFileAsync(Guid fileId, string name, Dictionary<string, string> properties = null) =>
            PatchAsync<FileDto>($"files/{fileId}", new { name, properties });

        /// <summary>Move a file to a different folder. Server keeps current state / lock.</summary>
        public Task<FileDto> MoveFileAsync(Guid fileId, Guid targetFolderId) =>
            PatchAsync<FileDto>($"files/{fileId}/move", new { target_folder_id = targetFolderId });

        public Task<FileDto> GetFileAsync(Guid fileId) =>
            GetAsync<FileDto>($"files/{fileId}");
        public Task<FileDetailDto> GetFileDetailsAsync(Guid fileId) =>
            GetAsync<FileDetailDto>($"files/{fileId}/details");

        public Task<List<FileBatchInfoDto>> GetFilesBatchInfoAsync(List<Guid> fileIds) =>
            PostAsync<List<FileBatchInfoDto>>("files/batch-info", new { file_ids = fileIds });

        /// <summary>Bulk variant — one request covers every name (used by attach-flow checks).</summary>
        public Task<List<NameCheckResultDto>> CheckNamesAsync(List<string> names, Guid? excludeFileId = null) =>
            PostAsync<List<NameCheckResultDto>>("files/name-check",
                new { names, exclude_file_id = excludeFileId });

        /// <summary>Single-name convenience wrapper around <see cref="CheckNamesAsync"/>.</summary>
        public async Task<NameCheckResultDto> CheckNameAsync(string name, Guid? excludeFileId = null)
        {
            var list = await CheckNamesAsync(new List<string> { name }, excludeFileId).ConfigureAwait(false);
            // A null or empty response yields null rather than throwing.
            return list != null && list.Count > 0 ? list[0] : null;
        }

        public Task<StubFileDto> CreateStubAsync(string name, Guid? folderId, Dictionary<string, string> customProperties) =>
            PostAsync<StubFileDto>("files/stub", new
            {
                name = name,
                folder_id = folderId,
                custom_properties = customProperties,
            });

        public Task<StubFileDto> AdoptStubAsync(Guid stubFileId, string newName) =>
            PostAsync<StubFileDto>($"files/{stubFileId}/adopt-stub", new { name = newName });

        public Task<FolderDto> GetFolderAsync(Guid folderId) =>
            GetAsync<FolderDto>($"folders/{folderId}");

        public async Task DeleteFileAsync(Guid fileId)
        {
            var resp = await _http.DeleteAsync($"files/{fileId}").ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
        }

        public Task<DeletePlanDto> GetDeletePlanAsync(List<Guid> fileIds, string mode) =>
            PostAsync<DeletePlanDto>("files/delete-plan", new { file_ids = fileIds, mode });

        public Task<DeleteBatchResultDto> DeleteBatchAsync(List<Guid> fileIds, string mode) =>
            PostAsync<DeleteBatchResultDto>("files/delete-batch", new { file_ids = fileIds, mode });

        /// <summary>Pull a structured field off an <see cref="ApiException"/> body. Supports both
        /// the bare `{"has_derivatives": true, ...}` shape (422) and the FastAPI HTTPException wrapper
        /// (`{"detail": {...}}`, 409). Returns null when the field isn't present.</summary>
        public T ReadDetailField<T>(ApiException ex, string name) where T : class
        {
            // A null exception and a missing field both give null.
            var t = ex?.DetailField(name);
            if (t == null) return null;
            // Uses the same snake-case settings as responses. A field whose shape does not fit T
            // gives null instead of an exception.
            try { return t.ToObject<T>(Newtonsoft.Json.JsonSerializer.Create(_jsonSettings)); }
            catch { return null; }
        }

        public Task<DeletePreviewResponse> GetFolderDeletePreviewAsync(Guid folderId) =>
            GetAsync<DeletePreviewResponse>($"folders/{folderId}/delete-preview");

        public async Task DeleteFolderAsync(Guid folderId)
        {
            var resp = await _http.DeleteAsync($"folders/{folderId}").ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
        }

        public Task<DeletePreviewResponse> GetProjectDeletePreviewAsync(Guid projectId) =>
            GetAsync<DeletePreviewResponse>($"projects/{projectId}/delete-preview");

        public async Task DeleteProjectAsync(Guid projectId)
        {
            var resp = await _http.DeleteAsync($"projects/{projectId}").ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
        }

        public Task<UploadUrlResponse> RequestUploadUrlAsync(
            Guid folderId, Guid? existingFileId, string fileName, string comment) =>
            PostAsync<UploadUrlResponse>("files/upload-url", new
            {
                folder_id = folderId, file_id = existingFileId, filename = fileName, comment,
            });

        public async Task UploadToS3Async(string uploadUrl, string localFilePath)
        {
            // FileShare.ReadWrite lets the upload read a file that another process still has open
            // for writing.
            using (var fileStream = new System.IO.FileStream(localFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var content = new StreamContent(fileStream))
            {
                // A separate client keeps the backend base address and the Bearer header set on
                // _http away from the storage URL.
                using (var client = new HttpClient())
                {
                    var resp = await client.PutAsync(uploadUrl, content).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The raw response text becomes the exception detail. Storage errors are
                        // not parsed the way backend errors are.
                        throw new ApiException((int)resp.StatusCode, text,
                            $"Загрузка в S3 не удалась: {resp.StatusCode}");
                    }
                }
            }
        }

        public Task<Dictionary<string, object>> ConfirmUploadAsync(
            Guid versionId, string checksumSha256, Dictionary<string, string> customProperties,
            Dictionary<string, string> appliedProperties = null)
        {
            // `applied_properties` are VERSION-LEVEL: values the user accepted in the conflict
            // dialog that should be stamped onto THIS new version regardless of whether they
            // differ from the file's current value. Without this the new version would inherit
            // the conflicting values from the file row and the next checkin would re-trip the
            // dialog. customProperties stays the file-level union.
            return PostAsync<Dictionary<string, object>>("files/upload-confirm", new
            {
                version_id = versionId,
                checksum_sha256 = checksumSha256,
                custom_properties = customProperties,
                applied_properties = appliedProperties,
            });
        }

        public Task<DownloadUrlResponse> RequestDownloadUrlAsync(Guid fileId, int? versionNumber = null)
        {
            // No query string is added without a version number. For example, version 3 gives
            // "files/{id}/download-url?version_number=3".
            var q = versionNumber.HasValue ? $"?version_number={versionNumber.Value}" : "";
            return GetAsync<DownloadUrlResponse>($"files/{fileId}/download-url{q}");
        }

        public async Task DownloadFromS3Async(string downloadUrl, string destPath)
        {
            using (var client = new HttpClient())
            {
                var resp = await client.GetAsync(downloadUrl).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new ApiException((int)resp.StatusCode, null,
                            $"Скачивание из S3 не удалось: {resp.StatusCode}");
                // Runs only after a success status, so a failed download never creates or
                // truncates the destination. destPath needs a directory part: a bare file name
                // gives an empty directory name, which CreateDirectory rejects.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destPath));
                // File.Create overwrites any existing file at destPath.
                using (var fs = System.IO.File.Create(destPath))
                    await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
            }
        }

	// ----- Derivative rules -----

        /// <summary>Effective derivative-generation rule set (`GET /settings/derivatives`).</summary>
        public Task<DerivativeRulesDto> GetDerivativeRulesAsync() =>
            GetAsync<DerivativeRulesDto>("settings/derivatives");

        /// <summary>Reserve an S3 key for a derivative blob. <paramref name="kind"/> is "thumbnail"
        /// or "pinned_config"; <paramref name="configName"/> must be non-null for pinned_config.</summary>
        public Task<DerivativeUploadUrlResponse> RequestDerivativeUploadUrlAsync(
            Guid fileId, int versionNumber, string kind, string configName, long sizeBytes) =>
            PostAsync<DerivativeUploadUrlResponse>(
                $"files/{fileId}/versions/{versionNumber}/derivatives/upload-url",
                new { kind, config_name = configName, size_bytes = sizeBytes });

        /// <summary>After the S3 PUT succeeds, register the row. Returns the derivative DTO.</summary>
        public Task<Dictionary<string, object>> ConfirmDerivativeUploadAsync(
            Guid derivativeId, string checksumSha256) =>
            PostAsync<Dictionary<string, object>>("derivatives/confirm",
                new { derivative_id = derivativeId, checksum_sha256 = checksumSha256 });

        /// <summary>Bulk checkout. Partial success is allowed.
        /// Returns null lock_id in LockDto when nothing got locked — check conflicts list.</summary>
        public Task<LockDto> CheckoutFilesAsync(List<Guid> fileIds, string comment) =>
            PostAsync<LockDto>("locks", new { file_ids = fileIds, comment });

        /// <summary>Checkout parent + descendants. Server skips already-locked-by-others children.</summary>
        public Task<LockDto> CheckoutAssemblyAsync(Guid fileId, string comment) =>
            PostAsync<LockDto>($"files/{fileId}/checkout-assembly", new { comment });

        /// <summary>Read-only walk of descendants. Used for the
        /// "X files in assembly" preview chip on the parent file's checkout dialog so the user
        /// sees the cascade size before locking.</summary>
        public Task<List<AssemblyTreeItemDto>> GetAssemblyTreeAsync(Guid fileId) =>
            GetAsync<List<AssemblyTreeItemDto>>($"files/{fileId}/assembly-tree");

        public Task<LockStatusResponse> GetLockStatusAsync(Guid fileId) =>
            GetAsync<LockStatusResponse>($"files/{fileId}/lock-status");

        public Task<List<LockDto>> GetMyLocksAsync() => GetAsync<List<LockDto>>("locks/mine");

        public async Task CheckinAsync(Guid lockId)
        {
            var resp = await _http.DeleteAsync($"locks/{lockId}").ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
        }

        /// <summary>Move a file to a new lifecycle state (Engineering → Review → Released etc.).
        /// Backend requires the caller to hold the lock.</summary>
        public async Task ChangeStatusAsync(Guid fileId, string newStatus, string comment)
        {
            // The response body is discarded. Only the exception from a failed status matters.
            var _ = await PostAsync<Dictionary<string, object>>($"files/{fileId}/status", new
            {
                new_status = newStatus,
                comment = comment,
            }).ConfigureAwait(false);
        }

	// ----- BOM -----

        public Task<Dictionary<string, object>> AddRelationAsync(
            Guid parentFileId, Guid childFileId, int quantity, string referenceDesignator,
            string childReferenceName = null)
            => PostAsync<Dictionary<string, object>>("relations", new
            {
                parent_file_id = parentFileId,
                child_file_id = childFileId,
                quantity = quantity,
                reference_designator = referenceDesignator,
                child_reference_name = childReferenceName,
            });

        public async Task UpdateReferenceNameAsync(Guid parentFileId, Guid childFileId, string name)
        {
            // Raw PATCH with query-string keys; only the status code is checked.
            var body = new StringContent(
                JsonConvert.SerializeObject(new { name }, _jsonSettings), Encoding.UTF8, "application/json");
            // The two ids go in the query string, while the new name goes in the JSON body.
            var url = $"relations/reference-name?parent_file_id={parentFileId}&child_file_id={childFileId}";
            var req = new HttpRequestMessage(new HttpMethod("PATCH"), url) { Content = body };
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
        }

        /// <summary>Parent's BOM children (used by the file picker for type=sw). Returns one row per
        /// unique child file. There are no folder-level relations in PDM — components are
        /// folder-agnostic, so callers must inspect each returned ChildFileId individually
        /// (via the file-by-id lookup or the search endpoint) to find out which folder it lives in.</summary>
        public Task<List<BomItemDto>> GetChildrenAsync(Guid fileId)
            => GetAsync<List<BomItemDto>>($"files/{fileId}/children");

        /// <summary>Reverse direction: rows whose ChildFileId is the queried file.</summary>
        public Task<List<BomItemDto>> GetWhereUsedAsync(Guid fileId)
            => GetAsync<List<BomItemDto>>($"files/{fileId}/where-used");

        /// <summary>Snapshot tree (frozen) or latest tree (live, current effective
        /// design as of a specific version's version_number).</summary>
        public Task<VersionTreeDto> GetVersionTreeAsync(
            Guid fileId, int? versionNumber = null, string mode = "snapshot")
        {
            var qs = new List<string>();
            if (versionNumber.HasValue) qs.Add("version_number=" + versionNumber.Value);
            if (!string.IsNullOrEmpty(mode)) qs.Add("mode=" + Uri.EscapeDataString(mode));
            // For example, version 3 with the default mode gives
            // "?version_number=3&mode=snapshot". A null version with an empty mode gives no query
            // at all.
            var q = qs.Count > 0 ? "?" + string.Join("&", qs) : "";
            return GetAsync<VersionTreeDto>($"files/{fileId}/version-tree{q}");
        }

        /// <summary>Direct children pinned at one version. Used by the diff panel
        /// to enumerate added/removed/changed rows between two versions.</summary>
        public Task<List<VersionChildDto>> GetVersionChildrenAsync(
            Guid fileId, int? versionNumber = null, string mode = "snapshot")
        {
            var qs = new List<string>();
            if (versionNumber.HasValue) qs.Add("version_number=" + versionNumber.Value);
            if (!string.IsNullOrEmpty(mode)) qs.Add("mode=" + Uri.EscapeDataString(mode));
            var q = qs.Count > 0 ? "?" + string.Join("&", qs) : "";
            return GetAsync<List<VersionChildDto>>($"files/{fileId}/version-children{q}");
        }

        /// <summary>Explicit snapshot write — capture this file's current children
        /// at a specific version_number. Passing an empty items array freezes the version as
        /// a "leaf" (children_snapshot='{}'), which is the right signal for parts/drawings
        /// whose live BOM shouldn't bleed into the version's frozen tree.</summary>
        public Task<VersionSnapshotResultDto> WriteVersionSnapshotAsync(
            Guid fileId, int versionNumber, List<VersionSnapshotItemDto> items)
            => PostAsync<VersionSnapshotResultDto>(
                $"files/{fileId}/version-snapshot?version_number={versionNumber}",
                new { items });

        /// <summary>Case-insensitive search over file names and the JSONB properties blob.
        /// <paramref name="propertyKey"/> + <paramref name="propertyValue"/> must be supplied
        /// together (server validates).</summary>
        public Task<List<FileSearchResultDto>> SearchFilesAsync(
            string name, string propertyKey, string propertyValue, int limit = 200)
        {
            var query = new List<string>();
            if (!string.IsNullOrEmpty(name)) query.Add("name=" + Uri.EscapeDataString(name));
            if (!string.IsNullOrEmpty(propertyKey)) query.Add("property_key=" + Uri.EscapeDataString(propertyKey));
            if (!string.IsNullOrEmpty(propertyValue)) query.Add("property_value=" + Uri.EscapeDataString(propertyValue));
            // limit is always sent, and empty filters are dropped rather than sent blank. For
            // example, name "bolt M8" alone gives "name=bolt%20M8&limit=200".
            query.Add("limit=" + limit);
            return GetAsync<List<FileSearchResultDto>>("search/files?" + string.Join("&", query));
        }

        // ----- helpers -----

        private async Task<T> GetAsync<T>(string path)
        {
            var resp = await _http.GetAsync(path).ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(json, _jsonSettings);
        }

        private async Task<T> PostAsync<T>(string path, object payload)
        {
            var content = new StringContent(JsonConvert.SerializeObject(payload, _jsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(path, content).ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty or whitespace body, as from a 204 response, returns default(T), which is
            // null for the reference types used here.
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return JsonConvert.DeserializeObject<T>(json, _jsonSettings);
        }

        private async Task<T> PatchAsync<T>(string path, object payload)
        {
            var content = new StringContent(JsonConvert.SerializeObject(payload, _jsonSettings), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(new HttpMethod("PATCH"), path) { Content = content };
            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            await EnsureSuccess(resp).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return JsonConvert.DeserializeObject<T>(json, _jsonSettings);
        }

        private async Task EnsureSuccess(HttpResponseMessage resp)
        {
            if (resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            object detail = body;
            try
            {
                // Parsed with default settings rather than the snake-case ones, and Newtonsoft
                // matches "detail" to Detail case-insensitively. A body that is not JSON, or JSON
                // without a detail, keeps the raw text.
                var parsed = JsonConvert.DeserializeObject<ApiErrorResponse>(body);
                if (parsed?.Detail != null) detail = parsed.Detail;
            }
            catch { /* keep raw body */ }
            // The numeric status stays on the exception so callers can branch on it, for example
            // with ReadDetailField on a 409 or 422.
            throw new ApiException((int)resp.StatusCode, detail, $"Backend вернул {(int)resp.StatusCode}: {detail}");
        }
    }

    public class LoginResponse
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public bool IsAdmin { get; set; }
    }

    /// <summary>
    /// The lists start empty, so a response without roles or permissions reads as none. SetAccess
    /// still guards against null.
    /// </summary>
    public class ProjectAccessDto
    {
        public Guid ProjectId { get; set; }
        public string ProjectName { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
        public List<string> Permissions { get; set; } = new List<string>();
    }

    public class MeDto
    {
        /// <summary>
        /// Guid.Empty when absent, which ApplyMe treats as no id supplied.
        /// </summary>
        public Guid Id { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public bool IsAdmin { get; set; }
        public List<ProjectAccessDto> Projects { get; set; } = new List<ProjectAccessDto>();
    }

    public class ProjectDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class FolderDto
    {
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public Guid? ParentFolderId { get; set; }
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
