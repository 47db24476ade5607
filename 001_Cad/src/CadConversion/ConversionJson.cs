/*
 * Serializes conversion objects to indented JSON that omits null properties, and loads a
 * feature-tree description back. LoadTree rejects text whose format tag is not
 * FeatureTree.CurrentFormat, and text whose version is newer than the builder supports. Save and
 * LoadTree share one settings object, so dates are handled as local time both ways.
 */
namespace PdmAddin.CadConversion
{
    // ============================================================
    //  JSON-сериализация и версии
    // ============================================================

    public static class ConvertJson
    {
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings =
            new Newtonsoft.Json.JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Local
            };

        public static string Serialize(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value, Settings);

        public static void Save(object value, string path)
        {
            // Writes UTF-8 without a byte-order mark and replaces any existing file at the path.
            System.IO.File.WriteAllText(path, Serialize(value), new System.Text.UTF8Encoding(false));
        }

        public static FeatureTree LoadTree(string path)
        {
            var text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
            var tree = Newtonsoft.Json.JsonConvert.DeserializeObject<FeatureTree>(text, Settings);
            // JSON that deserializes to null fails this check too. A file with a wrong or missing
            // format tag is refused before its version is looked at.
            if (tree == null || tree.Format != FeatureTree.CurrentFormat)
                throw new System.IO.InvalidDataException(
                    "'" + path + "' — не описание дерева PDM VelveLix (format=" + tree?.Format + ")");
            // Versions older than or equal to CurrentVersion pass; only newer ones are refused.
            if (tree.Version > FeatureTree.CurrentVersion)
                throw new System.IO.InvalidDataException(
                    $"Описание версии {tree.Version}, а построитель знает только до {FeatureTree.CurrentVersion}");
            return tree;
        }
    }
}
