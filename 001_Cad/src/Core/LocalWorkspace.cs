/*
 * Keeps a per-user folder of project subfolders and a JSON manifest that maps each file_id to one
 * ManifestEntry, and each non-empty local path to that same entry. Every read takes _gate and
 * first calls RefreshIfChanged, which reloads the manifest when its write time or length differ
 * from what this instance last loaded or saved. Every change goes through Mutate, which holds
 * _gate and a named system mutex, reloads, applies the change and saves, so several add-in
 * processes sharing the manifest keep each other's entries. Saving writes a temporary file and
 * swaps it in, then records the new file stats so the instance's own write is not mistaken for an
 * outside change.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PdmAddin.Core
{

    public class LocalWorkspace
    {
        //  Mutex межпроцессный: все экземпляры надстройки используют один манифест.
        private const string ManifestMutexName = @"Local\PdmAddin.Workspace.Manifest";

        private readonly string _rootPath;
        /// <summary>
        /// Guards both dictionaries and the loaded stats within this process; the named mutex
        /// covers other processes.
        /// </summary>
        private readonly object _gate = new object();

        //  то, что лежит на диске — по нему сверяем, меняли ли файл снаружи
        private DateTime _loadedWriteTimeUtc;
        /// <summary>
        /// Two indexes over the same entry objects: by file_id, and by local path compared without
        /// case, so C:\w\Part.dat and c:\w\part.dat hit one entry. Stubs have an empty path and
        /// live only in _byFileId.
        /// </summary>
        private readonly Dictionary<Guid, ManifestEntry> _byFileId = new Dictionary<Guid, ManifestEntry>();
        private readonly Dictionary<string, ManifestEntry> _byLocalPath = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 can never equal a real file length, so before any load the first stat always counts
        /// as a change.
        /// </summary>
        private long _loadedLength = -1;

        public LocalWorkspace()
        {
            // CreateDirectory does nothing if the folder already exists, so construction is
            // repeatable.
            _rootPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdmAddin", "Workspace");
            Directory.CreateDirectory(_rootPath);
            // If the manifest is missing or unreadable, the indexes simply start empty.
            lock (_gate) LoadManifest();
        }

        public string RootPath => _rootPath;

        public string GetProjectFolder(Guid projectId)
        {
            // Each project gets a subfolder named by its Guid. It is created on every call, so
            // callers can write into the returned path at once.
            string dir = Path.Combine(_rootPath, projectId.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string GetLocalPath(Guid projectId, string fileName)
            => Path.Combine(GetProjectFolder(projectId), fileName);

        public bool IsInsideCache(string localPath)
        {
            if (string.IsNullOrEmpty(localPath)) return false;
            try
            {
                // Both paths are normalized first, so segments like ".." are resolved before the
                // prefix test.
                string full = Path.GetFullPath(localPath);
                string root = Path.GetFullPath(_rootPath);
                // The trailing separator keeps a sibling such as ...\Workspace2\x from matching
                // root ...\Workspace. With ...\Workspace\ as the root, only paths inside match.
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Malformed paths make GetFullPath throw, and they count as outside the cache.
                return false;
            }
        }

        public void Register(Guid fileId, Guid projectId, Guid folderId, string fileName, string localPath,
            int versionNumber, bool linkedWithoutDownload = false)
        {
            // A fresh entry is built, so fields set earlier on this file_id (heal fingerprint,
            // applied properties, stub flag) are dropped. LinkedAt is set only for links made
            // without download.
            var entry = new ManifestEntry
            {
                FileId = fileId,
                ProjectId = projectId,
                FolderId = folderId,
                FileName = fileName,
                LocalPath = localPath,
                VersionNumber = versionNumber,
                LinkedWithoutDownload = linkedWithoutDownload,
                LinkedAt = linkedWithoutDownload ? (DateTime?)DateTime.Now : null,
            };
            Mutate(() =>
            {
                // Both keys are overwritten. If the file_id had another path before, that old path
                // key still points at the replaced entry until ForgetLocalPath removes it. A null
                // localPath makes the dictionary throw here.
                _byFileId[fileId] = entry;
                _byLocalPath[localPath] = entry;
            });
        }

        /// <summary>
        /// Есть ли что-то локальное под этим file_id: отслеживаемый файл,
        /// или связанный без скачивания, или заглушка объекта без файла.
        /// </summary>
        private ManifestEntry FindByFileIdCore(Guid fileId)
            => _byFileId.TryGetValue(fileId, out var e) ? e : null;

        /// <summary>
        /// Запись-заглушка для объекта без файла (материал). Путь пустой — по пути
        /// запись не найти, она находится только по file_id.
        /// Если под этим file_id уже есть файл — связь не рвём, только обновляем
        /// проект и папку.
        /// </summary>
        public void RegisterStub(Guid fileId, Guid projectId, Guid folderId, string fileName)
        {
            // Set inside the locked change and read after it, so the log line is written outside
            // the lock. Null means a new stub was stored.
            string keptPath = null;
            Mutate(() =>
            {
                var existing = FindByFileIdCore(fileId);
                // An entry with a real path wins over a stub: only project and folder change,
                // while name, version and path stay. An existing stub is replaced by a new one.
                if (existing != null && !string.IsNullOrEmpty(existing.LocalPath))
                {
                    existing.ProjectId = projectId;
                    existing.FolderId = folderId;
                    keptPath = existing.LocalPath;
                    return;
                }
                // Only _byFileId receives the stub. Empty paths are never path keys, so stubs
                // cannot collide with each other there.
                _byFileId[fileId] = new ManifestEntry
                {
                    FileId = fileId,
                    ProjectId = projectId,
                    FolderId = folderId,
                    FileName = fileName,
                    LocalPath = "",
                    VersionNumber = 0,
                    IsStub = true,
                };
            });
            Logger.Log(keptPath != null
                ? $"LocalWorkspace.RegisterStub: «{fileName}» уже известен файлом ({keptPath}) — запись оставлена как есть"
                : $"LocalWorkspace.RegisterStub: «{fileName}» → file_id={fileId} (объект без файла)");
        }

        /// <summary>
        /// Связывает уже существующий на диске файл с объектом PDM БЕЗ загрузки.
        /// Состояние берётся как «уже актуальное».
        /// </summary>
        public void LinkToPdmObject(Guid fileId, Guid projectId, Guid folderId, string fileName,
            string localPath, int currentVersionNumber)
        {
            // Goes through Register, so LinkedAt gets the current local time and the version
            // number is taken as the caller gives it.
            Register(fileId, projectId, folderId, fileName, localPath, currentVersionNumber, linkedWithoutDownload: true);
            Logger.Log($"LocalWorkspace.LinkToPdmObject: '{fileName}' ({localPath}) связан с file_id={fileId}, "
                + $"версия PDM {currentVersionNumber} — файл НЕ скачивался");
        }

        public bool SetVersionNumber(Guid fileId, int versionNumber)
        {
            // fileName doubles as the found flag: it stays null when no entry has this file_id.
            // The method then returns false, although Mutate has still rewritten the manifest.
            string fileName = null;
            Mutate(() =>
            {
                var e = FindByFileIdCore(fileId);
                if (e == null) return;
                e.VersionNumber = versionNumber;
                e.LinkedWithoutDownload = true;    //  метка для UI — что локальная версия номером не доказана
                // Local time, refreshed on every call.
                e.LinkedAt = DateTime.Now;
                fileName = e.FileName;
            });
            if (fileName == null) return false;
            Logger.Log($"LocalWorkspace.SetVersionNumber: '{fileName}' помечен как версия {versionNumber} "
                + "без загрузки файла");
            return true;
        }

        /// <summary>
        /// Запоминает слепок, для которого только что проверили локальный файл,
        /// и время изменения файла на этот момент.
        /// </summary>
        public void MarkHealChecked(Guid fileId, string fingerprint)
        {
            // Empty fingerprints are never stored, and CurrentHealFingerprint maps empty to null,
            // so IsHealChecked("") is always false.
            if (string.IsNullOrEmpty(fingerprint)) return;
            Mutate(() =>
            {
                var e = FindByFileIdCore(fileId);
                // Unknown ids and stubs are skipped, because with no local file there is no write
                // time to record.
                if (e == null || string.IsNullOrEmpty(e.LocalPath)) return;
                e.HealFingerprint = fingerprint;
                // Stored as null if the file is missing or unreadable at this moment.
                e.HealCheckedWriteUtc = SafeWriteTimeUtc(e.LocalPath);
            });
        }

        /// <summary>
        /// Проверен ли уже файл с таким слепком.
        /// </summary>
        public bool IsHealChecked(Guid fileId, string fingerprint)
            => fingerprint != null
            && string.Equals(CurrentHealFingerprint(fileId), fingerprint, StringComparison.Ordinal);

        public string CurrentHealFingerprint(Guid fileId)
        {
            // Goes through FindByFileId, so it locks and may reload. An empty stored value reads
            // as null.
            var e = FindByFileId(fileId);
            return string.IsNullOrEmpty(e?.HealFingerprint) ? null : e.HealFingerprint;
        }

        /// <summary>
        /// Запоминает, какими значениями свойств помечен файл.
        /// </summary>
        public void MarkPropertiesApplied(Guid fileId, IDictionary<string, string> values)
        {
            // Null or empty maps are ignored, so a previously applied set is kept rather than
            // cleared.
            if (values == null || values.Count == 0) return;
            // Copied before the lock, so later edits to the caller's dictionary do not change the
            // stored set.
            var copy = new Dictionary<string, string>(values);
            Mutate(() =>
            {
                var e = FindByFileIdCore(fileId);
                if (e == null || string.IsNullOrEmpty(e.LocalPath)) return;
                e.AppliedProperties = copy;
            });
        }

        /// <summary>
        /// Compares the caller's fingerprint, ordinally, with PdmPropertyNames.Fingerprint of the
        /// stored set. An empty caller fingerprint always gives false.
        /// </summary>
        public bool IsPropertiesApplied(Guid fileId, string fingerprint)
            => !string.IsNullOrEmpty(fingerprint)
            && string.Equals(PdmPropertyNames.Fingerprint(FindByFileId(fileId)?.AppliedProperties), fingerprint,
                StringComparison.Ordinal);

        public Dictionary<string, string> GetAppliedProperties(Guid fileId)
        {
            var props = FindByFileId(fileId)?.AppliedProperties;
            // Returns a copy, so callers cannot change the stored set outside Mutate. An empty
            // stored set reads as null, the same as none.
            return props == null || props.Count == 0 ? null : new Dictionary<string, string>(props);
        }

        /// <summary>
        /// Время изменения файла в UTC или null, если файла нет или он недоступен.
        /// </summary>
        private static DateTime? SafeWriteTimeUtc(string path)
        {
            try
            {
                // File.Exists is checked first, so a missing file gives null instead of the
                // placeholder time GetLastWriteTimeUtc returns for absent files.
                return !string.IsNullOrEmpty(path) && File.Exists(path)
                    ? (DateTime?)File.GetLastWriteTimeUtc(path)
                    : null;
            }
            catch { return null; }
        }

        public ManifestEntry FindByFileId(Guid fileId)
        {
            // Returns the live entry object, not a copy. Changes made to it bypass Mutate and are
            // not saved by themselves.
            lock (_gate) { RefreshIfChanged(); return FindByFileIdCore(fileId); }
        }

        public ManifestEntry FindByLocalPath(string localPath)
        {
            if (localPath == null) return null;
            lock (_gate)
            {
                RefreshIfChanged();
                // Case is ignored, but the path is not normalized, so a differently written path
                // to the same file is not found.
                return _byLocalPath.TryGetValue(localPath, out var e) ? e : null;
            }
        }

        public ManifestEntry FindByFileName(string fileName)
        {
            lock (_gate)
            {
                RefreshIfChanged();
                // Linear scan. If several entries share a name, the first one the dictionary
                // enumerates is returned.
                return _byFileId.Values.FirstOrDefault(e =>
                    string.Equals(e.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public List<ManifestEntry> AllEntries()
        {
            // A snapshot list taken under the lock; the entries in it are still the live objects.
            lock (_gate) { RefreshIfChanged(); return _byFileId.Values.ToList(); }
        }

        public void RemoveByFileId(Guid fileId)
        {
            Mutate(() =>
            {
                var e = FindByFileIdCore(fileId);
                if (e == null) return;
                _byFileId.Remove(fileId);
                // Stubs have no path key, so only a non-empty path is removed from the second
                // index.
                if (!string.IsNullOrEmpty(e.LocalPath)) _byLocalPath.Remove(e.LocalPath);
            });
        }

        /// <summary>
        /// Убирает устаревшую привязку локального пути к file_id, если у записи
        /// этого file_id уже другой путь.
        /// </summary>
        public void ForgetLocalPath(string localPath, Guid expectedFileId)
        {
            if (string.IsNullOrEmpty(localPath)) return;
            Mutate(() =>
            {
                // Only a key that still points to the expected file_id is touched, so a path
                // already reused by another file is left alone.
                if (!_byLocalPath.TryGetValue(localPath, out var e)) return;
                if (e.FileId != expectedFileId) return;
                var current = FindByFileIdCore(expectedFileId);
                if (current != null
                    && string.Equals(current.LocalPath, localPath, StringComparison.OrdinalIgnoreCase))
                    return;                                   //  путь всё ещё текущий у записи — не трогаем
                // Example: Register moved id X from C:\w\a.dat to C:\w\b.dat.
                // ForgetLocalPath("C:\w\a.dat", X) finds the old key pointing at X, sees the
                // current path is b.dat, and removes only the a.dat key.
                _byLocalPath.Remove(localPath);
            });
        }

        public void UpdateAfterRename(Guid fileId, string newFileName, string newLocalPath)
        {
            Mutate(() =>
            {
                var e = FindByFileIdCore(fileId);
                if (e == null) return;
                // The old path key is removed first; otherwise both the old and the new path would
                // still find this entry.
                if (!string.IsNullOrEmpty(e.LocalPath)) _byLocalPath.Remove(e.LocalPath);
                e.FileName = newFileName;
                e.LocalPath = newLocalPath;
                _byLocalPath[newLocalPath] = e;
            });
        }

        //  ================================================================= манифест

        private string ManifestPath => Path.Combine(_rootPath, "manifest.json");

        /// <summary>
        /// Любая правка идёт под мьютексом: перечитать → изменить → записать.
        /// Без этого цикла несколько экземпляров надстройки теряли бы записи друг друга.
        /// </summary>
        private void Mutate(Action change)
        {
            // Lock order is _gate, then the named mutex. Threads of one process queue on _gate,
            // and only one of them at a time waits on the mutex.
            lock (_gate)
            using (var mutex = OpenMutex())
            {
                bool haveLock = false;
                try
                {
                    if (mutex != null)
                    {
                        // AbandonedMutexException means the last owner ended without releasing.
                        // Ownership still passes to this thread, so it counts as held.
                        try { haveLock = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                        catch (AbandonedMutexException) { haveLock = true; }
                        // After a 10-second timeout the change is still applied and saved without
                        // the mutex, so that cycle is not exclusive across processes.
                        if (!haveLock)
                            Logger.Log("LocalWorkspace: мьютекс манифеста не получен за 10 с — пишу без него");
                    }
                    // Reloading right before the change pulls in another process's latest entries,
                    // so the save below writes them back instead of dropping them.
                    RefreshIfChanged();
                    change();
                    SaveManifest();
                }
                finally
                {
                    // Released only when acquired, since ReleaseMutex on a mutex this thread does
                    // not own throws.
                    if (haveLock)
                    {
                        try { mutex.ReleaseMutex(); }
                        catch (Exception ex) { Logger.LogException("LocalWorkspace: мьютекс не отпущен", ex); }
                    }
                }
            }
        }

        private static Mutex OpenMutex()
        {
            // Not initially owned; ownership is taken later by WaitOne. The Local\ prefix scopes
            // the name to the current session.
            try { return new Mutex(false, ManifestMutexName); }
            catch (Exception ex)
            {
                Logger.LogException("LocalWorkspace: мьютекс манифеста не создан — работаю без него", ex);
                return null;
            }
        }

        /// <summary>
        /// Перечитывает манифест, если его изменил другой экземпляр надстройки, —
        /// иначе запись первого перетирала бы запись второго и обратно.
        /// </summary>
        private void RefreshIfChanged()
        {
            // Cheap check by last write time and length. If the manifest is missing, nothing is
            // reloaded and the in-memory entries stay.
            if (!TryStat(out var writeTime, out var length)) return;
            if (writeTime == _loadedWriteTimeUtc && length == _loadedLength) return;

            // Kept so the log line can show the entry count before and after the reload.
            int before = _byFileId.Count;
            if (LoadManifest())
                Logger.Log("LocalWorkspace: манифест перечитан — его изменил другой процесс "
                    + $"(записей было {before}, стало {_byFileId.Count})");
        }

        private bool TryStat(out DateTime writeTimeUtc, out long length)
        {
            // Outputs are assigned first because out parameters must be set on every path,
            // including the catch.
            writeTimeUtc = default(DateTime);
            length = -1;
            try
            {
                var info = new FileInfo(ManifestPath);
                if (!info.Exists) return false;
                writeTimeUtc = info.LastWriteTimeUtc;
                length = info.Length;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool LoadManifest()
        {
            // Stats are taken before the read. If another process writes in between, the stored
            // stats are older than the file, and the next RefreshIfChanged reloads again.
            if (!TryStat(out var writeTime, out var length)) return false;

            //  файл может быть занят на запись в эту секунду — несколько попыток
            string json = null;
            // Up to 5 tries 50 ms apart on IOException, about 250 ms in total. Any other exception
            // stops at once.
            for (int attempt = 0; attempt < 5 && json == null; attempt++)
            {
                try
                {
                    // Sharing ReadWrite and Delete lets a writer in another process keep or
                    // replace the file while it is being read.
                    using (var fs = new FileStream(ManifestPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs))
                    {
                        json = sr.ReadToEnd();
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Logger.LogException("LocalWorkspace: манифест не прочитан", ex);
                    break;
                }
            }

            //  метаданные обновляем и при неудачном чтении — иначе файл
            //  перечитывался бы при каждом обращении (см. TryStat + RefreshIfChanged)
            _loadedWriteTimeUtc = writeTime;
            _loadedLength = length;

            // Unread file: both indexes are left as they were.
            if (json == null) return false;
            List<ManifestEntry> list;
            try
            {
                // A file holding JSON null yields an empty list, which then clears both indexes.
                list = JsonConvert.DeserializeObject<List<ManifestEntry>>(json) ?? new List<ManifestEntry>();
            }
            catch (Exception ex)
            {
                //  Обнулять манифест нельзя: при следующей записи пропали бы
                //  валидные записи, которые остались в памяти.
                Logger.LogException("LocalWorkspace: манифест повреждён — остаюсь с данными в памяти", ex);
                return false;
            }

            // Indexes are rebuilt only after a successful parse. Duplicate file_ids or paths in
            // the list keep the last one.
            _byFileId.Clear();
            _byLocalPath.Clear();
            foreach (var e in list)
            {
                _byFileId[e.FileId] = e;
                if (!string.IsNullOrEmpty(e.LocalPath))
                    _byLocalPath[e.LocalPath] = e;
            }
            return true;
        }

        /// <summary>
        /// Запись через временный файл → File.Replace, чтобы читатели не видели
        /// частично записанный манифест. Замена не годится, когда файла ещё нет —
        /// тогда обычный Move.
        /// </summary>
        private void SaveManifest()
        {
            // Only _byFileId values are written, and path keys are rebuilt from entries on load,
            // so stale path keys held in memory are not persisted.
            var json = JsonConvert.SerializeObject(_byFileId.Values.ToList(), Formatting.Indented);
            // The process id in the name, e.g. manifest.json.4120.tmp, keeps two processes from
            // writing the same temporary file.
            string temp = ManifestPath + "." + Process.GetCurrentProcess().Id + ".tmp";
            bool saved = false;
            try
            {
                File.WriteAllText(temp, json);
                for (int attempt = 0; attempt < 5 && !saved; attempt++)
                {
                    try
                    {
                        // File.Replace needs an existing destination, so the very first save uses
                        // Move instead.
                        if (File.Exists(ManifestPath))
                            File.Replace(temp, ManifestPath, null);
                        else
                            File.Move(temp, ManifestPath);
                        saved = true;
                    }
                    catch (IOException) { Thread.Sleep(50); }
                    catch (UnauthorizedAccessException) { Thread.Sleep(50); }   // файл на секунды занят антивирусом или поиском
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("LocalWorkspace: временный файл манифеста не записан", ex);
            }

            if (!saved)
            {
                //  совсем не вышло атомарно — пишем в лоб, чтобы сохранить последние данные
                Logger.Log("LocalWorkspace: атомарная замена манифеста не удалась — пишу напрямую");
                // This direct write is not atomic, and any exception from it propagates out of
                // Mutate.
                File.WriteAllText(ManifestPath, json);
            }
            // Removes the temporary file left behind when Replace or Move failed; errors here are
            // ignored.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }

            //  свою собственную запись не считаем чужим изменением — иначе
            //  следующий же RefreshIfChanged перечитал бы файл за нами
            if (TryStat(out var writeTime, out var length))
            {
                _loadedWriteTimeUtc = writeTime;
                _loadedLength = length;
            }
        }
    }
}
