/*
 * Reads a SolidWorks part's feature tree into a FeatureTree. Read walks the features from
 * FirstFeature onward, drops everything up to the origin node and every ignored or folder type,
 * and turns each remaining feature into a FeatureNode with a sequential id. ReadFeature picks a
 * reader by type name or by the definition object; sketch segments become millimetre 2D entities
 * in the sketch's own frame. With the step oracle on, the rollback bar is stepped past each
 * body-changing feature to record mass properties, and FixCutByVolume uses the volume change to
 * correct the cut flag. Read appends to the instance's tree, maps and id counter, so a second call
 * on the same instance adds to the same tree.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Читает дерево операций (FeatureManager) детали в формат FeatureTree.
    ///
    /// Порядок узлов в коллекции Features = порядок дерева. Всё до исходной точки и служебные узлы пропускаются.
    /// При включённом пошаговом оракуле откат ставится перед первой операцией, а после каждой операции,
    /// меняющей тело, снимаются МЦХ; по изменению объёма уточняется признак выреза.
    /// </summary>
    internal sealed partial class SwTreeReader
    {
        /// <summary>
        /// Example: an API length of 0.025 becomes 25 in the tree.
        /// </summary>
        private const double MM = 1000.0;      // метры API → миллиметры нашего формата
        /// <summary>
        /// Example: Math.PI / 2 times DEG gives 90.
        /// </summary>
        private const double DEG = 180.0 / Math.PI;

        private readonly ISldWorks _app;
        private readonly IModelDoc2 _doc;
        private readonly SwReadOptions _opt;
        private readonly IMathUtility _math;
        private readonly FeatureTree _tree = new FeatureTree();
        /// <summary>
        /// Filled by ReadFeature for each unsuppressed sketch, keyed case-insensitively; a repeated
        /// name keeps the last node.
        /// </summary>
        private readonly Dictionary<string, FeatureNode> _sketchByName = new Dictionary<string, FeatureNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 1, so ids run f1, f2, … in tree order, counting suppressed and failed nodes
        /// too.
        /// </summary>
        private int _nextId = 1;

        /// <summary>
        /// Gets every node, suppressed or failed, before its reader runs; a repeated name keeps the
        /// last node.
        /// </summary>
        private readonly Dictionary<string, FeatureNode> _nodeByName = new Dictionary<string, FeatureNode>(StringComparer.OrdinalIgnoreCase);

        public SwTreeReader(ISldWorks app, IModelDoc2 doc, SwReadOptions opt)
        {
            _app = app;
            _doc = doc;
            _opt = opt;
            // The math utility is fetched once here and kept for the reader's lifetime.
            _math = (IMathUtility)app.GetMathUtility();
        }

        /// <summary>
        /// Does nothing when the options carry no Log delegate.
        /// </summary>
        private void Log(string message) => _opt.Log?.Invoke(message);

        public FeatureTree Read()
        {
            // Non-part documents are rejected before the tree is touched.
            if (_doc.GetType() != (int)swDocumentTypes_e.swDocPART)
                throw new InvalidOperationException("Конвертация пока умеет только детали (активный документ — не деталь)");

            _tree.SourceCad = "SolidWorks";
            // Version and configuration reads swallow failures, leaving those fields unset rather
            // than aborting the read.
            try { _tree.SourceCadVersion = _app.RevisionNumber(); } catch { }
            _tree.SourceFile = _doc.GetPathName();
            try { _tree.SourceConfiguration = _doc.ConfigurationManager.ActiveConfiguration?.Name; } catch { }
            _tree.ExportedAt = DateTime.Now;

            // Всё, что до исходной точки, и служебные узлы пропускаем.
            List<IFeature> all = CollectFeatures();
            // FindIndex gives -1 when there is no origin node, and then the whole list is kept.
            // Example: origin at index 12 of 40 gives GetRange(13, 27).
            int originIndex = all.FindIndex(f => SafeTypeName(f) == "OriginProfileFeature");
            // The ignore filter runs after the origin cut, so ignored types are dropped from the
            // remaining part only.
            List<IFeature> raw = (originIndex >= 0 ? all.GetRange(originIndex + 1, all.Count - originIndex - 1) : all)
                .FindAll(f => !IsIgnored(SafeTypeName(f)));
            Log($"SW: дерево — {all.Count} узлов, после исходной точки {raw.Count}");

            // rolledBack says whether step masses can be taken; massBefore is the last known step
            // volume; hadBody says whether an earlier feature could have made a body.
            bool rolledBack = false;
            double massBefore = 0.0;
            bool hadBody = false;

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The oracle is tried only when enabled and something is left to read.
                if (_opt.StepOracle && raw.Count > 0)
                {
                    // Tries to place the bar before each feature in turn until one succeeds.
                    // Example: failures before raw[0] and raw[1], success before raw[2], so the
                    // note names raw[2] and the count 2.
                    for (int i = 0; i < raw.Count && !rolledBack; i++)
                    {
                        rolledBack = Rollback(swMoveRollbackBarTo_e.swMoveRollbackBarToBeforeFeature, raw[i].Name);
                        if (rolledBack && i > 0)
                            _tree.Notes.Add($"Откат удалось поставить только перед «{raw[i].Name}» — у первых {i} узлов МЦХ шага нет");
                    }
                    if (!rolledBack)
                        _tree.Notes.Add("Откат не удался ни перед одной операцией — пошаговый оракул отключён, ссылки читаются в конечном состоянии");
                }

                foreach (IFeature f in raw)
                {
                    string type = SafeTypeName(f);
                    var node = new FeatureNode
                    {
                        Id = "f" + (_nextId++),
                        Name = f.Name,
                        SourceType = type,
                        Suppressed = SafeSuppressed(f)
                    };
                    // Registered before reading, so even a feature whose reader throws can be
                    // found by name.
                    _nodeByName[f.Name] = node;
                    try
                    {
                        // Suppressed features get only a kind from the type name; no geometry is
                        // read for them.
                        if (!node.Suppressed) ReadFeature(f, type, node);
                        else node.Kind = KindOf(type);
                    }
                    catch (Exception ex)
                    {
                        // Any reader exception turns the node into Unsupported with a note, and
                        // the loop goes on to the next feature.
                        node.Kind = FeatureKind.Unsupported;
                        node.Notes.Add($"Ошибка чтения: {ex.GetType().Name}: {ex.Message}");
                        Log($"SW: '{node.Name}' ({type}) — ошибка чтения: {ex}");
                    }

                    // Unsupported counts as body-changing in ChangesBody, so features the reader
                    // cannot parse still get a step mass.
                    if (rolledBack && !node.Suppressed && ChangesBody(node.Kind))
                    {
                        // Moving the bar to just after this feature makes TakeMass see the body as
                        // of this step.
                        if (Rollback(swMoveRollbackBarTo_e.swMoveRollbackBarToAfterFeature, f.Name))
                            node.MassAfter = TakeMass(_doc, false, Log);
                        else
                            node.Notes.Add("Откат после операции не удался — МЦХ шага не сняты");
                    }

                    // Only nodes holding extrude, revolve or loft data count here; isFirstBody is
                    // true only if no earlier unsuppressed body-changing feature was seen.
                    bool makesBody = node.Extrude != null || node.Revolve != null || node.Loft != null;
                    FixCutByVolume(node, massBefore, makesBody && !hadBody);
                    if (!node.Suppressed && ChangesBody(node.Kind)) hadBody = true; // тело может дать и операция, которую перенос не читает
                    // massBefore changes only when this step got a mass, so a step without one
                    // leaves the next comparison against the last known volume.
                    if (node.MassAfter != null) massBefore = node.MassAfter.Volume;

                    _tree.Features.Add(node);
                    Log($"SW: {node} {(node.MassAfter == null ? "" : node.MassAfter.ToString())}");
                }
            }
            finally
            {
                // The finally block returns the bar to the end even after an exception, so the
                // model is left with all features rolled forward.
                if (rolledBack) Rollback(swMoveRollbackBarTo_e.swMoveRollbackBarToEnd, "");
            }
            // The final mass is taken only after the bar is back at the end.
            _tree.FinalMass = TakeMass(_doc, true, Log);
            Log($"SW: прочитано за {sw.Elapsed.TotalSeconds:0.0} с, итог {_tree.FinalMass}");
            return _tree;
        }

        /// <summary>
        /// decided stays null when nothing can be concluded. Without a step mass, or with no
        /// earlier volume, only a first body forces a boss. Example: before 1000, eps 0.001; after
        /// 900 gives a cut, after 1100 a boss, after 1000.0005 no change.
        /// </summary>
        private static void FixCutByVolume(FeatureNode node, double before, bool isFirstBody)
        {
            bool? decided = null;
            if (node.MassAfter == null)
            {
                if (isFirstBody) decided = false;
            }
            else if (before <= 0)
            {
                if (isFirstBody) decided = false;
            }
            else
            {
                double after = node.MassAfter.Volume;
                // The tolerance is a millionth of the earlier volume, never below 1e-6. Example:
                // before 1000 gives 0.001, before 0.5 gives 1e-6.
                double eps = Math.Max(1e-6 * before, 1e-6);
                if (after > before + eps) decided = false;
                else if (after < before - eps) decided = true;
            }
            if (decided == null) return;

            if (node.Extrude != null && node.Extrude.Cut != decided.Value)
            {
                node.Notes.Add(node.MassAfter == null
                    ? "Признак выреза исправлен: первая операция, создающая тело, вырезом быть не может (API сказал «вырез»)"
                    : "Признак выреза исправлен по объёму: API сказал «" + (node.Extrude.Cut ? "вырез" : "бобышка") + "», объём " + (decided.Value ? "уменьшился" : "вырос"));
                node.Extrude.Cut = decided.Value;
                // Flipping the cut flag also reverses the direction vector, and the direction
                // counts as certain only when the result is a boss.
                if (node.Extrude.Direction != null) node.Extrude.Direction = -node.Extrude.Direction;
                node.Extrude.DirectionCertain = !decided.Value;
            }
            if (node.Revolve != null && node.Revolve.Cut != decided.Value)
            {
                node.Notes.Add("Признак выреза вращением исправлен по объёму");
                node.Revolve.Cut = decided.Value;
            }
            if (node.Loft != null && node.Loft.Cut != decided.Value)
            {
                node.Notes.Add("Признак выреза по сечениям исправлен по объёму");
                node.Loft.Cut = decided.Value;
            }
        }

        // --- типы операций ---------------------------------------------------------------

        private static bool IsIgnored(string type)
        {
            // A type is ignored if it is in IgnoredTypes or ends with "Folder", compared
            // case-insensitively.
            return IgnoredTypes.Contains(type) || type.EndsWith("Folder", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Операция может изменить тело — для неё отдельный откат и снятие МЦХ.</summary>
        private static bool ChangesBody(FeatureKind kind)
        {
            // Only sketches, 3D sketches and reference planes and axes count as not changing the
            // body; Unsupported, Fillet and every other kind count as changing it.
            switch (kind)
            {
                case FeatureKind.Sketch:
                case FeatureKind.RefPlane:
                case FeatureKind.RefAxis:
                case FeatureKind.Sketch3D:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Used for suppressed nodes, which are not read; any type name not listed maps to
        /// Unsupported.
        /// </summary>
        private static FeatureKind KindOf(string type)
        {
            switch (type)
            {
                case "ProfileFeature":    return FeatureKind.Sketch;
                case "RefPlane":          return FeatureKind.RefPlane;
                case "RefAxis":           return FeatureKind.RefAxis;
                case "Fillet":            return FeatureKind.Fillet;
                case "Chamfer":           return FeatureKind.Chamfer;
                case "3DProfileFeature":  return FeatureKind.Sketch3D;
                case "BlendCut":
                case "Blend":             return FeatureKind.Loft;
                case "HoleWzd":
                case "HoleSimple":        return FeatureKind.Hole;
                case "LPattern":          return FeatureKind.LinearPattern;
                case "CirPattern":        return FeatureKind.CircularPattern;
                case "MirrorPattern":
                case "MirrorSolid":       return FeatureKind.Mirror;
                default:                  return FeatureKind.Unsupported;
            }
        }

        private List<IFeature> CollectFeatures()
        {
            var list = new List<IFeature>();
            var f = _doc.FirstFeature() as IFeature;
            // Follows GetNextFeature until null, so the list keeps the tree's order.
            while (f != null) { list.Add(f); f = f.GetNextFeature() as IFeature; }
            return list;
        }

        /// <summary>
        /// Never throws: a false return or an exception from EditRollback both give false and are
        /// logged.
        /// </summary>
        private bool Rollback(swMoveRollbackBarTo_e where, string featureName)
        {
            try
            {
                bool ok = _doc.FeatureManager.EditRollback((int)where, featureName);
                if (!ok) Log($"SW: EditRollback({where}, '{featureName}') вернул false");
                return ok;
            }
            catch (Exception ex)
            {
                Log($"SW: EditRollback({where}, '{featureName}') — {ex.Message}");
                return false;
            }
        }

        private void ReadFeature(IFeature feat, string type, FeatureNode node)
        {
            object def = null;
            // If GetDefinition fails, def stays null and only the branches that test the type name
            // can match.
            try { def = feat.GetDefinition(); } catch { }

            // Sketches are matched by type name before any definition check.
            if (type == "ProfileFeature")
            {
                node.Kind = FeatureKind.Sketch;
                node.Sketch = ReadSketch(feat, node);
                _sketchByName[feat.Name] = node;
                return;
            }

            // Loft, hole, pattern and mirror readers go first; a true return means the node is
            // already filled.
            if (TryReadLoftHolePatternMirror(feat, type, def, node)) return;

            if (def is IExtrudeFeatureData2 extrude)
            {
                node.Kind = FeatureKind.Extrude;
                node.Extrude = ReadExtrude(feat, extrude, node);
                return;
            }

            if (def is IRevolveFeatureData2 rev)
            {
                node.Kind = FeatureKind.Revolve;
                node.Revolve = ReadRevolve(feat, rev, node);
                return;
            }

            if (def is ISimpleFilletFeatureData2 fillet)
            {
                node.Kind = FeatureKind.Fillet;
                node.Fillet = ReadFillet(fillet, node);
                return;
            }

            if (def is IChamferFeatureData2 chamfer)
            {
                node.Kind = FeatureKind.Chamfer;
                node.Chamfer = ReadChamfer(chamfer, node);
                return;
            }

            if (type == "RefPlane")
            {
                node.Kind = FeatureKind.RefPlane;
                var plane = feat.GetSpecificFeature2() as IRefPlane;
                // With no IRefPlane or no frame, the node keeps the RefPlane kind but carries no
                // plane data.
                Frame3 planeFrame = plane != null ? FrameOf(plane.Transform) : null;
                if (planeFrame != null)
                    node.RefPlane = new RefPlaneData { Frame = planeFrame };
                return;
            }

            if (type == "RefAxis")
            {
                node.Kind = FeatureKind.RefAxis;
                // As with planes, a line that cannot be read leaves the kind set and RefAxis
                // empty.
                if (TryReadLine(feat, node, out Vec3 p, out Vec3 d))
                    node.RefAxis = new RefAxisData { Point = p, Direction = d };
                return;
            }

            // Reached when no branch matched, including a null definition on a type other than a
            // plane or axis.
            node.Kind = FeatureKind.Unsupported;
            node.Notes.Add($"Тип операции «{type}» перенос пока не поддерживает");
        }

        // --- эскиз -----------------------------------------------------------

        private SketchData ReadSketch(IFeature feat, FeatureNode node)
        {
            // The cast throws for a non-sketch object, and Read turns that exception into an
            // Unsupported node.
            var sketch = (ISketch)feat.GetSpecificFeature2();

            MathTransform modelToSketch = sketch.ModelToSketchTransform;
            // Inverting the model-to-sketch transform gives the sketch frame in model space.
            Frame3 frame = FrameOf((MathTransform)modelToSketch.Inverse());
            if (frame == null) throw new InvalidOperationException("Не удалось получить систему координат эскиза");

            var data = new SketchData { Frame = frame, Support = ReadSupport(sketch, frame) };

            // A null segment array leaves the sketch with a frame and support but no entities.
            object[] segments = sketch.GetSketchSegments() as object[];
            if (segments != null)
            {
                foreach (object o in segments)
                {
                    var seg = o as ISketchSegment;
                    if (seg == null) continue;
                    // ReadSegment returns null for text, which is then left out of the entity
                    // list.
                    SketchEntity entity = ReadSegment(seg, frame, node);
                    if (entity != null)
                    {
                        data.Entities.Add(entity);
                        // Only non-construction entities of type Other get a note.
                        if (entity.Type == SketchEntityType.Other && !entity.Construction)
                            node.Notes.Add($"Сущность {entity.Id} ({entity.Type}) перенос пока не поддерживает");
                    }
                }
            }
            return data;
        }

        private SketchSupport ReadSupport(ISketch sketch, Frame3 frame)
        {
            var support = new SketchSupport { Kind = SupportKind.Unknown };

            int refType = 0;
            object refObj = null;
            // If GetReferenceEntity throws, refType stays 0 and the support can only become
            // StandardPlane or stay Unknown.
            try { refObj = sketch.GetReferenceEntity(ref refType); } catch { }

            // The reference name is kept even when the kind later stays Unknown.
            if (refObj is IFeature rf) support.Name = rf.Name;

            // The standard-plane test wins over the reference type, whatever entity the sketch is
            // attached to.
            if (IsStandardPlane(frame)) { support.Kind = SupportKind.StandardPlane; return support; }

            // A reference of type 2 that is a face gives face support, with a point inside the
            // face and the sketch normal.
            if (refType == 2 && refObj is IFace2 face)
            {
                support.Kind = SupportKind.Face;
                support.FacePoint = PointInsideFace(face);
                support.FaceNormal = frame.Normal;
                return support;
            }

            // Type 4 is recorded as RefPlane without further data; any other type stays Unknown.
            if (refType == 4) support.Kind = SupportKind.RefPlane;

            return support;
        }

        /// <summary>
        /// Example: normal along Z with offset 0 is standard; the same normal with offset 0.5 is
        /// not.
        /// </summary>
        internal static bool IsStandardPlane(Frame3 frame)
        {
            return (frame.Normal.IsParallelTo(Vec3.UnitX, 1e-6) || frame.Normal.IsParallelTo(Vec3.UnitY, 1e-6) || frame.Normal.IsParallelTo(Vec3.UnitZ, 1e-6))
                && Math.Abs(frame.OffsetFromWorldOrigin) < 1e-6;
        }

        private SketchEntity ReadSegment(ISketchSegment seg, Frame3 frame, FeatureNode node)
        {
            // Id and construction flag are set before the type is checked, so every entity kind
            // carries them.
            var entity = new SketchEntity { Id = SegmentId(seg), Construction = seg.ConstructionGeometry };
            int type = seg.GetType();

            if (type == (int)swSketchSegments_e.swSketchLINE)
            {
                var ln = (ISketchLine)seg;
                entity.Type = SketchEntityType.Line;
                entity.Start = P2(ln.GetStartPoint2());
                entity.End = P2(ln.GetEndPoint2());
                return entity;
            }
            if (type == (int)swSketchSegments_e.swSketchARC)
            {
                var arc = (ISketchArc)seg;
                entity.Center = P2(arc.GetCenterPoint2());
                entity.Radius = arc.GetRadius() * MM;
                // A full circle keeps only centre and radius; start, end and mid stay unset.
                if (arc.IsCircle() == 1)
                {
                    entity.Type = SketchEntityType.Circle;
                    return entity;
                }
                entity.Type = SketchEntityType.Arc;
                entity.Start = P2(arc.GetStartPoint2());
                entity.End = P2(arc.GetEndPoint2());
                // A rotation direction of zero or more is taken as counter-clockwise.
                entity.CounterClockwise = arc.GetRotationDir() >= 0;
                entity.Mid = ArcMid(entity.Center, entity.Start, entity.End, entity.Radius, entity.CounterClockwise);
                try
                {
                    var normal = arc.GetNormalVector() as double[];
                    // A negative third normal component only adds a note; the geometry is left as
                    // read.
                    if (normal != null && normal.Length >= 3 && normal[2] < 0)
                        entity.Note = "нормаль дуги против нормали эскиза";
                }
                catch { }
                return entity;
            }
            if (type == (int)swSketchSegments_e.swSketchELLIPSE)
            {
                var ell = (ISketchEllipse)seg;
                ReadEllipse(ell, entity);
                return entity;
            }
            // Splines and parabolas both go through ReadSpline.
            if (type == (int)swSketchSegments_e.swSketchSPLINE || type == (int)swSketchSegments_e.swSketchPARABOLA)
            {
                ReadSpline(seg, frame, entity, node);
                return entity;
            }
            // Text segments are dropped entirely.
            if (type == (int)swSketchSegments_e.swSketchTEXT) return null;

            // Any other segment is kept as Other, with its numeric type in the note.
            entity.Type = SketchEntityType.Other;
            entity.Note = $"тип сегмента {type}";
            return entity;
        }

        /// <summary>
        /// Gives "s{type}_{id0}_{id1}" from the segment id; if that fails, a random six-character
        /// suffix is used, so such ids differ between reads.
        /// </summary>
        private static string SegmentId(ISketchSegment seg)
        {
            try
            {
                var id = seg.GetID() as int[];
                if (id != null && id.Length >= 2) return $"s{seg.GetType()}_{id[0]}_{id[1]}";
            }
            catch { }
            return "s?" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        private static Vec2 P2(object sketchPoint)
        {
            var p = (ISketchPoint)sketchPoint;
            // Sketch point coordinates are scaled from metres to millimetres.
            return new Vec2(p.X * MM, p.Y * MM);
        }

        /// <summary>
        /// Example: centre (0,0), start (10,0), end (0,10), r 10. Counter-clockwise gives a sweep
        /// of π/2 and a mid at π/4, about (7.07, 7.07). Clockwise gives a sweep of -π/2, raised to
        /// 3π/2, and a mid at -3π/4, about (-7.07, -7.07).
        /// </summary>
        internal static Vec2 ArcMid(Vec2 c, Vec2 s, Vec2 e, double r, bool ccw)
        {
            double startAngle = Math.Atan2(s.Y - c.Y, s.X - c.X);
            double endAngle = Math.Atan2(e.Y - c.Y, e.X - c.X);
            double sweep = ccw ? endAngle - startAngle : startAngle - endAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            double midAngle = ccw ? startAngle + sweep / 2 : startAngle - sweep / 2;
            return new Vec2(c.X + r * Math.Cos(midAngle), c.Y + r * Math.Sin(midAngle));
        }
    }
}
