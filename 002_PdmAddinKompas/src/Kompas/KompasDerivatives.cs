/*
 * Writes derivative files of an open KOMPAS document into a temporary folder. Each file it makes
 * is returned as an ExportedDerivative, and each failure is added to the notes list as readable
 * text. Export goes through the catalog in options.Rules and keeps a type only if it is ordered in
 * options.Kinds, applies to this document type and server, and has an extension. It then sends the
 * flat pattern to KompasFlatPattern, web3d to ExportWeb3d and every other type to SaveAsFormat.
 * ExportWeb3d also uses SaveAsFormat for its intermediate VRML or STL files, and Describe records
 * each finished file with its size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using KompasAPI7;
using Kompas6Constants;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Производные файлы открытого документа КОМПАС: какие виды создавать, решает каталог
    /// типов производных, здесь только «чем» создать заказанное — в основном через SaveAs документа.
    /// </summary>
    internal static class KompasDerivatives
    {
        public static List<ExportedDerivative> Export(KompasCadHost host, IKompasDocument doc,
            CadDocKind kind, string pdmName, string tempDir, DerivativeOptions options,
            List<string> notes)
        {
            var exported = new List<ExportedDerivative>();
            // A missing host, document or options, or an empty order, gives an empty list and adds
            // no note.
            if (host == null || doc == null || options == null || options.IsEmpty) return exported;

            // Every catalog rule is matched against docType, so a document kind with no mapping
            // produces one note and nothing else.
            var docType = CadDocTypes.Of(kind);
            if (docType == null)
            {
                notes.Add("производные не создаются: для этого вида документа КОМПАС они не предусмотрены");
                return exported;
            }
            // The server code goes to AppliesTo, so a type can be enabled for some servers and not
            // others.
            var serverCode = CadFileCatalog.ServerCodeOf(host);

            var docPathBefore = KompasCadHost.SafePathName(doc);
            Logger.Log("KompasDerivatives: экспорт '" + pdmName + "' (" + docType
                + ") из '" + docPathBefore + "', виды: " + string.Join(", ", options.Kinds));

            // A null catalog counts as empty. Results come out in catalog order, not in the order
            // of options.Kinds.
            foreach (var type in options.Rules.Catalog ?? new List<DerivativeTypeDto>())
            {
                if (!options.Kinds.Contains(type.Code)) continue;
                if (!type.AppliesTo(docType, serverCode)) continue;

                var ext = type.ExtensionFor(docType);
                // A type with no extension for this document type is skipped silently, with no
                // note.
                if (string.IsNullOrEmpty(ext)) continue;

                // The per-type catch means one failed format is logged and noted, and the loop
                // moves on to the next type.
                try
                {
                    // Codes are compared ignoring case, so "DXF_FLAT" in the catalog still reaches
                    // the flat-pattern export.
                    if (Is(type.Code, "dxf_flat"))
                    {
                        // Плоская заготовка — отдельным экспортом.
                        KompasFlatPattern.Export(host, doc, kind, tempDir,
                            CadTempFiles.NeutralName(tempDir, type.Code, ext), exported, notes);
                    }
                    else if (Is(type.Code, "web3d"))
                    {
                        ExportWeb3d(host, doc, tempDir, type, ext, exported, notes);
                    }
                    else
                    {
                        // Обычная выгрузка через SaveAs документа в формат по расширению.
                        var path = Path.Combine(tempDir, CadTempFiles.NeutralName(tempDir, type.Code, ext));
                        // SaveAsFormat chooses the output format only from the extension of path.
                        if (SaveAsFormat(host, doc, path, out var error))
                        {
                            exported.Add(Describe(type.Code, path));
                        }
                        else
                        {
                            notes.Add(type.Label + " не создан: " + error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("KompasDerivatives: экспорт '" + type.Code + "' не удался", ex);
                    notes.Add(type.Label + " не создан: " + ex.Message);
                }
            }
            return exported;
        }

        private static bool Is(string code, string kind)
            => string.Equals(code, kind, StringComparison.OrdinalIgnoreCase);

        // ------------------------------------------------------------------
        // Трёхмерная модель для просмотра в браузере — «3D модель (*.glb)».
        //
        // Основной путь — через временный VRML и конвертер VrmlToGlb.
        // Если он не удался — через временный STL и конвертер StlToGlb (без цветов).
        // ------------------------------------------------------------------
        private static void ExportWeb3d(KompasCadHost host, IKompasDocument doc, string tempDir,
            DerivativeTypeDto type, string ext, List<ExportedDerivative> result, List<string> notes)
        {
            // Only .glb can be built here. Any other extension asked for by the catalog ends with
            // a note and no file.
            if (!string.Equals(ext, ".glb", StringComparison.OrdinalIgnoreCase))
            {
                notes.Add(type.Label + " не создан: из КОМПАС умеем делать только .glb, а каталог просит «" + ext + "»");
                return;
            }

            // 1 — основной путь: временный VRML + конвертер.
            var vrmlTmp = Path.Combine(tempDir, CadTempFiles.NeutralName(tempDir, type.Code, ".wrl"));
            // If the VRML save fails, control falls through to the STL route below instead of
            // giving up.
            if (SaveAsFormat(host, doc, vrmlTmp, out var vrmlError))
            {
                var glb = Path.Combine(tempDir, CadTempFiles.NeutralName(tempDir, type.Code, ".glb"));
                try
                {
                    var sw = Stopwatch.StartNew();
                    var vrml = VrmlToGlb.Convert(vrmlTmp, glb, 0.001f);
                    Logger.Log($"KompasDerivatives: VRML → GLB за {sw.ElapsedMilliseconds} мс: {vrml}");
                    try { File.Delete(vrmlTmp); } catch { /* убирается вместе с папкой временных файлов */ }
                    result.Add(Describe(type.Code, glb));
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogException("KompasDerivatives: VRML → GLB не удался, делаю из STL (без цветов)", ex);
                    // The partly written GLB is deleted before the STL route writes its own GLB
                    // under a fresh neutral name.
                    try { File.Delete(glb); } catch { /* убирается вместе с временной папкой */ }
                }
            }
            else
            {
                Logger.Log("KompasDerivatives: VRML не записан (" + vrmlError + "), делаю из STL (без цветов)");
            }

            // 2 — запасной путь: временный STL → GLB (без цветов).
            var stlPath = Path.Combine(tempDir, CadTempFiles.NeutralName(tempDir, type.Code, ".stl"));
            if (!SaveAsFormat(host, doc, stlPath, out var stlError))
            {
                notes.Add(type.Label + " не создан: STL не записан — " + stlError);
                return;
            }

            var glbPath = Path.Combine(tempDir, CadTempFiles.NeutralName(tempDir, type.Code, ".glb"));
            var watch = Stopwatch.StartNew();
            // Exceptions from StlToGlb are not caught here. They reach the catch in Export, which
            // logs them and adds a note for this type.
            var stl = StlToGlb.Convert(stlPath, glbPath, 30d, 0.001f);
            Logger.Log($"KompasDerivatives: STL → GLB за {watch.ElapsedMilliseconds} мс: {stl}");
            try { File.Delete(stlPath); } catch { /* убирается вместе с временной папкой */ }
            result.Add(Describe(type.Code, glbPath));
        }

        /// <summary>«Сохранить как» документа КОМПАС без диалогов (<see cref="SilentScope"/>)
        /// с проверкой реально записанного файла. Формат выбирается по расширению
        /// <paramref name="path"/>.</summary>
        internal static bool SaveAsFormat(KompasCadHost host, IKompasDocument doc, string path, out string error)
        {
            error = null;
            // The thread check runs before the document or application is touched.
            KompasThread.Check("ExportDerivative");
            var docPath = KompasCadHost.SafePathName(doc);
            // The using block limits the hidden-messages mode to the SaveAs call alone, so KOMPAS
            // shows no dialog while the file is being written.
            using (new SilentScope(host.App, ksHideMessageEnum.ksHideMessageYes))
            {
                // The error state is cleared first, so that LastErrorCode below reports this
                // SaveAs and not an earlier call.
                try { host.ClearError(); doc.SaveAs(path); }
                catch (Exception ex)
                {
                    Logger.LogException("KompasDerivatives: SaveAs '" + path + "'", ex);
                    error = ex.Message;
                    return false;
                }
            }
            // Документ после SaveAs мог сменить путь — только фиксируем это в журнале.
            var docPathAfter = KompasCadHost.SafePathName(doc);
            // A changed document path is only logged. Nothing here moves the document back.
            if (!string.IsNullOrEmpty(docPath) && !KompasCadHost.SamePath(docPath, docPathAfter))
            {
                Logger.Log("KompasDerivatives: ВНИМАНИЕ — после SaveAs документ переехал с '" + docPath
                    + "' на '" + docPathAfter + "'");
            }

            var info = new FileInfo(path);
            // A missing or empty file counts as failure even when SaveAs threw no exception.
            if (info.Exists && info.Length > 0) return true;

            // Файл не записан: причину берём из последней ошибки КОМПАС.
            var code = host.LastErrorCode(0);
            var text = host.LastErrorText();
            error = "КОМПАС не записал файл «" + Path.GetFileName(path) + "»"
                + (code != 0 ? $" (код {code}: {text})"
                             : ". Возможно, этот формат не поддерживается вашей версией КОМПАС.");
            Logger.Log("KompasDerivatives: " + error);
            return false;
        }

        internal static ExportedDerivative Describe(string kind, string path)
        {
            var info = new FileInfo(path);
            // If the file does not exist, SizeBytes is 0 rather than an exception being thrown.
            // ConfigName is always null here.
            return new ExportedDerivative { Kind = kind, LocalPath = path, ConfigName = null, SizeBytes = info.Exists ? info.Length : 0 };
        }
    }
}
