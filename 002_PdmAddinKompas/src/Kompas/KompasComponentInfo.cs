using System;
using System.Collections.Generic;
using System.IO;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>Вытащенное из фрагмента: куда кладётся, какой у него путь и что в нём за свойства.</summary>
    internal sealed class ComponentInfo
    {
        /// <summary>Имя в PDM (= имя файла: «Деталь.m3d» / «Тройник.a3d»).</summary>
        public string PdmName { get; private set; }
        /// <summary>Путь локальной копии на диске; для виртуальных/стандартных — пусто.</summary>
        public string LocalPath { get; private set; }
        /// <summary>Исходный путь из фрагмента — только для журнала.</summary>
        public string RawPath { get; private set; }
        /// <summary>Имя экземпляра в сборке (IPart7.Name) — для журнала.</summary>
        public string InstanceName { get; private set; }
        public bool IsStandard { get; private set; }
        public bool IsVirtual { get; private set; }
        /// <summary>Свойства стандартной заглушки (только у стандартного изделия).</summary>
        public Dictionary<string, string> Properties { get; private set; }

        /// <summary>Что за компонент сборки — или null, если его трогать не надо.</summary>
        public static ComponentInfo Read(KompasAPI7.IPart7 part)
        {
            // A null part is treated the same as a component to skip.
            if (part == null) return null;

            var rawPath = Safe(() => part.FileName) ?? "";
            var marking = Safe(() => part.Marking);                // Обозначение (графа 1 спецификации)
            var title   = Safe(() => part.Name);                   // Наименование (графа 2 спецификации)
            var isLocal = SafeBool(() => part.IsLocal);
            var library = IsLibraryPath(rawPath);
            // A library path makes the part standard even when KOMPAS does not set Standard on it.
            // The library check below can never clear this.
            var standard = SafeBool(() => part.Standard) || library;

            // Свой, лежащий на диске модельный файл не считаем стандартным изделием,
            // даже если КОМПАС выставил ему признак Standard. Признаку доверяем только
            // для путей из каталогов библиотек.
            if (standard && !library && IsOwnPdmModel(rawPath))
            {
                standard = false;
            }

            // Локальная правка сборки: фрагмент существует только в этом документе,
            // на диск не сохранён.
            if (isLocal)
            {
                // This check comes before the standard check, so a local part is always virtual,
                // even if it is flagged standard or sits in a library. Its Properties stay null.
                return new ComponentInfo
                {
                    PdmName = string.IsNullOrWhiteSpace(title) ? "(локальная деталь)" : title.Trim(),
                    LocalPath = "",
                    RawPath = rawPath,
                    InstanceName = title,
                    IsVirtual = true,
                };
            }

            // Стандартное изделие (или заимствованное из библиотеки): файла для PDM нет,
            // в PDM такой компонент идёт заглушкой со свойствами из фрагмента.
            if (standard)
            {
                // Standard parts never carry a LocalPath. Their PdmName comes from the marking,
                // not from the file on disk.
                var stubName = StubNameOf(marking, title, rawPath);
                var info = new ComponentInfo
                {
                    PdmName = stubName,
                    RawPath = rawPath,
                    LocalPath = "",
                    InstanceName = title,
                    IsStandard = true,
                    Properties = new Dictionary<string, string>(),
                };
                // Only non-blank values are stored, so Properties can be an empty dictionary.
                if (!string.IsNullOrWhiteSpace(marking)) info.Properties["Обозначение"] = marking.Trim();
                if (!string.IsNullOrWhiteSpace(title)) info.Properties["Наименование"] = title.Trim();
                return info;
            }

            // Обычный файл КОМПАС для PDM; прочие файлы пропускаются.
            if (string.IsNullOrEmpty(rawPath) || !KompasComposition.IsPdmFile(rawPath))
            {
                // An empty path is skipped without a log entry. Only a real non-PDM path is
                // logged.
                if (!string.IsNullOrEmpty(rawPath))
                    Logger.Log("KompasComposition: '" + rawPath + "' — не документ КОМПАС для PDM, пропускаю");
                return null;
            }
            return new ComponentInfo
            {
                PdmName = Path.GetFileName(rawPath),
                LocalPath = rawPath,
                RawPath = rawPath,
                InstanceName = title,
            };
        }

        /// <summary>Является ли файл собственной моделью PDM (проверка по манифесту):
        /// такой файл заведомо не библиотечное стандартное изделие.</summary>
        private static bool IsOwnPdmModel(string path)
        {
            if (string.IsNullOrEmpty(path) || !KompasComposition.IsPdmFile(path)) return false;
            // An unset IsPdmModelFile hook counts as "not own model". So does a failing check,
            // which is logged. Either way the Standard flag is kept.
            try { return KompasComposition.IsPdmModelFile != null && KompasComposition.IsPdmModelFile(path); }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: проверка файла по манифесту не удалась", ex);
                return false;
            }
        }

        /// <summary>Имя файла-заглушки = Обозначение фрагмента (в имени нельзя «\» и «/»).
        /// Пустое обозначение — имя экземпляра/файла с нужным расширением.</summary>
        private static string StubNameOf(string marking, string title, string path)
        {
            var baseName = !string.IsNullOrWhiteSpace(marking) ? marking
                         : !string.IsNullOrWhiteSpace(title) ? title
                         : Path.GetFileNameWithoutExtension(path ?? "");
            // Example: marking "M10/2." becomes "M10-2". The slash turns into a dash and the
            // trailing dot is trimmed.
            baseName = (baseName ?? "").Replace('\\', '-').Replace('/', '-').Trim().TrimEnd('.', ' ');
            if (string.IsNullOrEmpty(baseName)) baseName = "(стандартное изделие)";
            string extension = null;
            try { extension = Path.GetExtension(path ?? ""); }
            catch (ArgumentException) { /* недопустимый путь — берём .m3d ниже */ }
            // The source extension is kept only for a PDM file path. Anything else, including an
            // invalid path, gets ".m3d".
            if (string.IsNullOrEmpty(extension) || !KompasComposition.IsPdmFile(path))
                extension = ".m3d";
            // A marking that already ends with the extension in any case, such as "Bolt.M3D", is
            // not given a second one.
            return baseName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                ? baseName : baseName + extension;
        }

        /// <summary>Путь указывает в каталог библиотек (Libs\, Library\) или на файл plib_* —
        /// стандартное изделие, даже если свойство Standard у детали не выставлено.</summary>
        private static bool IsLibraryPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var lower = path.ToLowerInvariant();
            // Matching ignores case but needs backslashes on both sides of the folder name.
            // "libs\x" at the start of a relative path, or forward slashes, do not match.
            if (lower.Contains("\\libs\\") || lower.Contains("\\library\\")) return true;
            try
            {
                // GetFileName may throw on invalid path characters. That path is then treated as
                // not a library.
                var name = Path.GetFileName(lower);
                return name.StartsWith("plib_", StringComparison.Ordinal);
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Any failure reading a COM property becomes null here, and false in SafeBool. Callers
        /// must treat null and false as "unknown".
        /// </summary>
        private static string Safe(Func<string> read)
        {
            try { return read(); } catch { return null; }
        }

        private static bool SafeBool(Func<bool> read)
        {
            try { return read(); } catch { return false; }
        }
    }
}
