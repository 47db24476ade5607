/*
 * Converts a SolidWorks sketch ellipse or elliptical arc into a SketchEntity and samples it as a
 * polyline. ReadEllipse takes center, radii, major-axis angle, closure and direction from the
 * ellipse's points. EllipseSamples then walks the parametric form c + u·A·cos t + v·B·sin t
 * between the start and end parameters that ParamOf recovers.
 */
using System;
using System.Collections.Generic;

#pragma warning disable CA1416, 0168, 0219

namespace PdmAddin.CadConversion
{
    internal sealed partial class SwTreeReader
    {

        static void ReadEllipse(SolidWorks.Interop.sldworks.ISketchEllipse el, SketchEntity e)
        {
            e.Type = SketchEntityType.Ellipse;
            var cp = P2(el.GetCenterPoint2()); var mp = P2(el.GetMajorPoint2()); var nor = P2(el.GetMinorPoint2());
            var sp = P2(el.GetStartPoint2()); var ep = P2(el.GetEndPoint2());
            // The radii are the distances from the center to the major and minor axis points.
            e.Center = cp; e.MajorRadius = mp.DistanceTo(cp); e.MinorRadius = nor.DistanceTo(cp);
            e.MajorAngle = Math.Atan2(mp.Y - cp.Y, mp.X - cp.X) * DEG;
            // Start and end closer than 1e-6 mean a full ellipse.
            e.Closed = sp.DistanceTo(ep) < 1e-6;
            if (!e.Closed) { e.Start = sp; e.End = ep; e.CounterClockwise = el.GetRotationDir() >= 0; }
            e.Samples = EllipseSamples(e, 33);
            // With 33 samples, index 16 lies halfway along the arc.
            if (!e.Closed) e.Mid = e.Samples[e.Samples.Count / 2];
        }

        internal static List<Vec2> EllipseSamples(SketchEntity e, int count)
        {
            // Undoes the DEG factor applied in ReadEllipse; v is u turned 90° counterclockwise.
            double a = e.MajorAngle / DEG;
            Vec2 u = new Vec2(Math.Cos(a), Math.Sin(a)), v = new Vec2(-u.Y, u.X);
            double A = e.MajorRadius, B = e.MinorRadius;
            double t0 = 0, dt = 2 * Math.PI;
            if (!e.Closed)
            {
                t0 = ParamOf(e.Start, e.Center, u, v, A, B);
                double t1 = ParamOf(e.End, e.Center, u, v, A, B);
                // The sweep is end minus start for counterclockwise arcs and start minus end
                // otherwise; a near-zero sweep counts as a full turn, and clockwise arcs step with
                // a negative sweep.
                dt = Norm2Pi(e.CounterClockwise ? t1 - t0 : t0 - t1);
                if (dt < 1e-12) dt = 2 * Math.PI;
                if (!e.CounterClockwise) dt = -dt;
            }
            var o = new List<Vec2>();
            for (int k = 0; k < count; k++)
            {
                // The last point gets t0 + dt, so a closed ellipse repeats its first point; with
                // 33 samples the step is dt/32.
                double t = t0 + dt * k / (count - 1);
                o.Add(e.Center + u * (A * Math.Cos(t)) + v * (B * Math.Sin(t)));
            }
            return o;
        }

        /// <summary>
        /// Projects the offset onto both axes, scales by the radii and takes atan2, which gives the
        /// ellipse parameter t rather than the geometric angle.
        /// </summary>
        static double ParamOf(Vec2 p, Vec2 c, Vec2 u, Vec2 v, double a, double b)
        { Vec2 d = p - c; return Math.Atan2((d.X * v.X + d.Y * v.Y) / b, (d.X * u.X + d.Y * u.Y) / a); }
    }
}
