/*
 * Connects the CAD host, the PDM API client and the local workspace manifest for opening, saving,
 * renaming and archiving PDM files. Opening downloads the root and any missing components, copies
 * components under the names other files use to reference them, writes pending PDM properties into
 * cached models and heals stale references before and after the root is opened. Saving writes the
 * document to disk, checks the lock, uploads the file, confirms it with a SHA-256 hash and
 * properties, then adds derivatives, relations and a composition snapshot, updates the manifest
 * and may check the file in. The instance keeps two pieces of state across calls: the lazily
 * loaded derivative rules, and the properties written into open documents that the user has not
 * saved yet; the next upload-confirm of that file sends and clears the latter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PdmAddin.Api;

namespace PdmAddin.Core
{
    /// <summary>
    /// The only mutable state is the derivative-rule cache and the dictionary of properties written
    /// into unsaved open documents. Every caller of the same instance shares both.
    /// </summary>
    public class PdmService
    {
        private readonly ICadHost _cad;
        private readonly ApiClient _api;
        /// <summary>
        /// Manifest of cached files: file id, project, folder, local path, version, heal stamps and
        /// applied-property stamps. Every download and every successful upload records its result
        /// here through Register.
        /// </summary>
        private readonly LocalWorkspace _workspace;

        /// <summary>
        /// Stays null after a failed or empty load. ResolveDerivativeOptionsAsync treats null as
        /// "create no derivatives".
        /// </summary>
        private DerivativeRulesDto _derivativeRules;
        /// <summary>
        /// Becomes true before the first request is awaited, so the request is made at most once
        /// per instance, whether or not it succeeds.
        /// </summary>
        private bool _derivativeRulesLoaded;

        // Свойства из PDM, записанные в открытый документ с несохранёнными изменениями: файл не сохранялся,
        // поэтому они передаются в upload-confirm вместе со следующей версией этого файла.
        private readonly ConcurrentDictionary<Guid, Dictionary<string, string>> _writtenToOpenDocuments =
            new ConcurrentDictionary<Guid, Dictionary<string, string>>();

        /// <summary>
        /// Stores the three collaborators without validating them; all later calls rely on them
        /// being non-null.
        /// </summary>
        public PdmService(ICadHost cad, ApiClient api, LocalWorkspace workspace)
        {
            _cad = cad;
            _api = api;
            _workspace = workspace;
        }

        public ICadHost Cad => _cad;

        /// <summary>
        /// The order of steps matters. Components must already be on disk, under every name they
        /// are referenced by, before the root is opened so the CAD host can resolve them.
        /// Properties are written into component files before the root loads them. Drawing models
        /// are healed before the drawing itself is opened. A file of another CAD is rejected before
        /// anything is downloaded.
        /// </summary>
        public async Task OpenFromPdmAsync(FileDto file, Guid projectId, Guid folderId)
        {
            EnsureOwnCadFile(file.Name, "открыть");
            // Returns null only when the server reports the object as a stub with no content;
            // other API errors propagate out of this method.
            var localPath = await DownloadFileAsync(file.Id, projectId, folderId, file.Name).ConfigureAwait(false);
            if (localPath == null)
                throw new InvalidOperationException(
                    "«" + file.Name + "» хранится в PDM без файла (стандартное изделие) — открывать нечего. " +
                    "Модель возьмите из библиотеки CAD.");

            // Stays null for files without references. ApplyPendingPropertiesToComponents and
            // NeedsReferenceHealing both accept null and then do nothing.
            List<AssemblyTreeItemDto> tree = null;

            // Скачиваем все компоненты.
            if (HasReferences(file.Name))
            {
                // The tree lists every object in the composition together with its previous names,
                // pending properties and content flags. The healing and alias steps below reuse
                // this list.
                tree = await _api.GetAssemblyTreeAsync(file.Id).ConfigureAwait(false);
                foreach (var item in tree)
                {
                    // Объект без загруженной версии — файла в PDM нет, скачивать нечего.
                    if (!item.HasContent)
                    {
                        Logger.Log(item.IsStub
                            ? $"OpenFromPdmAsync: '{item.Name}' пропущен — стандартное изделие (объект без файла)"
                            : $"OpenFromPdmAsync: '{item.Name}' пропущен — в PDM нет ни одной загруженной версии");
                        continue;
                    }

                    // A component counts as present when the manifest knows it and its file
                    // exists. No version comparison is made here, so an existing cached copy is
                    // kept as it is.
                    var entry = _workspace.FindByFileId(item.FileId);
                    if (entry == null || !File.Exists(entry.LocalPath))
                    {
                        // Components are downloaded into the root's project and registered with
                        // the root's folder id, not with a folder of their own.
                        await DownloadFileAsync(item.FileId, projectId, folderId, item.Name).ConfigureAwait(false);
                    }
                }

                // Копии компонентов под именами, по которым на них ссылаются составные файлы.
                await CreateTargetedAliasesAsync(file, tree, projectId).ConfigureAwait(false);
            }

            // Свойства из PDM, ожидающие записи в файлы компонентов.
            ApplyPendingPropertiesToComponents(tree);

            // Лечение моделей чертежа или спецификации до открытия корневого документа.
            var preHealed = (tree != null && NeedsReferenceHealing(tree))
                ? await PreHealModelsAsync(file.Id, file.Name, projectId).ConfigureAwait(false)
                : 0;

            // The host can return a document together with a non-zero error code. EnsureOpened
            // accepts that case and throws only when no document can be found at all.
            var doc = _cad.Open(localPath, out var errors);
            doc = EnsureOpened(doc, localPath, errors);

            // Checked again because healing is also needed for plain assemblies, whose models are
            // not pre-healed. For a part the tree is null and this is false.
            if (NeedsReferenceHealing(tree))
            {
                doc = doc ?? _cad.FindOpenDocument(localPath);
                // The pre-heal count is passed on, so a drawing whose models were fixed before
                // opening is still rebuilt and saved even when the pass after opening fixes
                // nothing.
                if (doc != null)
                    await HealAfterOpenAsync(doc, file.Id, projectId, tree, preHealed).ConfigureAwait(false);
            }

            // Свойства из PDM для самого корневого файла.
            ApplyPendingPropertiesToRoot(file.Id, file.Name, localPath, file.PendingProperties);

            // Runs last, after healing and property writes, so the recomputed root reflects both.
            RebuildAfterOpen(localPath);
        }

        /// <summary>
        /// Для корня и каждого составного файла дерева создаёт копии компонентов под теми именами, по которым
        /// на них ссылаются (имя ссылки из состава или прежние имена объекта).
        /// </summary>
        private async Task CreateTargetedAliasesAsync(FileDto rootFile, List<AssemblyTreeItemDto> tree, Guid projectId)
        {
            // The root and every composite item in the tree are parents whose children may be
            // referenced under names that differ from their current PDM names.
            var parentIds = new List<Guid> { rootFile.Id };
            parentIds.AddRange(tree.Where(i => HasReferences(i.Name)).Select(i => i.FileId));

            // Collects (file id, name) pairs so an alias needed by several parents is copied once.
            // Tuple equality compares names exactly, including case.
            var neededAliases = new HashSet<(Guid FileId, string Name)>();
            foreach (var parentId in parentIds)
            {
                List<BomItemDto> children;
                try
                {
                    // If the composition of one parent cannot be fetched, only that parent is
                    // skipped. Aliases for the other parents are still created.
                    children = await _api.GetChildrenAsync(parentId).ConfigureAwait(false);
                }
                catch (ApiException ex)
                {
                    Logger.LogException($"CreateTargetedAliasesAsync: состав file_id={parentId} не получен — копии под именами ссылок не создаются", ex);
                    continue;
                }

                foreach (var child in children)
                {
                    // A reference name stored in the BOM row takes precedence. The object's
                    // previous names are used only when the row carries none.
                    if (!string.IsNullOrEmpty(child.ChildReferenceName))
                    {
                        neededAliases.Add((child.FileId, child.ChildReferenceName));
                        continue;
                    }

                    // Previous names come from the tree item. A child that is missing from the
                    // tree yields no aliases from previous names.
                    var item = tree.FirstOrDefault(i => i.FileId == child.FileId);
                    if (item == null) continue;
                    // Example: an item named New.ext with previous names Old.ext and new.ext adds
                    // only Old.ext. The second name matches the current name case-insensitively.
                    foreach (var previous in item.PreviousNames)
                        if (!string.Equals(previous, item.Name, StringComparison.OrdinalIgnoreCase))
                            neededAliases.Add((child.FileId, previous));
                }
            }

            foreach (var (childFileId, aliasName) in neededAliases)
            {
                var item = tree.FirstOrDefault(i => i.FileId == childFileId);
                // An alias equal to the current name would just be the cached file itself, so it
                // is skipped.
                if (item != null && string.Equals(aliasName, item.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                // An alias can only be copied from a cached file that exists. Components that were
                // not downloaded get no alias.
                var entry = _workspace.FindByFileId(childFileId);
                if (entry != null && File.Exists(entry.LocalPath))
                    CopyAliasIfSafe(entry.LocalPath, projectId, childFileId, aliasName);
            }
        }

        /// <summary>
        /// The copy is allowed only when the target path belongs to the same file id in the
        /// manifest, or when nothing exists there. A path owned by another object, or an existing
        /// file the manifest does not track, is left alone. The copy itself is not registered in
        /// the manifest here.
        /// </summary>
        private void CopyAliasIfSafe(string sourcePath, Guid projectId, Guid fileId, string aliasName)
        {
            var aliasPath = _workspace.GetLocalPath(projectId, aliasName);
            var owner = _workspace.FindByLocalPath(aliasPath);
            if (owner != null && owner.FileId != fileId)
            {
                Logger.Log($"CopyAliasIfSafe: '{aliasName}' пропущен — путь занят другим файлом (file_id={owner.FileId})");
                return;
            }
            if (owner == null && File.Exists(aliasPath))
            {
                Logger.Log($"CopyAliasIfSafe: '{aliasName}' пропущен — файл существует, но не отслеживается манифестом");
                return;
            }

            try
            {
                // Overwrites an earlier copy owned by the same file id. A failure is logged and
                // does not stop the remaining aliases.
                File.Copy(sourcePath, aliasPath, true);
            }
            catch (Exception ex)
            {
                Logger.LogException($"Не удалось создать копию под именем '{aliasName}'", ex);
            }
        }

        /// <summary>
        /// Переводит в открытом документе ссылки на прежние имена объектов на файлы под текущими именами
        /// и ссылки на стандартные изделия на их модели из PDM. Недостающие файлы скачиваются.
        /// Результат — число исправленных ссылок и имена, которые перевести не удалось.
        /// </summary>
        private async Task<HealOutcome> HealStaleReferencesAsync(
            ICadDocument rootDoc, Guid rootFileId, Guid projectId, List<AssemblyTreeItemDto> tree)
        {
            // Two maps drive healing: previous name to renamed object, and standard-part name to a
            // PDM model that replaces it. If both are empty there is nothing to ask the document.
            var staleByOldName = BuildStaleNameMap(tree);
            var standardMap = BuildStandardReplacementMap(tree);
            if (staleByOldName.Count == 0 && standardMap.Count == 0)
                return HealOutcome.Nothing;

            var manifestEntry = _workspace.FindByFileId(rootFileId);
            // The root's manifest folder is the fallback folder for downloads and registrations.
            // If the root is not in the manifest, Guid.Empty is used.
            var folderId = manifestEntry?.FolderId ?? Guid.Empty;

            // Maps each previous name to the local file under the current name. A null value means
            // the name is known but the file could not be obtained; the healer then records the
            // request without a replacement, so the outcome stays incomplete.
            var pathByOldName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pair in staleByOldName)
            {
                var item = pair.Value;
                // The file under the current name is looked for in the project folder, and
                // downloaded only when it is absent there.
                var path = _workspace.GetLocalPath(projectId, item.Name);
                if (!File.Exists(path))
                {
                    try
                    {
                        // Под новым именем файла в кэше нет вовсе — скачиваем его текущую версию.
                        var itemFolderId = _workspace.FindByFileId(item.FileId)?.FolderId ?? folderId;
                        path = await DownloadFileAsync(item.FileId, projectId, itemFolderId, item.Name).ConfigureAwait(false);
                        if (path == null) continue; // стандартное изделие без файла в PDM — менять нечем
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"HealStaleReferencesAsync: не удалось получить '{item.Name}' — ссылки на него останутся устаревшими", ex);
                        pathByOldName[pair.Key] = null; // ссылка будет запрошена и не заменена — попытка повторится
                        continue;
                    }
                }
                // Reached both when the file was already present and after a successful download.
                pathByOldName[pair.Key] = path;
            }

            if (pathByOldName.Count == 0 && standardMap.Count == 0)
                return HealOutcome.Nothing;

            // Only assembly-like roots register replaced files in the manifest under their new
            // paths. For drawings and specifications, OnReferenceReplaced only records the name.
            var assemblyRoot = rootDoc.Kind != CadDocKind.Drawing && rootDoc.Kind != CadDocKind.Specification;
            var healer = new StaleReferenceHealer(
                this, staleByOldName, pathByOldName, standardMap, projectId, folderId, assemblyRoot);

            // First pass. The document asks the healer for each reference and reports each
            // replacement it makes. Standard parts whose model is not cached are collected along
            // the way.
            var fixedCount = rootDoc.HealStaleReferences(healer);

            // Taking the list clears it, so each missing model is downloaded at most once per call
            // even though the healer object is reused.
            var missingStandard = healer.TakeMissingStandardParts();
            if (missingStandard.Count > 0)
            {
                int downloaded = 0;
                foreach (var item in missingStandard)
                {
                    try
                    {
                        var itemFolderId = _workspace.FindByFileId(item.FileId)?.FolderId ?? folderId;
                        if (await DownloadFileAsync(item.FileId, projectId, itemFolderId, item.Name).ConfigureAwait(false) != null)
                            downloaded++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"HealStaleReferencesAsync: модель «{item.Name}» не скачана — " +
                                            "стандартное изделие в сборке останется библиотечным", ex);
                    }
                }
                // The second pass runs only if at least one model arrived. Names requested in the
                // first pass stay in the request set, so a replacement in the second pass removes
                // them from the unreplaced list.
                if (downloaded > 0)
                    fixedCount += rootDoc.HealStaleReferences(healer);
            }

            if (fixedCount > 0)
                Logger.Log($"HealStaleReferencesAsync: исправлено ссылок: {fixedCount} (только локально, НЕ выгружено в PDM)");

            // Names the document asked about and that have a mapping but were never replaced. Any
            // such name makes the outcome incomplete.
            var unreplaced = healer.UnreplacedNames();
            if (unreplaced.Count > 0)
                Logger.Log($"HealStaleReferencesAsync: '{rootDoc.Title}' — НЕ удалось перевести: {string.Join(", ", unreplaced)} " +
                           "(документ не отмечается проверенным, попытка повторится)");
            return new HealOutcome(fixedCount, unreplaced);
        }

        /// <summary>
        /// Нужна ли этому дереву вообще обработка: есть прежние имена или стандартные изделия с моделью в PDM.
        /// </summary>
        private bool NeedsReferenceHealing(List<AssemblyTreeItemDto> tree)
        {
            // Any previous name counts, even one equal to the current name. BuildStaleNameMap
            // drops those later, so such a tree can pass this check and still heal nothing.
            if (tree == null || tree.Count == 0) return false;
            return tree.Any(i => i.PreviousNames.Count > 0) || BuildStandardReplacementMap(tree).Count > 0;
        }

        /// <summary>
        /// Лечение ссылок открытого документа; при полном успехе — отметка «проверен» в манифесте.
        /// Для чертежа и спецификации затем лечатся их модели, и при исправлениях документ перестраивается и сохраняется.
        /// </summary>
        private async Task HealAfterOpenAsync(
            ICadDocument rootDoc, Guid rootFileId, Guid projectId,
            List<AssemblyTreeItemDto> tree, int preHealedFixes = 0)
        {
            // A healing failure is logged and does not abort the open. The root is marked checked
            // only when every requested replacement happened, including the case where nothing was
            // requested.
            try
            {
                if ((await HealStaleReferencesAsync(rootDoc, rootFileId, projectId, tree).ConfigureAwait(false))
                    .Complete)
                {
                    // The stamp is tied to the current tree fingerprint, so a later change in
                    // names or standard parts invalidates it.
                    _workspace.MarkHealChecked(rootFileId, HealFingerprint(tree));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("HealStaleReferencesAsync не удалась (не критично)", ex);
            }

            // Plain assemblies stop here. Only drawings and specifications go on to heal the
            // models they reference.
            var kind = rootDoc.Kind;
            if (kind != CadDocKind.Drawing && kind != CadDocKind.Specification)
                return;

            try
            {
                // The root is pre-marked as visited so it is not healed again through its own
                // references.
                var visited = new HashSet<Guid> { rootFileId };
                // Example: pre-healing fixed 3 references and this pass fixes 0, so the total is 3
                // and the root is still rebuilt and saved.
                var fixedDeep = preHealedFixes + await HealDrawingModelsAsync(rootDoc, projectId, visited, 0)
                                    .ConfigureAwait(false);
                if (fixedDeep == 0)
                    return;

                // Rebuilt before saving so the saved drawing reflects the healed models. A failed
                // save is only logged.
                rootDoc.Rebuild();
                if (rootDoc.Save(out var saveErrors))
                    Logger.Log($"HealAfterOpenAsync: '{rootDoc.Title}' перестроен и сохранён локально после лечения моделей");
                else
                    Logger.Log($"HealAfterOpenAsync: '{rootDoc.Title}' перестроен, но не сохранён (ошибка {saveErrors})");
            }
            catch (Exception ex)
            {
                Logger.LogException("HealDrawingModelsAsync не удалась (не критично)", ex);
            }
        }

        /// <summary>
        /// Для чертежа или спецификации лечит их модели до открытия самого документа.
        /// Возвращает число исправленных ссылок.
        /// </summary>
        private async Task<int> PreHealModelsAsync(Guid rootFileId, string rootName, Guid projectId)
        {
            // Only drawings and specifications are pre-healed. Their model files are healed before
            // the CAD host loads them through the drawing.
            if (_cad.Classify(rootName) != CadDocKind.Drawing &&
                _cad.Classify(rootName) != CadDocKind.Specification)
            {
                return 0;
            }

            try
            {
                var visited = new HashSet<Guid> { rootFileId };
                // Uses the PDM composition rather than the document, because the root is not open
                // yet. Any exception ends pre-healing with a count of 0.
                return await PreHealChildrenAsync(rootFileId, rootName, projectId, visited, 0).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(
                    $"PreHealModelsAsync: '{rootName}' — лечение моделей до открытия прервано (не критично)", ex);
                return 0;
            }
        }

        /// <summary>
        /// Лечит составных детей объекта по составу из PDM: сборки первыми, затем чертежи и спецификации;
        /// дети, не являющиеся сборками, сначала лечат собственных детей. Каждый объект лечится один раз.
        /// </summary>
        private async Task<int> PreHealChildrenAsync(
            Guid parentId, string parentName, Guid projectId, HashSet<Guid> visited, int depth)
        {
            // Depths 0 to 8 are processed, so at most nine levels are walked.
            if (depth > 8) return 0; // защита от циклов

            List<BomItemDto> children;
            try
            {
                children = await _api.GetChildrenAsync(parentId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException($"PreHealModelsAsync: состав '{parentName}' не получен", ex);
                return 0;
            }

            // Keeps composite children with a name, one row per file id, ordered assemblies first
            // (0), drawings next (1), other composites last (2). OrderBy is stable, so the BOM
            // order is kept within a group.
            var ordered = children
                .Where(c => !string.IsNullOrEmpty(c.FileName) && HasReferences(c.FileName))
                .GroupBy(c => c.FileId)
                .Select(g => g.First())
                .OrderBy(c => IsAssemblyFile(c.FileName) ? 0 : (IsDrawingFile(c.FileName) ? 1 : 2))
                .ToList();

            int total = 0;
            foreach (var child in ordered)
            {
                // The visited set is shared across the whole recursion, so an object reachable
                // through several parents is handled once.
                if (!visited.Add(child.FileId))
                    continue;
                // A drawing or specification first has its own models healed, before it is healed
                // itself. An assembly is healed directly, using its full tree from the server.
                if (!IsAssemblyFile(child.FileName))
                    total += await PreHealChildrenAsync(child.FileId, child.FileName, projectId, visited, depth + 1).ConfigureAwait(false);
                total += await HealModelAsync(child.FileId, child.FileName, projectId, "PreHealModelsAsync").ConfigureAwait(false);
            }
            return total;
        }

        /// <summary>
        /// Открыть модель из кэша (если она ещё не открыта), вылечить её ссылки, отметить проверенной
        /// и закрыть, если открывали сами. Возвращает число исправленных ссылок.
        /// </summary>
        private async Task<int> HealModelAsync(Guid fileId, string name, Guid projectId, string caller)
        {
            // Only non-stub files that are cached on disk can be healed. Anything else counts as 0
            // fixes.
            var entry = _workspace.FindByFileId(fileId);
            if (entry == null || entry.IsStub || string.IsNullOrEmpty(entry.LocalPath) || !File.Exists(entry.LocalPath))
            {
                Logger.Log($"{caller}: '{name}' нет в кэше — не проверяется");
                return 0;
            }

            List<AssemblyTreeItemDto> tree;
            try
            {
                tree = await _api.GetAssemblyTreeAsync(fileId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException($"{caller}: состав '{name}' не получен — не проверяется", ex);
                return 0;
            }

            // A tree with no previous names and no usable standard-part replacements needs no
            // document to be opened.
            if (!NeedsReferenceHealing(tree))
                return 0;

            var fingerprint = HealFingerprint(tree);
            // A stamp that matches the current fingerprint means an earlier pass completed for
            // exactly this composition, so the file is neither opened nor checked again.
            if (_workspace.IsHealChecked(fileId, fingerprint))
            {
                Logger.Log($"{caller}: '{name}' уже проверен — пропускаю");
                return 0;
            }

            // A document that is already open is reused and left open. Only one opened here is
            // closed in the finally block.
            ICadDocument doc = _cad.FindOpenDocument(entry.LocalPath);
            bool openedByUs = false;
            if (doc == null)
            {
                doc = _cad.Open(entry.LocalPath, out var openErrors);
                if (doc == null)
                {
                    Logger.Log($"{caller}: '{name}' не открылся (ошибка {openErrors}) — не вылечен");
                    return 0;
                }
                openedByUs = true;
                Logger.Log($"{caller}: '{name}' открыт для лечения" + (openErrors != 0 ? $" (код {openErrors})" : ""));
            }

            try
            {
                var outcome = await HealStaleReferencesAsync(doc, fileId, projectId, tree).ConfigureAwait(false);
                // The checked stamp is set only on a complete outcome, so an incomplete file is
                // tried again next time.
                if (outcome.Complete)
                {
                    _workspace.MarkHealChecked(fileId, fingerprint);
                    Logger.Log($"{caller}: '{name}' проверен, исправлено ссылок: {outcome.Fixed}");
                }
                else
                {
                    Logger.Log($"{caller}: '{name}' — исправлено {outcome.Fixed}, не удалось {outcome.Failed.Count}; " +
                               $"отметка «проверен» не ставится{(openedByUs ? "" : " (документ загружен чертежом — откройте сборку отдельно или закройте чертёж и откройте снова)")}");
                }
                // The number of fixes is returned even when the outcome is incomplete, so callers
                // still rebuild and save for partial fixes.
                return outcome.Fixed;
            }
            finally
            {
                if (openedByUs)
                {
                    try { _cad.Close(doc); }
                    catch (Exception ex) { Logger.LogException($"{caller}: '{name}' не закрыт", ex); }
                }
            }
        }

        /// <summary>
        /// Отпечаток карт прежних имён и стандартных изделий. Если состав изменился, старая отметка
        /// «проверен» перестаёт совпадать.
        /// </summary>
        private string HealFingerprint(List<AssemblyTreeItemDto> tree)
        {
            // Entries look like r:old.ext>FileId for renames and s:name>FileId for standard parts.
            // Names are lowercased and the entries sorted ordinally, so item order and name case
            // do not change the result.
            var parts = new List<string>();
            foreach (var pair in BuildStaleNameMap(tree))
                parts.Add("r:" + pair.Key.ToLowerInvariant() + ">" + pair.Value.FileId);
            foreach (var pair in BuildStandardReplacementMap(tree))
                parts.Add("s:" + pair.Key.ToLowerInvariant() + ">" + pair.Value.FileId);
            parts.Sort(StringComparer.Ordinal);

            // Hashes the newline-joined entries with SHA-256 and keeps the first 12 bytes as 24
            // lowercase hex characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(
                        sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts))), 0, 12)
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Лечит модели, на которые ссылается чертёж или спецификация: сборки первыми, затем чертежи,
        /// затем спецификации; каждая модель — один раз. Возвращает суммарное число исправленных ссылок.
        /// </summary>
        private async Task<int> HealDrawingModelsAsync(ICadDocument ownerDoc, Guid projectId, HashSet<Guid> visited, int depth)
        {
            // Works from the open document's direct references, unlike PreHealChildrenAsync, which
            // uses the server composition.
            if (depth > 8) return 0; // защита от циклов

            // Reference names are deduplicated case-insensitively and ordered assemblies, then
            // drawings, then specifications.
            var childNames = ownerDoc.GetDirectReferences()
                .Select(r => r.FileName)
                .Where(n => !string.IsNullOrEmpty(n) && HasReferences(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => IsAssemblyFile(n) ? 0 : (IsDrawingFile(n) ? 1 : 2)) // сборки первыми, затем чертежи, затем спецификации
                .ToList();

            int total = 0;
            foreach (var name in childNames)
            {
                // Files are matched to the manifest by name. A referenced file the manifest does
                // not know is skipped, as is one already visited during this open.
                var entry = _workspace.FindByFileName(name);
                if (entry == null || !visited.Add(entry.FileId))
                    continue;
                total += await HealModelAsync(entry.FileId, name, projectId, "HealDrawingModelsAsync").ConfigureAwait(false);
            }
            return total;
        }

        /// <summary>
        /// Карта: имя стандартного изделия → деталь или сборка с файлом в PDM, которая его заменяет.
        /// В карту попадают текущие имена объектов и их прежние имена; текущие имена приоритетнее.
        /// </summary>
        private Dictionary<string, AssemblyTreeItemDto> BuildStandardReplacementMap(List<AssemblyTreeItemDto> tree)
        {
            // Returns an empty map when the host does not keep standard parts as stubs, so no
            // standard-part healing happens for such hosts.
            var map = new Dictionary<string, AssemblyTreeItemDto>(StringComparer.OrdinalIgnoreCase);
            if (tree == null) return map;
            if (!_cad.KeepsStandardPartsAsStubs) return map;

            // Only cached-content, non-stub parts and assemblies can replace a standard part.
            var replacements = tree
                .Where(i => i.HasContent && !i.IsStub && !string.IsNullOrEmpty(i.Name))
                .Where(i =>
                {
                    var kind = _cad.Classify(i.Name);
                    return kind == CadDocKind.Part || kind == CadDocKind.Assembly; // деталь или сборка
                })
                .ToList();

            // Current names are entered first. Among items with the same current name, the later
            // one wins.
            foreach (var item in replacements) map[item.Name] = item;
            // Previous names are added only if no entry exists yet. Example: item P with previous
            // name Y and item Q currently named Y give map[Y] = Q.
            foreach (var item in replacements)
                foreach (var previous in item.PreviousNames)
                    if (!string.IsNullOrEmpty(previous) && !map.ContainsKey(previous)) map[previous] = item;
            return map;
        }

        /// <summary>
        /// Карта: «прежнее имя» → элемент состава с текущим именем.
        /// </summary>
        private static Dictionary<string, AssemblyTreeItemDto> BuildStaleNameMap(List<AssemblyTreeItemDto> tree)
        {
            // Previous names equal to the current name are dropped. If two items share a previous
            // name, the later item in the tree wins.
            var map = new Dictionary<string, AssemblyTreeItemDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in tree)
                foreach (var previous in item.PreviousNames)
                    if (!string.Equals(previous, item.Name, StringComparison.OrdinalIgnoreCase))
                        map[previous] = item;
            return map;
        }

        /// <summary>
        /// Downloads the latest version into the project folder under the given name and registers
        /// it with the version number from the download response. Returns null only for stub
        /// objects.
        /// </summary>
        private async Task<string> DownloadFileAsync(Guid fileId, Guid projectId, Guid folderId, string fileName)
        {
            DownloadUrlResponse dl;
            try
            {
                dl = await _api.RequestDownloadUrlAsync(fileId).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.Code == "stub_no_content")
            {
                // Стандартное изделие — объект без файла в PDM, нормальный случай.
                Logger.Log($"DownloadFileAsync: '{fileName}' — объект хранится без файла, пропускаю");
                return null;
            }
            // The destination depends only on the project and the file name, so a file with the
            // same name in another PDM folder lands on the same path.
            var localPath = _workspace.GetLocalPath(projectId, fileName);
            await _api.DownloadFromS3Async(dl.DownloadUrl, localPath).ConfigureAwait(false);
            _workspace.Register(fileId, projectId, folderId, fileName, localPath, dl.VersionNumber);
            return localPath;
        }

        /// <summary>
        /// Заводит в модели свойства обозначения и наименования по имени файла, если их нет.
        /// </summary>
        private void EnsureDesignationProperties(ICadDocument doc, string fileName)
        {
            try
            {
                // The stem comes from the file name, or the document path, or an empty string.
                // Example: Shaft.ext gives Shaft.
                var stem = System.IO.Path.GetFileNameWithoutExtension(fileName ?? doc.Path ?? "");
                // The document adds the properties only when they are missing, and reports true
                // when it changed something.
                if (doc.EnsureDesignationProperties(stem))
                    Logger.Log($"EnsureDesignationProperties: '{fileName}' — в модели заведены свойства обозначения/наименования");
            }
            catch (Exception ex)
            {
                Logger.LogException($"EnsureDesignationProperties: '{fileName}' (не критично)", ex);
            }
        }

        /// <summary>
        /// Свойства из PDM, уже записанные в файл или в открытый документ, — для передачи вместе с версией.
        /// </summary>
        private Dictionary<string, string> CollectAppliedProperties(Guid fileId)
        {
            // Merges stamps already saved to disk with values written into unsaved open documents.
            // The open-document values win for equal keys.
            var combined = _workspace.GetAppliedProperties(fileId) ?? new Dictionary<string, string>();
            if (_writtenToOpenDocuments.TryGetValue(fileId, out var written))
                foreach (var pair in written)
                    combined[pair.Key] = pair.Value;
            // Returns null rather than an empty dictionary when there is nothing to report with
            // the version.
            return combined.Count == 0 ? null : combined;
        }

        /// <summary>
        /// Записывает ожидающие свойства из PDM в файлы моделей состава, лежащие в кэше.
        /// Возвращает число файлов, в которые свойства записаны.
        /// </summary>
        private int ApplyPendingPropertiesToComponents(List<AssemblyTreeItemDto> tree)
        {
            // Returns the number of files written, or 0 for a null tree.
            if (tree == null) return 0;

            int applied = 0;
            foreach (var item in tree)
            {
                // Stubs and items without content have no file to write into.
                if (item.IsStub || !item.HasContent) continue;
                if (item.PendingProperties == null || item.PendingProperties.Count == 0) continue;
                // Только модели своего CAD.
                if (!PdmPropertyNames.IsModelFile(item.Name) || CadFileCatalog.IsForeign(_cad, item.Name)) continue;

                // Only files that exist in the local cache are written. Others get their
                // properties on a later open.
                var entry = _workspace.FindByFileId(item.FileId);
                if (entry == null || string.IsNullOrEmpty(entry.LocalPath) || !File.Exists(entry.LocalPath)) continue;

                if (ApplyPendingPropertiesToFile(
                        item.FileId, item.Name, entry.LocalPath, item.PendingProperties))
                    applied++;
            }
            return applied;
        }

        private void ApplyPendingPropertiesToRoot(
            Guid fileId, string fileName, string localPath, Dictionary<string, string> pending)
        {
            // Nothing pending means no document is opened. Both callers have already rejected
            // files of another CAD.
            if (pending == null || pending.Count == 0) return;
            if (!PdmPropertyNames.IsModelFile(fileName)) return;
            ApplyPendingPropertiesToFile(fileId, fileName, localPath, pending);
        }

        /// <summary>
        /// Записывает свойства в модель: в открытый документ или, если разрешено, в открытый для этого файл.
        /// Документ пользователя с несохранёнными изменениями не сохраняется — свойства запоминаются до выгрузки.
        /// </summary>
        private bool ApplyPendingPropertiesToFile(
            Guid fileId, string fileName, string localPath, Dictionary<string, string> pending, bool openIfClosed = true)
        {
            // The fingerprint identifies this exact set of pending values. A set that was already
            // saved into the file is not written again, and a null fingerprint means nothing can
            // be applied.
            var miniFingerprint = PdmPropertyNames.Fingerprint(pending);
            if (miniFingerprint == null || _workspace.IsPropertiesApplied(fileId, miniFingerprint))
                return false;

            ICadDocument doc = null;
            bool openedByUs = false;
            try
            {
                doc = _cad.FindOpenDocument(localPath);
                if (doc == null)
                {
                    // With openIfClosed false, only an already open document is written. This is
                    // used after a rename in PDM.
                    if (!openIfClosed) return false;
                    doc = _cad.Open(localPath, out var openErrors);
                    if (doc == null)
                    {
                        Logger.Log($"ApplyPendingProperties: '{fileName}' не открылся (ошибка {openErrors}) — свойства не записаны");
                        return false;
                    }
                    openedByUs = true;
                }

                // Only a document the user already had open can carry unsaved user edits. A
                // document opened here is never treated as dirty.
                var wasDirty = !openedByUs && doc.IsDirty;
                // Human-readable list for the log, e.g. Name = «Shaft», Mass = «2».
                var summary = string.Join(", ", pending.Select(p => p.Key + " = «" + p.Value + "»"));
                if (!doc.WriteProperties(pending))
                {
                    Logger.Log($"ApplyPendingProperties: '{fileName}' — {summary} записать не удалось");
                    return false;
                }

                if (wasDirty)
                {
                    // Несохранённые изменения пользователя на диск не пишем — сохранит он сам.
                    _writtenToOpenDocuments[fileId] = new Dictionary<string, string>(pending);
                    Logger.Log($"ApplyPendingProperties: '{fileName}' — {summary} записаны в открытый документ с несохранёнными изменениями, сохранит пользователь");
                    return true;
                }

                // A failed save still returns true because the values are in the document. Without
                // the applied stamp, the write is tried again on the next open.
                if (!doc.Save(out var saveErrors))
                {
                    Logger.Log($"ApplyPendingProperties: '{fileName}' — {summary} записаны, но файл не сохранён (ошибка {saveErrors})");
                    return true;
                }

                // The applied stamp is set only after a successful save, so the same values are
                // not written again on later opens.
                _workspace.MarkPropertiesApplied(fileId, pending);
                Logger.Log($"ApplyPendingProperties: '{fileName}' — {summary} (сохранено локально, в PDM НЕ выгружено)");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException($"ApplyPendingProperties: '{fileName}' (не критично)", ex);
                return false;
            }
            finally
            {
                // A document opened only to write properties is closed whatever happened.
                if (openedByUs && doc != null)
                {
                    try { _cad.Close(doc); }
                    catch (Exception ex) { Logger.LogException($"ApplyPendingProperties: '{fileName}' не закрыт", ex); }
                }
            }
        }

        /// <summary>
        /// Returns the cached rules after the first call. A failure leaves null, which disables
        /// automatic derivatives.
        /// </summary>
        public async Task<DerivativeRulesDto> GetDerivativeRulesAsync()
        {
            if (_derivativeRulesLoaded) return _derivativeRules;
            _derivativeRulesLoaded = true; // провал не повторяем на каждом сохранении — до перезапуска
            try
            {
                _derivativeRules = await _api.GetDerivativeRulesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException("PdmService: не удалось получить правила создания производных (производные создаваться не будут)", ex);
                _derivativeRules = null;
            }
            return _derivativeRules;
        }

        /// <summary>
        /// Какие производные создавать с новой версией: явно заданные или по правилам из PDM;
        /// нет правил — null.
        /// </summary>
        private async Task<DerivativeOptions> ResolveDerivativeOptionsAsync(string pdmName, DerivativeOptions explicitOptions)
        {
            // Explicit options override the rules completely, even when they are empty.
            if (explicitOptions != null) return explicitOptions;
            var rules = await GetDerivativeRulesAsync().ConfigureAwait(false);
            if (rules == null)
                return null;
            // The rules are narrowed to the document type derived from the PDM name and to this
            // CAD host's server code.
            return DerivativeOptions.FromRules(
                rules, CadDocTypes.Of(_cad.Classify(pdmName)), CadFileCatalog.ServerCodeOf(_cad));
        }

        /// <summary>
        /// Запрещает выгрузку сборки, если её прямые компоненты в check-out у текущего пользователя
        /// и не отмечены к сохранению вместе с ней.
        /// </summary>
        private async Task CheckNoSelfLockedChildrenAsync(ICadDocument modelDoc, ISet<Guid> exemptFileIds)
        {
            // Without a known current user, the lock check is skipped entirely.
            if (_api.CurrentUserId == null) return;

            var directComponents = modelDoc.GetDirectReferences();
            if (directComponents.Count == 0) return;

            var myLocks = await _api.GetMyLocksAsync().ConfigureAwait(false);
            // Flattens every lock held by the current user into one set of locked file ids,
            // ignoring locks with no file list.
            var myLockedFileIds = new HashSet<Guid>(
                myLocks.Where(l => l.FileIds != null).SelectMany(l => l.FileIds));

            var blocking = new List<string>();
            foreach (var component in directComponents)
            {
                var entry = _workspace.FindByFileName(component.FileName);
                // Components are matched by file name in the manifest. Names the manifest does not
                // know cannot be locked and are ignored.
                if (entry == null) continue; // ещё не в PDM — не blocking
                // Компоненты, сохраняемые в этой же выгрузке, не блокируют.
                if (exemptFileIds != null && exemptFileIds.Contains(entry.FileId)) continue;
                // Example: components A and B, with the user's lock covering A and B in the exempt
                // set, throws and lists A.
                if (myLockedFileIds.Contains(entry.FileId)) blocking.Add(component.FileName);
            }

            if (blocking.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Эти компоненты сборки всё ещё в check-out у вас и не отмечены к сохранению — " +
                    $"сначала завершите работу над ними (check-in) или отметьте их в списке: {string.Join(", ", blocking.Distinct())}");
            }
        }

        public async Task<string> SaveToPdmAsync(ICadDocument modelDoc, string comment, DerivativeOptions derivatives = null)
        {
            // The manifest is looked up by the document's current path. A document saved elsewhere
            // is not recognised.
            var path = modelDoc.Path;
            Logger.Log("SaveToPdmAsync: путь документа = " + path);

            var entry = _workspace.FindByLocalPath(path);
            if (entry == null)
                throw new InvalidOperationException(
                    "Этот файл не связан с PDM (не был открыт через 'Открыть из PDM'). " +
                    "Загрузите его сначала как новый файл через диалог PDM.");

            Logger.Log($"SaveToPdmAsync: найдена запись манифеста, file_id={entry.FileId}");

            // Если объекта в PDM больше нет — пересоздаём файл как новый в той же папке.
            try
            {
                // The lock-status call doubles as an existence probe. Only a 404 triggers
                // recreation; other errors propagate.
                await _api.GetLockStatusAsync(entry.FileId).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.StatusCode == 404)
            {
                Logger.Log($"SaveToPdmAsync: file_id={entry.FileId} больше не существует в PDM — " +
                           $"автоматически пересоздаю как новый файл в той же папке");
                // The stale entry is removed before uploading, so the new file id can be
                // registered for the same path.
                _workspace.RemoveByFileId(entry.FileId);
                return await UploadNewFileAsync(modelDoc, entry.ProjectId, entry.FolderId, comment, derivatives: derivatives).ConfigureAwait(false);
            }

            return await SaveExistingCoreAsync(modelDoc, entry, comment, derivatives: derivatives).ConfigureAwait(false);
        }

        private async Task<string> SaveExistingCoreAsync(
            ICadDocument modelDoc, ManifestEntry entry, string comment,
            ISet<Guid> exemptFromSelfLockCheck = null, bool autoCheckin = true, DerivativeOptions derivatives = null)
        {
            // Saving and uploading use the manifest path, not the document path. Batch callers set
            // LocalPath to the document path.
            var path = entry.LocalPath;

            // Отметка «проверен» до выгрузки — после регистрации новой версии она восстанавливается.
            var healStamp = _workspace.CurrentHealFingerprint(entry.FileId);

            var lockStatus = await _api.GetLockStatusAsync(entry.FileId).ConfigureAwait(false);
            Logger.Log($"SaveExistingCore: {entry.FileName} lock-status locked={lockStatus.Locked}");

            // Requires an active lock. When either user id is unknown, a lock by anyone is
            // accepted.
            if (!lockStatus.Locked)
                throw new InvalidOperationException("Файл не заблокирован (не в check-out). Выполните Check-out перед сохранением.");
            if (_api.CurrentUserId != null && lockStatus.LockedBy != null && lockStatus.LockedBy != _api.CurrentUserId)
                throw new InvalidOperationException("Файл заблокирован другим пользователем — сохранить новую версию нельзя.");

            if (IsAssemblyFile(entry.FileName))
            {
                // Assemblies are checked before anything is written to disk or sent to the server.
                await CheckNoSelfLockedChildrenAsync(modelDoc, exemptFromSelfLockCheck).ConfigureAwait(false);
                Logger.Log("SaveExistingCore: проверка на self-locked компоненты пройдена");
            }

            // Runs before SaveAs so any newly added designation properties are part of the
            // uploaded file.
            EnsureDesignationProperties(modelDoc, entry.FileName);

            // Writes the document to its cached path. The upload and the hash below both read this
            // file from disk.
            var saved = modelDoc.SaveAs(path, out var saveErrors);
            Logger.Log($"SaveExistingCore: SaveAs saved={saved}, errors={saveErrors}");
            if (!saved)
                throw new InvalidOperationException(_cad.Name + " не смог сохранить файл (ошибка " + saveErrors + ")");

            var customProps = modelDoc.ReadProperties();
            Logger.Log($"SaveExistingCore: прочитано custom properties: {customProps.Count}");

            // Passing existingFileId asks the server for a new version of the same object. The
            // response carries the version id and version number used below.
            var uploadInfo = await _api.RequestUploadUrlAsync(
                    entry.FolderId, existingFileId: entry.FileId,
                    fileName: entry.FileName, comment: comment).ConfigureAwait(false);
            Logger.Log($"SaveExistingCore: получен upload URL, version_number={uploadInfo.VersionNumber}");

            await _api.UploadToS3Async(uploadInfo.UploadUrl, path).ConfigureAwait(false);
            Logger.Log($"SaveExistingCore: файл загружен в S3");

            // The hash is computed from the same file that was just uploaded, and the confirm step
            // sends it to the server.
            var sha = ComputeSha256(path);
            var appliedProps = CollectAppliedProperties(entry.FileId);
            await _api.ConfirmUploadAsync(uploadInfo.VersionId, sha, customProps, appliedProps).ConfigureAwait(false);
            // Свойства ушли в PDM вместе с этой версией.
            _writtenToOpenDocuments.TryRemove(entry.FileId, out _);
            Logger.Log("SaveExistingCore: upload-confirm выполнен" +
                       $"{(appliedProps != null ? $" (записанные ранее свойства из PDM: {appliedProps.Count})" : "")}");

            // Derivatives come after the version is confirmed. A failure there only adds a note to
            // the result.
            var derivativeNote = await UploadDerivativesAsync(
                modelDoc, entry.FileId, uploadInfo.VersionNumber, entry.FileName, derivatives).ConfigureAwait(false);

            // Relations are synced after the version exists in PDM. An exception from
            // SyncRelationsAsync propagates from here, and the manifest update and check-in below
            // are then not reached.
            if (HasReferences(entry.FileName))
            {
                await SyncRelationsAsync(modelDoc, entry.FileId, uploadInfo.VersionNumber).ConfigureAwait(false);
                Logger.Log("SaveExistingCore: relations синхронизированы");
            }

            // Records the new version number for this path. The heal stamp saved before the upload
            // is then put back.
            _workspace.Register(entry.FileId, entry.ProjectId, entry.FolderId, entry.FileName, path, uploadInfo.VersionNumber);
            if (healStamp != null)
                _workspace.MarkHealChecked(entry.FileId, healStamp);

            string checkinNote;
            // With autoCheckin the lock is released only when it covers this file alone.
            if (autoCheckin)
            {
                checkinNote = await AutoCheckinIfSoloLockAsync(entry.FileId).ConfigureAwait(false);
            }
            else
            {
                checkinNote = " (блокировка оставлена — снимите check-in вручную, когда закончите)";
            }

            // The result concatenates the version number with the derivative and check-in notes,
            // which carry their own leading separators.
            return $"Версия {uploadInfo.VersionNumber} сохранена в PDM{derivativeNote}{checkinNote}";
        }

        private async Task<string> UploadDerivativesAsync(
            ICadDocument modelDoc, Guid fileId, int versionNumber, string pdmName, DerivativeOptions explicitOptions)
        {
            try
            {
                var options = await ResolveDerivativeOptionsAsync(pdmName, explicitOptions).ConfigureAwait(false);
                // No options, or empty options, produce an empty note, so nothing is appended to
                // the result message.
                if (options == null || options.IsEmpty)
                    return "";
                return await DerivativeUploader.UploadAsync(_api, modelDoc, fileId, versionNumber, pdmName, options).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Сбой производных не отменяет уже выгруженную версию.
                Logger.LogException("PdmService: создание производных не удалось (не критично)", ex);
                return "; производные не созданы (подробности в журнале)";
            }
        }

        /// <summary>
        /// Если файл заблокирован только своей одиночной блокировкой — снимает её (check-in).
        /// Групповые блокировки не трогает.
        /// </summary>
        private async Task<string> AutoCheckinIfSoloLockAsync(Guid fileId)
        {
            try
            {
                // Finds the first of the user's locks that covers this file. If there is none,
                // nothing is released and no note is added.
                var locks = await _api.GetMyLocksAsync().ConfigureAwait(false);
                var lock_ = locks.FirstOrDefault(l => l.FileIds != null && l.FileIds.Contains(fileId));
                if (lock_ == null)
                    return "";
                // A lock covering several files is left alone, because checking it in would
                // release the other files as well.
                if (lock_.FileIds.Count > 1)
                {
                    Logger.Log($"AutoCheckin: пропущено — групповая блокировка ({lock_.FileIds.Count} файлов)");
                    return " (блокировка не снята — заблокирована вместе с другими файлами)";
                }

                await _api.CheckinAsync(lock_.Id).ConfigureAwait(false);
                Logger.Log($"AutoCheckin: блокировка {lock_.Id} снята автоматически");
                return ", блокировка снята автоматически";
            }
            catch (Exception ex)
            {
                Logger.LogException("AutoCheckin: не удалось проверить/снять блокировку", ex);
                // Failures are reported as a note, not an exception, since the version is already
                // saved.
                return " (не удалось автоматически снять блокировку — снимите вручную)";
            }
        }

        public string SaveAsIntoWorkspace(ICadDocument modelDoc, Guid projectId, string fileName)
        {
            // Appends the host's default extension for the document kind unless the name already
            // ends with it (case-insensitive). Example: Bracket becomes Bracket.ext.
            var extension = _cad.DefaultExtension(modelDoc.Kind);
            if (!fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                fileName += extension;

            var path = _workspace.GetLocalPath(projectId, fileName);
            // Refuses to overwrite an existing file in the project folder. The new path is not
            // registered in the manifest here.
            if (File.Exists(path))
                throw new InvalidOperationException(
                    $"Файл \"{fileName}\" уже существует в рабочей папке этого проекта на диске. Выберите другое имя.");

            if (!modelDoc.SaveAs(path, out var saveErrors))
                throw new InvalidOperationException(_cad.Name + " не смог сохранить файл (ошибка " + saveErrors + ")");

            Logger.Log("SaveAsIntoWorkspace: документ впервые сохранён на диск -> " + path);
            return path;
        }

        /// <summary>
        /// Used both for files new to PDM and when SaveToPdmAsync recreates a deleted object. The
        /// exempt set lets a batch skip the lock check for components saved in the same batch.
        /// </summary>
        public async Task<string> UploadNewFileAsync(
            ICadDocument modelDoc, Guid projectId, Guid folderId, string comment,
            ISet<Guid> exemptFromSelfLockCheck = null, DerivativeOptions derivatives = null)
        {
            // The PDM name is the current file name on disk.
            var path = modelDoc.Path;
            var fileName = Path.GetFileName(path);

            Logger.Log($"UploadNewFileAsync: путь={path}, project={projectId}, folder={folderId}");

            if (IsAssemblyFile(fileName))
            {
                await CheckNoSelfLockedChildrenAsync(modelDoc, exemptFromSelfLockCheck).ConfigureAwait(false);
                Logger.Log("UploadNewFileAsync: проверка на self-locked компоненты пройдена");
            }
            EnsureDesignationProperties(modelDoc, fileName);

            var saved = modelDoc.SaveAs(path, out var saveErrors);
            Logger.Log($"UploadNewFileAsync: SaveAs saved={saved}, errors={saveErrors}");
            if (!saved)
                throw new InvalidOperationException(_cad.Name + " не смог сохранить файл (ошибка " + saveErrors + ")");

            var customProps = modelDoc.ReadProperties();

            // A null existingFileId asks the server to create a new object. The response can also
            // report that an existing stub with this name was adopted instead.
            var uploadInfo = await _api.RequestUploadUrlAsync(
                folderId, existingFileId: null, fileName: fileName, comment: comment).ConfigureAwait(false);
            Logger.Log($"UploadNewFileAsync: получен upload URL, file_id={uploadInfo.FileId}");

            await _api.UploadToS3Async(uploadInfo.UploadUrl, path).ConfigureAwait(false);
            Logger.Log("UploadNewFileAsync: файл загружен в S3");

            var sha = ComputeSha256(path);
            // Unlike existing files, no previously applied PDM properties are sent, since a new
            // object has none pending.
            await _api.ConfirmUploadAsync(uploadInfo.VersionId, sha, customProps).ConfigureAwait(false);
            Logger.Log("UploadNewFileAsync: upload-confirm выполнен");

            // Registered before derivatives and relations, so the manifest knows the file even if
            // relation syncing throws below.
            _workspace.Register(uploadInfo.FileId, projectId, folderId, fileName, path, uploadInfo.VersionNumber);

            var derivativeNote = await UploadDerivativesAsync(
                modelDoc, uploadInfo.FileId, uploadInfo.VersionNumber, fileName, derivatives).ConfigureAwait(false);

            if (HasReferences(fileName))
            {
                await SyncRelationsAsync(modelDoc, uploadInfo.FileId, uploadInfo.VersionNumber).ConfigureAwait(false);
                Logger.Log("UploadNewFileAsync: relations синхронизированы");
            }

            // The server reused a stub of the same name. Open assemblies still point at the
            // library part, so they are switched to this model.
            if (!uploadInfo.AdoptedStub)
                return $"Файл добавлен в PDM как новый (версия {uploadInfo.VersionNumber}){derivativeNote}";

            // Файл заменил стандартное изделие с тем же именем — подменяем его и в открытых сборках.
            var cacheNote = ReplaceStandardPartInOpenDocuments(fileName, path, modelDoc);

            return $"Файл заменил стандартное изделие с тем же именем (версия {uploadInfo.VersionNumber}) — " +
                   $"связи всех сборок сохранены{derivativeNote}{cacheNote}";
        }

        /// <summary>
        /// В открытых сборках (кроме указанного документа) заменяет стандартное изделие этой моделью
        /// и перестраивает их. Возвращает примечание для пользователя или пустую строку.
        /// </summary>
        private string ReplaceStandardPartInOpenDocuments(string standardPartName, string modelPath, ICadDocument except)
        {
            // Hosts that do not keep standard parts as stubs have nothing to replace.
            if (!_cad.KeepsStandardPartsAsStubs) return "";
            if (string.IsNullOrEmpty(standardPartName) || string.IsNullOrEmpty(modelPath) ||
                !File.Exists(modelPath)) return "";

            var replaced = new List<string>();
            try
            {
                foreach (var doc in _cad.GetOpenDocuments())
                {
                    // Only open assemblies are changed. The excepted document is compared by path,
                    // case-insensitively.
                    if (doc.Kind != CadDocKind.Assembly) continue;
                    var docPath = doc.Path;
                    if (except != null && string.Equals(docPath, except.Path, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Returns how many occurrences were switched. Only documents with at least one
                    // change are rebuilt and listed.
                    var count = doc.ReplaceStandardPart(standardPartName, modelPath);
                    if (count > 0)
                    {
                        var name = string.IsNullOrEmpty(docPath) ? doc.Title : Path.GetFileName(docPath);
                        // Each entry looks like Frame.ext (2), the file name or title followed by
                        // the number of replaced occurrences.
                        replaced.Add(string.Format("{0} ({1})", name, count));
                        try
                        {
                            doc.Rebuild();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException("ReplaceStandardPartInOpenDocuments: пересчёт", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("ReplaceStandardPartInOpenDocuments: «" + standardPartName + "»", ex);
            }

            if (replaced.Count == 0) return "";
            Logger.Log("ReplaceStandardPartInOpenDocuments: «" + standardPartName + "» → " + modelPath +
                       " в открытых сборках: " + string.Join(", ", replaced));
            // The assemblies are changed in memory only; the note tells the user to save them.
            return "; в открытых сборках стандартное изделие заменено этой моделью: " + string.Join(", ", replaced) +
                   " — сохраните их, чтобы замена попала в файлы сборок";
        }

        /// <summary>
        /// Пакетное сохранение отмеченных объектов в PDM: сначала самые глубокие, затем родители.
        /// Окна, открытые при обработке, закрываются.
        /// </summary>
        public async Task<SaveBatchResult> SaveBatchAsync(
            List<SaveCandidate> selected, string comment, bool checkinAfterSave, DerivativeOptions derivatives = null)
        {
            var result = new SaveBatchResult();

            // The visible windows and the active document are captured first, so cleanup can tell
            // user windows from windows this batch opened.
            var windowsBefore = SnapshotVisibleDocuments();
            var activeBefore = _cad.GetActiveDocument()?.Path;

            // Deepest nodes first, so children reach PDM before the parents whose relations need
            // them. OrderByDescending is stable; equal depths keep the order of selection.
            // Example: depths 2, 1, 0 are saved as part, subassembly, root.
            var ordered = selected.OrderByDescending(c => c.Node.Depth).ToList();

            // Объекты, сохраняемые в этой же выгрузке, не блокируют сохранение сборки.
            var exempt = new HashSet<Guid>(
                selected.Where(c => c.PdmInfo != null).Select(c => c.PdmInfo.FileId));

            try
            {
                foreach (var candidate in ordered)
                {
                    var name = candidate.Node.FileName;
                    string processedPath = null;
                    bool savedToPdm = false;
                    try
                    {
                        // Stubs have no document. They are created or linked on the server only,
                        // and no window is involved.
                        if (candidate.Node.IsStub)
                        {
                            var stubResult = await SaveStubAsync(candidate, ordered).ConfigureAwait(false);
                            savedToPdm = true;
                            result.Items.Add(new SaveBatchItemResult { FileName = name, Success = true, Message = stubResult });
                            Logger.Log($"SaveBatchAsync: '{name}' — {stubResult}");
                            continue;
                        }

                        // May load or open the document. A document opened here is closed again in
                        // the finally block below.
                        var doc = EnsureDocumentForSave(candidate.Node);
                        if (doc == null)
                            throw new InvalidOperationException(
                                "Документ не загружен в " + _cad.Name + " — не удалось получить его для сохранения");

                        var docPath = doc.Path;
                        if (string.IsNullOrEmpty(docPath))
                            throw new InvalidOperationException(
                                "Документ ни разу не сохранялся на диск — сохраните его как файл, прежде чем выгружать в PDM");
                        // Set only once the document has a path, so cleanup has something to
                        // close.
                        processedPath = docPath;

                        // Производные конкретного объекта приоритетнее общих для пакета.
                        var options = candidate.Derivatives ?? derivatives;

                        string resultText;
                        if (candidate.IsNew)
                        {
                            // A manifest entry whose PDM object no longer exists is removed before
                            // uploading, so the new object can take its path.
                            if (candidate.StaleManifest)
                                _workspace.RemoveByFileId(candidate.Manifest.FileId);
                            if (candidate.TargetProjectId == null || candidate.TargetFolderId == null)
                                throw new InvalidOperationException("Не выбрана папка PDM, куда сохранить этот новый файл");
                            resultText = await UploadNewFileAsync(doc, candidate.TargetProjectId.Value, candidate.TargetFolderId.Value, comment, exempt, options).ConfigureAwait(false);
                        }
                        else
                        {
                            // A manifest entry is built from the candidate's PDM data. The
                            // document path is used for saving and uploading, and the manifest
                            // name is preferred over the node name.
                            var syntheticEntry = new ManifestEntry
                            {
                                FileId = candidate.PdmInfo.FileId,
                                ProjectId = candidate.PdmInfo.ProjectId,
                                FolderId = candidate.PdmInfo.FolderId,
                                FileName = candidate.Manifest?.FileName ?? candidate.Node.FileName,
                                LocalPath = docPath,
                                VersionNumber = candidate.Manifest?.VersionNumber ?? 0
                            };
                            // The batch's check-in choice is passed as autoCheckin.
                            resultText = await SaveExistingCoreAsync(doc, syntheticEntry, comment, exempt, checkinAfterSave, options).ConfigureAwait(false);
                        }

                        savedToPdm = true;
                        result.Items.Add(new SaveBatchItemResult { FileName = name, Success = true, Message = resultText });
                        Logger.Log($"SaveBatchAsync: '{name}' — {resultText}");
                    }
                    catch (Exception ex)
                    {
                        // For API errors the server detail is shown instead of the exception text.
                        // A failed item does not stop the rest of the batch.
                        var message = ex is ApiException apiEx ? Convert.ToString(apiEx.Detail) : ex.Message;
                        Logger.LogException($"SaveBatchAsync: ошибка на '{name}'", ex);
                        result.Items.Add(new SaveBatchItemResult { FileName = name, Success = false, Message = message });
                    }
                    finally
                    {
                        // Runs for each item, whether it succeeded or failed. Success determines
                        // whether a dirty window may be saved and closed.
                        CloseWindowIfOpenedByUs(processedPath, windowsBefore, activeBefore, savedToPdm);
                    }
                }
            }
            finally
            {
                // A final sweep closes any other windows opened during the batch and restores the
                // previously active document.
                CloseWindowsOpenedSince(windowsBefore, activeBefore);
            }
            return result;
        }

        /// <summary>
        /// Заводит стандартное изделие в PDM объектом без файла (или связывает с существующим объектом).
        /// </summary>
        private async Task<string> SaveStubAsync(SaveCandidate candidate, List<SaveCandidate> batch)
        {
            var name = candidate.Node.FileName;
            // Folder precedence: the candidate's PDM folder, then its target folder, then the
            // batch root's folder. The result may be null when none is known.
            var stub = await _api.CreateStubAsync(
                name,
                candidate.PdmInfo?.FolderId ?? candidate.TargetFolderId ?? RootFolderOf(batch),
                candidate.Node.StubProperties).ConfigureAwait(false);
            // The stub is recorded in the manifest whether it was created or already existed, so
            // relations can find it by name.
            _workspace.RegisterStub(stub.FileId, stub.ProjectId, stub.FolderId, stub.Name);

            if (stub.Created)
            {
                return "Стандартное изделие заведено в PDM объектом без файла";
            }

            if (stub.HasContent)
            {
                return "Стандартное изделие уже есть в PDM отдельным файлом — связь поставлена на него";
            }

            return "Стандартное изделие уже есть в PDM — связь поставлена на существующий объект";
        }

        private static Guid? RootFolderOf(List<SaveCandidate> batch)
        {
            // Uses the first candidate flagged as root, preferring its PDM folder over its target
            // folder. Returns null if there is none.
            var root = batch?.FirstOrDefault(c => c.IsRoot);
            return root?.PdmInfo?.FolderId ?? root?.TargetFolderId;
        }

        private bool IsPresentLocally(Guid fileId)
        {
            var entry = _workspace.FindByFileId(fileId);
            // True only if the manifest has the file and its local path exists on disk.
            return entry != null && !string.IsNullOrEmpty(entry.LocalPath) && File.Exists(entry.LocalPath);
        }

        private async Task<string> DownloadIntoProjectAsync(Guid fileId, Guid projectId)
        {
            // File metadata supplies the PDM name and folder, so the download lands under the
            // current name.
            var file = await _api.GetFileAsync(fileId).ConfigureAwait(false);
            // A document open at the destination is closed first, so the download can replace the
            // file.
            CloseIfOpen(_workspace.GetLocalPath(projectId, file.Name)); // открытую копию отпускаем перед заменой
            var localPath = await DownloadFileAsync(fileId, projectId, file.FolderId, file.Name).ConfigureAwait(false);
            // Returns the downloaded file name, or null for stubs without content.
            if (localPath == null) return null; // в PDM нет файла (стандартное изделие) — скачивать нечего
            Logger.Log($"DownloadIntoProjectAsync: '{file.Name}' скачан в кэш → {localPath}");
            return file.Name;
        }

        private ICadDocument EnsureDocumentForSave(DependencyNode node)
        {
            // The host gets the first chance to provide the document for the node.
            var doc = _cad.EnsureLoaded(node);
            if (doc != null)
                return doc;

            // Узел, добавленный из кэша, открываем по его локальному пути.
            if (!node.AddedFromCache || string.IsNullOrEmpty(node.LocalPath))
                return null;

            // A document already open at the node's cached path is reused and stored on the node.
            var open = _cad.FindOpenDocument(node.LocalPath);
            if (open != null)
            {
                node.Doc = open;
                return open;
            }
            if (!File.Exists(node.LocalPath))
                throw new InvalidOperationException(
                    $"Файла \"{node.FileName}\" больше нет на диске ({node.LocalPath}) — сохранять нечего");

            // Opened from the cache and stored on the node. The batch's window cleanup closes it
            // later.
            var fresh = _cad.Open(node.LocalPath, out var errors);
            if (fresh == null)
                throw new InvalidOperationException(
                    $"{_cad.Name} не смог открыть \"{node.FileName}\" для сохранения (ошибка {errors})");
            Logger.Log($"EnsureDocumentForSave: '{node.LocalPath}' открыт для сохранения");
            node.Doc = fresh;
            return fresh;
        }

        /// <summary>
        /// Закрывает окно документа, открытого пакетной обработкой. Окна, видимые до обработки, и активный
        /// документ не трогаются; документ с несохранёнными изменениями закрывается только после выгрузки в PDM.
        /// </summary>
        private void CloseWindowIfOpenedByUs(
            string docPath, HashSet<string> before, string activeBefore, bool savedToPdm)
        {
            // Windows that were visible before the batch, and the previously active document, are
            // never closed here. Paths compare case-insensitively.
            if (string.IsNullOrEmpty(docPath)) return;
            if (before != null && before.Contains(docPath)) return;
            if (!string.IsNullOrEmpty(activeBefore) && string.Equals(docPath, activeBefore, StringComparison.OrdinalIgnoreCase))
                return;

            var doc = _cad.FindOpenDocument(docPath);
            if (doc == null) return;
            try
            {
                // Documents with no visible window are left as they are.
                if (!doc.IsVisible)
                    return;
                // A dirty document is saved locally and closed only when its PDM save succeeded.
                // Otherwise it stays open so the user's edits remain.
                if (doc.IsDirty)
                {
                    if (!savedToPdm)
                    {
                        // Объект не выгружен — закрывать его несохранённым нельзя: правки потеряются.
                        Logger.Log($"CloseWindowIfOpenedByUs: '{docPath}' оставлен — есть несохранённые изменения, а объект в PDM не сохранён");
                        return;
                    }

                    if (!doc.Save(out var saveErrors))
                    {
                        Logger.Log($"CloseWindowIfOpenedByUs: '{docPath}' оставлен — не удалось сохранить " +
                                   $"перед закрытием (ошибка {saveErrors})");
                        return;
                    }
                    Logger.Log($"CloseWindowIfOpenedByUs: '{docPath}' сохранён перед закрытием (изменения от активации/экспорта)");
                }

                // Closing failures are logged and do not affect the batch result.
                _cad.Close(doc);
                Logger.Log($"CloseWindowIfOpenedByUs: закрыто окно '{docPath}'");
            }
            catch (Exception ex)
            {
                Logger.LogException($"CloseWindowIfOpenedByUs: не удалось закрыть '{docPath}'", ex);
            }
        }

        /// <summary>
        /// Открывает архивную версию файла: её состав скачивается в отдельную папку версии
        /// (компоненты — под всеми именами, по которым на них ссылаются), затем открывается корень.
        /// </summary>
        public async Task<VersionOpenResult> OpenSpecificVersionAsync(
            Guid fileId, int? versionNumber, string fileName, Guid projectId, string mode = "snapshot")
        {
            // Archive copies go to a folder per version and are not registered in the manifest, so
            // they cannot be saved back through the normal save path.
            EnsureOwnCadFile(fileName, "открыть");

            // The mode selects snapshot versions or latest versions of the components. The tree
            // marks the root item and lists the names each component is referenced by.
            var tree = await _api.GetVersionTreeAsync(fileId, versionNumber, mode).ConfigureAwait(false);

            var result = new VersionOpenResult { Tree = tree };
            // Created if missing. Existing files in it are overwritten by the downloads and copies
            // below.
            var folder = GetVersionFolder(projectId, fileName, tree.VersionNumber, mode);
            Directory.CreateDirectory(folder);
            result.FolderPath = folder;

            string rootPath = null;
            foreach (var item in tree.Items ?? new List<VersionTreeItemDto>())
            {
                // Computed before the content check, although only items with content use the
                // names.
                var names = ArchiveNamesFor(item, fileName);

                // Items without content are reported in the summary: stubs as standard parts,
                // others as missing content.
                if (!item.HasContent)
                {
                    if (item.IsStub)
                    {
                        Logger.Log($"OpenSpecificVersionAsync: '{item.Name}' пропущен — стандартное изделие");
                        result.StandardParts.Add(item.Name);
                    }
                    else
                    {
                        Logger.Log($"OpenSpecificVersionAsync: '{item.Name}' пропущен — нет содержимого (source={item.Source})");
                        result.MissingContent.Add(item.Name);
                    }
                    continue;
                }

                // Each item is downloaded once into its first name. Any open document at that path
                // is closed first so the file can be replaced.
                var firstPath = Path.Combine(folder, names[0]);
                CloseIfOpen(firstPath);

                await DownloadVersionToPathAsync(item.FileId, item.VersionNumber, firstPath).ConfigureAwait(false);

                // The remaining reference names become copies of the same downloaded file. A
                // failed copy is logged and skipped.
                for (int i = 1; i < names.Count; i++)
                {
                    var extraPath = Path.Combine(folder, names[i]);
                    CloseIfOpen(extraPath);
                    try { File.Copy(firstPath, extraPath, true); }
                    catch (Exception ex) { Logger.LogException($"Не удалось создать копию '{names[i]}' в папке версии", ex); }
                }

                // The root's first path is the one opened. If no root item has content, nothing is
                // opened.
                if (item.IsRoot)
                    rootPath = firstPath;
            }

            if (rootPath == null)
                throw new InvalidOperationException(
                    $"У версии {tree.VersionNumber?.ToString() ?? "?"} файла \"{fileName}\" нет загруженного содержимого — открывать нечего.");

            // Falls back to an already open document at that path. Non-zero error codes are logged
            // but do not abort.
            var rootDoc = _cad.Open(rootPath, out var errors);
            if (rootDoc == null)
                rootDoc = _cad.FindOpenDocument(rootPath);
            if (rootDoc == null)
                throw new InvalidOperationException(
                    $"Не удалось открыть версию {tree.VersionNumber?.ToString() ?? "?"} (ошибка {errors})");
            if (errors != 0)
                Logger.Log($"OpenSpecificVersionAsync: '{rootPath}' открыт с кодом {errors} — продолжаю " +
                           "(см. EnsureOpened: как правило, не найдены файлы погашенных компонентов)");

            result.LocalPath = rootPath;
            result.Summary   = BuildVersionOpenSummary(fileName, tree, result, folder);
            Logger.Log("OpenSpecificVersionAsync: " + result.Summary.Replace(Environment.NewLine, " | "));
            return result;
        }

        private string GetVersionFolder(Guid projectId, string fileName, int? versionNumber, string mode)
        {
            // Example: Frame.ext, version 7, mode snapshot gives <project>/_versions/Frame_v7.
            // Mode latest gives Frame_v7_latest, and a null version gives Frame_v0.
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var latestMarker = string.Equals(mode, "latest", StringComparison.OrdinalIgnoreCase) ? "_latest" : "";
            var folderName = $"{stem}_v{versionNumber?.ToString() ?? "0"}{latestMarker}";
            return Path.Combine(_workspace.GetProjectFolder(projectId), "_versions", folderName);
        }

        /// <summary>
        /// Имена, под которыми элемент версии кладётся в папку версии: для корня — имя файла,
        /// для компонентов — имена ссылок на них (или имя объекта, если ссылок нет).
        /// </summary>
        private static List<string> ArchiveNamesFor(VersionTreeItemDto item, string rootFileName)
        {
            // The root goes under the caller's file name. Components go under every distinct
            // reference name.
            if (item.IsRoot)
                return new List<string> { Path.GetFileName(rootFileName) };

            // Reference names are reduced to bare file names and deduplicated case-insensitively.
            // Example: sub\Old.ext, Old.ext and New.ext give Old.ext and New.ext.
            var names = (item.ReferenceNames ?? new List<string>())
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(Path.GetFileName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 0)
                names.Add(Path.GetFileName(item.Name)); // запасной вариант — имя объекта
            return names;
        }

        private async Task DownloadVersionToPathAsync(Guid fileId, int? versionNumber, string destPath)
        {
            // Downloads the requested version, or the server's choice when versionNumber is null.
            // Unlike DownloadFileAsync, nothing is registered.
            var dl = await _api.RequestDownloadUrlAsync(fileId, versionNumber).ConfigureAwait(false);
            await _api.DownloadFromS3Async(dl.DownloadUrl, destPath).ConfigureAwait(false);
        }

        private static string BuildVersionOpenSummary(
            string fileName, VersionTreeDto tree, VersionOpenResult result, string folder)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Открыта версия {tree.VersionNumber?.ToString() ?? "?"} файла \"{fileName}\".");
            // The latest mode wins over the reconstructed flag when choosing the description of
            // the components.
            if (string.Equals(tree.Mode, "latest", StringComparison.OrdinalIgnoreCase))
                sb.AppendLine("Компоненты: последние актуальные версии.");
            else if (tree.IsReconstructed)
                sb.AppendLine("Компоненты: версии на момент сохранения, ВОССТАНОВЛЕННЫЕ ПО ДАТАМ — эта версия сохранена до появления снимков состава, поэтому состав определён приблизительно.");
            else
                sb.AppendLine("Компоненты: версии на момент сохранения (снимок состава).");

            // One is subtracted for the root item. A null item list gives 0, and no line is
            // written.
            var count = (tree.Items?.Count ?? 1) - 1;
            if (count > 0)
                sb.AppendLine($"Объектов состава: {count}.");

            if (result.StandardParts.Count > 0)
                sb.AppendLine("Стандартные изделия (хранятся в PDM без файла, CAD возьмёт их из своей библиотеки): " +
                              string.Join(", ", result.StandardParts));
            if (result.MissingContent.Count > 0)
                sb.AppendLine("Без содержимого (в папку версии не попали): " +
                              string.Join(", ", result.MissingContent));
            // Lists objects the server marked as needed in several versions.
            var conflicts = tree.Items?.Where(i => i.VersionConflict).Select(i => i.Name).ToList();
            if (conflicts != null && conflicts.Count > 0)
                sb.AppendLine("Один и тот же объект потребовался в разных версиях (взята версия, ближайшая к корню): " +
                              string.Join(", ", conflicts));

            sb.AppendLine();
            sb.AppendLine("Это архивная копия для просмотра: она лежит в отдельной папке версии");
            sb.AppendLine($"({folder}) и не связана с объектом PDM — сохранить её обратно в PDM нельзя.");
            return sb.ToString();
        }

        /// <summary>
        /// Открыть файл из рабочей папки кэша: копии под старыми именами, свойства из PDM
        /// и лечение ссылок — так же, как при открытии из PDM, но без скачивания.
        /// </summary>
        public async Task OpenLocalFile(ManifestEntry entry)
        {
            // Follows the same steps as OpenFromPdmAsync but downloads nothing: missing components
            // stay missing, and only aliases, properties and healing are applied to what is
            // cached.
            Logger.Log($"OpenLocalFile: {entry.LocalPath}");
            EnsureOwnCadFile(entry.FileName, "открыть");

            List<AssemblyTreeItemDto> tree = null;
            if (HasReferences(entry.FileName))
            {
                // A minimal FileDto is built so the alias step can be reused. Only id, folder and
                // name are filled.
                var fakeFileDto = new FileDto
                {
                    Id = entry.FileId,
                    FolderId = entry.FolderId,
                    Name = entry.FileName
                };

                // No try block here: a failure to fetch the tree aborts the open before anything
                // is opened.
                tree = await _api.GetAssemblyTreeAsync(entry.FileId).ConfigureAwait(false);
                await CreateTargetedAliasesAsync(fakeFileDto, tree, entry.ProjectId).ConfigureAwait(false);
            }

            ApplyPendingPropertiesToComponents(tree);

            // Pre-healing runs only for drawings and specifications with something to heal, as in
            // OpenFromPdmAsync.
            var preHealed = (tree != null && NeedsReferenceHealing(tree))
                ? await PreHealModelsAsync(entry.FileId, entry.FileName, entry.ProjectId).ConfigureAwait(false)
                : 0;

            var doc = _cad.Open(entry.LocalPath, out var errors);
            doc = EnsureOpened(doc, entry.LocalPath, errors);

            if (NeedsReferenceHealing(tree))
            {
                doc = doc ?? _cad.FindOpenDocument(entry.LocalPath);
                if (doc != null)
                    await HealAfterOpenAsync(doc, entry.FileId, entry.ProjectId, tree, preHealed).ConfigureAwait(false);
            }

            // The root's pending properties are fetched separately, since the manifest entry
            // carries none. A fetch failure leaves null, and the call below then does nothing.
            if (PdmPropertyNames.IsModelFile(entry.FileName))
            {
                // Свойства, изменённые в PDM после скачивания файла.
                Dictionary<string, string> rootPending = null;
                try
                {
                    var rootFile = await _api.GetFileAsync(entry.FileId).ConfigureAwait(false);
                    rootPending = rootFile?.PendingProperties;
                }
                catch (Exception ex)
                {
                    Logger.LogException("OpenLocalFile: свойства объекта не получены — изменения из PDM не проверены", ex);
                }
                ApplyPendingPropertiesToRoot(entry.FileId, entry.FileName, entry.LocalPath, rootPending);
            }

            RebuildAfterOpen(entry.LocalPath);
        }

        private ICadDocument EnsureOpened(ICadDocument doc, string path, int errors)
        {
            // A document that failed to open may still be loaded, for example as a reference of
            // another document, so it is looked up by path.
            if (doc == null)
                doc = _cad.FindOpenDocument(path);
            if (doc == null)
            {
                Logger.Log($"Открытие '{path}': {_cad.Name} не открыл документ (код {errors})");
                throw new InvalidOperationException($"{_cad.Name} вернул ошибку при открытии файла (код {errors})");
            }
            // A non-zero code with a document is only logged, and the open continues.
            if (errors != 0)
            {
                Logger.Log($"Открытие '{path}': документ открыт, но {_cad.Name} вернул код {errors} — " +
                           "продолжаю. Для SolidWorks код 2 здесь обычно значит, что не найдены файлы ссылок — как правило, погашенных компонентов, которых нет в PDM.");
            }
            return doc;
        }

        private void RebuildAfterOpen(string localPath)
        {
            // Looks the document up by path and is a no-op if it is not open.
            var doc = _cad.FindOpenDocument(localPath);
            if (doc == null) return;
            doc.Rebuild();
            Logger.Log("RebuildAfterOpen: пересчитан " + localPath);
        }

        /// <summary>
        /// Failures to close are logged and swallowed, so callers go on to overwrite or download
        /// anyway.
        /// </summary>
        public void CloseIfOpen(string path)
        {
            var doc = _cad.FindOpenDocument(path);
            if (doc == null)
            {
                Logger.Log("CloseIfOpen: документ не найден среди открытых: " + path);
                return;
            }
            try
            {
                Logger.Log($"CloseIfOpen: закрываю документ '{doc.Title}' ({path})");
                _cad.Close(doc);
            }
            catch (Exception ex)
            {
                Logger.LogException("CloseIfOpen: не удалось закрыть (продолжаем без этого)", ex);
            }
        }

        /// <summary>
        /// Пути документов, видимых прямо сейчас.
        /// </summary>
        private HashSet<string> SnapshotVisibleDocuments()
        {
            // Records only visible documents that have a path, compared case-insensitively. A
            // document that throws when queried is skipped.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in _cad.GetOpenDocuments())
            {
                try
                {
                    var docPath = doc.Path;
                    if (doc.IsVisible && !string.IsNullOrEmpty(docPath))
                        paths.Add(docPath);
                }
                catch (Exception ex)
                {
                    // Один недоступный документ не должен обрывать весь снимок окон.
                    Logger.LogException("SnapshotVisibleDocuments: документ не опрошен (пропускаем)", ex);
                }
            }
            return paths;
        }

        /// <summary>
        /// Закрывает видимые окна, появившиеся после снимка (кроме документов с несохранёнными изменениями),
        /// и возвращает активность прежнему документу.
        /// </summary>
        private void CloseWindowsOpenedSince(HashSet<string> before, string restoreActivePath)
        {
            // Documents are collected first and closed in a second loop, so nothing is closed
            // while the host's document list is still being enumerated.
            var toClose = new List<ICadDocument>();
            foreach (var doc in _cad.GetOpenDocuments())
            {
                try
                {
                    var docPath = doc.Path;
                    if (string.IsNullOrEmpty(docPath) || !doc.IsVisible)
                        continue;
                    if (before.Contains(docPath))
                        continue; // была видна до обработки — не трогаем

                    // Dirty documents are never saved here. They stay open, unlike in
                    // CloseWindowIfOpenedByUs, which may save them after a PDM upload.
                    if (doc.IsDirty)
                    {
                        Logger.Log($"CloseWindowsOpenedSince: '{docPath}' оставлен — есть несохранённые изменения");
                        continue;
                    }
                    toClose.Add(doc);
                }
                catch (Exception ex)
                {
                    Logger.LogException("CloseWindowsOpenedSince: документ не опрошен (пропускаем)", ex);
                }
            }

            foreach (var doc in toClose)
            {
                var docPath = doc.Path;
                try
                {
                    _cad.Close(doc);
                    Logger.Log($"CloseWindowsOpenedSince: закрыто окно '{docPath}'");
                }
                catch (Exception ex)
                {
                    Logger.LogException($"CloseWindowsOpenedSince: не удалось закрыть '{docPath}'", ex);
                }
            }

            // Activates the document that was active before, by path. A failure is only logged.
            if (!string.IsNullOrEmpty(restoreActivePath))
            {
                if (!_cad.Activate(restoreActivePath, out var activeErrors))
                    Logger.Log($"CloseWindowsOpenedSince: не удалось вернуть активность " +
                               $"'{restoreActivePath}' (ошибка {activeErrors})");
            }
        }

        // ----- relations sync ------

        /// <summary>
        /// Записывает в PDM связи сборки, чертежа или спецификации с прямыми ссылками и снимок состава версии.
        /// Ссылки на файлы, которых ещё нет в PDM, — ошибка.
        /// </summary>
        private async Task SyncRelationsAsync(ICadDocument modelDoc, Guid parentFileId, int parentVersionNumber)
        {
            // Parts and other document kinds have no relations to sync.
            if (modelDoc.Kind != CadDocKind.Assembly &&
                modelDoc.Kind != CadDocKind.Drawing &&
                modelDoc.Kind != CadDocKind.Specification)
            {
                return;
            }

            // Only direct references are used. Nested components get their relations when their
            // own parent is saved.
            var directComponents = modelDoc.GetDirectReferences();
            var notFoundInPdm = new List<string>();
            var snapshotItems = new List<VersionSnapshotItemDto>();

            foreach (var component in directComponents)
            {
                // Children are resolved by file name in the manifest. A name the manifest does not
                // know is treated as not in PDM.
                var childEntry = _workspace.FindByFileName(component.FileName);
                if (childEntry == null)
                {
                    notFoundInPdm.Add(component.FileName);
                    continue;
                }

                // One relation per direct reference, with quantity, instance name and the name
                // used in the reference, so later opens can create aliases under that name.
                await _api.AddRelationAsync(
                        parentFileId, childEntry.FileId, component.Quantity, component.InstanceName, component.FileName)
                    .ConfigureAwait(false);

                // The snapshot pins each child to its manifest version. A version of 0 is sent as
                // null.
                snapshotItems.Add(new VersionSnapshotItemDto
                {
                    ChildFileId    = childEntry.FileId,
                    VersionNumber  = childEntry.VersionNumber > 0 ? (int?)childEntry.VersionNumber : null,
                    ChildReferenceName = component.FileName,
                    Quantity       = component.Quantity
                });
            }

            // The snapshot is written before missing children are reported, so it holds only the
            // children that were found.
            await WriteVersionSnapshotAsync(parentFileId, parentVersionNumber, snapshotItems).ConfigureAwait(false);

            // Relations and the snapshot for known children are already written when this
            // exception is thrown.
            if (notFoundInPdm.Count > 0)
            {
                var oneOrMany = modelDoc.Kind == CadDocKind.Drawing
                    ? "Модель, на которую ссылается чертёж, ещё"
                    : (modelDoc.Kind == CadDocKind.Specification ? "Документы, подключённые к спецификации, ещё" : "Эти компоненты сборки ещё");
                throw new InvalidOperationException(
                    $"{oneOrMany} не сохранена в PDM как самостоятельный файл " +
                    $"(отметьте её в списке окна «Сохранить в PDM» или сохраните первой): " +
                    $"{string.Join(", ", notFoundInPdm.Distinct())}");
            }
        }

        /// <summary>
        /// Снимок состава версии. Сбой не критичен: состав такой версии будет восстанавливаться по датам.
        /// </summary>
        private async Task WriteVersionSnapshotAsync(Guid fileId, int versionNumber, List<VersionSnapshotItemDto> items)
        {
            // A version number of 0 or less means there is no version to attach the snapshot to.
            if (versionNumber <= 0)
                return;
            try
            {
                await _api.WriteVersionSnapshotAsync(fileId, versionNumber, items).ConfigureAwait(false);
                Logger.Log($"WriteVersionSnapshot: записан снимок состава версии {versionNumber} ({items.Count} строк)");
            }
            catch (Exception ex)
            {
                Logger.LogException($"WriteVersionSnapshot: не удалось записать снимок состава версии {versionNumber} " +
                                    "(состав этой версии будет восстанавливаться по датам)", ex);
            }
        }

        // ----- rename file-name propagation -----

        /// <summary>
        /// Переименовывает локальную копию файла, если она есть: открытый документ пересохраняется под новым
        /// именем, закрытый файл копируется. Возвращает новый путь или null.
        /// </summary>
        public string RenameLocalFileIfPresent(Guid fileId, string newFileName)
        {
            // Returns null when the file is not in the manifest or not on disk.
            var entry = _workspace.FindByFileId(fileId);
            if (entry == null || !File.Exists(entry.LocalPath))
                return null;

            var dir = Path.GetDirectoryName(entry.LocalPath);
            // The new file stays in the same directory; only the name changes.
            var newPath = Path.Combine(dir, newFileName);

            var doc = _cad.FindOpenDocument(entry.LocalPath);
            if (doc != null)
            {
                // An open document is saved under the new name. The original file stays on disk,
                // and the document is not closed.
                if (!doc.SaveAs(newPath, out var saveErrors))
                    throw new InvalidOperationException(
                        $"{_cad.Name} не смог переименовать открытый документ (ошибка {saveErrors})");
                Logger.Log($"RenameLocalFileIfPresent: переименован ОТКРЫТЫЙ документ {entry.LocalPath} -> {newPath}");
            }
            else
            {
                // A closed file is copied, overwriting any file at the new path. The old file is
                // kept.
                File.Copy(entry.LocalPath, newPath, true);
                Logger.Log($"RenameLocalFileIfPresent: скопирован {entry.LocalPath} -> {newPath} (старый файл сохранён на диске)");
            }

            // The manifest entry is pointed at the new name and path.
            _workspace.UpdateAfterRename(fileId, newFileName, newPath);
            return newPath;
        }

        public Task<List<BomItemDto>> GetWhereUsedAsync(Guid fileId)
        {
            return _api.GetWhereUsedAsync(fileId);
        }

        /// <summary>
        /// Переименовывает файл и/или меняет его свойства в PDM, переименовывает локальную копию
        /// и записывает свойства в открытую модель.
        /// </summary>
        public async Task<RenameResult> RenameFileWithPropagationAsync(
            FileDto file, string newName, List<BomItemDto> affectedAssemblies,
            Dictionary<string, string> properties = null)
        {
            // The comparison is ordinal, so a change only in letter case counts as a rename.
            var originalName = file.Name;
            var nameChanged = !string.Equals(originalName, newName, StringComparison.Ordinal);

            Logger.Log($"RenameFileWithPropagationAsync: {originalName} -> {newName}, " +
                       $"используется в {affectedAssemblies.Count} сборках" +
                       (properties != null && properties.Count > 0
                           ? $"; свойства: {string.Join(", ", properties.Select(p => p.Key + " = «" + p.Value + "»"))}"
                           : ""));

            // The PDM rename and property change happen first. The server's updated object carries
            // the pending properties applied below.
            var updated = await _api.RenameFileAsync(file.Id, newName, properties).ConfigureAwait(false);

            var localStatus = "";
            if (nameChanged)
            {
                try
                {
                    // A failed local rename is reported in the message instead of being thrown,
                    // because the PDM rename has already happened.
                    localStatus = RenameLocalFileIfPresent(file.Id, newName) != null
                        ? " Локальная копия тоже переименована."
                        : "";
                }
                catch (Exception ex)
                {
                    localStatus = " Не удалось переименовать локальную копию (" + ex.Message + ").";
                }
            }

            var appliedStatus = ApplyRenamedPropertiesToOpenDocument(updated);

            var sb = new System.Text.StringBuilder();
            sb.Append(nameChanged ? "Файл переименован в PDM." + localStatus : "Имя файла не изменилось.");
            if (!string.IsNullOrEmpty(appliedStatus))
                sb.Append("\n\n" + appliedStatus);
            // affectedAssemblies must not be null; its count is also used for the log line above.
            if (nameChanged && affectedAssemblies.Count > 0)
                sb.Append("\n\nСсылки в сборках, где используется этот файл, обновятся автоматически при их следующем открытии " +
                          "(не требует никаких действий): " + string.Join(", ", affectedAssemblies.Select(a => a.FileName)));

            return new RenameResult
            {
                UpdatedFile    = updated,
                SummaryMessage = sb.ToString()
            };
        }

        /// <summary>
        /// Записывает изменённые в PDM свойства в открытую модель своего CAD и возвращает пояснение для пользователя.
        /// </summary>
        private string ApplyRenamedPropertiesToOpenDocument(FileDto updated)
        {
            // Pending properties come from the server response after the rename.
            var pending = updated?.PendingProperties;
            if (pending == null || pending.Count == 0)
                return "";
            var set = string.Join(", ", pending.Select(p => p.Key + " «" + p.Value + "»"));

            // Models of another CAD are not touched. The message names the CAD whose add-in will
            // write the values.
            if (CadFileCatalog.IsForeign(_cad, updated.Name))
                return "Свойства изменены в PDM (" + set + "). В модель их запишет аддин " +
                       CadFileCatalog.CadOf(updated.Name) + " при её следующем открытии.";

            var entry = _workspace.FindByFileId(updated.Id);
            // Only an already open document is written, because openIfClosed is false. A closed
            // file gets the values on its next open from PDM.
            if (entry != null && !string.IsNullOrEmpty(entry.LocalPath) &&
                ApplyPendingPropertiesToFile(updated.Id, updated.Name, entry.LocalPath, pending,
                                             openIfClosed: false))
                return "Свойства изменены в PDM (" + set + ") и записаны в открытую модель (в PDM попадут со следующей версией).";

            return "Свойства изменены в PDM (" + set +
                   "). В файл модели они будут записаны при её следующем открытии из PDM (только локально), а в PDM попадут со следующей версией.";
        }

        /// <summary>
        /// Превращает стандартное изделие (объект без файла) в обычный объект с этим файлом и берёт его в check-out.
        /// В открытых сборках стандартное изделие заменяется этой моделью.
        /// </summary>
        public async Task<string> AdoptStubAsync(Guid stubFileId, string newFileName, string localPath, string stubName = null)
        {
            // The server turns the stub into a regular object with the new name and returns its
            // ids.
            var adopted = await _api.AdoptStubAsync(stubFileId, newFileName).ConfigureAwait(false);

            var notes = "";
            if (!string.IsNullOrEmpty(stubName))
            {
                // The document at the model's own path, if open, is excluded from replacement.
                var doc = _cad.FindOpenDocument(localPath);
                notes = ReplaceStandardPartInOpenDocuments(stubName, localPath, doc);
            }

            // Registered with version 0 because no content has been uploaded yet. The first save
            // then creates version 1.
            _workspace.Register(adopted.FileId, adopted.ProjectId, adopted.FolderId, adopted.Name, localPath, 0);

            try
            {
                // A failed check-out does not undo the adoption; the returned message asks the
                // user to check out manually.
                await _api.CheckoutFilesAsync(new List<Guid> { adopted.FileId }, "замена стандартного изделия файлом").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException($"AdoptStubAsync: check-out '{adopted.Name}' не удался", ex);
                return "Заглушка заменена объектом «" + adopted.Name + "», но check-out не удался — возьмите " +
                       "объект в работу вручную и повторите сохранение" + notes + ".";
            }
            Logger.Log($"AdoptStubAsync: заглушка {stubFileId} стала объектом '{adopted.Name}', check-out взят");
            return "Заглушка заменена: объект «" + adopted.Name + "» взят в работу, связи всех сборок сохранены. " +
                   "Отметьте строку и сохраните — он получит версию 1" + notes + ".";
        }

        public Task<LockDto> CheckoutAsync(Guid fileId, string comment)
        {
            return _api.CheckoutFilesAsync(new List<Guid> { fileId }, comment);
        }

        /// <summary>
        /// Delegates to the server's assembly check-out, as opposed to CheckoutAsync, which locks a
        /// single file id.
        /// </summary>
        public Task<LockDto> CheckoutAssemblyRootAsync(Guid fileId, string comment)
        {
            return _api.CheckoutAssemblyAsync(fileId, comment);
        }

        public Task CheckinAsync(Guid lockId)
        {
            return _api.CheckinAsync(lockId);
        }

        // ----- Pack and Go entry points (UI -> Core) -----

        /// <summary>
        /// Пути всех загруженных документов.
        /// </summary>
        public HashSet<string> GetLoadedDocumentPaths()
        {
            // Includes invisible documents, unlike SnapshotVisibleDocuments. A document that
            // throws when queried is skipped.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in _cad.GetOpenDocuments())
            {
                try
                {
                    var docPath = doc.Path;
                    if (!string.IsNullOrEmpty(docPath))
                        paths.Add(docPath);
                }
                catch (Exception ex)
                {
                    Logger.LogException("GetLoadedDocumentPaths: документ не опрошен (пропускаем)", ex);
                }
            }
            return paths;
        }

        public async Task<string> DownloadToWorkspaceAsync(Guid fileId, Guid projectId, Guid folderId, string fileName)
        {
            var path = _workspace.GetLocalPath(projectId, fileName);
            // Any open copy is closed first so the download can overwrite it.
            CloseIfOpen(path);
            var localPath = await DownloadFileAsync(fileId, projectId, folderId, fileName).ConfigureAwait(false);
            // Stubs have no file to download, so this is reported as an error.
            if (localPath == null)
                throw new InvalidOperationException("«" + fileName + "» хранится в PDM без файла (стандартное изделие) — обновлять нечего.");
            return localPath;
        }

        /// <summary>
        /// Сохраняет в PDM файл из рабочей папки кэша; если он не был открыт, открывает его на время сохранения.
        /// </summary>
        public async Task<string> SaveFromCacheAsync(ManifestEntry entry, Guid projectId, Guid folderId,
                                                     string comment, bool checkinAfterSave)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            // Files of another CAD are rejected before anything is opened.
            EnsureOwnCadFile(entry.FileName, "сохранить в PDM");

            if (!File.Exists(entry.LocalPath))
                throw new InvalidOperationException(
                    $"Файла \"{entry.FileName}\" нет на диске ({entry.LocalPath}) — сохранять нечего.");

            bool openedByUs = false;
            var doc = _cad.FindOpenDocument(entry.LocalPath);
            if (doc == null)
            {
                // A document opened here is closed again in the finally block below.
                doc = _cad.Open(entry.LocalPath, out var openErrors);
                if (doc == null)
                    throw new InvalidOperationException(
                        $"{_cad.Name} не смог открыть \"{entry.FileName}\" для сохранения (ошибка {openErrors})");
                openedByUs = true;
            }

            // The caller's project and folder are used instead of those stored in the entry.
            // Unlike SaveToPdmAsync, no 404 probe runs, so a deleted object is not recreated.
            var candidateEntry = new ManifestEntry
            {
                FileId = entry.FileId,
                ProjectId = projectId,
                FolderId = folderId,
                FileName = entry.FileName,
                LocalPath = entry.LocalPath,
                VersionNumber = entry.VersionNumber
            };

            bool savedToPdm = false;
            try
            {
                var resultText = await SaveExistingCoreAsync(doc, candidateEntry, comment, autoCheckin: checkinAfterSave).ConfigureAwait(false);
                savedToPdm = true;
                return resultText;
            }
            finally
            {
                // An empty "before" set and no active path mean only the visibility and dirty
                // rules limit closing.
                if (openedByUs)
                    CloseWindowIfOpenedByUs(entry.LocalPath, new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, savedToPdm);
            }
        }

        /// <summary>
        /// Заменяет компонент в открытом родительском документе файлом из PDM: скачивает его в рабочую папку
        /// проекта и переключает на него ссылку.
        /// </summary>
        public async Task<string> ReplaceWithPdmFileAsync(
            ICadDocument rootDoc, Guid fileId, Guid projectId, Guid folderId,
            string pdmFileName, string localPathToReplace)
        {
            if (rootDoc == null)
                throw new InvalidOperationException("Родительский документ не открыт в " + _cad.Name);
            if (string.IsNullOrEmpty(localPathToReplace))
                throw new InvalidOperationException("У компонента нет пути на диске — заменять нечего");

            // The replacement file goes to the project's cache under its PDM name.
            var cachePath = _workspace.GetLocalPath(projectId, pdmFileName);
            // A component that already sits at the cache path cannot be switched to itself.
            if (string.Equals(cachePath, localPathToReplace, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Компонент уже лежит в рабочей папке этого проекта — заменять его на самого себя " +
                    "нечем. Чтобы получить актуальную версию, закройте сборку и обновите файл в «Мониторе кэша PDM».");

            // Closed first so the download can overwrite the cached copy.
            CloseIfOpen(cachePath);

            if (await DownloadFileAsync(fileId, projectId, folderId, pdmFileName).ConfigureAwait(false) == null)
                throw new InvalidOperationException(
                    "«" + pdmFileName + "» хранится в PDM без файла (стандартное изделие) — заменять нечем.");

            // The manifest link between this file id and the path being replaced is dropped before
            // the reference switch.
            _workspace.ForgetLocalPath(localPathToReplace, fileId);
            // Returns how many occurrences were switched. Zero means the host refused, which is
            // reported as an error.
            int replaced = rootDoc.ReplaceReference(localPathToReplace, cachePath);
            if (replaced == 0)
                throw new InvalidOperationException(
                    $"Файл \"{pdmFileName}\" скачан из PDM в рабочую папку, но переключить на него " +
                    $"ссылку сборки не удалось ({_cad.Name} отказал в замене компонента).\n\n" +
                    $"Второй путь: закройте сборку, откройте «Монитор кэша PDM», обновите там нужные файлы и откройте сборку заново.");

            // The root is rebuilt but not saved; the message asks the user to save.
            RebuildAfterOpen(rootDoc.Path);
            Logger.Log($"ReplaceWithPdmFileAsync: '{pdmFileName}' — заменено вхождений: {replaced} " +
                       $"({localPathToReplace} -> {cachePath})");
            return $"Компонент «{pdmFileName}» заменён файлом из PDM (вхождений: {replaced}).\n\n" +
                   "Сборка теперь ссылается на копию в рабочей папке проекта и связана с объектом PDM. " +
                   $"Сохраните сборку, чтобы новая ссылка попала в файл — иначе она останется только в памяти {_cad.Name}.";
        }

        public async Task<List<BomItemDto>> FindSpecificationsMissingLocallyAsync(Guid rootFileId, ISet<string> listedNames)
        {
            // Where-used rows are narrowed to specifications that are not already listed, not
            // cached locally, and unique by file id. A null listedNames skips the listing filter.
            return (await _api.GetWhereUsedAsync(rootFileId).ConfigureAwait(false))
                .Where(p => _cad.Classify(p.FileName) == CadDocKind.Specification)
                .Where(p => listedNames == null || !listedNames.Contains(p.FileName))
                .Where(p => !IsPresentLocally(p.FileId))
                .GroupBy(p => p.FileId)
                .Select(g => g.First())
                .ToList();
        }

        public async Task<List<string>> DownloadSpecificationsAsync(IEnumerable<BomItemDto> specifications, Guid rootFileId, Guid projectId)
        {
            var downloaded = new List<string>();
            foreach (var spec in specifications)
            {
                // A spec without content returns null and is not listed, but its drawings are
                // still looked up.
                var name = await DownloadIntoProjectAsync(spec.FileId, projectId).ConfigureAwait(false);
                if (name != null)
                    downloaded.Add(name);

                List<BomItemDto> children;
                try
                {
                    // A failure to fetch one spec's composition skips only that spec's drawings.
                    children = await _api.GetChildrenAsync(spec.FileId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException($"DownloadSpecificationsAsync: состав '{spec.FileName}' не получен — " +
                                        "чертежи спецификации не скачаны", ex);
                    continue;
                }

                foreach (var child in children)
                {
                    // The root being worked on is never downloaded again through a spec.
                    if (child.FileId == rootFileId) continue;
                    if (!IsDrawingFile(child.FileName) || IsPresentLocally(child.FileId)) continue;
                    var drawingName = await DownloadIntoProjectAsync(child.FileId, projectId).ConfigureAwait(false);
                    if (drawingName != null)
                        downloaded.Add(drawingName);
                }
            }
            return downloaded;
        }

        public List<RelatedDrawing> FindRelatedDrawings(
            ISet<string> modelFileNames, IEnumerable<string> extraFolders, ISet<string> excludePaths,
            Action<int, int, string> progress = null)
        {
            // The workspace root is searched with flag true and extra folders with flag false.
            // Empty folder entries are ignored.
            var scopes = new List<DrawingSearchScope>
            {
                new DrawingSearchScope(_workspace.RootPath, true)
            };
            if (extraFolders != null)
                foreach (var folder in extraFolders)
                    if (!string.IsNullOrEmpty(folder))
                        scopes.Add(new DrawingSearchScope(folder, false));

            // Чертежи, известные манифесту рабочей папки.
            var knownDrawings = _workspace.AllEntries()
                .Where(e => !string.IsNullOrEmpty(e.FileName) && IsDrawingFile(e.FileName))
                .Select(e => e.LocalPath)
                .ToList();
            return _cad.FindRelatedDrawings(modelFileNames, scopes, knownDrawings, excludePaths, progress);
        }

        private bool IsAssemblyFile(string fileName)
        {
            return _cad.IsAssemblyFile(fileName);
        }

        /// <summary>
        /// Запрещает действие над файлом другого CAD.
        /// </summary>
        private void EnsureOwnCadFile(string fileName, string action)
        {
            // Only files that the catalog assigns to another CAD are rejected; all others pass.
            if (!CadFileCatalog.IsForeign(_cad, fileName))
                return;
            string cad = CadFileCatalog.CadOf(fileName);
            Logger.Log(string.Format(
                "EnsureOwnCadFile: '{0}' — файл {1}, действие «{2}» в {3} отклонено",
                fileName, cad, action, _cad.Name));
            throw new InvalidOperationException(string.Format(
                "«{0}» — файл {1}: {2} его в {3} нельзя. Работайте с ним в {1}.",
                fileName, cad, action, _cad.Name));
        }

        private bool IsDrawingFile(string fileName)
        {
            return _cad.IsDrawingFile(fileName);
        }

        private bool HasReferences(string fileName)
        {
            // Assemblies, drawings and specifications count as files with references; healing,
            // aliases and relations apply only to them.
            return IsAssemblyFile(fileName) || IsDrawingFile(fileName) || _cad.Classify(fileName) == CadDocKind.Specification;
        }

        public static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var hash = sha.ComputeHash(stream);
                // Produces 64 lowercase hex characters without dashes.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Итог лечения ссылок: число исправленных и имена, которые перевести не удалось.
        /// </summary>
        private sealed class HealOutcome
        {
            /// <summary>
            /// Shared result for "nothing requested". Its failed list is empty, so it counts as
            /// complete.
            /// </summary>
            public static readonly HealOutcome Nothing =
                new HealOutcome(0, new List<string>());

            /// <summary>
            /// A null list becomes an empty one, so Complete never needs a null check.
            /// </summary>
            public HealOutcome(int fixedCount, List<string> failed)
            {
                Fixed  = fixedCount;
                Failed = failed ?? new List<string>();
            }

            public int Fixed { get; }

            public List<string> Failed { get; }

            /// <summary>
            /// Все запрошенные замены выполнены.
            /// </summary>
            public bool Complete => Failed.Count == 0;
        }

        /// <summary>
        /// Подсказывает документу, на какие файлы заменить ссылки на прежние имена и на стандартные изделия,
        /// и учитывает выполненные замены.
        /// </summary>
        private sealed class StaleReferenceHealer : ICadReferenceHealer
        {
            /// <summary>
            /// The healer reaches the owner's workspace to look up cached models and register
            /// replaced files.
            /// </summary>
            private readonly PdmService _owner;
            private readonly Dictionary<string, AssemblyTreeItemDto> _staleByOldName;
            private readonly Dictionary<string, string> _pathByOldName;
            private readonly Dictionary<string, AssemblyTreeItemDto> _standardByName;
            private readonly Guid _projectId;
            private readonly Guid _folderId;
            /// <summary>
            /// True only for assembly-like roots. It decides whether renamed files are registered
            /// in the manifest under their new paths.
            /// </summary>
            private readonly bool _registerInManifest;
            /// <summary>
            /// Keyed by file id, so several standard-part names backed by one model lead to a
            /// single download.
            /// </summary>
            private readonly Dictionary<Guid, AssemblyTreeItemDto> _missingStandard =
                new Dictionary<Guid, AssemblyTreeItemDto>();
            /// <summary>
            /// Names resolved as standard parts. Their replacements are logged but not registered
            /// in the manifest.
            /// </summary>
            private readonly HashSet<string> _resolvedAsStandard =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Names the document asked about that have a mapping. The difference from _replaced is
            /// the list of failures.
            /// </summary>
            private readonly HashSet<string> _requested =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Names the document reports as actually replaced.
            /// </summary>
            private readonly HashSet<string> _replaced =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public StaleReferenceHealer(
                PdmService owner,
                Dictionary<string, AssemblyTreeItemDto> staleByOldName,
                Dictionary<string, string> pathByOldName,
                Dictionary<string, AssemblyTreeItemDto> standardByName,
                Guid projectId, Guid folderId, bool registerInManifest)
            {
                _owner             = owner;
                _staleByOldName    = staleByOldName;
                _pathByOldName     = pathByOldName;
                _standardByName    = standardByName;
                _projectId         = projectId;
                _folderId          = folderId;
                _registerInManifest = registerInManifest;
            }

            /// <summary>
            /// Sorted case-insensitively for a stable log message.
            /// </summary>
            public List<string> UnreplacedNames() =>
                _requested.Where(n => !_replaced.Contains(n))
                          .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                          .ToList();

            public string ResolveReplacementPath(string referencedFileName)
            {
                // Names with no mapping return null without being recorded, so references the maps
                // do not cover never block completion.
                if (string.IsNullOrEmpty(referencedFileName)) return null;
                if (!_pathByOldName.TryGetValue(referencedFileName, out var path)) return null;
                // Recorded even when the mapped path is null, so an unavailable file leaves the
                // name unreplaced.
                _requested.Add(referencedFileName);
                return path;
            }

            public string ResolveStandardPartReplacement(string standardPartName)
            {
                if (string.IsNullOrEmpty(standardPartName)) return null;
                if (!_standardByName.TryGetValue(standardPartName, out var item)) return null;
                _requested.Add(standardPartName);

                var entry = _owner._workspace.FindByFileId(item.FileId);
                // A cached, non-stub file of the replacing model is returned directly.
                if (entry != null && !entry.IsStub && !string.IsNullOrEmpty(entry.LocalPath) && File.Exists(entry.LocalPath))
                {
                    _resolvedAsStandard.Add(standardPartName);
                    return entry.LocalPath;
                }

                // Модель в PDM есть, но на диске её нет — запоминаем для скачивания и повторного прохода.
                if (!_missingStandard.ContainsKey(item.FileId))
                {
                    _missingStandard[item.FileId] = item;
                    Logger.Log($"StaleReferenceHealer: «{standardPartName}» в PDM смоделирован («{item.Name}»), " +
                               "но файла на диске нет — скачаю и пройду состав ещё раз");
                }
                return null;
            }

            public List<AssemblyTreeItemDto> TakeMissingStandardParts()
            {
                // Returns the queued models and empties the queue, so the caller downloads each
                // one once.
                var result = _missingStandard.Values.ToList();
                _missingStandard.Clear();
                return result;
            }

            public void OnReferenceReplaced(string oldFileName, string newPath)
            {
                // Marking the name replaced is what removes it from UnreplacedNames.
                if (!string.IsNullOrEmpty(oldFileName))
                    _replaced.Add(oldFileName);

                // Standard-part replacements stop after logging. They are never registered under
                // the old name.
                if (_resolvedAsStandard.Contains(oldFileName))
                {
                    Logger.Log($"StaleReferenceHealer: стандартное изделие «{oldFileName}» → {newPath}");
                    return;
                }

                if (!_registerInManifest) return;
                // Only renamed objects known from the stale map are registered.
                if (!_staleByOldName.TryGetValue(oldFileName, out var item)) return;
                // Регистрируем файл под новым путём; папка — из манифеста или папка корня.
                var known = _owner._workspace.FindByFileId(item.FileId);
                var folderId = known?.FolderId ?? _folderId;
                // Keeps the known version, or 0 if the manifest has none, and falls back to the
                // root's folder when the object's own folder is unknown.
                _owner._workspace.Register(item.FileId, _projectId, folderId, item.Name, newPath, known?.VersionNumber ?? 0);
            }
        }
    }
}
