using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdmAddin.Core
{
    /// <summary>Узел графа зависимостей корневого документа («что сохранять»).</summary>
    public class DependencyNode
    {
        public string FileName { get; set; }

        /// <summary>Полный путь; пустой, если документ ещё не сохранялся.</summary>
        public string LocalPath { get; set; }

        public bool IsRoot { get; set; }

        /// <summary>Виртуальный компонент, хранящийся внутри сборки.</summary>
        public bool IsVirtual { get; set; }

        /// <summary>Стандартное изделие: станет объектом PDM без файла.</summary>
        public bool IsStub { get; set; }

        /// <summary>Загруженный документ; null для облегчённого или закрытого.</summary>
        public ICadDocument Doc { get; set; }

        public bool? IsDirty { get; set; }

        /// <summary>Узел добавлен из кэша (связанный чертёж): документ открывается при сохранении.</summary>
        public bool AddedFromCache { get; set; }

        public DateTime? LocalModifiedAt { get; set; }

        /// <summary>Хост просит отметить строку по умолчанию.</summary>
        public bool SelectByDefault { get; set; }

        /// <summary>Уровень: корень 0, компоненты 1, 2…; узлы «над» корнем (его чертежи, спецификации) отрицательны.</summary>
        public int Depth { get; set; }

        /// <summary>Свойства объекта-заглушки.</summary>
        public Dictionary<string, string> StubProperties { get; set; }

        /// <summary>Вид связи («корень», «компонент сборки», «модель чертежа»...).</summary>
        public string RelationKind { get; set; }

        public int Quantity { get; set; }

        /// <summary>Живой объект компонента в CAD (для догрузки документа).</summary>
        public object NativeComponent { get; set; }

        /// <summary>Ключи прямых потомков (<see cref="DependencyNodes.KeyOf"/>).</summary>
        public ICollection<string> ChildKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Имена родителей, через которые узел попал в граф.</summary>
        internal List<string> ParentNames { get; } = new List<string>();

        /// <summary>Почему строка в списке: вид связи и родители.</summary>
        public string RelationText => ParentNames.Count == 0 || IsRoot
            ? RelationKind ?? ""
            : (RelationKind ?? "") + ": " + string.Join(", ", ParentNames);
    }

    /// <summary>Ключи и уровни узлов графа зависимостей.</summary>
    public static class DependencyNodes
    {
        /// <summary>Ключ узла: полный путь, а без него — имя файла (без учёта регистра в словарях).</summary>
        public static string KeyOf(string path, string fileName)
            => string.IsNullOrEmpty(path) ? fileName ?? "" : path;

        public static string NodeKey(DependencyNode node) => KeyOf(node.LocalPath, node.FileName);

        public static void AddParent(DependencyNode node, string parentFileName)
        {
            if (!string.IsNullOrEmpty(parentFileName)
                && !node.ParentNames.Contains(parentFileName, StringComparer.OrdinalIgnoreCase))
                node.ParentNames.Add(parentFileName);
        }

        /// <summary>Уровни от корня по ChildKeys (обход в ширину: узел получает ближайший к корню уровень).</summary>
        public static void ComputeDepths(Dictionary<string, DependencyNode> byKey)
        {
            var queue = new Queue<DependencyNode>(byKey.Values.Where(n => n.IsRoot));
            var seen = new HashSet<DependencyNode>(queue);
            foreach (var root in queue) root.Depth = 0;
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                foreach (string key in node.ChildKeys)
                {
                    if (byKey.TryGetValue(key, out var child) && seen.Add(child))
                    {
                        child.Depth = node.Depth + 1;
                        queue.Enqueue(child);
                    }
                }
            }
        }

        /// <summary>
        /// Узлы над корнем (спецификации, чертежи) получают уровень ниже всех узлов,
        /// на которые они ссылаются, — и сохраняются после них.
        /// </summary>
        public static void PlaceAboveChildren(List<DependencyNode> nodes, Dictionary<string, DependencyNode> byKey)
        {
            // Уровень зависит от уровней детей, в том числе соседних узлов над корнем:
            // повторяется, пока не устоится (не больше числа узлов).
            for (int pass = 0; pass <= nodes.Count; pass++)
            {
                foreach (var node in nodes)
                {
                    node.Depth = DepthAbove(node.ChildKeys
                        .Select(k => byKey.TryGetValue(k, out var c) && c != node ? c.Depth : 0));
                }
            }
        }

        /// <summary>Уровень узла над детьми: на один ниже самого низкого из них и не выше -1.</summary>
        private static int DepthAbove(IEnumerable<int> childDepths) => Math.Min(childDepths.DefaultIfEmpty(0).Min(), 0) - 1;

        /// <summary>Узел для файла вне собранного графа (связанный чертёж): сохраняется после своих моделей.</summary>
        public static DependencyNode CreateExternalNode(string path, string relationKind, IEnumerable<DependencyNode> models)
        {
            var node = new DependencyNode
            {
                FileName = Path.GetFileName(path),
                LocalPath = path,
                AddedFromCache = true,
                RelationKind = relationKind,
                Quantity = 1,
            };
            var list = models.ToList();
            foreach (var model in list)
            {
                AddParent(node, model.FileName);
                node.ChildKeys.Add(NodeKey(model));
            }
            node.Depth = DepthAbove(list.Select(m => m.Depth));
            try { if (File.Exists(path)) node.LocalModifiedAt = File.GetLastWriteTime(path); }
            catch { }
            return node;
        }
    }
}
