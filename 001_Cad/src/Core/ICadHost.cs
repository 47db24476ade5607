/*
 * Abstracts the CAD application for the add-in. It classifies files by name, gives a default
 * extension per kind and reaches the open documents. It opens, closes and activates documents,
 * collects a root document's dependency nodes and loads each one, and searches for related
 * drawings. Open and Activate return failure codes through out parameters, and FindRelatedDrawings
 * reports progress through a three-argument callback.
 */
using System;
using System.Collections.Generic;

namespace PdmAddin.Core
{
    /// <summary>CAD-приложение, в котором работает надстройка.</summary>
    public interface ICadHost
    {
        string Name { get; }
        bool KeepsStandardPartsAsStubs { get; }

        CadDocKind Classify(string fileName);
        bool IsAssemblyFile(string fileName);
        bool IsDrawingFile(string fileName);
        string DefaultExtension(CadDocKind kind);

        ICadDocument GetActiveDocument();
        ICadDocument FindOpenDocument(string path);
        IReadOnlyList<ICadDocument> GetOpenDocuments();
        ICadDocument Open(string path, out int errorCode);
        void Close(ICadDocument doc);
        bool Activate(string path, out int errorCode);

        List<DependencyNode> CollectDependencies(ICadDocument root);
        ICadDocument EnsureLoaded(DependencyNode node);

        List<RelatedDrawing> FindRelatedDrawings(
            ISet<string> modelFileNames,
            IList<DrawingSearchScope> scopes,
            IList<string> manifestDrawings,
            ISet<string> excludePaths,
            Action<int, int, string> progress);
    }
}
