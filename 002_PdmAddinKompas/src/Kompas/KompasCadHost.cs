/*
 * Adapts a KOMPAS-3D IApplication to ICadHost. It classifies files by extension, finds, lists,
 * opens, activates and closes documents, and returns them wrapped in KompasCadDocument. Opening
 * first rejects files of a foreign CAD system, then reuses a document already open under the same
 * path. Otherwise it calls Documents.Open inside a SilentScope, with the KOMPAS error cleared
 * first so that the code read afterwards belongs to that call. Dependency collection and drawing
 * search are passed to KompasComposition and KompasRelatedDrawings. SilentScope switches the
 * application's HideMessage mode for a using block and restores the saved mode on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Kompas6Constants;                        // ksHideMessageEnum, DocumentCloseOptions
using KompasAPI7;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Адаптер <see cref="ICadHost"/> над КОМПАС-3D.
    /// </summary>
    public sealed class KompasCadHost : ICadHost
    {
        /// <summary>
        /// Never null after construction; shared with KompasCadDocument and SilentScope through
        /// App.
        /// </summary>
        private readonly IApplication _app;

        public KompasCadHost(IApplication app)
        {
            _app = app ?? throw new ArgumentNullException("app");
            // Runs once when the host is built; the methods below call KompasThread.Check before
            // working with the application.
            KompasThread.CaptureOwner();
        }

        public string Name { get { return "КОМПАС-3D"; } }

        public bool KeepsStandardPartsAsStubs { get { return true; } }

        /// <summary>Внутреннее приложение КОМПАС (для переработки ссылок).</summary>
        internal IApplication App { get { return _app; } }

        /// <summary>
        /// The extension is lowercased, so "Shaft.M3D" is a Part. Path characters rejected by
        /// GetExtension raise ArgumentException, which maps to Other.
        /// </summary>
        public CadDocKind Classify(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return CadDocKind.Other;
            string ext;
            try { ext = Path.GetExtension(fileName).ToLowerInvariant(); }
            catch (ArgumentException) { return CadDocKind.Other; }
            switch (ext)
            {
                case ".m3d": return CadDocKind.Part;
                case ".a3d": return CadDocKind.Assembly;
                case ".cdw": return CadDocKind.Drawing;
                case ".spw": return CadDocKind.Specification;
                default:     return CadDocKind.Other;
            }
        }

        public bool IsAssemblyFile(string fileName)
        {
            return Classify(fileName) == CadDocKind.Assembly;
        }

        public bool IsDrawingFile(string fileName)
        {
            return Classify(fileName) == CadDocKind.Drawing;
        }

        /// <summary>
        /// Part and every unlisted kind both get ".m3d".
        /// </summary>
        public string DefaultExtension(CadDocKind kind)
        {
            switch (kind)
            {
                case CadDocKind.Assembly:      return ".a3d";
                case CadDocKind.Drawing:       return ".cdw";
                case CadDocKind.Specification: return ".spw";
                default:                       return ".m3d";
            }
        }

        /// <summary>Обёртка нативного документа (<c>null</c> — нечего оборачивать).</summary>
        internal ICadDocument Wrap(IKompasDocument doc)
        {
            // Each call builds a new wrapper, so two calls for the same document return different
            // objects.
            return doc == null ? null : new KompasCadDocument(this, doc);
        }

        public ICadDocument GetActiveDocument()
        {
            KompasThread.Check("GetActiveDocument");
            // No active document gives null, and so does a failed COM call.
            try { return Wrap(_app.ActiveDocument); }
            catch (Exception ex)
            {
                Logger.LogException("KompasCadHost.GetActiveDocument не удался", ex);
                return null;
            }
        }

        public ICadDocument FindOpenDocument(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            KompasThread.Check("FindOpenDocument");
            try
            {
                // A linear scan over all open documents, comparing paths with SamePath.
                foreach (IKompasDocument doc in EnumerateDocuments())
                    if (SamePath(SafePathName(doc), path)) return Wrap(doc);
            }
            catch (Exception ex)
            {
                // A failed search is logged and returns null, the same result as a document that
                // is not open.
                Logger.LogException("KompasCadHost.FindOpenDocument: поиск не удался", ex);
            }
            return null;
        }

        public IReadOnlyList<ICadDocument> GetOpenDocuments()
        {
            KompasThread.Check("GetOpenDocuments");
            var result = new List<ICadDocument>();
            try
            {
                // If enumeration fails midway, the documents wrapped so far are still returned.
                foreach (IKompasDocument doc in EnumerateDocuments())
                    result.Add(Wrap(doc));
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasCadHost.GetOpenDocuments: обход документов не удался", ex);
            }
            return result;
        }

        public ICadDocument Open(string path, out int errorCode)
        {
            // errorCode is 0 on success, -2 for a foreign CAD file, the COM HRESULT on an
            // exception, and otherwise the KOMPAS error or -1.
            errorCode = 0;
            KompasThread.Check("Open");

            // Файл другой САПР в КОМПАС не открывается.
            if (CadFileCatalog.IsForeign(this, path))
            {
                Logger.Log($"KompasCadHost.Open: '{path}' — файл {CadFileCatalog.CadOf(path)}, не открываю");
                errorCode = -2;
                return null;
            }

            ICadDocument already = FindOpenDocument(path);
            // An already open document is brought forward and returned with errorCode 0; the
            // outcome of the activation is ignored.
            if (already != null) { Activate(path, out _); return already; }

            // Открытие видимым (второй параметр) и на запись (третий параметр — только чтение = false).
            IKompasDocument doc = null;
            // The message mode here differs from the one Run uses for document saves.
            using (new SilentScope(_app, Kompas6Constants.ksHideMessageEnum.ksHideMessageNo))
            {
                try
                {
                    ClearError();
                    // Opened visible and writable.
                    doc = _app.Documents.Open(path, true, false);
                }
                catch (COMException ex)
                {
                    Logger.LogException($"KompasCadHost.Open: '{path}'", ex);
                    errorCode = ex.ErrorCode != 0 ? ex.ErrorCode : -1;
                    return null;
                }
            }

            if (doc == null)
            {
                errorCode = LastErrorCode(-1);
                Logger.Log($"KompasCadHost.Open: КОМПАС не открыл '{path}' (код {errorCode}: {LastErrorText()})");
                return null;
            }
            return Wrap(doc);
        }

        public void Close(ICadDocument doc)
        {
            // Only KompasCadDocument wrappers are closed; anything else is ignored. Unsaved
            // changes are discarded, and exceptions from Close are not caught here.
            IKompasDocument native = (doc as KompasCadDocument)?.Document;
            if (native == null) return;
            KompasThread.Check("Close");
            native.Close(Kompas6Constants.DocumentCloseOptions.kdDoNotSaveChanges);
        }

        public bool Activate(string path, out int errorCode)
        {
            errorCode = 0;
            KompasThread.Check("Activate");
            try
            {
                // A path that is not open and an exception both give errorCode -1.
                IKompasDocument doc = (FindOpenDocument(path) as KompasCadDocument)?.Document;
                if (doc == null) { errorCode = -1; return false; }
                doc.Active = true;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException($"KompasCadHost.Activate: не удалось активировать '{path}'", ex);
                errorCode = -1;
                return false;
            }
        }

        public List<DependencyNode> CollectDependencies(ICadDocument root)
        {
            var result = new List<DependencyNode>();
            // A null root gives an empty list without calling KompasComposition.
            if (root == null) return result;
            KompasThread.Check("CollectDependencies");
            return KompasComposition.Collect(this, root);
        }

        public ICadDocument EnsureLoaded(DependencyNode node)
        {
            if (node == null) return null;
            // The checks run in order: already loaded, then stub or virtual nodes, then a missing
            // local path, each returning without opening anything.
            if (node.Doc != null) return node.Doc;
            if (node.IsStub || node.IsVirtual) return null;
            if (string.IsNullOrEmpty(node.LocalPath)) return null;

            // Документ уже открыт: в нём могут быть несохранённые правки — подключаем его как есть
            ICadDocument open = FindOpenDocument(node.LocalPath);
            // A document already open is reused together with its current dirty flag, so unsaved
            // edits are not lost by reopening.
            if (open != null)
            {
                node.Doc = open;
                node.IsDirty = open.IsDirty;
                return open;
            }

            // A missing file returns null before Open is tried, so no KOMPAS error is produced.
            if (!File.Exists(node.LocalPath)) return null;
            ICadDocument doc = Open(node.LocalPath, out int errorCode);
            if (doc == null)
            {
                Logger.Log($"KompasCadHost.EnsureLoaded: не удалось открыть '{node.LocalPath}' " +
                           $"(ошибка {errorCode})");
                return null;
            }
            Logger.Log($"KompasCadHost.EnsureLoaded: '{node.LocalPath}' открыт для сохранения");
            node.Doc = doc;
            // The node records whether the freshly opened document already has unsaved changes.
            node.IsDirty = doc.IsDirty;
            return doc;
        }

        public List<RelatedDrawing> FindRelatedDrawings(ISet<string> modelFileNames,
                                                        IList<DrawingSearchScope> scopes,
                                                        IList<string> manifestDrawings,
                                                        ISet<string> excludePaths,
                                                        Action<int, int, string> progress)
        {
            KompasThread.Check("FindRelatedDrawings");
            return KompasRelatedDrawings.Find(this, modelFileNames, scopes,
                manifestDrawings, excludePaths, progress);
        }

        /// <summary>
        /// Открыть документ невидимым и только для чтения. <c>null</c> — не открылся.
        /// </summary>
        internal IKompasDocument OpenInvisible(string path)
        {
            // Unlike Open, no error code comes back; every failure, including a foreign file,
            // returns null.
            if (string.IsNullOrEmpty(path)) return null;
            if (CadFileCatalog.IsForeign(this, path))
            {
                Logger.Log($"KompasCadHost.OpenInvisible: '{path}' — файл {CadFileCatalog.CadOf(path)}, не открываю");
                return null;
            }
            KompasThread.Check("OpenInvisible");
            using (new SilentScope(_app, Kompas6Constants.ksHideMessageEnum.ksHideMessageNo))
            {
                try
                {
                    ClearError();
                    // readOnly = true — только чтение
                    IKompasDocument doc = _app.Documents.Open(path, false, true);
                    if (doc == null)
                        Logger.Log($"KompasCadHost.OpenInvisible: КОМПАС не открыл '{path}' " +
                                   $"(код {LastErrorCode(-1)}: {LastErrorText()})");
                    return doc;
                }
                catch (Exception ex)
                {
                    Logger.LogException($"KompasCadHost.OpenInvisible: '{path}'", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// То же открытие невидимым, но документ открывается на правку
        /// (<c>readOnly = false</c> — третий параметр КОМПАС <c>IDocuments.Open</c>).
        /// Открылся только для чтения — закрывается и возвращается <c>null</c>:
        /// переработка ссылок обязана получать писабельный документ.
        /// </summary>
        internal IKompasDocument OpenInvisibleForEdit(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (CadFileCatalog.IsForeign(this, path))
            {
                Logger.Log($"KompasCadHost.OpenInvisibleForEdit: '{path}' — файл {CadFileCatalog.CadOf(path)}, не открываю");
                return null;
            }
            KompasThread.Check("OpenInvisibleForEdit");
            using (new SilentScope(_app, Kompas6Constants.ksHideMessageEnum.ksHideMessageNo))
            {
                try
                {
                    ClearError();
                    // Opened invisible, with the third argument false asking for a writable
                    // document.
                    IKompasDocument doc = _app.Documents.Open(path, false, false);
                    if (doc == null)
                        Logger.Log($"KompasCadHost.OpenInvisibleForEdit: КОМПАС не открыл '{path}' " +
                                   $"(код {LastErrorCode(-1)}: {LastErrorText()})");
                    else if (SafeReadOnly(doc))
                    {
                        Logger.Log($"KompasCadHost.OpenInvisibleForEdit: '{path}' открылся только для чтения — закрываю");
                        CloseNative(doc);
                        return null;
                    }
                    return doc;
                }
                catch (Exception ex)
                {
                    Logger.LogException($"KompasCadHost.OpenInvisibleForEdit: '{path}'", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// If ReadOnly cannot be read, the document is treated as writable.
        /// </summary>
        private static bool SafeReadOnly(IKompasDocument doc)
        {
            try { return doc.ReadOnly; } catch { return false; }
        }

        /// <summary>
        /// Перечитать изменённые на диске файлы, на которые ссылаются документы
        /// (<c>IApplicationServises.ReloadChangedObserverFiles</c>). Не критично.
        /// </summary>
        internal void ReloadChangedFiles()
        {
            try
            {
                // If the cast to IApplicationServises fails, done is false; the result is only
                // logged and never returned.
                bool done = (_app as IApplicationServises)?.ReloadChangedObserverFiles() ?? false;
                Logger.Log($"KompasCadHost.ReloadChangedFiles: ReloadChangedObserverFiles = {done}");
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasCadHost.ReloadChangedFiles не удался (не критично)", ex);
            }
        }

        /// <summary>Закрыть нативный документ без сохранения (не критично).</summary>
        internal void CloseNative(IKompasDocument doc)
        {
            if (doc == null) return;
            // Changes are discarded, and a failure is only logged.
            try { doc.Close(Kompas6Constants.DocumentCloseOptions.kdDoNotSaveChanges); }
            catch (Exception ex) { Logger.LogException("KompasCadHost.CloseNative: документ не закрыт (не критично)", ex); }
        }

        // ---------- служебное ----------

        private IEnumerable<IKompasDocument> EnumerateDocuments()
        {
            var docs = _app.Documents;
            // The method is an iterator, so nothing runs until the first MoveNext; a null
            // Documents collection yields nothing.
            if (docs == null) yield break;

            // Сначала снимок списка документов, затем выдача
            var native = new List<IKompasDocument>();
            // The whole collection is copied before the first yield, so a caller that opens or
            // closes documents while iterating does not change the COM collection under the loop.
            // Items that are not IKompasDocument are skipped.
            foreach (object item in docs)
                if (item is IKompasDocument doc) native.Add(doc);
            foreach (IKompasDocument doc in native)
                yield return doc;
        }

        internal static string SafePathName(IKompasDocument doc)
        {
            // Never null: an unsaved document, a null argument or a failed read all give "".
            try { return doc?.PathName ?? ""; }
            catch { return ""; }
        }

        internal static bool SamePath(string a, string b)
        {
            // An empty side never matches, so two unsaved documents are never treated as the same
            // file.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                // Example: "C:\Work\..\Work\a.m3d" and "c:\work\a.m3d" both resolve to the same
                // full path and match, and a trailing backslash is ignored. Paths that GetFullPath
                // rejects compare as different.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\'),
                                     Path.GetFullPath(b).TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal void ClearError()
        {
            // Called before each KOMPAS call whose error code is read afterwards; failures are
            // ignored.
            try { _app.KompasError?.Clear(); } catch { }
        }

        internal int LastErrorCode(int fallback)
        {
            try
            {
                int code = _app.KompasError?.Code ?? 0;
                // A code of 0 means no error, so the fallback is returned. Save and Open pass -1
                // to guarantee a non-zero failure code, while Run passes 0 to detect whether any
                // error occurred.
                return code != 0 ? code : fallback;
            }
            catch { return fallback; }
        }

        internal string LastErrorText()
        {
            // Returns "" rather than null when no description is available.
            try { return _app.KompasError?.Description ?? ""; } catch { return ""; }
        }
    }

    /// <summary>
    /// Переключение режима сообщений КОМПАС (<c>IApplication.HideMessage</c>) на время
    /// операции. Исходный режим возвращается в <see cref="Dispose"/>.
    /// </summary>
    internal sealed class SilentScope : IDisposable
    {
        private readonly IApplication _app;
        private readonly Kompas6Constants.ksHideMessageEnum _previous;
        /// <summary>
        /// Set only when both reading and setting HideMessage succeeded, so Dispose never writes
        /// back a mode it did not read.
        /// </summary>
        private readonly bool _changed;

        public SilentScope(IApplication app, Kompas6Constants.ksHideMessageEnum mode)
        {
            _app = app;
            try
            {
                // The current mode is read before it is changed; if the read throws, the mode is
                // left as it was.
                _previous = app.HideMessage;
                app.HideMessage = mode;
                _changed = true;
            }
            catch (Exception ex)
            {
                Logger.LogException("SilentScope: не удалось переключить HideMessage (продолжаем с диалогами)", ex);
            }
        }

        public void Dispose()
        {
            // Does nothing when the constructor failed to switch modes; a failed restore is only
            // logged.
            if (!_changed) return;
            try { _app.HideMessage = _previous; }
            catch (Exception ex) { Logger.LogException("SilentScope: не удалось вернуть HideMessage", ex); }
        }
    }
}
