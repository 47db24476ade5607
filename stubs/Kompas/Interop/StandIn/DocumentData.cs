// Заменитель КОМПАС-3D: формат файла документа (.m3d .a3d .cdw .spw) — простой JSON заменителя.
// Деталь: обозначение, наименование, материал, масса (г), признак листовой детали, треугольная сетка (мм).
// Сборка: компоненты (файл, стандартное изделие или локальная деталь, обозначение, количество).
// Чертёж: виды с файлами-источниками и графы основной надписи. Спецификация: подключённые документы.
// Пути ссылок в файле — относительно папки документа (или полные); в памяти — полные.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace KompasStandIn
{
    public sealed partial class DocumentData
    {
        public string Marking { get; set; }
        public string Name { get; set; }
        public string Material { get; set; }
        public double Mass { get; set; }
        public bool SheetMetal { get; set; }
        public MeshData Mesh { get; set; }
        public List<ComponentData> Components { get; set; }
        /// <summary>Спецификации, привязанные к модели (описания спецификации).</summary>
        public List<string> Specifications { get; set; }
        public List<ViewData> Views { get; set; }
        /// <summary>Графы основной надписи: номер графы → текст.</summary>
        public Dictionary<int, string> Stamp { get; set; }
        /// <summary>Документы, подключённые к спецификации.</summary>
        public List<string> Attached { get; set; }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        private const string Header = "// Документ заменителя КОМПАС-3D (JSON), не настоящий файл КОМПАС";

        public static DocumentData Read(string path)
        {
            var data = JsonConvert.DeserializeObject<DocumentData>(File.ReadAllText(path, Encoding.UTF8), Settings)
                       ?? new DocumentData();
            string dir = Path.GetDirectoryName(path);
            data.MapPaths(p => string.IsNullOrEmpty(p) || Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(dir, p)));
            return data;
        }

        public void Write(string path)
        {
            var copy = JsonConvert.DeserializeObject<DocumentData>(JsonConvert.SerializeObject(this, Settings), Settings);
            string dir = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
            copy.MapPaths(p => !string.IsNullOrEmpty(p) && p.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                ? p.Substring(dir.Length) : p);
            copy.Components = ComponentData.Merge(copy.Components);
            File.WriteAllText(path, Header + Environment.NewLine + JsonConvert.SerializeObject(copy, Settings), Encoding.UTF8);
        }

        /// <summary>Все пути ссылок документа: компоненты, спецификации модели, виды, подключённые документы.</summary>
        public IEnumerable<string> References()
        {
            var list = new List<string>();
            MapPaths(p => { if (!string.IsNullOrEmpty(p)) list.Add(p); return p; });
            return list.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Заменить путь ссылки везде, где он встречается; возвращает число замен.</summary>
        public int ReplacePath(string oldPath, string newPath)
        {
            int count = 0;
            MapPaths(p =>
            {
                if (string.IsNullOrEmpty(p) || !SamePath(p, oldPath)) return p;
                count++;
                return newPath;
            });
            return count;
        }

        internal static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private void MapPaths(Func<string, string> map)
        {
            ComponentData.MapPaths(Components, map);
            if (Specifications != null) Specifications = Specifications.Select(map).ToList();
            if (Views != null) foreach (var v in Views) if (v.Source != null) v.Source = map(v.Source);
            if (Attached != null) Attached = Attached.Select(map).ToList();
        }
    }

    public sealed class ComponentData
    {
        public string File { get; set; }
        public string Marking { get; set; }
        public string Name { get; set; }
        public string Material { get; set; }
        public double Mass { get; set; }
        public int Quantity { get; set; } = 1;
        public bool Standard { get; set; }
        /// <summary>Локальная деталь: существует только в этой сборке, может иметь свой состав.</summary>
        public bool Local { get; set; }
        public List<ComponentData> Components { get; set; }
        /// <summary>Смещение вставки (мм) — только для сетки при экспорте.</summary>
        public double[] Offset { get; set; }

        internal ComponentData CloneSingle()
        {
            var copy = (ComponentData)MemberwiseClone();
            copy.Quantity = 1;
            return copy;
        }

        internal static void MapPaths(List<ComponentData> list, Func<string, string> map)
        {
            if (list == null) return;
            foreach (var c in list)
            {
                if (c.File != null) c.File = map(c.File);
                MapPaths(c.Components, map);
            }
        }

        /// <summary>Соседние одинаковые вхождения сливаются в одно с общим количеством.</summary>
        internal static List<ComponentData> Merge(List<ComponentData> list)
        {
            if (list == null) return null;
            var result = new List<ComponentData>();
            foreach (var c in list)
            {
                c.Components = Merge(c.Components);
                var last = result.LastOrDefault();
                if (last != null && last.Components == null && c.Components == null
                    && JsonConvert.SerializeObject(last.CloneSingle()) == JsonConvert.SerializeObject(c.CloneSingle()))
                    last.Quantity += c.Quantity;
                else
                    result.Add(c);
            }
            return result;
        }
    }

    public sealed class ViewData
    {
        public string Name { get; set; }
        /// <summary>Модель ассоциативного вида; null — обычный (не ассоциативный) вид.</summary>
        public string Source { get; set; }
        /// <summary>Вид — развёртка листовой детали.</summary>
        public bool Unfold { get; set; }
    }

    public sealed class MeshData
    {
        public List<double[]> Vertices { get; set; } = new List<double[]>();
        public List<int[]> Triangles { get; set; } = new List<int[]>();
    }
}
