// Пример: деталь SolidWorks читается в описание дерева построения, описание сохраняется в JSON и читается
// обратно, по нему строится деталь КОМПАС-3D; деталь сохраняется, отчёт переноса печатается в консоль.
// SolidWorks и КОМПАС здесь — заменители (stubs/SolidWorks, stubs/Kompas).
// Запуск: ConvertPart.exe <деталь.sldprt> <папка результата>
using System;
using System.IO;
using System.Text;
using KompasStandIn;
using PdmAddin.CadConversion;
using SolidWorks.Interop.sldworks;

namespace ConvertPart
{
    /// <summary>
    /// Converts in one process: a SolidWorks part is read into a FeatureTree and saved as JSON, and
    /// the KOMPAS part is built from the tree loaded back from that file, not from the tree in
    /// memory. The log, the JSON and the .m3d all go to the output folder. Exit code 0 means the
    /// .m3d was saved, 1 means the part was not opened or not saved, and 2 means too few arguments.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Использование: ConvertPart.exe <деталь.sldprt> <папка результата>");
                return 2;
            }
            string part = Path.GetFullPath(args[0]), outDir = Path.GetFullPath(args[1]);
            string name = Path.GetFileNameWithoutExtension(part);
            // For part shaft.sldprt and output folder out, the files are
            // out\shaft.feature-tree.json, out\shaft.m3d and out\shaft.log.
            string treePath = Path.Combine(outDir, name + ".feature-tree.json");
            string kompasPath = Path.Combine(outDir, name + ".m3d");
            // Must come before the StreamWriter, which opens the log inside this folder.
            Directory.CreateDirectory(outDir);

            // The log is overwritten on each run, and the using block flushes and closes it on
            // every return inside it, including return 1.
            using (var log = new StreamWriter(Path.Combine(outDir, name + ".log"), false, new UTF8Encoding(false)))
            {
                // SolidWorks: деталь → описание дерева построения.
                var sw = new SwApplication();
                object doc = SwFeatureReader.OpenPart(sw, part, out string error);
                if (doc == null)
                {
                    Console.Error.WriteLine("Деталь не открыта: " + error);
                    return 1;
                }
                FeatureTree tree = SwFeatureReader.Read(sw, doc, new SwReadOptions { Log = log.WriteLine });
                SwFeatureReader.Close(sw, doc);
                ConvertJson.Save(tree, treePath);

                // КОМПАС-3D: описание → деталь.
                var kompas = new KompasApplication();
                ConversionReport report = KompasModelBuilder.Build(kompas, ConvertJson.LoadTree(treePath),
                    new KompasBuildOptions { Log = log.WriteLine, Visible = false }, out object model);
                // TargetFile is set only on a successful save, and the check below turns its
                // absence into exit code 1.
                if (KompasModelBuilder.SaveAs(kompas, model, kompasPath, out error)) report.TargetFile = kompasPath;
                else Console.Error.WriteLine("Деталь КОМПАС не сохранена: " + error);
                // Runs whether or not the save succeeded.
                KompasModelBuilder.Close(model);
                Console.WriteLine(report.ToText());
                if (report.TargetFile == null) return 1;
            }
            return 0;
        }
    }
}
