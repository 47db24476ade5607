using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Допущение по геометрии для одного сопоставленного элемента.
    /// Возникает там, где строитель собирает готовое тело иначе, чем шаг эталона
    /// (например, скругление по нескольким рёбрам — одним скруглением по всем).
    /// Геометрия при этом правильная, тело построено, реакции к ошибкам нет;
    /// но числовые МЦХ этого элемента — другие. Допущения суммируются и при
    /// сверке с эталоном учитываются в расчётных МЦХ.
    /// </summary>
    public sealed class GeometryAllowance
    {
        public string FeatureId { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public double DeltaVolume { get; set; }
        public double DeltaArea { get; set; }
        public Vec3 DeltaMoment { get; set; }
        /// <summary>Максимальное отклонение поверхности — для допуска сверки.</summary>
        public double MaxDeviation { get; set; }

        /// <summary>
        /// An empty list gives zero deltas, a zero moment and zero deviation. MaxDeviation is a
        /// maximum, not a sum.
        /// </summary>
        public static GeometryAllowance Total(IEnumerable<GeometryAllowance> list)
        {
            var t = new GeometryAllowance { DeltaMoment = Vec3.Zero };
            foreach (var a in list)
            {
                t.DeltaVolume += a.DeltaVolume;
                t.DeltaArea += a.DeltaArea;
                // An allowance without a moment still changes volume and area but does not shift
                // the center.
                if (a.DeltaMoment != null)
                    t.DeltaMoment = t.DeltaMoment + a.DeltaMoment;
                t.MaxDeviation = Math.Max(t.MaxDeviation, a.MaxDeviation);
            }
            return t;
        }

        /// <summary>Расчётные МЦХ с поправкой допущений — для корректной сверки с эталоном.</summary>
        public static MassSnapshot Apply(MassSnapshot source, IList<GeometryAllowance> list)
        {
            // With nothing to apply, the same instance is returned, not a copy.
            if (source == null || list == null || list.Count == 0) return source;
            var t = Total(list);
            double v = source.Volume + t.DeltaVolume;
            // Center is corrected through first moments. Example: V=1000, center (10,0,0) gives
            // moment (10000,0,0); ΔV=-100 and ΔM=(-2000,0,0) give V=900 and center about
            // (8.89,0,0).
            var mom = (source.Center ?? Vec3.Zero) * source.Volume + t.DeltaMoment;
            return new MassSnapshot
            {
                Volume = v,
                Area = source.Area + t.DeltaArea,
                Center = v > 0 ? mom * (1.0 / v) : source.Center,
                BoxMin = source.BoxMin,
                BoxMax = source.BoxMax,
                Bodies = source.Bodies
            };
        }
    }
}
