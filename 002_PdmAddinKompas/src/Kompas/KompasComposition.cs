/*
 * Builds the list of files that make up a KOMPAS document being saved, for the PDM side.
 * DirectReferences returns a flat list of immediate references with per-name counts. Collect
 * builds a node map from the root down: assemblies into components, drawings into the models
 * behind their views, and specifications into their attached documents. Linked specifications and
 * their drawings are kept in a separate list and placed above the root. All walkers share one
 * dictionary of nodes and one set of expanded keys, so a file reached twice gets one node and is
 * expanded once. Documents not already open are opened invisibly and closed after use, and read
 * errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdmAddin.Core;
using KompasAPI7;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Состав сохраняемого КОМПАС-документа: сборка → её компоненты, чертёж →
    /// модели его видов, спецификация → подключённые к ней документы.
    /// К модели и сборке дополнительно добавляются привязанные спецификации
    /// и чертежи из них.
    /// </summary>
    internal static class KompasComposition
    {
        /// <summary>
        /// Предохранитель против циклических и чрезмерно глубоких составов.
        /// </summary>
        private const int MaxDepth = 32;

        /// <summary>Только прямые компоненты сборки / прямые модели видов чертежа / документы спецификации.</summary>
        public static List<CadReference> DirectReferences(IKompasDocument doc, CadDocKind kind)
        {
            var result = new List<CadReference>();
            // A null document gives an empty list rather than an exception.
            if (doc == null)
            {
                return result;
            }

            // объединяем экземпляры одной детали — в списке она одна, но сумма позиций видна
            var grouped = new Dictionary<string, CadReference>(StringComparer.OrdinalIgnoreCase);
            // Shared by all three branches below. The first time a name appears, a reference is
            // created with Quantity 0 and appended to result, so result keeps first-seen order and
            // grouped only indexes it. Every call then adds one. For example, three instances of
            // one part give a single entry with Quantity 3. Names are compared ignoring case.
            void Put(string name, string instanceName)
            {
                // Empty names are skipped and never create an entry.
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }
                if (!grouped.TryGetValue(name, out CadReference r))
                {
                    // InstanceName comes from the first instance only; later instances only raise
                    // the count.
                    r = new CadReference { FileName = name, InstanceName = instanceName, Quantity = 0 };
                    grouped[name] = r;
                    result.Add(r);
                }
                r.Quantity += 1;
            }

            // Any other kind, such as a part, falls through and returns an empty list.
            if (kind == CadDocKind.Assembly)
            {
                // Only the first level of the assembly is read here; nested components are not
                // visited.
                foreach (var part in TopLevelParts(doc))
                {
                    ComponentInfo info = ComponentInfo.Read(part);
                    // Virtual components are left out of this flat list, while Collect descends
                    // into them.
                    if (info != null && !info.IsVirtual)
                    {
                        Put(info.PdmName, info.InstanceName);
                    }
                }
            }
            else if (kind == CadDocKind.Drawing)
            {
                foreach (string path in DrawingModelPaths(doc))
                {
                    // Paths are reduced to file names before grouping. Two models with the same
                    // name in different folders therefore become one entry with Quantity 2.
                    Put(Path.GetFileName(path), null);
                }
            }
            else if (kind == CadDocKind.Specification)
            {
                foreach (string path in SpecificationAttachedPaths(doc))
                {
                    Put(Path.GetFileName(path), null);
                }
            }
            return result;
        }

        /// <summary>
        /// Рекурсивный состав. Сборка разворачивается в её компоненты, чертёж —
        /// в модели видов, спецификация — в подключённые к ней документы; к модели
        /// и сборке добавляются привязанные спецификации (AddLinkedSpecifications).
        /// </summary>
        public static List<DependencyNode> Collect(KompasCadHost host, ICadDocument root)
        {
            // Every node lives here under its DependencyNodes.KeyOf key, compared ignoring case.
            // The map is shared by all walkers, so a file reached by several routes stays one node
            // and its fields accumulate.
            var byKey = new Dictionary<string, DependencyNode>(StringComparer.OrdinalIgnoreCase);
            // Keys of nodes whose contents have already been expanded. This stops a file from
            // being opened and walked more than once.
            var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string rootPath = root.Path ?? "";
            // An unsaved root has no path, so its title becomes its name and its key is built from
            // an empty path.
            string rootName = string.IsNullOrEmpty(rootPath) ? root.Title : Path.GetFileName(rootPath);
            DependencyNode rootNode = GetOrAdd(byKey, rootPath, rootName);
            rootNode.Doc = root;
            rootNode.IsRoot = true;
            rootNode.RelationKind = CadRelationKinds.Root;
            rootNode.Quantity = 1;
            rootNode.IsDirty = root.IsDirty;

            // If Native is not an IKompasDocument, doc is null. The assembly and drawing walkers
            // then find nothing, because they reach it only through as-casts.
            IKompasDocument doc = root.Native as IKompasDocument;
            // спецификации, которые окружают корень, добавляются В КОНЦЕ:
            // вставка в середину отсортированного списка смешала бы их уровни с составом
            var reverse = new List<DependencyNode>();
            // An exception here stops the rest of the walk but keeps every node already added. The
            // linked-specification step below still runs.
            try
            {
                switch (root.Kind)
                {
                    case CadDocKind.Assembly:
                        // Direct components of the root start at depth 1, which is what MaxDepth
                        // is counted against.
                        WalkAssembly(host, doc, rootNode, byKey, walked, 1);
                        break;
                    case CadDocKind.Drawing:
                        WalkDrawing(host, doc, rootNode, byKey, walked);
                        break;
                    case CadDocKind.Specification:
                        WalkSpecification(host, doc, rootNode, byKey, walked);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException($"KompasComposition: обход состава '{rootName}' прерван", ex);
            }

            // к модели и сборке может быть привязана спецификация — она и её чертежи добавляются над корнем
            if (root.Kind == CadDocKind.Assembly || root.Kind == CadDocKind.Part)
            {
                try
                {
                    AddLinkedSpecifications(host, doc, rootNode, byKey, reverse);
                }
                catch (Exception ex)
                {
                    Logger.LogException($"KompasComposition: спецификация для '{rootName}' не прочитана", ex);
                }
            }

            DependencyNodes.ComputeDepths(byKey);
            DependencyNodes.PlaceAboveChildren(reverse, byKey);

            // Корень — первым, всегда. Настоящие дети (+1, +2…) — дальше по уровню,
            // узлы над корнем (уровень < 0) — в конце; каждый уровень по имени.
            return byKey.Values
                .OrderBy(n => n.IsRoot ? 0 : n.Depth < 0 ? 2 : 1)
                .ThenBy(n => n.Depth < 0 ? -n.Depth : n.Depth)
                .ThenBy(n => n.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// TopPart is null when the document is not a 3D document or cannot be read, and then
        /// nothing is added.
        /// </summary>
        private static void WalkAssembly(KompasCadHost host, IKompasDocument doc, DependencyNode parent,
            Dictionary<string, DependencyNode> byKey, HashSet<string> walked, int depth)
        {
            IPart7 top = TopPartOf(doc);
            if (top == null)
            {
                return;
            }
            WalkParts(host, top, parent, byKey, walked, depth);
        }

        /// <summary>
        /// Обход состава одного модельного объекта (сборки ИЛИ виртуального узла).
        /// </summary>
        private static void WalkParts(KompasCadHost host, IPart7 owner, DependencyNode parent,
            Dictionary<string, DependencyNode> byKey, HashSet<string> walked, int depth)
        {
            // Virtual nodes are re-walked every time they are met, so the walked set cannot stop a
            // loop through them. This cap is what bounds the recursion, at 32 nested levels below
            // the root.
            if (depth > MaxDepth)
            {
                Logger.Log($"KompasComposition: глубина {MaxDepth} на '{parent.FileName}' — дальше не иду");
                return;
            }

            IParts7 parts;
            try
            {
                // Reading Parts can throw from COM. Only this branch is dropped; the caller's loop
                // goes on with its remaining siblings.
                parts = owner.Parts;
            }
            catch (Exception ex)
            {
                Logger.LogException($"KompasComposition: состав '{parent.FileName}' не прочитан", ex);
                return;
            }
            if (parts == null)
            {
                return;
            }

            foreach (object o in parts)
            {
                // Collection items that are not IPart7 are ignored.
                if (!(o is IPart7 part))
                {
                    continue;
                }
                ComponentInfo info = ComponentInfo.Read(part);
                // Components whose data cannot be read are skipped entirely and get no node.
                if (info == null)
                {
                    continue;
                }
                // The key comes from the component's local path and its PDM name, so identical
                // files in different slots share one node.
                DependencyNode node = GetOrAdd(byKey, info.LocalPath, info.PdmName);
                // Узел, пришедший только из чертежа или спецификации, считался 1 без компонентов — считаем их заново.
                if (node.RelationKind == CadRelationKinds.DrawingModel || node.RelationKind == CadRelationKinds.SpecificationDocument) node.Quantity = 0;
                // Component overrides any earlier kind. If a model was first seen from a drawing
                // with Quantity 1 and then found in two assembly slots, it is reset to 0 and ends
                // at 2. A second assembly occurrence sees Component and is not reset.
                node.RelationKind = CadRelationKinds.Component;
                node.IsVirtual = info.IsVirtual;
                node.IsStub = info.IsStandard;       // стандартное изделие — заготовка без состава
                node.NativeComponent = part;
                node.Quantity += 1;
                DependencyNodes.AddParent(node, parent.FileName);
                parent.ChildKeys.Add(DependencyNodes.NodeKey(node));
                // Properties of a standard item are taken from its first occurrence only.
                if (info.IsStandard && node.StubProperties == null)
                {
                    node.StubProperties = info.Properties;
                }
                // Виртуальный узел — модельный объект сборки, его состав обходится каждый раз;
                // файл компонента — один раз (walked).
                if (!info.IsStandard
                    && (info.IsVirtual || walked.Add(DependencyNodes.NodeKey(node))))
                {
                    // Each nesting level adds one to depth, so the MaxDepth check applies on the
                    // way down.
                    WalkParts(host, part, node, byKey, walked, depth + 1);
                }
            }
        }

        /// <summary>
        /// Each model shown in a view becomes a child of the drawing. The drawing does not count
        /// instances, so the quantity stays at 1 unless an assembly walk has already counted the
        /// model.
        /// </summary>
        private static void WalkDrawing(KompasCadHost host, IKompasDocument doc, DependencyNode parent,
            Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            foreach (string path in DrawingModelPaths(doc))
            {
                string name = Path.GetFileName(path);
                DependencyNode node = GetOrAdd(byKey, path, name);
                // A kind set earlier, for example Component or SpecificationDocument, is kept;
                // only a new node becomes DrawingModel.
                if (string.IsNullOrEmpty(node.RelationKind))
                {
                    node.RelationKind = CadRelationKinds.DrawingModel;
                }
                if (node.Quantity == 0)
                {
                    node.Quantity = 1;
                }
                DependencyNodes.AddParent(node, parent.FileName);
                parent.ChildKeys.Add(DependencyNodes.NodeKey(node));

                // walked.Add runs first, so every model node is marked as expanded even when it is
                // not an assembly. Only assemblies are then opened and walked; parts have no
                // contents to add.
                if (walked.Add(DependencyNodes.NodeKey(node)) && host.IsAssemblyFile(name))
                {
                    WalkAssemblyFile(host, path, node, byKey, walked);
                }
            }
        }

        /// <summary>
        /// Обход сборки по файлу: берётся уже открытый документ или файл открывается скрыто.
        /// </summary>
        private static void WalkAssemblyFile(KompasCadHost host, string path, DependencyNode modelNode,
            Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            // A missing, unopened assembly keeps its node but gets no children.
            if (!File.Exists(path) && host.FindOpenDocument(path) == null)
            {
                Logger.Log($"KompasComposition: сборка '{path}' не найдена на диске — её состав в список не попадёт");
                return;
            }
            // Components of an assembly reached through a drawing start at depth 2, one level
            // below the model node.
            WithDocument(host, path, modelNode, doc => { WalkAssembly(host, doc, modelNode, byKey, walked, 2); });
        }

        /// <summary>
        /// This is a lazy iterator, so the views are read only when the caller enumerates it. It
        /// yields the source file of each association view once, in view order, compared ignoring
        /// case. Paths are returned as stored in the view and are not resolved like specification
        /// links.
        /// </summary>
        internal static IEnumerable<string> DrawingModelPaths(IKompasDocument doc)
        {
            IViews raw = null;
            try
            {
                // A document that is not 2D gives null here and yields nothing.
                raw = (doc as KompasAPI7.IKompasDocument2D)?.ViewsAndLayersManager?.Views;
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: виды чертежа не прочитаны", ex);
            }
            if (raw == null)
            {
                yield break;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in raw)
            {
                string linked = null;
                try
                {
                    // Views that are not association views give null and are skipped by the filter
                    // below.
                    linked = (o as KompasAPI7.IAssociationView)?.SourceFileName;
                }
                catch (Exception ex)
                {
                    Logger.LogException("KompasComposition: ссылка вида не прочитана", ex);
                }
                if (string.IsNullOrWhiteSpace(linked) || !IsPdmFile(linked) || !seen.Add(linked))
                {
                    continue;
                }
                yield return linked;
            }
        }

        /// <summary>Документы, подключённые к спецификации.</summary>
        private static void WalkSpecification(KompasCadHost host, IKompasDocument doc, DependencyNode parent,
            Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            // OrderBy is stable, so non-drawings keep their attached order and come first. An
            // attached model is therefore created with the SpecificationDocument kind and expanded
            // before a drawing could create it as DrawingModel. When the drawing later reaches it,
            // walked already holds its key.
            List<string> attached = SpecificationAttachedPaths(doc)
                .OrderBy(p => host.IsDrawingFile(Path.GetFileName(p)) ? 1 : 0).ToList(); // чертежи — после остальных документов
            // A specification with nothing attached keeps only its own node.
            if (attached.Count == 0)
            {
                Logger.Log($"KompasComposition: у спецификации '{parent.FileName}' нет подключённых документов — в PDM она уйдёт без связей");
                return;
            }

            foreach (string path in attached)
            {
                string name = Path.GetFileName(path);
                DependencyNode node = GetOrAdd(byKey, path, name);
                if (string.IsNullOrEmpty(node.RelationKind))
                {
                    node.RelationKind = CadRelationKinds.SpecificationDocument;
                }
                if (node.Quantity == 0)
                {
                    node.Quantity = 1;
                }
                DependencyNodes.AddParent(node, parent.FileName);
                parent.ChildKeys.Add(DependencyNodes.NodeKey(node));

                // Each attached file is expanded at most once, even when it is also reachable
                // through a drawing or an assembly.
                if (!walked.Add(DependencyNodes.NodeKey(node)))
                {
                    continue;
                }
                // Unlike WalkAssemblyFile, only the disk is checked here. A document that is open
                // but unsaved stays an unexpanded node.
                if (!File.Exists(path))
                {
                    Logger.Log($"KompasComposition: документ спецификации '{path}' не найден на диске — его состав в список не попадёт");
                    continue;
                }
                // Parts and other document types are added as nodes but not expanded.
                if (host.IsAssemblyFile(name))
                {
                    WalkAssemblyFile(host, path, node, byKey, walked);
                }
                else if (host.IsDrawingFile(name))
                {
                    WalkDrawingFile(host, path, node, byKey, walked);
                }
            }
        }

        /// <summary>Подключённый к спецификации чертёж: обходится так же, как корневой чертёж.</summary>
        private static void WalkDrawingFile(KompasCadHost host, string path, DependencyNode drawingNode,
            Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            // The drawing node is passed on, so the models of its views become its children and
            // not the specification's.
            WithDocument(host, path, drawingNode, doc =>
            {
                WalkDrawing(host, doc, drawingNode, byKey, walked);
            });
        }

        /// <summary>
        /// Спецификации, привязанные к модели, и чертежи, подключённые к этим
        /// спецификациям. Они добавляются над корнем.
        /// </summary>
        private static void AddLinkedSpecifications(KompasCadHost host, IKompasDocument doc,
            DependencyNode rootNode, Dictionary<string, DependencyNode> byKey, List<DependencyNode> reverse)
        {
            // An unsaved root has no path. It then has nothing to resolve relative links against
            // and nothing to compare when skipping the model itself.
            string docPath = rootNode.LocalPath;
            if (string.IsNullOrEmpty(docPath))
            {
                return;
            }
            string rootKey = DependencyNodes.NodeKey(rootNode);

            foreach (string specPath in LinkedSpecificationPaths(doc, docPath))
            {
                if (!File.Exists(specPath))
                {
                    Logger.Log($"KompasComposition: к '{rootNode.FileName}' подключена спецификация '{specPath}', но на диске её нет — в список не добавлена");
                    continue;
                }
                string specKey = DependencyNodes.KeyOf(specPath, Path.GetFileName(specPath));
                if (byKey.ContainsKey(specKey))
                {
                    continue; // взаимная ассоциация: корень — в составе своей спецификации, повторно не добавляется
                }
                DependencyNode specNode = GetOrAdd(byKey, specPath, Path.GetFileName(specPath));
                // The specification is tied to the root through both ChildKeys and AddParent, and
                // is kept in reverse so it is placed above the root instead of among its
                // components.
                specNode.RelationKind = CadRelationKinds.SpecificationFor;
                specNode.Quantity = 1;
                specNode.SelectByDefault = true;
                specNode.ChildKeys.Add(rootKey);
                DependencyNodes.AddParent(specNode, rootNode.FileName);
                reverse.Add(specNode);
                Logger.Log($"KompasComposition: спецификация '{specNode.FileName}' добавлена к '{rootNode.FileName}'");

                // чертежи, подключённые к спецификации, добавляются рядом с ней
                var specDocs = new List<string>();
                // The attached paths are copied inside the action because a document opened here
                // is closed as soon as WithDocument returns.
                WithDocument(host, specPath, specNode, specDoc => specDocs.AddRange(SpecificationAttachedPaths(specDoc)));
                foreach (string path in specDocs)
                {
                    if (KompasCadHost.SamePath(path, docPath))
                    {
                        continue; // сама модель
                    }
                    string name = Path.GetFileName(path);
                    // Only drawings are added around the root; any other attached document is
                    // logged and skipped.
                    if (!host.IsDrawingFile(name))
                    {
                        Logger.Log($"KompasComposition: документ спецификации '{name}' — не чертёж сохраняемой модели, в список не добавлен (сохраните спецификацию из её окна)");
                        continue;
                    }
                    if (!File.Exists(path))
                    {
                        Logger.Log($"KompasComposition: чертёж спецификации '{path}' не найден на диске — не добавлен");
                        continue;
                    }
                    string drawingKey = DependencyNodes.KeyOf(path, name);
                    // A drawing already in the map, for example one attached to two
                    // specifications, is not recreated. The specification only gains a link to it,
                    // so two specifications sharing one drawing both list the same key.
                    if (!byKey.TryGetValue(drawingKey, out DependencyNode drawingNode))
                    {
                        drawingNode = GetOrAdd(byKey, path, name);
                        drawingNode.RelationKind = CadRelationKinds.DrawingFor;
                        drawingNode.Quantity = 1;
                        drawingNode.ChildKeys.Add(rootKey);
                        DependencyNodes.AddParent(drawingNode, rootNode.FileName);
                        reverse.Add(drawingNode);
                    }
                    specNode.ChildKeys.Add(drawingKey);
                }
            }
        }

        /// <summary>Документы, подключённые к спецификации, с разрешёнными путями.</summary>
        internal static IEnumerable<string> SpecificationAttachedPaths(IKompasDocument doc)
        {
            // Unlike DrawingModelPaths, this runs at once and returns a list. Each name is
            // resolved through ResolveLinkedPath against the specification's folder, duplicates
            // are removed by resolved path, and only PDM extensions are kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            string docFolder = SafeDirectory(KompasCadHost.SafePathName(doc));
            IAttachedDocuments attached = null;
            try
            {
                // A document that is not a specification gives null and an empty list.
                attached = (doc as KompasAPI7.ISpecificationDocument)?.AttachedDocuments;
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: подключённые документы спецификации не прочитаны", ex);
            }
            if (attached == null)
            {
                return result;
            }

            // If enumeration fails partway, the paths gathered so far are still returned.
            try
            {
                foreach (object o in attached)
                {
                    string raw = null;
                    try
                    {
                        // An item that cannot be read leaves raw null. ResolveLinkedPath then
                        // returns null, and the item is dropped.
                        raw = (o as KompasAPI7.IAttachedDocument)?.Name;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException("KompasComposition: документ спецификации не прочитан", ex);
                    }
                    string full = ResolveLinkedPath(raw, docFolder);
                    if (full != null && IsPdmFile(full) && seen.Add(full))
                    {
                        result.Add(full);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: обход подключённых документов спецификации прерван", ex);
            }
            return result;
        }

        /// <summary>Спецификации модели: из описаний спецификации и из внешних ссылок документа.</summary>
        private static IEnumerable<string> LinkedSpecificationPaths(IKompasDocument doc, string docPath)
        {
            // Two sources are read: the document's specification descriptions and its external
            // file names. Each has its own try, so a failure in one does not lose the other. Only
            // resolved paths ending in .spw are kept, and the seen set removes duplicates across
            // both sources.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            string baseDir = SafeDirectory(docPath);
            void Take(string raw, string source)
            {
                string full = ResolveLinkedPath(raw, baseDir);
                if (full == null)
                {
                    return;
                }
                // The extension is checked after resolution, so a relative name is first turned
                // into a full path.
                if (!string.Equals(SafeExtension(full), ".spw", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (!seen.Add(full))
                {
                    return;
                }
                Logger.Log($"KompasComposition: спецификация модели '{full}' ({source})");
                result.Add(full);
            }

            try
            {
                ISpecificationDescriptions descriptions = doc?.SpecificationDescriptions;
                if (descriptions != null)
                {
                    foreach (object o in descriptions)
                    {
                        string name = null;
                        try
                        {
                            name = (o as KompasAPI7.ISpecificationDescription)?.SpecificationDocumentName;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException("KompasComposition: описание спецификации не прочитано", ex);
                        }
                        Take(name, "описание спецификации");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: описания спецификации модели не прочитаны", ex);
            }

            try
            {
                // External links are read only from documents that implement IKompasDocument1. A
                // result that is not an Array is ignored, and non-string entries become null and
                // are dropped by Take.
                if (doc is KompasAPI7.IKompasDocument1 doc1)
                {
                    if (doc1.get_ExternalFilesNames(false) is Array names)
                    {
                        foreach (object o in names)
                        {
                            Take(o as string, "внешние ссылки");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: внешние ссылки модели не прочитаны", ex);
            }
            return result;
        }

        /// <summary>
        /// Выполняет действие над документом: над уже открытым или над скрыто
        /// открытым с диска (тогда он закрывается после действия).
        /// </summary>
        private static void WithDocument(KompasCadHost host, string path, DependencyNode node, Action<IKompasDocument> action)
        {
            // An already open document is used as is: it is neither opened nor closed, and the
            // node is pointed at its wrapper. Otherwise the file must exist and is opened
            // invisibly. If it cannot be opened, the action does not run and nothing is reported.
            KompasCadDocument open = host.FindOpenDocument(path) as KompasCadDocument;
            IKompasDocument native = open?.Document;
            bool openedHere = false;
            if (native == null)
            {
                if (!File.Exists(path))
                {
                    return;
                }
                native = host.OpenInvisible(path);
                if (native == null)
                {
                    return;
                }
                openedHere = true;
            }
            try
            {
                // node.Doc is set only for documents that were already open, since an invisibly
                // opened one is closed below.
                if (open != null && node != null)
                {
                    node.Doc = open;
                }
                action(native);
            }
            finally
            {
                // The close runs in finally, so a document opened here is closed even if the
                // action throws. The exception then travels on to the caller's catch.
                if (openedHere)
                {
                    host.CloseNative(native);
                }
            }
        }

        /// <summary>Поиск файла по имени в локальном кэше PDM.</summary>
        internal static Func<string, string> LocateCachedFile { get; set; }

        internal static Func<string, bool> IsPdmModelFile { get; set; }

        /// <summary>
        /// Разрешает путь ссылки: относительно папки документа, затем рядом с
        /// документом по имени, затем в кэше PDM; иначе — путь как есть.
        /// </summary>
        private static string ResolveLinkedPath(string raw, string baseDir)
        {
            // Blank input gives null, which every caller treats as no link.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            string path = raw.Trim();
            try
            {
                // Only relative paths are combined with the document folder. GetFullPath also
                // collapses ".." segments.
                if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(baseDir))
                {
                    path = Path.GetFullPath(Path.Combine(baseDir, path));
                }
                if (File.Exists(path))
                {
                    return path;
                }
                // As an example, take a raw link "..\Parts\a.m3d" and a base folder "C:\Proj\Asm".
                // The first try is "C:\Proj\Parts\a.m3d", then "C:\Proj\Asm\a.m3d", then a cache
                // lookup by "a.m3d". If none exists, the first path is returned and callers report
                // it as missing.
                if (!string.IsNullOrEmpty(baseDir))
                {
                    string sibling = Path.Combine(baseDir, Path.GetFileName(path));
                    if (File.Exists(sibling))
                    {
                        return sibling;
                    }
                }
                string cached = null;
                try
                {
                    // The hook may be unset, and then the lookup gives null.
                    cached = LocateCachedFile?.Invoke(Path.GetFileName(path));
                }
                catch (Exception ex)
                {
                    Logger.LogException("KompasComposition: поиск в кэше PDM не удался", ex);
                }
                return !string.IsNullOrEmpty(cached) && File.Exists(cached) ? cached : path;
            }
            catch (Exception)
            {
                // If a path API throws, for example on invalid characters, the value built so far
                // is returned unchanged.
                return path;
            }
        }

        /// <summary>
        /// Gives null for an empty path or one that Path.GetDirectoryName rejects.
        /// </summary>
        private static string SafeDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return Path.GetDirectoryName(path);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives "" for a null path or one that Path.GetExtension rejects.
        /// </summary>
        private static string SafeExtension(string path)
        {
            try
            {
                return Path.GetExtension(path ?? "");
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        /// <summary>
        /// An existing node is returned untouched, so its kind, quantity and links are never reset
        /// here; callers decide what to overwrite. A new node records the file's last write time
        /// when the file exists, and a failure to read it is ignored.
        /// </summary>
        private static DependencyNode GetOrAdd(Dictionary<string, DependencyNode> byKey, string path, string fileName)
        {
            string key = DependencyNodes.KeyOf(path, fileName);
            if (byKey.TryGetValue(key, out DependencyNode node))
            {
                return node;
            }
            // A null path is stored as "" so LocalPath is never null.
            node = new DependencyNode { FileName = fileName, LocalPath = path ?? "" };
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    node.LocalModifiedAt = File.GetLastWriteTime(path);
                }
            }
            catch
            {
                // дата изменения необязательна
            }
            byKey[key] = node;
            return node;
        }

        /// <summary>
        /// The check is case-insensitive on the extension alone, so ".M3D" passes and a name with
        /// no extension fails.
        /// </summary>
        internal static bool IsPdmFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                return PdmExtensions.Contains(Path.GetExtension(path));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        internal static IPart7 TopPartOf(IKompasDocument doc)
        {
            try
            {
                // Any document that is not 3D gives null, the same as a failed read.
                return (doc as KompasAPI7.IKompasDocument3D)?.TopPart;
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: TopPart не прочитан", ex);
                return null;
            }
        }

        /// <summary>
        /// This lazy iterator yields only the first level under TopPart, skipping items that are
        /// not IPart7.
        /// </summary>
        private static IEnumerable<IPart7> TopLevelParts(IKompasDocument doc)
        {
            IParts7 parts = null;
            try
            {
                parts = TopPartOf(doc)?.Parts;
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasComposition: состав верхнего уровня не прочитан", ex);
            }
            if (parts == null)
            {
                yield break;
            }
            foreach (object o in parts)
            {
                if (o is IPart7 part)
                {
                    yield return part;
                }
            }
        }

        /// <summary>
        /// Only these extensions are accepted by IsPdmFile. LinkedSpecificationPaths narrows its
        /// results further, to .spw alone.
        /// </summary>
        private static readonly HashSet<string> PdmExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".m3d", ".a3d", ".cdw", ".spw", ".frw"
        };
    }
}
