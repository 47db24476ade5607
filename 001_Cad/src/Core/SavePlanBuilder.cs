using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PdmAddin.Api;

namespace PdmAddin.Core
{
    /// <summary>
    /// Строит список кандидатов для диалога «Что сохранить в PDM»: сначала обход
    /// CAD, потом обогащение данными из PDM по сети.
    /// </summary>
    public static class SavePlanBuilder
    {
        /// <summary>
        /// Кандидаты для дополнительных узлов без обхода CAD: привязка к
        /// манифесту и состояние в PDM.
        /// </summary>
        public static async Task<List<SaveCandidate>> BuildForExtraNodesAsync(
            ApiClient api, LocalWorkspace workspace, List<DependencyNode> nodes,
            List<SaveCandidate> existing)
        {
            // Each extra node is matched to a manifest by MakeCandidate, so the extra rows follow
            // the same path-then-name rules as the full build.
            var candidates = nodes.Select(node => MakeCandidate(workspace, node)).ToList();
            await AttachPdmInfoAsync(api, candidates).ConfigureAwait(false);
            // Rows already in the list join the in-list duplicate check. A new row named like an
            // earlier new row is flagged, and the earlier row keeps its state.
            await FillNameChecksAsync(api, candidates, existing).ConfigureAwait(false);
            // Как и в основном построении: поиск заглушек по обозначению.
            await FillStubMatchesAsync(api, candidates).ConfigureAwait(false);
            // Отмечается всё, кроме связанных вручную.
            foreach (var c in candidates) c.Selected = !c.LinkedWithoutDownload;
            // Unlike BuildAsync, selection here depends on no other flag.
            return candidates;
        }

        /// <summary>
        /// Проверка занятости имён для новых файлов: дубли внутри списка
        /// и одна пачка запросов к PDM.
        /// </summary>
        private static async Task FillNameChecksAsync(ApiClient api,
            List<SaveCandidate> candidates, List<SaveCandidate> alreadyInList)
        {
            // Stubs stay in newOnes. They are left out of the duplicate check below but are still
            // sent to the server, so positions in newOnes match positions in the request.
            var newOnes = candidates.Where(c => c.IsNew && !c.Node.IsVirtual).ToList();
            if (newOnes.Count == 0) return;

            // Дубль в списке — до сервера: две детали с одинаковым именем
            // каждая сошла бы за свободную. Учитываются и строки, уже
            // бывшие в списке.
            var stubs = new HashSet<SaveCandidate>(newOnes.Where(c => c.IsStub));
            var taken = new Dictionary<string, SaveCandidate>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in (alreadyInList ?? new List<SaveCandidate>())
                .Where(c => c.IsNew && !c.Node.IsVirtual && !c.IsStub))
            {
                string k = c.Node.FileName ?? "";
                // The first earlier row with a given name wins. Earlier rows are never flagged
                // themselves.
                if (!taken.ContainsKey(k)) taken[k] = c;
            }
            foreach (var c in newOnes)
            {
                // Заглушки в проверку дублей не входят.
                if (stubs.Contains(c)) continue;
                // A null file name becomes the empty key, so several unnamed rows flag each other.
                // Keys ignore case, so "Part.prt" and "PART.PRT" collide.
                string key = c.Node.FileName ?? "";
                if (taken.ContainsKey(key)) c.DuplicateNameInBatch = true;
                else taken[key] = c;
            }

            try
            {
                var names = newOnes.Select(c => c.Node.FileName).ToList();
                var results = await api.CheckNamesAsync(names).ConfigureAwait(false);
                // Results are matched to rows by position. If the server returns null or fewer
                // entries, the remaining rows keep NameCheck unset.
                for (int i = 0; i < newOnes.Count && results != null && i < results.Count; i++)
                    newOnes[i].NameCheck = results[i];
            }
            catch (Exception ex)
            {
                // Сбой не превращается в «имя свободно» — окно откроется без подсказки.
                Logger.LogException("SavePlanBuilder: проверка занятости имён не удалась (окно откроется без неё)", ex);
            }
        }

        /// <summary>
        /// Full build from the CAD walk. A failure while fetching PDM info propagates to the
        /// caller, while a failed name or stub check only removes that hint.
        /// </summary>
        public static async Task<List<SaveCandidate>> BuildAsync(ApiClient api, LocalWorkspace workspace,
            ICadHost cad, ICadDocument rootDoc)
        {
            var nodes = cad.CollectDependencies(rootDoc);
            var candidates = nodes.Select(node => MakeCandidate(workspace, node)).ToList();

            await AttachPdmInfoAsync(api, candidates).ConfigureAwait(false);
            await FillNameChecksAsync(api, candidates, null).ConfigureAwait(false);
            await FillStubMatchesAsync(api, candidates).ConfigureAwait(false);

            foreach (var c in candidates)
            {
                // The rules apply in this order and the first match wins. A virtual node is never
                // selected, even as root, and a manually linked stub is selected only as root.
                if (c.Node.IsVirtual) { c.Selected = false; continue; }
                if (c.LinkedWithoutDownload)
                {
                    // Связанный вручную документ отмечается только как корень.
                    c.Selected = c.IsRoot;
                    continue;
                }
                if (c.IsStub)
                {
                    // Заглушки отмечаются всегда.
                    c.Selected = true;
                    continue;
                }
                if (c.Node.SelectByDefault)
                {
                    // Отмечается, если не заблокирован другим пользователем.
                    c.Selected = !c.LockedByOther(api.CurrentUserId);
                    continue;
                }
                // IsDirty is nullable; null counts as not dirty.
                c.Selected = c.IsRoot || c.IsNew || c.Node.IsDirty == true;
            }
            return candidates;
        }

        /// <summary>
        /// Поиск заглушек по обозначению: для новых файлов с загруженным
        /// документом одной пачкой проверяет имена, равные их обозначению,
        /// и запоминает найденную заглушку — диалог спросит, заменять ли её.
        /// </summary>
        private static async Task FillStubMatchesAsync(ApiClient api,
            List<SaveCandidate> candidates)
        {
            // Keys ignore case, so candidates whose designations differ only in case share one
            // request entry and one match.
            var byDesignation = new Dictionary<string, List<SaveCandidate>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in candidates)
            {
                if (!c.IsNew || c.IsStub || c.Node.IsVirtual || c.Node.Doc == null
                    || c.ReplacesStub) continue;
                // Example: designation "ABC-01" on "bracket.prt" gives the name "ABC-01.prt",
                // which is then looked up on the server.
                string designation = DesignationOf(c.Node.Doc);
                // Заглушку называют обозначением с расширением файла модели.
                if (!string.IsNullOrEmpty(designation)) designation += System.IO.Path.GetExtension(c.Node.FileName);
                // Обозначение, совпадающее с именем файла, — это сам документ.
                if (string.IsNullOrEmpty(designation)
                    || string.Equals(designation, c.Node.FileName,
                        StringComparison.OrdinalIgnoreCase)) continue;
                List<SaveCandidate> bucket;
                if (!byDesignation.TryGetValue(designation, out bucket))
                {
                    bucket = new List<SaveCandidate>();
                    byDesignation[designation] = bucket;
                }
                bucket.Add(c);
            }
            if (byDesignation.Count == 0) return;

            try
            {
                var names = byDesignation.Keys.ToList();
                var results = await api.CheckNamesAsync(names).ConfigureAwait(false);
                for (int i = 0; i < names.Count && results != null && i < results.Count; i++)
                {
                    var existing = results[i].Existing;
                    // Only an existing stub counts; an ordinary file already holding that name is
                    // not offered for replacement.
                    if (existing == null || !existing.IsStub) continue;
                    foreach (var c in byDesignation[names[i]]) c.StubMatch = existing;
                }
            }
            catch (Exception ex)
            {
                // При сбое окно откроется без предложения замены.
                Logger.LogException("SavePlanBuilder: поиск заглушек по обозначению не удался (окно откроется без него)", ex);
            }
        }

        private static string DesignationOf(ICadDocument doc)
        {
            Dictionary<string, string> props;
            try { props = doc.ReadProperties(); }
            catch (Exception ex)
            {
                Logger.LogException("SavePlanBuilder: свойства документа не прочитаны", ex);
                return null;
            }
            if (props == null || props.Count == 0) return null;
            // Keys are tried in this order and matched ignoring case; the first non-blank value
            // wins and is trimmed. A read failure or an empty property set yields null, which
            // skips the stub search for that document.
            foreach (var key in new[] { "Обозначение", "Designation", "PartNumber", "Number", "Номер" })
            {
                var found = props.Keys.FirstOrDefault(k =>
                    string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (found != null && !string.IsNullOrWhiteSpace(props[found]))
                    return props[found].Trim();
            }
            return null;
        }

        private static SaveCandidate MakeCandidate(LocalWorkspace workspace, DependencyNode node)
        {
            // По пути — быстро и точно; по имени — только если путь не подошёл.
            var m = string.IsNullOrEmpty(node.LocalPath) ? null : workspace.FindByLocalPath(node.LocalPath);
            if (m == null && !string.IsNullOrEmpty(node.FileName))
                m = workspace.FindByFileName(node.FileName);
            // Заглушка и обычный файл — разные объекты с одним именем.
            if (m != null && m.IsStub != node.IsStub) m = null;
            return new SaveCandidate { Node = node, Manifest = m };
        }

        private static async Task AttachPdmInfoAsync(ApiClient api, List<SaveCandidate> candidates)
        {
            // Several candidates can resolve to one manifest, so ids are deduplicated and one
            // response entry is shared by all of them.
            var ids = candidates.Where(c => c.Manifest != null).Select(c => c.Manifest.FileId)
                .Distinct().ToList();
            if (ids.Count == 0) return;

            List<FileBatchInfoDto> infos;
            try { infos = await api.GetFilesBatchInfoAsync(ids).ConfigureAwait(false); }
            catch (ApiException ex)
            {
                // Пробрасываем наружу — решение показать ошибку принимает окно.
                Logger.LogException("SavePlanBuilder: batch-info не удался", ex);
                throw;
            }
            var byId = infos.ToDictionary(i => i.FileId);
            // A candidate whose FileId is absent from the response keeps PdmInfo unset.
            foreach (var c in candidates)
                if (c.Manifest != null && byId.TryGetValue(c.Manifest.FileId, out var info)) c.PdmInfo = info;
        }
    }
}
