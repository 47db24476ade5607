using System.Collections.Generic;
using System.IO;

namespace PdmAddin.Core
{
    /// <summary>Папка, в которой нужно искать связанные чертежи.</summary>
    public class DrawingSearchScope
    {
        public DrawingSearchScope(string folder, bool recursive)
        {
            Folder = folder;
            Recursive = recursive;
        }

        public string Folder { get; }
        public bool Recursive { get; }
    }

    /// <summary>Чертёж, ссылающийся на одну из выгружаемых моделей.</summary>
    public class RelatedDrawing
    {
        public string FilePath { get; set; }
        public string FileName => FilePath == null ? null : Path.GetFileName(FilePath);

        /// <summary>Имена моделей из запроса, на которые ссылается чертёж.</summary>
        public List<string> ModelFileNames { get; } = new List<string>();

        /// <summary>Ссылки чертежа на модели не из запроса.</summary>
        public List<string> OtherReferences { get; } = new List<string>();

        /// <summary>Строка для подтверждения: «Чертёж.slddrw → Модель1.sldprt, Модель2.sldprt».</summary>
        public string Describe() => FileName + " → " + string.Join(", ", ModelFileNames);
    }
}
