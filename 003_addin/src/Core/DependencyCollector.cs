/*
 * Builds a flat, de-duplicated dependency list for a root document by walking the open SolidWorks
 * model. Assemblies contribute their top-level unsuppressed components, drawings contribute the
 * models their views reference, and each reached document is walked in turn. Two collections are
 * shared through the recursion: byKey holds one node per DependencyNodes.KeyOf key, compared
 * ignoring case, and walked records which nodes have already been expanded, so a shared
 * subassembly is expanded only once. Nodes collect parents, child keys, quantity and relation
 * kind; depths are computed at the end, and the list is sorted root first, then by depth and file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    /// <summary>
    /// Считывает граф зависимостей корня по живой модели САПР:
    /// компоненты сборок и модели, на которые ссылаются чертежи.
    /// </summary>
    public static class DependencyCollector
    {
        public const string KindComponent = CadRelationKinds.Component;
        public const string KindDrawingModel = CadRelationKinds.DrawingModel;
        public const string KindDrawingFor = CadRelationKinds.DrawingFor;

        public static List<DependencyNode> Collect(SwCadHost host, IModelDoc2 rootDoc)
        {
            var byKey = new Dictionary<string, DependencyNode>(StringComparer.OrdinalIgnoreCase);
            var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // An unsaved root has no path, so its title is used as the file name.
            string rootPath = SafePath(rootDoc);
            string rootName = string.IsNullOrEmpty(rootPath) ? SafeTitle(rootDoc) : System.IO.Path.GetFileName(rootPath);

            DependencyNode root = GetOrAdd(host, byKey, rootPath, rootName, rootDoc, null);
            root.IsRoot = true;
            root.RelationKind = CadRelationKinds.Root;
            root.Quantity = 1;

            try
            {
                // A failure anywhere in the walk is logged and stops it, but the nodes gathered so
                // far are still returned.
                Walk(host, rootDoc, root, byKey, walked);
            }
            catch (Exception ex)
            {
                Logger.LogException("DependencyCollector: обход дерева прерван", ex);
            }

            DependencyNodes.ComputeDepths(byKey);
            // Sort order is root first, then shallower depth, then file name ignoring case.
            return byKey.Values
                .OrderBy(n => n.IsRoot ? 0 : 1).ThenBy(n => n.Depth)
                .ThenBy(n => n.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Получает документ узла через его живой компонент (NativeComponent),
        /// если документ ещё не получен.
        /// </summary>
        public static ICadDocument EnsureLoaded(SwCadHost host, DependencyNode node)
        {
            if (node == null) return null;
            // An already-loaded node returns its cached wrapper; only nodes that hold a live
            // component can be loaded here, and all others return null.
            if (node.Doc != null) return node.Doc;
            Component2 comp = node.NativeComponent as Component2;
            if (comp == null) return null;

            // Resolving changes the component's suppression state in the open assembly, which is a
            // side effect on the model.
            IModelDoc2 doc = ResolveComponentDoc(comp);
            if (doc == null) return null;

            node.Doc = host.Wrap(doc);
            // The dirty flag is best effort; if GetSaveFlag throws, the previous value is kept.
            try { node.IsDirty = doc.GetSaveFlag(); } catch { }
            return node.Doc;
        }

        // --- обход ---

        private static void Walk(SwCadHost host, IModelDoc2 doc, DependencyNode node,
                                 Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            // HashSet.Add returns false for a key seen before, so each node is expanded once.
            // Example: subassembly S used twice in the root gets Quantity 2, but its parts are
            // counted only per occurrence inside S, not multiplied by 2.
            if (!walked.Add(DependencyNodes.KeyOf(node.LocalPath, node.FileName))) return;

            var asm = doc as AssemblyDoc;
            if (asm != null)
            {
                WalkAssembly(host, asm, node, byKey, walked);
                return;
            }
            // Parts and other document types are not expanded and stay as leaves.
            if (doc is DrawingDoc)
                WalkDrawing(host, doc, node, byKey, walked);
        }

        private static void WalkAssembly(SwCadHost host, AssemblyDoc asmDoc, DependencyNode parent,
                                         Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            // GetComponents(true) returns only top-level components, so deeper levels are reached
            // through recursion.
            object[] comps = asmDoc.GetComponents(true) as object[];
            if (comps == null) return;

            foreach (object o in comps)
            {
                Component2 comp = o as Component2;
                if (comp == null) continue;
                // If the suppression query throws, the component is treated as unsuppressed and
                // kept.
                try { if (comp.IsSuppressed()) continue; } catch { }

                string path = SafeComponentPath(comp);
                if (string.IsNullOrEmpty(path)) continue;
                string fileName = System.IO.Path.GetFileName(path);

                // An unloaded part stays without a document and can be loaded later through
                // EnsureLoaded; only assembly files are resolved now.
                IModelDoc2 childDoc = SafeGetModelDoc(comp);
                // Незагруженная подсборка разрешается, чтобы обойти и её компоненты.
                if (childDoc == null && host.IsAssemblyFile(fileName))
                    childDoc = ResolveComponentDoc(comp);

                DependencyNode node = GetOrAdd(host, byKey, path, fileName, childDoc, comp);
                // Узел, пришедший только из чертежа, считался 1 без компонентов — считаем компоненты заново.
                if (node.RelationKind == KindDrawingModel && node.NativeComponent == comp) node.Quantity = 0;
                // The relation kind is overwritten by whichever edge reaches the node last.
                node.RelationKind = KindComponent;
                DependencyNodes.AddParent(node, parent.FileName);
                node.Quantity += 1;
                parent.ChildKeys.Add(DependencyNodes.KeyOf(node.LocalPath, node.FileName));

                if (childDoc != null)
                    Walk(host, childDoc, node, byKey, walked);
            }
        }

        /// <summary>
        /// Зависимости чертежа — все модели, на которые ссылаются его виды, платформенным
        /// вызовом GetReferencedModels.
        /// </summary>
        private static void WalkDrawing(SwCadHost host, IModelDoc2 drawDoc, DependencyNode parent,
                                        Dictionary<string, DependencyNode> byKey, HashSet<string> walked)
        {
            foreach (IModelDoc2 refDoc in DrawingExtractor.GetReferencedModels(drawDoc))
            {
                string path = SafePath(refDoc);
                if (string.IsNullOrEmpty(path)) continue;

                // No component is passed, so a drawing edge never sets NativeComponent.
                DependencyNode node = GetOrAdd(host, byKey, path, System.IO.Path.GetFileName(path), refDoc, null);
                node.RelationKind = KindDrawingModel;
                DependencyNodes.AddParent(node, parent.FileName);
                // A node already counted as a component keeps its quantity; a new node gets 1.
                if (node.Quantity == 0) node.Quantity = 1;
                parent.ChildKeys.Add(DependencyNodes.KeyOf(node.LocalPath, node.FileName));

                // Referenced models are walked too, so an assembly shown on a drawing brings in
                // its own components.
                Walk(host, refDoc, node, byKey, walked);
            }
        }

        // --- вспомогательные ---

        private static DependencyNode GetOrAdd(SwCadHost host, Dictionary<string, DependencyNode> byKey,
                                               string path, string fileName, IModelDoc2 doc, Component2 comp)
        {
            string key = DependencyNodes.KeyOf(path, fileName);
            DependencyNode node;
            if (!byKey.TryGetValue(key, out node))
            {
                node = new DependencyNode { FileName = fileName, LocalPath = path,
                    IsVirtual = !string.IsNullOrEmpty(fileName) && fileName.Contains("^") };
                byKey[key] = node;
            }
            // Doc, NativeComponent and modification time are filled only while empty, so the first
            // non-null value wins on later visits.
            if (node.Doc == null && doc != null)
            {
                node.Doc = host.Wrap(doc);
                try { node.IsDirty = doc.GetSaveFlag(); } catch { }
            }
            if (node.NativeComponent == null && comp != null)
                node.NativeComponent = comp;
            if (node.LocalModifiedAt == null && !string.IsNullOrEmpty(path))
            {
                try
                {
                    // A missing file or an I/O error leaves LocalModifiedAt null.
                    if (System.IO.File.Exists(path))
                        node.LocalModifiedAt = System.IO.File.GetLastWriteTime(path);
                }
                catch { }
            }
            return node;
        }

        private static IModelDoc2 SafeGetModelDoc(Component2 comp)
        {
            try { return comp.GetModelDoc2() as IModelDoc2; } catch { return null; }
        }

        /// <summary>
        /// Документ компонента: SetSuppression2 переводит компонент в полностью
        /// разрешённое состояние, после чего GetModelDoc2 отдаёт его документ.
        /// </summary>
        private static IModelDoc2 ResolveComponentDoc(Component2 comp)
        {
            // A failed resolve is only logged; GetModelDoc2 is still tried and may return null.
            try { comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentFullyResolved); }
            catch (Exception ex) { Logger.LogException("DependencyCollector: SetSuppression2 (resolve) не удался", ex); }
            return SafeGetModelDoc(comp);
        }

        private static string SafeComponentPath(Component2 comp)
        {
            try { return comp.GetPathName(); } catch { return null; }
        }

        private static string SafePath(IModelDoc2 doc)
        {
            try { return doc.GetPathName(); } catch { return null; }
        }

        private static string SafeTitle(IModelDoc2 doc)
        {
            // If the title call throws, a fixed fallback name is returned.
            try { return doc.GetTitle(); } catch { return "(без имени)"; }
        }
    }
}
