/*
 * Russian key names for KOMPAS properties: designation, name, material and mass, kept as shared
 * constants.
 */
namespace PdmAddin.Kompas
{
    // Имена ключей свойств КОМПАС.
    internal static class KompasPropertyKeys
    {
        public const string Designation = "Обозначение";
        public const string Title = "Наименование";
        public const string Material = "Материал";
        public const string Mass = "Масса";
    }
}
