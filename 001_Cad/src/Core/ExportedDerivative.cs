namespace PdmAddin.Core
{
    /// <summary>Один созданный локально производный файл, готовый к выгрузке.</summary>
    public class ExportedDerivative
    {
        public string Kind { get; set; }
        public string LocalPath { get; set; }
        public string ConfigName { get; set; }
        public long SizeBytes { get; set; }
    }
}
