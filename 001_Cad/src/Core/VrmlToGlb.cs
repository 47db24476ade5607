/*
 * Converts a VRML 2.0 text file into a binary glTF file. Parser turns the text into a tree of Node
 * objects, resolving DEF/USE and skipping PROTO, EXTERNPROTO and ROUTE. MeshBuilder then walks
 * that tree from the identity matrix, multiplies Transform matrices along each path and turns
 * every IndexedFaceSet into fan triangles. Triangles are sorted into buckets keyed by diffuse
 * colour and transparency. Each bucket owns one GlbWriter.Primitive and a vertex index that merges
 * corners with an equal scaled position and quantized normal. Convert passes the non-empty
 * primitives to GlbWriter.Write and reports the counts in a Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PdmAddin.Core
{
    /// <summary>
    /// Читает выгруженный KOMPASом VRML 2.0 (<c>.wrl</c>) и записывает его в GLB:
    /// трансформы узлов применяются к вершинам, грани разбиваются на треугольники,
    /// треугольники группируются по цвету материала (один примитив glTF на цвет),
    /// совпадающие вершины сливаются.
    /// </summary>
    public static class VrmlToGlb
    {
        /// <param name="unitScale">
        /// Множитель координат. KOMPAS отдаёт длины в <b>миллиметрах</b>, а GLB — в
        /// <b>метрах</b>, поэтому мм переводится в м (<c>0.001</c>): без этого один
        /// миллиметр внутри файла трактовался бы как один метр.
        /// </param>
        public static Result Convert(string wrlPath, string glbPath, float unitScale = 0.001f)
        {
            // The whole file is read into one string, and the parser works on character offsets
            // into it. The header check is an ordinal prefix test, so any character before the
            // marker, whitespace included, makes the file rejected.
            string text = File.ReadAllText(wrlPath, Encoding.UTF8);
            if (!text.StartsWith("#VRML V2.0", StringComparison.Ordinal))
                throw new InvalidDataException("файл не VRML 2.0 (нет заголовка «#VRML V2.0»)");

            // The header line begins with '#', so the lexer skips it as a comment and the parser
            // never sees it.
            Parser parser = new Parser(text);
            List<Node> scene = parser.ParseScene();

            MeshBuilder mesh = new MeshBuilder(unitScale);
            // Every top-level node starts from the identity matrix, so transforms only accumulate
            // along parent-to-child paths inside one root.
            foreach (Node root in scene) mesh.Walk(root, Matrix.Identity);
            // This check runs before anything is written, so an input without usable faces writes
            // nothing to glbPath.
            if (mesh.Triangles == 0)
                throw new InvalidDataException("в VRML нет ни одной грани");

            // Buckets come back in the order their colour was first met. A bucket that never
            // received a triangle is dropped, so Materials counts only colours that are actually
            // used.
            List<GlbWriter.Primitive> primitives = mesh.Primitives();
            GlbWriter.Write(glbPath, primitives, "VelveLix PDM (VRML to GLB)");

            // GlbBytes is the length of the file read back from disk after writing, not a count
            // kept during writing.
            return new Result
            {
                Shapes = mesh.Shapes,
                Triangles = mesh.Triangles,
                Vertices = mesh.Vertices,
                Materials = primitives.Count,
                SkippedNodes = mesh.Skipped,
                GlbBytes = new FileInfo(glbPath).Length
            };
        }

        /// <summary>
        /// Holds the counters from one conversion. Shapes counts face sets with at least three
        /// points, and SkippedNodes counts nodes and shapes that the walker did not turn into
        /// geometry.
        /// </summary>
        public sealed class Result
        {
            public int Shapes;
            public int Triangles;
            public int Vertices;
            public int Materials;
            public int SkippedNodes;
            public long GlbBytes;

            public override string ToString()
            {
                // The skipped-node part is appended only when its count is above zero.
                return string.Format("VRML: граней-оболочек {0}, треугольников {1}, вершин {2}, ",
                        Shapes, Triangles, Vertices)
                     + string.Format("цветов {0}, GLB {1} байт", Materials, GlbBytes)
                     + (SkippedNodes > 0 ? string.Format(", пропущено узлов {0}", SkippedNodes) : "");
            }
        }

        // ------------------------- граф сцены VRML -------------------------

        private sealed class Node
        {
            /// <summary>
            /// Each field name maps to what ParseFieldValue produced: a Node, a List&lt;double&gt;
            /// for purely numeric values, a List&lt;object&gt; for bracketed lists holding anything
            /// else, a string for a word or quoted text, or null for NULL.
            /// </summary>
            public string Type;
            public readonly Dictionary<string, object> Fields =
                new Dictionary<string, object>(StringComparer.Ordinal);

            /// <summary>
            /// Returns null both when the field is absent and when it holds something other than a
            /// single node, such as a list.
            /// </summary>
            public Node Child(string field)
            {
                object v;
                if (!Fields.TryGetValue(field, out v)) return null;
                return v as Node;
            }

            /// <summary>
            /// Normalises node-list values. A bracketed list yields its Node items with strings and
            /// numbers filtered out, a lone node yields a one-element list, and anything else
            /// yields an empty list, so callers can always iterate.
            /// </summary>
            public List<Node> Children(string field)
            {
                object v;
                if (!Fields.TryGetValue(field, out v)) return new List<Node>();
                List<object> list = v as List<object>;
                if (list != null)
                {
                    List<Node> nodes = new List<Node>();
                    foreach (object o in list)
                    {
                        Node n = o as Node;
                        if (n != null) nodes.Add(n);
                    }
                    return nodes;
                }
                Node single = v as Node;
                return single == null ? new List<Node>() : new List<Node> { single };
            }

            /// <summary>
            /// For a numeric field this returns the parser's stored list itself. A mixed list gives
            /// a new list of only its numbers, so [ 1 foo 2 ] gives 1, 2. Strings, nodes and
            /// missing fields give null.
            /// </summary>
            public List<double> Numbers(string field)
            {
                object v;
                if (!Fields.TryGetValue(field, out v)) return null;
                List<double> list = v as List<double>;
                if (list != null) return list;
                List<object> mixed = v as List<object>;
                if (mixed != null)
                {
                    List<double> nums = new List<double>(mixed.Count);
                    foreach (object o in mixed)
                        if (o is double) nums.Add((double)o);
                    return nums;
                }
                return null;
            }

            /// <summary>
            /// The length of the fallback fixes the length of the result. Extra numbers are cut
            /// off, and too few numbers discard the field entirely. For example, scale "2 3"
            /// against the fallback 1, 1, 1 returns 1, 1, 1, while rotation "0 1 0 1.57 9" returns
            /// its first four values.
            /// </summary>
            public double[] Vector(string field, params double[] fallback)
            {
                List<double> nums = Numbers(field);
                if (nums == null || nums.Count < fallback.Length) return fallback;
                return nums.GetRange(0, fallback.Length).ToArray();
            }

            /// <summary>
            /// Only a word or quoted string counts. TRUE in any letter case gives true and any
            /// other text gives false. A missing field or a non-string value gives the fallback.
            /// </summary>
            public bool Bool(string field, bool fallback)
            {
                object v;
                if (!Fields.TryGetValue(field, out v)) return fallback;
                string text = v as string;
                return text == null ? fallback : string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Разбор текста VRML 2.0 в дерево узлов.</summary>
        private sealed class Parser
        {
            /// <summary>
            /// _pos is the lexer's offset into _s. _peeked caches the next token and _peekedEnd
            /// marks where it ends, while _pos stays before that token until Next consumes it.
            /// </summary>
            private readonly string _s;
            private int _pos;
            private string _peeked;
            private int _peekedEnd;
            /// <summary>
            /// Maps DEF names to their parsed nodes, and a later DEF with the same name replaces
            /// the entry. USE returns the same Node instance, so a shared subtree is walked again
            /// under each parent's transform.
            /// </summary>
            private readonly Dictionary<string, Node> _defs =
                new Dictionary<string, Node>(StringComparer.Ordinal);

            public Parser(string text) { _s = text; }

            /// <summary>Верхний уровень: узлы и ROUTE; PROTO-шаблоны пропускаются.</summary>
            public List<Node> ParseScene()
            {
                List<Node> scene = new List<Node>();
                while (true)
                {
                    string t = Peek();
                    if (t == null) break;
                    // "ROUTE from.event TO to.event" is four tokens: ROUTE, the source, TO and the
                    // target.
                    if (t == "ROUTE") { Next(); Next(); Next(); Next(); }
                    else if (t == "PROTO" || t == "EXTERNPROTO") SkipProto();
                    else
                    {
                        // A stray top-level token that does not start a node is consumed, so the
                        // loop always advances.
                        Node n = ParseNodeValue();
                        if (n != null) scene.Add(n);
                        else Next();
                    }
                }
                return scene;
            }

            /// <summary>
            /// Returns a node for DEF, USE or "Type {" and null otherwise. In the plain-word case
            /// nothing is consumed, so the caller decides what to do with a word that is not
            /// followed by a brace.
            /// </summary>
            private Node ParseNodeValue()
            {
                string t = Peek();
                if (t == null) return null;
                if (t == "NULL") { Next(); return null; }
                if (t == "USE")
                {
                    // A USE of an unknown name, or a USE that comes before its DEF, consumes both
                    // tokens and yields null instead of failing.
                    Next();
                    string name = Next();
                    Node node;
                    return name != null && _defs.TryGetValue(name, out node) ? node : null;
                }
                if (t == "DEF")
                {
                    Next();
                    string name = Next();
                    Node node = ParseNodeBody();
                    if (name != null && node != null) _defs[name] = node;
                    return node;
                }
                // A word counts as a node type only when the next token is '{'. "Shape {" starts a
                // node, while a TRUE followed by a field name does not.
                if (IsWord(t) && PeekAfter() == "{") return ParseNodeBody();
                return null;
            }

            /// <summary>
            /// Expects the type word and an opening brace, then reads name-value pairs up to the
            /// matching '}'. A truncated file throws instead of returning a partial node. When a
            /// field name repeats, its last value wins.
            /// </summary>
            private Node ParseNodeBody()
            {
                string type = Next();
                if (Next() != "{")
                    throw new InvalidDataException("VRML: после «" + type + "» ожидалась «{»");
                Node n = new Node { Type = type };
                while (true)
                {
                    string t = Peek();
                    if (t == null) throw new InvalidDataException("VRML: файл оборвался внутри узла " + type);
                    if (t == "}") { Next(); break; }
                    if (t == "ROUTE") { Next(); Next(); Next(); Next(); continue; }
                    if (t == "PROTO" || t == "EXTERNPROTO") { SkipProto(); continue; }
                    string field = Next();
                    if (Peek() == "IS") { Next(); Next(); }   // поле прототипа: «field IS internalField»
                    else n.Fields[field] = ParseFieldValue();
                }
                return n;
            }

            /// <summary>
            /// Dispatches on the first token: '[' starts a list, a numeric token starts a run of
            /// bare numbers, and anything else is a node, NULL, or a single word or string.
            /// </summary>
            private object ParseFieldValue()
            {
                string t = Peek();
                if (t == "[")
                {
                    Next();
                    List<object> items = new List<object>();
                    List<double> nums = new List<double>();
                    // numeric turns false at the first non-number and stays false, so the result
                    // type depends on the whole list. [ 1 2 3 ] gives a List<double>. [ 1 Shape {
                    // } ] gives a List<object> in which the number is kept as a double. [ ] gives
                    // an empty List<double>.
                    bool numeric = true;
                    while (true)
                    {
                        string tk = Peek();
                        if (tk == null) throw new InvalidDataException("VRML: файл оборвался внутри списка");
                        if (tk == "]") { Next(); break; }
                        double d;
                        if (TryNumber(tk, out d)) { Next(); nums.Add(d); items.Add(d); continue; }
                        numeric = false;
                        Node n = ParseNodeValue();
                        if (n != null) items.Add(n);
                        else items.Add(Next());
                    }
                    return numeric ? (object)nums : items;
                }
                double number;
                if (TryNumber(t, out number))
                {
                    // SFVec3f/SFColor/SFFloat без скобок: подряд идущие числа.
                    List<double> nums = new List<double>();
                    // Numbers are consumed until the next token fails TryNumber. Field names start
                    // with a letter, so "diffuseColor 0.8 0.8 0.8 transparency 0" stops before
                    // transparency.
                    while (true)
                    {
                        string tk = Peek();
                        double d;
                        if (!TryNumber(tk, out d)) break;
                        Next();
                        nums.Add(d);
                    }
                    return nums;
                }
                Node node = ParseNodeValue();
                if (node != null) return node;
                // ParseNodeValue already consumed NULL and returned null, so all that is left here
                // is to return null.
                if (t == "NULL") return null;
                // A word or a quoted string, such as the TRUE in "ccw TRUE", is returned as text
                // for Node.Bool to read.
                return Next();   // строка/слово
            }

            /// <summary>PROTO/EXTERNPROTO — шаблон, не достающийся модели: целиком пропускается.</summary>
            private void SkipProto()
            {
                Next();                 // PROTO
                Next();                 // имя
                SkipBlock("[", "]");    // интерфейс
                // A PROTO body is a brace block. An EXTERNPROTO URL is either a bracketed list of
                // strings or one string token. SkipBlock does nothing when the opener is absent.
                if (Peek() == "{") SkipBlock("{", "}");
                else if (Peek() == "[") SkipBlock("[", "]");
                else Next();            // «EXTERNPROTO name [..] "url"»
            }

            /// <summary>
            /// Counts nesting so that inner brackets of the same kind do not end the skip early. In
            /// "[ a [ b ] c ]" the depth goes 1, 2, 1, 0 and the skip stops after the last bracket.
            /// Reaching the end of input simply returns.
            /// </summary>
            private void SkipBlock(string open, string close)
            {
                if (Peek() != open) return;
                int depth = 0;
                while (true)
                {
                    string t = Next();
                    if (t == null) return;
                    if (t == open) depth++;
                    else if (t == close && --depth == 0) break;
                }
            }

            // ---------------- лексер ----------------

            private string Peek()
            {
                // Reads ahead once and caches the token, then restores _pos so the lexer state is
                // unchanged. Repeated calls return the cache without rescanning.
                if (_peeked != null) return _peeked;
                int from = _pos;
                _peeked = Read();
                _peekedEnd = _pos;
                _pos = from;
                return _peeked;
            }

            /// <summary>
            /// Reads the token after the peeked one, starting from _peekedEnd. The result is not
            /// cached and _pos is restored, so this can be called before deciding whether to
            /// consume anything.
            /// </summary>
            private string PeekAfter()
            {
                if (Peek() == null) return null;
                int from = _pos;
                _pos = _peekedEnd;
                string t = Read();
                _pos = from;
                return t;
            }

            /// <summary>
            /// With a cached token, _pos jumps to that token's end instead of scanning again.
            /// </summary>
            private string Next()
            {
                if (_peeked != null)
                {
                    string t = _peeked;
                    _peeked = null;
                    _pos = _peekedEnd;
                    return t;
                }
                return Read();
            }

            /// <summary>
            /// Returns one token: a single bracket or brace, the contents of a quoted string
            /// without the quotes, or a run of characters up to whitespace, a comma, a bracket, a
            /// brace, '#' or a quote. Returns null at the end of input.
            /// </summary>
            private string Read()
            {
                SkipSpace();
                if (_pos >= _s.Length) return null;
                char c = _s[_pos];
                if (c == '{' || c == '}' || c == '[' || c == ']') { _pos++; return c.ToString(); }
                if (c == '"')
                {
                    _pos++;
                    StringBuilder sb = new StringBuilder();
                    while (_pos < _s.Length && _s[_pos] != '"')
                    {
                        // A backslash makes the next character literal, so \" does not end the
                        // string and \\ yields one backslash.
                        if (_s[_pos] == '\\' && _pos + 1 < _s.Length) _pos++;
                        sb.Append(_s[_pos++]);
                    }
                    // Steps over the closing quote. For an unterminated string _pos passes the
                    // end, and the next Read returns null.
                    _pos++;
                    return sb.ToString();
                }
                int start = _pos;
                while (_pos < _s.Length)
                {
                    char d = _s[_pos];
                    if (char.IsWhiteSpace(d) || d == ',' || d == '{' || d == '}' || d == '[' || d == ']'
                        || d == '#' || d == '"') break;
                    _pos++;
                }
                // SkipSpace and the checks above leave a character that cannot end a word, so this
                // token always has at least one character.
                return _s.Substring(start, _pos - start);
            }

            /// <summary>
            /// Commas count as whitespace in VRML, and '#' starts a comment that runs to the end of
            /// the line. The newline itself is then skipped as whitespace. A '#' inside a quoted
            /// string never reaches this loop.
            /// </summary>
            private void SkipSpace()
            {
                while (_pos < _s.Length)
                {
                    char c = _s[_pos];
                    if (c == '#')
                    {
                        while (_pos < _s.Length && _s[_pos] != '\n') _pos++;
                    }
                    else if (char.IsWhiteSpace(c) || c == ',') _pos++;
                    else break;
                }
            }

            /// <summary>
            /// Any non-empty token counts except the four bracket tokens, so numbers and quoted
            /// text count too.
            /// </summary>
            private static bool IsWord(string t)
            {
                return !string.IsNullOrEmpty(t) && t != "{" && t != "}" && t != "[" && t != "]";
            }

            /// <summary>
            /// The first-character test quickly rejects words, so names like Shape or TRUE are
            /// never parsed as numbers. Hex is accepted, so 0xFF gives 255. Everything else is
            /// parsed with the invariant culture, which makes '.' the decimal point and accepts
            /// forms like 1e-3. A lone '-' fails.
            /// </summary>
            internal static bool TryNumber(string t, out double value)
            {
                value = 0;
                if (string.IsNullOrEmpty(t)) return false;
                char c = t[0];
                if (!char.IsDigit(c) && c != '-' && c != '+' && c != '.') return false;
                if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    long hex;
                    if (long.TryParse(t.Substring(2), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out hex)) { value = hex; return true; }
                    return false;
                }
                return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
        }

        // ------------------------- сборка треугольников -------------------------

        private sealed class MeshBuilder
        {
            /// <summary>
            /// _scale converts file units to output units and is applied only to positions, in Add.
            /// Shapes, Triangles and Skipped are counters that Convert reads.
            /// </summary>
            private readonly float _scale;
            public int Shapes;
            public int Triangles;
            public int Skipped;
            /// <summary>
            /// The total is summed over the buckets, so a point used by two colours is counted once
            /// per colour.
            /// </summary>
            public int Vertices
            {
                get { int v = 0; foreach (Bucket b in _order) v += b.Primitive.VertexCount; return v; }
            }

            // Ключ — цвет и прозрачность материала: каждый такой набор — отдельный
            // примитив/материал glTF.
            private readonly Dictionary<string, Bucket> _byMaterial =
                new Dictionary<string, Bucket>(StringComparer.Ordinal);
            /// <summary>
            /// _order keeps buckets in first-seen order, so the order of primitives and their
            /// color_N names follow the file rather than dictionary order.
            /// </summary>
            private readonly List<Bucket> _order = new List<Bucket>();

            public MeshBuilder(float scale) { _scale = scale; }

            public List<GlbWriter.Primitive> Primitives()
            {
                List<GlbWriter.Primitive> list = new List<GlbWriter.Primitive>();
                foreach (Bucket b in _order)
                    if (b.Primitive.Indices.Count > 0) list.Add(b.Primitive);
                return list;
            }

            /// <summary>
            /// Walks the tree depth-first, carrying m, the matrix from this node's coordinates to
            /// the root's. Grouping nodes pass m on unchanged, Transform multiplies its own matrix
            /// on the right, and Shape emits geometry. Any other type is counted as skipped, and
            /// its subtree is ignored.
            /// </summary>
            public void Walk(Node node, Matrix m)
            {
                if (node == null) return;
                switch (node.Type)
                {
                    case "Transform":
                    {
                        // Missing or short fields fall back to the VRML defaults, so rotation 0 0
                        // 1 0 means no rotation and scale 1 1 1 means no scaling.
                        double[] t = node.Vector("translation", 0, 0, 0);
                        double[] c = node.Vector("center", 0, 0, 0);
                        double[] r = node.Vector("rotation", 0, 0, 1, 0);
                        double[] s = node.Vector("scale", 1, 1, 1);
                        double[] so = node.Vector("scaleOrientation", 0, 0, 1, 0);
                        // T · C · R · SO · S · SO⁻¹ · C⁻¹ — по спецификации VRML.
                        Matrix local = Matrix.Translate(t[0], t[1], t[2])
                                     * Matrix.Translate(c[0], c[1], c[2])
                                     * Matrix.Rotate(r[0], r[1], r[2], r[3])
                                     * Matrix.Rotate(so[0], so[1], so[2], so[3])
                                     * Matrix.Scale(s[0], s[1], s[2])
                                     * Matrix.Rotate(so[0], so[1], so[2], -so[3])
                                     * Matrix.Translate(-c[0], -c[1], -c[2]);
                        // Applied to a column vector, the local matrix acts first and then the
                        // parents' matrices. For example, a child translation of 10 0 0 under a
                        // parent scale of 2 2 2 puts the child's origin at 20 0 0.
                        Matrix next = m * local;
                        foreach (Node child in node.Children("children")) Walk(child, next);
                        break;
                    }
                    case "Collision":
                    case "Billboard":
                    case "Group":
                    case "Anchor":
                        foreach (Node child in node.Children("children")) Walk(child, m);
                        break;
                    case "Switch":
                    {
                        List<Node> choices = node.Children("choice");
                        List<double> which = node.Numbers("whichChoice");
                        // A missing whichChoice becomes -1, which draws nothing. With three
                        // choices, whichChoice 1 walks only the second one, and an out-of-range
                        // value draws nothing.
                        int idx = which != null && which.Count > 0 ? (int)which[0] : -1;
                        if (idx >= 0 && idx < choices.Count) Walk(choices[idx], m);
                        break;
                    }
                    case "LOD":
                    {
                        List<Node> levels = node.Children("level");
                        // Only the first level is used, which in VRML is the most detailed one.
                        if (levels.Count > 0) Walk(levels[0], m);
                        break;
                    }
                    case "Shape":
                        AddShape(node, m);
                        break;
                    default:
                        // Lights, viewpoints, sensors, Inline and any other unlisted type end up
                        // here, and their contents are not followed.
                        Skipped++;
                        break;
                }
            }

            /// <summary>
            /// Turns one Shape into triangles in the bucket for its material colour. Geometry other
            /// than IndexedFaceSet counts as skipped, while a face set with fewer than three points
            /// is ignored without being counted.
            /// </summary>
            private void AddShape(Node shape, Matrix m)
            {
                Node geometry = shape.Child("geometry");
                if (geometry == null || geometry.Type != "IndexedFaceSet") { Skipped++; return; }

                Node coordNode = geometry.Child("coord");
                List<double> points = coordNode == null ? null : coordNode.Numbers("point");
                List<double> index = geometry.Numbers("coordIndex");
                // Nine numbers make three points, the minimum for one triangle.
                if (points == null || index == null || points.Count < 9) return;   // пустая грань

                Node appearance = shape.Child("appearance");
                Node material = appearance == null ? null : appearance.Child("material");
                // The bucket is chosen once per shape, so all faces of a shape share one colour.
                Bucket bucket = BucketFor(material);

                Node normalNode = geometry.Child("normal");
                List<double> normals = normalNode == null ? null : normalNode.Numbers("vector");
                List<double> normalIndex = geometry.Numbers("normalIndex");
                bool normalPerVertex = geometry.Bool("normalPerVertex", true);
                bool ccw = geometry.Bool("ccw", true);

                // Integer division drops a trailing partial triple of coordinates.
                int vertexCount = points.Count / 3;
                int normalCount = normals == null ? 0 : normals.Count / 3;

                Shapes++;
                // Computed once per shape, because m is the same for all of its faces.
                Matrix normalMatrix = m.NormalMatrix();
                List<int> polygon = new List<int>();
                int face = 0;

                // Runs one step past the end, so a last face not closed by -1 is still emitted.
                // For example, coordIndex 0 1 2 3 -1 4 5 6 yields a quad at i = 4 and a triangle
                // at i = 8. polygon holds positions within coordIndex, not point numbers, so
                // PickNormal can use the same position in normalIndex.
                for (int i = 0; i <= index.Count; i++)
                {
                    if (i != index.Count && index[i] >= 0)
                    {
                        polygon.Add(i);
                        continue;
                    }
                    // A run of fewer than three indices produces no triangle but still advances
                    // face.
                    if (polygon.Count >= 3)
                    {
                        double[] faceNormal = FaceNormal(points, index, polygon, m);
                        // With ccw FALSE the faces wind clockwise. The fallback normal is flipped
                        // and two corners are swapped, so the output winds counter-clockwise,
                        // which glTF treats as front-facing.
                        if (!ccw) faceNormal = new[] { -faceNormal[0], -faceNormal[1], -faceNormal[2] };
                        // Fans out from the first corner. A quad p0..p3 gives (p0, p1, p2) and
                        // (p0, p2, p3), and n corners give n - 2 triangles.
                        for (int k = 1; k + 1 < polygon.Count; k++)
                        {
                            int a = polygon[0], b = polygon[k], c = polygon[k + 1];
                            if (!ccw) { int t = b; b = c; c = t; }

                            bool ok = true;
                            uint[] tri = new uint[3];
                            int[] slots = { a, b, c };
                            for (int n = 0; n < 3 && ok; n++)
                            {
                                int slot = slots[n];
                                int coordRef = (int)index[slot];
                                // A corner that points outside the point list drops the whole
                                // triangle instead of failing the conversion.
                                if (coordRef < 0 || coordRef >= vertexCount) { ok = false; break; }
                                double[] n0 = PickNormal(normals, normalCount, normalIndex,
                                        normalPerVertex, index, slot, face);
                                // File normals go through the normal matrix. Without one, the face
                                // normal is used as it is, because it was already computed in
                                // transformed space.
                                double[] transformedNormal = n0 == null ? faceNormal : normalMatrix.ApplyNormal(n0);
                                double[] p = m.Apply(points[coordRef * 3], points[coordRef * 3 + 1],
                                        points[coordRef * 3 + 2]);
                                // When an equal vertex already exists in this bucket, Add returns
                                // its existing index.
                                tri[n] = Add(bucket, p, transformedNormal);
                            }
                            if (!ok) continue;
                            // Merging can map two corners to one index, for example through a
                            // repeated point index or coincident points with matching normals.
                            // Such zero-area triangles are not emitted.
                            if (tri[0] == tri[1] || tri[1] == tri[2] || tri[0] == tri[2]) continue; // вырожденный
                            bucket.Primitive.Indices.Add(tri[0]);
                            bucket.Primitive.Indices.Add(tri[1]);
                            bucket.Primitive.Indices.Add(tri[2]);
                            Triangles++;
                        }
                    }
                    polygon.Clear();
                    face++;
                }
            }

            /// <summary>
            /// Looks up a normal the way VRML does. Per vertex, it uses normalIndex at the same
            /// coordIndex position, or coordIndex itself when normalIndex is absent or too short.
            /// Per face, it uses normalIndex[face] or the face number. Any index outside the normal
            /// list returns null, which makes the caller use the computed face normal.
            /// </summary>
            private static double[] PickNormal(List<double> normals, int normalCount, List<double> normalIndex,
                                               bool perVertex, List<double> coordIndex, int slot, int face)
            {
                if (normals == null || normalCount == 0) return null;
                int src;
                if (perVertex)
                    src = normalIndex != null && slot < normalIndex.Count ? (int)normalIndex[slot]
                                                                          : (int)coordIndex[slot];
                else
                    src = normalIndex != null && face < normalIndex.Count ? (int)normalIndex[face] : face;
                if (src < 0 || src >= normalCount) return null;
                return new[] { normals[src * 3], normals[src * 3 + 1], normals[src * 3 + 2] };
            }

            /// <summary>Нормаль грани по положению в пространстве — запасная, когда нормалей нет.</summary>
            private static double[] FaceNormal(List<double> points, List<double> coordIndex,
                                               List<int> polygon, Matrix m)
            {
                // Uses only the first three corners, after they are transformed, so the result
                // needs no normal matrix. For example, (0,0,0), (1,0,0) and (0,1,0) give (0,0,1).
                // An out-of-range point or collinear corners fall back to (0,0,1).
                double[] p0 = m.Apply3(points, (int)coordIndex[polygon[0]]);
                double[] p1 = m.Apply3(points, (int)coordIndex[polygon[1]]);
                double[] p2 = m.Apply3(points, (int)coordIndex[polygon[2]]);
                if (p0 == null || p1 == null || p2 == null) return new[] { 0.0, 0.0, 1.0 };
                double ax = p1[0] - p0[0], ay = p1[1] - p0[1], az = p1[2] - p0[2];
                double bx = p2[0] - p0[0], by = p2[1] - p0[1], bz = p2[2] - p0[2];
                double nx = ay * bz - az * by;
                double ny = az * bx - ax * bz;
                double nz = ax * by - ay * bx;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                return len > 0 ? new[] { nx / len, ny / len, nz / len } : new[] { 0.0, 0.0, 1.0 };
            }

            /// <summary>
            /// Normals are not scaled, because they already arrive at unit length from ApplyNormal
            /// or FaceNormal.
            /// </summary>
            private uint Add(Bucket bucket, double[] p, double[] n)
            {
                // Координаты домножаются на масштаб на входе: ключ слияния считается уже
                // по метрам.
                float x = (float)(p[0] * _scale);
                float y = (float)(p[1] * _scale);
                float z = (float)(p[2] * _scale);
                float nx = (float)n[0], ny = (float)n[1], nz = (float)n[2];
                // Positions must match exactly as floats, while normals only need to match on the
                // 1/4096 grid of Quant. A normal x of 0.70710 and one of 0.70715 both quantize to
                // 2896 and merge, and the first normal seen is the one stored.
                VertexKey key = new VertexKey(x, y, z, Quant(nx), Quant(ny), Quant(nz));
                uint idx;
                if (bucket.Index.TryGetValue(key, out idx)) return idx;
                GlbWriter.Primitive prim = bucket.Primitive;
                // The new vertex gets VertexCount from before its data is appended, so indices run
                // 0, 1, 2 in insertion order.
                idx = (uint)prim.VertexCount;
                prim.Positions.Add(x); prim.Positions.Add(y); prim.Positions.Add(z);
                prim.Normals.Add(nx); prim.Normals.Add(ny); prim.Normals.Add(nz);
                bucket.Index.Add(key, idx);
                return idx;
            }

            /// <summary>
            /// Rounds to the nearest multiple of 1/4096. Math.Round rounds exact halves to the even
            /// neighbour.
            /// </summary>
            private static int Quant(float v) { return (int)Math.Round((double)(v * 4096f)); }

            /// <summary>
            /// Groups materials by diffuse colour and transparency printed to three decimals, for
            /// example "0.8 0.8 0.8 0" for the defaults. Shininess is not in the key, so the first
            /// material seen with a given colour decides the roughness for every shape that shares
            /// it.
            /// </summary>
            private Bucket BucketFor(Node material)
            {
                // Without a material, the VRML defaults apply: grey 0.8, transparency 0 and
                // shininess 0.2.
                double[] diffuse = material == null ? new[] { 0.8, 0.8, 0.8 }
                                                    : material.Vector("diffuseColor", 0.8, 0.8, 0.8);
                double transparency = material == null ? 0 : material.Vector("transparency", 0)[0];
                double shininess = material == null ? 0.2 : material.Vector("shininess", 0.2)[0];
                string key = string.Format(CultureInfo.InvariantCulture,
                        "{0:0.###} {1:0.###} {2:0.###} {3:0.###}",
                        diffuse[0], diffuse[1], diffuse[2], transparency);
                Bucket b;
                if (_byMaterial.TryGetValue(key, out b)) return b;
                // Alpha is 1 - transparency. Roughness is 1 - shininess clamped to 0.25..0.9, so
                // shininess 0.2 gives 0.8, 0 gives 0.9 and 0.9 gives 0.25. The name uses the
                // bucket count before this one is added, so names start at color_0.
                b = new Bucket
                {
                    Primitive = new GlbWriter.Primitive
                    {
                        R = (float)diffuse[0], G = (float)diffuse[1], B = (float)diffuse[2],
                        A = (float)(1 - transparency),
                        // VRML задаёт глянец параметром «shininess» 0..1; glTF — шероховатостью.
                        Metallic = 0.1f,
                        Roughness = (float)Math.Max(0.25, Math.Min(0.9, 1 - shininess)),
                        Name = "color_" + _order.Count.ToString(CultureInfo.InvariantCulture)
                    }
                };
                // Each bucket is registered twice: the dictionary serves lookups and the list
                // keeps the order.
                _byMaterial.Add(key, b);
                _order.Add(b);
                return b;
            }

            private sealed class Bucket
            {
                /// <summary>
                /// Maps a merged vertex key to its position in this primitive's vertex lists. The
                /// map is per bucket, so equal vertices of different colours are never shared.
                /// </summary>
                public GlbWriter.Primitive Primitive;
                public Dictionary<VertexKey, uint> Index = new Dictionary<VertexKey, uint>();
            }
        }

        /// <summary>
        /// The exact-equality key used for merging: three scaled float positions and three
        /// quantized normal components.
        /// </summary>
        private struct VertexKey : IEquatable<VertexKey>
        {
            private readonly float _x, _y, _z;
            private readonly int _nx, _ny, _nz;

            public VertexKey(float x, float y, float z, int nx, int ny, int nz)
            {
                _x = x; _y = y; _z = z; _nx = nx; _ny = ny; _nz = nz;
            }

            public bool Equals(VertexKey o)
            {
                return _x == o._x && _y == o._y && _z == o._z
                    && _nx == o._nx && _ny == o._ny && _nz == o._nz;
            }

            public override bool Equals(object obj) { return obj is VertexKey && Equals((VertexKey)obj); }

            /// <summary>
            /// Combines the six fields with the multiplier 397. The unchecked context lets overflow
            /// wrap instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = _x.GetHashCode();
                    h = h * 397 ^ _y.GetHashCode();
                    h = h * 397 ^ _z.GetHashCode();
                    h = h * 397 ^ _nx;
                    h = h * 397 ^ _ny;
                    h = h * 397 ^ _nz;
                    return h;
                }
            }
        }

        /// <summary>Аффинная матрица 4×4 в однородных координатах; применяется к столбцу-вектору справа.</summary>
        private sealed class Matrix
        {
            /// <summary>
            /// A single shared instance. No method writes into _m after construction, so Rotate and
            /// NormalMatrix can return it directly.
            /// </summary>
            public static readonly Matrix Identity = new Matrix(new[]
            {
                1.0, 0, 0, 0,
                0, 1, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1
            });

            private readonly double[] _m;   // 16 элементов, строка i — _m[i*4 .. i*4+3]

            private Matrix(double[] m) { _m = m; }

            /// <summary>
            /// Puts the offsets in the last column, which Apply reads as _m[3], _m[7] and _m[11].
            /// </summary>
            public static Matrix Translate(double x, double y, double z)
            {
                return new Matrix(new double[]
                {
                    1, 0, 0, x,
                    0, 1, 0, y,
                    0, 0, 1, z,
                    0, 0, 0, 1
                });
            }

            public static Matrix Scale(double x, double y, double z)
            {
                return new Matrix(new double[]
                {
                    x, 0, 0, 0,
                    0, y, 0, 0,
                    0, 0, z, 0,
                    0, 0, 0, 1
                });
            }

            /// <summary>VRML rotation: ось и угол в радианах, поворот по правилу правой руки.</summary>
            public static Matrix Rotate(double x, double y, double z, double angle)
            {
                // Normalises the axis and then builds the axis-angle (Rodrigues) matrix. A zero
                // axis or near-zero angle gives the identity. For example, axis 0 0 1 with angle
                // π/2 maps 1 0 0 to 0 1 0.
                double len = Math.Sqrt(x * x + y * y + z * z);
                if (len < 1e-12 || Math.Abs(angle) < 1e-15) return Identity;
                x /= len; y /= len; z /= len;
                double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
                return new Matrix(new[]
                {
                    t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                    t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                    t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                    0,                 0,                 0,                 1
                });
            }

            /// <summary>
            /// A standard row-by-column product. Because vectors are columns on the right, a * b
            /// applies b first.
            /// </summary>
            public static Matrix operator *(Matrix a, Matrix b)
            {
                double[] r = new double[16];
                for (int row = 0; row < 4; row++)
                    for (int col = 0; col < 4; col++)
                    {
                        double sum = 0;
                        for (int k = 0; k < 4; k++) sum += a._m[row * 4 + k] * b._m[k * 4 + col];
                        r[row * 4 + col] = sum;
                    }
                return new Matrix(r);
            }

            /// <summary>
            /// Uses only the top three rows, treating the matrix as affine with an implied
            /// homogeneous coordinate of 1.
            /// </summary>
            public double[] Apply(double x, double y, double z)
            {
                return new[]
                {
                    _m[0] * x + _m[1] * y + _m[2] * z + _m[3],
                    _m[4] * x + _m[5] * y + _m[6] * z + _m[7],
                    _m[8] * x + _m[9] * y + _m[10] * z + _m[11]
                };
            }

            /// <summary>
            /// Returns null when the index is negative or its triple would run past the end of the
            /// list. FaceNormal turns that null into its fallback.
            /// </summary>
            public double[] Apply3(List<double> points, int index)
            {
                if (index < 0 || index * 3 + 2 >= points.Count) return null;
                return Apply(points[index * 3], points[index * 3 + 1], points[index * 3 + 2]);
            }

            /// <summary>Матрица для нормалей — обратная к линейной части, транспонированная.</summary>
            public Matrix NormalMatrix()
            {
                // Reads the upper-left 3×3 linear part, since translation does not affect normals.
                // The result is the cofactor matrix divided by the determinant. For example, scale
                // 2 1 1 gives a diagonal of 0.5 1 1. A singular matrix, such as a zero scale on
                // one axis, falls back to the identity.
                double a = _m[0], b = _m[1], c = _m[2];
                double d = _m[4], e = _m[5], f = _m[6];
                double g = _m[8], i = _m[9], k = _m[10];
                double det = a * (e * k - f * i) - b * (d * k - f * g) + c * (d * i - e * g);
                if (Math.Abs(det) < 1e-18) return Identity;
                double id = 1.0 / det;
                // Транспонированная обратная: ею домножают нормали, чтобы они оставались
                // перпендикулярны поверхности при неравномерном масштабе.
                return new Matrix(new[]
                {
                    (e * k - f * i) * id, -(d * k - f * g) * id,  (d * i - e * g) * id, 0,
                   -(b * k - c * i) * id,  (a * k - c * g) * id, -(a * i - b * g) * id, 0,
                    (b * f - c * e) * id, -(a * f - c * d) * id,  (a * e - b * d) * id, 0,
                    0, 0, 0, 1
                });
            }

            /// <summary>
            /// Applies only the 3×3 part and then renormalises, because the inverse-transposed
            /// matrix changes lengths. A zero-length result becomes 0 0 1.
            /// </summary>
            public double[] ApplyNormal(double[] n)
            {
                double x = _m[0] * n[0] + _m[1] * n[1] + _m[2] * n[2];
                double y = _m[4] * n[0] + _m[5] * n[1] + _m[6] * n[2];
                double z = _m[8] * n[0] + _m[9] * n[1] + _m[10] * n[2];
                double len = Math.Sqrt(x * x + y * y + z * z);
                return len > 1e-12 ? new[] { x / len, y / len, z / len } : new[] { 0.0, 0.0, 1.0 };
            }
        }
    }
}
