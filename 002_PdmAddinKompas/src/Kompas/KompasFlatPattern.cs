/*
 * Exports the flat pattern of a sheet-metal part as a DXF derivative. Three checks come first: the
 * document must be a part, must have sheet-metal bodies and must have a path on disk, and each
 * failure only appends a note. Then a hidden drawing is created and an unfolded associative view
 * of the part is built in it. The drawing is saved into tempDir; on success the file joins
 * exported, otherwise a note explains why.
 */
using System.Collections.Generic;
using System.IO;
using KompasAPI7;
using Kompas6Constants;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Развёртка листовой детали в DXF (производная «dxf_flat»): ассоциативный вид-развёртка детали
    /// во временном скрытом чертеже, чертёж сохраняется в DXF и закрывается без сохранения.
    /// </summary>
    internal static class KompasFlatPattern
    {
        private const string Kind = "dxf_flat";

        public static void Export(KompasCadHost host, IKompasDocument doc, CadDocKind kind, string tempDir,
            string fileName, List<ExportedDerivative> exported, List<string> notes)
        {
            if (kind != CadDocKind.Part)
            {
                notes.Add("развёртка не создана: это не деталь");
                return;
            }
            // A missing 3D interface, top part or sheet-metal container all give null here and are
            // reported as not sheet metal.
            var bodies = ((doc as IKompasDocument3D)?.TopPart as ISheetMetalContainer)?.SheetMetalBodies;
            if (bodies == null || bodies.Count == 0)
            {
                notes.Add("развёртка не создана: деталь не листовая");
                return;
            }
            var source = KompasCadHost.SafePathName(doc);
            // The associative view below reads the part from this path, so an unsaved part cannot
            // be unfolded.
            if (string.IsNullOrEmpty(source))
            {
                notes.Add("развёртка не создана: деталь не сохранена на диск");
                return;
            }

            KompasThread.Check("ExportFlatPattern");
            IKompasDocument drawing;
            using (new SilentScope(host.App, ksHideMessageEnum.ksHideMessageYes))
            {
                // The error state is cleared right before Add so the code reported on failure
                // belongs to this call; the silent scope suppresses messages during creation.
                host.ClearError();
                // The false argument creates the drawing without showing it.
                drawing = host.App.Documents.Add(DocumentTypeEnum.ksDocumentDrawing, false);
            }
            if (drawing == null)
            {
                notes.Add("развёртка не создана: КОМПАС не создал чертёж (код " + host.LastErrorCode(0) + ")");
                return;
            }
            // From here on the drawing exists, so the finally block closes it on every path,
            // including the early returns.
            try
            {
                var view = (drawing as IKompasDocument2D)?.ViewsAndLayersManager?.Views?.Add(LtViewType.vt_Arbitrary)
                    as IAssociationView;
                if (view == null)
                {
                    notes.Add("развёртка не создана: КОМПАС не создал вид");
                    return;
                }
                view.SourceFileName = source;
                // Unfold makes the view show the flat pattern instead of the part as modelled.
                view.Unfold = true;
                if (!view.Update())
                {
                    notes.Add("развёртка не создана: вид не построен (" + host.LastErrorText() + ")");
                    return;
                }
                var path = Path.Combine(tempDir, fileName);
                if (KompasDerivatives.SaveAsFormat(host, drawing, path, out var error))
                    exported.Add(KompasDerivatives.Describe(Kind, path));
                else
                    notes.Add("развёртка не создана: " + error);
            }
            finally
            {
                host.CloseNative(drawing);
            }
        }
    }
}
