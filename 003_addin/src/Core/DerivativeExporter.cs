/*
 * Produces derivative files from an open SolidWorks document in a temporary folder and reports
 * each result or failure. Export takes the document type from the extension of pdmName and makes
 * the document active inside an ActiveDocScope. It then walks the catalog in order and handles
 * each enabled kind that has an extension for that type. Flat-pattern DXF goes through
 * ExportFlatPatterns, and every other kind goes through SaveAsFormat, with the eDrawings toggle
 * set first. Successes become ExportedDerivative entries through Describe, and failure reasons are
 * added to notes. The previously active document is reactivated only after every export has run,
 * when the scope is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PdmAddin.Api;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    /// <summary>
    /// Создаёт производные файлы (eDrawings, STEP, DXF развёртки, PDF) из открытого
    /// документа. Какие производные нужны и с каким расширением, решает справочник
    /// из параметров производных.
    ///
    /// Расширение <b>нельзя задать произвольно</b>: формат определяется по нему, и
    /// при несовпадении SolidWorks или откажет, или сохранит не тот формат, а файл
    /// затем носил бы чужое расширение.
    /// </summary>
    public static class DerivativeExporter
    {
        /// <summary>
        /// Document type codes returned by DocTypeOf. Export passes them to the catalog's
        /// ExtensionFor, so each derivative can have a different extension per document type.
        /// </summary>
        public const string DocPart = "part";
        public const string DocAssembly = "assembly";
        public const string DocDrawing = "drawing";

        /// <summary>
        /// These mirror the DerivativeKinds codes. In this class only DxfFlat and EDrawing get
        /// special handling; all other codes take the plain SaveAs3 path.
        /// </summary>
        public const string KindWeb3d = DerivativeKinds.Web3d;
        public const string KindEDrawing = DerivativeKinds.EDrawing;
        public const string KindStep = DerivativeKinds.Step;
        public const string KindDxfFlat = DerivativeKinds.DxfFlat;
        public const string KindPdf = DerivativeKinds.Pdf;

        /// <summary>Тип документа по имени выпускаемого файла; null, если это не документ SolidWorks.</summary>
        public static string DocTypeOf(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            // The extension is lowercased before comparing, so "Bracket.SLDPRT" gives ".sldprt"
            // and maps to part. Any other extension, or none at all, falls through to null.
            var ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".sldprt")
            {
                return DocPart;
            }
            if (ext == ".sldasm")
            {
                return DocAssembly;
            }
            if (ext == ".slddrw")
            {
                return DocDrawing;
            }
            return null;
        }

        /// <summary>
        /// Создаёт во временной папке все производные, помеченные включёнными в
        /// параметрах и подходящие типу документа. Сбой одного не
        /// мешает остальным; причины возвращаются в <paramref name="notes"/>.
        ///
        /// Формат определяется по расширению файла, а расширение берётся из справочника.
        /// </summary>
        public static List<ExportedDerivative> Export(ISldWorks swApp, IModelDoc2 doc, string pdmName, string tempDir,
                                                      DerivativeOptions options, List<string> notes)
        {
            var result = new List<ExportedDerivative>();
            // A null document, null options or empty options returns an empty list without adding
            // any note.
            if (doc == null || options == null || options.IsEmpty)
            {
                return result;
            }

            // The type comes from pdmName, not from the document's own path, so the caller's name
            // decides which extensions are looked up.
            var docType = DocTypeOf(pdmName);
            if (docType == null)
            {
                notes.Add("производные не создаются: это не документ SolidWorks");
                return result;
            }

            // Сохранить можно только документ, который сейчас активен; иначе файл
            // сохранился бы из другого документа.
            using (var active = new ActiveDocScope(swApp, doc))
            {
                // The active path is read again after the scope has run, and both paths are
                // compared case-insensitively. Export proceeds only if the scope reports success
                // and the same file really is active.
                var activePath = SwCompat.GetActiveDoc(swApp)?.GetPathName();
                var pdmPath = doc.GetPathName();
                Logger.Log($"DerivativeExporter: экспорт '{pdmName}', активный документ = '{activePath}'");
                if (!active.Ok || !string.Equals(activePath, pdmPath, StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add("производные не созданы: документ не удалось сделать активным " +
                              "(экспорт дал бы геометрию другого документа)");
                    return result;
                }

                // The catalog order sets the export order. A null catalog exports nothing and adds
                // no note.
                foreach (var derivative in options.Rules.Catalog ?? new List<DerivativeTypeDto>())
                {
                    if (!options.Kinds.Contains(derivative.Code))
                    {
                        continue;
                    }
                    // A null or empty extension means this derivative has no format for the
                    // document type, so it is skipped silently instead of being reported.
                    var ext = derivative.ExtensionFor(docType);
                    if (string.IsNullOrEmpty(ext))
                    {
                        continue; // не подходит типу документа
                    }
                    try
                    {
                        // DXF flat patterns go through ExportToDWG2 on the part rather than
                        // SaveAs3. The catalog extension is still used to build their file name.
                        if (string.Equals(derivative.Code, KindDxfFlat, StringComparison.OrdinalIgnoreCase))
                        {
                            ExportFlatPatterns(doc, tempDir, ext, result, notes);
                        }
                        else
                        {
                            if (string.Equals(derivative.Code, KindEDrawing, StringComparison.OrdinalIgnoreCase))
                            {
                                // The toggle is set on the application as a whole just before
                                // saving. Nothing here resets it afterwards.
                                ApplyEDrawingOptions(swApp, options.EDrawingMeasure);
                            }
                            var path = System.IO.Path.Combine(tempDir, TempFileName(tempDir, derivative.Code, ext));
                            // actualPath can differ from the requested path when SolidWorks wrote
                            // the file under another name, so Describe records the file that
                            // really exists.
                            if (SaveAsFormat(doc, path, out var actualPath, out var error))
                            {
                                result.Add(Describe(derivative.Code, actualPath, null));
                            }
                            else
                            {
                                notes.Add($"{derivative.Label} не создан: {error}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The full exception goes to the log and only its message goes to notes.
                        // The loop then continues with the next derivative.
                        Logger.LogException($"DerivativeExporter: экспорт '{derivative.Code}' не удался", ex);
                        notes.Add($"{derivative.Label} не создан: {ex.Message}");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Имя временного файла из кода производной и выбранного расширения.
        /// Символы, кроме латинских букв, цифр и «_», заменяются на «_»; если файл
        /// с таким именем уже есть, к имени добавляется номер.
        /// </summary>
        private static string TempFileName(string tempDir, string kind, string ext)
            => CadTempFiles.NeutralName(tempDir, kind, ext);

        /// <summary>
        /// SizeBytes is 0 when the file is missing at this moment. Every caller in this class
        /// passes null for configName.
        /// </summary>
        private static ExportedDerivative Describe(string kind, string path, string configName)
        {
            var fi = new System.IO.FileInfo(path);
            return new ExportedDerivative
            {
                Kind = kind,
                LocalPath = path,
                ConfigName = configName,
                SizeBytes = fi.Exists ? fi.Length : 0
            };
        }

        /// <summary>
        /// Сохраняется в формате по расширению: SolidWorks выбирает формат по
        /// расширению. swSaveAsOptions_Silent = 1, чтобы не всплывали диалоги.
        ///
        /// SolidWorks при успехе может назвать файл иначе, чем запрошено. Поэтому
        /// возвращается фактический путь: если файла по запросу нет, а в папке
        /// появился ровно один новый файл с тем же расширением, берём его.
        /// </summary>
        private static bool SaveAsFormat(IModelDoc2 doc, string path, out string actualPath, out string error)
        {
            // The folder listing taken before saving is the baseline for spotting files that
            // SaveAs3 writes under a different name. A missing folder gives an empty baseline.
            actualPath = null;
            var folder = System.IO.Path.GetDirectoryName(path);
            var before = new System.Collections.Generic.HashSet<string>(
                System.IO.Directory.Exists(folder)
                    ? System.IO.Directory.GetFiles(folder) : new string[0],
                StringComparer.OrdinalIgnoreCase);

            Logger.Log($"DerivativeExporter: SaveAs3 -> '{path}'");
            int status = 0;
            int warnings = 0;
            // status and warnings are only read when building the error message for a failed save.
            bool ok = doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                            (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref status, ref warnings);

            // This is the normal case: the save reports success and the requested file exists.
            if (ok && System.IO.File.Exists(path))
            {
                actualPath = path;
                error = null;
                return true;
            }

            // Имя могло отличаться от запрошенного — ищем новые файлы в папке.
            var newFiles = System.IO.Directory.Exists(folder)
                ? System.IO.Directory.GetFiles(folder).Where(f => !before.Contains(f)).ToList()
                : new System.Collections.Generic.List<string>();
            // New files are logged whatever their extension, so an unexpected output name can be
            // seen even when it is not accepted.
            if (newFiles.Count > 0)
            {
                Logger.Log($"DerivativeExporter: файла по запрошенному пути нет, но в папке появилось: " +
                           $"{string.Join(", ", newFiles.Select(System.IO.Path.GetFileName))}");
            }
            var wantExt = System.IO.Path.GetExtension(path);
            // Extensions are compared case-insensitively. For example, if the requested file is
            // missing and one new ".STEP" file appears for a requested ".step", that file is
            // accepted. If two new ".step" files appear, neither is chosen and the save counts as
            // failed.
            var sameExt = newFiles.Where(f => string.Equals(System.IO.Path.GetExtension(f), wantExt, StringComparison.OrdinalIgnoreCase)).ToList();
            if (ok && sameExt.Count == 1)
            {
                actualPath = sameExt[0];
                Logger.Log($"DerivativeExporter: SolidWorks назвал файл '{System.IO.Path.GetFileName(actualPath)}'" +
                           $" вместо '{System.IO.Path.GetFileName(path)}' — берём его");
                error = null;
                return true;
            }
            // SaveAs3 reported success but no single matching file was found. The message names
            // any new files, or else suggests that the format or its translator is unavailable.
            if (ok)
            {
                error = $"SolidWorks сообщил об успехе, но файл «{System.IO.Path.GetFileName(path)}» не появился" +
                        (newFiles.Count > 0 ? $" (в папке при этом появилось: {string.Join(", ", newFiles.Select(System.IO.Path.GetFileName))})" : ". Возможно, этот формат не поддерживается вашей версией SolidWorks или его транслятор не установлен.");
                return false;
            }

            // SaveAs3 itself returned false. The raw status code, and the warnings code when it is
            // non-zero, go into the message unchanged.
            error = $"SolidWorks вернул ошибку {status}" +
                    (warnings != 0 ? $" (предупреждения {warnings})" : "") +
                    ". Возможно, этот формат не поддерживается вашей версией SolidWorks.";
            return false;
        }

        /// <summary>
        /// Настройки экспорта eDrawings через UserPreferenceToggle: разрешение
        /// измерений берётся из параметров производных.
        /// </summary>
        private static void ApplyEDrawingOptions(ISldWorks swApp, bool okayToMeasure)
        {
            if (swApp == null)
            {
                return;
            }
            // Only the measurement permission is set; no other eDrawings preference is changed
            // here.
            TrySetToggle(swApp, "swEdrwOkayToMeasure", okayToMeasure);
        }

        private static void TrySetToggle(ISldWorks swApp, string constantName, bool value)
        {
            try
            {
                // The constant is looked up by name at run time, so an interop assembly without it
                // leads to a logged skip instead of an error.
                var enumType = typeof(swUserPreferenceToggle_e);
                if (!Enum.IsDefined(enumType, constantName))
                {
                    Logger.Log($"DerivativeExporter: настройка '{constantName}' не поддерживается этой версией SolidWorks — пропускаем");
                    return;
                }
                var toggle = (int)Enum.Parse(enumType, constantName);
                // Any failure here is caught and logged below, so the eDrawings save still runs
                // with whatever setting was already in place.
                swApp.SetUserPreferenceToggle(toggle, value);
            }
            catch (Exception ex)
            {
                Logger.LogException($"DerivativeExporter: не удалось выставить '{constantName}'", ex);
            }
        }

        private static void ExportFlatPatterns(IModelDoc2 doc, string tempDir, string ext, List<ExportedDerivative> result,
                                               List<string> notes)
        {
            // Assemblies and drawings do not cast to PartDoc, so they produce the "not a part"
            // note instead of an exception.
            var part = doc as PartDoc;
            if (part == null)
            {
                notes.Add("развёртка не создана: это не деталь");
                return;
            }
            // A part with no sheet-metal feature is reported in notes and skipped, without calling
            // ExportToDWG2.
            if (!IsSheetMetal(doc))
            {
                notes.Add("развёртка не создана: деталь не листовая");
                return;
            }

            // The name uses the DxfFlat kind code and the catalog extension, just as the SaveAs3
            // path uses the derivative code.
            var path = System.IO.Path.Combine(tempDir, TempFileName(tempDir, KindDxfFlat, ext));
            object placement = new double[12];
            const int sheetMetalGeometry = 1; // маска SheetMetalOptions: геометрия развёртки
            Logger.Log($"DerivativeExporter: ExportToDWG2 -> '{path}'");
            bool ok;
            try
            {
                // The part's own path is passed as the model to unfold, and the mode asks for a
                // sheet-metal export.
                ok = part.ExportToDWG2(path, doc.GetPathName(), (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                                       true, placement, false, false, sheetMetalGeometry, null);
            }
            catch (Exception ex)
            {
                Logger.LogException("DerivativeExporter: ExportToDWG2 упал", ex);
                notes.Add("развёртка не создана: " + ex.Message);
                return;
            }

            // Success needs both a true return and the file actually existing at the requested
            // path. Unlike SaveAsFormat, no renamed output is searched for here.
            if (ok && System.IO.File.Exists(path))
            {
                result.Add(Describe(KindDxfFlat, path, null));
            }
            else
            {
                notes.Add("развёртка не создана: SolidWorks не смог развернуть деталь");
            }
        }

        /// <summary>
        /// Листовая ли деталь — есть ли среди элементов дерева или их подэлементов
        /// элемент листового металла (например, базовый фланец <c>SMBaseFlange</c>).
        /// </summary>
        public static bool IsSheetMetal(IModelDoc2 doc)
        {
            // A null document counts as not sheet metal.
            if (doc == null)
            {
                return false;
            }
            try
            {
                // The walk covers top-level features and one level of their subfeatures, and stops
                // at the first match. An exception during the walk is logged and the result is
                // false.
                for (var feature = doc.FirstFeature() as Feature; feature != null; feature = feature.GetNextFeature() as Feature)
                {
                    if (IsSheetMetalType(SafeTypeName(feature)))
                    {
                        return true;
                    }
                    for (var sub = feature.GetFirstSubFeature() as Feature; sub != null; sub = sub.GetNextSubFeature() as Feature)
                    {
                        if (IsSheetMetalType(SafeTypeName(sub)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("DerivativeExporter: обход дерева элементов не удался", ex);
            }
            return false;
        }

        /// <summary>
        /// Тип элемента листовой детали: листовое тело, развёртка,
        /// фланцы и гнутые элементы.
        /// </summary>
        private static bool IsSheetMetalType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return false;
            }
            // The match is exact and case-sensitive against this fixed set of type names. Any
            // other feature type, and a null name, count as not sheet metal.
            return typeName == "SheetMetal"
                || typeName == "SolidToSheetMetal"
                || typeName == "FlatPattern"
                || typeName == "SMBaseFlange"
                || typeName == "SMLoftedBend";
        }

        /// <summary>
        /// Returning null on any exception lets the tree walk skip a feature that cannot report its
        /// type, instead of aborting.
        /// </summary>
        private static string SafeTypeName(Feature feature)
        {
            try
            {
                return feature.GetTypeName2();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Делает документ активным для операций, сохраняющих из активного
        /// документа (SaveAs3, ExportToDWG2). Предыдущий активный документ
        /// возвращается в Dispose.
        /// </summary>
        private sealed class ActiveDocScope : IDisposable
        {
            /// <summary>
            /// This is needed by Dispose to reactivate the previous document.
            /// </summary>
            private readonly ISldWorks _swApp;
            /// <summary>
            /// The title, not the path, of the document that was active before activation. It stays
            /// null when no switch was needed or nothing was active, and then Dispose does nothing.
            /// </summary>
            private readonly string _previousTitle;

            public bool Ok { get; }

            public ActiveDocScope(ISldWorks swApp, IModelDoc2 doc)
            {
                _swApp = swApp;
                var path = doc.GetPathName();
                var active = SwCompat.GetActiveDoc(swApp);
                // If the document is already active, Ok is true and nothing is recorded, so
                // Dispose leaves the active document alone.
                if (active != null && string.Equals(active.GetPathName(), path, StringComparison.OrdinalIgnoreCase))
                {
                    Ok = true;
                    return;
                }
                _previousTitle = active?.GetTitle();
                int errors = 0;
                object activated = null;
                try
                {
                    // The document is activated by its full path with rebuild suppressed. errors
                    // receives the error code that is checked below.
                    activated = swApp.ActivateDoc3(path, true, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                }
                catch (Exception ex)
                {
                    Logger.LogException($"ActiveDocScope: ActivateDoc3 упал на '{path}'", ex);
                    Ok = false;
                    return;
                }
                // Success needs both a returned object and a zero error code. The title is already
                // recorded at this point, so Dispose still tries to restore it after a failed
                // activation.
                Ok = activated != null && errors == 0;
                if (!Ok)
                {
                    Logger.Log($"ActiveDocScope: не удалось активировать '{path}' (ошибка {errors})");
                }
            }

            public void Dispose()
            {
                // With no recorded title, nothing is reactivated.
                if (string.IsNullOrEmpty(_previousTitle))
                {
                    return;
                }
                int errors = 0;
                try
                {
                    // The previous document is reactivated by its title with rebuild suppressed. A
                    // failure is only logged, so disposal never throws from here.
                    _swApp.ActivateDoc3(_previousTitle, true, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                }
                catch (Exception ex)
                {
                    Logger.LogException("ActiveDocScope: возврат активности не удался", ex);
                }
            }
        }
    }
}
