/*
 * Rewrites external file references inside open KOMPAS documents to paths supplied by a resolver
 * delegate. It covers assembly components, the source files of drawing association views, and
 * documents attached to a specification. Each public entry point builds a fresh instance with its
 * own resolver and optional callback, then dispatches on the document kind. Assemblies are handled
 * bottom-up: subassembly files whose subtree has something to replace are fixed first, either in
 * an already open document or in one opened invisibly; the host then reloads changed files, and
 * the top level is collected and resolved again before its own components are switched. A
 * case-insensitive set of visited paths, shared for the whole run, keeps any file from being
 * processed twice, and a document is saved only when something in it changed and saving is
 * allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PdmAddin.Core;
using ksHideMessageEnum = Kompas6Constants.ksHideMessageEnum;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// «Лечение» ссылок в открытых в КОМПАСе документах:
    ///   - <c>IPart7.FileName</c> (или <c>ReplaceExternalFilesNames</c> с точным путём)
    ///     выставляет ссылку компоненту сборки;
    ///   - у чертежа переводятся ссылки ассоциативных видов;
    ///   - <c>ReplaceExternalFilesNames</c> переводит внешний документ, подключённый к
    ///     спецификации, на другой файл.
    ///
    /// Подсборки открываются в памяти и исправляются там, потом сборка перечитывает
    /// изменённые файлы (ReloadChangedFiles). Открытый пользователем документ с
    /// несохранёнными изменениями исправляется, но не сохраняется.
    /// </summary>
    internal sealed class KompasReferences
    {
        /// <summary>
        /// Bounds every kind of recursion here: nesting of virtual components in CollectLevel, the
        /// descent in SubtreeNeedsFix, and opening nested subassembly files, which FixAssembly does
        /// only while depth &lt; 32.
        /// </summary>
        private const int MaxDepth = 32;

        /// <summary>
        /// Host used for opening and closing files, reloading changed files, error codes and the
        /// application object for SilentScope.
        /// </summary>
        private readonly KompasCadHost _host;
        /// <summary>
        /// Maps a link to a replacement path or null. Its result is never used directly; it always
        /// goes through ResolveUsable first.
        /// </summary>
        private readonly Func<KompasLink, string> _resolve;
        /// <summary>
        /// May be null (Replace and ReplaceStandard pass null), so every call uses ?.Invoke. It is
        /// called once per reference counted as fixed.
        /// </summary>
        private readonly Action<KompasLink, string> _onReplaced;
        /// <summary>
        /// Filled by each Fix* method with its own document path and by FixFile before opening a
        /// file. Because it lives for one instance, a subassembly used in several places, or one
        /// that refers back to an ancestor, is handled at most once per entry-point call.
        /// </summary>
        private readonly HashSet<string> _visitedFiles = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private, so each instance comes from an entry point and starts with an empty visited
        /// set.
        /// </summary>
        private KompasReferences(KompasCadHost host, Func<KompasLink, string> resolve,
            Action<KompasLink, string> onReplaced)
        {
            _host = host;
            _resolve = resolve;
            _onReplaced = onReplaced;
        }

        // ------------------------------------------------------------------ точки входа

        /// <summary>
        /// Лечение ссылок скачанного документа: <paramref name="doc"/> — сам файл, ссылки
        /// которого чинятся; после исправления документ сохраняется локально.
        /// </summary>
        public static int Heal(KompasCadHost host, KompasAPI7.IKompasDocument doc,
            CadDocKind kind, ICadReferenceHealer healer)
        {
            // The returned count includes references fixed inside subassembly files, not only in
            // doc itself.
            if (doc == null || healer == null) return 0;
            // Standard parts are resolved by their PDM name and all other components by their file
            // name; the callback passes on the link's report name.
            KompasReferences r = new KompasReferences(host,
                link => link.IsStandard
                    ? healer.ResolveStandardPartReplacement(link.PdmName)
                    : healer.ResolveReplacementPath(link.FileName),
                (link, newPath) => healer.OnReferenceReplaced(link.ReportName, newPath));
            // The timing is used only in the log line.
            Stopwatch sw = Stopwatch.StartNew();
            int fixedCount = r.FixDocument(doc, kind, saveAfter: true);
            Logger.Log("KompasReferences: лечение ссылок '" + Path.GetFileName(
                    KompasCadHost.SafePathName(doc))
                + "' — " + $"исправлено {fixedCount}, {sw.ElapsedMilliseconds} мс");
            return fixedCount;
        }

        /// <summary>
        /// Замена ссылок с пути <paramref name="oldPath"/> на <paramref name="newPath"/>;
        /// документ после замены не сохраняется.
        /// </summary>
        public static int Replace(KompasCadHost host, KompasAPI7.IKompasDocument doc,
            CadDocKind kind, string oldPath, string newPath)
        {
            // Nothing to do without a document or both paths; returns 0.
            if (doc == null || string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath))
                return 0;
            // Only links whose raw path matches oldPath under SamePath get newPath; every other
            // link resolves to null and stays as it is.
            KompasReferences r = new KompasReferences(host,
                link => KompasCadHost.SamePath(link.RawPath, oldPath) ? newPath : null,
                null);
            return r.FixDocument(doc, kind, saveAfter: false);
        }

        /// <summary>
        /// <see cref="Replace"/> стандартного изделия: заменяется ссылка компонента-
        /// стандартного изделия, чьё имя (без учёта регистра) равно
        /// <paramref name="standardPartName"/>.
        /// </summary>
        public static int ReplaceStandard(KompasCadHost host, KompasAPI7.IKompasDocument doc,
            string standardPartName, string newPath)
        {
            if (doc == null || string.IsNullOrEmpty(standardPartName)
                || string.IsNullOrEmpty(newPath)) return 0;
            // Matches standard parts only, by PDM name ignoring case; ordinary components with the
            // same name are left alone.
            KompasReferences r = new KompasReferences(host,
                link => link.IsStandard
                        && string.Equals(link.PdmName, standardPartName, StringComparison.OrdinalIgnoreCase)
                    ? newPath : null,
                null);
            // The document is always handled as an assembly, whatever it really is.
            return r.FixDocument(doc, CadDocKind.Assembly, saveAfter: false);
        }

        // ------------------------------------------------------------------ документ целиком

        private int FixDocument(KompasAPI7.IKompasDocument doc, CadDocKind kind, bool saveAfter)
        {
            // Kinds other than the three listed return 0 without touching the document.
            switch (kind)
            {
                case CadDocKind.Assembly:
                    return FixAssembly(doc, saveAfter, depth: 0);
                case CadDocKind.Drawing:
                    return FixDrawing(doc, saveAfter);
                case CadDocKind.Specification:
                    return FixSpecification(doc, saveAfter);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Сборка: состав вместе с содержимым виртуальных компонентов; сначала
        /// исправляются подсборки, в которых реально есть что исправлять, затем сама сборка.
        /// </summary>
        private int FixAssembly(KompasAPI7.IKompasDocument doc, bool saveAfter, int depth)
        {
            // The own path is recorded before any recursion, so a subassembly that refers back to
            // this file is not reopened.
            string docPath = KompasCadHost.SafePathName(doc);
            if (!string.IsNullOrEmpty(docPath)) _visitedFiles.Add(docPath);
            // Without a top part there is no composition to read, so 0 is returned.
            KompasAPI7.IPart7 top = KompasComposition.TopPartOf(doc);
            if (top == null) return 0;

            // The level is flattened: virtual components are walked through and their real
            // children land in the same list as direct ones.
            List<LevelItem> level = new List<LevelItem>();
            CollectLevel(top, level, 0);
            foreach (LevelItem item in level)
                item.NewPath = ResolveUsable(item.Link);

            int fixedHere = 0;
            // Подсборки исправляются в своих файлах, после чего сборка перечитывает
            // изменённые файлы (ReloadChangedFiles).
            if (depth < MaxDepth)
            {
                int inner = 0;
                // Only non-standard, non-virtual components with a .a3d local path are treated as
                // subassembly files.
                foreach (LevelItem item in level.Where(IsSubassemblyFile))
                {
                    // Skips subassemblies with nothing to replace below them, so they are never
                    // opened.
                    if (!SubtreeNeedsFix(item.Part, depth: 1)) continue;
                    // Prefers the replacement path, so the subassembly is fixed in the file it is
                    // about to point to; otherwise it uses the current path on disk, or a file of
                    // the same name in this document's folder.
                    string path = item.NewPath ?? OnDisk(item.Link.RawPath, docPath);
                    // Returns 0 for files already visited, missing on disk or not openable for
                    // writing.
                    inner += FixAssemblyFile(path, depth + 1);
                }
                // Reloading happens only when some subassembly file actually changed.
                if (inner > 0)
                {
                    fixedHere += inner;
                    _host.ReloadChangedFiles();
                    // После перечитывания состав собирается и разрешается заново.
                    level.Clear();
                    CollectLevel(top, level, 0);
                    foreach (LevelItem item in level)
                        item.NewPath = ResolveUsable(item.Link);
                }
            }

            // Counts changes in this document alone; only this count decides whether it is rebuilt
            // and saved, since inner fixes were handled in their own files.
            int docFixed = 0;
            // Components whose FileName did not take the new path get a second try through the
            // document.
            List<LevelItem> failed = new List<LevelItem>();
            foreach (LevelItem item in level)
            {
                // A null NewPath means the resolver gave nothing usable, and the component stays
                // as it is.
                if (item.NewPath == null) continue;
                if (SetComponentFile(item.Part, item.NewPath))
                    Replaced(item, docPath, ref docFixed);
                else
                    failed.Add(item);
            }

            // Если FileName не применился, ссылка (и все одноимённые) переводится через
            // ReplaceExternalFilesNames в документе сборки.
            var byRaw = new Dictionary<string, List<LevelItem>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (LevelItem item in failed)
            {
                // Reads FileName again; if it now matches the target, the component counts as
                // fixed without another attempt.
                if (KompasCadHost.SamePath(SafeFileName(item.Part), item.NewPath))
                    Replaced(item, docPath, ref docFixed); // FileName не применился, но путь уже тот
                else if (!item.Link.IsStandard && !string.IsNullOrEmpty(item.Link.RawPath))
                {
                    // Grouped by raw path, ignoring case, so one ReplaceExternalFilesNames call
                    // covers every component referring to that path.
                    if (!byRaw.TryGetValue(item.Link.RawPath, out var list))
                        byRaw[item.Link.RawPath] = list = new List<LevelItem>();
                    list.Add(item);
                }
                else
                    Logger.Log("KompasReferences: '" + DocName(docPath) + "': "
                        + Describe(item.Link) + " перевести на модель из PDM не удалось — "
                        + "остаётся библиотечным");
            }
            foreach (var entry in byRaw)
            {
                // Items in a group share the raw path, so the first item's file name and target
                // stand for the whole group.
                LevelItem first = entry.Value[0];
                if (!ReplaceInDocument(doc, entry.Key, first.Link.FileName, first.NewPath))
                    continue;
                foreach (LevelItem item in entry.Value)
                {
                    // Only items whose FileName now reads as the target are counted and reported.
                    // A successful call that did not reach an item leaves it uncounted.
                    if (!KompasCadHost.SamePath(SafeFileName(item.Part), item.NewPath)) continue;
                    docFixed++;
                    _onReplaced?.Invoke(item.Link, item.NewPath);
                }
                Logger.Log("KompasReferences: '" + DocName(docPath) + "': '"
                    + first.Link.FileName + "' → '"
                    + Path.GetFileName(first.NewPath)
                    + "' (ReplaceExternalFilesNames)");
            }

            if (docFixed > 0)
            {
                // A failed rebuild is logged and ignored; saving still goes ahead.
                try { (doc as KompasAPI7.IKompasDocument3D)?.RebuildDocument(); }
                catch (Exception ex)
                {
                    Logger.LogException("KompasReferences: пересчёт сборки не удался (не критично)",
                        ex);
                }
                // saveAfter is false for Replace and ReplaceStandard, and for subassembly files
                // that were open with unsaved changes.
                if (saveAfter) SaveLocal(doc, docPath);
            }
            // Example: two references fixed inside subassembly files plus three here returns 5.
            return fixedHere + docFixed;
        }

        /// <summary>
        /// Increments the caller's counter through ref, reports the link to the callback and logs
        /// it.
        /// </summary>
        private void Replaced(LevelItem item, string docPath, ref int fixedHere)
        {
            fixedHere++;
            _onReplaced?.Invoke(item.Link, item.NewPath);
            Logger.Log("KompasReferences: '" + DocName(docPath) + "': " + Describe(item.Link)
                + " → '" + Path.GetFileName(item.NewPath) + "'");
        }

        // ------------------------------------------------------------------ состав и рекурсия

        private static void CollectLevel(KompasAPI7.IPart7 owner, List<LevelItem> level,
            int localDepth)
        {
            // localDepth counts only nesting through virtual components.
            if (localDepth > MaxDepth) return;
            foreach (KompasAPI7.IPart7 child in Children(owner))
            {
                ComponentInfo info = ComponentInfo.Read(child);
                if (info == null) continue;
                // Virtual components themselves are never added; only their real descendants are.
                if (info.IsVirtual) CollectLevel(child, level, localDepth + 1);
                else level.Add(new LevelItem { Part = child, Info = info, Link = LinkOf(info) });
            }
        }

        /// <summary>Есть ли ниже этого уровня компонент со ссылкой, которую нужно
        /// заменить? — иначе открывать подсборку в памяти незачем.</summary>
        private bool SubtreeNeedsFix(KompasAPI7.IPart7 owner, int depth)
        {
            // Stops at the first component needing a change. The check calls the resolver through
            // ResolveUsable, which may log missing target files along the way.
            if (depth > MaxDepth) return false;
            foreach (KompasAPI7.IPart7 child in Children(owner))
            {
                ComponentInfo info = ComponentInfo.Read(child);
                if (info == null) continue;
                if (!info.IsVirtual && ResolveUsable(LinkOf(info)) != null) return true;
                // Descends into virtual components and into non-standard .a3d components, reading
                // their composition through the component object.
                if (info.IsVirtual || (!info.IsStandard && IsAssemblyPath(info.LocalPath)))
                    if (SubtreeNeedsFix(child, depth + 1)) return true;
            }
            return false;
        }

        /// <summary>
        /// Исправление файла подсборки. Уже обработанный файл повторно не трогается.
        /// </summary>
        private int FixAssemblyFile(string path, int depth)
        {
            // Forwards to FixFile with the assembly kind, so the visited, existence and
            // open-document rules apply.
            return FixFile(path, CadDocKind.Assembly, depth);
        }

        private int FixFile(string path, CadDocKind kind, int depth)
        {
            // The path is marked visited before the existence check, so a missing file is logged
            // only once per run.
            if (string.IsNullOrEmpty(path)) return 0;
            if (!_visitedFiles.Add(path)) return 0;
            if (!File.Exists(path))
            {
                Logger.Log($"KompasReferences: файла '{path}' нет на диске — его ссылки не исправлены");
                return 0;
            }

            // A document already open in KOMPAS is reused; only a result that is a
            // KompasCadDocument counts as open.
            KompasAPI7.IKompasDocument doc = _host.FindOpenDocument(path)
                is KompasCadDocument c ? c.Document : null;
            bool invisible = false;
            bool canSave = true;
            if (doc != null)
            {
                bool changed = false;
                // If Changed cannot be read, the document is treated as unchanged and may be
                // saved.
                try { changed = doc.Changed; } catch { /* нет доступа — не мешает правке */ }
                if (changed)
                {
                    // Fixing still goes ahead in memory, and any nested subassemblies it opens
                    // follow their own save rules.
                    canSave = false;
                    Logger.Log($"KompasReferences: '{Path.GetFileName(path)}' открыт с несохранёнными "
                        + "изменениями — исправляю в нём, но НЕ сохраняю");
                }
            }
            else
            {
                // Not open yet: opened invisibly for editing, and closed again in the finally
                // block even if fixing throws.
                doc = _host.OpenInvisibleForEdit(path);
                if (doc == null)
                {
                    Logger.Log($"KompasReferences: '{path}' открыть на запись не удалось — "
                        + "его ссылки не исправлены");
                    return 0;
                }
                invisible = true;
            }

            try
            {
                // Any kind other than Drawing is handled as an assembly, passing the nesting depth
                // on.
                return kind == CadDocKind.Drawing
                    ? FixDrawing(doc, canSave)
                    : FixAssembly(doc, canSave, depth);
            }
            finally
            {
                if (invisible) _host.CloseNative(doc);
            }
        }

        /// <summary>
        /// Success is judged by reading FileName back and comparing it with SamePath, not by what
        /// Update returns; Update's result only goes into the log.
        /// </summary>
        private bool SetComponentFile(KompasAPI7.IPart7 part, string newPath)
        {
            string before = SafeFileName(part);
            bool updated = false;
            // The write runs inside a SilentScope with ksHideMessageYes, and the scope is left
            // before FileName is checked.
            using (new SilentScope(_host.App, ksHideMessageEnum.ksHideMessageYes))
            {
                try
                {
                    // Clears the host error first, so the KompasError logged on failure belongs to
                    // this write.
                    _host.ClearError();
                    part.FileName = newPath;
                    updated = part.Update();
                }
                catch (Exception ex)
                {
                    Logger.LogException($"KompasReferences: IPart7.FileName '{before}' → '{newPath}' не записан", ex);
                }
            }
            string after = SafeFileName(part);
            bool ok = KompasCadHost.SamePath(after, newPath);
            if (!ok)
                Logger.Log($"KompasReferences: компонент '{before}' не переведён на '{newPath}' "
                    + $"(Update={updated}, FileName после записи '{after}', "
                    + $"KompasError {_host.LastErrorCode(0)}: {_host.LastErrorText()})");
            return ok;
        }

        private static bool IsSubassemblyFile(LevelItem item)
        {
            // Decided only by the .a3d extension of the local path, ignoring standard and virtual
            // components.
            return !item.Info.IsStandard && !item.Info.IsVirtual && IsAssemblyPath(item.Info.LocalPath);
        }

        // ------------------------------------------------------------------ чертёж

        private int FixDrawing(KompasAPI7.IKompasDocument doc, bool saveAfter)
        {
            string docPath = KompasCadHost.SafePathName(doc);
            // Records the drawing as visited, so FixFile will not open it again during the same
            // run.
            if (!string.IsNullOrEmpty(docPath)) _visitedFiles.Add(docPath);
            KompasAPI7.IViews views;
            try
            {
                // Documents that are not 2D, or have no views manager, give null views and return
                // 0.
                views = (doc as KompasAPI7.IKompasDocument2D)?.ViewsAndLayersManager?.Views;
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasReferences: виды чертежа не прочитаны", ex);
                return 0;
            }
            if (views == null) return 0;

            // Группы «ссылка → виды»: замена выполняется после перебора всех видов,
            // одна на каждую ссылку.
            var groups = new Dictionary<string, (string NewPath, KompasLink Link,
                List<KompasAPI7.IAssociationView> Views)>(StringComparer.OrdinalIgnoreCase);
            // The enumerator is driven by hand so it can be disposed in the finally block.
            IEnumerator e = views.GetEnumerator();
            try
            {
                while (e.MoveNext())
                {
                    if (!(e.Current is KompasAPI7.IAssociationView view)) continue;
                    string src = null;
                    try { src = view.SourceFileName; }
                    catch (Exception ex) { Logger.LogException("KompasReferences: ссылка вида не прочитана", ex); }
                    // Only views whose source is a PDM file per IsPdmFile are considered; empty or
                    // unreadable sources are skipped.
                    if (string.IsNullOrWhiteSpace(src) || !KompasComposition.IsPdmFile(src)) continue;
                    // Later views with the same source string (ignoring case) join the existing
                    // group, with no second resolve.
                    if (groups.TryGetValue(src, out var g))
                    {
                        g.Views.Add(view);
                        continue;
                    }
                    KompasLink link = PlainLink(src);
                    string newPath = ResolveUsable(link);
                    // A source that resolves to nothing is not stored, so each later view with
                    // that source is resolved again.
                    if (newPath != null) groups[src] = (newPath, link,
                        new List<KompasAPI7.IAssociationView> { view });
                }
            }
            finally { (e as IDisposable)?.Dispose(); }

            int fixedCount = 0;
            foreach (var entry in groups)
            {
                (string newPath, KompasLink link, List<KompasAPI7.IAssociationView> viewsOfFile) =
                    entry.Value;
                // Сначала одна замена внешней ссылки на весь чертёж; если она не сработала,
                // виды переводятся по одному через SourceFileName.
                bool ok = ReplaceInDocument(doc, entry.Key, link.FileName, newPath);
                // Even after ReplaceInDocument reports success, the views are checked; any
                // mismatch falls back to writing SourceFileName per view.
                if (!ok || !AllViewsPointTo(viewsOfFile, newPath))
                {
                    using (new SilentScope(_host.App, ksHideMessageEnum.ksHideMessageYes))
                    {
                        foreach (KompasAPI7.IAssociationView view in viewsOfFile)
                        {
                            try
                            {
                                // Views already pointing at the target are left alone, so a partly
                                // successful document-level swap is not redone.
                                if (KompasCadHost.SamePath(view.SourceFileName, newPath))
                                    continue;
                                view.SourceFileName = newPath;
                                view.Update();
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException("KompasReferences: SourceFileName вида не записан", ex);
                            }
                        }
                    }
                    // The final verdict is the re-check of all views in the group, whatever the
                    // individual writes reported.
                    ok = AllViewsPointTo(viewsOfFile, newPath);
                }
                if (!ok)
                {
                    Logger.Log($"KompasReferences: чертёж '{DocName(docPath)}': ссылку '{entry.Key}' "
                        + $"перевести на '{newPath}' не удалось");
                    continue;
                }
                // Counts references, not views: one source shared by three views adds 1.
                fixedCount++;
                _onReplaced?.Invoke(link, newPath);
                Logger.Log($"KompasReferences: чертёж '{DocName(docPath)}': '{link.FileName}' → "
                    + $"'{Path.GetFileName(newPath)}' (видов: {viewsOfFile.Count})");
            }
            // Saved only when at least one reference changed and saving is allowed.
            if (fixedCount > 0 & saveAfter) SaveLocal(doc, docPath);
            return fixedCount;
        }

        private static bool AllViewsPointTo(List<KompasAPI7.IAssociationView> views, string newPath)
        {
            foreach (var view in views)
            {
                string src = null;
                // A view whose source cannot be read counts as not pointing at the target, making
                // the whole group fail.
                try { src = view.SourceFileName; } catch { /* вид не отвечает — считаем не наш */ }
                if (!KompasCadHost.SamePath(src, newPath)) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------ спецификация

        private int FixSpecification(KompasAPI7.IKompasDocument doc, bool saveAfter)
        {
            string docPath = KompasCadHost.SafePathName(doc);
            // Records the specification as visited, so FixFile will not open it again during the
            // same run.
            if (!string.IsNullOrEmpty(docPath)) _visitedFiles.Add(docPath);
            var replacements = new Dictionary<string, (string NewPath, KompasLink Link)>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string name in AttachedNames(doc))
            {
                // Duplicate attached names are resolved once; names that are not PDM files are
                // skipped.
                if (replacements.ContainsKey(name) || !KompasComposition.IsPdmFile(name)) continue;
                KompasLink link = PlainLink(name);
                string newPath = ResolveUsable(link);
                if (newPath != null) replacements[name] = (newPath, link);
            }

            int fixedCount = 0;
            foreach (var pair in replacements)
            {
                var (newPath, link) = pair.Value;
                // The attached list is read again after each call. For example, with an old name
                // of part.a3d and a target of new.a3d, the change counts only if new.a3d is now
                // attached and part.a3d no longer is.
                bool ok = ReplaceInDocument(doc, pair.Key, link.FileName, newPath);
                List<string> attached = AttachedNames(doc);
                bool applied = ok && attached.Any(n => KompasCadHost.SamePath(n, newPath))
                    && !attached.Any(n => KompasCadHost.SamePath(n, pair.Key));
                if (!applied)
                {
                    Logger.Log($"KompasReferences: спецификация '{DocName(docPath)}': подключённый документ "
                        + $"'{pair.Key}' перевести на '{newPath}' не удалось (ReplaceExternalFilesNames={ok})");
                    continue;
                }
                fixedCount++;
                _onReplaced?.Invoke(link, newPath);
                Logger.Log($"KompasReferences: спецификация '{DocName(docPath)}': '{link.FileName}' → "
                    + $"'{Path.GetFileName(newPath)}'");
            }
            if (fixedCount > 0 & saveAfter) SaveLocal(doc, docPath);
            return fixedCount;
        }

        /// <summary>
        /// Collects the trimmed names of attached documents; non-specification documents give an
        /// empty list.
        /// </summary>
        private static List<string> AttachedNames(KompasAPI7.IKompasDocument doc)
        {
            List<string> names = new List<string>();
            try
            {
                KompasAPI7.IAttachedDocuments docs =
                    (doc as KompasAPI7.ISpecificationDocument)?.AttachedDocuments;
                if (docs == null) return names;
                foreach (object item in docs)
                {
                    string n = null;
                    // An unreadable entry is skipped, and the rest of the list is still collected.
                    try { n = (item as KompasAPI7.IAttachedDocument)?.Name; }
                    catch { }
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n.Trim());
                }
            }
            catch (Exception ex)
            {
                // On failure the names gathered so far are returned, possibly none.
                Logger.LogException("KompasReferences: подключённые документы спецификации не прочитаны", ex);
            }
            return names;
        }

        // ------------------------------------------------------------------ замена в документе

        /// <summary>
        /// Замена внешней ссылки в открытом документе: сначала по переданному пути,
        /// затем по путям из <c>ExternalFilesNames</c> с тем же именем файла.
        /// </summary>
        private bool ReplaceInDocument(KompasAPI7.IKompasDocument doc, string rawPath,
            string fileName, string newPath)
        {
            // Needs the IKompasDocument1 interface; without it nothing is tried and false is
            // returned.
            if (!(doc is KompasAPI7.IKompasDocument1 kompas1)) return false;
            // The exact path goes first; other external references with the same file name,
            // ignoring case, are added after it.
            List<string> candidates = new List<string> { rawPath };
            try
            {
                var names = kompas1.get_ExternalFilesNames(false) as Array;
                if (names != null)
                    foreach (object o in names)
                    {
                        string n = o as string;
                        if (string.IsNullOrEmpty(n) || candidates.Contains(n, StringComparer.OrdinalIgnoreCase))
                            continue;
                        // Example: for fileName bolt.m3d, both dirA\bolt.m3d and dirB\bolt.m3d
                        // become candidates, even though they differ only in folder.
                        if (string.Equals(SafeGetFileName(n), fileName, StringComparison.OrdinalIgnoreCase))
                            candidates.Add(n);
                    }
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasReferences: внешние ссылки документа не прочитаны", ex);
            }

            using (new SilentScope(_host.App, ksHideMessageEnum.ksHideMessageYes))
            {
                foreach (string old in candidates)
                {
                    try
                    {
                        _host.ClearError();
                        // The first candidate the call accepts ends the search, and the remaining
                        // ones are not tried. An exception moves on to the next candidate.
                        if (kompas1.ReplaceExternalFilesNames(false, old, newPath)) return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"KompasReferences: ReplaceExternalFilesNames '{old}' → '{newPath}'",
                            ex);
                    }
                }
            }
            // Reached only when every candidate was rejected or threw.
            Logger.Log($"KompasReferences: ReplaceExternalFilesNames не заменил '{fileName}' "
                + $"(KompasError {_host.LastErrorCode(0)}: {_host.LastErrorText()})");
            return false;
        }

        // ------------------------------------------------------------------ сохранение

        /// <summary>
        /// Локальное сохранение документа через <see cref="KompasCadDocument.Save"/>;
        /// в PDM документ не выгружается.
        /// </summary>
        private void SaveLocal(KompasAPI7.IKompasDocument doc, string docPath)
        {
            // A document without a path is never saved.
            if (string.IsNullOrEmpty(docPath)) return;
            KompasCadDocument cad = new KompasCadDocument(_host, doc);
            // The code from a failed save goes into the log, and the fix stays only in memory.
            if (cad.Save(out int code))
            {
                Logger.Log($"KompasReferences: '{DocName(docPath)}' сохранён локально (в PDM НЕ выгружен)");
                return;
            }
            Logger.Log($"KompasReferences: '{DocName(docPath)}' после исправления ссылок не сохранён "
                + $"(код {code}) — исправление осталось в памяти");
        }

        // ------------------------------------------------------------------ общее

        private string ResolveUsable(KompasLink link)
        {
            // Every rule gives null meaning leave as is: the resolver throws, returns empty,
            // returns the current path under SamePath, or names a file missing on disk.
            string newPath;
            try
            {
                newPath = _resolve(link);
            }
            catch (Exception ex)
            {
                Logger.LogException($"KompasReferences: не удалось решить судьбу ссылки '{link.RawPath}'", ex);
                return null;
            }
            if (string.IsNullOrEmpty(newPath)) return null;
            if (KompasCadHost.SamePath(link.RawPath, newPath)) return null;
            if (!File.Exists(newPath))
            {
                Logger.Log($"KompasReferences: целевого файла '{newPath}' нет на диске — "
                    + $"'{link.RawPath}' не трогаю");
                return null;
            }
            return newPath;
        }

        /// <summary>
        /// A link for a real component, carrying its standard flag and PDM name.
        /// </summary>
        private static KompasLink LinkOf(ComponentInfo info) => new KompasLink
        {
            RawPath = info.RawPath,
            FileName = SafeGetFileName(info.RawPath),
            IsStandard = info.IsStandard,
            PdmName = info.PdmName
        };

        /// <summary>
        /// A link for a bare path from a view or specification: the PDM name is the file name and
        /// IsStandard stays false.
        /// </summary>
        private static KompasLink PlainLink(string raw)
        {
            string name = SafeGetFileName(raw);
            return new KompasLink { RawPath = raw, FileName = name, PdmName = name };
        }

        /// <summary>Снимок коллекции <c>IPart7.Parts</c>.</summary>
        private static IEnumerable<KompasAPI7.IPart7> Children(KompasAPI7.IPart7 owner)
        {
            KompasAPI7.IParts7 parts;
            // An error reading Parts is logged and the sequence is simply empty.
            try { parts = owner?.Parts; }
            catch (Exception ex)
            {
                Logger.LogException("KompasReferences: состав уровня не прочитан", ex);
                yield break;
            }
            if (parts == null) yield break;
            // The whole collection is copied before the first yield, so callers iterate over a
            // fixed list.
            var snapshot = new List<KompasAPI7.IPart7>();
            foreach (object o in parts)
                if (o is KompasAPI7.IPart7 p) snapshot.Add(p);
            foreach (KompasAPI7.IPart7 p in snapshot) yield return p;
        }

        /// <summary>Путь из состава, если файл существует; иначе файл с тем же именем
        /// в папке документа, если он есть.</summary>
        private static string OnDisk(string raw, string docPath)
        {
            // Example: if the raw path is missing but a file of the same name exists in the
            // document's folder, that file is used. If neither exists, raw is returned and FixFile
            // logs it as missing.
            if (string.IsNullOrEmpty(raw)) return null;
            if (File.Exists(raw)) return raw;
            try
            {
                string dir = Path.GetDirectoryName(docPath ?? "");
                // With no document folder, raw is returned unchanged.
                if (string.IsNullOrEmpty(dir)) return raw;
                string candidate = Path.Combine(dir, Path.GetFileName(raw));
                return File.Exists(candidate) ? candidate : raw;
            }
            catch (ArgumentException)
            {
                return raw;
            }
        }

        private static bool IsAssemblyPath(string path)
            => string.Equals(SafeExtension(path), ".a3d", StringComparison.OrdinalIgnoreCase);

        private static string SafeFileName(KompasAPI7.IPart7 part)
        {
            // Any error reading the component's FileName gives null, which never matches a target
            // under SamePath.
            try { return part?.FileName; }
            catch { return null; }
        }

        private static string SafeGetFileName(string path)
        {
            // A path that cannot be parsed is returned as it is instead of throwing.
            try { return Path.GetFileName(path ?? ""); }
            catch (ArgumentException) { return path; }
        }

        private static string SafeExtension(string path)
        {
            // A path that cannot be parsed gives an empty extension.
            try { return Path.GetExtension(path ?? ""); }
            catch (ArgumentException) { return ""; }
        }

        private static string DocName(string docPath) => SafeGetFileName(docPath);

        private static string Describe(KompasLink link)
            => link.IsStandard
                ? "стандартное изделие «" + link.PdmName + "» ('" + link.FileName + "')"
                : "'" + link.FileName + "'";

        /// <summary>
        /// One real component of a flattened level with its link. NewPath is the usable
        /// replacement, or null to leave the component alone.
        /// </summary>
        private sealed class LevelItem
        {
            public KompasAPI7.IPart7 Part;
            public ComponentInfo Info;
            public KompasLink Link;
            public string NewPath;
        }
    }
}
