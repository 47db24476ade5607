/*
 * Reads SolidWorks feature definitions and geometry into the converter's own model: chamfer
 * parameters with their edges and faces, coordinate frames, points and normals on faces, edge
 * references, part mass properties, and the sketch profiles that features use. Coordinates and
 * distances are multiplied by MM as they are stored, while calls back into the API, such as
 * GetClosestPointOn, still receive unscaled values. Most problems are not thrown; they are added
 * to the FeatureNode's Notes, and the reader returns null or a partial result. Profile and hole
 * readers look sketches up in _sketchByName and _nodeByName, so sketch nodes must already be
 * registered when these features are read. Selection access granted on a definition is released in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.CadConversion
{
    internal sealed partial class SwTreeReader
    {
        // ------------------------------------------------------------------
        // Фаска
        // ------------------------------------------------------------------

        private ChamferData ReadChamfer(IChamferFeatureData2 def, FeatureNode node)
        {
            // Distances are scaled by MM and the angle by DEG at construction, so the switch below
            // only picks the kind and may copy Distance1 into Distance2.
            var chamfer = new ChamferData
            {
                SourceChamferType = def.Type,
                Tangent = def.TangentPropagation,
                Distance1 = def.GetEdgeChamferDistance(0) * MM,
                Distance2 = def.GetEdgeChamferDistance(1) * MM,
                Angle = def.EdgeChamferAngle * DEG,
            };

            switch ((swChamferType_e)def.Type)
            {
                case swChamferType_e.swChamferAngleDistance: chamfer.Type = ChamferKind.DistanceAngle; break;
                case swChamferType_e.swChamferDistanceDistance: chamfer.Type = ChamferKind.TwoDistances; break;
                // Equal-distance chamfers are stored as two distances with Distance2 forced to
                // Distance1, so readers downstream need no separate equal case.
                case swChamferType_e.swChamferEqualDistance:
                    chamfer.Type = ChamferKind.TwoDistances;
                    chamfer.Distance2 = chamfer.Distance1;
                    break;
                case swChamferType_e.swChamferVertex: chamfer.Type = ChamferKind.ThreeDistances; break;
                default: chamfer.Type = ChamferKind.Unknown; break;
            }
            // The EqualDistance flag can also be set on a distance-distance chamfer; the same copy
            // is applied so the stored pair matches the model.
            if (chamfer.Type == ChamferKind.TwoDistances && def.EqualDistance)
            {
                chamfer.Distance2 = chamfer.Distance1;
            }
            // Vertex and unrecognised chamfers are still returned with their edges and faces, but
            // the note marks them as not transferable.
            if (chamfer.Type == ChamferKind.ThreeDistances || chamfer.Type == ChamferKind.Unknown)
            {
                node.Notes.Add(string.Format("Фаска вида {0} — перенос пока не поддерживает", chamfer.Type));
            }

            // Рёбра и грани из коллекций.
            bool access = false;
            try
            {
                // Edges and Faces are read after AccessSelections is called; access stays false if
                // that call throws, so the finally block only releases what was actually granted.
                access = def.AccessSelections(_doc, null);
                if (def.Edges is object[] edges)
                {
                    foreach (var e in edges)
                    {
                        if (e is IEdge ie)
                        {
                            var er = EdgeRefOf(ie);
                            if (er != null)
                            {
                                // A failing GetIsFlipped leaves Flipped at its default, and the
                                // edge is still kept.
                                try { er.Flipped = def.GetIsFlipped(ie); } catch { }
                                chamfer.Edges.Add(er);
                            }
                        }
                    }
                }
                // Each face is recorded as an interior point plus the normal there; either value
                // can be null when the geometry calls fail.
                if (def.Faces is object[] faces)
                {
                    foreach (var f in faces)
                    {
                        if (f is IFace2 face)
                        {
                            var p = PointInsideFace(face);
                            chamfer.Faces.Add(new FaceRef { Point = p, Normal = FaceNormalAt(face, p) });
                        }
                    }
                }
            }
            finally
            {
                if (access) def.ReleaseSelectionAccess();
            }
            return chamfer;
        }

        // ------------------------------------------------------------------
        // Системы координат
        // ------------------------------------------------------------------

        private Frame3 FrameOf(MathTransform localToModel)
        {
            // The frame is built by mapping the local origin and the two unit axis points into
            // model space; any failed mapping gives null instead of a partial frame.
            if (localToModel == null) return null;
            var origin = Transform(localToModel, 0, 0, 0);
            var ex = Transform(localToModel, 1, 0, 0);
            var ey = Transform(localToModel, 0, 1, 0);
            if (origin == null || ex == null || ey == null) return null;
            // Only the origin is scaled by MM; the axes are differences of mapped points, so they
            // keep the transform's direction without a unit change.
            return new Frame3(origin * MM, ex - origin, ey - origin);
        }

        /// <summary>
        /// Creates a math point, applies the transform and reads the result with scale 1.0, leaving
        /// values in the API's units so FrameOf can subtract them before scaling.
        /// </summary>
        private Vec3 Transform(MathTransform xf, double x, double y, double z)
        {
            IMathPoint p = (IMathPoint)_math.CreatePoint(new[] { x, y, z });
            return Vec3.FromArray(((IMathPoint)p.MultiplyTransform(xf)).ArrayData as double[], 1.0);
        }

        // ------------------------------------------------------------------
        // Точки, нормали, рёбра
        // ------------------------------------------------------------------

        /// <summary>Внутренняя точка грани: центр наибольшего треугольника тесселяции,
        /// спроецированный на поверхность. (GetBox не годится: на L-образной грани
        /// середина бокса может оказаться в вырезе.)</summary>
        private static Vec3 PointInsideFace(IFace2 face)
        {
            try
            {
                // Triangles come as nine floats, three coordinates for each of three vertices;
                // fewer than nine values means there is no triangle and the box fallback is used.
                if (face.GetTessTriangles(true) is float[] tri && tri.Length >= 9)
                {
                    double best = -1;
                    Vec3 pick = null;
                    // The loop stops while a full nine-value group remains, so a trailing
                    // incomplete group is ignored.
                    for (int i = 0; i + 8 < tri.Length; i += 9)
                    {
                        var a = new Vec3(tri[i], tri[i + 1], tri[i + 2]);
                        var b = new Vec3(tri[i + 3], tri[i + 4], tri[i + 5]);
                        var c = new Vec3(tri[i + 6], tri[i + 7], tri[i + 8]);
                        // The cross-product length is twice the triangle's area, which is enough
                        // for comparison. For example, (0,0,0),(1,0,0),(0,1,0) gives 1, and its
                        // centroid is (1/3,1/3,0).
                        double area = (b - a).Cross(c - a).Length;
                        if (area > best)
                        {
                            best = area;
                            pick = (a + b + c) * (1.0 / 3.0);
                        }
                    }
                    if (pick != null)
                    {
                        // The centroid of a flat triangle can lie off a curved surface, so it is
                        // projected back onto the face before scaling by MM.
                        var on = face.GetClosestPointOn(pick.X, pick.Y, pick.Z) as double[];
                        if (on != null && on.Length >= 3) pick = new Vec3(on[0], on[1], on[2]);
                        return pick * MM;
                    }
                }
            }
            catch { /* ниже — запасной путь */ }
            // Fallback path: the centre of the bounding box, projected onto the face. This runs
            // when tessellation is missing or throws, and null is returned if the projection also
            // fails.
            if (face.GetBox() is double[] m && m.Length >= 6)
            {
                double cx = (m[0] + m[3]) / 2, cy = (m[1] + m[4]) / 2, cz = (m[2] + m[5]) / 2;
                var on = face.GetClosestPointOn(cx, cy, cz) as double[];
                if (on != null && on.Length >= 3) return new Vec3(on[0] * MM, on[1] * MM, on[2] * MM);
            }
            return null;
        }

        private static Vec3 FaceNormalAt(IFace2 face, Vec3 pointMm)
        {
            try
            {
                // An all-zero vector is treated as no normal, so null is returned instead of a
                // normalised zero vector.
                if (face.Normal is double[] n && n.Length >= 3 && (n[0] != 0 || n[1] != 0 || n[2] != 0))
                {
                    return new Vec3(n[0], n[1], n[2]).Normalized();
                }
            }
            catch { }
            return null;
        }

        private static EdgeRef EdgeRefOf(IEdge edge)
        {
            // Start and end are read from the first six curve parameters; an edge without them or
            // without a curve yields null, and callers skip it.
            var p = edge.GetCurveParams2() as double[];
            var curve = edge.GetCurve() as ICurve;
            if (p == null || p.Length < 6 || curve == null) return null;

            var s = new Vec3(p[0] * MM, p[1] * MM, p[2] * MM);
            var e = new Vec3(p[3] * MM, p[4] * MM, p[5] * MM);
            // Start and end closer than 1e-6 after scaling mean the curve is closed, which
            // separates a full circle from an arc.
            bool closed = s.DistanceTo(e) < 1e-6;

            string kind = "other";
            try
            {
                if (curve.IsLine()) kind = "line";
                else if (curve.IsCircle()) kind = closed ? "circle" : "arc";
            }
            catch { }

            // Точка на самом ребре: середина прямой, точка окружности напротив начала,
            // иначе ближайшая к середине хорды.
            Vec3 mid = null;
            try
            {
                if (kind == "line")
                {
                    mid = (s + e) * 0.5;
                }
                else if (kind == "circle" && curve.CircleParams is double[] cp && cp.Length >= 3)
                {
                    // For a full circle the point opposite the start is 2·centre − start. For
                    // example, centre (10,0,0) and start (15,0,0) give (5,0,0), which lies on the
                    // circle itself.
                    mid = new Vec3(cp[0] * MM, cp[1] * MM, cp[2] * MM) * 2 - s;
                }
                else
                {
                    // s and e are already scaled by MM; 0.0005 halves their sum and removes the
                    // scaling, so the chord midpoint is passed back unscaled, and the closest
                    // point returned on the edge is scaled again.
                    var probe = (s + e) * 0.0005; // середина хорды в метрах
                    if (edge.GetClosestPointOn(probe.X, probe.Y, probe.Z) is double[] cpt && cpt.Length >= 3)
                    {
                        mid = new Vec3(cpt[0] * MM, cpt[1] * MM, cpt[2] * MM);
                    }
                }
            }
            catch { }

            // If no point on the edge was found, the chord midpoint is used so Mid is never null.
            return new EdgeRef
            {
                Start = s, End = e, Mid = mid ?? (s + e) * 0.5, Curve = kind, Closed = closed
            };
        }

        // ------------------------------------------------------------------
        // Масс-геометрия
        // ------------------------------------------------------------------

        /// <summary>Свойства тел модели (без пересчёта геометрии).</summary>
        internal static MassSnapshot TakeMass(IModelDoc2 doc, bool withBox, Action<string> log)
        {
            // Only solid bodies, with the visible-only flag set, are counted, and a document that
            // is not a part keeps the snapshot's initial body count.
            var snap = new MassSnapshot();
            try
            {
                if (doc is IPartDoc part && part.GetBodies2((int)swBodyType_e.swSolidBody, true) is object[] bodies)
                {
                    snap.Bodies = bodies.Length;
                }
            }
            catch { }
            // With no bodies counted, mass properties and the box are not evaluated, and the
            // snapshot is returned as it is.
            if (snap.Bodies == 0) return snap;

            try
            {
                var mp = doc.Extension.CreateMassProperty();
                if (mp != null)
                {
                    // System units make the property values SI, which is why volume and area use
                    // 1e9 and 1e6 while the centre uses MM.
                    mp.UseSystemUnits = true;
                    snap.Volume = mp.Volume * 1e9;      // м³ → мм³
                    snap.Area = mp.SurfaceArea * 1e6;   // м² → мм²
                    snap.Center = Vec3.FromArray(mp.CenterOfMass as double[], MM);
                }
            }
            catch (Exception e)
            {
                log?.Invoke("SW: МЦХ не посчитаны — " + e.Message);
            }

            // The bounding box is optional; a failure here leaves BoxMin and BoxMax unset without
            // logging.
            if (withBox)
            {
                try
                {
                    if (doc is IPartDoc part && part.GetPartBox(true) is double[] box && box.Length >= 6)
                    {
                        snap.BoxMin = new Vec3(box[0] * MM, box[1] * MM, box[2] * MM);
                        snap.BoxMax = new Vec3(box[3] * MM, box[4] * MM, box[5] * MM);
                    }
                }
                catch { }
            }
            return snap;
        }

        private static string SafeTypeName(IFeature f)
        {
            // Returns an empty string when the call fails or yields null, so comparisons such as
            // == "ProfileFeature" never see null.
            try { return f.GetTypeName2() ?? ""; } catch { return ""; }
        }

        private static bool SafeSuppressed(IFeature f)
        {
            // A feature whose state cannot be read is treated as not suppressed.
            try { return f.IsSuppressed(); } catch { return false; }
        }

        // ==================================================================
        // Лофт, отверстия, массивы, зеркала, 3D-эскизы
        // ==================================================================

        private bool TryReadLoftHolePatternMirror(IFeature feat, string type, object def, FeatureNode node)
        {
            // 3D-эскиз
            if (type == "3DProfileFeature") { node.Kind = FeatureKind.Sketch3D; return true; }

            // Returns true when one of these kinds claims the feature and false otherwise, so the
            // caller can try other readers. 3D sketches are matched by type name before the
            // definition casts.
            if (def is ILoftFeatureData loftData)
            {
                node.Kind = FeatureKind.Loft;
                node.Loft = ReadLoft(loftData, node);
                return true;
            }
            if (def is IWizardHoleFeatureData2 wiz)
            {
                node.Kind = FeatureKind.Hole;
                node.Hole = ReadWizardHole(feat, wiz, node);
                // A hole that could not be read is marked Unsupported; sketch ids are attached
                // only to a hole that was read.
                if (node.Hole == null) node.Kind = FeatureKind.Unsupported;
                else node.Hole.SketchIds = SubSketchIds(feat);   // к какому эскизу привязано положение
                return true;
            }
            if (def is ISimpleHoleFeatureData2 sh)
            {
                node.Kind = FeatureKind.Hole;
                node.Hole = ReadSimpleHole(feat, sh, node);
                if (node.Hole == null) node.Kind = FeatureKind.Unsupported;
                else node.Hole.SketchIds = SubSketchIds(feat);
                return true;
            }
            if (def is ILinearPatternFeatureData li)
            {
                node.Kind = FeatureKind.LinearPattern;
                node.Pattern = ReadLinearPattern(li, node);
                return true;
            }
            if (def is ICircularPatternFeatureData ci)
            {
                node.Kind = FeatureKind.CircularPattern;
                node.Pattern = ReadCircularPattern(ci, node);
                return true;
            }
            if (def is IMirrorPatternFeatureData mi)
            {
                node.Kind = FeatureKind.Mirror;
                node.Mirror = ReadMirror(mi, node);
                return true;
            }
            if (def is IMirrorSolidFeatureData ms)
            {
                node.Kind = FeatureKind.Mirror;
                node.Mirror = ReadMirrorSolid(ms, node);
                return true;
            }
            return false;
        }

        /// <summary>Идентификаторы эскизов среди подэлементов операции
        /// (null, если таких нет).</summary>
        private List<string> SubSketchIds(IFeature feat)
        {
            var ids = new List<string>();
            try
            {
                // Sub-features are walked in order; only those already registered in _nodeByName
                // as 2D or 3D sketches contribute ids.
                var sub = feat.GetFirstSubFeature() as IFeature;
                while (sub != null)
                {
                    if (_nodeByName.TryGetValue(sub.Name, out FeatureNode sn)
                        && (sn.Kind == FeatureKind.Sketch || sn.Kind == FeatureKind.Sketch3D))
                        ids.Add(sn.Id);
                    sub = sub.GetNextSubFeature() as IFeature;
                }
            }
            catch { /* нет подэлементов — нормально */ }
            // An empty result becomes null, so "no placement sketch" is a null value and not an
            // empty list.
            return ids.Count > 0 ? ids : null;
        }

        // ------------------------------------------------------------------
        // Тонкая стенка
        // ------------------------------------------------------------------

        private static ThinSpec ReadThin(int type, double t1, double t2, FeatureNode node)
        {
            var thin = new ThinSpec { Type = type, Thickness1 = t1 * MM, Thickness2 = t2 * MM };
            // Thin-wall types 0 to 3 are the known ones; any other value is kept as given but
            // noted.
            if (type < 0 || type > 3)
            {
                node.Notes.Add(string.Format("Тонкая стенка неизвестного вида (ThinWallType={0})", type));
            }
            return thin;
        }

        private ProfileRef ReadContours(Func<object> getContours, Func<bool> access, Action release,
                                        FeatureNode sketchNode, FeatureNode node)
        {
            bool done = false;
            ProfileRef result = null;
            try
            {
                // Access, contour list and release come in as delegates so the same merge logic
                // serves any definition; release runs only if access returned true.
                done = access();
                if (getContours() is object[] contours)
                {
                    foreach (var contour in contours)
                    {
                        var p = ProfileOf(contour, node);
                        if (p == null) continue;
                        // Merge rules: the first usable contour sets the sketch, contours from
                        // other sketches are ignored with a note, and a contour meaning the whole
                        // sketch (null EntityIds) widens the result to the whole sketch, which
                        // absorbs any later contours too.
                        if (result == null) result = p;
                        else if (p.SketchId != result.SketchId)
                            node.Notes.Add("Контуры из разных эскизов — взят только первый эскиз");
                        else if (p.EntityIds == null || result.EntityIds == null) result.EntityIds = null;
                        else
                        {
                            // Ids are unioned without duplicates. For example, [L1,L2] merged with
                            // [L2,L3] gives [L1,L2,L3].
                            foreach (var id in p.EntityIds)
                                if (!result.EntityIds.Contains(id)) result.EntityIds.Add(id);
                            result.Partial |= p.Partial;
                            // Source turns "mixed" when contours came through different paths, for
                            // example a contour and a region.
                            if (result.Source != p.Source) result.Source = "mixed";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                node.Notes.Add("Выбранные контуры не прочитаны: " + e.Message);
            }
            finally
            {
                if (done) release();
            }
            // Notes are added once after the loop, so a null or partial profile is reported a
            // single time whatever the number of contours.
            if (result == null)
                node.Notes.Add("Выбранные контуры эскиза не прочитаны — перенос пока не поддерживает");
            else if (result.Partial)
                node.Notes.Add("Часть рёбер выбранной области не сопоставилась с сущностями эскиза");
            return result;
        }

        /// <summary>Один контур / область / эскиз-профиль → ссылка на сущности эскиза.</summary>
        private ProfileRef ProfileOf(object o, FeatureNode node)
        {
            if (o is ISketchContour contour)
            {
                var skNode = NodeOfSketch(contour.Sketch);
                if (skNode == null) { node.Notes.Add("Контур из неизвестного эскиза"); return null; }
                // Имена сегментов — в той же системе id, что и сущности эскиза.
                var ids = new List<string>();
                // Segment ids come from the sketch segments directly, so a contour never sets
                // Partial.
                var segs = contour.GetSketchSegments() as object[];
                if (segs != null)
                    foreach (var sg in segs.OfType<ISketchSegment>())
                        ids.Add(SegmentId(sg));
                return new ProfileRef { SketchId = skNode.Id, EntityIds = ids, Source = "contour" };
            }

            if (o is ISketchRegion region)
            {
                var skNode = NodeOfSketch(region.Sketch);
                // A region needs the node's SketchData as well, because model edges are matched by
                // distance to its entities.
                if (skNode?.Sketch == null) { node.Notes.Add("Область из неизвестного эскиза"); return null; }
                var p = new ProfileRef { SketchId = skNode.Id, EntityIds = new List<string>(), Source = "region" };
                if (region.GetEdges() is object[] edges)
                {
                    foreach (var eo in edges)
                    {
                        string id = null;
                        if (eo is ISketchSegment sg) id = SegmentId(sg);
                        else if (eo is IEdge edge)
                        {
                            var er = EdgeRefOf(edge);
                            // A model edge is matched by its Mid point, which lies on the edge,
                            // against the sketch entities.
                            if (er != null) id = NearestEntity(skNode.Sketch, er.Mid);
                        }
                        // An edge with no matching entity marks the profile Partial and is
                        // skipped; the remaining matches are still used.
                        if (id == null) { p.Partial = true; continue; }
                        if (!p.EntityIds.Contains(id)) p.EntityIds.Add(id);
                    }
                }
                // A region where nothing matched returns null, not an empty profile.
                if (p.EntityIds.Count == 0) { node.Notes.Add("Область эскиза: рёбра не прочитаны"); return null; }
                return p;
            }

            // Эскиз целиком как профиль (ProfileFeature).
            if (o is IFeature f && SafeTypeName(f) == "ProfileFeature")
            {
                // A whole sketch used as a profile carries no EntityIds, which the merge above
                // treats as the whole sketch.
                if (_sketchByName.TryGetValue(f.Name, out FeatureNode sn))
                    return new ProfileRef { SketchId = sn.Id, Source = "sketch" };
                node.Notes.Add("Эскиз «" + f.Name + "» не прочитан");
                return null;
            }
            // An ISketch whose node is not found falls through to the unknown-profile note.
            if (o is ISketch sk)
            {
                var skNode = NodeOfSketch(sk);
                if (skNode != null) return new ProfileRef { SketchId = skNode.Id, Source = "sketch" };
            }
            node.Notes.Add("Профиль неизвестного вида (" + (o?.GetType().Name ?? "null") + ") — пропущен");
            return null;
        }

        private FeatureNode NodeOfSketch(object sketch)
        {
            // Lookup is by feature name; an object that is not an IFeature, or a name missing from
            // _sketchByName, gives null.
            var f = sketch as IFeature;
            if (f == null) return null;
            _sketchByName.TryGetValue(f.Name, out FeatureNode n);
            return n;
        }

        /// <summary>Ближайшая сущность эскиза к мировой точке — для областей.</summary>
        private static string NearestEntity(SketchData sketch, Vec3 world)
        {
            if (sketch?.Frame == null || world == null) return null;
            var loc = sketch.Frame.ToLocal(world);
            // Points farther than 1e-3 from the sketch plane are rejected before any entity is
            // compared.
            if (Math.Abs((world - sketch.Frame.Origin).Dot(sketch.Frame.Normal)) > 1e-3) return null;
            string best = null;
            // The threshold doubles as the tolerance: only an entity closer than 1e-3 can be
            // returned, and the nearest such entity wins.
            double bestDist = 1e-3;
            foreach (var e in sketch.Entities)
            {
                double d = DistanceToEntity(e, loc);
                if (d < bestDist) { bestDist = d; best = e.Id; }
            }
            return best;
        }

        private static double DistanceToEntity(SketchEntity e, Vec2 p)
        {
            switch (e.Type)
            {
                case SketchEntityType.Line:
                    var d = e.End - e.Start;
                    double len2 = d.X * d.X + d.Y * d.Y;
                    // The projection parameter is clamped to 0..1 so distance is measured to the
                    // segment, not the infinite line. A zero-length line uses its start point. For
                    // example, start (0,0), end (10,0) and p (15,3) give t = 1 and distance 5.
                    double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - e.Start.X) * d.X + (p.Y - e.Start.Y) * d.Y) / len2));
                    return p.DistanceTo(e.Start + d * t);
                case SketchEntityType.Circle:
                    // A circle's distance is the gap between the point's distance from the centre
                    // and the radius.
                    return Math.Abs(p.DistanceTo(e.Center) - e.Radius);
                case SketchEntityType.Arc:
                    double dr = Math.Abs(p.DistanceTo(e.Center) - e.Radius);
                    double a = Math.Atan2(p.Y - e.Center.Y, p.X - e.Center.X);
                    double a0 = Math.Atan2(e.Start.Y - e.Center.Y, e.Start.X - e.Center.X);
                    double a1 = Math.Atan2(e.End.Y - e.Center.Y, e.End.X - e.Center.X);
                    // Swapping ends for a clockwise arc lets the span always be measured
                    // counter-clockwise from a0 to a1.
                    if (!e.CounterClockwise) { (a0, a1) = (a1, a0); }
                    double span = Norm2Pi(a1 - a0);
                    // A point whose angle falls outside the span is measured to the nearer
                    // endpoint. For example, a counter-clockwise arc from 0 to π/2 and a point at
                    // angle π give π > π/2, so the endpoint distance is used.
                    if (Norm2Pi(a - a0) > span + 1e-9)
                        return Math.Min(p.DistanceTo(e.Start), p.DistanceTo(e.End));
                    return dr;
                default: // B-сплайн: полилиния по точкам выборки
                    // A spline without at least two samples can never be chosen as nearest.
                    if (e.Samples == null || e.Samples.Count < 2) return double.MaxValue;
                    double db = double.MaxValue;
                    for (int i = 0; i + 1 < e.Samples.Count; i++)
                    {
                        var a2 = e.Samples[i];
                        var d2 = e.Samples[i + 1] - a2;
                        double l2 = d2.X * d2.X + d2.Y * d2.Y;
                        double t2 = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a2.X) * d2.X + (p.Y - a2.Y) * d2.Y) / l2));
                        db = Math.Min(db, p.DistanceTo(a2 + d2 * t2));
                    }
                    // A polyline distance below 0.5 is returned multiplied by 1e-3; anything
                    // farther is returned as no match.
                    return db < 0.5 ? db * 1e-3 : double.MaxValue;
            }
        }

        /// <summary>
        /// Maps any angle into [0, 2π) by repeated addition or subtraction of 2π. For example, −π/2
        /// becomes 3π/2.
        /// </summary>
        private static double Norm2Pi(double a)
        {
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }
    }
}
