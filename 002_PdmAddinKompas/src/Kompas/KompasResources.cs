using System;
using System.IO;
using System.Xml;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Ресурсы интерфейса (XML-описание команд и шрифт иконок) рядом с библиотекой.
    /// Проверяем наличие и число объявленных кнопок при подключении, чтобы "у команды нет
    /// интерфейса" было видно в журнале сразу, а не угадывалось по молчаливо пустой панели.
    /// </summary>
    internal static class KompasResources
    {
        public const string InterfaceFileName = "PdmKompas.xml";
        public const string IconFontFileName = "PdmVelveLixIcons-Base.otf";

        public static void LogInterfaceFiles(string modulePath, System.Collections.Generic.IEnumerable<int> commandIds)
        {
            try
            {
                // A null directory becomes empty, and the files then resolve relative to the
                // current directory.
                var dir = Path.GetDirectoryName(modulePath) ?? "";
                var xml = Path.Combine(dir, InterfaceFileName);
                bool fontExists = File.Exists(Path.Combine(dir, IconFontFileName));

                // A missing XML file ends the check early, but the font status is still reported.
                if (!File.Exists(xml))
                {
                    Logger.Log("Интерфейс КОМПАС: НЕТ " + xml + " — кнопок, панели и иконок не будет "
                               + "(шрифт иконок " + (fontExists ? "есть" : "тоже НЕТ") + ")");
                    return;
                }

                var declared = new System.Collections.Generic.HashSet<int>();
                var doc = new XmlDocument();
                doc.Load(xml);
                // Only appCommand elements with an id attribute count; ids that are not integers
                // are ignored.
                var nodes = doc.SelectNodes("//appCommand[@id]");
                if (nodes != null)
                    foreach (XmlNode node in nodes)
                    {
                        if (int.TryParse(node.Attributes?["id"]?.Value, out var id)) declared.Add(id);
                    }

                // Команды, которые мы регистрируем, но которых нет в XML: для них кнопки не создадутся.
                var missing = new System.Collections.Generic.List<int>();
                int total = 0;
                // commandIds is enumerated once; a repeated id counts twice toward total and can
                // appear twice in missing.
                foreach (var id in commandIds)
                {
                    total++;
                    if (!declared.Contains(id)) missing.Add(id);
                }

                Logger.Log($"Интерфейс КОМПАС: {InterfaceFileName} — команд {total - missing.Count} из {total}" +
                           (missing.Count == 0 ? "" : " (нет appCommand для " + string.Join(", ", missing) + ")") +
                           "; шрифт иконок " + IconFontFileName + (fontExists ? " есть" : " НЕТ — кнопки будут без иконок"));
            }
            catch (Exception ex)
            {
                // Any failure, such as malformed XML or null commandIds, is only logged; the
                // method never throws.
                Logger.LogException("Проверка PdmKompas.xml упала", ex);
            }
        }
    }
}
