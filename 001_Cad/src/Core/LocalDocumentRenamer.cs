using System;
using System.IO;

namespace PdmAddin.Core
{
    /// <summary>
    /// Переименование уже открытого в CAD и сохранённого на диск документа.
    /// </summary>
    public static class LocalDocumentRenamer
    {
        /// <summary>
        /// Дописывает расширение типа документа (по данным CAD), если имя
        /// им не оканчивается — иначе имя в PDM разошлось бы с файлом на диске.
        /// </summary>
        public static string EnsureExtension(ICadHost cad, ICadDocument doc, string fileName)
        {
            // Null or empty input comes back unchanged, so a caller can get null or an empty
            // string back.
            if (cad == null || doc == null || string.IsNullOrEmpty(fileName)) return fileName;
            string typical = cad.DefaultExtension(doc.Kind);
            // The check ignores case, so a name that ends in the extension with different casing
            // is left alone. A name with some other extension gets the typical one added after it.
            return fileName.EndsWith(typical, StringComparison.OrdinalIgnoreCase)
                ? fileName
                : fileName + typical;
        }

        /// <summary>
        /// Сохраняет doc под новым именем в той же папке. Возвращает новый полный путь.
        /// </summary>
        public static string Rename(ICadDocument doc, string newFileName)
        {
            if (doc == null) throw new InvalidOperationException("Документ не загружен в CAD");
            string oldPath = doc.Path;
            if (string.IsNullOrEmpty(oldPath))
                throw new InvalidOperationException("Документ ни разу не сохранялся на диск — переименовывать нечего");

            // The new file always goes into the old file's folder. If newFileName is an absolute
            // path, Path.Combine returns it as given and that folder is ignored.
            string dir = Path.GetDirectoryName(oldPath);
            string newPath = Path.Combine(dir, newFileName);

            // The comparison ignores case, so a rename that only changes letter case does nothing
            // and returns the old path.
            if (string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase))
                return oldPath; // то же имя, делать ничего не надо

            // Не затираем уже существующий файл с тем же именем.
            if (File.Exists(newPath))
                throw new InvalidOperationException(
                    "Файл \"" + newFileName + "\" уже существует в той же папке на диске (" + dir
                    + "). Выберите другое имя.");

            // On failure, err appears only in the exception text, and nothing is rolled back here.
            bool saved = doc.SaveAs(newPath, out int err);
            if (!saved)
                throw new InvalidOperationException(
                    $"CAD не смог сохранить документ под именем \"{newFileName}\" (ошибка {err})");

            Logger.Log($"LocalDocumentRenamer: {oldPath} -> {newPath}");
            return newPath;
        }
    }
}
