namespace PdmAddin.Core
{
    /// <summary>Прямая ссылка документа на другой документ.</summary>
    public class CadReference
    {
        /// <summary>Имя файла, как на него ссылается родитель.</summary>
        public string FileName { get; set; }

        /// <summary>Имя вхождения компонента (reference_designator).</summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// Passed unchanged to AddRelationAsync and into the version snapshot row for this
        /// reference; no range check is made on it here.
        /// </summary>
        public int Quantity { get; set; }
    }
}
