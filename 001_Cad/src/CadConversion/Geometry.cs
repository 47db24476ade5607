using System;
using System.Globalization;
using Newtonsoft.Json;

namespace PdmAddin.CadConversion
{
    /// <summary>Точка/вектор в СК эскиза (мм). Неизменяемый; в JSON — {"X":..,"Y":..}.</summary>
    public sealed class Vec2
    {
        public double X { get; }
        public double Y { get; }

        public Vec2(double x, double y) { X = x; Y = y; }

        public double DistanceTo(Vec2 o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);

        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0:0.####}; {1:0.####})", X, Y);
    }

    /// <summary>Точка/вектор в мировой СК (мм). Неизменяемый; в JSON — {"X":..,"Y":..,"Z":..}.</summary>
    public sealed class Vec3
    {
        public static readonly Vec3 Zero = new Vec3(0, 0, 0);
        public static readonly Vec3 UnitX = new Vec3(1, 0, 0);
        public static readonly Vec3 UnitY = new Vec3(0, 1, 0);
        public static readonly Vec3 UnitZ = new Vec3(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>Первые три элемента массива (COM), умноженные на scale; null — массива нет или он короче трёх.</summary>
        public static Vec3 FromArray(double[] a, double scale)
            => a == null || a.Length < 3 ? null : new Vec3(a[0] * scale, a[1] * scale, a[2] * scale);

        [JsonIgnore]
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;
        public Vec3 Cross(Vec3 o) => new Vec3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(Vec3 o) => (this - o).Length;

        /// <summary>Единичный вектор того же направления; нулевой остаётся нулевым.</summary>
        public Vec3 Normalized()
        {
            double l = Length;
            return l < 1e-15 ? Zero : new Vec3(X / l, Y / l, Z / l);
        }

        /// <summary>Коллинеарность без учёта знака: синус угла |â × b̂| не больше tol. Нулевой вектор не параллелен ничему.</summary>
        public bool IsParallelTo(Vec3 o, double tol)
        {
            if (o == null) return false;
            double la = Length, lb = o.Length;
            if (la < 1e-15 || lb < 1e-15) return false;
            return Cross(o).Length / (la * lb) <= tol;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double k) => new Vec3(a.X * k, a.Y * k, a.Z * k);

        public override string ToString()
            => string.Format(CultureInfo.CurrentCulture, "({0:0.####}; {1:0.####}; {2:0.####})", X, Y, Z);
    }

    /// <summary>
    /// Правая СК плоскости (эскиза, вспомогательной плоскости) в мировой СК, мм: начало и две единичные оси;
    /// нормаль = XAxis × YAxis. В JSON — {"Origin":..,"XAxis":..,"YAxis":..}.
    /// </summary>
    public sealed class Frame3
    {
        public Vec3 Origin { get; }
        public Vec3 XAxis { get; }
        public Vec3 YAxis { get; }

        public Frame3(Vec3 origin, Vec3 xAxis, Vec3 yAxis)
        {
            Origin = origin;
            XAxis = xAxis.Normalized();
            YAxis = yAxis.Normalized();
        }

        [JsonIgnore]
        public Vec3 Normal => XAxis.Cross(YAxis).Normalized();

        /// <summary>Знаковое расстояние плоскости от начала мировой СК вдоль нормали.</summary>
        [JsonIgnore]
        public double OffsetFromWorldOrigin => Origin.Dot(Normal);

        public Vec3 ToWorld(Vec2 p) => Origin + XAxis * p.X + YAxis * p.Y;

        /// <summary>Проекция мировой точки на плоскость, в координатах эскиза.</summary>
        public Vec2 ToLocal(Vec3 w)
        {
            Vec3 d = w - Origin;
            return new Vec2(d.Dot(XAxis), d.Dot(YAxis));
        }
    }
}
