/*
 * Finds KOMPAS drawings (.cdw) that reference any of a set of model file names. Find gathers
 * candidate paths from explicit files and folder scopes, dropping duplicates, excluded paths and
 * anything under a _versions folder. It then reads each drawing's referenced model names and keeps
 * drawings with at least one match, sorted by file name. Reading a drawing reuses a document
 * already open in KOMPAS, or opens it invisibly and closes it again. Reference lists sit in a
 * static per-path cache that is trusted while the file's write time and size are unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KompasAPI7;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Поиск чертежей, в которых модель — вхождение.
    /// </summary>
    internal static class KompasRelatedDrawings
    {
        /// <summary>Имя папки, куда PDM складывает старые версии файлов.</summary>
        private const string VersionsFolderName = "_versions";
        private const string DrawingExtension = ".cdw";

        /// <summary>
        /// Чертежи, ссылающиеся на любую из <paramref name="modelFileNames"/>. Это сравнение
        /// по имени, а не по пути.
        /// </summary>
        public static List<RelatedDrawing> Find(
            KompasCadHost host,
            ISet<string> modelFileNames,
            IEnumerable<DrawingSearchScope> scopes,
            IEnumerable<string> explicitFiles,
            ISet<string> excludePaths,
            Action<int, int, string> progress)
        {
            var result = new List<RelatedDrawing>();
            // No host or no names yields an empty list without touching the file system.
            if (host == null || modelFileNames == null || modelFileNames.Count == 0) return result;

            // Copied into a case-insensitive set because the caller's set may use a different
            // comparer; matching is by bare file name.
            var wanted = new HashSet<string>(modelFileNames, StringComparer.OrdinalIgnoreCase);
            var candidates = CollectDrawingFiles(scopes, explicitFiles, excludePaths);
            Logger.Log("KompasRelatedDrawings: к проверке " + candidates.Count
                       + " чертеж(ей), моделей в запросе " + wanted.Count);

            int done = 0;
            int openedDescriptors = 0;
            foreach (var path in candidates)
            {
                done++;
                // Progress is reported before each read, so the last call shows done equal to the
                // total count.
                progress?.Invoke(done, candidates.Count, Path.GetFileName(path));

                // openedDescriptors grows only when a drawing had to be opened invisibly; cache
                // hits and documents already open in KOMPAS do not count.
                var refs = GetReferences(host, path, ref openedDescriptors);
                if (refs.Count == 0) continue;

                var matched = refs.Where(wanted.Contains).ToList();
                if (matched.Count == 0) continue;

                var drawing = new RelatedDrawing { FilePath = path };
                drawing.ModelFileNames.AddRange(matched);
                // References outside the query are kept so the caller also sees what else the
                // drawing uses.
                drawing.OtherReferences.AddRange(refs.Where(r => !wanted.Contains(r)));
                result.Add(drawing);
            }

            Logger.Log($"KompasRelatedDrawings: найдено {result.Count} связанных чертеж(ей), "
                       + $"открыто для чтения {openedDescriptors} (остальные — из кэша сессии)");
            return result.OrderBy(d => d.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Файлы чертежей из областей поиска плюс явно указанные. Папки версий исключаются:
        /// это устаревшие копии.
        /// </summary>
        private static List<string> CollectDrawingFiles(
            IEnumerable<DrawingSearchScope> scopes,
            IEnumerable<string> explicitFiles,
            ISet<string> excludePaths)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();

            // Explicit files are added first, so they win the duplicate check and come first in
            // progress order; the returned list is re-sorted by name anyway.
            if (explicitFiles != null)
                foreach (var f in explicitFiles)
                    AddFile(result, seen, excludePaths, f);

            if (scopes == null) return result;

            foreach (var scope in scopes)
            {
                if (scope == null || string.IsNullOrEmpty(scope.Folder)) continue;
                try
                {
                    // A missing folder is skipped silently; an enumeration error is logged and the
                    // remaining scopes still run.
                    if (!Directory.Exists(scope.Folder)) continue;
                    var option = scope.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    // A three-letter extension pattern can also match longer extensions, so
                    // AddFile checks the exact ending again.
                    foreach (var f in Directory.GetFiles(scope.Folder, "*" + DrawingExtension, option))
                        AddFile(result, seen, excludePaths, f);
                }
                catch (Exception ex)
                {
                    Logger.LogException("KompasRelatedDrawings: не удалось перебрать папку '" + scope.Folder + "'", ex);
                }
            }
            return result;
        }

        private static void AddFile(List<string> result, HashSet<string> seen, ISet<string> excludePaths, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string full;
            // Paths that GetFullPath rejects are skipped. Normalising first means duplicates and
            // excludes compare full paths, so excludePaths must hold full paths to take effect.
            try { full = Path.GetFullPath(path); }
            catch { return; }

            if (!full.EndsWith(DrawingExtension, StringComparison.OrdinalIgnoreCase)) return;
            if (IsInsideVersionsFolder(full)) return;
            if (excludePaths != null && excludePaths.Contains(full)) return;
            // The seen set is updated before the existence check, so a missing path listed twice
            // is checked only once.
            if (!seen.Add(full)) return;
            if (!File.Exists(full)) return;

            result.Add(full);
        }

        private static bool IsInsideVersionsFolder(string fullPath)
        {
            var separator = Path.DirectorySeparatorChar;
            var marker = separator + VersionsFolderName + separator;
            // Both ends are wrapped in separators so the marker matches a whole folder name only:
            // C:\a\_versions\b.cdw matches, C:\a\old_versions\b.cdw does not.
            return (separator + fullPath + separator).IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Имена файлов моделей, на которые ссылается чертеж, с кэшированием по паре
        /// (время изменения файла, его размер). Открытие чертежа без окна небыстрое —
        /// не платим за него дважды.
        /// </summary>
        private static List<string> GetReferences(KompasCadHost host, string path, ref int openedDescriptors)
        {
            // If the file can't be queried, both values stay 0 and the read still proceeds; the
            // cache compares both with what is stored.
            long writeTicks = 0;
            long length = 0;
            try
            {
                var info = new FileInfo(path);
                writeTicks = info.LastWriteTimeUtc.Ticks;
                length = info.Length;
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasRelatedDrawings: не удалось опросить файл '" + path + "'", ex);
            }

            // A hit returns the cached list instance itself, not a copy.
            if (Cache.TryGetValue(path, out var entry) && entry.WriteTicks == writeTicks && entry.Length == length)
                return entry.References;

            var refs = new List<string>();
            bool succeeded = false;
            try
            {
                // Уже открытый в текущем КОМПАС документ незачем открывать повторно.
                var document = host.FindOpenDocument(path) as KompasCadDocument;
                IKompasDocument doc = document?.Document;
                bool openedHere = false;
                if (doc == null)
                {
                    doc = host.OpenInvisible(path);
                    if (doc != null)
                    {
                        // Only documents opened here are closed afterwards; a document the user
                        // already has open is left alone.
                        openedHere = true;
                        openedDescriptors++;
                    }
                }

                if (doc != null)
                {
                    try
                    {
                        // Model paths are materialised before iterating. Names that
                        // Path.GetFileName rejects, or that come out empty, are skipped, and
                        // duplicates are dropped case-insensitively.
                        foreach (var model in KompasComposition.DrawingModelPaths(doc).ToList())
                        {
                            string fileName;
                            try { fileName = Path.GetFileName(model); }
                            catch (ArgumentException) { continue; }
                            if (string.IsNullOrEmpty(fileName)) continue;
                            if (!refs.Contains(fileName, StringComparer.OrdinalIgnoreCase)) refs.Add(fileName);
                        }
                    }
                    finally
                    {
                        if (openedHere) host.CloseNative(doc);
                    }
                    // Reached only when a document was available and its references were read
                    // without an exception.
                    succeeded = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasRelatedDrawings: не удалось прочитать ссылки чертежа '" + path + "'", ex);
            }

            // Failures and drawings that could not be opened are not cached, so the next search
            // tries them again; whatever was collected is still returned.
            if (succeeded)
                Cache[path] = new CacheEntry { WriteTicks = writeTicks, Length = length, References = refs };
            return refs;
        }

        /// <summary>
        /// Cache value: the file stamp at read time and the reference names found.
        /// </summary>
        private sealed class CacheEntry
        {
            public long WriteTicks;
            public long Length;
            public List<string> References;
        }

        /// <summary>
        /// Keyed by full path, case-insensitive; being static, it persists across searches for the
        /// life of the process, and entries are only added or replaced.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache
            = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    }
}
