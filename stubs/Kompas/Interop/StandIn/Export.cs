// Заменитель КОМПАС-3D: «Сохранить как» в другой формат по расширению, из данных документа заменителя.
// 3D (деталь, сборка): VRML и STL из треугольной сетки (сборка — сетки компонентов со смещениями), STEP текстом.
// Чертёж: DXF и PDF с контурами видов (контур — рёбра граней, обращённых к +Z; развёртка листовой детали
// так же — ядра, которое разгибало бы сгибы, нет), спецификация: PDF со списком подключённых документов.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KompasStandIn
{
    internal static class Export
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <returns>false — формат для этого вида документа не поддерживается.</returns>
        public static bool Write(KompasDocument doc, string path, string ext)
        {
            bool is3D = doc is Document3D;
            bool isDrawing = doc is DrawingDocument;
            switch (ext)
            {
                case ".stl" when is3D: File.WriteAllText(path, Stl(Triangles(doc, doc.Data)), Encoding.ASCII); return true;
                // Every shape gets the same fixed grey-blue diffuse colour here, whereas KOMPAS-3D
                // carries the model's own colours into VRML.
                case ".wrl" when is3D: File.WriteAllText(path, Vrml(Meshes(doc, doc.Data)), Encoding.ASCII); return true;
                case ".step" when is3D:
                // This writes only a PRODUCT entity and, per triangle, three CARTESIAN_POINT
                // entities joined by a POLY_LOOP, with no solid or topology entities. KOMPAS-3D
                // instead writes the model's solid geometry to STEP.
                case ".stp" when is3D: File.WriteAllText(path, Step(doc, Path.GetFileName(path)), Encoding.ASCII); return true;
                case ".dxf" when isDrawing: File.WriteAllText(path, Dxf(Layout(doc)), Encoding.ASCII); return true;
                case ".pdf" when !is3D: File.WriteAllBytes(path, Pdf(isDrawing ? Layout(doc) : new List<double[]>(), TextLines(doc))); return true;
                default: return false;
            }
        }

        private sealed class Placed
        {
            public MeshData Mesh;
            public double[] Offset;
        }

        // Сетки модели и её компонентов (файлы компонентов читаются документом; стандартные изделия без сетки).
        private static List<Placed> Meshes(KompasDocument doc, DocumentData model)
        {
            var result = new List<Placed>();
            Collect(doc, model?.Mesh, model?.Components, new double[3], result, 0);
            return result;
        }

        private static void Collect(KompasDocument doc, MeshData mesh, List<ComponentData> components, double[] offset,
            List<Placed> result, int depth)
        {
            if (mesh != null) result.Add(new Placed { Mesh = mesh, Offset = offset });
            if (components == null || depth > 32) return;
            foreach (var c in components)
            {
                var at = offset.Select((v, i) => v + (c.Offset != null && i < c.Offset.Length ? c.Offset[i] : 0)).ToArray();
                for (int n = 0; n < Math.Max(1, c.Quantity); n++)
                {
                    if (c.Local) Collect(doc, null, c.Components, at, result, depth + 1);
                    else if (!c.Standard)
                    {
                        var data = doc.Referenced(c.File);
                        if (data != null) Collect(doc, data.Mesh, data.Components, at, result, depth + 1);
                    }
                }
            }
        }

        private static double[] Point(Placed p, int index)
        {
            var v = p.Mesh.Vertices[index];
            return new[] { v[0] + p.Offset[0], v[1] + p.Offset[1], v[2] + p.Offset[2] };
        }

        private static List<double[][]> Triangles(KompasDocument doc, DocumentData model)
        {
            return Meshes(doc, model).SelectMany(p => p.Mesh.Triangles.Select(t => t.Select(i => Point(p, i)).ToArray())).ToList();
        }

        private static double[] Normal(double[][] t)
        {
            double ax = t[1][0] - t[0][0], ay = t[1][1] - t[0][1], az = t[1][2] - t[0][2];
            double bx = t[2][0] - t[0][0], by = t[2][1] - t[0][1], bz = t[2][2] - t[0][2];
            double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            return len > 0 ? new[] { nx / len, ny / len, nz / len } : new double[3];
        }

        private static string N(double v) => v.ToString("0.######", Inv);
        private static string Xyz(double[] p) => N(p[0]) + " " + N(p[1]) + " " + N(p[2]);

        private static string Stl(List<double[][]> triangles)
        {
            var sb = new StringBuilder("solid kompas\n");
            foreach (var t in triangles)
            {
                sb.Append("facet normal ").Append(Xyz(Normal(t))).Append("\n outer loop\n");
                foreach (var p in t) sb.Append("  vertex ").Append(Xyz(p)).Append('\n');
                sb.Append(" endloop\nendfacet\n");
            }
            return sb.Append("endsolid kompas\n").ToString();
        }

        private static string Vrml(List<Placed> meshes)
        {
            var sb = new StringBuilder("#VRML V2.0 utf8\n");
            foreach (var m in meshes)
            {
                sb.Append("Shape {\n appearance Appearance { material Material { diffuseColor 0.6 0.65 0.7 } }\n")
                  .Append(" geometry IndexedFaceSet {\n  solid FALSE\n  coord Coordinate { point [\n");
                for (int i = 0; i < m.Mesh.Vertices.Count; i++) sb.Append("   ").Append(Xyz(Point(m, i))).Append(",\n");
                sb.Append("  ] }\n  coordIndex [\n");
                foreach (var t in m.Mesh.Triangles) sb.Append("   ").Append(string.Join(", ", t)).Append(", -1,\n");
                sb.Append("  ]\n }\n}\n");
            }
            return sb.ToString();
        }

        // STEP (ISO 10303-21) текстом: изделие и грани сетки как многоугольники.
        private static string Step(KompasDocument doc, string fileName)
        {
            var sb = new StringBuilder("ISO-10303-21;\nHEADER;\n");
            sb.Append("FILE_DESCRIPTION(('KOMPAS-3D stand-in export'),'2;1');\n")
              .Append("FILE_NAME(").Append(StepString(fileName)).Append(",'")
              .Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", Inv)).Append("',(''),(''),'','','');\n")
              .Append("FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n");
            int id = 1;
            sb.Append("#").Append(id++).Append("=PRODUCT(").Append(StepString(doc.Data.Marking)).Append(",")
              .Append(StepString(doc.Data.Name)).Append(",'',());\n");
            foreach (var t in Triangles(doc, doc.Data))
            {
                int first = id;
                foreach (var p in t)
                    sb.Append("#").Append(id++).Append("=CARTESIAN_POINT('',(").Append(N(p[0])).Append(",")
                      .Append(N(p[1])).Append(",").Append(N(p[2])).Append("));\n");
                sb.Append("#").Append(id++).Append("=POLY_LOOP('',(#").Append(first).Append(",#").Append(first + 1)
                  .Append(",#").Append(first + 2).Append("));\n");
            }
            return sb.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString();
        }

        private static string StepString(string s)
        {
            var sb = new StringBuilder("'");
            foreach (char c in s ?? "")
            {
                if (c == '\'') sb.Append("''");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 128) sb.Append(c);
                else sb.Append("\\X2\\").Append(((int)c).ToString("X4")).Append("\\X0\\");
            }
            return sb.Append("'").ToString();
        }

        // Контуры видов чертежа (отрезки x1 y1 x2 y2), виды стоят слева направо.
        private static List<double[]> Layout(KompasDocument doc)
        {
            var result = new List<double[]>();
            double nextX = 0;
            foreach (var view in doc.Data.Views ?? new List<ViewData>())
            {
                var model = doc.Referenced(view.Source);
                if (model == null) continue;
                var segments = Meshes(doc, model).SelectMany(Outline).ToList();
                if (segments.Count == 0) continue;
                double minX = segments.Min(s => Math.Min(s[0], s[2]));
                double maxX = segments.Max(s => Math.Max(s[0], s[2]));
                result.AddRange(segments.Select(s => new[] { s[0] - minX + nextX, s[1], s[2] - minX + nextX, s[3] }));
                nextX += maxX - minX + 20;
            }
            return result;
        }

        // Рёбра граней, обращённых к +Z, принадлежащие одной такой грани, — контур вида сверху.
        private static IEnumerable<double[]> Outline(Placed p)
        {
            var edges = new Dictionary<(int, int), int>();
            foreach (var t in p.Mesh.Triangles)
            {
                if (Normal(t.Select(i => Point(p, i)).ToArray())[2] <= 1e-9) continue;
                for (int k = 0; k < 3; k++)
                {
                    int a = t[k], b = t[(k + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    edges[key] = edges.TryGetValue(key, out var n) ? n + 1 : 1;
                }
            }
            return edges.Where(e => e.Value == 1).Select(e =>
            {
                var a = Point(p, e.Key.Item1);
                var b = Point(p, e.Key.Item2);
                return new[] { a[0], a[1], b[0], b[1] };
            });
        }

        private static string Dxf(List<double[]> segments)
        {
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            foreach (var s in segments)
                sb.Append("0\nLINE\n8\n0\n10\n").Append(N(s[0])).Append("\n20\n").Append(N(s[1])).Append("\n30\n0\n11\n")
                  .Append(N(s[2])).Append("\n21\n").Append(N(s[3])).Append("\n31\n0\n");
            return sb.Append("0\nENDSEC\n0\nEOF\n").ToString();
        }

        private static List<string> TextLines(KompasDocument doc)
        {
            var lines = new List<string> { doc.Name };
            if (doc.Data.Stamp != null)
                lines.AddRange(doc.Data.Stamp.OrderBy(s => s.Key).Select(s => "(" + s.Key + ") " + s.Value.Replace("\n", " / ")));
            if (doc.Data.Attached != null)
                lines.AddRange(doc.Data.Attached.Select(a => "- " + Path.GetFileName(a)));
            return lines;
        }

        // Одностраничный PDF (A4 альбомная): контуры видов, вписанные в лист, и строки текста латиницей.
        private static byte[] Pdf(List<double[]> segments, List<string> lines)
        {
            var content = new StringBuilder("0.5 w\n");
            if (segments.Count > 0)
            {
                double minX = segments.Min(s => Math.Min(s[0], s[2])), maxX = segments.Max(s => Math.Max(s[0], s[2]));
                double minY = segments.Min(s => Math.Min(s[1], s[3])), maxY = segments.Max(s => Math.Max(s[1], s[3]));
                double scale = Math.Min(760 / Math.Max(maxX - minX, 1e-6), 380 / Math.Max(maxY - minY, 1e-6));
                foreach (var s in segments)
                    content.Append(N(40 + (s[0] - minX) * scale)).Append(' ').Append(N(160 + (s[1] - minY) * scale)).Append(" m ")
                           .Append(N(40 + (s[2] - minX) * scale)).Append(' ').Append(N(160 + (s[3] - minY) * scale)).Append(" l S\n");
            }
            content.Append("BT /F1 11 Tf 40 130 Td 14 TL\n");
            foreach (var line in lines)
                content.Append('(').Append(Latin(line).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
            content.Append("ET\n");

            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "endstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        // Стандартный шрифт PDF без кириллицы: русский текст пишется латиницей.
        private static string Latin(string s)
        {
            const string ru = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
            string[] lat = { "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t",
                "u", "f", "kh", "ts", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya" };
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                int i = ru.IndexOf(char.ToLowerInvariant(c));
                if (i < 0) sb.Append(c < 128 ? c : '?');
                else if (char.IsUpper(c) && lat[i].Length > 0) sb.Append(char.ToUpperInvariant(lat[i][0])).Append(lat[i].Substring(1));
                else sb.Append(lat[i]);
            }
            return sb.ToString();
        }
    }
}
