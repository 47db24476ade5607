using System.IO;
using System.Linq;

namespace PdmAddin.Core
{
    /// <summary>Имена временных файлов производных.</summary>
    public static class CadTempFiles
    {
        /// <summary>
        /// Имя временного файла из кода производной и выбранного расширения.
        /// Символы, кроме латинских букв, цифр и «_», заменяются на «_»; если файл
        /// с таким именем уже есть, к имени добавляется номер.
        /// </summary>
        public static string NeutralName(string tempDir, string kind, string ext)
        {
            var baseName = new string((kind ?? "derivative").Select(c =>
                ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z') || ('0' <= c && c <= '9') || c == '_' ? c : '_').ToArray());
            var fileName = baseName + ext;
            var n = 2;
            while (File.Exists(Path.Combine(tempDir, fileName)))
            {
                fileName = $"{baseName}_{n}{ext}";
                n++;
            }
            return fileName;
        }
    }
}
