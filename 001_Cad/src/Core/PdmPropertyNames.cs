using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PdmAddin.Core
{
    /// <summary>Реестр свойств модели, которыми управляет PDM (Обозначение, Наименование).</summary>
    public static class PdmPropertyNames
    {
        public static readonly IEnumerable<string> All = new[] { "Обозначение", "Наименование" };

        /// <summary>Имя из реестра для ключа (без учёта регистра) или null, если свойство не PDM.</summary>
        public static string CanonicalOf(string key)
            => All.FirstOrDefault(n => string.Equals(n, key?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Деталь или сборка любого CAD — они несут свойства обозначения.</summary>
        public static bool IsModelFile(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".sldprt":
                case ".sldasm":
                case ".m3d":
                case ".a3d":
                    return true;
                default:
                    return false;
            }
        }

        public static string ValueOf(IDictionary<string, object> props, string key)
        {
            if (props == null) return null;
            var actual = props.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            return actual == null ? null : props[actual]?.ToString();
        }

        /// <summary>Отпечаток набора значений, не зависящий от порядка; null для пустого набора.</summary>
        public static string Fingerprint(IDictionary<string, string> values)
        {
            if (values == null || values.Count == 0) return null;
            var text = string.Join("\n", values
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + (kv.Value ?? "")));
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}
