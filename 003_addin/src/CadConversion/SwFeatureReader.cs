using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.CadConversion
{
    /// <summary>Опции чтения дерева: STEP-оракул и диагностика.</summary>
    public sealed class SwReadOptions
    {
        /// <summary>Использовать STEP-оракул.</summary>
        public bool StepOracle { get; set; } = true;
        /// <summary>Диагностический журнал.</summary>
        public Action<string> Log { get; set; }
    }

    /// <summary>
    /// Тонкий слой точек входа COM-API SolidWorks для конверсии дерева построений: открытие
    /// документа, чтение, масса-геометрия и STEP-снимок.
    /// </summary>
    public static class SwFeatureReader
    {
        /// <summary>Чтение дерева построений документа.</summary>
        public static FeatureTree Read(object swApp, object modelDoc, SwReadOptions options = null)
        {
            // Both arguments arrive as object, so a wrong COM type fails here with
            // ArgumentException instead of deep inside the reader.
            if (!(swApp is ISldWorks app)) throw new ArgumentException("Ожидался ISldWorks", nameof(swApp));
            if (!(modelDoc is IModelDoc2 doc)) throw new ArgumentException("Ожидался IModelDoc2", nameof(modelDoc));
            // Null options are replaced with defaults, so the STEP oracle is on unless the caller
            // switches it off.
            var reader = new SwTreeReader(app, doc, options ?? new SwReadOptions());
            return reader.Read();
        }

        /// <summary>Активный документ SolidWorks (объект COM скрыт за object, чтобы вызывающему
        /// не нужна была ссылка на сборку SolidWorks.Interop).</summary>
        public static object ActiveDocument(object swApp) => ((ISldWorks)swApp).ActiveDoc;

        /// <summary>Путь документа к диску.</summary>
        public static string PathOf(object modelDoc) => (modelDoc as IModelDoc2)?.GetPathName();

        /// <summary>Открытие детали с диска (без показа окна).</summary>
        public static object OpenPart(object swApp, string path, out string error)
        {
            error = null;
            int errors = 0, warnings = 0;
            try
            {
                // The part opens silently. The errors and warnings codes filled by the API are
                // reported only when no document comes back.
                var doc = ((ISldWorks)swApp).OpenDoc6(path, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
                if (doc == null) error = $"OpenDoc6: errors={errors}, warnings={warnings}";
                return doc;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Закрытие документа, открытого через OpenPart (по заголовку).</summary>
        public static void Close(object swApp, object modelDoc)
        {
            // The document is closed by its title. Any failure, including a bad cast, is
            // swallowed, so Close never throws.
            try { ((ISldWorks)swApp).CloseDoc(((IModelDoc2)modelDoc).GetTitle()); } catch { }
        }

        /// <summary>Масса-геометрия документа вместе с моментами инерции.</summary>
        public static MassSnapshot Mass(object modelDoc)
        {
            var doc = modelDoc as IModelDoc2 ?? throw new ArgumentException("Ожидался IModelDoc2", nameof(modelDoc));
            // The box is always included here, and no log is passed, so mass-property failures are
            // not reported by this entry point.
            return SwTreeReader.TakeMass(doc, true, null);
        }

        /// <summary>Тихое сохранение копии документа по указанному пути; прежний файл удаляется.</summary>
        public static bool SaveStep(object modelDoc, string path, out string error)
        {
            error = null;
            var doc = modelDoc as IModelDoc2 ?? throw new ArgumentException("Ожидался IModelDoc2", nameof(modelDoc));
            int errors = 0, warnings = 0;
            try
            {
                // The old file is deleted first so that File.Exists afterwards can only be true if
                // this call wrote the file.
                if (File.Exists(path)) File.Delete(path);
                // The Copy option writes the file without moving the open document to the new
                // path.
                bool ok = doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy),
                    null, null, ref errors, ref warnings);
                // A true result alone is not accepted; the file must also exist on disk.
                if (!ok || !File.Exists(path))
                {
                    error = $"SaveAs3 вернул {ok}, errors={errors}, warnings={warnings}, файл {(File.Exists(path) ? "есть" : "не создан")}";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
    }
}
