/*
 * Classifies file names case-insensitively by extension through one table that holds a CAD code
 * and a display label. ServerCodeOf finds a host's code by looking up a name built from the host's
 * part extension. IsForeign compares that code with the file's code. Unknown extensions match no
 * row and fall through to neutral results.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PdmAddin.Core
{
    /// <summary>Какому CAD принадлежит файл: по расширению имени.</summary>
    public static class CadFileCatalog
    {
        private const string SolidWorks = "solidworks";
        private const string Kompas = "kompas";

        /// <summary>
        /// In each row, [0] is the CAD code compared by IsForeign and CadOf, and [1] is the display
        /// label used by LabelOf.
        /// </summary>
        private static readonly Dictionary<string, string[]> ByExtension =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { ".sldprt", new[] { SolidWorks, "Деталь SolidWorks" } },
                { ".sldasm", new[] { SolidWorks, "Сборка SolidWorks" } },
                { ".slddrw", new[] { SolidWorks, "Чертёж SolidWorks" } },
                { ".m3d", new[] { Kompas, "Деталь КОМПАС" } },
                { ".a3d", new[] { Kompas, "Сборка КОМПАС" } },
                { ".cdw", new[] { Kompas, "Чертёж КОМПАС" } },
                { ".spw", new[] { Kompas, "Спецификация КОМПАС" } },
                { ".frw", new[] { Kompas, "Фрагмент КОМПАС" } },
            };

        private static string ExtensionOf(string fileName)
        {
            // A name that Path.GetExtension rejects yields an empty extension, which matches no
            // row.
            try { return Path.GetExtension(fileName ?? "").ToLowerInvariant(); }
            catch (ArgumentException) { return ""; }
        }

        private static string[] Find(string fileName)
            => ByExtension.TryGetValue(ExtensionOf(fileName), out var row) ? row : null;

        /// <summary>Код CAD, как его знает сервер (список cads справочника производных).</summary>
        public static string ServerCodeOf(ICadHost cad)
            => cad == null ? null : Find("x" + cad.DefaultExtension(CadDocKind.Part))?[0];

        /// <summary>Файл другого CAD, чем <paramref name="cad"/>; не CAD-файлы — не чужие.</summary>
        public static bool IsForeign(ICadHost cad, string fileName)
        {
            // A file is foreign only if its extension is known and its code differs from the
            // host's code. With a SolidWorks host, "a.m3d" is foreign and "a.txt" is not.
            var row = Find(fileName);
            return row != null && cad != null && !string.Equals(row[0], ServerCodeOf(cad), StringComparison.Ordinal);
        }

        /// <summary>Название CAD файла, как его называет сам хост.</summary>
        public static string CadOf(string fileName)
        {
            // An unknown extension makes Find return null, and the switch takes the default
            // branch.
            switch (Find(fileName)?[0])
            {
                case SolidWorks: return "SolidWorks";
                case Kompas: return "КОМПАС-3D";
                default: return "другой программы";
            }
        }

        /// <summary>Тип файла для показа, например «Деталь КОМПАС (.m3d)».</summary>
        public static string LabelOf(string fileName)
        {
            string ext = ExtensionOf(fileName);
            var row = Find(fileName);
            // The extension is lowercased, so "A.M3D" is shown as "Деталь КОМПАС (.m3d)".
            if (row != null) return row[1] + " (" + ext + ")";
            // For example, "a.txt" gives "Файл .txt", and a name without an extension gives
            // "Файл".
            return string.IsNullOrEmpty(ext) ? "Файл" : "Файл " + ext;
        }
    }
}
