using System.Collections.Generic;

namespace PdmAddin.CadConversion
{
    /// <summary>Линейный или круговой массив операций (длины — мм, углы — градусы).</summary>
    public sealed class PatternData
    {
        public List<string> SeedIds { get; set; } = new List<string>();
        public List<string> SeedNames { get; set; } = new List<string>();
        public bool FacePattern { get; set; }
        public bool BodyPattern { get; set; }
        public bool GeometryPattern { get; set; }

        // Линейный: число экземпляров вместе с исходным
        public Vec3 Direction1 { get; set; }
        public bool Direction1Certain { get; set; }
        public double Spacing1 { get; set; }
        public int Count1 { get; set; }
        public Vec3 Direction2 { get; set; }
        public bool Direction2Certain { get; set; }
        public double Spacing2 { get; set; }
        public int Count2 { get; set; }
        public bool D2SeedOnly { get; set; }

        // Круговой
        public Vec3 AxisPoint { get; set; }
        public Vec3 AxisDirection { get; set; }
        public bool AxisDirectionCertain { get; set; }
        public int Count { get; set; }
        public bool EqualSpacing { get; set; }
        /// <summary>Угол из описания источника; при равном шаге — на весь массив.</summary>
        public double SourceAngle { get; set; }
        /// <summary>Угол между соседними экземплярами.</summary>
        public double AngleStep { get; set; }
        public bool HasSecondDirection { get; set; }

        /// <summary>Пропущенные экземпляры; null — нет.</summary>
        public List<int> Skipped { get; set; }
        /// <summary>Смещения экземпляров в модели источника (мм) — для проверки направления.</summary>
        public List<Vec3> InstanceOffsets { get; set; }
    }

    /// <summary>Зеркальное отражение операций (SeedIds) или всего тела (Bodies) относительно плоскости.</summary>
    public sealed class MirrorData
    {
        public PlaneRef Plane { get; set; }
        public List<string> SeedIds { get; set; } = new List<string>();
        public List<string> SeedNames { get; set; } = new List<string>();
        public bool FaceMirror { get; set; }
        public bool GeometryPattern { get; set; }
        public bool Bodies { get; set; }
    }

    /// <summary>Привязка позиции отверстия HoleData.Positions[Index] размерами к прямым рёбрам.</summary>
    public sealed class HolePositionRef
    {
        public int Index { get; set; }
        public List<HoleEdgeDistance> Edges { get; set; } = new List<HoleEdgeDistance>();
    }

    /// <summary>Расстояние от позиции отверстия до прямого ребра (мм).</summary>
    public sealed class HoleEdgeDistance
    {
        public EdgeRef Edge { get; set; }
        /// <summary>Расстояние по геометрии: перпендикуляр от точки до прямой ребра.</summary>
        public double Distance { get; set; }
        /// <summary>Значение размера эскиза (мм), если прочитано.</summary>
        public double? DimensionValue { get; set; }
        public string DimensionName { get; set; }
    }
}
