using System;
using System.Globalization;

namespace PdmAddin.CadConversion
{
    /// <summary>МЦХ детали: объём (мм³), площадь (мм²), центр масс и габарит (мм). Габарит — только в итоговых снимках.</summary>
    public sealed class MassSnapshot
    {
        public double Volume { get; set; }
        public double Area { get; set; }
        /// <summary>null — тела нет или МЦХ не посчитаны.</summary>
        public Vec3 Center { get; set; }
        public Vec3 BoxMin { get; set; }
        public Vec3 BoxMax { get; set; }
        /// <summary>Число твёрдых тел (заполняет SolidWorks).</summary>
        public int Bodies { get; set; }

        public override string ToString()
            => string.Format(CultureInfo.CurrentCulture, "V={0:0.###} мм³, S={1:0.###} мм², ЦМ {2}{3}",
                Volume, Area, Center?.ToString() ?? "—",
                BoxMin != null && BoxMax != null ? ", габарит " + BoxMin + "–" + BoxMax : "");
    }

    /// <summary>Допуски сверки МЦХ (KompasBuildOptions.StepTolerance / FinalTolerance).</summary>
    public sealed class MassTolerance
    {
        /// <summary>Объём — доля эталонного (не менее 0,001 мм³). Меньше разницы вершины сверла в отверстии.</summary>
        public double VolumeRel { get; set; } = 1e-5;
        /// <summary>Площадь — доля эталонной (не менее 0,001 мм²).</summary>
        public double AreaRel { get; set; } = 1e-5;
        /// <summary>Смещение центра масс, мм.</summary>
        public double CenterAbs { get; set; } = 0.01;
        /// <summary>Смещение углов габарита, мм (сверяется, если габарит снят с обеих сторон).</summary>
        public double BoxAbs { get; set; } = 0.01;

        /// <summary>Каждый раз новый экземпляр: шаговый и итоговый допуски не делят один объект.</summary>
        public static MassTolerance Default => new MassTolerance();
    }

    /// <summary>Итог сверки МЦХ «эталон ↔ результат».</summary>
    public sealed class MassComparison
    {
        public bool Match { get; set; }
        /// <summary>|Vрез − Vэт| / max(|Vэт|, 1 мм³) — по нему выбирается ближайший вариант.</summary>
        public double VolumeRelError { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Поканальная сверка: объём, площадь, центр масс (если он есть с обеих сторон и тело не пустое),
        /// габарит (если снят с обеих сторон). Нет эталона или результата — не совпало.
        /// </summary>
        public static MassComparison Compare(MassSnapshot expected, MassSnapshot actual, MassTolerance tol)
        {
            const double floor = 1e-3;
            tol = tol ?? MassTolerance.Default;
            if (expected == null || actual == null)
                return new MassComparison
                {
                    Match = false, VolumeRelError = double.MaxValue,
                    Text = expected == null ? "НЕ совпало: эталонных МЦХ нет" : "НЕ совпало: МЦХ результата не получены"
                };

            double dv = Math.Abs(actual.Volume - expected.Volume);
            double ds = Math.Abs(actual.Area - expected.Area);
            bool center = expected.Volume > floor && actual.Volume > floor && expected.Center != null && actual.Center != null;
            double dc = center ? expected.Center.DistanceTo(actual.Center) : 0.0;
            bool box = expected.BoxMin != null && expected.BoxMax != null && actual.BoxMin != null && actual.BoxMax != null;
            double db = box ? Math.Max(expected.BoxMin.DistanceTo(actual.BoxMin), expected.BoxMax.DistanceTo(actual.BoxMax)) : 0.0;

            var c = new MassComparison { VolumeRelError = dv / Math.Max(Math.Abs(expected.Volume), 1.0) };
            c.Match = dv <= Math.Max(tol.VolumeRel * Math.Abs(expected.Volume), floor)
                && ds <= Math.Max(tol.AreaRel * Math.Abs(expected.Area), floor)
                && dc <= tol.CenterAbs && db <= tol.BoxAbs;
            c.Text = string.Format(CultureInfo.CurrentCulture,
                "{0}: V {1:0.###} → {2:0.###} мм³ (δ={3:0.######}), S {4:0.###} → {5:0.###} мм²{6}{7}",
                c.Match ? "совпало" : "НЕ совпало", expected.Volume, actual.Volume, c.VolumeRelError,
                expected.Area, actual.Area,
                center ? string.Format(CultureInfo.CurrentCulture, ", ЦМ Δ={0:0.####} мм", dc) : "",
                box ? string.Format(CultureInfo.CurrentCulture, ", габарит Δ={0:0.####} мм", db) : "");
            return c;
        }
    }
}
