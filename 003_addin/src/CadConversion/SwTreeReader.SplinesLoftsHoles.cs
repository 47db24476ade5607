/*
 * Reads three kinds of data from a SolidWorks part into the converter's own structures: spline
 * sketch segments into SketchEntity, loft features into LoftData, and wizard or simple holes into
 * HoleData. Lengths are scaled by MM and angles by DEG. Read failures are logged or added as notes
 * on the FeatureNode. Unsupported variants return null with a note rather than a partial result.
 * Both hole readers build a radial step profile of (radius, depth from entry) points, then take
 * world positions and a drilling direction from sketch points or ReadHolePlacement.
 * ReadHolePlacement in turn calls ReadPlacementDimensions to tie each position to straight edges
 * through sketch dimensions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.CadConversion
{
    // Чтение дерева построения из открытой детали SolidWorks.
    //
    // Принцип: читать всё, что известно, и честно помечать всё, что не прочиталось или не
    // поддержано маршрутом переноса. Глушить ошибку чтения конкретной операции (зенковка,
    // уклон...) — значит отдать клиенту чужую деталь без предупреждения.
    internal sealed partial class SwTreeReader
    {
        // ================================================================= сплайны

        void ReadSpline(ISketchSegment seg, Frame3 frame, SketchEntity e, FeatureNode node)
        {
            // The type is set to Spline up front; on any exception the catch block downgrades it
            // to Other with a note, so a failed read still leaves a marked entity.
            e.Type = SketchEntityType.Spline;
            try
            {
                var curve = seg.GetCurve() as ICurve;
                if (curve == null) throw new InvalidOperationException("нет кривой сегмента");

                double t0, t1; bool periodic, closed;
                curve.GetEndParams(out t0, out t1, out periodic, out closed);

                var bc = curve.GetBCurveParams5(false, false, true, periodic);
                if (bc == null) throw new InvalidOperationException("GetBCurveParams5 вернул пусто");

                object cp, kn;
                bc.GetControlPoints(out cp);
                bc.GetKnotPoints(out kn);
                var cps = cp as double[];
                var knots = kn as double[];
                // Control points come packed flat with dim values each; when dim is 4, the fourth
                // value of each point is read as its weight.
                int dim = bc.Dimension, order = bc.Order, nCp = bc.ControlPointsCount;

                // At least nCp*dim values must be present, or the indexing cps[k * dim + ...]
                // below would run past the array.
                if (cps == null || knots == null || cps.Length < nCp * dim)
                    throw new InvalidOperationException($"полюса/узлы не прочитаны (dim={dim}, n={nCp}, cp={cps?.Length}, knots={knots?.Length})");

                // точки в мировой СК — как их отдаёт SolidWorks
                var pts = new List<Vec3>();
                // Seventeen reference points at evenly spaced parameters, k = 0..16 inclusive. For
                // t0 = 0 and t1 = 1 these are 0, 0.0625, …, 1. Results shorter than three values
                // are skipped, so pts may hold fewer points.
                for (int k = 0; k <= 16; k++)
                {
                    var ev = curve.Evaluate2(t0 + (t1 - t0) * k / 16.0, 0) as double[];
                    if (ev != null && ev.Length >= 3) pts.Add(new Vec3(ev[0] * MM, ev[1] * MM, ev[2] * MM));
                }

                // неизвестно, как поданы полюса — мировыми или в локальной СК эскиза, и
                // разделены ли веса. Перебираем все варианты и берём тот, чьё вычисленное
                // «сэмплированием» отклонение от точек SolidWorks минимально.
                double best = double.MaxValue;
                List<Vec2> bestPts = null;
                List<double> bestWeights = null;
                List<Vec2> bestSamples = null;
                string bestWay = null;
                // Up to four readings are tried: poles as world points projected through
                // frame.ToLocal, or as sketch-local X,Y with Z dropped. Each is tried with
                // separate weights and, only when dim is 4, with weights divided out.
                foreach (bool world in new[] { true, false })
                    foreach (bool homog in dim == 4 ? new[] { false, true } : new[] { false })
                    {
                        var rawPts = new List<double[]>();
                        var ws = dim == 4 ? new List<double>() : null;
                        for (int k = 0; k < nCp; k++)
                        {
                            double w = dim == 4 ? cps[k * dim + 3] : 1;
                            // Weights stay in ws unchanged in both readings; w = 0 is never
                            // divided by, and such a pole keeps its coordinates as given.
                            double f = homog && w != 0 ? 1.0 / w : 1.0;
                            var wp = new Vec3(cps[k * dim] * f * MM, cps[k * dim + 1] * f * MM, cps[k * dim + 2] * f * MM);
                            var lp = world ? frame.ToLocal(wp) : new Vec2(wp.X, wp.Y);
                            rawPts.Add(new[] { lp.X, lp.Y });
                            if (ws != null) ws.Add(w);
                        }
                        // The curve is sampled at degree order-1 and asked for exactly pts.Count
                        // points, so sampled[k] is compared with pts[k] index by index.
                        var sampled = NurbsMath.Sample(order - 1, knots, rawPts, ws, pts.Count)
                            .Select(a => new Vec2(a[0], a[1])).ToList();
                        double err = 0;
                        for (int k = 0; k < pts.Count; k++)
                        {
                            var lp = world ? frame.ToLocal(pts[k]) : new Vec2(pts[k].X, pts[k].Y);
                            // The score is the largest single deviation, not an average. The
                            // strict < below means on a tie the earlier reading wins: world before
                            // sketch, separate weights before divided.
                            err = Math.Max(err, lp.DistanceTo(sampled[k]));
                        }
                        if (err < best)
                        {
                            best = err;
                            bestPts = rawPts.Select(a => new Vec2(a[0], a[1])).ToList();
                            bestWeights = ws;
                            bestSamples = sampled;
                            bestWay = (world ? "мир" : "эскиз") + (dim == 4 ? (homog ? ", однородные веса" : ", веса отдельно") : "");
                            _ = sampled[0];
                        }
                    }

                e.Degree = order - 1;
                e.Knots = knots.ToList();
                e.Points = bestPts;
                // Weights are dropped when every one is within 1e-12 of 1, so a rational spline
                // with unit weights is stored as non-rational.
                e.Weights = bestWeights != null && bestWeights.Any(w => Math.Abs(w - 1) > 1e-12) ? bestWeights : null;
                e.Closed = closed; e.Periodic = false;
                e.Samples = bestSamples;
                // Endpoints and midpoint come from the fitted samples, not from the SolidWorks
                // points. If sampling produced no points, the indexing throws and the catch marks
                // the spline unread.
                e.Start = bestSamples[0]; e.End = bestSamples[bestSamples.Count - 1];
                e.Mid = bestSamples[bestSamples.Count / 2];

                Log($"SW: сплайн {e.Id}: степень {e.Degree}, полюсов {nCp}, узлов {knots.Length}, толкование «{bestWay}», " +
                    $"отклонение от точек SW {best:0.######} мм");
                // The tolerance is 0.001 mm. Above it the spline is still kept with its fitted
                // data, but the mismatch is noted on both the entity and the node.
                if (best > 0.001)
                {
                    e.Note = $"NURBS не сошёлся с точками SolidWorks (отклонение {best:0.####} мм)";
                    node.Notes.Add("Сплайн " + e.Id + ": " + e.Note);
                }
            }
            catch (Exception ex)
            {
                e.Type = SketchEntityType.Other;
                e.Note = "сплайн не прочитан: " + ex.Message;
                Log($"SW: сплайн {e.Id} — {ex}");
            }
        }

        // ================================================================= лофт

        LoftData ReadLoft(ILoftFeatureData def, FeatureNode node)
        {
            // Cut is the inverse of IsBossFeature.
            var lf = new LoftData { Cut = !def.IsBossFeature(), Thin = def.IsThinFeature() };
            // Each optional property is read in its own try, so one unreadable value keeps its
            // default without stopping the rest.
            try { lf.Closed = def.Close; } catch { }
            try
            {
                lf.StartTangency = (int)def.StartTangencyType;
                lf.EndTangency = (int)def.EndTangencyType;
                lf.StartTangentLength = def.StartTangentLength;
                lf.EndTangentLength = def.EndTangentLength;
            }
            catch { }
            if (lf.Thin) lf.ThinWall = ReadThin(def.ThinWallType, def.GetWallThickness(true), def.GetWallThickness(false), node);

            bool access = false;
            try
            {
                // Profiles, guide curves and the centerline are read only while selection access
                // is open. The access flag makes the finally block release it only when it was
                // actually granted, even if profile reading throws.
                access = def.AccessSelections(_doc, null);
                lf.GuideCurveCount = SafeInt(() => def.GetGuideCurvesCount());

                try { lf.HasCenterline = def.Centerline != null; } catch { }

                var profs = def.Profiles as object[] ?? new object[0];
                foreach (var pr in profs)
                {
                    // Profiles for which ProfileOf returns null are skipped, so the stored count
                    // can be lower than the feature's.
                    var pref = ProfileOf(pr, node);
                    if (pref != null) lf.Profiles.Add(pref);
                }
            }
            catch (Exception ex) { node.Notes.Add("Сечения не прочитаны: " + ex.Message); }
            finally { if (access) def.ReleaseSelectionAccess(); }

            // These checks only add notes; the loft is returned in every case, including fewer
            // than two profiles.
            if (lf.Profiles.Count < 2) node.Notes.Add($"Прочитано сечений: {lf.Profiles.Count} — нужно не меньше двух");
            if (lf.GuideCurveCount > 0) node.Notes.Add($"Направляющие кривые ({lf.GuideCurveCount} шт.) — перенос пока не поддерживает");
            if (lf.HasCenterline) node.Notes.Add("Осевая линия операции по сечениям — перенос пока не поддерживает");
            // Tangency values above 1 are flagged, since only the two kinds named in the message
            // are transferred.
            if (lf.StartTangency > 1 || lf.EndTangency > 1)
                node.Notes.Add($"Ограничения на концах (начало {lf.StartTangency}, конец {lf.EndTangency}) переносятся только «нет» и «по нормали к профилю»");
            if (lf.Profiles.Any(p => p.Partial)) node.Notes.Add("Сечение-область сопоставлено с эскизом не полностью");
            return lf;
        }

        // ================================================================= отверстия

        HoleData ReadWizardHole(IFeature feat, IWizardHoleFeatureData2 def, FeatureNode node)
        {
            // Raw collects every readable dimension under its property name, in millimetres or
            // degrees; unreadable properties are simply absent.
            var h = new HoleData { Source = "wizard", WizardType = def.Type, Raw = new Dictionary<string, double>() };
            try { h.Standard = def.Standard; h.FastenerSize = def.FastenerSize; } catch { }

            // Each getter runs in its own try, so one property that throws loses only its own
            // entry.
            void Dim(string name, Func<double> get, double scale)
            {
                try { h.Raw[name] = get() * scale; } catch { }
            }

            Dim("Diameter", () => def.Diameter, MM); Dim("HoleDiameter", () => def.HoleDiameter, MM);
            Dim("ThruHoleDiameter", () => def.ThruHoleDiameter, MM); Dim("TapDrillDiameter", () => def.TapDrillDiameter, MM);
            Dim("ThreadDiameter", () => def.ThreadDiameter, MM); Dim("MajorDiameter", () => def.MajorDiameter, MM);
            Dim("CounterBoreDiameter", () => def.CounterBoreDiameter, MM); Dim("CounterSinkDiameter", () => def.CounterSinkDiameter, MM);
            Dim("NearCounterSinkDiameter", () => def.NearCounterSinkDiameter, MM); Dim("FarCounterSinkDiameter", () => def.FarCounterSinkDiameter, MM);
            Dim("Depth", () => def.Depth, MM); Dim("HoleDepth", () => def.HoleDepth, MM);
            Dim("ThruHoleDepth", () => def.ThruHoleDepth, MM); Dim("TapDrillDepth", () => def.TapDrillDepth, MM);
            Dim("ThreadDepth", () => def.ThreadDepth, MM); Dim("CounterBoreDepth", () => def.CounterBoreDepth, MM);
            Dim("DrillAngle", () => def.DrillAngle, DEG); Dim("CounterSinkAngle", () => def.CounterSinkAngle, DEG);
            Dim("NearCounterSinkAngle", () => def.NearCounterSinkAngle, DEG);
            // EndCondition is stored with scale 1, as the raw enumeration value.
            Dim("EndCondition", () => def.EndCondition, 1);

            int ec = def.EndCondition;
            bool blind = ec == (int)swEndConditions_e.swEndCondBlind;
            h.ThroughAll = ec == (int)swEndConditions_e.swEndCondThroughAll || ec == (int)swEndConditions_e.swEndCondThroughAllBoth;

            // Only blind and through-all (one side or both) are accepted; any other end condition
            // returns null with a note.
            if (!blind && !h.ThroughAll)
            {
                node.Notes.Add($"Отверстие с условием окончания {(swEndConditions_e)ec} — перенос пока не поддерживает");
                return null;
            }

            // Returns the first named value that is present and positive, otherwise 0. With
            // ThruHoleDiameter = 0 and HoleDiameter = 6.6, ValBy("ThruHoleDiameter",
            // "HoleDiameter", "Diameter") gives 6.6.
            double ValBy(params string[] names)
            {
                foreach (var n in names) { if (h.Raw.TryGetValue(n, out var v) && v > 0) return v; }
                return 0;
            }

            double d0;
            // This is the default depth order; each hole type below overrides it with its own
            // priority.
            double depth = ValBy("HoleDepth", "Depth", "ThruHoleDepth", "TapDrillDepth");
            // The profile runs from the entry face down. Each point is (radius, depth from entry),
            // and the bottom point is appended after the switch.
            var prof = new List<Vec2>();

            switch ((swWzdGeneralHoleTypes_e)def.Type)
            {
                case swWzdGeneralHoleTypes_e.swWzdCounterBore:
                {
                    d0 = ValBy("ThruHoleDiameter", "HoleDiameter", "Diameter");
                    depth = ValBy("ThruHoleDepth", "HoleDepth", "Depth");
                    double cbr = ValBy("CounterBoreDiameter") / 2.0;
                    double cbd = ValBy("CounterBoreDepth");
                    if (cbr <= 0 || cbd <= 0) { node.Notes.Add("Цековка: не прочитаны диаметр или глубина"); return null; }
                    // Example: cbr 5.5, cbd 6.5, d0 6.6, depth 20 gives (5.5,0), (5.5,6.5),
                    // (3.3,6.5), then (3.3,20) after the switch.
                    prof.Add(new Vec2(cbr, 0)); prof.Add(new Vec2(cbr, cbd)); prof.Add(new Vec2(d0 / 2, cbd));
                    break;
                }
                case swWzdGeneralHoleTypes_e.swWzdCounterSink:
                {
                    d0 = ValBy("ThruHoleDiameter", "HoleDiameter", "Diameter");
                    depth = ValBy("ThruHoleDepth", "HoleDepth", "Depth");
                    double cr = ValBy("CounterSinkDiameter") / 2.0;
                    double ca = ValBy("CounterSinkAngle");
                    if (cr <= d0 / 2 || ca <= 0 || ca >= 180) { node.Notes.Add("Зенковка: не прочитаны диаметр или угол"); return null; }
                    // Cone height from the half angle; dividing by DEG turns degrees back into
                    // radians. Example: cr 6.2, d0 6.6, ca 90 gives z = 2.9 / tan 45° = 2.9. The
                    // check above keeps z positive.
                    double z = (cr - d0 / 2) / Math.Tan(ca / 2 / DEG);
                    prof.Add(new Vec2(cr, 0)); prof.Add(new Vec2(d0 / 2, z));
                    break;
                }
                case swWzdGeneralHoleTypes_e.swWzdHole:
                    d0 = ValBy("HoleDiameter", "Diameter", "ThruHoleDiameter");
                    prof.Add(new Vec2(d0 / 2, 0));
                    break;
                case swWzdGeneralHoleTypes_e.swWzdPipeTap:
                case swWzdGeneralHoleTypes_e.swWzdTap:
                {
                    d0 = ValBy("TapDrillDiameter", "HoleDiameter", "Diameter");
                    depth = ValBy("TapDrillDepth", "HoleDepth", "Depth");
                    prof.Add(new Vec2(d0 / 2, 0));
                    // Thread size comes from ThreadDiameter, falling back to MajorDiameter.
                    h.ThreadDiameter = ValBy("ThreadDiameter", "MajorDiameter");
                    // глухое отверстие: нарезанная часть — отдельный размер; сквозное — на всю глубину
                    h.ThreadDepth = h.ThroughAll ? 0 : ValBy("ThreadDepth");
                    // Pitch is parsed from the fastener designation. When that yields no positive
                    // value, the coarse pitch for the thread diameter, rounded to three decimals,
                    // is used.
                    h.ThreadPitch = MetricThread.PitchFromDesignation(h.FastenerSize);
                    if (h.ThreadPitch <= 0) h.ThreadPitch = MetricThread.CoarsePitch(Math.Round(h.ThreadDiameter, 3));
                    if (def.Type == (int)swWzdGeneralHoleTypes_e.swWzdPipeTap)
                        node.Notes.Add("Трубная (коническая) резьба — отверстие построится цилиндрическим под резьбу");
                    break;
                }
                default:
                    node.Notes.Add($"Вид отверстия {(swWzdGeneralHoleTypes_e)def.Type} перенос пока не поддерживает");
                    return null;
            }

            // A zero diameter here means none of the candidate names held a positive value.
            if (d0 <= 0) { node.Notes.Add("Не прочитан диаметр отверстия"); return null; }
            if (blind && depth <= 0) { node.Notes.Add("Не прочитана глубина отверстия"); return null; }
            // The bottom point uses depth 0 for through-all holes; their extent is carried by the
            // ThroughAll flag instead.
            prof.Add(new Vec2(d0 / 2, h.ThroughAll ? 0 : depth));
            if (blind) h.TipAngle = ValBy("DrillAngle");

            // зенковка со стороны входа
            bool nearCs = false;
            try { nearCs = def.NearSideCounterSink; } catch { }
            double ncr = ValBy("NearCounterSinkDiameter") / 2.0;
            double nca = ValBy("NearCounterSinkAngle");
            // The entry countersink replaces the top of the first step. The first point is lowered
            // to depth cz and (ncr, 0) is put in front. Example: (3.3,0),(3.3,20) with ncr 5 and
            // nca 90 gives cz = 1.7 and then (5,0),(3.3,1.7),(3.3,20).
            if (nearCs && ncr > prof[0].X && nca > 0 && nca < 180)
            {
                double cz = (ncr - prof[0].X) / Math.Tan(nca / 2 / DEG);
                if ((prof.Count >= 2 && cz < prof[1].Y) || h.ThroughAll)
                {
                    var first = prof[0]; prof[0] = new Vec2(first.X, cz);
                    prof.Insert(0, new Vec2(ncr, 0));
                }
                else node.Notes.Add("Зенковка на входе глубже первой ступени — не перенесена");
            }

            bool farCs = false;
            try { farCs = def.FarSideCounterSink; } catch { }
            if (farCs) node.Notes.Add("Зенковка на выходе — перенос пока не поддерживает");

            h.Profile = prof;

            // Getters and access calls are passed as delegates so ReadHolePlacement can call them
            // while selection access is open. HoleCenter failures yield null points instead of
            // throwing.
            ReadHolePlacement(feat, () =>
            {
                try { return def.HoleCenter as object[]; } catch { return null; }
            }, () => def.AccessSelections(_doc, null), def.ReleaseSelectionAccess, () => def.Face, def.ReverseDirection, h, node);
            // A hole with no positions is dropped; any note explaining why was added during
            // placement.
            if (h.Positions.Count <= 0) return null;
            return h;
        }

        HoleData ReadSimpleHole(IFeature feat, ISimpleHoleFeatureData2 def, FeatureNode node)
        {
            var h = new HoleData { Source = "simple", WizardType = -1, Raw = new Dictionary<string, double>() };
            // Diameter and depth are converted to millimetres, and r is the radius.
            double r = def.Diameter * MM / 2, depth = def.Depth * MM;
            h.Raw["Diameter"] = r * 2; h.Raw["Depth"] = depth;
            int ec = def.Type;
            h.Raw["EndCondition"] = ec;
            h.ThroughAll = ec == (int)swEndConditions_e.swEndCondThroughAll || ec == (int)swEndConditions_e.swEndCondThroughAllBoth;
            if (ec != (int)swEndConditions_e.swEndCondBlind && !h.ThroughAll)
            {
                node.Notes.Add($"Простое отверстие с условием окончания {(swEndConditions_e)ec} — перенос пока не поддерживает");
                return null;
            }
            h.Profile.Add(new Vec2(r, 0));
            double rout = r;
            if (def.DraftWhileExtruding && !h.ThroughAll)
            {
                double draft = def.DraftAngle;                       // радианы
                // The bottom radius is widened or narrowed by depth·tan(draft). Example: r 5,
                // depth 10, draft 0.05 rad inward gives 5 − 10·0.05004 ≈ 4.4996. The angle is
                // stored in degrees.
                rout = r + (def.DraftOutward ? 1 : -1) * depth * Math.Tan(draft);
                h.Raw["DraftAngle"] = draft * DEG;
                if (rout <= 0) { node.Notes.Add("Уклон простого отверстия сводит его в точку — не переносится"); return null; }
            }
            else if (def.DraftWhileExtruding)
                node.Notes.Add("Уклон у сквозного простого отверстия не перенесён");
            // A simple hole's profile is exactly two points: the entry radius and the bottom
            // radius.
            h.Profile.Add(new Vec2(rout, h.ThroughAll ? 0 : depth));

            // простое отверстие — эскиз-профиль с точками, плоскость эскиза = плоскость входа
            for (IFeature sub = feat.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
            {
                // Only the first profile sub-feature whose sketch is already known is used.
                // Non-construction points become world positions, and the direction is the sketch
                // normal negated, flipped again for ReverseDirection.
                if (SafeTypeName(sub) != "ProfileFeature") continue;
                if (!_sketchByName.TryGetValue(sub.Name, out var sk) || sk.Sketch == null) continue;
                h.PlacementSketchId = sk.Id;
                foreach (var en in sk.Sketch.Entities)
                    if (en.Type == SketchEntityType.Point && !en.Construction)
                        h.Positions.Add(sk.Sketch.Frame.ToWorld(en.Center));
                var n = -sk.Sketch.Frame.Normal;
                h.Direction = def.ReverseDirection ? -n : n;
                break;
            }
            // Fallback when no known sketch gave points: placement is read from the first
            // sub-feature's sketch points and the feature's face. A direction already set above is
            // kept unless the face gives a normal.
            if (h.Positions.Count == 0)
            {
                var firstSub = feat.GetFirstSubFeature() as IFeature;
                var sketch = firstSub?.GetSpecificFeature2() as ISketch;
                ReadHolePlacement(feat, () => sketch?.GetSketchPoints2() as object[],
                    () => def.AccessSelections(_doc, null), def.ReleaseSelectionAccess, () => def.Face,
                    def.ReverseDirection, h, node);
            }
            if (h.Positions.Count == 0) { node.Notes.Add("Не найдено положение простого отверстия"); return null; }
            return h;
        }

        /// <summary>
        /// Fills h.Positions, PlacementSketchId and Direction. Points and the face are read only
        /// between access() and release(), and release runs only if access returned true.
        /// </summary>
        void ReadHolePlacement(IFeature feat, Func<object[]> getPoints, Func<bool> access, Action release,
                               Func<object> face, bool reverse, HoleData h, FeatureNode node)
        {
            Vec3 normal = null;
            object[] pts = null;
            bool accessOn = false;
            try
            {
                accessOn = access();
                // A failed point read only adds a note; the face normal is still attempted.
                try { pts = getPoints(); } catch (Exception ex) { node.Notes.Add("Точки размещения отверстия не прочитаны: " + ex.Message); }
                // нормаль берём из самой грани
                if (face() is IFace2 f && f.GetSurface() is ISurface s && s.IsPlane())
                {
                    // The normal is sampled at an interior point of a planar face; a non-planar
                    // face leaves normal null.
                    var pG = PointInsideFace(f);
                    normal = FaceNormalAt(f, pG);
                }
            }
            catch (Exception ex) { Log("SW: грань размещения отверстия — " + ex.Message); }
            finally { if (accessOn) release(); }

            if (pts != null)
                foreach (var sp2 in pts.OfType<ISketchPoint>())
                {
                    var wp = SketchPointWorld(sp2);
                    // Points within 1e-6 mm of an existing position are skipped, so a point
                    // reported twice yields one position.
                    if (wp != null && !h.Positions.Any(q => q.DistanceTo(wp) < 1e-6))
                    {
                        h.Positions.Add(wp);
                        // The first point whose sketch is known sets PlacementSketchId; that
                        // sketch's normal is used only if the face gave none.
                        if (h.PlacementSketchId == null)
                        {
                            var skFeat = sp2.GetSketch() as IFeature;
                            if (skFeat != null && _sketchByName.TryGetValue(skFeat.Name, out var skNode))
                            {
                                h.PlacementSketchId = skNode.Id;
                                if (normal == null) normal = skNode.Sketch?.Frame?.Normal;
                            }
                        }
                    }
                }
            if (h.PlacementSketchId == null)
            {
                // Otherwise any sketch or 3D sketch sub-feature known in _nodeByName is taken; the
                // loop stops at the first match.
                for (IFeature sub = feat.GetFirstSubFeature() as IFeature; sub != null && h.PlacementSketchId == null; sub = sub.GetNextSubFeature() as IFeature)
                {
                    if (_nodeByName.TryGetValue(sub.Name, out var nd) && (nd.Kind == FeatureKind.Sketch || nd.Kind == FeatureKind.Sketch3D))
                        h.PlacementSketchId = nd.Id;
                }
            }

            // Reached only with no face normal, no sketch normal and no direction already set. +Z
            // is taken as the normal, which the next block negates to −Z.
            if (normal == null && h.Direction == null)
            {
                node.Notes.Add("Не определено направление отверстия (грань не плоская, эскиз 3D) — взято −Z");
                normal = Vec3.UnitZ;
            }
            // With no normal but an existing Direction, that direction is left as it was.
            if (normal != null)
            {
                // резаное отверстие уходит внутрь тела — против внешней нормали
                var d = -normal.Normalized();
                h.Direction = reverse ? -d : d;
            }
            // Direction is never marked certain on this path.
            h.DirectionCertain = false;
            try
            {
                IFeature sk = null;
                // Only the sketch of the first placement point is searched for dimensions.
                foreach (var sp2 in pts != null ? pts.OfType<ISketchPoint>() : (IEnumerable<ISketchPoint>)Array.Empty<ISketchPoint>())
                {
                    sk = sp2.GetSketch() as IFeature;
                    break;
                }
                if (sk != null) ReadPlacementDimensions(sk, h, node);
            }
            catch (Exception ex) { Log("SW: размеры размещения отверстия не прочитаны — " + ex.Message); }
        }

        // Размеры, которыми положения отверстий привязаны к кромкам грани: для каждой
        // точки эскиза размещения собираем размеры, присоединённые к ней и к ребру.
        void ReadPlacementDimensions(IFeature sketchFeat, HoleData h, FeatureNode node)
        {
            // Keyed by index into h.Positions, one entry per dimensioned point.
            var refs = new Dictionary<int, HolePositionRef>();
            var d = sketchFeat.GetFirstDisplayDimension() as IDisplayDimension;
            int guard = 0;
            // The counter caps the walk at 500 dimensions.
            while (d != null && guard++ < 500)
            {
                try
                {
                    var ann = d.GetAnnotation() as IAnnotation;
                    if (ann?.GetAttachedEntities3() is object[] attached && attached.Length > 0)
                    {
                        var sp = attached.OfType<ISketchPoint>().FirstOrDefault();
                        // к точке может быть присоединено ребро, вершина грани и пр. — берём ребро
                        var edge = attached.OfType<IEdge>().FirstOrDefault();
                        if (sp != null && edge != null)
                        {
                            var wp = SketchPointWorld(sp);
                            // Points are matched with a 1e-4 mm tolerance, looser than the 1e-6
                            // used when positions were collected.
                            int idx = wp == null ? -1 : h.Positions.FindIndex(q => q.DistanceTo(wp) < 1e-4);
                            var er = EdgeRefOf(edge);
                            // Only straight edges are used, since the distance below is to a line.
                            if (idx >= 0 && er != null && er.Curve == "line")
                            {
                                var dir = (er.End - er.Start).Normalized();
                                var rel = wp - er.Start;
                                // Perpendicular distance to the edge's infinite line. Example:
                                // edge (0,0,0)–(10,0,0), point (3,4,0) gives rel·dir = 3,
                                // remainder (0,4,0), so dist = 4.
                                double dist = (rel - dir * rel.Dot(dir)).Length;
                                IDimension sdim = d.GetDimension2(0);
                                double? got = null; string dname = null;
                                // The dimension value and name are optional; the geometric
                                // distance is recorded even when they cannot be read.
                                try { if (sdim != null) { got = sdim.SystemValue * MM; dname = sdim.FullName; } } catch { }
                                if (!refs.TryGetValue(idx, out var pr)) refs[idx] = pr = new HolePositionRef { Index = idx };
                                pr.Edges.Add(new HoleEdgeDistance { Edge = er, Distance = dist, DimensionValue = got, DimensionName = dname });
                                Log($"SW: отверстие, точка {idx + 1}: размер {dname} = {got:0.###} от ребра {er.Start}–{er.End}, расстояние по геометрии {dist:0.###}");
                            }
                        }
                    }
                }
                catch (Exception ex) { Log("SW: размер эскиза размещения — " + ex.Message); }
                d = sketchFeat.GetNextDisplayDimension(d) as IDisplayDimension;
            }
            if (refs.Count > 0)
            {
                h.PositionRefs = refs.Values.OrderBy(r => r.Index).ToList();
                // A point counts as fully placed only with at least two edge distances. Points
                // with no matching dimensions get no entry and count as not placed.
                int full = h.PositionRefs.Count(r => r.Edges.Count >= 2);
                if (full < h.Positions.Count)
                    node.Notes.Add($"Размеры от кромок есть у {full} из {h.Positions.Count} точек отверстий — остальные отсчитаются от ближайших рёбер грани");
            }
        }
    }
}
