namespace PdmAddin.Core
{
    /// <summary>Тип документа, как его называет сервер (ключ правил и расширений производных).</summary>
    public static class CadDocTypes
    {
        public static string Of(CadDocKind kind)
        {
            switch (kind)
            {
                case CadDocKind.Part: return "part";
                case CadDocKind.Assembly: return "assembly";
                case CadDocKind.Drawing: return "drawing";
                case CadDocKind.Specification: return "specification";
                default: return null;
            }
        }
    }
}
