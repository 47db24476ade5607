// Заменитель КОМПАС-3D: эскиз детали (ISketch) и его редактирование. Эскиз лежит на плоскости модели, его СК —
// СК плоскости; BeginEdit даёт документ-фрагмент эскиза, в активный вид которого добавляются отрезки, окружности,
// дуги, эллипсы и NURBS. Кривая попадает в эскиз по Update и хранится с параметрами в записи эскиза;
// ICurve2D.GetDistanceToPoint считает расстояние до неё (NURBS и эллипсы — по частой ломаной).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn
{
    internal sealed class SketchOp : ModelOp, Sketch
    {
        internal SketchOp(PartModel model, ModelObjectData d) : base(model, d) { }

        public IModelObject Plane { get => Ref("Plane"); set => SetRef("Plane", value); }
        internal List<CurveData> CurveList => D.Curves ?? (D.Curves = new List<CurveData>());
        /// <summary>Кривые стиля: 1 — основная линия, 3 — осевая, 6 — вспомогательная.</summary>
        internal IEnumerable<CurveData> Curves(int style) => CurveList.Where(c => Convert.ToInt32(c.Parameters["Style"]) == style);
        private double[][] Placement => (Ref("Plane") as IPlaced)?.Placement;

        public object BeginEdit() => new SketchEditor(this);

        public bool EndEdit()
        {
            Model.Changed();
            return true;
        }

        public bool GetPoint3D(double XIn, double YIn, out double XOut, out double YOut, out double ZOut)
        {
            var p = Placement;
            PlaneSurface.Out(p == null ? new double[3] : Geom.Add(p[0], Geom.Add(Geom.Mul(p[1], XIn), Geom.Mul(p[2], YIn))), out XOut, out YOut, out ZOut);
            return p != null;
        }

        public bool GetPointProjectionToXY(double XIn, double YIn, double ZIn, out double XOut, out double YOut)
        {
            var p = Placement;
            double[] d = p == null ? new double[3] : Geom.Sub(new[] { XIn, YIn, ZIn }, p[0]);
            XOut = p == null ? 0 : Geom.Dot(d, p[1]);
            YOut = p == null ? 0 : Geom.Dot(d, p[2]);
            return p != null;
        }

        protected override string Check() => Placement == null ? "нет плоскости эскиза" : null;
    }

    /// <summary>Документ-фрагмент редактируемого эскиза: один вид, в который рисуются кривые.</summary>
    internal sealed class SketchEditor : IKompasDocument2D, IViewsAndLayersManager, IViews, IView, IDrawingContainer,
        ILineSegments, IArcs, ICircles, INurbses, IEllipses, IEllipseArcs
    {
        private readonly SketchOp _sketch;
        internal SketchEditor(SketchOp sketch) { _sketch = sketch; }

        private KompasDocument Part => _sketch.Model.Document;

        public DocumentTypeEnum DocumentType => (DocumentTypeEnum)2;   // ksDocumentFragment
        public bool Close(DocumentCloseOptions closeOptions) => _sketch.EndEdit();
        public void Save() => Part.Save();
        public void SaveAs(string PathName) => throw new NotSupportedException("эскиз сохраняется вместе с деталью");
        public string Name => _sketch.Name;
        public string PathName => Part.PathName;
        public bool Visible => false;
        /// <summary>
        /// Setting Active does nothing in this stub and reading it always gives false, whereas in
        /// KOMPAS-3D setting Active to true makes that document the active one.
        /// </summary>
        public bool Active { get => false; set { } }
        public bool ReadOnly => Part.ReadOnly;
        public bool Changed => Part.Changed;
        public ISpecificationDescriptions SpecificationDescriptions => new Items(null);
        public LayoutSheets LayoutSheets => new Sheets(Part, 0);

        public IViewsAndLayersManager ViewsAndLayersManager => this;
        public IViews Views => this;
        public IView ActiveView => this;
        public IView Add(LtViewType Type) => throw new NotSupportedException("у эскиза один вид");
        public IEnumerator GetEnumerator() => new object[] { this }.GetEnumerator();
        public bool Update() => true;
        public bool Delete() => false;

        public ILineSegments LineSegments => this;
        public IArcs Arcs => this;
        public ICircles Circles => this;
        public INurbses Nurbses => this;
        public IEllipses Ellipses => this;
        public IEllipseArcs EllipseArcs => this;

        ILineSegment ILineSegments.Add() => new LineCurve(_sketch);
        IArc IArcs.Add() => new ArcCurve(_sketch);
        ICircle ICircles.Add() => new CircleCurve(_sketch);
        INurbs INurbses.Add() => new NurbsCurve(_sketch);
        IEllipse IEllipses.Add() => new EllipseCurve(_sketch);
        IEllipseArc IEllipseArcs.Add() => new EllipseArcCurve(_sketch);
    }

    internal abstract class SketchCurve : IDrawingObject, IDrawingObject1, ICurve2D
    {
        private readonly SketchOp _sketch;
        internal readonly CurveData C;

        protected SketchCurve(SketchOp sketch, string type)
        {
            _sketch = sketch;
            C = new CurveData { Type = type };
            Style = 1;
        }

        public int Style { get => (int)Num("Style"); set => Set("Style", value); }
        protected void Set(string key, object value) => C.Parameters[key] = value;
        protected double Num(string key) => C.Parameters.TryGetValue(key, out var v) ? Convert.ToDouble(v) : 0;
        protected bool Flag(string key) => C.Parameters.TryGetValue(key, out var v) && Convert.ToBoolean(v);

        /// <summary>Кривая задана полностью — по Update она попадает в эскиз.</summary>
        protected abstract bool Complete { get; }

        public bool Update()
        {
            if (!Complete) return false;
            if (!_sketch.CurveList.Contains(C)) _sketch.CurveList.Add(C);
            _sketch.Model.Changed();
            return true;
        }

        public bool Delete()
        {
            bool removed = _sketch.CurveList.Remove(C);
            if (removed) _sketch.Model.Changed();
            return removed;
        }

        public ICurve2D GetCurve2D() => this;

        /// <summary>Расстояние до кривой; по умолчанию — до ломаной из точек кривой.</summary>
        public virtual double GetDistanceToPoint(double X, double Y)
        {
            var pts = Points();
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++) best = Math.Min(best, ToSegment(X, Y, pts[i], pts[i + 1]));
            return best;
        }

        protected virtual IList<double[]> Points() => new double[0][];

        protected static double ToSegment(double x, double y, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
            double t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / l2));
            return Math.Sqrt(Math.Pow(x - a[0] - t * dx, 2) + Math.Pow(y - a[1] - t * dy, 2));
        }

        protected static double Norm360(double a) => ((a % 360) + 360) % 360;
    }

    internal sealed class LineCurve : SketchCurve, ILineSegment
    {
        internal LineCurve(SketchOp s) : base(s, "line") { }
        public double X1 { get => Num("X1"); set => Set("X1", value); }
        public double Y1 { get => Num("Y1"); set => Set("Y1", value); }
        public double X2 { get => Num("X2"); set => Set("X2", value); }
        public double Y2 { get => Num("Y2"); set => Set("Y2", value); }
        protected override bool Complete => Math.Abs(X2 - X1) + Math.Abs(Y2 - Y1) > 1e-9;
        public override double GetDistanceToPoint(double X, double Y) => ToSegment(X, Y, new[] { X1, Y1 }, new[] { X2, Y2 });
    }

    internal sealed class CircleCurve : SketchCurve, ICircle
    {
        internal CircleCurve(SketchOp s) : base(s, "circle") { }
        public double Xc { get => Num("Xc"); set => Set("Xc", value); }
        public double Yc { get => Num("Yc"); set => Set("Yc", value); }
        public double Radius { get => Num("Radius"); set => Set("Radius", value); }
        protected override bool Complete => Radius > 0;
        public override double GetDistanceToPoint(double X, double Y) => Math.Abs(Math.Sqrt((X - Xc) * (X - Xc) + (Y - Yc) * (Y - Yc)) - Radius);
    }

    /// <summary>Дуга: центр, радиус, углы начала и конца (градусы); Direction — true против часовой стрелки.</summary>
    internal sealed class ArcCurve : SketchCurve, IArc
    {
        internal ArcCurve(SketchOp s) : base(s, "arc") { }
        public double Xc { get => Num("Xc"); set => Set("Xc", value); }
        public double Yc { get => Num("Yc"); set => Set("Yc", value); }
        public double Radius { get => Num("Radius"); set => Set("Radius", value); }
        public double Angle1 { get => Num("Angle1"); set => Set("Angle1", value); }
        public double Angle2 { get => Num("Angle2"); set => Set("Angle2", value); }
        public bool Direction { get => Flag("Direction"); set => Set("Direction", value); }
        protected override bool Complete => Radius > 0;

        public override double GetDistanceToPoint(double X, double Y)
        {
            double a = Math.Atan2(Y - Yc, X - Xc) * 180 / Math.PI;
            bool inside = Direction ? Norm360(a - Angle1) <= Norm360(Angle2 - Angle1) : Norm360(Angle1 - a) <= Norm360(Angle1 - Angle2);
            if (inside) return Math.Abs(Math.Sqrt((X - Xc) * (X - Xc) + (Y - Yc) * (Y - Yc)) - Radius);
            Func<double, double> end = deg => Math.Sqrt(Math.Pow(X - Xc - Radius * Math.Cos(deg * Math.PI / 180), 2) + Math.Pow(Y - Yc - Radius * Math.Sin(deg * Math.PI / 180), 2));
            return Math.Min(end(Angle1), end(Angle2));
        }
    }

    internal class EllipseCurve : SketchCurve, IEllipse
    {
        internal EllipseCurve(SketchOp s) : this(s, "ellipse") { }
        protected EllipseCurve(SketchOp s, string type) : base(s, type) { }
        public double Xc { get => Num("Xc"); set => Set("Xc", value); }
        public double Yc { get => Num("Yc"); set => Set("Yc", value); }
        public double SemiAxisA { get => Num("SemiAxisA"); set => Set("SemiAxisA", value); }
        public double SemiAxisB { get => Num("SemiAxisB"); set => Set("SemiAxisB", value); }
        /// <summary>Угол большой полуоси, градусы.</summary>
        public double Angle { get => Num("Angle"); set => Set("Angle", value); }
        protected override bool Complete => SemiAxisA > 0 && SemiAxisB > 0;

        protected double[] At(double tDeg)
        {
            double t = tDeg * Math.PI / 180, a = Angle * Math.PI / 180;
            double x = SemiAxisA * Math.Cos(t), y = SemiAxisB * Math.Sin(t);
            return new[] { Xc + x * Math.Cos(a) - y * Math.Sin(a), Yc + x * Math.Sin(a) + y * Math.Cos(a) };
        }

        protected override IList<double[]> Points() => Enumerable.Range(0, 1441).Select(i => At(i * 0.25)).ToList();
    }

    /// <summary>Дуга эллипса: параметры T1, T2 — градусы; Direction — true против часовой стрелки.</summary>
    internal sealed class EllipseArcCurve : EllipseCurve, IEllipseArc
    {
        internal EllipseArcCurve(SketchOp s) : base(s, "ellipseArc") { }
        public double T1 { get => Num("T1"); set => Set("T1", value); }
        public double T2 { get => Num("T2"); set => Set("T2", value); }
        public double Angle1 { get => Num("Angle1"); set => Set("Angle1", value); }
        public double Angle2 { get => Num("Angle2"); set => Set("Angle2", value); }
        public bool Direction { get => Flag("Direction"); set => Set("Direction", value); }

        protected override IList<double[]> Points()
        {
            double sweep = Direction ? Norm360(T2 - T1) : -Norm360(T1 - T2);
            return Enumerable.Range(0, 1001).Select(i => At(T1 + sweep * i / 1000)).ToList();
        }
    }

    /// <summary>NURBS: полюса (x, y), веса, полный вектор узлов; Degree — порядок кривой (степень + 1).</summary>
    internal sealed class NurbsCurve : SketchCurve, INurbs
    {
        internal NurbsCurve(SketchOp s) : base(s, "nurbs") { Clear(); }

        public int Degree { get => (int)Num("Degree"); set => Set("Degree", value); }
        public bool Closed { get => Flag("Closed"); set => Set("Closed", value); }
        private List<double[]> Poles => (List<double[]>)C.Parameters["Poles"];
        private List<double> Weights => (List<double>)C.Parameters["Weights"];

        public bool SetNurbsParams(object Points, object Weights, object Knots, int Degree, bool Closed)
        {
            double[] xy = (double[])Points, w = (double[])Weights, k = (double[])Knots;
            int n = xy.Length / 2;
            if (n < Degree || w.Length != n || k.Length != n + Degree) return false;
            Clear();
            for (int i = 0; i < n; i++) AddPoint(i, xy[2 * i], xy[2 * i + 1], w[i]);
            Set("Knots", k.ToList());
            this.Degree = Degree;
            this.Closed = Closed;
            return true;
        }

        public bool AddPoint(int Index, double X, double Y, double Weight)
        {
            Poles.Insert(Math.Min(Index, Poles.Count), new[] { X, Y });
            this.Weights.Insert(Math.Min(Index, this.Weights.Count), Weight);
            C.Parameters.Remove("Knots");
            return true;
        }

        public bool Clear()
        {
            Set("Poles", new List<double[]>());
            Set("Weights", new List<double>());
            C.Parameters.Remove("Knots");
            return true;
        }

        /// <summary>Узлы: заданные или равномерные с кратными концами.</summary>
        private double[] Knots
        {
            get
            {
                if (C.Parameters.TryGetValue("Knots", out var k)) return ((List<double>)k).ToArray();
                int n = Poles.Count, p = Degree - 1;
                return Enumerable.Range(0, n + Degree).Select(i => i <= p ? 0.0 : i >= n ? 1.0 : (double)(i - p) / (n - p)).ToArray();
            }
        }

        protected override bool Complete => Degree >= 2 && Poles.Count >= Degree;

        protected override IList<double[]> Points()
        {
            if (!Complete) return new double[0][];
            double[] k = Knots;
            int p = Degree - 1, n = Poles.Count;
            return Enumerable.Range(0, 1001).Select(i => Deboor(k, p, k[p] + (k[n] - k[p]) * i / 1000)).ToList();
        }

        private double[] Deboor(double[] k, int p, double t)
        {
            int n = Poles.Count, span = p;
            while (span < n - 1 && t >= k[span + 1]) span++;
            var d = Enumerable.Range(0, p + 1).Select(j =>
            {
                double w = Weights[span - p + j];
                return new[] { Poles[span - p + j][0] * w, Poles[span - p + j][1] * w, w };
            }).ToArray();
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = span - p + j;
                    double den = k[i + p - r + 1] - k[i], a = den == 0 ? 0 : (t - k[i]) / den;
                    d[j] = new[] { (1 - a) * d[j - 1][0] + a * d[j][0], (1 - a) * d[j - 1][1] + a * d[j][1], (1 - a) * d[j - 1][2] + a * d[j][2] };
                }
            return new[] { d[p][0] / d[p][2], d[p][1] / d[p][2] };
        }
    }

    // Вид чертежа удаляется из документа; активный вид чертежа — последний.
    internal sealed partial class DrawingDocument
    {
        public IView ActiveView
        {
            get
            {
                var v = Data.Views?.LastOrDefault();
                return v == null ? null : v.Source == null ? new PlainView() : (IView)new DrawingView(this, v);
            }
        }
    }

    internal sealed partial class DrawingView
    {
        public bool Delete()
        {
            bool removed = _doc.Data.Views?.Remove(_view) ?? false;
            if (removed) _doc.MarkChanged(true);
            return removed;
        }
    }

    internal sealed partial class PlainView
    {
        /// <summary>Вид без модели не связан с записью документа — удалять нечего.</summary>
        public bool Delete() => false;
    }
}
