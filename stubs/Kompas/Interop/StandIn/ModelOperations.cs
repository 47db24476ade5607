// Заменитель КОМПАС-3D: дерево построения детали (IModelContainer). Операции и вспомогательные объекты, которые
// создаёт вызывающий код (эскизы, выдавливание, вращение, по сечениям, скругления, фаски, массивы, зеркала,
// плоскости, оси, точки), записываются с их параметрами в документ (DocumentData.Operations) и сохраняются в
// файле детали. Update проверяет, что операции хватает её параметров и ссылок; геометрического ядра нет: тела,
// его граней, рёбер и МЦХ заменитель не строит (поиск по точке находит только точки модели, габарита нет).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Kompas6Constants3D;
using KompasAPI7;
using Newtonsoft.Json.Linq;

namespace KompasStandIn
{
    public sealed partial class DocumentData
    {
        /// <summary>Дерево построения детали: объекты в порядке создания с параметрами.</summary>
        public List<ModelObjectData> Operations { get; set; }
    }

    public sealed class ModelObjectData
    {
        public int Id { get; set; }
        /// <summary>Вид объекта: sketch, bossExtrusion, cutRotated, planeOffset, point3D…</summary>
        public string Type { get; set; }
        public string Name { get; set; }
        public bool Hidden { get; set; }
        /// <summary>Почему объект не построен; null — построен.</summary>
        public string Error { get; set; }
        /// <summary>Параметры; ссылки на объекты модели — их Id.</summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        /// <summary>Кривые эскиза.</summary>
        public List<CurveData> Curves { get; set; }
    }

    public sealed class CurveData
    {
        /// <summary>line, circle, arc, ellipse, ellipseArc, nurbs.</summary>
        public string Type { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }

    internal sealed partial class ModelPart : IModelContainer
    {
        private PartModel Tree => PartModel.Of(Model ?? _top, _doc);

        public ISketchs Sketchs => Tree;
        public IExtrusions Extrusions => Tree;
        public IPoints3D Points3D => Tree;
        public IFeaturePatterns FeaturePatterns => Tree;
        public IRotateds Rotateds => Tree;
        public IHoles3D Holes3D => Tree;
        public IChamfers Chamfers => Tree;
        public IFillets Fillets => Tree;
        public ILofts Lofts => Tree;
        public IModelObject AddObject(ksObj3dTypeEnum ObjectType) => Tree.AddObject(ObjectType);

        public IModelObject get_DefaultObject(ksObj3dTypeEnum Type) => Tree.Default(Type);
        /// <summary>
        /// Redraw is ignored, and no geometry is rebuilt. The result is true only when every record
        /// in the tree passes its parameter check. KOMPAS-3D instead regenerates the model
        /// geometry, and redraws it when Redraw is true.
        /// </summary>
        public bool RebuildModel(bool Redraw) => Tree.Rebuild();
        public object FindObjectsByPoint(double X, double Y, double Z, bool FirstLevel) => Tree.At(new[] { X, Y, Z }, 1e-6);
        public object FindObjectsByPointEx(double X, double Y, double Z, bool FirstLevel, double Epsilon) =>
            Tree.At(new[] { X, Y, Z }, Math.Max(Epsilon, 1e-6));

        /// <summary>Габарит — свойство тела; тела заменитель не строит.</summary>
        public bool GetGabarit(bool full, bool customizable, out double x1, out double y1, out double z1, out double x2, out double y2, out double z2)
        {
            // This stub always returns false, zeroes all six coordinates and ignores both flags.
            // KOMPAS-3D fills these outputs with the corners of the model's overall bounding box.
            x1 = y1 = z1 = x2 = y2 = z2 = 0;
            return false;
        }

        public bool Hidden { get; set; }
        public bool Valid => true;
        public IFeature7 Owner => null;
    }

    /// <summary>Дерево построения одного документа и живые объекты над его записями.</summary>
    internal sealed class PartModel : ISketchs, IExtrusions, IPoints3D, IFeaturePatterns, IRotateds, IHoles3D, IChamfers, IFillets, ILofts
    {
        private static readonly ConditionalWeakTable<DocumentData, PartModel> Models = new ConditionalWeakTable<DocumentData, PartModel>();
        private readonly DocumentData _data;
        private readonly KompasDocument _doc;
        private readonly Dictionary<ModelObjectData, ModelOp> _live = new Dictionary<ModelObjectData, ModelOp>();

        private PartModel(DocumentData data, KompasDocument doc) { _data = data; _doc = doc; }

        public static PartModel Of(DocumentData data, KompasDocument doc) => Models.GetValue(data, d => new PartModel(d, doc));

        internal KompasDocument Document => _doc;
        internal List<ModelObjectData> Ops => _data.Operations ?? (_data.Operations = new List<ModelObjectData>());
        internal void Changed() => _doc.MarkChanged(true);
        internal bool Contains(ModelObjectData d) => Ops.Contains(d);

        internal bool Remove(ModelObjectData d)
        {
            bool removed = Ops.Remove(d);
            if (removed) Changed();
            return removed;
        }

        internal int? IdOf(object o) => (o as ModelOp)?.D.Id;
        internal ModelOp ById(int? id) => id == null ? null : Live(Ops.FirstOrDefault(o => o.Id == id));

        private ModelOp Live(ModelObjectData d)
        {
            if (d == null) return null;
            if (!_live.TryGetValue(d, out var op)) _live[d] = op = Create(d);
            return op;
        }

        private T Add<T>(string type) where T : ModelOp
        {
            int id = Ops.Count == 0 ? 1 : Ops.Max(o => o.Id) + 1;
            var d = new ModelObjectData { Id = id, Type = type, Name = type + ":" + id, Error = "объект не перестроен (Update)" };
            Ops.Add(d);
            Changed();
            return (T)Live(d);
        }

        private ModelOp Create(ModelObjectData d)
        {
            switch (d.Type)
            {
                case "sketch": return new SketchOp(this, d);
                case "point3D": return new PointOp(this, d);
                case "planeOffset": return new OffsetPlaneOp(this, d);
                case "plane3Points": return new Plane3PointsOp(this, d);
                case "planeUnhistoried": return new UnhistoriedPlaneOp(this, d);
                case "axis2Points": return new AxisOp(this, d);
                case "planeXOY":
                case "planeXOZ":
                case "planeYOZ":
                case "axisOX":
                case "axisOY":
                case "axisOZ": return new DefaultOp(this, d);
                case "baseExtrusion":
                case "bossExtrusion":
                case "cutExtrusion": return new ExtrusionOp(this, d);
                case "bossRotated":
                case "cutRotated": return new RotatedOp(this, d);
                case "baseLoft":
                case "bossLoft":
                case "cutLoft": return new LoftOp(this, d);
                case "fillet": return new FilletOp(this, d);
                case "chamfer": return new ChamferOp(this, d);
                case "meshCopy": return new LinearPatternOp(this, d);
                case "circularCopy": return new CircularPatternOp(this, d);
                case "mirrorOperation":
                case "mirrorAllOperation": return new MirrorPatternOp(this, d);
                default: return new ModelOp(this, d);
            }
        }

        private static string TypeName(ksObj3dTypeEnum t) => t.ToString().Replace("o3d_", "");

        internal IModelObject Default(ksObj3dTypeEnum type)
        {
            string name = TypeName(type);
            var d = Ops.FirstOrDefault(o => o.Type == name);
            if (d != null) return Live(d);
            if (!DefaultOp.Names.ContainsKey(name)) return null;
            var op = Add<DefaultOp>(name);
            op.D.Name = DefaultOp.Names[name];
            op.Update();
            return op;
        }

        internal IModelObject AddObject(ksObj3dTypeEnum type)
        {
            switch (type)
            {
                case ksObj3dTypeEnum.o3d_planeOffset: return Add<OffsetPlaneOp>("planeOffset");
                case ksObj3dTypeEnum.o3d_plane3Points: return Add<Plane3PointsOp>("plane3Points");
                case (ksObj3dTypeEnum)643: return Add<UnhistoriedPlaneOp>("planeUnhistoried");
                case ksObj3dTypeEnum.o3d_axis2Points: return Add<AxisOp>("axis2Points");
                case ksObj3dTypeEnum.o3d_mirrorOperation:
                case ksObj3dTypeEnum.o3d_mirrorAllOperation: return (IModelObject)((IFeaturePatterns)this).Add(type);
                // Any object type not listed in the cases above throws ArgumentException here. The
                // AddObject method of KOMPAS-3D creates many further kinds of model objects.
                default: throw new ArgumentException("объект вида " + type + " заменитель КОМПАС не создаёт");
            }
        }

        /// <summary>Перестроение: все объекты по порядку проверяются заново.</summary>
        internal bool Rebuild()
        {
            foreach (var d in Ops.ToList()) Live(d).Update();
            return Ops.All(o => o.Error == null);
        }

        /// <summary>Объекты модели в точке: у заменителя это точки (граней и рёбер тела нет).</summary>
        internal object At(double[] p, double eps) =>
            Ops.Where(o => o.Type == "point3D").Select(Live).OfType<PointOp>()
               .Where(pt => Geom.Len(Geom.Sub(pt.Position, p)) <= eps).Cast<object>().ToArray();

        ISketch ISketchs.Add() => Add<SketchOp>("sketch");
        IExtrusion IExtrusions.Add(ksObj3dTypeEnum t) => Add<ExtrusionOp>(TypeName(t));
        IPoint3D IPoints3D.Add() => Add<PointOp>("point3D");
        IRotated IRotateds.Add(ksObj3dTypeEnum t) => Add<RotatedOp>(TypeName(t));
        IChamfer IChamfers.Add() => Add<ChamferOp>("chamfer");
        IFillet IFillets.Add() => Add<FilletOp>("fillet");
        ILoft ILofts.Add(ksObj3dTypeEnum t) => Add<LoftOp>(TypeName(t));

        /// <summary>Отверстие ставится на грань тела; граней у заменителя нет.</summary>
        IHole3D IHoles3D.Add() => throw new NotSupportedException("отверстию нужна грань тела — тела заменитель КОМПАС не строит");

        IFeaturePattern IFeaturePatterns.Add(ksObj3dTypeEnum t)
        {
            switch (t)
            {
                case ksObj3dTypeEnum.o3d_meshCopy: return Add<LinearPatternOp>("meshCopy");
                case ksObj3dTypeEnum.o3d_circularCopy: return Add<CircularPatternOp>("circularCopy");
                case ksObj3dTypeEnum.o3d_mirrorOperation:
                case ksObj3dTypeEnum.o3d_mirrorAllOperation: return Add<MirrorPatternOp>(TypeName(t));
                // Only linear, circular and mirror patterns are recorded here, and any other
                // pattern kind throws ArgumentException. KOMPAS-3D also offers other pattern
                // kinds, such as a pattern along a curve.
                default: throw new ArgumentException("массив вида " + t + " заменитель КОМПАС не создаёт");
            }
        }
    }

    /// <summary>Объект модели над своей записью: имя, параметры, ссылки, проверка при Update, удаление.</summary>
    internal class ModelOp : IModelObject, IFeature7
    {
        internal readonly PartModel Model;
        internal readonly ModelObjectData D;

        internal ModelOp(PartModel model, ModelObjectData d) { Model = model; D = d; }

        public string Name { get => D.Name; set { D.Name = value; Model.Changed(); } }
        public bool Hidden { get => D.Hidden; set { D.Hidden = value; Model.Changed(); } }
        public bool Valid => D.Error == null && Model.Contains(D);
        public IFeature7 Owner => this;
        public bool Delete() => Model.Remove(D);

        public bool Update()
        {
            D.Error = Model.Contains(D) ? Check() : "объект удалён";
            Model.Changed();
            return D.Error == null;
        }

        /// <summary>Чего не хватает объекту; null — построен.</summary>
        protected virtual string Check() => null;

        protected void Set(string key, object value)
        {
            D.Parameters[key] = value is Enum ? value.ToString() : value;
            Model.Changed();
        }

        protected T Get<T>(string key)
        {
            if (!D.Parameters.TryGetValue(key, out var v) || v == null) return default(T);
            if (v is T same) return same;
            if (v is JToken t) return t.ToObject<T>();
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsEnum ? Enum.Parse(type, v.ToString()) : Convert.ChangeType(v, type));
        }

        protected bool Has(string key) => D.Parameters.ContainsKey(key);
        protected void SetRef(string key, object o) => Set(key, Model.IdOf(o));
        protected ModelOp Ref(string key) => Has(key) ? Model.ById(Get<int?>(key)) : null;
        protected void SetRefs(string key, object objects) => Set(key, ((object[])objects ?? new object[0]).Select(o => Model.IdOf(o) ?? 0).ToArray());
        protected ModelOp[] Refs(string key) => (Get<int[]>(key) ?? new int[0]).Select(id => Model.ById(id)).ToArray();
        protected object RefObjects(string key) => Refs(key).Cast<object>().ToArray();
        protected static bool Ok(ModelOp o) => o != null && o.Valid;

        public override string ToString() => D.Name;
    }

    /// <summary>Плоскость с системой координат (начало, оси X и Y).</summary>
    internal interface IPlaced
    {
        double[][] Placement { get; }   // null — положение не задано
    }

    internal sealed class DefaultOp : ModelOp, IPlaced, IPlane3D, IAxis3D
    {
        internal static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "planeXOY", "Плоскость XY" }, { "planeXOZ", "Плоскость ZX" }, { "planeYOZ", "Плоскость ZY" },
            { "axisOX", "Ось X" }, { "axisOY", "Ось Y" }, { "axisOZ", "Ось Z" },
        };

        internal DefaultOp(PartModel model, ModelObjectData d) : base(model, d) { }

        /// <summary>Стандартные плоскости: XY (X, Y), ZX (X, −Z), ZY (Y, Z) — нормали +Z, +Y, +X.</summary>
        public double[][] Placement
        {
            get
            {
                switch (D.Type)
                {
                    case "planeXOY": return new[] { new double[3], new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 } };
                    case "planeXOZ": return new[] { new double[3], new double[] { 1, 0, 0 }, new double[] { 0, 0, -1 } };
                    case "planeYOZ": return new[] { new double[3], new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } };
                    default: return null;
                }
            }
        }

        public IMathSurface3D Surface => PlaneSurface.Of(Placement);
    }

    internal sealed class PointOp : ModelOp, IPoint3D
    {
        internal PointOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public double X { get => Get<double>("X"); set => Set("X", value); }
        public double Y { get => Get<double>("Y"); set => Set("Y", value); }
        public double Z { get => Get<double>("Z"); set => Set("Z", value); }
        public ksPoint3DTypeEnum ParameterType { get => Get<ksPoint3DTypeEnum>("ParameterType"); set => Set("ParameterType", value); }
        internal double[] Position => new[] { X, Y, Z };
    }

    internal sealed class OffsetPlaneOp : ModelOp, IPlane3DByOffset, IPlaced
    {
        internal OffsetPlaneOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public double Offset { get => Get<double>("Offset"); set => Set("Offset", value); }
        /// <summary>true — смещение по нормали базовой плоскости.</summary>
        public bool Direction { get => Get<bool>("Direction"); set => Set("Direction", value); }
        public IModelObject BasePlane { get => Ref("BasePlane"); set => SetRef("BasePlane", value); }

        public double[][] Placement
        {
            get
            {
                var b = (Ref("BasePlane") as IPlaced)?.Placement;
                if (b == null || !Valid) return null;
                double[] n = Geom.Cross(b[1], b[2]);
                return new[] { Geom.Add(b[0], Geom.Mul(n, Direction ? Offset : -Offset)), b[1], b[2] };
            }
        }

        public IMathSurface3D Surface => PlaneSurface.Of(Placement);
        protected override string Check() => (Ref("BasePlane") as IPlaced)?.Placement == null ? "нет базовой плоскости" : null;
    }

    internal sealed class Plane3PointsOp : ModelOp, IPlane3DBy3Points, IPlaced
    {
        internal Plane3PointsOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public IModelObject Point1 { get => Ref("Point1"); set => SetRef("Point1", value); }
        public IModelObject Point2 { get => Ref("Point2"); set => SetRef("Point2", value); }
        public IModelObject Point3 { get => Ref("Point3"); set => SetRef("Point3", value); }

        private double[][] Through()
        {
            var p = new[] { "Point1", "Point2", "Point3" }.Select(k => Ref(k) as PointOp).ToArray();
            if (p.Any(x => x == null)) return null;
            double[] x = Geom.Sub(p[1].Position, p[0].Position), v = Geom.Sub(p[2].Position, p[0].Position);
            double[] n = Geom.Cross(x, v);
            if (Geom.Len(n) < 1e-9 * Math.Max(1, Geom.Len(x) * Geom.Len(v))) return null;
            return new[] { p[0].Position, Geom.Norm(x), Geom.Norm(Geom.Cross(n, x)) };
        }

        public double[][] Placement => Valid ? Through() : null;
        public IMathSurface3D Surface => PlaneSurface.Of(Placement);
        protected override string Check() => Through() == null ? "три точки не заданы или лежат на одной прямой" : null;
    }

    internal sealed class UnhistoriedPlaneOp : ModelOp, IPlane3DUnhistoried, IPlaced, IPlacement3D
    {
        internal UnhistoriedPlaneOp(PartModel model, ModelObjectData d) : base(model, d) { }

        public bool GetPlacement(out object Placement) { Placement = this; return true; }
        public bool SetPlacement(IPlacement3D Placement) => Placement == this;
        public bool SetOrigin(double X, double Y, double Z) { Set("Origin", new[] { X, Y, Z }); return true; }

        public bool SetVector(ksObj3dTypeEnum Axis, double X, double Y, double Z)
        {
            if (Axis != ksObj3dTypeEnum.o3d_axisOX && Axis != ksObj3dTypeEnum.o3d_axisOY) return false;
            Set(Axis == ksObj3dTypeEnum.o3d_axisOX ? "AxisX" : "AxisY", new[] { X, Y, Z });
            return true;
        }

        public double[][] Placement => Valid ? new[] { Get<double[]>("Origin"), Geom.Norm(Get<double[]>("AxisX")), Geom.Norm(Get<double[]>("AxisY")) } : null;
        public IMathSurface3D Surface => PlaneSurface.Of(Placement);
        protected override string Check() => Has("Origin") && Has("AxisX") && Has("AxisY") ? null : "размещение не задано";
    }

    internal sealed class AxisOp : ModelOp, IAxis3DBy2Points
    {
        internal AxisOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public IModelObject Point1 { get => Ref("Point1"); set => SetRef("Point1", value); }
        public IModelObject Point2 { get => Ref("Point2"); set => SetRef("Point2", value); }

        protected override string Check() =>
            Ref("Point1") is PointOp a && Ref("Point2") is PointOp b && Geom.Len(Geom.Sub(a.Position, b.Position)) > 1e-9
                ? null : "нужны две разные точки";
    }

    /// <summary>Операция по эскизу: эскиз построен и в нём есть кривые основной линии.</summary>
    internal abstract class SketchBasedOp : ModelOp, IThinParameters
    {
        protected SketchBasedOp(PartModel model, ModelObjectData d) : base(model, d) { }

        public bool SetThinParameters(bool Thin, ksDirectionTypeEnum ThinType, double ThicknessNormal, double ThicknessReverse)
        {
            Set("Thin", Thin);
            Set("ThinType", ThinType);
            Set("ThinNormal", ThicknessNormal);
            Set("ThinReverse", ThicknessReverse);
            return true;
        }

        protected static string Profile(ModelOp sketch, string what)
        {
            if (!Ok(sketch)) return "нет построенного эскиза " + what;
            return ((SketchOp)sketch).Curves(1).Any() ? null : "в эскизе " + what + " нет контура основной линией";
        }

        /// <summary>Вырезать можно только из тела: до этой операции должна быть построенная операция-добавление.</summary>
        protected string NeedsBody()
        {
            if (!D.Type.StartsWith("cut")) return null;
            var before = Model.Ops.TakeWhile(o => o != D);
            return before.Any(o => o.Error == null && (o.Type.StartsWith("base") || o.Type.StartsWith("boss"))) ? null : "нет тела, из которого вырезать";
        }
    }

    internal sealed class ExtrusionOp : SketchBasedOp, IExtrusion
    {
        internal ExtrusionOp(PartModel model, ModelObjectData d) : base(model, d) { }

        public Sketch Sketch { get => (Sketch)Ref("Sketch"); set => SetRef("Sketch", value); }
        public ksDirectionTypeEnum Direction { get => Get<ksDirectionTypeEnum>("Direction"); set => Set("Direction", value); }

        public bool SetSideParameters(bool Normal, ksEndTypeEnum ExtrusionType, double Depth, double DraftValue, bool DraftOutward, IModelObject DepthObject)
        {
            string s = Normal ? "Normal" : "Reverse";
            Set(s + "Type", ExtrusionType);
            Set(s + "Depth", Depth);
            Set(s + "Draft", DraftValue);
            Set(s + "DraftOutward", DraftOutward);
            SetRef(s + "Object", DepthObject);
            return true;
        }

        protected override string Check()
        {
            string e = Profile(Ref("Sketch"), "выдавливания") ?? NeedsBody();
            if (e != null) return e;
            var dir = Direction;
            foreach (string side in dir == ksDirectionTypeEnum.dtNormal || dir == ksDirectionTypeEnum.dtMiddlePlane ? new[] { "Normal" }
                                  : dir == ksDirectionTypeEnum.dtReverse ? new[] { "Reverse" } : new[] { "Normal", "Reverse" })
            {
                if (!Has(side + "Type")) return "не заданы параметры стороны " + side;
                var t = Get<ksEndTypeEnum>(side + "Type");
                if (t == ksEndTypeEnum.etBlind && Get<double>(side + "Depth") <= 0) return "глубина должна быть больше нуля";
                if ((t == ksEndTypeEnum.etUpToSurfaceTo || t == ksEndTypeEnum.etUpToVertexTo) && !Ok(Ref(side + "Object")))
                    return "нет объекта-ограничителя";
            }
            return null;
        }
    }

    internal sealed class RotatedOp : SketchBasedOp, IRotated
    {
        internal RotatedOp(PartModel model, ModelObjectData d) : base(model, d) { }

        public IModelObject Profile { get => Ref("Profile"); set => SetRef("Profile", value); }
        public ksDirectionTypeEnum Direction { get => Get<ksDirectionTypeEnum>("Direction"); set => Set("Direction", value); }
        public bool ToroidShapeType { get => Get<bool>("ToroidShapeType"); set => Set("ToroidShapeType", value); }
        public void set_RotatedType(bool Normal, ksRotatedTypeEnum PVal) => Set((Normal ? "Normal" : "Reverse") + "Type", PVal);
        public void set_Angle(bool Normal, double PVal) => Set((Normal ? "Normal" : "Reverse") + "Angle", PVal);

        protected override string Check()
        {
            var sketch = Ref("Profile");
            string e = Profile(sketch, "вращения") ?? NeedsBody();
            if (e != null) return e;
            if (!((SketchOp)sketch).Curves(3).Any(c => c.Type == "line")) return "в эскизе нет осевой линии";
            string side = Direction == ksDirectionTypeEnum.dtReverse ? "Reverse" : "Normal";
            return Get<double>(side + "Angle") > 0 ? null : "угол вращения не задан";
        }
    }

    internal sealed class LoftOp : SketchBasedOp, ILoft
    {
        internal LoftOp(PartModel model, ModelObjectData d) : base(model, d) { }

        public object Sketchs { get => RefObjects("Sketchs"); set => SetRefs("Sketchs", value); }
        public bool Closed { get => Get<bool>("Closed"); set => Set("Closed", value); }
        public void set_BuildingType(bool BeginSection, ksLoftBuildingType Result) => Set((BeginSection ? "Begin" : "End") + "BuildingType", Result);
        public void set_BuildingFactor(bool BeginSection, double Value) => Set((BeginSection ? "Begin" : "End") + "BuildingFactor", Value);

        protected override string Check()
        {
            var sections = Refs("Sketchs");
            if (sections.Length < 2) return "нужно не меньше двух сечений";
            return sections.Select(s => Profile(s, "сечения")).FirstOrDefault(x => x != null) ?? NeedsBody();
        }
    }

    internal sealed class FilletOp : ModelOp, IFillet
    {
        internal FilletOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public object BaseObjects { get => RefObjects("BaseObjects"); set => SetRefs("BaseObjects", value); }
        public double Radius1 { get => Get<double>("Radius1"); set => Set("Radius1", value); }
        public bool Tangent { get => Get<bool>("Tangent"); set => Set("Tangent", value); }
        protected override string Check() =>
            Refs("BaseObjects").Length == 0 || !Refs("BaseObjects").All(Ok) ? "нет рёбер или граней" : Radius1 > 0 ? null : "радиус не задан";
    }

    internal sealed class ChamferOp : ModelOp, IChamfer
    {
        internal ChamferOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public ksChamferBuildingTypeEnum BuildingType { get => Get<ksChamferBuildingTypeEnum>("BuildingType"); set => Set("BuildingType", value); }
        public object BaseObjects { get => RefObjects("BaseObjects"); set => SetRefs("BaseObjects", value); }
        public double Distance1 { get => Get<double>("Distance1"); set => Set("Distance1", value); }
        public double Distance2 { get => Get<double>("Distance2"); set => Set("Distance2", value); }
        public double Angle { get => Get<double>("Angle"); set => Set("Angle", value); }
        public bool Direction { get => Get<bool>("Direction"); set => Set("Direction", value); }
        public bool Tangent { get => Get<bool>("Tangent"); set => Set("Tangent", value); }
        protected override string Check() =>
            Refs("BaseObjects").Length == 0 || !Refs("BaseObjects").All(Ok) ? "нет рёбер" : Distance1 > 0 ? null : "катет не задан";
    }

    internal abstract class PatternOp : ModelOp, IFeaturePattern
    {
        protected PatternOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public object InitialObjects { get => RefObjects("InitialObjects"); set => SetRefs("InitialObjects", value); }
        public bool GeometryPattern { get => Get<bool>("GeometryPattern"); set => Set("GeometryPattern", value); }

        protected string Seeds()
        {
            var seeds = Refs("InitialObjects");
            return seeds.Length == 0 ? "нет исходных объектов" : seeds.All(Ok) ? null : "исходный объект не построен";
        }
    }

    internal sealed class LinearPatternOp : PatternOp, ILinearPattern
    {
        internal LinearPatternOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public IModelObject Axis1 { get => Ref("Axis1"); set => SetRef("Axis1", value); }
        public bool Direction1 { get => Get<bool>("Direction1"); set => Set("Direction1", value); }
        public double Step1 { get => Get<double>("Step1"); set => Set("Step1", value); }
        public bool BoundaryInstancesStepFactor1 { get => Get<bool>("BoundaryInstancesStepFactor1"); set => Set("BoundaryInstancesStepFactor1", value); }
        public int Count1 { get => Get<int>("Count1"); set => Set("Count1", value); }
        public IModelObject Axis2 { get => Ref("Axis2"); set => SetRef("Axis2", value); }
        public bool Direction2 { get => Get<bool>("Direction2"); set => Set("Direction2", value); }
        public double Step2 { get => Get<double>("Step2"); set => Set("Step2", value); }
        public bool BoundaryInstancesStepFactor2 { get => Get<bool>("BoundaryInstancesStepFactor2"); set => Set("BoundaryInstancesStepFactor2", value); }
        public int Count2 { get => Get<int>("Count2"); set => Set("Count2", value); }

        protected override string Check() =>
            Seeds() ?? (!Ok(Ref("Axis1")) || (Count2 > 1 && !Ok(Ref("Axis2"))) ? "нет оси направления"
                : Count1 < 1 || Count2 < 1 || Count1 * Count2 < 2 ? "копий нет" : null);
    }

    internal sealed class CircularPatternOp : PatternOp, ICircularPattern
    {
        internal CircularPatternOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public IModelObject Axis { get => Ref("Axis"); set => SetRef("Axis", value); }
        public double Step1 { get => Get<double>("Step1"); set => Set("Step1", value); }
        public bool BoundaryInstancesStepFactor1 { get => Get<bool>("BoundaryInstancesStepFactor1"); set => Set("BoundaryInstancesStepFactor1", value); }
        public int Count1 { get => Get<int>("Count1"); set => Set("Count1", value); }
        public double Step2 { get => Get<double>("Step2"); set => Set("Step2", value); }
        public bool BoundaryInstancesStepFactor2 { get => Get<bool>("BoundaryInstancesStepFactor2"); set => Set("BoundaryInstancesStepFactor2", value); }
        public int Count2 { get => Get<int>("Count2"); set => Set("Count2", value); }
        public bool SaveInitialOrientation { get => Get<bool>("SaveInitialOrientation"); set => Set("SaveInitialOrientation", value); }
        public bool ReverseDirection { get => Get<bool>("ReverseDirection"); set => Set("ReverseDirection", value); }

        protected override string Check() =>
            Seeds() ?? (!Ok(Ref("Axis")) ? "нет оси" : Count1 < 1 || Count2 < 1 || Count1 * Count2 < 2 ? "копий нет" : null);
    }

    internal sealed class MirrorPatternOp : PatternOp, IMirrorPattern
    {
        internal MirrorPatternOp(PartModel model, ModelObjectData d) : base(model, d) { }
        public IModelObject Plane { get => Ref("Plane"); set => SetRef("Plane", value); }

        protected override string Check() =>
            !(Ref("Plane") is IPlaced p) || p.Placement == null ? "нет плоскости" : D.Type == "mirrorAllOperation" ? null : Seeds();
    }

    /// <summary>Поверхность плоскости: точка = начало + u·X + v·Y.</summary>
    internal sealed class PlaneSurface : IMathSurface3D
    {
        private readonly double[][] _p;
        private PlaneSurface(double[][] p) { _p = p; }
        internal static IMathSurface3D Of(double[][] placement) => placement == null ? null : new PlaneSurface(placement);

        public bool GetPoint(double ParamU, double ParamV, out double X, out double Y, out double Z) =>
            Out(Geom.Add(_p[0], Geom.Add(Geom.Mul(_p[1], ParamU), Geom.Mul(_p[2], ParamV))), out X, out Y, out Z);
        public bool GetTangentVectorU(double ParamU, double ParamV, out double X, out double Y, out double Z) => Out(_p[1], out X, out Y, out Z);
        public bool GetTangentVectorV(double ParamU, double ParamV, out double X, out double Y, out double Z) => Out(_p[2], out X, out Y, out Z);

        internal static bool Out(double[] v, out double x, out double y, out double z)
        {
            x = v[0]; y = v[1]; z = v[2];
            return true;
        }
    }

    internal static class Geom
    {
        public static double[] Add(double[] a, double[] b) => a.Select((x, i) => x + b[i]).ToArray();
        public static double[] Sub(double[] a, double[] b) => a.Select((x, i) => x - b[i]).ToArray();
        public static double[] Mul(double[] a, double k) => a.Select(x => x * k).ToArray();
        public static double Dot(double[] a, double[] b) => a.Select((x, i) => x * b[i]).Sum();
        public static double Len(double[] a) => Math.Sqrt(Dot(a, a));
        public static double[] Norm(double[] a) => Mul(a, 1 / Len(a));
        public static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }
}
