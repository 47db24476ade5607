/*
 * Holds the relation kinds as Russian const strings. Const values are copied into calling code at
 * compile time, so changing a text requires rebuilding those callers.
 */
namespace PdmAddin.Core
{
    /// <summary>Виды связей между CAD-документами.</summary>
    public static class CadRelationKinds
    {
        public const string Component = "компонент сборки";
        public const string DrawingModel = "модель чертежа";
        public const string DrawingFor = "чертёж для";
        public const string Root = "корень";
        public const string SpecificationDocument = "документ спецификации";
        public const string SpecificationFor = "спецификация для";
    }
}
