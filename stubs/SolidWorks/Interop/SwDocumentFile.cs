// Stand-in for SolidWorks: the stand-in's own document format. A .sldprt/.sldasm/.slddrw file here is plain JSON:
// custom properties (file level and per configuration), features, a part's triangle mesh (mm) and flat pattern,
// an assembly's components, a drawing's sheets and views. Paths inside are relative to the document's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SolidWorks.Interop.sldworks
{
    public sealed partial class SwDocumentData
    {
        [JsonProperty("_comment", NullValueHandling = NullValueHandling.Ignore)] public string Comment;
        [JsonProperty("type")] public string Type;   // part | assembly | drawing
        [JsonProperty("properties")] public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.Ordinal);
        [JsonProperty("configurations")] public List<SwConfigurationData> Configurations = new List<SwConfigurationData>();
        [JsonProperty("features", NullValueHandling = NullValueHandling.Ignore)] public List<SwFeatureData> Features;
        [JsonProperty("mesh", NullValueHandling = NullValueHandling.Ignore)] public SwMeshData Mesh;
        [JsonProperty("flat_pattern", NullValueHandling = NullValueHandling.Ignore)] public List<double[]> FlatPattern;
        [JsonProperty("components", NullValueHandling = NullValueHandling.Ignore)] public List<SwComponentData> Components;
        [JsonProperty("sheets", NullValueHandling = NullValueHandling.Ignore)] public List<SwSheetData> Sheets;

        public static readonly string[] Types = { "part", "assembly", "drawing" };
        public static readonly string[] Extensions = { ".sldprt", ".sldasm", ".slddrw" };

        /// <summary>Тип документа по расширению файла (part/assembly/drawing) или null.</summary>
        public static string TypeOfExtension(string path)
        {
            int i = Array.IndexOf(Extensions, (Path.GetExtension(path) ?? "").ToLowerInvariant());
            return i < 0 ? null : Types[i];
        }

        public static SwDocumentData Read(string path)
        {
            var data = JsonConvert.DeserializeObject<SwDocumentData>(File.ReadAllText(path));
            if (data == null || data.Type != TypeOfExtension(path))
                throw new InvalidDataException("не документ-заглушка SolidWorks нужного типа: " + path);
            return data;
        }

        public void Write(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public List<string> ConfigurationNames()
        {
            var names = Configurations.Select(c => c.Name).ToList();
            if (names.Count == 0) names.Add(SwConfigurationData.DefaultName);
            return names;
        }

        /// <summary>Пути файлов, на которые ссылается документ (компоненты сборки, модели видов чертежа).</summary>
        public IEnumerable<string> References(string folder)
        {
            foreach (var c in Components ?? new List<SwComponentData>())
                if (!c.Virtual) yield return SwPaths.Resolve(folder, c.File);
            foreach (var v in (Sheets ?? new List<SwSheetData>()).SelectMany(s => s.Views))
                if (!string.IsNullOrEmpty(v.Model)) yield return SwPaths.Resolve(folder, v.Model);
        }
    }

    public sealed class SwConfigurationData
    {
        /// <summary>
        /// The name is fixed in Russian here, whereas SolidWorks names the default configuration in
        /// the language of its installation ("Default" in English).
        /// </summary>
        public const string DefaultName = "По умолчанию";
        [JsonProperty("name")] public string Name;
        [JsonProperty("properties")] public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed partial class SwFeatureData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("type")] public string Type;
        [JsonProperty("sub", NullValueHandling = NullValueHandling.Ignore)] public List<SwFeatureData> Sub;
    }

    public sealed class SwMeshData
    {
        [JsonProperty("vertices")] public double[] Vertices = new double[0];   // x, y, z, ... (мм)
        [JsonProperty("triangles")] public int[] Triangles = new int[0];       // i, j, k, ...
    }

    public sealed class SwComponentData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("file")] public string File;
        [JsonProperty("configuration", NullValueHandling = NullValueHandling.Ignore)] public string Configuration;
        [JsonProperty("state")] public string State = "resolved";   // resolved | lightweight | suppressed
        [JsonProperty("transform", NullValueHandling = NullValueHandling.Ignore)] public double[] Transform;  // R (3x3 по строкам), T (мм)
        [JsonProperty("virtual", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Virtual;
        [JsonProperty("document", NullValueHandling = NullValueHandling.Ignore)] public SwDocumentData Document;  // у виртуального
    }

    public sealed class SwSheetData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("views")] public List<SwViewData> Views = new List<SwViewData>();
    }

    public sealed class SwViewData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("type")] public string Type = "named";   // named | projected | section | detail ...
        [JsonProperty("model", NullValueHandling = NullValueHandling.Ignore)] public string Model;
        [JsonProperty("configuration", NullValueHandling = NullValueHandling.Ignore)] public string Configuration;
        [JsonProperty("base", NullValueHandling = NullValueHandling.Ignore)] public string Base;
    }

    internal static class SwPaths
    {
        /// <summary>
        /// Полный путь ссылки: относительно папки документа; если там файла нет, а в папке документа лежит файл
        /// с тем же именем, — он (SolidWorks тоже ищет ссылку в папке документа).
        /// </summary>
        public static string Resolve(string folder, string reference)
        {
            // Only these two places are tried, whereas SolidWorks also looks among open documents
            // and in its configured search folders before giving up on a reference.
            if (string.IsNullOrEmpty(reference)) return reference;
            string full = Path.GetFullPath(Path.Combine(folder, reference.Replace('\\', Path.DirectorySeparatorChar)));
            string local = Path.Combine(folder, Path.GetFileName(full));
            return !File.Exists(full) && File.Exists(local) ? local : full;
        }

        /// <summary>Путь <paramref name="path"/> относительно папки <paramref name="folder"/> (для записи в файл).</summary>
        public static string Relative(string folder, string path)
        {
            var from = new Uri(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            return Uri.UnescapeDataString(from.MakeRelativeUri(new Uri(path)).ToString());
        }
    }
}
