// Заменитель интерфейсных сборок КОМПАС-3D (KompasAPI7, Kompas6API5, Kompas6Constants, Kompas6Constants3D) в той
// части, которую вызывает перенос дерева построения (KompasTreeBuilder, KompasProbe, KompasMass, KompasModelBuilder):
// только эти члены, записанные по вызывающему коду; числа, которые код берёт как есть, сохранены.
// Реализация — StandIn/ModelOperations.cs и StandIn/SketchEditing.cs.
namespace Kompas6Constants
{
    /// <summary>
    /// Declares, under the namespaces of the KOMPAS interop assemblies, only the enums and bodiless
    /// interfaces that the conversion code calls, so that code compiles against them. Each enum
    /// holds a small subset of the members of the library's enum, and each interface a subset of
    /// its members. None of these interfaces carries the COM import attributes that assemblies
    /// generated from the KOMPAS type libraries have.
    /// </summary>
    public enum ksLengthUnitsEnum
    {
        ksLUnSM = 0,
        ksLUnMM = 1,
    }
}

namespace Kompas6Constants3D
{
    public enum ksObj3dTypeEnum
    {
        o3d_planeXOY = 1,
        o3d_planeXOZ = 2,
        o3d_planeYOZ = 3,
        o3d_axis2Points = 10,
        o3d_planeOffset = 14,
        o3d_plane3Points = 16,
        o3d_baseExtrusion = 24,
        o3d_bossExtrusion = 25,
        o3d_cutExtrusion = 26,
        o3d_bossRotated = 28,
        o3d_cutRotated = 29,
        o3d_baseLoft = 30,
        o3d_bossLoft = 31,
        o3d_cutLoft = 32,
        o3d_meshCopy = 35,
        o3d_circularCopy = 36,
        o3d_mirrorOperation = 48,
        o3d_mirrorAllOperation = 49,
        o3d_thread = 58,
        o3d_axisOX = 71,
        o3d_axisOY = 72,
        o3d_axisOZ = 73,
    }

    public enum ksDirectionTypeEnum { dtNormal = 0, dtReverse = 1, dtBoth = 2, dtMiddlePlane = 3 }

    public enum ksEndTypeEnum { etBlind = 0, etThroughAll = 1, etUpToVertexTo = 2, etUpToSurfaceTo = 4, etUpToNearSurface = 6 }

    public enum ksRotatedTypeEnum { ksRTAngle = 0 }
    public enum ksLoftBuildingType { ksLoftAuto = 0, ksLoftByNormal = 1 }
    public enum ksHoleTypeEnum { ksHTBase = 0, ksHTCounterbore = 1, ksHTCountersinking = 2 }
    public enum ksDepthTypeEnum { ksDTValue = 0, ksDTReachThrough = 1 }
    public enum ksEndFaceTypeEnum { ksEFFlat = 0, ksEFConic = 1 }
    public enum ksCountersinkTypeEnum { ksCTDiameterAngle = 0 }
    public enum ksChamferBuildingTypeEnum { ksChamferSideAngle = 0, ksChamferTwoSides = 1 }
    public enum ksPoint3DTypeEnum { ksPParamCoord = 1 }
    public enum ksPoint3DSurfaceParamTypeEnum { ksOffsetByUV = 1, ksOffsetByLenFromObj = 2 }
}

namespace Kompas6API5
{
    public interface KompasObject
    {
        object TransferInterface(object obj, int apiNewType, int objNewType);
    }

    public interface ksDocument3D
    {
        object GetPart(int type);
    }

    public interface ksPart
    {
        object CalcMassInertiaProperties(uint bitVector);
        bool GetGabarit(bool full, bool customizable, out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);
    }

    public interface ksMassInertiaParam
    {
        double v { get; }
        double F { get; }
        double xc { get; }
        double yc { get; }
        double zc { get; }
    }
}

namespace KompasAPI7
{
    using Kompas6Constants;
    using Kompas6Constants3D;

    public partial interface IViews
    {
        IView ActiveView { get; }
    }

    public partial interface IDrawingObject
    {
        bool Delete();
    }

    public interface IFeature7
    {
        bool Delete();
    }

    public partial interface IModelObject
    {
        bool Hidden { get; set; }
        bool Valid { get; }
        IFeature7 Owner { get; }
    }

    public partial interface IPart7
    {
        IModelObject get_DefaultObject(ksObj3dTypeEnum Type);
        bool RebuildModel(bool Redraw);
        object FindObjectsByPoint(double X, double Y, double Z, bool FirstLevel);
        object FindObjectsByPointEx(double X, double Y, double Z, bool FirstLevel, double Epsilon);
        bool GetGabarit(bool full, bool customizable, out double x1, out double y1, out double z1, out double x2, out double y2, out double z2);
    }

    public interface IMassInertiaParam7
    {
        double Xc { get; }
        double Yc { get; }
        double Zc { get; }
        ksLengthUnitsEnum LengthUnits { get; set; }
        double Volume { get; }
        double Area { get; }
        bool Calculate();
        double Mass { get; }
    }

    public interface IModelContainer
    {
        ISketchs Sketchs { get; }
        IExtrusions Extrusions { get; }
        IPoints3D Points3D { get; }
        IFeaturePatterns FeaturePatterns { get; }
        IRotateds Rotateds { get; }
        IHoles3D Holes3D { get; }
        IChamfers Chamfers { get; }
        IFillets Fillets { get; }
        ILofts Lofts { get; }
        IModelObject AddObject(ksObj3dTypeEnum ObjectType);
    }

    public interface ISketchs { ISketch Add(); }
    public interface IExtrusions { IExtrusion Add(ksObj3dTypeEnum ExtrusionType); }
    public interface IRotateds { IRotated Add(ksObj3dTypeEnum RotatedType); }
    public interface IFillets { IFillet Add(); }
    public interface IChamfers { IChamfer Add(); }
    public interface ILofts { ILoft Add(ksObj3dTypeEnum LoftType); }
    public interface IHoles3D { IHole3D Add(); }
    public interface IPoints3D { IPoint3D Add(); }
    public interface IFeaturePatterns { IFeaturePattern Add(ksObj3dTypeEnum Type); }

    public interface ISketch : IModelObject
    {
        IModelObject Plane { get; set; }
        object BeginEdit();
        bool EndEdit();
        bool GetPoint3D(double XIn, double YIn, out double XOut, out double YOut, out double ZOut);
        bool GetPointProjectionToXY(double XIn, double YIn, double ZIn, out double XOut, out double YOut);
    }
    public interface Sketch : ISketch { }

    public interface IExtrusion : IModelObject
    {
        Sketch Sketch { get; set; }
        ksDirectionTypeEnum Direction { get; set; }
        bool SetSideParameters(bool Normal, ksEndTypeEnum ExtrusionType, double Depth, double DraftValue, bool DraftOutward, IModelObject DepthObject);
    }

    public interface IThinParameters
    {
        bool SetThinParameters(bool Thin, ksDirectionTypeEnum ThinType, double ThicknessNormal, double ThicknessReverse);
    }

    public interface IRotated : IModelObject
    {
        IModelObject Profile { get; set; }
        ksDirectionTypeEnum Direction { get; set; }
        bool ToroidShapeType { get; set; }
        void set_RotatedType(bool Normal, ksRotatedTypeEnum PVal);
        void set_Angle(bool Normal, double PVal);
    }

    public interface IFillet : IModelObject
    {
        object BaseObjects { get; set; }
        double Radius1 { get; set; }
        bool Tangent { get; set; }
    }

    public interface IChamfer : IModelObject
    {
        ksChamferBuildingTypeEnum BuildingType { get; set; }
        object BaseObjects { get; set; }
        double Distance1 { get; set; }
        double Distance2 { get; set; }
        double Angle { get; set; }
        bool Direction { get; set; }
        bool Tangent { get; set; }
    }

    public interface ILoft : IModelObject
    {
        object Sketchs { get; set; }
        bool Closed { get; set; }
        void set_BuildingType(bool BeginSection, ksLoftBuildingType Result);
        void set_BuildingFactor(bool BeginSection, double Value);
    }

    public interface IHole3D : IModelObject
    {
        double Diameter { get; set; }
        double Depth { get; set; }
        ksDepthTypeEnum DepthType { get; set; }
        ksEndFaceTypeEnum EndFaceType { get; set; }
        double EndFaceAngle { get; set; }
        ksHoleTypeEnum HoleType { get; set; }
        IThread Thread { get; }
        object HoleParameters { get; }
        bool ShowThread { get; set; }
    }

    public interface IThread : IModelObject
    {
        IModelObject BaseObject { get; set; }
        bool AutoLenght { get; set; }
        double Lenght { get; set; }
        bool AutoDiameter { get; set; }
    }

    public interface IThreadsParameters
    {
        double Diameter { get; set; }
        double Pitch { get; set; }
        string ThreadStandardFileName { get; }
        double InternalDiameterCoefficient { get; }
        bool Internal { get; }
    }

    public interface ISpotfacingHoleParameters
    {
        double SpotfacingDiameter { get; set; }
        double SpotfacingDepth { get; set; }
    }

    public interface ICountersinkHoleParameters
    {
        ksCountersinkTypeEnum CountersinkType { get; set; }
        double CountersinkDiameter { get; set; }
        double CountersinkAngle { get; set; }
    }

    public interface IHoleDisposal
    {
        IModelObject BaseSurface { get; set; }
        ksPoint3DSurfaceParamTypeEnum OffsetType { get; set; }
        object Point3DParamSurface { get; }
        IModelObject AssociationVertex { get; set; }
        bool Perpendicular { get; set; }
        bool Direction { get; set; }
    }

    public interface IPoint3DParamSurface
    {
        bool SetSurfaceObject(IModelObject NewVal);
        IModelObject SurfaceObject { get; }
        ksPoint3DSurfaceParamTypeEnum OffsetType { get; set; }
        double Offset1 { get; set; }
        double Offset2 { get; set; }
        bool SetObject1(IModelObject NewVal);
        IModelObject Object1 { get; }
        bool SetObject2(IModelObject NewVal);
        IModelObject Object2 { get; }
    }

    public interface IPoint3D : IModelObject
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        ksPoint3DTypeEnum ParameterType { get; set; }
    }

    public interface IPlane3D : IModelObject
    {
        IMathSurface3D Surface { get; }
    }

    public interface IPlane3DBy3Points : IPlane3D
    {
        IModelObject Point1 { get; set; }
        IModelObject Point2 { get; set; }
        IModelObject Point3 { get; set; }
    }

    public interface IPlane3DByOffset : IPlane3D
    {
        double Offset { get; set; }
        bool Direction { get; set; }
        IModelObject BasePlane { get; set; }
    }

    public interface IPlane3DUnhistoried : IPlane3D
    {
        bool GetPlacement(out object Placement);
        bool SetPlacement(IPlacement3D Placement);
    }

    public interface IPlacement3D
    {
        bool SetOrigin(double X, double Y, double Z);
        bool SetVector(ksObj3dTypeEnum Axis, double X, double Y, double Z);
    }

    public interface IMathSurface3D
    {
        bool GetPoint(double ParamU, double ParamV, out double X, out double Y, out double Z);
        bool GetTangentVectorU(double ParamU, double ParamV, out double X, out double Y, out double Z);
        bool GetTangentVectorV(double ParamU, double ParamV, out double X, out double Y, out double Z);
    }

    public interface IAxis3D : IModelObject { }

    public interface IAxis3DBy2Points : IAxis3D
    {
        IModelObject Point1 { get; set; }
        IModelObject Point2 { get; set; }
    }

    public interface IFeaturePattern : IModelObject
    {
        object InitialObjects { get; set; }
        bool GeometryPattern { get; set; }
    }

    public interface ILinearPattern : IFeaturePattern
    {
        IModelObject Axis1 { get; set; }
        bool Direction1 { get; set; }
        double Step1 { get; set; }
        bool BoundaryInstancesStepFactor1 { get; set; }
        int Count1 { get; set; }
        IModelObject Axis2 { get; set; }
        bool Direction2 { get; set; }
        double Step2 { get; set; }
        bool BoundaryInstancesStepFactor2 { get; set; }
        int Count2 { get; set; }
    }

    public interface ICircularPattern : IFeaturePattern
    {
        IModelObject Axis { get; set; }
        double Step1 { get; set; }
        bool BoundaryInstancesStepFactor1 { get; set; }
        int Count1 { get; set; }
        double Step2 { get; set; }
        bool BoundaryInstancesStepFactor2 { get; set; }
        int Count2 { get; set; }
        bool SaveInitialOrientation { get; set; }
        bool ReverseDirection { get; set; }
    }

    public interface IMirrorPattern : IFeaturePattern
    {
        IModelObject Plane { get; set; }
    }

    public interface IFace : IModelObject
    {
        object LimitingEdges { get; }
        bool IsPlanar { get; }
        bool IsCylinder { get; }
        bool NearPointProjection(double X, double Y, double Z, out double U, out double V);
        bool GetNormal(double U, double V, out double X, out double Y, out double Z);
        bool GetSurfaceParam(double U, double V, ref double U1, ref double V1);
    }

    public interface IEdge : IModelObject
    {
        bool IsStraight { get; }
        bool GetPoint(bool Start, out double X, out double Y, out double Z);
        bool IsSketchEdge { get; }
        object Body { get; }
    }

    public interface IVertex : IModelObject
    {
        bool IsSketchVertex { get; }
        object Body { get; }
    }

    public interface IDrawingContainer
    {
        ILineSegments LineSegments { get; }
        IArcs Arcs { get; }
        ICircles Circles { get; }
        INurbses Nurbses { get; }
        IEllipses Ellipses { get; }
        IEllipseArcs EllipseArcs { get; }
    }

    public interface ILineSegments { ILineSegment Add(); }
    public interface IArcs { IArc Add(); }
    public interface ICircles { ICircle Add(); }
    public interface INurbses { INurbs Add(); }
    public interface IEllipses { IEllipse Add(); }
    public interface IEllipseArcs { IEllipseArc Add(); }

    public interface ICircle : IDrawingObject
    {
        double Xc { get; set; }
        double Yc { get; set; }
        double Radius { get; set; }
        int Style { get; set; }
    }

    public interface ILineSegment : IDrawingObject
    {
        double X1 { get; set; }
        double Y1 { get; set; }
        double X2 { get; set; }
        double Y2 { get; set; }
        int Style { get; set; }
    }

    public interface IArc : IDrawingObject
    {
        double Xc { get; set; }
        double Yc { get; set; }
        double Radius { get; set; }
        double Angle1 { get; set; }
        double Angle2 { get; set; }
        bool Direction { get; set; }
        int Style { get; set; }
    }

    public interface IEllipse : IDrawingObject
    {
        double Xc { get; set; }
        double Yc { get; set; }
        double SemiAxisA { get; set; }
        double SemiAxisB { get; set; }
        double Angle { get; set; }
        int Style { get; set; }
    }

    public interface IEllipseArc : IDrawingObject
    {
        double Xc { get; set; }
        double Yc { get; set; }
        double SemiAxisA { get; set; }
        double SemiAxisB { get; set; }
        double Angle { get; set; }
        double T1 { get; set; }
        double T2 { get; set; }
        double Angle1 { get; set; }
        double Angle2 { get; set; }
        bool Direction { get; set; }
        int Style { get; set; }
    }

    public interface INurbs : IDrawingObject
    {
        int Style { get; set; }
        int Degree { get; set; }
        bool Closed { get; set; }
        bool SetNurbsParams(object Points, object Weights, object Knots, int Degree, bool Closed);
        bool AddPoint(int Index, double X, double Y, double Weight);
        bool Clear();
    }

    public interface IDrawingObject1
    {
        ICurve2D GetCurve2D();
    }

    public interface ICurve2D
    {
        double GetDistanceToPoint(double X, double Y);
    }
}
