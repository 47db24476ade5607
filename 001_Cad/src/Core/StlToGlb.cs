/*
 * Converts an STL mesh file into a single-primitive GLB with indexed vertices and smoothed
 * normals. Convert gets raw corner coordinates from ReadStl, which picks binary or ASCII parsing
 * and drops non-finite facets through Finite. It then welds corners that share a grid cell keyed
 * by GridKey, discards degenerate triangles and builds a per-vertex list of adjacent faces. Face
 * normals are averaged across edges within the crease angle, and output vertices are keyed by
 * welded vertex plus quantized normal through NormalKey, so a welded vertex splits only where its
 * smoothed normals differ. Counts gathered along the way are returned in Result, and the file is
 * written by GlbWriter.
 */
namespace PdmAddin.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// STL → GLB. STL не хранит индексов и нормалей — вершины сваривают с допуском
    /// 1e-6 от диагонали габарита, нормали сглаживают по углу creaseAngle:
    /// соседние грани с меньшим углом между нормалями усредняются, более
    /// острые рёбра остаются жёсткими.
    /// </summary>
    public static class StlToGlb
    {
        /// <summary>
        /// Crease angle in degrees used by Convert when the caller passes none.
        /// </summary>
        public const double DefaultCreaseAngle = 30.0;

        /// <summary>
        /// Statistics filled by Convert and ReadStl: SourceTriangles counts facets after non-finite
        /// ones are dropped, Triangles counts those left after degenerate removal, and Vertices
        /// counts output vertices after normal splitting.
        /// </summary>
        public sealed class Result
        {
            public int SourceTriangles;
            public int Triangles;
            public int Vertices;
            public long GlbBytes;
            public bool Ascii;
            public int FacetsWithAttributes;

            public override string ToString()
            {
                return string.Format("{0} STL, граней {1} → {2}, ", Ascii ? "ASCII" : "двоичный",
                    SourceTriangles, Triangles) +
                    string.Format("вершин {0}, GLB {1} байт", Vertices, GlbBytes) +
                    (FacetsWithAttributes > 0 ? string.Format(", граней с атрибутами {0}", FacetsWithAttributes) : "");
            }
        }

        /// <summary>
        /// Integer grid cell of a corner position, used as the weld dictionary key; two keys are
        /// equal only when all three cell indices match.
        /// </summary>
        private struct GridKey : IEquatable<GridKey>
        {
            private readonly long _x, _y, _z;
            public GridKey(long x, long y, long z) { _x = x; _y = y; _z = z; }
            public bool Equals(GridKey o) { return _x == o._x && _y == o._y && _z == o._z; }
            public override bool Equals(object obj) { return obj is GridKey && Equals((GridKey)obj); }

            public override int GetHashCode()
            {
                // Multiplies each index by a distinct constant and XORs them, then folds the
                // 64-bit value into 32 bits by XORing the high half onto the low half.
                long h = _x * 73856093L ^ _y * 19349663L ^ _z * 83492791L;
                return (int)(h ^ (h >> 32));
            }
        }

        /// <summary>
        /// Throws InvalidDataException when no facets, or only degenerate ones, remain. unitScale
        /// multiplies output positions only; welding and the crease test run in source units.
        /// </summary>
        public static Result Convert(string stlPath, string glbPath, double creaseAngleDeg = DefaultCreaseAngle,
            float unitScale = 0.001f /* мм → м */)
        {
            var result = new Result();
            var tri = ReadStl(stlPath, result);
            result.SourceTriangles = tri.Length / 9;
            if (result.SourceTriangles == 0) throw new InvalidDataException("STL не содержит ни одной грани");

            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            // Bounding box over all corners, stepping three floats per corner.
            for (int i = 0; i < tri.Length; i += 3)
            {
                float x = tri[i], y = tri[i + 1], z = tri[i + 2];
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
            }
            double extent = Math.Sqrt(Sq(maxX - minX) + Sq(maxY - minY) + Sq(maxZ - minZ));
            // Cell size is 1e-6 of the bounding-box diagonal, floored at 1e-9 so a zero-size box
            // still gives a finite inv. Example: diagonal 100 gives cell 1e-4 and inv 1e4, so x =
            // 1.23456 lands in cell 12346.
            double cell = Math.Max(extent * 1e-6, 1e-9);
            double inv = 1.0 / cell;

            int corners = tri.Length / 3;
            // Capacity is capped at 1 << 22 entries to bound the up-front allocation for very
            // large meshes.
            var map = new Dictionary<GridKey, int>(Math.Min(corners, 1 << 22));
            var pos = new List<float>(corners); // вершины сварки до сглаживания
            var weldId = new int[corners];
            for (int i = 0; i < corners; i++)
            {
                float x = tri[i * 3], y = tri[i * 3 + 1], z = tri[i * 3 + 2];
                var key = new GridKey(
                    (long)Math.Round(x * inv), (long)Math.Round(y * inv), (long)Math.Round(z * inv));
                int id;
                if (!map.TryGetValue(key, out id))
                {
                    id = pos.Count / 3;
                    map.Add(key, id);
                    pos.Add(x); pos.Add(y); pos.Add(z);
                }
                weldId[i] = id;
            }
            // Dropping these references lets the large arrays be collected before the next
            // allocations.
            map = null;
            tri = null;

            // Вырожденные грани (совпавшие после сварки вершины или нулевая
            // площадь) отбрасываются.
            int triCount = corners / 3;
            var triIdx = new List<int>(corners);
            var faceN = new List<double>(corners); // 3 * triCount, двойная площадь
            for (int t = 0; t < triCount; t++)
            {
                int a = weldId[t * 3], b = weldId[t * 3 + 1], c = weldId[t * 3 + 2];
                // Triangles with two corners welded together are dropped.
                if (a == b || b == c || a == c) continue;
                double ax = pos[b * 3] - pos[a * 3], ay = pos[b * 3 + 1] - pos[a * 3 + 1], az = pos[b * 3 + 2] - pos[a * 3 + 2];
                double bx = pos[c * 3] - pos[a * 3], by = pos[c * 3 + 1] - pos[a * 3 + 1], bz = pos[c * 3 + 2] - pos[a * 3 + 2];
                // Cross product of two edges; its length is twice the triangle area and it stays
                // unnormalized so later sums weight faces by area.
                double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
                // The doubled area is compared against cell squared, so slivers below the weld
                // scale are discarded too.
                if (Math.Sqrt(nx * nx + ny * ny + nz * nz) <= cell * cell) continue; // вырожденная
                triIdx.Add(a); triIdx.Add(b); triIdx.Add(c);
                faceN.Add(nx); faceN.Add(ny); faceN.Add(nz);
            }
            weldId = null;
            // From here triIdx and faceN are aligned triangle by triangle over surviving faces
            // only.
            result.Triangles = triIdx.Count / 3;
            if (result.Triangles == 0) throw new InvalidDataException("в STL только вырожденные грани");

            // Грани-соседи вершины в CSR-виде.
            int weldCount = pos.Count / 3;
            // Compressed adjacency: adj[start[v]] up to adj[start[v+1]] lists faces touching v.
            // Counts go into start[v+1], then a prefix sum; vertex 0 in 3 faces and vertex 1 in 2
            // gives start = [0, 3, 5].
            var start = new int[weldCount + 1];
            for (int i = 0; i < triIdx.Count; i++) start[triIdx[i] + 1]++;
            for (int v = 0; v < weldCount; v++) start[v + 1] += start[v];
            var adj = new int[triIdx.Count];
            var fill = new int[weldCount];
            for (int i = 0; i < triIdx.Count; i++)
            {
                int v = triIdx[i];
                // fill counts the slots of v's range already used; i / 3 is the face owning corner
                // i.
                adj[start[v] + fill[v]++] = i / 3;
            }
            fill = null;

            // Unit normals for the dot products; len is nonzero because the area filter above
            // rejected near-zero cross products.
            var faceUnit = new double[result.Triangles * 3];
            for (int t = 0; t < result.Triangles; t++)
            {
                double x = faceN[t * 3], y = faceN[t * 3 + 1], z = faceN[t * 3 + 2];
                double len = Math.Sqrt(x * x + y * y + z * z);
                faceUnit[t * 3] = x / len; faceUnit[t * 3 + 1] = y / len; faceUnit[t * 3 + 2] = z / len;
            }
            // Example: 30 degrees gives cos about 0.866, so a neighbour is blended only when its
            // dot with this face is at least 0.866.
            double cosCrease = Math.Cos(creaseAngleDeg * Math.PI / 180.0);

            var lookup = new Dictionary<NormalKey, int>(Math.Min(triIdx.Count, 1 << 22));
            var outPos = new List<float>(weldCount * 3);
            var outNrm = new List<float>(weldCount * 3);
            var index = new uint[triIdx.Count];
            // For each corner of each kept face, sums the area-weighted normals of faces around
            // the welded vertex that lie within the crease angle of this face. The test is against
            // this face, so corners sharing a vertex can get different normals.
            for (int i = 0; i < triIdx.Count; i++)
            {
                int tri2 = i / 3, v = triIdx[i];
                double nx = faceUnit[tri2 * 3], ny = faceUnit[tri2 * 3 + 1], nz = faceUnit[tri2 * 3 + 2];
                double sx = 0, sy = 0, sz = 0;
                for (int k = start[v]; k < start[v + 1]; k++)
                {
                    int other = adj[k];
                    double dot = nx * faceUnit[other * 3] + ny * faceUnit[other * 3 + 1] + nz * faceUnit[other * 3 + 2];
                    // The face itself always counts, even if rounding gives a dot below the
                    // threshold.
                    if (other != tri2 && dot < cosCrease) continue;
                    sx += faceN[other * 3]; sy += faceN[other * 3 + 1]; sz += faceN[other * 3 + 2];
                }
                double len = Math.Sqrt(sx * sx + sy * sy + sz * sz);
                // If the weighted sum cancels to zero, this face's unit normal is used.
                if (len <= 0) { sx = nx; sy = ny; sz = nz; len = 1.0; }
                float fnx = (float)(sx / len), fny = (float)(sy / len), fnz = (float)(sz / len);

                // Ключ — сварная вершина и округлённые компоненты нормали: нормали,
                // различающиеся лишь погрешностью float, дают одну вершину.
                var key = new NormalKey(v, Quant(fnx), Quant(fny), Quant(fnz));
                int id;
                if (!lookup.TryGetValue(key, out id))
                {
                    // A new output vertex is appended only for an unseen key; the index buffer
                    // refers to these ids.
                    id = outPos.Count / 3;
                    lookup.Add(key, id);
                    outPos.Add(pos[v * 3] * unitScale); outPos.Add(pos[v * 3 + 1] * unitScale); outPos.Add(pos[v * 3 + 2] * unitScale);
                    outNrm.Add(fnx); outNrm.Add(fny); outNrm.Add(fnz);
                }
                index[i] = (uint)id;
            }

            result.Vertices = outPos.Count / 3;
            GlbWriter.Write(glbPath, new[] { new GlbWriter.Primitive
            {
                Positions = outPos, Normals = outNrm, Indices = new List<uint>(index)
            } }, "VelveLix PDM (STL to GLB)");
            // GlbBytes is read back as the written file size.
            result.GlbBytes = new FileInfo(glbPath).Length;
            return result;
        }

        private static double Sq(double v) { return v * v; }

        /// <summary>
        /// Scales by 4096 and rounds, so 0.5 becomes 2048 and components closer than about 1/4096
        /// can share a key.
        /// </summary>
        private static int Quant(float n) { return (int)Math.Round(n * 4096f); }

        /// <summary>
        /// STL-файл бывает либо ASCII, либо двоичный; эвристика по заголовку давала
        /// бы ложный ASCII на двоичных файлах с «solid» в 80-байтном комментарии.
        /// Честный критерий — длина файла против числа граней в заголовке.
        /// </summary>
        private static float[] ReadStl(string path, Result result)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) throw new FileNotFoundException("STL не найден", path);
            long size = fi.Length;
            // A binary file needs at least an 80-byte comment plus a 4-byte facet count.
            if (size >= 84)
            {
                using (var fs = File.OpenRead(path))
                using (var br = new BinaryReader(fs))
                {
                    byte[] header = br.ReadBytes(80);
                    uint count = br.ReadUInt32();
                    // Each binary facet takes 50 bytes (twelve floats plus a 2-byte attribute), so
                    // count 2 must give exactly 184 bytes; ulong arithmetic keeps the product from
                    // overflowing.
                    if (84UL + 50UL * count == (ulong)size)
                        return ReadBinary(br, count, result);
                    // Длина не сходится, но заголовок не начинается с «solid» —
                    // читаем двоичный, не больше граней, чем помещается в файл.
                    if (!Encoding.ASCII.GetString(header, 0, 5).Equals("solid", StringComparison.OrdinalIgnoreCase))
                    {
                        // Count is clamped to whole facets that fit the file; size 200 gives (200
                        // - 84) / 50 = 2.
                        uint byLength = (uint)((size - 84) / 50);
                        return ReadBinary(br, Math.Min(count, byLength), result);
                    }
                }
            }
            // Files under 84 bytes, or with a mismatched size and a header starting with "solid",
            // are parsed as text.
            result.Ascii = true;
            return ReadAscii(path);
        }

        private static float[] ReadBinary(BinaryReader reader, uint count, Result result)
        {
            // checked makes an oversized count throw OverflowException instead of wrapping.
            var tri = new float[checked((int)count * 9)];
            for (uint t = 0; t < count; t++)
            {
                // The stored facet normal is skipped; normals are recomputed from geometry in
                // Convert.
                reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); // заявленная нормаль
                for (int i = 0; i < 9; i++) tri[t * 9 + i] = reader.ReadSingle();
                // A nonzero attribute word is only counted; its value is otherwise unused.
                if (reader.ReadUInt16() != 0) result.FacetsWithAttributes++;
            }
            return Finite(tri);
        }

        private static float[] ReadAscii(string path)
        {
            var coords = new List<float>();
            using (var reader = new StreamReader(path, Encoding.ASCII))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Only vertex lines are read and all others are ignored, so every three
                    // consecutive vertex lines are taken as one facet.
                    if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 4) throw new InvalidDataException("битая строка STL: " + line);
                    for (int i = 1; i <= 3; i++)
                        coords.Add(float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture));
                }
            }
            // Total floats must be a multiple of 9, that is, whole triangles.
            if (coords.Count % 9 != 0) throw new InvalidDataException("в текстовом STL число вершин не кратно трём");
            return Finite(coords.ToArray());
        }

        // Грани с NaN/Inf из повреждённого STL отбрасываются.
        private static float[] Finite(float[] data)
        {
            // When every value is finite the same array is returned without copying.
            bool clean = true;
            for (int i = 0; i < data.Length && clean; i++)
                if (float.IsNaN(data[i]) || float.IsInfinity(data[i])) clean = false;
            if (clean) return data;
            var kept = new List<float>(data.Length);
            // Walks whole 9-float facets and drops any facet with a NaN or infinite component.
            for (int t = 0; t + 9 <= data.Length; t += 9)
            {
                bool ok = true;
                for (int i = 0; i < 9; i++)
                    if (float.IsNaN(data[t + i]) || float.IsInfinity(data[t + i])) { ok = false; break; }
                if (ok) for (int i = 0; i < 9; i++) kept.Add(data[t + i]);
            }
            return kept.ToArray();
        }

        /// <summary>
        /// Output vertex key: welded vertex id plus the three quantized normal components.
        /// </summary>
        private struct NormalKey : IEquatable<NormalKey>
        {
            private readonly int _v, _x, _y, _z;
            public NormalKey(int v, int x, int y, int z) { _v = v; _x = x; _y = y; _z = z; }
            public bool Equals(NormalKey o) { return _v == o._v && _x == o._x && _y == o._y && _z == o._z; }
            public override bool Equals(object obj) { return obj is NormalKey && Equals((NormalKey)obj); }
            /// <summary>
            /// Combines fields in turn by multiplying by 397 and XORing the next one.
            /// </summary>
            public override int GetHashCode() { return (((_v * 397) ^ _x) * 397 ^ _y) * 397 ^ _z; }
        }
    }
}
