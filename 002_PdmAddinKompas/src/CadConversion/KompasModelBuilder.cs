/*
 * Lets callers drive KOMPAS model construction without referencing KOMPAS assemblies: each method
 * takes plain objects, casts them to API7 interfaces and delegates to KompasTreeBuilder.
 */
using System;
using Kompas6Constants;
using KompasAPI7;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Точка входа построения модели в КОМПАС по дереву построения; принимает объекты
    /// КОМПАС как object, чтобы вызывающему коду не нужны были сборки КОМПАС.
    /// </summary>
    public static class KompasModelBuilder
    {
        public static ConversionReport Build(object kompasApp, FeatureTree tree, KompasBuildOptions options, out object document)
        {
            // A null or non-API7 object fails here with ArgumentException before any build work; a
            // null options argument becomes default options.
            var app = kompasApp as IApplication
                      ?? throw new ArgumentException("Ожидался IApplication (API7)", nameof(kompasApp));
            var builder = new KompasTreeBuilder(app, options ?? new KompasBuildOptions());
            var report = builder.Build(tree);
            // The built document goes out through the out parameter; the caller later passes it to
            // SaveAs, SaveStep, Close or Mass.
            document = builder.Document;
            return report;
        }

        public static bool SaveAs(object kompasApp, object document, string path, out string error)
        {
            return KompasTreeBuilder.SaveAsFile((IApplication)kompasApp, (IKompasDocument)document, path, out error);
        }

        public static bool SaveStep(object kompasApp, object document, string path, out string error)
        {
            // Same SaveAsFile call as SaveAs, with the given path and error passed through
            // unchanged.
            return KompasTreeBuilder.SaveAsFile((IApplication)kompasApp, (IKompasDocument)document, path, out error);
        }

        public static void Close(object document)
        {
            ((IKompasDocument)document).Close(DocumentCloseOptions.kdDoNotSaveChanges);
        }

        public static MassSnapshot Mass(object document)
        {
            // Requests the bounding box and passes no log sink.
            return KompasTreeBuilder.TakeMass((IKompasDocument3D)document, true, null);
        }
    }
}
