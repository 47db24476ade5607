/*
 * Adapts one SolidWorks model document to the add-in's ICadDocument contract. Simple properties
 * read the native document inside try/catch and fall back to null, false or Other, while saving,
 * property writing, reference listing and export go to SolidWorks calls or helper classes. Two
 * repair paths change references in place: ReplaceReference walks an assembly tree and replaces
 * every unsuppressed component whose path matches, and HealStaleReferences asks an
 * ICadReferenceHealer for a replacement file per referenced file name and swaps assembly
 * components or drawing view models. Both paths use ReplaceOneComponent and ResolvedComponentPath,
 * and healing saves each changed file locally to its own path. Equality is identity of the wrapped
 * COM document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    /// <summary>
    /// Обёртка документа SolidWorks (<see cref="IModelDoc2"/>) для <see cref="ICadDocument"/>:
    /// сохранение, свойства, ссылки на другие файлы и их починка.
    /// </summary>
    internal sealed class SwCadDocument : ICadDocument
    {
        /// <summary>
        /// Used only by ToString, as the last fallback when the document has neither a path nor a
        /// title.
        /// </summary>
        private readonly SwCadHost _host;
        /// <summary>
        /// Application object, needed for derivative export and for reading configuration names of
        /// a file that is not open as this document.
        /// </summary>
        private readonly ISldWorks _swApp;
        private readonly IModelDoc2 _doc;

        public SwCadDocument(SwCadHost host, ISldWorks swApp, IModelDoc2 doc)
        {
            _host = host;
            _swApp = swApp;
            // Every other member dereferences _doc without a null check, so a null document is
            // rejected here.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Exposes the wrapped COM object untyped to callers that work against the ICadDocument
        /// interface.
        /// </summary>
        public object Native => _doc;

        /// <summary>Исходный документ SolidWorks.</summary>
        internal IModelDoc2 Model => _doc;

        public string Path
        {
            // A COM failure turns into null rather than an exception, which lets ToString fall
            // through to Title.
            get { try { return _doc.GetPathName(); } catch { return null; } }
        }

        public string Title
        {
            get { try { return _doc.GetTitle(); } catch { return null; } }
        }

        public CadDocKind Kind
        {
            get
            {
                try
                {
                    // This is IModelDoc2's own GetType method, which returns the SolidWorks
                    // document type as an integer, not Object.GetType; the cast maps that integer
                    // onto swDocumentTypes_e.
                    switch ((swDocumentTypes_e)_doc.GetType())
                    {
                        case swDocumentTypes_e.swDocASSEMBLY:
                            return CadDocKind.Assembly;
                        case swDocumentTypes_e.swDocDRAWING:
                            return CadDocKind.Drawing;
                        case swDocumentTypes_e.swDocPART:
                            return CadDocKind.Part;
                    }
                }
                catch (Exception ex) { Logger.LogException("SwCadDocument: не удалось определить тип документа", ex); }
                // Reached both for document types not listed above and after a logged exception.
                return CadDocKind.Other;
            }
        }

        public bool IsDirty
        {
            // GetSaveFlag reports unsaved changes; if the call fails, the document is reported as
            // clean.
            get { try { return _doc.GetSaveFlag(); } catch { return false; } }
        }

        public bool IsVisible
        {
            get { try { return _doc.Visible; } catch { return false; } }
        }

        public bool Save(out int errorCode)
        {
            int err = 0, warn = 0;
            // swSaveAsOptions_Silent
            bool ok = _doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn);
            errorCode = err;
            return ok;
        }

        public bool SaveAs(string path, out int errorCode)
        {
            int err = 0, warn = 0;
            // currentVersion = 0, swSaveAsOptions_Silent = 1
            bool ok = _doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref err, ref warn);
            errorCode = err;
            return ok;
        }

        public void Rebuild()
        {
            // A failed rebuild is logged and swallowed, so HealDrawing can call this before saving
            // without being interrupted.
            try { _doc.ForceRebuild3(false); }
            catch (Exception ex) { Logger.LogException("SwCadDocument.Rebuild не удался (не критично)", ex); }
        }

        public Dictionary<string, string> ReadProperties()
        {
            return CustomPropertyHelper.ReadProperties(_doc, "");
        }

        public bool WriteProperties(IDictionary<string, string> values)
        {
            // Only parts and assemblies accept properties here; a drawing or an unknown type
            // returns false before any write.
            var kind = Kind;
            if (kind != CadDocKind.Part && kind != CadDocKind.Assembly) return false;
            // A null or empty dictionary counts as success and touches nothing.
            if (values == null || values.Count == 0) return true;

            bool allWritten = true;
            foreach (var kv in values)
            {
                // Keys are mapped to their canonical PDM name; a key with no canonical form is
                // ignored and does not affect the result.
                string canonical = PdmPropertyNames.CanonicalOf(kv.Key);
                if (canonical == null) continue; // не из реестра PDM — пропускаем
                // A null value is written as an empty string; a failed write does not stop the
                // loop, it only makes the final result false.
                if (!CustomPropertyHelper.SetGroupProperty(_doc, canonical, kv.Value ?? ""))
                    allWritten = false;
            }

            return allWritten;
        }

        public bool EnsureDesignationProperties(string defaultDesignation)
        {
            var kind = Kind;
            if (kind != CadDocKind.Part && kind != CadDocKind.Assembly) return false;
            bool changed = false;
            // Case duplicates of each canonical property are merged before the two required
            // properties are checked, so the check sees the merged set; the result is true if any
            // step changed the document.
            foreach (string canonical in PdmPropertyNames.All)
                changed |= CustomPropertyHelper.MergeCaseDuplicates(_doc, canonical);
            changed |= CustomPropertyHelper.AddIfMissing(_doc, "Обозначение", defaultDesignation ?? "");
            changed |= CustomPropertyHelper.AddIfMissing(_doc, "Наименование", "");
            return changed;
        }

        public List<CadReference> GetDirectReferences()
        {
            // Assemblies list their direct components and drawings list the models their views
            // reference; parts and other types have no references and get an empty list.
            switch (Kind)
            {
                case CadDocKind.Assembly:
                    return BomExtractor.GetDirectComponents(_doc);
                case CadDocKind.Drawing:
                    return DrawingExtractor.GetReferencedModelFileNames(_doc)
                        .Select(n => new CadReference { FileName = n, Quantity = 1 }).ToList();
                default:
                    return new List<CadReference>();
            }
        }

        public List<ExportedDerivative> ExportDerivatives(string pdmName, string tempDir,
            DerivativeOptions options, List<string> notes)
        {
            return DerivativeExporter.Export(_swApp, _doc, pdmName, tempDir, options, notes);
        }

        public int ReplaceReference(string oldPath, string newPath)
        {
            // A fresh visited set per call, compared without case, so every call walks the whole
            // tree again.
            return ReplaceComponentPath(_doc, oldPath, newPath,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        public int ReplaceStandardPart(string standardPartName, string newPath)
        {
            return 0;
        }

        /// <summary>
        /// Заменяет в сборке <paramref name="modelDoc"/> все непогашенные компоненты с путём
        /// <paramref name="oldPath"/> на <paramref name="newPath"/> и рекурсивно обходит подсборки;
        /// <paramref name="visited"/> защищает от повторного обхода. Возвращает число замен.
        /// </summary>
        private static int ReplaceComponentPath(IModelDoc2 modelDoc, string oldPath,
            string newPath, HashSet<string> visited)
        {
            // Anything that is not an assembly has no components to replace.
            var asm = modelDoc as AssemblyDoc;
            if (asm == null) return 0;

            string docPath = null;
            try { docPath = modelDoc.GetPathName(); } catch (Exception ex) { Logger.LogException("ReplaceComponentPath: GetPathName не удался", ex); }
            // An assembly whose path was already walked is skipped, which stops cycles and
            // repeated visits to a subassembly used several times; an assembly without a path is
            // never recorded and so is never skipped.
            if (!string.IsNullOrEmpty(docPath) && !visited.Add(docPath)) return 0;

            var selMgr = modelDoc.SelectionManager as SelectionMgr;
            int replaced = 0;

            // Each pass replaces at most one component and then reads the component list again,
            // because the replacement changes the assembly; the loop ends on the first pass that
            // finds no match, and the cap of 200 passes limits replacements at this level to 200.
            const int maxPasses = 200;
            for (int pass = 0; pass < maxPasses; pass++)
            {
                // The argument true asks for top-level components only; deeper levels are handled
                // by the recursion below.
                object[] comps = asm.GetComponents(true) as object[];
                if (comps == null) break;

                bool replacedThisPass = false;
                foreach (var obj in comps)
                {
                    var comp = obj as Component2;
                    if (comp == null || IsSuppressedSafe(comp)) continue;

                    string compPath = ResolvedComponentPath(comp);
                    if (string.IsNullOrEmpty(compPath)) continue;
                    if (!string.Equals(compPath, oldPath, StringComparison.OrdinalIgnoreCase)) continue;

                    // Paths are compared without case; a component whose path cannot be read even
                    // after resolving is skipped.
                    if (!ReplaceOneComponent(asm, selMgr, comp, newPath, compPath))
                    {
                        Logger.Log($"ReplaceComponentPath: '{compPath}' -> '{newPath}' не удалась " +
                                   "(ReplaceComponents2 вернул false)");
                        // One failed replacement ends the whole call at once, including the walk
                        // into subassemblies, and returns the count reached so far.
                        return replaced;
                    }

                    replaced++;
                    replacedThisPass = true;
                    // Leaves the foreach immediately, since the array read at the start of this
                    // pass no longer matches the assembly.
                    break;
                }

                if (!replacedThisPass) break;
            }

            // The list is read again after all replacements, so components that now point to
            // newPath are also walked if newPath is an assembly.
            var all = asm.GetComponents(true) as object[];
            if (all == null) return replaced;

            foreach (var obj in all)
            {
                var c = obj as Component2;
                if (c == null || IsSuppressedSafe(c)) continue;

                IModelDoc2 sub = null;
                try { sub = c.GetModelDoc2() as IModelDoc2; } catch (Exception ex) { Logger.LogException("ReplaceComponentPath: GetModelDoc2 не удался", ex); }
                // Only subassemblies are walked; replacements counted there are added to this
                // level's total.
                if (sub is AssemblyDoc)
                    replaced += ReplaceComponentPath(sub, oldPath, newPath, visited);
            }

            return replaced;
        }

        /// <summary>
        /// Заменяет один компонент: выделяет его и вызывает <see cref="AssemblyDoc.ReplaceComponents2"/>
        /// с его текущей конфигурацией.
        /// </summary>
        private static bool ReplaceOneComponent(AssemblyDoc asm, SelectionMgr selMgr,
            Component2 comp, string newPath, string logPath)
        {
            try
            {
                // Suspending the selection list gives a temporary list holding only this
                // component, which ReplaceComponents2 acts on; the finally block restores the
                // previous selection even when the call throws.
                selMgr.SuspendSelectionList();
                selMgr.AddSelectionListObject(comp, null);

                // Replaces only the selected instance (the third argument is false), keeps the
                // component's current configuration name and asks to reattach mates (the last
                // argument is true).
                return asm.ReplaceComponents2(
                    newPath,
                    comp.ReferencedConfiguration,
                    false,
                    0,
                    true);
            }
            catch (Exception ex)
            {
                // An exception is logged and reported as an ordinary failure, so callers handle
                // both cases through one false result.
                Logger.LogException($"ReplaceComponents2 упал для '{logPath}'", ex);
                return false;
            }
            finally
            {
                selMgr.ResumeSelectionList();
            }
        }

        private static bool IsSuppressedSafe(Component2 comp)
        {
            // If the state cannot be read, the component is treated as suppressed, so every caller
            // skips it.
            try { return comp.IsSuppressed(); }
            catch { return true; }
        }

        /// <summary>
        /// Путь файла компонента. Если путь пуст, компонент переводится в полностью
        /// разрешённое состояние и путь читается повторно; при неудаче — null.
        /// </summary>
        private static string ResolvedComponentPath(Component2 comp)
        {
            string first = null;
            try { first = comp.GetPathName(); } catch (Exception ex) { Logger.LogException("ResolvedComponentPath: GetPathName не удался", ex); }
            // A path read on the first try is returned without changing the component.
            if (!string.IsNullOrEmpty(first))
                return first;

            // Suppressed components are not resolved, so their state is left alone.
            if (IsSuppressedSafe(comp))
                return null;

            // This changes the component's state in the assembly, and the change stays after the
            // method returns; a failure here is logged and the path is read once more anyway.
            try { comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentFullyResolved); }
            catch (Exception ex) { Logger.LogException("ResolvedComponentPath: SetSuppression2 не удался", ex); }
            try { return comp.GetPathName(); }
            catch { return null; }
        }

        /// <summary>
        /// Чинит устаревшие ссылки: для чертежа — через <see cref="HealDrawing"/>,
        /// для сборки — через <see cref="HealAssemblyLevel"/>. Для прочих документов возвращает 0.
        /// </summary>
        public int HealStaleReferences(ICadReferenceHealer healer)
        {
            // Without a healer there is nothing to ask, so nothing is repaired.
            if (healer == null) return 0;

            // The choice uses the COM type of the document, not Kind; a part or other document
            // returns 0.
            if (_doc is DrawingDoc)
                return HealDrawing(healer);

            if (_doc is AssemblyDoc)
                return HealAssemblyLevel(_doc, healer);

            return 0;
        }

        /// <summary>
        /// Обходит компоненты сборки <paramref name="modelDoc"/>, для каждого спрашивает замену у
        /// <see cref="ICadReferenceHealer.ResolveReplacementPath"/> и заменяет компонент; компоненты без
        /// замены обходятся рекурсивно. При наличии починок файл сохраняется локально по тому же пути.
        /// </summary>
        private int HealAssemblyLevel(IModelDoc2 modelDoc, ICadReferenceHealer healer)
        {
            var asm = modelDoc as AssemblyDoc;
            if (asm == null) return 0;

            // The component array is read once and not refreshed after replacements, unlike
            // ReplaceComponentPath.
            object[] comps = asm.GetComponents(true) as object[];
            if (comps == null) return 0;

            var selMgr = modelDoc.SelectionManager as SelectionMgr;
            var repaired = new List<string>();
            int healed = 0;
            int dead = 0;

            foreach (var obj in comps)
            {
                var comp = obj as Component2;
                if (comp == null) continue;
                // Suppressed components are skipped and only counted for the log line after the
                // loop.
                if (IsSuppressedSafe(comp)) { dead++; continue; }

                string child = ResolvedComponentPath(comp);
                if (string.IsNullOrEmpty(child)) continue;

                // The healer is asked by file name only, so two references with the same name in
                // different folders get the same answer.
                string childFileName = System.IO.Path.GetFileName(child);

                string replacement = healer.ResolveReplacementPath(childFileName);
                if (replacement != null)
                {
                    // A replacement the healer names but the disk does not have is skipped with a
                    // log line, and the component is neither replaced nor walked into.
                    if (!System.IO.File.Exists(replacement))
                    {
                        Logger.Log("HealAssemblyLevel: целевой файл " + replacement +
                                   " не найден, пропускаем '" + childFileName + "'");
                        continue;
                    }

                    if (!ReplaceOneComponent(asm, selMgr, comp, replacement, childFileName))
                    {
                        Logger.Log("HealAssemblyLevel: не удалось починить '" + childFileName + "' -> '" +
                                   replacement + "' (ReplaceComponents2 вернул false)");
                        continue;
                    }

                    // The healer is told about each successful swap, and the pair is kept for the
                    // summary log and to decide whether to save.
                    healer.OnReferenceReplaced(childFileName, replacement);
                    repaired.Add(childFileName + " -> " + System.IO.Path.GetFileName(replacement));
                    healed++;
                    // A replaced component is not walked into; only components without a
                    // replacement are searched for deeper stale references.
                    continue;
                }

                // If no model document comes back, the component is resolved and the fetch is
                // tried once more; a second null means it is not walked.
                IModelDoc2 sub = SafeGetModelDoc(comp);
                if (sub == null)
                {
                    try { comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentFullyResolved); } catch { /* best-effort */ }
                    sub = SafeGetModelDoc(comp);
                }
                // Recursion keeps no visited set, so a subassembly appearing several times is
                // healed once per occurrence, and nested repairs are added to this level's count.
                if (sub is AssemblyDoc)
                    healed += HealAssemblyLevel(sub, healer);
            }

            if (dead > 0)
                Logger.Log($"HealAssemblyLevel: '{System.IO.Path.GetFileName(modelDoc.GetPathName())}' — погашенных " +
                           $"компонентов пропущено: {dead}");

            // Nothing was replaced at this level, so this file is not saved; nested assemblies
            // that changed are saved by their own call.
            if (repaired.Count == 0) return healed;

            Logger.Log("HealAssemblyLevel: починены ссылки (только локально, НЕ выгружено в PDM): " +
                       string.Join(", ", repaired));

            int saveErr = 0, saveWarn = 0;
            // The assembly is saved over its own path on disk only; a failed save is logged and
            // the repair count is still returned.
            if (!modelDoc.Extension.SaveAs3(modelDoc.GetPathName(), (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref saveErr, ref saveWarn))
            {
                Logger.Log($"HealAssemblyLevel: не удалось сохранить локальный файл после починки " +
                           $"(ошибка {saveErr})");
            }
            return healed;
        }

        /// <summary>
        /// Чинит устаревшие ссылки видов чертежа через ReplaceViewModel и сохраняет чертёж локально.</summary>
        private int HealDrawing(ICadReferenceHealer healer)
        {
            var draw = _doc as DrawingDoc;
            if (draw == null) return 0;

            // Without sheet names, nothing in the drawing can be scanned.
            string[] sheets = GetSheetNamesSafe(draw);
            if (sheets == null) return 0;

            var broken = new Dictionary<string, List<View>>(StringComparer.OrdinalIgnoreCase);
            var originalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var sheetName in sheets)
            {
                // GetFirstView works on the active sheet, so each sheet is activated before its
                // views are read; on failure the scan continues with whichever sheet is active.
                if (!draw.ActivateSheet(sheetName))
                    Logger.Log("HealDrawing: не удалось активировать лист '" + sheetName + "' (продолжаем)");

                var view = draw.GetFirstView() as View;
                while (view != null)
                {
                    // The next view is fetched first, so every skip path below can advance with
                    // view = next.
                    var next = view.GetNextView() as View;
                    // The sheet itself appears as the first view in the list and references no
                    // model, so it is passed over.
                    if (view.Type == (int)swViewTypes_e.swViewTypes_Sheet)
                    { view = next; continue; }

                    string viewName = SafeViewName(view);
                    string refPath = SafeRefPath(view);
                    string fileName = string.IsNullOrEmpty(refPath) ? null : System.IO.Path.GetFileName(refPath);

                    // Views without a referenced document, or whose file name gets no replacement
                    // from the healer, are left untouched.
                    string replacement = fileName == null ? null : healer.ResolveReplacementPath(fileName);
                    if (replacement == null)
                    {
                        view = next;
                        continue;
                    }

                    if (!System.IO.File.Exists(replacement))
                    {
                        Logger.Log("HealDrawing: целевой файл " + replacement + " не найден, пропускаем вид '" +
                                   viewName + "'");
                        view = next;
                        continue;
                    }

                    Logger.Log($"HealDrawing: лист='{sheetName}' вид='{viewName}' тип={view.Type} " +
                               "конфигурация='" + SafeRefConfig(view) + "' — устаревшая ссылка '" + fileName +
                               "' -> '" + System.IO.Path.GetFileName(replacement) + "'");

                    // Views are grouped by replacement path, so each target model gets one
                    // ReplaceModelInViews call; for example, two views on stale A that both map to
                    // X form one group of two, and originalNames keeps the first stale file name
                    // seen for X.
                    List<View> group;
                    if (!broken.TryGetValue(replacement, out group))
                    {
                        group = new List<View>();
                        broken[replacement] = group;
                        originalNames[replacement] = fileName; // имя файла повреждённой ссылки для замены
                    }
                    group.Add(view);

                    view = next;
                }
            }

            if (broken.Count == 0) return 0;

            int repaired = 0;
            // Each group is one repair: the count and the healer notice are per target model, not
            // per view.
            foreach (var kv in broken)
            {
                if (ReplaceModelInViews(kv.Key, kv.Value))
                {
                    repaired++;
                    healer.OnReferenceReplaced(originalNames[kv.Key], kv.Key);
                }
            }

            // If every group failed, the drawing is neither rebuilt nor saved.
            if (repaired == 0)
            {
                Logger.Log("HealDrawing: ни одна замена не удалась — чертёж не сохраняем");
                return 0;
            }

            // Rebuilds before saving so the file on disk reflects the new models; the drawing is
            // saved to its own path locally and a failed save is only logged.
            Rebuild();
            int saveErr = 0, saveWarn = 0;
            if (!_doc.Extension.SaveAs3(_doc.GetPathName(), (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref saveErr, ref saveWarn))
            {
                Logger.Log($"HealDrawing: не удалось сохранить чертёж локально (ошибка {saveErr})");
            }
            else
            {
                Logger.Log("HealDrawing: ссылка починена, чертёж сохранён локально");
            }
            return repaired;
        }

        private bool ReplaceModelInViews(string newTargetPath, List<View> views)
        {
            // The log lists the new model's configuration names so a failed swap can be compared
            // with the configurations the views use.
            Logger.Log("ReplaceViewModel: цель '" + newTargetPath + "'; виды: [" +
                       string.Join(", ", views.Select(SafeViewName)) + "]; конфигурации новой модели: [" +
                       GetConfigNamesForLog(newTargetPath) + "]");

            bool anyReplaced = false;
            var remaining = views;

            // At most two attempts, the second only for views that failed in the first. For
            // example, views [Base, Projected]: attempt 1 replaces Base and Projected fails, so
            // remaining is [Projected]; in attempt 2 Projected already points to the target and is
            // skipped, remaining becomes empty and the result is true.
            for (int attempt = 1; attempt <= 2 && remaining.Count > 0; attempt++)
            {
                var stillFailing = new List<View>();
                foreach (var view in remaining)
                {
                    string viewName = SafeViewName(view);

                    // A view already pointing to the target is dropped from the retry list without
                    // counting as a success or a failure.
                    if (string.Equals(SafeRefPath(view), newTargetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log("ReplaceViewModel: вид '" + viewName +
                                   "' уже ссылается на новую модель (обновился вместе с базовым) — пропускаем");
                        continue;
                    }

                    if (ReplaceModelInView(newTargetPath, view, viewName))
                        anyReplaced = true;
                    else
                        stillFailing.Add(view);
                }

                // Второй проход нужен для видов, которые не удалось заменить до замены базового вида.
                if (!anyReplaced) break;
                // This is reached only after a success, so it is skipped when the first attempt
                // replaced nothing and the full original list then stays in remaining.
                remaining = stillFailing;
            }

            // Whatever is still in remaining is logged with the reference it kept; the result says
            // only whether at least one view in the group was replaced.
            foreach (var view in remaining)
                Logger.Log("ReplaceViewModel: вид '" + SafeViewName(view) + "' заменить не удалось (ссылка осталась '" +
                           SafeRefPath(view) + "')");

            return anyReplaced;
        }

        private bool ReplaceModelInView(string newTargetPath, View view, string viewName)
        {
            var draw = _doc as DrawingDoc;
            if (draw == null) return false;

            var comps = CollectViewComponents(view, viewName);
            // A view with no visible components has nothing to map onto the new model and counts
            // as a failure, so it can be retried.
            if (comps.Count == 0)
            {
                Logger.Log("ReplaceViewModel: у вида '" + viewName + "' нет видимых компонентов — заменять нечего");
                return false;
            }

            try
            {
                // Activation and selection failures are logged and the replacement is tried
                // anyway.
                draw.ActivateView(viewName);
                _doc.Extension.SelectByID2(viewName, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
            }
            catch (Exception ex)
            {
                Logger.LogException("ReplaceViewModel: активация/выделение вида '" + viewName + "' не удались (продолжаем)", ex);
            }

            // Массивы COM-объектов передаются через DispatchWrapper.
            var existings = new[] { new System.Runtime.InteropServices.DispatchWrapper(view) };
            var newComps = comps.Select(
                c => new System.Runtime.InteropServices.DispatchWrapper(c)).ToArray();

            try
            {
                // Both a false return and an exception count as failure, which puts the view on
                // the retry list.
                bool ok = draw.ReplaceViewModel(newTargetPath, existings, newComps);
                Logger.Log("ReplaceViewModel: вид '" + viewName + "' -> " +
                           (ok ? "заменён" : "SolidWorks вернул false"));
                return ok;
            }
            catch (Exception ex)
            {
                Logger.LogException("ReplaceViewModel: вызов упал для вида '" + viewName + "'", ex);
                return false;
            }
        }

        private static List<Component2> CollectViewComponents(View view, string viewName)
        {
            var comps = new List<Component2>();

            object raw;
            // A throwing or null result gives an empty list, which the caller treats as nothing to
            // replace.
            try { raw = view.GetVisibleComponents(); }
            catch (Exception ex)
            {
                Logger.LogException("GetVisibleComponents упал для вида '" + viewName + "'", ex);
                return comps;
            }
            if (raw == null)
            {
                Logger.Log("GetVisibleComponents: null для вида '" + viewName + "'");
                return comps;
            }

            // Одиночный объект оборачивается в массив.
            var items = raw as Array ?? new object[] { raw };

            var names = new List<string>();
            foreach (var item in items)
            {
                if (item == null) continue;
                var comp = item as Component2;
                // Elements may come back as drawing components, and these are unwrapped to the
                // model component they stand for; any other type is logged and left out.
                if (comp == null && item is DrawingComponent dc)
                    comp = dc.Component;
                if (comp == null)
                {
                    Logger.Log($"GetVisibleComponents: элемент неизвестного типа {item.GetType()} для вида '{viewName}'");
                    continue;
                }

                // The name and path are read only for the log line; if reading fails, the
                // component is still collected.
                try { names.Add(comp.Name2 + " (" + comp.GetPathName() + ")"); }
                catch { names.Add("<без имени>"); }
                comps.Add(comp);
            }

            Logger.Log(
                $"GetVisibleComponents: вид '{viewName}' -> {comps.Count} компонент(ов): {string.Join("; ", names)}");
            return comps;
        }

        private static string[] GetSheetNamesSafe(DrawingDoc drawingDoc)
        {
            object raw = drawingDoc.GetSheetNames();
            // A typed string array is returned as it is; any other array is converted element by
            // element, with null elements kept as null.
            if (raw is string[] arr) return arr;

            if (raw is Array a)
            {
                var names = new string[a.Length];
                for (int i = 0; i < a.Length; i++)
                    names[i] = a.GetValue(i)?.ToString();
                return names;
            }

            Logger.Log("HealDrawing: не удалось получить имена листов");
            // A non-array result is logged, and the caller gives up on the drawing.
            return null;
        }

        private static string SafeViewName(View view)
        {
            try { return view.GetName2(); }
            catch { return "<без имени>"; }
        }

        private static string SafeRefPath(View view)
        {
            // Null when the view has no referenced document or the read fails; callers treat null
            // as no reference.
            try { return view.ReferencedDocument?.GetPathName(); }
            catch { return null; }
        }

        private static string SafeRefConfig(View view)
        {
            // Used only in log text, so a failure becomes a placeholder instead of an exception.
            try { return view.ReferencedConfiguration; }
            catch { return "<нет>"; }
        }

        private string GetConfigNamesForLog(string path)
        {
            if (string.IsNullOrEmpty(path)) return "<нет пути>";
            try
            {
                // Reads configuration names from the file at the path through the application;
                // every outcome, including an exception, becomes a string, so logging never
                // throws.
                var names = _swApp.GetConfigurationNames(path) as Array;
                if (names == null) return "<не удалось прочитать>";
                var list = new List<string>();
                foreach (var n in names) list.Add(n != null ? n.ToString() : null);
                return string.Join(", ", list);
            }
            catch (Exception ex)
            {
                return "<ошибка чтения: " + ex.Message + ">";
            }
        }

        private static IModelDoc2 SafeGetModelDoc(Component2 comp)
        {
            try { return comp.GetModelDoc2() as IModelDoc2; }
            catch { return null; }
        }

        public override bool Equals(object obj)
        {
            // Two wrappers are equal only when they hold the very same COM document reference;
            // host and application are not compared.
            return obj is SwCadDocument o && ReferenceEquals(o._doc, _doc);
        }

        public override int GetHashCode()
        {
            // Identity hash of the wrapped document, matching the reference equality used in
            // Equals.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_doc);
        }

        /// <summary>
        /// Falls back from path to title to a label with the host's name, so it returns text even
        /// when both COM reads fail.
        /// </summary>
        public override string ToString() => Path ?? Title ?? $"<документ {_host.Name}>";
    }
}
