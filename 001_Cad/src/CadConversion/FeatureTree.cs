using System.Collections.Generic;

namespace PdmAddin.CadConversion
{
    // ============================================================
    //  Модель описания дерева построения
    // ============================================================

    /// <summary>
    /// Описание дерева построения, извлечённое из CAD-файла.
    /// Формат «pdm-velvelix.feature-tree», версия 2.
    /// </summary>
    public sealed class FeatureTree
    {
        /// <summary>
        /// The property defaults below stamp every newly built tree with this format name and
        /// version. A tree read from a file keeps the values it carried.
        /// </summary>
        public const string CurrentFormat = "pdm-velvelix.feature-tree";
        public const int CurrentVersion = 2;

        public string Format { get; set; } = CurrentFormat;
        public int Version { get; set; } = CurrentVersion;
        /// <summary>
        /// Lengths are in millimetres and angles in degrees throughout the model, except where a
        /// field states otherwise (EdgeRef spans are compared against 2π).
        /// </summary>
        public string Units { get; set; } = "mm, deg";

        /// <summary>Источник, с которого снято дерево: "solidworks", "kompas", "combine".</summary>
        public string SourceCad { get; set; }
        public string SourceCadVersion { get; set; }
        public string SourceFile { get; set; }
        public string SourceConfiguration { get; set; }
        public System.DateTime ExportedAt { get; set; }

        /// <summary>
        /// List order is replay order. The builder checks each MassAfter snapshot in sequence, so
        /// reordering features breaks the rule that the first mismatch points at the first wrong
        /// feature.
        /// </summary>
        public List<FeatureNode> Features { get; set; } = new List<FeatureNode>();

        /// <summary>Итоговая масса-центровочные МЦХ исходной детали — эталон для сверки.</summary>
        public MassSnapshot FinalMass { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>Элемент дерева построения.</summary>
    public sealed class FeatureNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public FeatureKind Kind { get; set; }
        /// <summary>Тип в терминах источника (для журнала): FtrSketch, FtrExtru, Part…</summary>
        public string SourceType { get; set; }

        /// <summary>
        /// All payloads default to null, so readers must check the one they need before using it.
        /// </summary>
        public SketchData Sketch { get; set; }
        public ExtrudeData Extrude { get; set; }
        public RevolveData Revolve { get; set; }
        public FilletData Fillet { get; set; }
        public ChamferData Chamfer { get; set; }
        public RefPlaneData RefPlane { get; set; }
        public RefAxisData RefAxis { get; set; }
        public LoftData Loft { get; set; }
        public HoleData Hole { get; set; }
        /// <summary>Параметры массива (линейного, кругового, по концентрической сетке, зеркального).</summary>
        public PatternData Pattern { get; set; }
        /// <summary>Зеркальное отражение детали относительно плоскости.</summary>
        public MirrorData Mirror { get; set; }

        /// <summary>Операция подавлена — в эталонный прогон не входит.</summary>
        public bool Suppressed { get; set; }

        /// <summary>
        /// МЦХ детали сразу после этой операции. Снимается конвертером-источником
        /// поканально (объём / центр / габарит) — без вмешательства в дерево.
        /// Построитель повторяет ход операцию за операцией и на каждом шаге сверяет
        /// с этим снимком: первое расхождение = первая неверно воспроизведённая
        /// операция.
        /// Поле optional — старые скелетные файлы без него читаются.
        /// </summary>
        public MassSnapshot MassAfter { get; set; }

        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>
        /// Used for logs. For example, Id "7", Name "Boss" and SourceType "FtrExtru" print as 7,
        /// then the Kind name, then «Boss» (FtrExtru).
        /// </summary>
        public override string ToString() => $"{Id} {Kind} «{Name}» ({SourceType})";
    }

    /// <summary>Эскиз в собственной плоскости (мм, 2D).</summary>
    public sealed class SketchData
    {
        /// <summary>
        /// Frame places the 2D entity coordinates (mm) in 3D. Support records what the sketch lay
        /// on and may be null.
        /// </summary>
        public Frame3 Frame { get; set; }
        public SketchSupport Support { get; set; }
        public List<SketchEntity> Entities { get; set; } = new List<SketchEntity>();
    }

    /// <summary>Поверхность, на которую был наложен эскиз (след — Sk2d в параметрах КОМПАС).</summary>
    public sealed class SketchSupport
    {
        public SupportKind Kind { get; set; }
        public string Name { get; set; }
        /// <summary>Точка на опорной плоскости/грани (для SupportKind.Face).</summary>
        public Vec3 FacePoint { get; set; }
        public Vec3 FaceNormal { get; set; }
    }

    /// <summary>Примитив эскиза.</summary>
    public sealed class SketchEntity
    {
        /// <summary>
        /// Profiles refer to entities by this id rather than by list position (see ProfileRef), so
        /// ids must be unique within a sketch.
        /// </summary>
        public string Id { get; set; }
        public SketchEntityType Type { get; set; }
        public bool Construction { get; set; }

        // Line, Arc, Circle, Ellipse
        public Vec2 Start { get; set; }
        public Vec2 End { get; set; }
        // Arc, Circle, Ellipse
        public Vec2 Center { get; set; }
        /// <summary>
        /// Radius is a plain double, so entities without one, such as lines and polylines, carry 0
        /// rather than null. The same holds for the ellipse and spline numbers below, so 0 cannot
        /// be read as "set".
        /// </summary>
        public double Radius { get; set; }
        public bool CounterClockwise { get; set; }
        /// <summary>Точка на дуге — нужна, чтобы различить полную окружность и замкнутую дугу.</summary>
        public Vec2 Mid { get; set; }

        // Polyline
        public List<Vec2> Points { get; set; }

        // Ellipse
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }
        public double MajorAngle { get; set; }

        // Spline
        public int Degree { get; set; }
        /// <summary>Узлы сплайна без кратных концов (B-Spline: Sketch), параметр t в сегменте.</summary>
        public List<double> Knots { get; set; }
        /// <summary>Весовые коэффициенты (для рациональных; null — все 1).</summary>
        public List<double> Weights { get; set; }
        /// <summary>Сохранённые CAD опорные точки — для правильной NURBS-интерполяции, если контрольные точки недоступны.</summary>
        public List<Vec2> Samples { get; set; }
        public bool Closed { get; set; }
        /// <summary>Замкнутый (C2) сплайн: построитель замыкает контур сам, конечная точка не дублируется.</summary>
        public bool Periodic { get; set; }

        /// <summary>Заметка источника (что впихнуто в геометрию при неудаче переноса).</summary>
        public string Note { get; set; }
    }

    /// <summary>Ссылка на контур внутри эскиза — по id примитивов (не по индексу).</summary>
    public sealed class ProfileRef
    {
        public string SketchId { get; set; }
        /// <summary>
        /// Entries are SketchEntity ids. Matching by id keeps the profile valid whatever order the
        /// entities are stored in.
        /// </summary>
        public List<string> EntityIds { get; set; }
        /// <summary>
        /// На какой стороне/стадии SelectionMgr записаны примитивы.
        /// active = ISketch.GetProfileFeatureSkPointers (КОМПАС 22.0, полный набор);
        /// piece/loop/source — ISketchPoints3.GetSketchPointId (до 21.0). Порядок
        /// записи или содержимое разнятся: active битое в 20.0/21.0, явное в 22.0.
        /// </summary>
        public string Source { get; set; }
        /// <summary>Контур восстановлен не полностью (отрицательный код внутреннего пути).</summary>
        public bool Partial { get; set; }
    }

    /// <summary>Параметры тонкой стенки.</summary>
    public sealed class ThinSpec
    {
        /// <summary>
        /// A raw integer from the source CAD's thin-wall enum, stored without conversion.
        /// </summary>
        public int Type { get; set; }          // swThinWallType_e
        public double Thickness1 { get; set; } // мм
        public double Thickness2 { get; set; } // мм (только двусторонняя стенка)
        public bool CapEnds { get; set; }      // закрыть торцы (только swThinNone)
    }

    /// <summary>Ограничение элемента в одну сторону: вытягивание или вращение.</summary>
    public sealed class EndSpec
    {
        public EndKind Type { get; set; }
        public double Depth { get; set; }
        public double DraftAngle { get; set; }
        public bool DraftOutward { get; set; }
        /// <summary>Точка плоскости Offset/Surface — из дерева (мм).</summary>
        public Vec3 RefPoint { get; set; }
        public Vec3 RefNormal { get; set; }
        /// <summary>Измеренная в хосте глубина до Offset/Surface (мм) — резервный путь SetOffsetEndCondition.</summary>
        public double? MeasuredDepth { get; set; }
        /// <summary>Смещение Offset (мм, незнаковое; после прогона всегда ≥ 0).</summary>
        public double Offset { get; set; }
        /// <summary>Отступать в сторону обратную нормали опорной поверхности — для thin Cut на KOMPAS 21/22.</summary>
        public bool ReverseOffset { get; set; }
        /// <summary>Расстояние до принятой грани, если SolidWorks показывает ToSurface отдельно от Blind.</summary>
        public double? SurfaceDistance { get; set; }
    }

    /// <summary>Выдавливание (в том числе прямой вырез).</summary>
    public sealed class ExtrudeData
    {
        public string SketchId { get; set; }
        public bool Cut { get; set; }
        public Vec3 Direction { get; set; }           // юнит, третье слагаемое COM-массива
        public bool DirectionCertain { get; set; }
        public EndSpec Side1 { get; set; }
        public EndSpec Side2 { get; set; }
        public bool MidPlane { get; set; }
        public bool Thin { get; set; }
        public ThinSpec ThinWall { get; set; }
        /// <summary>Контур сформирован вручную — ссылка обязательна.</summary>
        public bool SelectedContours { get; set; }
        public ProfileRef Contours { get; set; }
        /// <summary>Сторона ReverseSideCutDepth (только кроссплатформенное направление резки).</summary>
        public bool FlipSideToCut { get; set; }
    }

    /// <summary>Вращение (в том числе вырез). КОМПАС-вариант «вдоль биссектрисы» здесь не представим.</summary>
    public sealed class RevolveData
    {
        public string SketchId { get; set; }
        public bool Cut { get; set; }
        /// <summary>Начало оси в мировой СК (мм) — глобального аналога линии эскиза нет.</summary>
        public Vec3 AxisPoint { get; set; }
        public Vec3 AxisDirection { get; set; }
        /// <summary>Произвольная линия материальной геометрии-оси.</summary>
        public string AxisEntityId { get; set; }
        /// <summary>
        /// RevolveType, like ThinSpec.Type, is a raw source enum value. Angle1 and Angle2 follow
        /// the model's degree convention.
        /// </summary>
        public int RevolveType { get; set; }
        public double Angle1 { get; set; }
        public double Angle2 { get; set; }
        /// <summary>Реверс направления вырезания — на SolidWorks 26 единственная рабочая быстрая форма.</summary>
        public bool Reverse { get; set; }
        public bool Thin { get; set; }
        public ThinSpec ThinWall { get; set; }
        public bool SelectedContours { get; set; }
        public ProfileRef Contours { get; set; }
    }

    /// <summary>
    /// Геометрия ребра в мировой СК в ПАРАМЕТРИЧЕСКОМ виде — без дискретных точек.
    /// SolidWorks 26: родовой путь ISelectionMgr.GetSelections в позднем связывании
    /// теряет третий out/int-параметр (ошибка значения), поэтому ребра и грани
    /// перечисляются впрок через IBody2.GetEdges/GetFaces и сопоставляются/сохраняются
    /// целиком, без запросов «к выделению». Параметрика же делает подход независимым
    /// от того, совпадают ли точки дискретизации эталона и копии: дуги — окружности с
    /// осевой парой «конец + направление обхода», прямые — отрезки, прочее явно.
    /// Mid — точка ребра в середине параметрического диапазона (CM-выделение ребра);
    /// Start/End — концы параметрического диапазона (CE-выделение ребра).
    /// </summary>
    public sealed class EdgeRef
    {
        /// <summary>
        /// All three points are world coordinates in mm. For a straight edge, Start and End are set
        /// to the midpoint (see Curve), so Start, Mid and End being equal is expected there and
        /// does not mean a degenerate edge.
        /// </summary>
        public Vec3 Mid { get; set; }
        public Vec3 Start { get; set; }
        public Vec3 End { get; set; }
        /// <summary>
        /// Тип кривой ребра (line | circle | arc | curve). Ограничение COM-выделения:
        /// KOMPAS 20–22 выделяет «конец ребра» (CE) только у дуги; у прямой CE
        /// отвергается («Невозможно выделить ребро в данной точке»), и попытка
        /// уводит фичер скругления в InternalError (10003) прямо при назначении.
        /// Для прямой Start/End нормируются сами к середине ребра — CM даёт то же
        /// ребро независимо от точки нажатия, а CE-путь не запускается.
        /// </summary>
        public string Curve { get; set; }
        /// <summary>Ребро-окружность целиком (a1 − a0 ≥ 2π).</summary>
        public bool Closed { get; set; }
        /// <summary>Радиус окружности ребра (мм) для кандидатов снятия неоднозначности.</summary>
        public double? Radius { get; set; }
        /// <summary>Ориентация параметризации относительно t₀ → t₁.</summary>
        public bool? Flipped { get; set; }
    }

    /// <summary>
    /// Копия грани в формате для выделения по внутренней точке САМОЙ грани
    /// (ISketchBased::AddToDB = True в KOMPAS 21.2+; отдельного типизированного
    /// выделения грани в SketchBased-интерфейсах нет).
    /// </summary>
    public sealed class FaceRef
    {
        /// <summary>
        /// Point lies inside the face itself, because the face is selected by this point.
        /// </summary>
        public Vec3 Point { get; set; }
        public Vec3 Normal { get; set; }
    }

    /// <summary>Скругление постоянного и/или переменного радиуса.</summary>
    public sealed class FilletData
    {
        public double Radius { get; set; }
        public bool Tangent { get; set; }
        /// <summary>Значения swFilletType_e / swFmFilletType_e (struct_edge / struct_chain).</summary>
        public int SourceFilletType { get; set; }
        public bool Asymmetric { get; set; }
        public bool HasVariableItems { get; set; }
        /// <summary>
        /// Edges and Faces start empty, so a fillet with no recorded references serialises as empty
        /// lists rather than null.
        /// </summary>
        public List<EdgeRef> Edges { get; set; } = new List<EdgeRef>();
        public List<FaceRef> Faces { get; set; } = new List<FaceRef>();
    }

    /// <summary>Фаска по ребру, расстоянию-углу или по грани.</summary>
    public sealed class ChamferData
    {
        public ChamferKind Type { get; set; }
        /// <summary>
        /// Distance1 and Distance2 are in mm and Angle is in degrees. Which of them apply depends
        /// on Type.
        /// </summary>
        public double Distance1 { get; set; }
        public double Distance2 { get; set; }   // vertex-angle: третье расстояние
        public double Angle { get; set; }       // градусы (разным ДЛЯ AngleDistance)
        public bool Tangent { get; set; }
        /// <summary>swChamferType_e источника — разделяет «угол от 1-й грани» и «от 2-й грани».</summary>
        public int SourceChamferType { get; set; }
        /// <summary>
        /// Like the fillet lists, these start empty rather than null.
        /// </summary>
        public List<EdgeRef> Edges { get; set; } = new List<EdgeRef>();
        public List<FaceRef> Faces { get; set; } = new List<FaceRef>();
    }

    /// <summary>Вспомогательная плоскость: три точки либо точка + нормаль.</summary>
    public sealed class RefPlaneData
    {
        public Frame3 Frame { get; set; }
    }

    /// <summary>Ось: точка + направление.</summary>
    public sealed class RefAxisData
    {
        public Vec3 Point { get; set; }
        public Vec3 Direction { get; set; }
    }

    /// <summary>
    /// Ссылка на плоскость или деталь из дерева: плоскость опорного взгляда,
    /// грань, ось. В параметрах она превращается в выделение с внутренней
    /// точкой, по которой плоскость однозначно определяется.
    /// </summary>
    public sealed class PlaneRef
    {
        /// <summary>
        /// Origin and Normal fix the plane. FacePoint is the separate point used when the reference
        /// has to be selected on a face.
        /// </summary>
        public Vec3 Origin { get; set; }
        public Vec3 Normal { get; set; }
        /// <summary>Точка на самой поверхности — для выделения детали.</summary>
        public Vec3 FacePoint { get; set; }
        public string Source { get; set; }
        public string Name { get; set; }
    }
}
