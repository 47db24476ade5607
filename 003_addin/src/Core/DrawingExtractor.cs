using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    /// <summary>
    /// Из открытого чертежа (SLDDRW) извлекает модели, на которые ссылаются его виды.
    /// </summary>
    public static class DrawingExtractor
    {
        /// <summary>
        /// Уникальные (по полному пути) связанные модели чертежа (SLDPRT/SLDASM)
        /// в порядке видов.
        /// </summary>
        public static List<IModelDoc2> GetReferencedModels(IModelDoc2 modelDoc)
        {
            var models = new List<IModelDoc2>();
            if (!(modelDoc is DrawingDoc drawing))
            {
                return models;
            }

            var pathSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // GetFirstView отдаёт виды только активного листа: обходятся все листы, затем активным
            // становится прежний лист (первый «вид» листа — сам лист, его имя — имя листа).
            var activeSheet = (drawing.GetFirstView() as View)?.GetName2();
            foreach (var sheetName in drawing.GetSheetNames() as Array ?? new object[0])
            {
                drawing.ActivateSheet(sheetName?.ToString());
                var view = drawing.GetFirstView() as View;
                // У первого «вида» в листе это сам лист.
                view = view?.GetNextView() as View;
                for (; view != null; view = view.GetNextView() as View)
                {
                    var viewDoc = view.ReferencedDocument;
                    // A view with no model of its own, or whose model has no path, falls back to
                    // the model of its base view.
                    if (viewDoc == null || string.IsNullOrEmpty(SafePath(viewDoc)))
                    {
                        // Производный вид относится к той же модели, что и вид,
                        // из которого он построен, — берём её.
                        viewDoc = (view.GetBaseView() as View)?.ReferencedDocument;
                    }
                    var path = viewDoc == null ? null : SafePath(viewDoc);
                    // Duplicates are dropped by full path, case-insensitively. The first view that
                    // names a model fixes that model's place in the list.
                    if (string.IsNullOrEmpty(path) || !pathSeen.Add(path))
                    {
                        continue;
                    }
                    models.Add(viewDoc);
                }
            }
            if (activeSheet != null)
            {
                drawing.ActivateSheet(activeSheet);
            }
            return models;
        }

        /// <summary>
        /// Имена файлов связанных моделей чертежа («деталь.sldprt») без повторов;
        /// регистр при сравнении не учитывается.
        /// </summary>
        public static List<string> GetReferencedModelFileNames(IModelDoc2 modelDoc)
        {
            var result = new List<string>();
            foreach (var doc in GetReferencedModels(modelDoc))
            {
                var name = Path.GetFileName(SafePath(doc));
                // Models with the same file name in different folders collapse into one entry
                // here.
                if (!string.IsNullOrEmpty(name) && !result.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(name);
                }
            }
            return result;
        }

        /// <summary>
        /// Безопасный опрос пути: GetPathName может бросить исключение.
        /// </summary>
        private static string SafePath(IModelDoc2 doc)
        {
            try
            {
                return doc.GetPathName();
            }
            catch
            {
                return null;
            }
        }
    }
}
