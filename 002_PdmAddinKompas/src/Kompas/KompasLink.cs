namespace PdmAddin.Kompas
{
    /// <summary>Одна ссылка документа КОМПАС, которую переводят на другой файл.</summary>
    internal sealed class KompasLink
    {
        /// <summary>Путь, как он записан в документе.</summary>
        public string RawPath { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// A standard part is looked up by PdmName; every other link is looked up by FileName.
        /// </summary>
        public bool IsStandard { get; set; }
        public string PdmName { get; set; }

        /// <summary>Имя, под которым о ссылке спрашивали лечащего: стандартное изделие — по имени в PDM, файл — по имени файла.</summary>
        public string ReportName => IsStandard ? PdmName : FileName;
    }
}
