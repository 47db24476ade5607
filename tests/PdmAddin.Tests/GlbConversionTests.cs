/*
 * Checks that the STL and VRML converters write valid GLB files. Each test writes a small source
 * model into its own temp folder, converts it, and reads the result back. ReadGlb checks the
 * binary header and returns the glTF JSON, and ReadAccessor pulls the raw numbers of one accessor
 * out of the BIN chunk. The asserts compare counts, bounds in metres, materials and normal
 * direction with what the source model implies.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using PdmAddin.Core;
using Xunit;

namespace PdmAddin.Tests
{
    public class GlbConversionTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID suffix gives each test instance its own folder, so tests never share output
        /// files; the constructor creates it and Dispose deletes it, ignoring any failure.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pdm-glb-" + Guid.NewGuid().ToString("N"));

        public GlbConversionTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // Тетраэдр 10 мм: 4 грани, 4 вершины.
        private static readonly float[][] Tetra =
        {
            new float[] { 0, 0, 0, 0, 10, 0, 10, 0, 0 },
            new float[] { 0, 0, 0, 10, 0, 0, 0, 0, 10 },
            new float[] { 0, 0, 0, 0, 0, 10, 0, 10, 0 },
            new float[] { 10, 0, 0, 0, 10, 0, 0, 0, 10 },
        };

        /// <summary>Читает GLB: заголовок, JSON-чанк и длину BIN-чанка.</summary>
        private static JObject ReadGlb(string path)
        {
            // GLB layout is a 12-byte header (magic, version, total length) followed by chunks of
            // length, type and data, so the JSON chunk data starts at byte 20.
            byte[] data = File.ReadAllBytes(path);
            Assert.Equal("glTF", Encoding.ASCII.GetString(data, 0, 4));
            Assert.Equal(2u, BitConverter.ToUInt32(data, 4));
            // The total length stored in the header must equal the number of bytes actually in the
            // file.
            Assert.Equal((uint)data.Length, BitConverter.ToUInt32(data, 8));
            int jsonLength = (int)BitConverter.ToUInt32(data, 12);
            Assert.Equal("JSON", Encoding.ASCII.GetString(data, 16, 4));
            var gltf = JObject.Parse(Encoding.UTF8.GetString(data, 20, jsonLength));
            // The BIN chunk length sits right after the JSON data, at 20 + jsonLength, and must
            // match the byteLength the JSON declares for buffer 0.
            Assert.Equal((int)gltf["buffers"][0]["byteLength"], (int)BitConverter.ToUInt32(data, 20 + jsonLength));
            return gltf;
        }

        /// <summary>Значения accessor-а из BIN-чанка: float у вершин и нормалей, uint у индексов.</summary>
        private static double[] ReadAccessor(string path, JObject gltf, JToken accessor)
        {
            byte[] data = File.ReadAllBytes(path);
            // BIN chunk data starts after its 8-byte chunk header, at 28 + jsonLength, plus the
            // byteOffset of the accessor's buffer view.
            int start = 28 + (int)BitConverter.ToUInt32(data, 12) + (int)gltf["bufferViews"][(int)accessor["bufferView"]]["byteOffset"];
            // A VEC3 accessor holds three numbers per element, so 4 vertices give 12 values;
            // scalar accessors such as indices give one value each.
            int count = (int)accessor["count"] * ((string)accessor["type"] == "VEC3" ? 3 : 1);
            // componentType 5126 is the glTF float type; any other type is read as a 4-byte
            // unsigned integer, which fits the uint indices this file expects.
            bool floats = (int)accessor["componentType"] == 5126;
            return Enumerable.Range(0, count).Select(i => floats ? BitConverter.ToSingle(data, start + i * 4)
                                                                 : (double)BitConverter.ToUInt32(data, start + i * 4)).ToArray();
        }

        [Fact]
        public void StlAsciiAndBinary_WriteWeldedMeshInMetres()
        {
            var ascii = new StringBuilder("solid t\n");
            foreach (var f in Tetra)
            {
                // Each facet gets a zero normal and the face's three vertices, in the same order
                // as in Tetra.
                ascii.Append("facet normal 0 0 0\nouter loop\n");
                for (int v = 0; v < 3; v++) ascii.AppendFormat("vertex {0} {1} {2}\n", f[v * 3], f[v * 3 + 1], f[v * 3 + 2]);
                ascii.Append("endloop\nendfacet\n");
            }
            ascii.Append("endsolid t\n");
            string asciiPath = Path.Combine(_dir, "a.stl");
            File.WriteAllText(asciiPath, ascii.ToString());

            string binPath = Path.Combine(_dir, "b.stl");
            using (var w = new BinaryWriter(File.Create(binPath)))
            {
                // Binary STL is an 80-byte empty header and a uint triangle count, then for each
                // triangle a zero normal, nine vertex floats and a 2-byte attribute field, 50
                // bytes each.
                w.Write(new byte[80]);
                w.Write((uint)Tetra.Length);
                foreach (var f in Tetra)
                {
                    for (int i = 0; i < 3; i++) w.Write(0f);
                    foreach (float c in f) w.Write(c);
                    w.Write((ushort)0);
                }
            }

            // Both files go through the same checks, and only the reported Ascii flag differs.
            foreach (var (stl, isAscii) in new[] { (asciiPath, true), (binPath, false) })
            {
                string glb = Path.ChangeExtension(stl, ".glb");
                var result = StlToGlb.Convert(stl, glb);
                Assert.Equal(isAscii, result.Ascii);
                Assert.Equal(4, result.Triangles);

                JObject gltf = ReadGlb(glb);
                var prim = gltf["meshes"][0]["primitives"].Single();
                var position = gltf["accessors"][(int)prim["attributes"]["POSITION"]];
                Assert.Equal(result.Vertices, (int)position["count"]);
                // Four triangles always give 12 indices, whatever the welded vertex count is.
                Assert.Equal(12, (int)gltf["accessors"][(int)prim["indices"]]["count"]);
                // The largest coordinate is 10 mm, so a max of 0.01 shows the output is scaled to
                // metres.
                Assert.Equal(0.01, (double)position["max"].Max(t => (double)t), 6);
                Assert.NotNull(prim["attributes"]["NORMAL"]);
            }
        }

        [Fact]
        public void Vrml_OnePrimitivePerColour_TransformsApplied()
        {
            // Three shapes sit in a transform shifted 100 mm along X: a red quad, a
            // half-transparent blue triangle and a green triangle marked ccw FALSE. That gives 2 +
            // 1 + 1 = 4 triangles and three materials.
            string wrl = Path.Combine(_dir, "m.wrl");
            File.WriteAllText(wrl, @"#VRML V2.0 utf8
Transform { translation 100 0 0 children [
  Shape { appearance Appearance { material Material { diffuseColor 1 0 0 } }
    geometry IndexedFaceSet { coord Coordinate { point [ 0 0 0, 10 0 0, 10 10 0, 0 10 0 ] } coordIndex [ 0 1 2 3 -1 ] } }
  Shape { appearance Appearance { material Material { diffuseColor 0 0 1 transparency 0.5 } }
    geometry IndexedFaceSet { coord Coordinate { point [ 0 0 5, 10 0 5, 0 10 5 ] } coordIndex [ 0 1 2 -1 ] } }
  Shape { appearance Appearance { material Material { diffuseColor 0 1 0 } }
    geometry IndexedFaceSet { ccw FALSE coord Coordinate { point [ 0 0 9, 10 0 9, 0 10 9 ] } coordIndex [ 0 1 2 -1 ] } }
] }
");
            string glb = Path.Combine(_dir, "m.glb");
            var result = VrmlToGlb.Convert(wrl, glb);
            Assert.Equal(4, result.Triangles);
            Assert.Equal(3, result.Materials);

            JObject gltf = ReadGlb(glb);
            var prims = gltf["meshes"][0]["primitives"].ToList();
            Assert.Equal(3, prims.Count);
            // The quad is split into two triangles, so 6 indices, while the blue triangle has 3.
            Assert.Equal(6, (int)gltf["accessors"][(int)prims[0]["indices"]]["count"]);
            Assert.Equal(3, (int)gltf["accessors"][(int)prims[1]["indices"]]["count"]);
            var position = gltf["accessors"][(int)prims[0]["attributes"]["POSITION"]];
            // The quad spans X from 0 to 10 mm and is shifted by 100 mm, so in metres its X runs
            // from 0.1 to 0.11.
            Assert.Equal(0.11, (double)position["max"][0], 6);
            Assert.Equal(0.1, (double)position["min"][0], 6);
            var materials = gltf["materials"];
            Assert.Equal(1.0, (double)materials[0]["pbrMetallicRoughness"]["baseColorFactor"][0], 3);
            // Transparency 0.5 on the second material has to come out as alpha blending.
            Assert.Equal("BLEND", (string)materials[1]["alphaMode"]);

            // Грань с ccw FALSE без нормалей: нормаль смотрит туда же, куда обход её треугольника.
            var accessors = gltf["accessors"];
            double[] points = ReadAccessor(glb, gltf, accessors[(int)prims[2]["attributes"]["POSITION"]]);
            double[] normals = ReadAccessor(glb, gltf, accessors[(int)prims[2]["attributes"]["NORMAL"]]);
            int[] tri = ReadAccessor(glb, gltf, accessors[(int)prims[2]["indices"]]).Select(i => (int)i).ToArray();
            // edge(v, axis) is the difference along one axis between triangle vertex v and vertex
            // 0, looked up through the index list.
            Func<int, int, double> edge = (v, axis) => points[tri[v] * 3 + axis] - points[tri[0] * 3 + axis];
            // windingZ is the Z part of the cross product of the two edges, the facing given by
            // the index order; indices in file order 0, 1, 2 give edges (10, 0) and (0, 10), so
            // 10·10 − 0·0 = +100.
            double windingZ = edge(1, 0) * edge(2, 1) - edge(1, 1) * edge(2, 0);
            // Each vertex normal's Z must have the same sign as windingZ.
            Assert.All(tri, v => Assert.True(normals[v * 3 + 2] * windingZ > 0));
        }
    }
}
