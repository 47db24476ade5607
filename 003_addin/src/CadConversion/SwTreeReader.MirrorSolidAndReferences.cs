/*
 * Converts SolidWorks references into the reader's own plane and line values, scaling coordinates
 * by MM and recording every failure as a note on the feature node instead of throwing.
 * ReadMirrorSolid opens selection access on the mirror definition, passes its Face to
 * ReadPlaneRef, and releases access afterwards. TryReadLine unwraps features to their specific
 * objects, then tries each supported reference kind in turn, and returns false with a note when
 * none matches. IgnoredTypes holds FeatureManager type names, compared case-insensitively, that
 * are to be skipped.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.CadConversion
{
    internal sealed partial class SwTreeReader
    {
        /// <summary>Зеркало тела: IMirrorSolidFeatureData (Merge), плоскость — через общий
        /// ReadPlaneRef (грань — точка внутри и нормаль в ней; плоскость — Origin+Normal).</summary>
        private MirrorData ReadMirrorSolid(IMirrorSolidFeatureData def, FeatureNode node)
        {
            // Bodies is fixed to true, while Plane stays null unless ReadPlaneRef succeeds; the
            // check after the try reports that case.
            var md = new MirrorData { Bodies = true };
            // Records whether access was granted, so that the finally block releases it only in
            // that case.
            var selAccess = false;
            try
            {
                // Face is read only while selection access is held, which is why the plane is read
                // inside this block.
                selAccess = def.AccessSelections(_doc, null);
                md.Plane = ReadPlaneRef(def.Face, node);
                var merge = true;
                // If reading Merge throws, merge stays true and no note about separate bodies is
                // added.
                try { merge = def.Merge; } catch { }
                if (!merge)
                    node.Notes.Add("Зеркало тела без объединения — тела останутся раздельными, проверьте результат");
            }
            catch (Exception ex)
            {
                // An exception from AccessSelections or from reading Face leaves Plane null, so
                // the node also gets the missing-plane note below.
                node.Notes.Add($"Зеркало тела прочитано не полностью: {ex.Message}");
            }
            finally
            {
                if (selAccess) def.ReleaseSelectionAccess();
            }
            if (md.Plane == null)
                node.Notes.Add("Плоскость зеркала не прочитана");
            // The result is never null; the caller gets partial data along with the notes.
            return md;
        }

        /// <summary>Читает линию/ось из ссылки (ось — IRefAxis.GetRefAxisParams(), ребро — прямая или
        /// окружность, грань — плоскость или цилиндр, опорная плоскость — начало и нормаль,
        /// линия скетча — через рамку скетча); точка в мм; иначе — false + пометка.</summary>
        private bool TryReadLine(object o, FeatureNode node, out Vec3 point, out Vec3 dir)
        {
            // Every branch that assigns the outputs returns true at once, so a path that reaches
            // the unknown-kind note without an exception returns both as null.
            point = null; dir = null;
            try
            {
                if (o is IFeature ifeat)
                {
                    // Tree features are unwrapped to their specific axis or plane object. If the
                    // unwrapped plane yields no frame, o is replaced and the later checks run on
                    // the unwrapped object.
                    var unwrapped = ifeat.GetSpecificFeature2();
                    if (unwrapped is IRefAxis uax && uax.GetRefAxisParams() is double[] up && up.Length >= 6)
                    {
                        point = new Vec3(up[0] * MM, up[1] * MM, up[2] * MM);
                        // Axis parameters are two points, and both are scaled. For [0,0,0,
                        // 0,0,0.01] the point is the origin and the direction is (0,0,1), because
                        // the shared scale cancels on normalizing.
                        dir = (new Vec3(up[3] * MM, up[4] * MM, up[5] * MM) - point).Normalized(); // параметры оси — две точки
                        return true;
                    }
                    if (unwrapped is IRefPlane upl)
                    {
                        var fr = FrameOf(upl.Transform);
                        if (fr != null) { point = fr.Origin; dir = fr.Normal; return true; }
                    }
                    o = unwrapped;
                }
                if (o is IRefAxis ax && ax.GetRefAxisParams() is double[] p && p.Length >= 6)
                {
                    point = new Vec3(p[0] * MM, p[1] * MM, p[2] * MM);
                    dir = (new Vec3(p[3] * MM, p[4] * MM, p[5] * MM) - point).Normalized(); // параметры оси — две точки
                    return true;
                }
                if (o is IEdge edge && edge.GetCurve() is ICurve crv)
                {
                    if (crv.IsLine()) // LineParams: {pointX,pointY,pointZ, dirX,dirY,dirZ} (meters)
                    {
                        if (crv.LineParams is double[] lp && lp.Length >= 6)
                        {
                            point = new Vec3(lp[0] * MM, lp[1] * MM, lp[2] * MM);
                            // Line parameters carry a direction rather than a second point, so
                            // only the point is scaled and the direction is just normalized.
                            dir = (new Vec3(lp[3], lp[4], lp[5])).Normalized();
                            return true;
                        }
                    }
                    if (crv.IsCircle()) // CircleParams: {ptX,ptY,ptZ, axX,axY,axZ} (meters)
                    {
                        if (crv.CircleParams is double[] cp && cp.Length >= 6)
                        {
                            point = new Vec3(cp[0] * MM, cp[1] * MM, cp[2] * MM);
                            // A circular edge yields its axis line: the stored point together with
                            // the circle's axis direction.
                            dir = (new Vec3(cp[3], cp[4], cp[5])).Normalized();
                            return true;
                        }
                    }
                }
                if (o is IFace2 face && face.GetSurface() is ISurface surf)
                {
                    if (surf.IsPlane() && surf.PlaneParams is double[] pl && pl.Length >= 6)
                    {
                        // PlaneParams are read with the normal in the first three values and the
                        // point in the last three, the reverse of the line layout.
                        dir = (new Vec3(pl[0], pl[1], pl[2])).Normalized();
                        point = new Vec3(pl[3] * MM, pl[4] * MM, pl[5] * MM);
                        return true;
                    }
                    if (surf.IsCylinder()) // CylinderParams: {originX,Y,Z, axX,axY,axZ,...} (meters)
                    {
                        if (surf.CylinderParams is double[] cy && cy.Length >= 6)
                        {
                            point = new Vec3(cy[0] * MM, cy[1] * MM, cy[2] * MM);
                            // A cylindrical face yields its axis.
                            dir = (new Vec3(cy[3], cy[4], cy[5])).Normalized();
                            return true;
                        }
                    }
                }
                // Reached for a plane passed in directly, or for an unwrapped plane whose FrameOf
                // already failed. In that case it fails again and ends in the note.
                if (o is IRefPlane rp)
                {
                    var fr = FrameOf(rp.Transform);
                    if (fr != null) { point = fr.Origin; dir = fr.Normal; return true; }
                }
                if (o is ISketchLine skLine) // линия скетча: концы переводятся в мир через рамку скетча
                {
                    var seg = (ISketchSegment)skLine;
                    var sp = P2(skLine.GetStartPoint2());
                    var ep = P2(skLine.GetEndPoint2());
                    var sk = seg.GetSketch() as IFeature;
                    // Works only if the sketch was recorded in _sketchByName under its feature
                    // name and has a frame; otherwise it falls through to the unknown-kind note.
                    if (sk != null && _sketchByName.TryGetValue(sk.Name, out var skNode) && skNode.Sketch?.Frame != null)
                    {
                        point = skNode.Sketch.Frame.ToWorld(sp);
                        // The direction runs from the start point to the end point, so swapping
                        // the endpoints reverses dir.
                        dir = (skNode.Sketch.Frame.ToWorld(ep) - point).Normalized();
                        return true;
                    }
                }
            }
            catch (Exception ex) { node.Notes.Add($"Направление не прочитано: {ex.Message}"); return false; }
            // When a feature was passed, this names the type of the unwrapped object.
            node.Notes.Add($"Направление/ось неизвестного вида ({o?.GetType().Name ?? "null"})");
            return false;
        }

        /// <summary>Читает плоскость (грань: точка внутри + нормаль в ней; опорная плоскость: начало и нормаль из Transform).</summary>
        private PlaneRef ReadPlaneRef(object o, FeatureNode node)
        {
            try
            {
                // If either helper returns null, the face matches neither later check and ends in
                // the unknown-kind note.
                if (o is IFace2 pf)
                {
                    var pPoint = PointInsideFace(pf);
                    var pNormal = FaceNormalAt(pf, pPoint);
                    // For faces, Origin and FacePoint are the same inner point; only face results
                    // fill FacePoint.
                    if (pPoint != null && pNormal != null) return new PlaneRef { Origin = pPoint, Normal = pNormal, FacePoint = pPoint, Source = "face" };
                }
                string pName = null;
                // The name is taken before unwrapping, because the specific object is the plane;
                // only plane results carry a Name.
                if (o is IFeature pIf) { pName = pIf.Name; o = pIf.GetSpecificFeature2(); }
                if (o is IRefPlane prp)
                {
                    var fr = FrameOf(prp.Transform);
                    if (fr != null) return new PlaneRef { Origin = fr.Origin, Normal = fr.Normal, Source = "plane", Name = pName };
                }
            }
            catch (Exception ex) { node.Notes.Add($"Плоскость не прочитана: {ex.Message}"); return null; }
            node.Notes.Add($"Плоскость неизвестного вида ({o?.GetType().Name ?? "null"})");
            return null;
        }

        /// <summary>Служебные типы элементов FeatureManager, которые игнорируются.</summary>
        private static readonly HashSet<string> IgnoredTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FtrFolder", "CommentsFolder", "FavoriteFolder", "HistoryFolder", "SelectionSetFolder",
            "SensorFolder", "DocsFolder", "DetailCabinet", "MaterialFolder", "EqnFolder",
            "SolidBodyFolder", "SurfaceBodyFolder", "InkMarkupFolder", "DisplayStateFolder",
            "BlockFolder", "MateReferenceGroupFolder", "LiveSectionFolder", "MarkupCommentFolder",
            "AmbientLight", "DirectionLight", "PointLight", "SpotLight", "CameraFolder", "Attribute",
            "SketchBlockDef", "EnvFolder", "RefAxisFolder", "ProfileGroupFolder", "ConfigTableFolder",
            "CutListFolder", "SubWeldFolder", "SubAtomFolder", "TableFolder", "GeneralTableFeature",
            "SurfaceFolder", "SheetMetalFolder", "FlatPatternFolder", "TemplateSheetMetal",
        };
    }
}
