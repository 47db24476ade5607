using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    /// <summary>
    /// Извлекает список прямых комплектующих из сборки SolidWorks.
    /// </summary>
    public static class BomExtractor
    {
        /// <summary>
        /// Возвращает список прямых дочерних компонентов из открытого IModelDoc2 (только сборку).
        /// Подавленные компоненты исключаются. Дубликаты схлопываются с суммированием Quantity.
        /// </summary>
        public static List<CadReference> GetDirectComponents(IModelDoc2 modelDoc)
        {
            // Anything that is not an assembly, parts and drawings included, gets an empty list
            // rather than an error.
            var asmDoc = modelDoc as AssemblyDoc;
            if (asmDoc == null)
                return new List<CadReference>();

            var rawRefs = new List<CadReference>();

            // Passing true returns only top-level components, so parts inside subassemblies are
            // not listed.
            object[] comps = asmDoc.GetComponents(true) as object[];
            if (comps == null)
                return new List<CadReference>();

            foreach (object o in comps)
            {
                var comp = o as Component2;
                if (comp == null) continue;
                // Suppressed instances are dropped before grouping, so they never add to Quantity.
                if (comp.IsSuppressed()) continue;

                string path = comp.GetPathName();
                if (string.IsNullOrEmpty(path)) continue;

                string fileName = System.IO.Path.GetFileName(path);
                string instanceName = comp.Name2;

                // Each entry stands for one instance. Grouping uses ordinal, case-sensitive
                // FileName equality. Quantity is the instance count per exact name, and
                // InstanceName comes from the first instance.
                rawRefs.Add(new CadReference
                {
                    FileName = fileName,
                    InstanceName = instanceName,
                    // подставится после дедупликации
                });
            }

            // Дедупликация: группируем по FileName, суммируем Quantity
            return rawRefs
                .GroupBy(r => r.FileName)
                .Select(g => new CadReference
                {
                    FileName = g.Key,
                    InstanceName = g.First().InstanceName,
                    Quantity = g.Count()
                })
                .ToList();
        }
    }
}
