// Stand-in for SolidWorks.Interop.sldworks / .swconst (SolidWorks API), the part the CAD conversion reader
// (SwTreeReader, SwFeatureReader) calls: feature tree, sketches, feature definitions, B-rep references, mass
// properties. Only the members the reader calls, written from the callers; the classes behind them are in
// SwConversion.cs.
namespace SolidWorks.Interop.sldworks
{
    public partial interface ISldWorks
    {
        object GetMathUtility();
        string RevisionNumber();
    }

    public partial interface IModelDoc2
    {
        FeatureManager FeatureManager { get; }
        ConfigurationManager ConfigurationManager { get; }
    }

    public partial interface IModelDocExtension
    {
        MassProperty CreateMassProperty();
    }

    public partial interface IPartDoc
    {
        object GetBodies2(int BodyType, bool BVisibleOnly);
        object GetPartBox(bool NoConversion);
    }

    public partial interface IFeature
    {
        string Name { get; }
        object GetSpecificFeature2();
        object GetDefinition();
        bool IsSuppressed();
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object DispIn);
    }

    public interface IFeatureManager { bool EditRollback(int Location, string Feature); }
    public interface FeatureManager : IFeatureManager { }

    public interface IConfigurationManager { Configuration ActiveConfiguration { get; } }
    public interface ConfigurationManager : IConfigurationManager { }
    public interface IConfiguration { string Name { get; } }
    public interface Configuration : IConfiguration { }

    public interface IMassProperty
    {
        bool UseSystemUnits { get; set; }
        double Volume { get; }
        double SurfaceArea { get; }
        object CenterOfMass { get; }
    }
    public interface MassProperty : IMassProperty { }

    public interface IMathUtility { object CreatePoint(object ArrayDataIn); }
    public interface IMathPoint
    {
        object MultiplyTransform(object TransformObjIn);
        object ArrayData { get; }
    }
    public interface IMathTransform { object Inverse(); }
    public interface MathTransform : IMathTransform { }

    public interface ISketch
    {
        MathTransform ModelToSketchTransform { get; }
        object GetSketchSegments();
        object GetSketchPoints2();
        object GetReferenceEntity(ref int LEntityType);
        bool Is3D();
    }
    public interface Sketch : ISketch { }

    public interface ISketchSegment
    {
        int GetType();
        bool ConstructionGeometry { get; }
        object GetID();
        object GetCurve();
        Sketch GetSketch();
    }
    public interface ISketchPoint
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        Sketch GetSketch();
    }
    public interface ISketchLine { object GetStartPoint2(); object GetEndPoint2(); }
    public interface ISketchArc
    {
        object GetCenterPoint2();
        object GetStartPoint2();
        object GetEndPoint2();
        double GetRadius();
        int IsCircle();
        int GetRotationDir();
        object GetNormalVector();
    }
    public interface ISketchEllipse
    {
        object GetCenterPoint2();
        object GetMajorPoint2();
        object GetMinorPoint2();
        object GetStartPoint2();
        object GetEndPoint2();
        int GetRotationDir();
    }
    public interface ISketchContour { Sketch Sketch { get; } object GetSketchSegments(); }
    public interface ISketchRegion { Sketch Sketch { get; } object GetEdges(); }

    public interface IFace2
    {
        object GetTessTriangles(bool NoConversion);
        object GetClosestPointOn(double X, double Y, double Z);
        object GetBox();
        object Normal { get; }
        object GetSurface();
    }
    public interface IEdge
    {
        object GetCurve();
        object GetCurveParams2();
        object GetClosestPointOn(double X, double Y, double Z);
    }
    public interface IVertex { object GetPoint(); }
    public interface ICurve
    {
        bool IsLine();
        bool IsCircle();
        object LineParams { get; }
        object CircleParams { get; }
        bool GetEndParams(out double Start, out double End, out bool IsClosed, out bool IsPeriodic);
        SplineParamData GetBCurveParams5(bool WantCubicIn, bool WantNRational, bool ForceNonPeriodic, bool IsClosed);
        object Evaluate2(double Parameter, int NumberOfDerivatives);
    }
    public interface ISplineParamData
    {
        bool GetControlPoints(out object ControlPoints);
        bool GetKnotPoints(out object KnotPoints);
        int Dimension { get; }
        int Order { get; }
        int ControlPointsCount { get; }
    }
    public interface SplineParamData : ISplineParamData { }
    public interface ISurface
    {
        bool IsPlane();
        bool IsCylinder();
        object PlaneParams { get; }
        object CylinderParams { get; }
    }
    public interface IRefPlane { MathTransform Transform { get; } }
    public interface IRefAxis { object GetRefAxisParams(); }

    public interface IDisplayDimension { object GetAnnotation(); Dimension GetDimension2(int Index); }
    public interface IAnnotation { object GetAttachedEntities3(); }
    public interface IDimension { double SystemValue { get; } string FullName { get; } }
    public interface Dimension : IDimension { }

    // Определения операций: все читаются между AccessSelections(документ, null) и ReleaseSelectionAccess().
    public interface IExtrudeFeatureData2
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        bool IsBossFeature();
        bool IsThinFeature();
        int GetContoursCount();
        int ThinWallType { get; }
        double GetWallThickness(bool Forward);
        bool CapEnds { get; }
        object Contours { get; }
        bool FlipSideToCut { get; }
        int FromType { get; }
        bool ReverseDirection { get; }
        bool BothDirections { get; }
        int GetEndCondition(bool Forward);
        double GetDepth(bool Forward);
        bool GetDraftWhileExtruding(bool Forward);
        double GetDraftAngle(bool Forward);
        bool GetDraftOutward(bool Forward);
        object GetFace(bool Forward);
        bool GetReverseOffset(bool Fwd);
        object GetVertex(bool Forward);
    }
    public interface IRevolveFeatureData2
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        bool IsBossFeature();
        bool IsThinFeature();
        int GetContoursCount();
        int Type { get; }
        double GetRevolutionAngle(bool Forward);
        bool ReverseDirection { get; }
        int ThinWallType { get; }
        double GetWallThickness(bool Forward);
        object Contours { get; }
        object Axis { get; }
    }
    public interface ISimpleFilletFeatureData2
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        double DefaultRadius { get; }
        bool PropagateToTangentFaces { get; }
        int Type { get; }
        bool AsymmetricFillet { get; }
        int GetEdgeCount();
        int GetFaceCount(int WhichFaceList);
        int FilletItemsCount { get; }
        int GetFeatureCount();
        object Edges { get; }
        object GetFaces(int WhichFaceList);
        object GetFilletItemAtIndex(int Index);
        double GetRadius(object PFilletItem);
    }
    public interface IChamferFeatureData2
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        int Type { get; }
        bool TangentPropagation { get; }
        double GetEdgeChamferDistance(int Side);
        double EdgeChamferAngle { get; }
        bool EqualDistance { get; }
        object Edges { get; }
        object Faces { get; }
        bool GetIsFlipped(object Entity);
    }
    public interface ILoftFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        bool IsBossFeature();
        bool IsThinFeature();
        bool Close { get; }
        short StartTangencyType { get; }
        short EndTangencyType { get; }
        double StartTangentLength { get; }
        double EndTangentLength { get; }
        short ThinWallType { get; }
        double GetWallThickness(bool Forward);
        short GetGuideCurvesCount();
        object Centerline { get; }
        object Profiles { get; }
    }
    public interface IWizardHoleFeatureData2
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        int Type { get; }
        string Standard { get; }
        string FastenerSize { get; }
        double Diameter { get; }
        double HoleDiameter { get; }
        double ThruHoleDiameter { get; }
        double TapDrillDiameter { get; }
        double ThreadDiameter { get; }
        double MajorDiameter { get; }
        double CounterBoreDiameter { get; }
        double CounterSinkDiameter { get; }
        double NearCounterSinkDiameter { get; }
        double FarCounterSinkDiameter { get; }
        double Depth { get; }
        double HoleDepth { get; }
        double ThruHoleDepth { get; }
        double TapDrillDepth { get; }
        double ThreadDepth { get; }
        double CounterBoreDepth { get; }
        double DrillAngle { get; }
        double CounterSinkAngle { get; }
        double NearCounterSinkAngle { get; }
        int EndCondition { get; }
        bool NearSideCounterSink { get; }
        bool FarSideCounterSink { get; }
        object Face { get; }
        bool ReverseDirection { get; }
        object HoleCenter { get; }
    }
    public interface ISimpleHoleFeatureData2
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        double Diameter { get; }
        double Depth { get; }
        int Type { get; }
        bool DraftWhileExtruding { get; }
        double DraftAngle { get; }
        bool DraftOutward { get; }
        object Face { get; }
        bool ReverseDirection { get; }
    }
    public interface ILinearPatternFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        object PatternFeatureArray { get; }
        int GetPatternFaceCount();
        bool BodyPattern { get; }
        bool GeometryPattern { get; }
        object D1Axis { get; }
        bool D1ReverseDirection { get; }
        double D1Spacing { get; }
        int D1TotalInstances { get; }
        int D1EndCondition { get; }
        bool IsDirection2Specified();
        object D2Axis { get; }
        bool D2ReverseDirection { get; }
        double D2Spacing { get; }
        int D2TotalInstances { get; }
        bool D2PatternSeedOnly { get; }
        object SkippedItemArray { get; }
        MathTransform GetTransform(int Instance);
    }
    public interface ICircularPatternFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        object PatternFeatureArray { get; }
        int GetPatternFaceCount();
        bool BodyPattern { get; }
        bool GeometryPattern { get; }
        object Axis { get; }
        bool ReverseDirection { get; }
        int TotalInstances { get; }
        bool EqualSpacing { get; }
        double Spacing { get; }
        bool Direction2 { get; }
        object SkippedItemArray { get; }
        MathTransform GetTransform(int Instance);
    }
    public interface IMirrorPatternFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        object Plane { get; }
        object PatternFeatureArray { get; }
        int GetMirrorFaceCount();
        bool GeometryPattern { get; }
    }
    public interface IMirrorSolidFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        object Face { get; }
        bool Merge { get; }
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swMoveRollbackBarTo_e { swMoveRollbackBarToEnd = 1, swMoveRollbackBarToBeforeFeature = 3, swMoveRollbackBarToAfterFeature = 4 }
    public enum swSketchSegments_e { swSketchLINE = 0, swSketchARC = 1, swSketchELLIPSE = 2, swSketchSPLINE = 3, swSketchTEXT = 4, swSketchPARABOLA = 5 }
    public enum swEndConditions_e
    {
        swEndCondBlind = 0, swEndCondThroughAll = 1, swEndCondThroughNext = 2, swEndCondUpToVertex = 3,
        swEndCondUpToSurface = 4, swEndCondOffsetFromSurface = 5, swEndCondMidPlane = 6, swEndCondUpToBody = 7,
        swEndCondThroughAllBoth = 9, swEndCondUpToNext = 11,
    }
    /// <summary>
    /// Only the sketch-plane start is defined here. SolidWorks also defines surface, vertex and
    /// offset start conditions.
    /// </summary>
    public enum swStartConditions_e { swStartSketchPlane = 0 }
    public enum swWzdGeneralHoleTypes_e { swWzdCounterBore = 0, swWzdCounterSink = 1, swWzdHole = 2, swWzdPipeTap = 3, swWzdTap = 4 }
    public enum swChamferType_e { swChamferAngleDistance = 1, swChamferDistanceDistance = 2, swChamferVertex = 3, swChamferEqualDistance = 16 }
    /// <summary>
    /// Only the simple type is defined here. SolidWorks also defines other fillet types, such as
    /// variable-radius, face and full-round fillets.
    /// </summary>
    public enum swFeatureFilletType_e { swFeatureFilletType_Simple = 0 }
    /// <summary>
    /// Only solid bodies are listed here. SolidWorks also defines sheet bodies, among other body
    /// types.
    /// </summary>
    public enum swBodyType_e { swSolidBody = 0 }
}
