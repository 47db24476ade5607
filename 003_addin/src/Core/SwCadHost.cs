/*
 * Adapts a SolidWorks application object to the ICadHost interface. A document's kind is decided
 * from its file extension alone. Every platform document handed out is wrapped in a new
 * SwCadDocument through Wrap, so two calls for the same model give two wrapper objects. Open
 * documents are found by walking the GetFirstDocument/GetNext chain, and Open relies on that
 * lookup to return what it just opened. Dependency work is delegated to DependencyCollector, which
 * receives this host, and drawing search to RelatedDrawingFinder, which receives the raw
 * application.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    public sealed class SwCadHost : ICadHost
    {
        private readonly ISldWorks _swApp;

        public SwCadHost(ISldWorks swApp)
        {
            // A null application is rejected at construction, so later members use _swApp without
            // null checks.
            _swApp = swApp ?? throw new ArgumentNullException("swApp");
        }

        public string Name { get { return "SolidWorks"; } }

        public bool KeepsStandardPartsAsStubs { get { return false; } }

        internal ISldWorks SwApp { get { return _swApp; } }

        public CadDocKind Classify(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return CadDocKind.Other;
            // The extension is lower-cased, so "A.SLDASM" classifies as Assembly; a missing or
            // unknown extension gives Other.
            string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".sldprt") return CadDocKind.Part;
            if (ext == ".sldasm") return CadDocKind.Assembly;
            if (ext == ".slddrw") return CadDocKind.Drawing;
            return CadDocKind.Other;
        }

        public bool IsAssemblyFile(string fileName) { return Classify(fileName) == CadDocKind.Assembly; }

        public bool IsDrawingFile(string fileName) { return Classify(fileName) == CadDocKind.Drawing; }

        public string DefaultExtension(CadDocKind kind)
        {
            switch (kind)
            {
                case CadDocKind.Assembly: return ".sldasm";
                case CadDocKind.Drawing: return ".slddrw";
                // Part and Other both fall back to the part extension.
                default: return ".sldprt";
            }
        }

        /// <summary>Код типа документа SolidWorks для OpenDoc6 по расширению файла.</summary>
        private int DocTypeCode(string fileName)
        {
            switch (Classify(fileName))
            {
                case CadDocKind.Assembly: return (int)swDocumentTypes_e.swDocASSEMBLY;
                case CadDocKind.Drawing: return (int)swDocumentTypes_e.swDocDRAWING;
                // Other also maps to the part type, so OpenDoc6 is asked to open unknown files as
                // parts.
                default: return (int)swDocumentTypes_e.swDocPART;
            }
        }

        internal ICadDocument Wrap(IModelDoc2 doc)
        {
            return doc == null ? null : new SwCadDocument(this, _swApp, doc);
        }

        public ICadDocument GetActiveDocument()
        {
            try
            {
                // An error from the active-document query is logged and reported as no active
                // document.
                return Wrap(SwCompat.GetActiveDoc(_swApp));
            }
            catch (Exception e)
            {
                Logger.LogException("SwCadHost.GetActiveDocument не удался", e);
                return null;
            }
        }

        public ICadDocument FindOpenDocument(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                SldWorks swLate = (SldWorks)_swApp;
                ModelDoc2 doc = swLate.GetFirstDocument() as ModelDoc2;
                while (doc != null)
                {
                    // Paths are compared ignoring case, and the first match in the document chain
                    // wins; a failure anywhere ends the search with null.
                    if (string.Equals(doc.GetPathName(), path, StringComparison.OrdinalIgnoreCase))
                        return Wrap(doc);
                    doc = doc.GetNext() as ModelDoc2;
                }
            }
            catch (Exception e) { Logger.LogException("FindOpenDocument: поиск не удался", e); }
            return null;
        }

        public IReadOnlyList<ICadDocument> GetOpenDocuments()
        {
            var result = new List<ICadDocument>();
            try
            {
                SldWorks swLate = (SldWorks)_swApp;
                ModelDoc2 doc = swLate.GetFirstDocument() as ModelDoc2;
                while (doc != null)
                {
                    // The next link is fetched before wrapping; if the walk throws, the documents
                    // gathered so far are returned.
                    ModelDoc2 next = doc.GetNext() as ModelDoc2;
                    result.Add(Wrap(doc));
                    doc = next;
                }
            }
            catch (Exception e) { Logger.LogException("GetOpenDocuments: обход открытых документов не удался", e); }
            return result;
        }

        public ICadDocument Open(string path, out int errorCode)
        {
            int err = 0;
            int warn = 0;
            // Opening is silent; the call's return value and warnings are discarded, and only the
            // error code is passed out.
            _swApp.OpenDoc6(path, DocTypeCode(path), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
            errorCode = err;
            // The result is looked up by path, so a failed open, or a path that does not match the
            // stored path name, yields null.
            return FindOpenDocument(path);
        }

        public void Close(ICadDocument doc)
        {
            if (doc == null) return;
            string title = doc.Title;
            // A document without a title cannot be closed by name, so it is skipped.
            if (string.IsNullOrEmpty(title)) return;
            // CloseDoc принимает имя документа (название окна); SolidWorks сам найдёт нужный документ.
            _swApp.CloseDoc(title);
        }

        public bool Activate(string path, out int errorCode)
        {
            int err = 0;
            try
            {
                // The activated document is not rebuilt.
                _swApp.ActivateDoc3(path, true, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
            }
            catch (Exception e)
            {
                Logger.LogException("SwCadHost.Activate: не удалось активировать '" + path + "'", e);
                // If the call throws before setting an error code, -1 is reported so the caller
                // still sees a non-zero code.
                errorCode = err == 0 ? -1 : err;
                return false;
            }
            errorCode = err;
            // Success means a zero error code.
            return err == 0;
        }

        public List<DependencyNode> CollectDependencies(ICadDocument root)
        {
            // Only an SwCadDocument root exposes a model; any other document type or a null root
            // yields an empty list.
            IModelDoc2 rootDoc = (root as SwCadDocument)?.Model;
            if (rootDoc == null) return new List<DependencyNode>();
            return DependencyCollector.Collect(this, rootDoc);
        }

        public ICadDocument EnsureLoaded(DependencyNode node)
        {
            return DependencyCollector.EnsureLoaded(this, node);
        }

        public List<RelatedDrawing> FindRelatedDrawings(
            System.Collections.Generic.ISet<string> modelFileNames,
            System.Collections.Generic.IList<DrawingSearchScope> scopes,
            System.Collections.Generic.IList<string> manifestDrawings,
            System.Collections.Generic.ISet<string> excludePaths,
            Action<int, int, string> progress)
        {
            return RelatedDrawingFinder.Find(_swApp, modelFileNames, scopes, manifestDrawings, excludePaths, progress);
        }
    }
}
