/*
 * Builds a binary glTF file in memory first and then writes it to disk. For each usable primitive,
 * its positions, optional normals and indices are appended to one shared binary buffer. Each block
 * is followed at once by a buffer view and an accessor that point back at the bytes just written,
 * and the primitive also gets a material of its own. After the loop, a JSON document describing
 * one scene, one node and one mesh is serialized. That JSON and the buffer are then written as the
 * JSON and BIN chunks of a GLB container, each padded to four bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace PdmAddin.Core
{
    /// <summary>
    /// Запись двоичного glTF 2.0 (GLB): одна сетка, по примитиву с материалом на каждый
    /// <see cref="Primitive"/>. Координаты приходят уже в метрах.
    /// </summary>
    public static class GlbWriter
    {
        public class Primitive
        {
            /// <summary>Координаты вершин подряд (x, y, z), метры.</summary>
            public List<float> Positions { get; set; } = new List<float>();
            /// <summary>
            /// Per-vertex normals, three floats each. They are used only when their count equals
            /// Positions.Count; otherwise the primitive is written without a NORMAL attribute.
            /// </summary>
            public List<float> Normals { get; set; } = new List<float>();

            /// <summary>Треугольники: по три индекса вершин.</summary>
            public List<uint> Indices { get; set; } = new List<uint>();

            /// <summary>
            /// Integer division: one or two trailing floats that do not form a full vertex are not
            /// counted and never written.
            /// </summary>
            public int VertexCount => Positions.Count / 3;

            public float R { get; set; } = 0.8f;
            public float G { get; set; } = 0.8f;
            public float B { get; set; } = 0.8f;
            public float A { get; set; } = 1f;
            public float Metallic { get; set; } = 0.1f;
            public float Roughness { get; set; } = 0.6f;
            public string Name { get; set; }
        }

        /// <summary>
        /// The glTF 2.0 target and component type codes for ARRAY_BUFFER, ELEMENT_ARRAY_BUFFER,
        /// FLOAT and UNSIGNED_INT.
        /// </summary>
        private const int ArrayBuffer = 34962;
        private const int ElementArrayBuffer = 34963;
        private const int FloatType = 5126;
        private const int UnsignedIntType = 5125;

        public static void Write(string glbPath, IEnumerable<Primitive> primitives, string generator)
        {
            var bin = new MemoryStream();
            var writer = new BinaryWriter(bin);
            var bufferViews = new List<object>();
            var accessors = new List<object>();
            var materials = new List<object>();
            var meshPrimitives = new List<object>();

            // The view's offset is taken as the buffer length minus byteLength, so this must be
            // called right after exactly those bytes were written. Every component is four bytes,
            // so every offset stays four-byte aligned.
            int AddView(int byteLength, int target)
            {
                bufferViews.Add(new { buffer = 0, byteOffset = (int)bin.Length - byteLength, byteLength, target });
                return bufferViews.Count - 1;
            }

            // Primitives with no full vertex or no indices are skipped entirely and take no
            // accessor or material slot.
            foreach (Primitive p in primitives.Where(p => p.VertexCount > 0 && p.Indices.Count > 0))
            {
                int count = p.VertexCount;
                // glTF requires min and max on POSITION accessors, so they are gathered while
                // writing. For example, x values 0 and 2 give min[0] = 0 and max[0] = 2.
                var min = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
                var max = new float[] { float.MinValue, float.MinValue, float.MinValue };
                for (int i = 0; i < count * 3; i++)
                {
                    float v = p.Positions[i];
                    writer.Write(v);
                    min[i % 3] = Math.Min(min[i % 3], v);
                    max[i % 3] = Math.Max(max[i % 3], v);
                }
                // A vertex is three 4-byte floats, so 12 bytes; 3 vertices give a 36-byte view.
                accessors.Add(new { bufferView = AddView(count * 12, ArrayBuffer), componentType = FloatType, count, type = "VEC3", min, max });
                int position = accessors.Count - 1;

                int normal = -1;
                if (p.Normals.Count == count * 3)
                {
                    foreach (float v in p.Normals) writer.Write(v);
                    accessors.Add(new { bufferView = AddView(count * 12, ArrayBuffer), componentType = FloatType, count, type = "VEC3" });
                    normal = accessors.Count - 1;
                }

                // Four bytes per index, so 6 indices give a 24-byte view.
                foreach (uint index in p.Indices) writer.Write(index);
                accessors.Add(new { bufferView = AddView(p.Indices.Count * 4, ElementArrayBuffer), componentType = UnsignedIntType, count = p.Indices.Count, type = "SCALAR" });
                int indices = accessors.Count - 1;

                // Each kept primitive gets its own material, so its material index is the current
                // materials count minus one. An alpha below 1 switches alphaMode to BLEND.
                materials.Add(new
                {
                    name = p.Name,
                    pbrMetallicRoughness = new
                    {
                        baseColorFactor = new[] { p.R, p.G, p.B, p.A },
                        metallicFactor = p.Metallic,
                        roughnessFactor = p.Roughness
                    },
                    alphaMode = p.A < 1f ? "BLEND" : "OPAQUE",
                    doubleSided = true
                });
                var attributes = new Dictionary<string, int> { { "POSITION", position } };
                if (normal >= 0) attributes["NORMAL"] = normal;
                // In glTF, mode 4 means TRIANGLES.
                meshPrimitives.Add(new { attributes, indices, material = materials.Count - 1, mode = 4 });
            }

            var gltf = new
            {
                asset = new { version = "2.0", generator },
                scene = 0,
                scenes = new[] { new { nodes = new[] { 0 } } },
                nodes = new[] { new { mesh = 0 } },
                meshes = new[] { new { primitives = meshPrimitives } },
                materials,
                accessors,
                bufferViews,
                buffers = new[] { new { byteLength = (int)bin.Length } }
            };
            // Null members, such as a primitive without a Name, are left out of the JSON rather
            // than written as null.
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(gltf,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

            // Align4 rounds up to a multiple of four, so 13 becomes 16. The JSON chunk is padded
            // with spaces and the BIN chunk with zero bytes.
            int jsonLength = Align4(json.Length);
            int binLength = Align4((int)bin.Length);
            using (var output = new BinaryWriter(File.Create(glbPath)))
            {
                output.Write(0x46546C67u); // «glTF»
                output.Write(2u);
                // Total length is the 12-byte header, plus the 8-byte JSON chunk header and the
                // padded JSON, plus 8 bytes and the padded buffer when binary data exists. When no
                // primitive was kept, the BIN chunk is omitted.
                output.Write((uint)(12 + 8 + jsonLength + (binLength > 0 ? 8 + binLength : 0)));
                output.Write((uint)jsonLength);
                output.Write(0x4E4F534Au); // «JSON»
                output.Write(json);
                for (int i = json.Length; i < jsonLength; i++) output.Write((byte)' ');
                if (binLength > 0)
                {
                    output.Write((uint)binLength);
                    output.Write(0x004E4942u); // «BIN»
                    output.Write(bin.ToArray());
                    for (long i = bin.Length; i < binLength; i++) output.Write((byte)0);
                }
            }
        }

        private static int Align4(int length) => (length + 3) & ~3;
    }
}
