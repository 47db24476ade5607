/*
 * Enumerations describe CAD features and their conversion: feature, sketch entity, support, end
 * and chamfer kinds, plus an outcome status and a green, yellow or red verdict. Each one carries
 * StringEnumConverter, so JSON holds member names such as "ThroughAll" rather than numbers.
 * Renaming a member therefore changes the JSON, and reading a name that no member has makes
 * Json.NET throw.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Because the converter writes names, reordering members leaves stored JSON readable but
    /// changes their integer values.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChamferKind
    {
        TwoDistances,
        DistanceAngle,
        ThreeDistances,
        Unknown,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConversionVerdict
    {
        Green,
        Yellow,
        Red,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EndKind
    {
        Blind,
        ThroughAll,
        UpToNext,
        UpToVertex,
        UpToSurface,
        OffsetFromSurface,
        UpToBody,
        MidPlane,
        Unknown,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum FeatureKind
    {
        Sketch,
        Extrude,
        Revolve,
        Fillet,
        Chamfer,
        RefPlane,
        RefAxis,
        Loft,
        Hole,
        LinearPattern,
        CircularPattern,
        Mirror,
        Sketch3D,
        Unsupported,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum OutcomeStatus
    {
        Native,
        Approximate,
        Skipped,
        Failed,
        NoGeometry,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SketchEntityType
    {
        Line,
        Arc,
        Circle,
        Point,
        Ellipse,
        Spline,
        Other,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SupportKind
    {
        StandardPlane,
        RefPlane,
        Face,
        Unknown,
    }
}
