using System.Collections.Generic;

namespace PdmAddin.Core
{
    /// <summary>Тип CAD-документа.</summary>
    public enum CadDocKind
    {
        Other,
        Part,
        Assembly,
        Drawing,
        Specification,
    }

    /// <summary>Открытый документ в CAD-хосте.</summary>
    public interface ICadDocument
    {
        object Native { get; }
        string Path { get; }
        string Title { get; }
        CadDocKind Kind { get; }
        bool IsDirty { get; }
        bool IsVisible { get; }

        bool Save(out int errorCode);
        bool SaveAs(string path, out int errorCode);

        void Rebuild();

        /// <summary>Пользовательские свойства документа.</summary>
        Dictionary<string, string> ReadProperties();
        bool WriteProperties(IDictionary<string, string> values);

        /// <summary>
        /// Гарантирует, что документ несёт свойства обозначения;
        /// <paramref name="defaultDesignation"/> — значение по умолчанию.
        /// </summary>
        bool EnsureDesignationProperties(string defaultDesignation);

        /// <summary>Документы, на которые этот содержит прямые ссылки.</summary>
        List<CadReference> GetDirectReferences();

        /// <summary>
        /// Перепривязывает ссылки, указывающие на <paramref name="oldPath"/>, на
        /// <paramref name="newPath"/>.
        /// </summary>
        /// <returns>Сколько ссылок перепривязано.</returns>
        int ReplaceReference(string oldPath, string newPath);

        /// <summary>
        /// Перепривязывает ссылки на стандартное изделие <paramref name="standardPartName"/>
        /// на <paramref name="newPath"/>.
        /// </summary>
        /// <returns>Сколько ссылок перепривязано.</returns>
        int ReplaceStandardPart(string standardPartName, string newPath);

        /// <summary>Переподключает битые прямые ссылки документа с помощью <paramref name="healer"/>.</summary>
        /// <returns>Сколько ссылок переподключено.</returns>
        int HealStaleReferences(ICadReferenceHealer healer);

        /// <summary>
        /// Экспортирует производные файлы документа во временный каталог.
        /// </summary>
        /// <param name="notes">Сообщения о производных, которые не удалось получить.</param>
        List<ExportedDerivative> ExportDerivatives(
            string pdmName, string tempDir, DerivativeOptions options, List<string> notes);
    }

    /// <summary>Подбирает замену для битых ссылок документа.</summary>
    public interface ICadReferenceHealer
    {
        /// <summary>Путь замены или null.</summary>
        string ResolveReplacementPath(string referencedFileName);
        string ResolveStandardPartReplacement(string standardPartName);

        /// <param name="oldFileName">Имя ссылки, как его дал host.</param>
        void OnReferenceReplaced(string oldFileName, string newPath);
    }
}
