// Stand-in for SolidWorks: feature definitions (IFeature.GetDefinition) over the "definition" object of a
// feature in the part file: extrusion and cut, revolution, fillet, chamfer, simple hole, linear pattern,
// mirror. Values in the file are mm and degrees; the API gives metres and radians, as SolidWorks does.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public abstract class SwDefinition
    {
        protected readonly SwFeature F;
        protected SwDefinition(SwFeature f) { F = f; }

        protected JObject P => F.Def.Definition ?? new JObject();
        protected double Mm(string key) => ((double?)P[key] ?? 0) / 1000;
        protected double Rad(string key) => ((double?)P[key] ?? 0) * Math.PI / 180;
        protected bool B(string key) => (bool?)P[key] ?? false;
        protected int I(string key, int byDefault = 0) => (int?)P[key] ?? byDefault;
        protected object Ref(string key) => F.Resolve(P[key]);
        protected object[] Refs(string key) => (P[key] as JArray)?.Select(F.Resolve).Where(o => o != null).ToArray();
        /// <summary>Элементы дерева по именам (исходные операции массива/зеркала).</summary>
        protected object[] Features(string key) =>
            (P[key] as JArray)?.Select(n => (object)SwFeature.Named(F.Def.Document, (string)n)).Where(o => o != null).ToArray();
        /// <summary>Условие окончания по имени без приставки: "Blind" → swEndCondBlind.</summary>
        protected int End(string key) => (int)Enum.Parse(typeof(swEndConditions_e), "swEndCond" + ((string)P[key] ?? "Blind"));

        /// <summary>
        /// Always returns true and rolls nothing back. In SolidWorks, AccessSelections rolls the
        /// model back so the feature's selections can be read, and ReleaseSelectionAccess rolls it
        /// forward again; here that call does nothing.
        /// </summary>
        public bool AccessSelections(object TopDoc, object Component) => true;
        public void ReleaseSelectionAccess() { }

        internal static object Create(SwFeature f)
        {
            switch (f.Def.Type)
            {
                case "Extrusion":
                case "Cut": return new SwExtrudeDefinition(f);
                case "Revolution":
                case "RevCut": return new SwRevolveDefinition(f);
                case "Fillet": return new SwFilletDefinition(f);
                case "Chamfer": return new SwChamferDefinition(f);
                case "HoleSimple": return new SwSimpleHoleDefinition(f);
                case "LPattern": return new SwLinearPatternDefinition(f);
                case "MirrorPattern": return new SwMirrorPatternDefinition(f);
                // Any other feature type gives null here. SolidWorks also returns definition
                // objects for other types, such as lofts and wizard holes.
                default: return null;
            }
        }
    }

    public class SwExtrudeDefinition : SwDefinition, IExtrudeFeatureData2
    {
        internal SwExtrudeDefinition(SwFeature f) : base(f) { }
        private static string S(bool forward) => forward ? "1" : "2";

        public bool IsBossFeature() => F.Def.Type != "Cut";
        public bool IsThinFeature() => B("thin");
        public int GetContoursCount() => 0;
        public int ThinWallType => I("thinType");
        public double GetWallThickness(bool Forward) => Mm("thickness" + S(Forward));
        public bool CapEnds => B("capEnds");
        public object Contours => null;
        public bool FlipSideToCut => B("flipSide");
        /// <summary>
        /// Fixed at the sketch-plane start whatever the file holds. SolidWorks reports the
        /// feature's own start condition, which can also be a surface, a vertex or an offset.
        /// </summary>
        public int FromType => (int)swStartConditions_e.swStartSketchPlane;
        public bool ReverseDirection => B("reverse");
        public bool BothDirections => P["end2"] != null;
        public int GetEndCondition(bool Forward) => End("end" + S(Forward));
        public double GetDepth(bool Forward) => Mm("depth" + S(Forward));
        public bool GetDraftWhileExtruding(bool Forward) => P["draft" + S(Forward)] != null;
        public double GetDraftAngle(bool Forward) => Rad("draft" + S(Forward));
        public bool GetDraftOutward(bool Forward) => B("draftOutward" + S(Forward));
        public object GetFace(bool Forward) => Ref("face" + S(Forward));
        public bool GetReverseOffset(bool Fwd) => B("reverseOffset" + S(Fwd));
        public object GetVertex(bool Forward) => Ref("vertex" + S(Forward));
    }

    public class SwRevolveDefinition : SwDefinition, IRevolveFeatureData2
    {
        internal SwRevolveDefinition(SwFeature f) : base(f) { }
        public bool IsBossFeature() => F.Def.Type != "RevCut";
        public bool IsThinFeature() => B("thin");
        public int GetContoursCount() => 0;
        public int Type => I("revolveType");
        public double GetRevolutionAngle(bool Forward) => Rad(Forward ? "angle1" : "angle2");
        public bool ReverseDirection => B("reverse");
        public int ThinWallType => I("thinType");
        public double GetWallThickness(bool Forward) => Mm(Forward ? "thickness1" : "thickness2");
        public object Contours => null;
        public object Axis => Ref("axis");
    }

    public class SwFilletDefinition : SwDefinition, ISimpleFilletFeatureData2
    {
        internal SwFilletDefinition(SwFeature f) : base(f) { }
        private object[] Items => (Refs("edges") ?? new object[0]).Concat(Refs("faces") ?? new object[0]).ToArray();

        public double DefaultRadius => Mm("radius");
        public bool PropagateToTangentFaces => B("tangent");
        public int Type => I("filletType");
        public bool AsymmetricFillet => B("asymmetric");
        public int GetEdgeCount() => Refs("edges")?.Length ?? 0;
        /// <summary>
        /// WhichFaceList is ignored, so both lists return the same faces. SolidWorks keeps separate
        /// first and second face lists for face fillets.
        /// </summary>
        public int GetFaceCount(int WhichFaceList) => Refs("faces")?.Length ?? 0;
        public int FilletItemsCount => Items.Length;
        public int GetFeatureCount() => 0;
        public object Edges => Refs("edges");
        public object GetFaces(int WhichFaceList) => Refs("faces");
        public object GetFilletItemAtIndex(int Index) => Items[Index];
        /// <summary>
        /// The fillet item is ignored and the default radius is returned. In a multiple-radius
        /// fillet, SolidWorks gives each item its own radius.
        /// </summary>
        public double GetRadius(object PFilletItem) => DefaultRadius;
    }

    public class SwChamferDefinition : SwDefinition, IChamferFeatureData2
    {
        internal SwChamferDefinition(SwFeature f) : base(f) { }
        public int Type => (int)Enum.Parse(typeof(swChamferType_e), "swChamfer" + ((string)P["chamferType"] ?? "EqualDistance"));
        public bool TangentPropagation => B("tangent");
        public double GetEdgeChamferDistance(int Side) => Mm(Side == 0 ? "distance1" : "distance2");
        public double EdgeChamferAngle => Rad("angle");
        public bool EqualDistance => Type == (int)swChamferType_e.swChamferEqualDistance;
        public object Edges => Refs("edges");
        public object Faces => Refs("faces");
        public bool GetIsFlipped(object Entity) => B("flipped");
    }

    public class SwSimpleHoleDefinition : SwDefinition, ISimpleHoleFeatureData2
    {
        internal SwSimpleHoleDefinition(SwFeature f) : base(f) { }
        public double Diameter => Mm("diameter");
        public double Depth => Mm("depth");
        public int Type => End("end");
        public bool DraftWhileExtruding => P["draft"] != null;
        public double DraftAngle => Rad("draft");
        public bool DraftOutward => B("draftOutward");
        public object Face => Ref("face");
        public bool ReverseDirection => B("reverse");
    }

    public class SwLinearPatternDefinition : SwDefinition, ILinearPatternFeatureData
    {
        internal SwLinearPatternDefinition(SwFeature f) : base(f) { }
        public object PatternFeatureArray => Features("seeds");
        public int GetPatternFaceCount() => 0;
        /// <summary>
        /// Always false here, while SolidWorks returns true when the pattern is a body pattern.
        /// </summary>
        public bool BodyPattern => false;
        public bool GeometryPattern => B("geometryPattern");
        public object D1Axis => Ref("axis1");
        public bool D1ReverseDirection => B("reverse1");
        public double D1Spacing => Mm("spacing1");
        public int D1TotalInstances => I("count1", 1);
        public int D1EndCondition => 0;
        public bool IsDirection2Specified() => P["axis2"] != null;
        public object D2Axis => Ref("axis2");
        public bool D2ReverseDirection => B("reverse2");
        public double D2Spacing => Mm("spacing2");
        public int D2TotalInstances => I("count2", 1);
        public bool D2PatternSeedOnly => false;
        public object SkippedItemArray => P["skipped"]?.ToObject<int[]>();

        /// <summary>Сдвиг экземпляра: номер раскладывается по направлениям (сначала первое), шаг вдоль ребра-направления.</summary>
        public MathTransform GetTransform(int Instance)
        {
            double[] Shift(string n, int k)
            {
                var axis = (Ref("axis" + n) as SwEdge)?.Data;
                if (axis == null || k == 0) return new double[3];
                double[] dir = V.Norm(V.Sub(axis.End, axis.Start));
                return V.Mul(dir, (B("reverse" + n) ? -1 : 1) * k * Mm("spacing" + n));
            }
            int count1 = Math.Max(1, D1TotalInstances);
            return SwMathTransform.Translation(V.Add(Shift("1", Instance % count1), Shift("2", Instance / count1)));
        }
    }

    public class SwMirrorPatternDefinition : SwDefinition, IMirrorPatternFeatureData
    {
        internal SwMirrorPatternDefinition(SwFeature f) : base(f) { }
        public object Plane => Ref("plane");
        public object PatternFeatureArray => Features("seeds");
        public int GetMirrorFaceCount() => 0;
        public bool GeometryPattern => B("geometryPattern");
    }
}
