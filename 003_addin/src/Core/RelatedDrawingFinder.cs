using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace PdmAddin.Core
{
    /// <summary>
    /// Находит чертежи (<c>.slddrw</c>), ссылающиеся на модели, которые нужно выпустить.
    /// Связь лежит внутри чертежа, поэтому в заданных папках ищутся
    /// <c>.slddrw</c>, ссылки каждого читаются через <c>GetDocumentDependencies2</c>,
    /// и чертёж попадает в результат, если какая-то из его ссылок — модель в запросе.
    ///
    /// Чертежей бывает много, поэтому ссылки кэшируются по времени изменения и длине
    /// файла: повторный запрос читает зависимости лишь новых или изменённых чертежей.
    /// </summary>
    public static class RelatedDrawingFinder
    {
        /// <summary>
        /// The cache is static, so it lasts as long as the process and is shared by every Find
        /// call. Keys are full paths compared case-insensitively. Stale entries are overwritten,
        /// never removed.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> _cache
            = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Имя папки версий; чертежи внутри неё не рассматриваются.
        /// </summary>
        public const string VersionsFolderName = "_versions";

        /// <summary>
        /// <paramref name="modelFileNames"/> — имена файлов выпускаемых моделей
        /// («деталь.sldprt»).
        /// <paramref name="progress"/> вызывается до чтения каждого чертежа:
        /// первый аргумент — 1-based номер, второй — всего к проверке, третий —
        /// текущее имя файла.
        ///
        /// Чертежи из папок <paramref name="scopes"/> и явных
        /// <paramref name="explicitFiles"/> объединяются в один набор без
        /// дубликатов и проверяются одним циклом.
        /// <paramref name="excludePaths"/> — полные пути чертежей, которые
        /// проверять не нужно.
        /// Результат упорядочен по имени файла.
        /// </summary>
        public static List<RelatedDrawing> Find(ISldWorks swApp, ISet<string> modelFileNames,
                                                IEnumerable<DrawingSearchScope> scopes,
                                                IEnumerable<string> explicitFiles, ISet<string> excludePaths,
                                                Action<int, int, string> progress = null)
        {
            var result = new List<RelatedDrawing>();
            // Without an application or any model names there is nothing to match, so no folder is
            // scanned.
            if (swApp == null || modelFileNames == null || modelFileNames.Count == 0)
            {
                return result;
            }

            var drawingFiles = CollectDrawingFiles(scopes, explicitFiles, excludePaths);
            Logger.Log($"RelatedDrawingFinder: к проверке {drawingFiles.Count} чертеж(ей), моделей в запросе {modelFileNames.Count}");
            var index = 0;
            foreach (var filePath in drawingFiles)
            {
                index++;
                // The total is the deduplicated count, so index runs from 1 up to exactly that
                // number.
                progress?.Invoke(index, drawingFiles.Count, Path.GetFileName(filePath));

                var refs = GetReferences(swApp, filePath);
                if (refs.Count == 0)
                {
                    continue;
                }
                // Matching uses bare file names, so a model with the same name in another folder
                // also matches. Case sensitivity depends on the comparer modelFileNames was built
                // with.
                var matched = refs.Where(modelFileNames.Contains).ToList();
                if (matched.Count == 0)
                {
                    continue;
                }
                var related = new RelatedDrawing { FilePath = filePath };
                related.ModelFileNames.AddRange(matched);
                related.OtherReferences.AddRange(refs.Where(r => !modelFileNames.Contains(r)));
                result.Add(related);
            }
            Logger.Log($"RelatedDrawingFinder: найдено {result.Count} связанных чертеж(ей)");
            return result.OrderBy(d => d.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Чертежи из явных файлов и из указанных папок без дубликатов (сравнение
        /// путей регистронезависимо). Файлы внутри папки <see cref="VersionsFolderName"/>,
        /// пути из <paramref name="excludePaths"/> и несуществующие файлы не включаются.
        /// </summary>
        private static List<string> CollectDrawingFiles(IEnumerable<DrawingSearchScope> scopes,
                                                        IEnumerable<string> explicitFiles,
                                                        ISet<string> excludePaths)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();

            void AddFile(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                string full;
                try
                {
                    full = Path.GetFullPath(path);
                }
                catch
                {
                    return;
                }
                // Explicit files go through the same extension check as folder results.
                if (!full.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (IsInsideVersionsFolder(full))
                {
                    return;
                }
                // excludePaths is checked against the path returned by GetFullPath, so it must
                // hold paths in that form. Its own comparer decides case sensitivity.
                if (excludePaths != null && excludePaths.Contains(full))
                {
                    return;
                }
                // A path is marked as seen before the existence check, so a missing file is
                // rejected once and never tested again.
                if (!seen.Add(full))
                {
                    return;
                }
                if (!File.Exists(full))
                {
                    return;
                }
                result.Add(full);
            }

            // Explicit files are added first, so they are checked before files found in folders.
            if (explicitFiles != null)
            {
                foreach (var path in explicitFiles)
                {
                    AddFile(path);
                }
            }

            if (scopes == null)
            {
                return result;
            }

            foreach (var scope in scopes)
            {
                if (scope == null || string.IsNullOrEmpty(scope.Folder))
                {
                    continue;
                }
                try
                {
                    if (!Directory.Exists(scope.Folder))
                    {
                        continue;
                    }
                    var option = scope.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    foreach (var path in Directory.GetFiles(scope.Folder, "*.slddrw", option))
                    {
                        AddFile(path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException($"RelatedDrawingFinder: не удалось перебрать папку '{scope.Folder}'", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Путь содержит компонент <see cref="VersionsFolderName"/> в любом месте.
        /// </summary>
        private static bool IsInsideVersionsFolder(string fullPath)
        {
            var sep = Path.DirectorySeparatorChar;
            var needle = sep + VersionsFolderName + sep;
            // Both sides are wrapped in separators so that only a whole path component matches.
            // For example, C:\a\_versions\b.slddrw is skipped, but C:\a\my_versions\b.slddrw is
            // not.
            var haystack = sep + fullPath + sep;
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static List<string> GetReferences(ISldWorks swApp, string path)
        {
            long writeTicks = 0L;
            long length = 0L;
            try
            {
                var info = new FileInfo(path);
                writeTicks = info.LastWriteTimeUtc.Ticks;
                length = info.Length;
            }
            catch (Exception ex)
            {
                Logger.LogException($"RelatedDrawingFinder: не удалось опросить файл '{path}'", ex);
            }

            // A cache hit needs both the write time and the length to match, so an edit that
            // leaves both unchanged counts as no change. If the file could not be queried, both
            // values are 0, and an entry stored with zeros keeps matching for as long as the query
            // keeps failing.
            if (_cache.TryGetValue(path, out var cached) && cached.WriteTicks == writeTicks && cached.Length == length)
            {
                // The cached list itself is returned, not a copy, so callers must not modify it.
                return cached.References;
            }

            var refs = new List<string>();
            var selfName = Path.GetFileName(path);
            try
            {
                var raw = swApp.GetDocumentDependencies2(path, false, false, false);
                foreach (var fileName in AsStrings(raw))
                {
                    if (string.IsNullOrEmpty(fileName))
                    {
                        continue;
                    }
                    string name;
                    try
                    {
                        // Path.GetFileName can throw on invalid path characters, and such an entry
                        // is skipped.
                        name = Path.GetFileName(fileName);
                    }
                    catch
                    {
                        continue;
                    }
                    // The drawing's own name is dropped, and names are deduplicated
                    // case-insensitively, keeping the first occurrence.
                    if (string.IsNullOrEmpty(name)
                        || string.Equals(name, selfName, StringComparison.OrdinalIgnoreCase)
                        || refs.Any(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    refs.Add(name);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"RelatedDrawingFinder: не удалось прочитать ссылки чертежа '{path}'", ex);
                return refs; // без записи в кэш: при следующем поиске чертёж прочитается снова
            }

            _cache[path] = new CacheEntry { WriteTicks = writeTicks, Length = length, References = refs };
            return refs;
        }

        private static IEnumerable<string> AsStrings(object raw)
        {
            if (raw == null)
            {
                return Enumerable.Empty<string>();
            }
            if (raw is string[] arr)
            {
                return arr;
            }
            if (raw is Array array)
            {
                var list = new List<string>(array.Length);
                foreach (var item in array)
                {
                    // Null items become null strings, which GetReferences skips.
                    list.Add(item != null ? item.ToString() : null);
                }
                return list;
            }
            // Any other non-array value is treated as a single file name.
            return new[] { raw.ToString() };
        }

        private class CacheEntry
        {
            public long WriteTicks;
            public long Length;
            public List<string> References;
        }
    }
}
