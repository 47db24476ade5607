// Stand-in for SolidWorks: what the CAD conversion reader reads from a part. The part file (JSON, see
// SwDocumentFile.cs) holds the feature tree: reference planes, sketches (frame, support, lines, arcs, circles,
// splines, points, dimensions), operation definitions with their references (features, faces, edges, sketch
// segments) and, per feature, the mass properties SolidWorks reports with the rollback bar after it. The
// classes here serve that data through the interop interfaces; lengths in the file are mm and degrees, through
// the API metres and radians, as in SolidWorks. No geometry kernel: faces and edges are the ones the file names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    // ------------------------------------------------------------ формат файла

    public sealed partial class SwDocumentData
    {
        /// <summary>Индекс первого откаченного элемента дерева; -1 — откат в конце.</summary>
        [JsonIgnore] internal int Rollback = -1;

        [OnDeserialized]
        private void LinkFeatures(StreamingContext context)
        {
            void Link(List<SwFeatureData> list)
            {
                foreach (var f in list ?? new List<SwFeatureData>()) { f.Document = this; Link(f.Sub); }
            }
            Link(Features);
        }

        internal int IndexOf(string name) => Features?.FindIndex(f => f.Name == name) ?? -1;

        /// <summary>МЦХ перед чертой отката: последнего непогашенного элемента, у которого они записаны.</summary>
        internal SwMassData MassAtRollback()
        {
            int end = Rollback < 0 || Features == null ? Features?.Count ?? 0 : Rollback;
            for (int i = end - 1; i >= 0; i--)
                if (Features[i].Mass != null && !Features[i].Suppressed) return Features[i].Mass;
            return null;
        }
    }

    public sealed partial class SwFeatureData
    {
        [JsonProperty("suppressed", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Suppressed;
        /// <summary>Опорная плоскость: начало и оси (мм).</summary>
        [JsonProperty("plane", NullValueHandling = NullValueHandling.Ignore)] public SwFrameData Plane;
        [JsonProperty("sketch", NullValueHandling = NullValueHandling.Ignore)] public SwSketchData Sketch;
        /// <summary>Параметры операции (мм, градусы) и ссылки: {"feature": имя}, {"face": …}, {"edge": …}, {"segment": №}.</summary>
        [JsonProperty("definition", NullValueHandling = NullValueHandling.Ignore)] public JObject Definition;
        /// <summary>МЦХ детали с чертой отката сразу после элемента.</summary>
        [JsonProperty("mass", NullValueHandling = NullValueHandling.Ignore)] public SwMassData Mass;
        [JsonIgnore] internal SwDocumentData Document;
    }

    public sealed class SwFrameData
    {
        [JsonProperty("origin")] public double[] Origin = { 0, 0, 0 };
        [JsonProperty("x")] public double[] X = { 1, 0, 0 };
        [JsonProperty("y")] public double[] Y = { 0, 1, 0 };
    }

    public sealed class SwSketchData
    {
        /// <summary>На чём эскиз: {"feature": плоскость} или {"face": грань}.</summary>
        [JsonProperty("on", NullValueHandling = NullValueHandling.Ignore)] public JObject On;
        /// <summary>Система координат эскиза (мм); без неё — плоскости из "on".</summary>
        [JsonProperty("frame", NullValueHandling = NullValueHandling.Ignore)] public SwFrameData Frame;
        [JsonProperty("segments")] public List<SwSegmentData> Segments = new List<SwSegmentData>();
        [JsonProperty("points", NullValueHandling = NullValueHandling.Ignore)] public List<double[]> Points;
        [JsonProperty("dimensions", NullValueHandling = NullValueHandling.Ignore)] public List<SwDimensionData> Dimensions;
    }

    public sealed class SwSegmentData
    {
        [JsonProperty("type")] public string Type;   // line | arc | circle | spline
        [JsonProperty("construction", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Construction;
        [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)] public double[] Start;
        [JsonProperty("end", NullValueHandling = NullValueHandling.Ignore)] public double[] End;
        [JsonProperty("center", NullValueHandling = NullValueHandling.Ignore)] public double[] Center;
        [JsonProperty("radius", DefaultValueHandling = DefaultValueHandling.Ignore)] public double Radius;
        [JsonProperty("ccw")] public bool CounterClockwise = true;
        [JsonProperty("degree", DefaultValueHandling = DefaultValueHandling.Ignore)] public int Degree;
        [JsonProperty("poles", NullValueHandling = NullValueHandling.Ignore)] public List<double[]> Poles;
        [JsonProperty("knots", NullValueHandling = NullValueHandling.Ignore)] public double[] Knots;
        [JsonProperty("weights", NullValueHandling = NullValueHandling.Ignore)] public double[] Weights;
    }

    /// <summary>Размер эскиза от точки (номер в "points") до ребра.</summary>
    public sealed class SwDimensionData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("point")] public int Point;
        [JsonProperty("edge")] public SwEdgeData Edge;
    }

    public sealed class SwFaceData
    {
        [JsonProperty("origin")] public double[] Origin;
        [JsonProperty("normal")] public double[] Normal;
        [JsonProperty("box")] public double[] Box;   // xmin, ymin, zmin, xmax, ymax, zmax (мм)
    }

    public sealed class SwEdgeData
    {
        [JsonProperty("start")] public double[] Start;
        [JsonProperty("end")] public double[] End;
        /// <summary>Окружность: центр, ось, радиус; без центра — отрезок.</summary>
        [JsonProperty("center", NullValueHandling = NullValueHandling.Ignore)] public double[] Center;
        [JsonProperty("axis", NullValueHandling = NullValueHandling.Ignore)] public double[] Axis;
        [JsonProperty("radius", DefaultValueHandling = DefaultValueHandling.Ignore)] public double Radius;
    }

    public sealed class SwMassData
    {
        [JsonProperty("volume")] public double Volume;   // мм³
        [JsonProperty("area")] public double Area;       // мм²
        [JsonProperty("center")] public double[] Center; // мм
        [JsonProperty("box", NullValueHandling = NullValueHandling.Ignore)] public double[] Box;
        [JsonProperty("bodies")] public int Bodies = 1;
    }

    // ------------------------------------------------------------ приложение и документ

    public partial class SwApplication
    {
        public object GetMathUtility() => new SwMathUtility();
        /// <summary>
        /// RevisionNumber gives the version of this assembly. SolidWorks instead reports the
        /// revision of the running SolidWorks installation.
        /// </summary>
        public string RevisionNumber() => typeof(SwApplication).Assembly.GetName().Version.ToString();
    }

    public abstract partial class SwDocument
    {
        public FeatureManager FeatureManager => new SwFeatureManager(Data);
        public ConfigurationManager ConfigurationManager => new SwConfigurationManager(Data);
        public MassProperty CreateMassProperty() => new SwMassProperty(Data.MassAtRollback());
    }

    public partial class SwPart
    {
        /// <summary>
        /// Both arguments are ignored and the array holds plain name strings, not Body2 objects as
        /// in SolidWorks. The count is the Bodies value of the mass record before the rollback bar,
        /// or zero when there is no record or its volume is not positive.
        /// </summary>
        public object GetBodies2(int BodyType, bool BVisibleOnly)
        {
            var m = Data.MassAtRollback();
            return Enumerable.Range(1, m == null || m.Volume <= 0 ? 0 : m.Bodies).Select(i => (object)("Тело " + i)).ToArray();
        }

        /// <summary>
        /// NoConversion is ignored: the box always comes back in metres, divided down from the
        /// file's millimetres. In SolidWorks, false converts the values to the document's user
        /// units.
        /// </summary>
        public object GetPartBox(bool NoConversion) => Data.MassAtRollback()?.Box?.Select(v => v / 1000).ToArray();
    }

    public class SwFeatureManager : FeatureManager
    {
        private readonly SwDocumentData _data;
        internal SwFeatureManager(SwDocumentData data) { _data = data; }

        public bool EditRollback(int Location, string Feature)
        {
            if (Location == (int)swMoveRollbackBarTo_e.swMoveRollbackBarToEnd) { _data.Rollback = -1; return true; }
            int i = _data.IndexOf(Feature);
            if (i < 0) return false;
            _data.Rollback = Location == (int)swMoveRollbackBarTo_e.swMoveRollbackBarToAfterFeature ? i + 1 : i;
            return true;
        }
    }

    public class SwConfigurationManager : ConfigurationManager, Configuration
    {
        private readonly SwDocumentData _data;
        internal SwConfigurationManager(SwDocumentData data) { _data = data; }
        public Configuration ActiveConfiguration => this;
        public string Name => _data.ConfigurationNames()[0];
    }

    public class SwMassProperty : MassProperty
    {
        private readonly SwMassData _m;
        internal SwMassProperty(SwMassData m) { _m = m; }
        /// <summary>
        /// The flag is stored but never read: Volume, SurfaceArea and CenterOfMass always come in
        /// metres, square metres and cubic metres. In SolidWorks, setting it false gives user
        /// units.
        /// </summary>
        public bool UseSystemUnits { get; set; }
        public double Volume => (_m?.Volume ?? 0) * 1e-9;
        public double SurfaceArea => (_m?.Area ?? 0) * 1e-6;
        public object CenterOfMass => _m?.Center?.Select(v => v / 1000).ToArray();
    }

    // ------------------------------------------------------------ элементы дерева

    public partial class SwFeature
    {
        protected SwFeature(SwFeature f) : this(f._list, f._index) { }

        internal SwFeatureData Data => _list[_index];
        /// <summary>Данные элемента; подэлемент (эскиз под операцией) — это элемент дерева с тем же именем.</summary>
        internal SwFeatureData Def
        {
            get
            {
                var doc = Data.Document;
                int i = doc?.IndexOf(Data.Name) ?? -1;
                return i >= 0 ? doc.Features[i] : Data;
            }
        }

        internal static SwFeature Named(SwDocumentData doc, string name)
        {
            int i = doc?.IndexOf(name) ?? -1;
            return i < 0 ? null : List(doc.Features, i);
        }

        public string Name => Data.Name;
        public bool IsSuppressed() => Def.Suppressed;

        public object GetSpecificFeature2() =>
            Def.Sketch != null ? new SwSketch(this) : Def.Plane != null ? new SwRefPlane(this) : (object)this;

        public object GetDefinition() => SwDefinition.Create(this);

        public object GetFirstDisplayDimension() => SwDisplayDimension.At(this, 0);
        public object GetNextDisplayDimension(object DispIn) =>
            DispIn is SwDisplayDimension d ? SwDisplayDimension.At(this, d.Index + 1) : null;

        /// <summary>Ссылка из файла: элемент дерева, грань, ребро или сегмент эскиза-профиля.</summary>
        internal object Resolve(JToken r)
        {
            if (!(r is JObject o)) return null;
            if (o["feature"] != null) return Named(Def.Document, (string)o["feature"]);
            if (o["face"] != null) return new SwFace(o["face"].ToObject<SwFaceData>());
            if (o["edge"] != null) return new SwEdge(o["edge"].ToObject<SwEdgeData>());
            if (o["segment"] != null)
            {
                for (object s = GetFirstSubFeature(); s is SwFeature sub; s = sub.GetNextSubFeature())
                    if (sub.Def.Sketch != null) return new SwSketch(sub).Segment((int)o["segment"]);
            }
            return null;
        }
    }

    public class SwRefPlane : SwFeature, IRefPlane
    {
        internal SwRefPlane(SwFeature f) : base(f) { }
        public MathTransform Transform => SwMathTransform.FromFrame(Def.Plane);
    }

    public class SwSketch : SwFeature, Sketch
    {
        internal SwSketch(SwFeature f) : base(f) { }

        private SwSketchData S => Def.Sketch;
        internal SwFrameData Frame => S.Frame ?? (S.On?["feature"] != null ? Def.Document.Features[Def.Document.IndexOf((string)S.On["feature"])].Plane : null);
        internal int Number => Def.Document.IndexOf(Def.Name) + 1;

        public MathTransform ModelToSketchTransform => (MathTransform)SwMathTransform.FromFrame(Frame).Inverse();
        /// <summary>
        /// This is fixed at false. SolidWorks returns true for 3D sketches.
        /// </summary>
        public bool Is3D() => false;
        public object GetSketchSegments() => S.Segments.Select((s, i) => (object)Segment(i)).ToArray();
        public object GetSketchPoints2() => (S.Points ?? new List<double[]>()).Select(p => (object)new SwSketchPoint(this, p)).ToArray();

        public object GetReferenceEntity(ref int LEntityType)
        {
            LEntityType = S.On?["face"] != null ? 2 : S.On?["feature"] != null ? 4 : 0;   // swSelFACES / swSelDATUMPLANES
            return Resolve(S.On);
        }

        internal SwSketchSegment Segment(int i)
        {
            var d = S.Segments[i];
            switch (d.Type)
            {
                case "line": return new SwSketchLine(this, d, i);
                case "arc":
                case "circle": return new SwSketchArc(this, d, i);
                default: return new SwSketchSegment(this, d, i);
            }
        }

        /// <summary>Точка эскиза (мм) в мировых метрах.</summary>
        internal double[] World(double[] p) =>
            V.Mul(V.Add(V.Add(Frame.Origin, V.Mul(Frame.X, p[0])), V.Mul(Frame.Y, p[1])), 0.001);
    }

    // ------------------------------------------------------------ эскиз: сегменты и точки

    public class SwSketchSegment : ISketchSegment
    {
        internal SwSketchSegment(SwSketch sketch, SwSegmentData data, int index) { Sketch = sketch; D = data; Index = index; }

        internal SwSketch Sketch { get; }
        internal SwSegmentData D { get; }
        internal int Index { get; }

        int ISketchSegment.GetType()
        {
            switch (D.Type)
            {
                case "line": return (int)swSketchSegments_e.swSketchLINE;
                case "arc":
                case "circle": return (int)swSketchSegments_e.swSketchARC;
                case "spline": return (int)swSketchSegments_e.swSketchSPLINE;
                default: return -1;
            }
        }

        public bool ConstructionGeometry => D.Construction;
        public object GetID() => new[] { Sketch.Number, Index + 1 };
        /// <summary>
        /// Lines, arcs and circles get null here, and only splines get a curve. SolidWorks returns
        /// a Curve for every kind of sketch segment.
        /// </summary>
        public object GetCurve() => D.Type == "spline" ? new SwCurve(this) : null;
        public Sketch GetSketch() => Sketch;
        internal SwSketchPoint Point(double[] p) => new SwSketchPoint(Sketch, p);
    }

    public class SwSketchLine : SwSketchSegment, ISketchLine
    {
        internal SwSketchLine(SwSketch sketch, SwSegmentData data, int index) : base(sketch, data, index) { }
        public object GetStartPoint2() => Point(D.Start);
        public object GetEndPoint2() => Point(D.End);
    }

    public class SwSketchArc : SwSketchSegment, ISketchArc
    {
        internal SwSketchArc(SwSketch sketch, SwSegmentData data, int index) : base(sketch, data, index) { }
        public object GetCenterPoint2() => Point(D.Center);
        public object GetStartPoint2() => Point(D.Start);
        public object GetEndPoint2() => Point(D.End);
        public double GetRadius() => (D.Type == "circle" ? D.Radius : V.Len(V.Sub(D.Start, D.Center))) / 1000;
        public int IsCircle() => D.Type == "circle" ? 1 : 0;
        public int GetRotationDir() => D.CounterClockwise ? 1 : -1;
        /// <summary>Нормаль дуги в СК эскиза: дуги эскиза лежат по его нормали, обход задаёт GetRotationDir.</summary>
        public object GetNormalVector() => new double[] { 0, 0, 1 };
    }

    public class SwSketchPoint : ISketchPoint
    {
        private readonly SwSketch _sketch;
        internal SwSketchPoint(SwSketch sketch, double[] p) { _sketch = sketch; Mm = p; }
        internal double[] Mm { get; }
        public double X => Mm[0] / 1000;
        public double Y => Mm[1] / 1000;
        public double Z => 0;
        public Sketch GetSketch() => _sketch;
    }

    // ------------------------------------------------------------ кривые, грани, рёбра

    /// <summary>Кривая сегмента-сплайна (NURBS в мировых метрах) или ребра (отрезок, окружность).</summary>
    public class SwCurve : ICurve, SplineParamData
    {
        private readonly List<double[]> _poles;     // мировые метры
        private readonly SwSegmentData _spline;
        private readonly SwEdgeData _edge;

        internal SwCurve(SwSketchSegment seg)
        {
            _spline = seg.D;
            _poles = seg.D.Poles.Select(seg.Sketch.World).ToList();
        }

        internal SwCurve(SwEdgeData edge) { _edge = edge; }

        public bool IsLine() => _edge != null && _edge.Center == null;
        public bool IsCircle() => _edge?.Center != null;
        public object LineParams => IsLine() ? V.Mul(_edge.Start, 0.001).Concat(V.Norm(V.Sub(_edge.End, _edge.Start))).ToArray() : null;
        public object CircleParams => IsCircle()
            ? V.Mul(_edge.Center, 0.001).Concat(V.Norm(_edge.Axis)).Concat(new[] { _edge.Radius / 1000 }).ToArray() : null;

        /// <summary>
        /// IsPeriodic is always false here. For curves built from edges, the parameters are zero
        /// and the result is false. SolidWorks reports end parameters for lines and circles too,
        /// and flags periodic curves.
        /// </summary>
        public bool GetEndParams(out double Start, out double End, out bool IsClosed, out bool IsPeriodic)
        {
            IsPeriodic = false;
            IsClosed = _spline != null && V.Len(V.Sub(_poles[0], _poles[_poles.Count - 1])) < 1e-12;
            Start = _spline?.Knots[_spline.Degree] ?? 0;
            End = _spline?.Knots[_poles.Count] ?? 0;
            return _spline != null;
        }

        /// <summary>
        /// All four arguments are ignored and the spline comes back exactly as the file stores it.
        /// SolidWorks converts the curve to cubic, non-rational or non-periodic form when these
        /// flags ask for it.
        /// </summary>
        public SplineParamData GetBCurveParams5(bool WantCubicIn, bool WantNRational, bool ForceNonPeriodic, bool IsClosed) =>
            _spline == null ? null : this;

        /// <summary>
        /// NumberOfDerivatives is ignored and only the position is returned. SolidWorks also
        /// returns the requested derivatives.
        /// </summary>
        public object Evaluate2(double Parameter, int NumberOfDerivatives) =>
            _spline == null ? null : V.Nurbs(_spline.Degree, _spline.Knots, _poles, _spline.Weights, Parameter);

        // SplineParamData: полюса в мировых метрах, у рационального сплайна четвёртой координатой — вес.
        public int Dimension => _spline.Weights != null ? 4 : 3;
        public int Order => _spline.Degree + 1;
        public int ControlPointsCount => _poles.Count;

        public bool GetControlPoints(out object ControlPoints)
        {
            ControlPoints = _poles.SelectMany((p, i) => Dimension == 4 ? p.Concat(new[] { _spline.Weights[i] }) : p).ToArray();
            return true;
        }

        public bool GetKnotPoints(out object KnotPoints)
        {
            KnotPoints = _spline.Knots.ToArray();
            return true;
        }
    }

    /// <summary>Плоская грань: точка плоскости, нормаль, габарит (мм).</summary>
    public class SwFace : IFace2, ISurface
    {
        private readonly SwFaceData _d;
        internal SwFace(SwFaceData d) { _d = d; }

        /// <summary>Разбиения на треугольники у грани заменителя нет.</summary>
        public object GetTessTriangles(bool NoConversion) => null;

        public object GetClosestPointOn(double X, double Y, double Z)
        {
            double[] n = V.Norm(_d.Normal), p = { X * 1000, Y * 1000, Z * 1000 };
            return V.Mul(V.Sub(p, V.Mul(n, V.Dot(V.Sub(p, _d.Origin), n))), 0.001);
        }

        public object GetBox() => _d.Box.Select(v => v / 1000).ToArray();
        public object Normal => V.Norm(_d.Normal);
        public object GetSurface() => this;
        /// <summary>
        /// Every face answers as a plane and never as a cylinder, and CylinderParams is always
        /// null. SolidWorks reports the face's actual surface type and its parameters.
        /// </summary>
        public bool IsPlane() => true;
        public bool IsCylinder() => false;
        public object PlaneParams => V.Norm(_d.Normal).Concat(V.Mul(_d.Origin, 0.001)).ToArray();
        public object CylinderParams => null;
    }

    public class SwEdge : IEdge
    {
        private readonly SwEdgeData _d;
        internal SwEdge(SwEdgeData d) { _d = d; }

        internal SwEdgeData Data => _d;
        public object GetCurve() => new SwCurve(_d);
        public object GetCurveParams2() => V.Mul(_d.Start, 0.001).Concat(V.Mul(_d.End, 0.001)).ToArray();

        /// <summary>Ближайшая точка отрезка (у окружности — на окружности).</summary>
        public object GetClosestPointOn(double X, double Y, double Z)
        {
            double[] p = { X * 1000, Y * 1000, Z * 1000 };
            if (_d.Center != null)
            {
                double[] a = V.Norm(_d.Axis), r = V.Sub(p, _d.Center);
                r = V.Sub(r, V.Mul(a, V.Dot(r, a)));
                return V.Mul(V.Add(_d.Center, V.Mul(V.Norm(r), _d.Radius)), 0.001);
            }
            double[] d = V.Sub(_d.End, _d.Start);
            double t = Math.Max(0, Math.Min(1, V.Dot(V.Sub(p, _d.Start), d) / V.Dot(d, d)));
            return V.Mul(V.Add(_d.Start, V.Mul(d, t)), 0.001);
        }

        /// <summary>Расстояние от точки (мм) до прямой ребра (мм).</summary>
        internal double DistanceTo(double[] p)
        {
            double[] d = V.Norm(V.Sub(_d.End, _d.Start)), r = V.Sub(p, _d.Start);
            return V.Len(V.Sub(r, V.Mul(d, V.Dot(r, d))));
        }
    }

    // ------------------------------------------------------------ размеры эскиза

    public class SwDisplayDimension : IDisplayDimension, IAnnotation, Dimension
    {
        private readonly SwSketch _sketch;
        private readonly SwDimensionData _d;

        private SwDisplayDimension(SwSketch sketch, int index)
        {
            _sketch = sketch; Index = index; _d = sketch.Def.Sketch.Dimensions[index];
        }

        internal int Index { get; }

        internal static SwDisplayDimension At(SwFeature f, int index)
        {
            var dims = f.Def.Sketch?.Dimensions;
            return dims != null && index < dims.Count ? new SwDisplayDimension(new SwSketch(f), index) : null;
        }

        private SwSketchPoint Point => new SwSketchPoint(_sketch, _sketch.Def.Sketch.Points[_d.Point]);

        public object GetAnnotation() => this;
        public object GetAttachedEntities3() => new object[] { Point, new SwEdge(_d.Edge) };
        /// <summary>
        /// The index is ignored and the same object comes back. In SolidWorks the index picks
        /// between the dimensions of a display dimension.
        /// </summary>
        public Dimension GetDimension2(int Index) => this;
        /// <summary>Значение размера (м): расстояние от точки эскиза до прямой ребра.</summary>
        public double SystemValue => new SwEdge(_d.Edge).DistanceTo(V.Mul(_sketch.World(Point.Mm), 1000)) / 1000;
        public string FullName => _d.Name + "@" + _sketch.Name;
    }

    // ------------------------------------------------------------ математика

    public class SwMathUtility : IMathUtility
    {
        public object CreatePoint(object ArrayDataIn) => new SwMathPoint((double[])ArrayDataIn);
    }

    public class SwMathPoint : IMathPoint
    {
        internal SwMathPoint(double[] p) { ArrayData = p.Take(3).ToArray(); }
        public object ArrayData { get; }
        public object MultiplyTransform(object TransformObjIn) => new SwMathPoint(((SwMathTransform)TransformObjIn).Apply((double[])ArrayData));
    }

    /// <summary>Местная СК → модель (метры): точка = начало + x·X + y·Y + z·Z.</summary>
    public class SwMathTransform : MathTransform
    {
        private readonly double[][] _axes;   // X, Y, Z — столбцы поворота
        private readonly double[] _origin;

        private SwMathTransform(double[][] axes, double[] origin) { _axes = axes; _origin = origin; }

        internal static SwMathTransform FromFrame(SwFrameData f)
        {
            if (f == null) return null;
            double[] x = V.Norm(f.X), y = V.Norm(f.Y);
            return new SwMathTransform(new[] { x, y, V.Cross(x, y) }, V.Mul(f.Origin, 0.001));
        }

        internal static SwMathTransform Translation(double[] t) =>
            new SwMathTransform(new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } }, t);

        internal double[] Apply(double[] p) =>
            V.Add(_origin, V.Add(V.Mul(_axes[0], p[0]), V.Add(V.Mul(_axes[1], p[1]), V.Mul(_axes[2], p[2]))));

        public object Inverse()
        {
            var rows = Enumerable.Range(0, 3).Select(i => new[] { _axes[0][i], _axes[1][i], _axes[2][i] }).ToArray();
            return new SwMathTransform(rows, _axes.Select(a => -V.Dot(a, _origin)).ToArray());
        }
    }

    internal static class V
    {
        public static double[] Add(double[] a, double[] b) => a.Select((x, i) => x + b[i]).ToArray();
        public static double[] Sub(double[] a, double[] b) => a.Select((x, i) => x - b[i]).ToArray();
        public static double[] Mul(double[] a, double k) => a.Select(x => x * k).ToArray();
        public static double Dot(double[] a, double[] b) => a.Select((x, i) => x * b[i]).Sum();
        public static double Len(double[] a) => Math.Sqrt(Dot(a, a));
        public static double[] Norm(double[] a) => Mul(a, 1 / Len(a));
        public static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        /// <summary>Точка (рационального) B-сплайна по полному вектору узлов — алгоритм де Бура.</summary>
        public static double[] Nurbs(int degree, double[] knots, IList<double[]> poles, double[] weights, double t)
        {
            int n = poles.Count, span = degree, dim = poles[0].Length;
            while (span < n - 1 && t >= knots[span + 1]) span++;
            var d = new double[degree + 1][];
            for (int j = 0; j <= degree; j++)
            {
                double w = weights?[span - degree + j] ?? 1;
                d[j] = Mul(poles[span - degree + j], w).Concat(new[] { w }).ToArray();
            }
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--)
                {
                    int i = span - degree + j;
                    double den = knots[i + degree - r + 1] - knots[i], a = den == 0 ? 0 : (t - knots[i]) / den;
                    d[j] = Add(Mul(d[j - 1], 1 - a), Mul(d[j], a));
                }
            return d[degree].Take(dim).Select(x => x / d[degree][dim]).ToArray();
        }
    }
}
