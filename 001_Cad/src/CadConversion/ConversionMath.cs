/*
 * Samples rational B-spline curves at evenly spaced parameter values using de Boor's algorithm in
 * homogeneous coordinates. It also finds a metric thread pitch, either from an explicit pitch in a
 * designation string or from a coarse-pitch table keyed by nominal diameter. The methods share no
 * mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PdmAddin.CadConversion
{
    /// <summary>Вычисление (рациональных) B-сплайн-кривых.</summary>
    public static class NurbsMath
    {
        /// <summary>
        /// count точек кривой на равном шаге параметра по всей области [knots[degree], knots[n]], концы включительно
        /// (n — число полюсов). points — полюса (x, y[, …]); weights — null, если все веса 1;
        /// knots — полный вектор узлов из n + degree + 1 значений. Вычисление — алгоритм де Бура.
        /// </summary>
        public static List<double[]> Sample(int degree, IList<double> knots, IList<double[]> points,
                                            IList<double> weights, int count)
        {
            int n = points.Count, p = degree, dim = points[0].Length;
            // Degree must be at least 1, there must be more poles than the degree, the knot count
            // must be n + p + 1, and any weights must match the poles one to one. For example, a
            // cubic curve with 4 poles needs 8 knots.
            if (p < 1 || n <= p || knots.Count != n + p + 1 || (weights != null && weights.Count != n))
                throw new ArgumentException(string.Format(
                    "несогласованный сплайн: степень {0}, полюсов {1}, узлов {2}", p, n, knots.Count));
            // The parameter domain is knots[p] through knots[n]. For the knots {0,0,0,0,1,1,1,1}
            // with n = 4 and p = 3, this is knots[3] = 0 to knots[4] = 1.
            double t0 = knots[p], t1 = knots[n];
            // A negative count throws here because of the list capacity, and a count of 0 returns
            // an empty list.
            var result = new List<double[]>(count);
            for (int k = 0; k < count; k++)
            {
                // With count 5 over [0,1], t takes the values 0, 0.25, 0.5, 0.75 and 1. With count
                // 1, only t0 is sampled.
                double t = count > 1 ? t0 + (t1 - t0) * k / (count - 1) : t0;
                // The span is capped at n - 1, so t == t1 stays in the last non-empty span instead
                // of running past it, and the end point is included. In the 8-knot cubic above,
                // the span stays at 3 when t = 1.
                int span = p;                                  // knots[span] <= t < knots[span + 1]
                while (span < n - 1 && t >= knots[span + 1]) span++;
                // Only the p + 1 poles from span - p to span affect t. Each is scaled by its
                // weight, and the weight is stored as an extra last coordinate.
                var d = new double[p + 1][];                   // полюса в однородных координатах
                for (int j = 0; j <= p; j++)
                {
                    double w = weights == null ? 1.0 : weights[span - p + j];
                    var q = new double[dim + 1];
                    for (int a = 0; a < dim; a++) q[a] = points[span - p + j][a] * w;
                    q[dim] = w;
                    d[j] = q;
                }
                for (int r = 1; r <= p; r++)
                    for (int j = p; j >= r; j--)
                    {
                        int i = span - p + j;
                        double den = knots[i + p - r + 1] - knots[i];
                        // Repeated knots give a zero-length interval, and alpha 0 then keeps the
                        // left point.
                        double alpha = den == 0 ? 0 : (t - knots[i]) / den;
                        for (int a = 0; a <= dim; a++) d[j][a] = (1 - alpha) * d[j - 1][a] + alpha * d[j][a];
                    }
                var pt = new double[dim];
                // Dividing by the accumulated weight returns from homogeneous to Cartesian
                // coordinates. With null weights this divisor is 1.
                for (int a = 0; a < dim; a++) pt[a] = d[p][a] / d[p][dim];
                result.Add(pt);
            }
            return result;
        }
    }

    /// <summary>Метрическая резьба (ГОСТ 24705 / ISO 261).</summary>
    public static class MetricThread
    {
        /// <summary>
        /// Each row pairs a nominal diameter (column 0) with its coarse pitch (column 1), as
        /// CoarsePitch reads it.
        /// </summary>
        private static readonly double[,] Coarse =
        {
            { 1, 0.25 }, { 1.2, 0.25 }, { 1.4, 0.3 }, { 1.6, 0.35 }, { 1.8, 0.35 }, { 2, 0.4 }, { 2.2, 0.45 },
            { 2.5, 0.45 }, { 3, 0.5 }, { 3.5, 0.6 }, { 4, 0.7 }, { 4.5, 0.75 }, { 5, 0.8 }, { 6, 1 }, { 7, 1 },
            { 8, 1.25 }, { 9, 1.25 }, { 10, 1.5 }, { 11, 1.5 }, { 12, 1.75 }, { 14, 2 }, { 16, 2 }, { 18, 2.5 },
            { 20, 2.5 }, { 22, 2.5 }, { 24, 3 }, { 27, 3 }, { 30, 3.5 }, { 33, 3.5 }, { 36, 4 }, { 39, 4 },
            { 42, 4.5 }, { 45, 4.5 }, { 48, 5 }, { 52, 5 }, { 56, 5.5 }, { 60, 5.5 }, { 64, 6 }, { 68, 6 },
        };

        /// <summary>Шаг из обозначения «M10x1.25» / «М10×1,25»; 0 — шаг в обозначении не указан (крупный).</summary>
        public static double PitchFromDesignation(string designation)
        {
            if (string.IsNullOrEmpty(designation)) return 0;
            // Accepts a Latin or Cyrillic M and separators x, X, х, Х, × or *, and captures the
            // pitch. A comma is turned into a point for the invariant parse: "М10×1,25" gives
            // 1.25, while "M10" does not match and gives 0.
            var m = Regex.Match(designation, @"[MМ]\s*\d+(?:[.,]\d+)?\s*[xXхХ×*]\s*(\d+(?:[.,]\d+)?)");
            return m.Success ? double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>Крупный шаг для номинального диаметра (мм); 0 — диаметр не из ряда.</summary>
        public static double CoarsePitch(double nominal)
        {
            // Linear scan with a 1e-3 tolerance: 10.0005 matches the row for 10 and returns 1.5,
            // and 13 has no row, so the result is 0.
            for (int i = 0; i < Coarse.GetLength(0); i++)
                if (Math.Abs(Coarse[i, 0] - nominal) < 1e-3) return Coarse[i, 1];
            return 0;
        }
    }
}
