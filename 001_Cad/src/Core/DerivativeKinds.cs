/*
 * Holds the same five derivative codes, with the same texts, as PdmAddin.Api.DerivativeKinds.
 */
namespace PdmAddin.Core
{
    public static class DerivativeKinds
    {
        public const string Web3d = "web3d";
        public const string EDrawing = "edrawing";
        public const string Step = "step";
        public const string DxfFlat = "dxf_flat";
        public const string Pdf = "pdf";
    }
}
