/*
 * Reads the SolidWorks definitions of extrude/cut, revolve and constant-radius fillet features
 * into intermediate data objects (ExtrudeData, RevolveData, FilletData) and records every
 * unsupported option or failed read as a note on the feature's node. ReadExtrude and ReadRevolve
 * first find the profile sketch through ProfileSketchOf, then read thin-wall settings and selected
 * contours. ReadExtrude passes the sketch frame to ReadEnd, which turns each end condition into an
 * EndSpec with a measured depth where it can. ReadRevolve hands the axis object to ReadAxis. Every
 * geometry query on a definition sits between AccessSelections and ReleaseSelectionAccess, and the
 * release runs only if access was actually obtained.
 */
using System;
using swconst = SolidWorks.Interop.swconst;
using sw = SolidWorks.Interop.sldworks;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Чтение дерева построения SolidWorks в модель-посредник. Это первый слой ПОНИМАНИЯ: операции и
    /// их параметры — не вслепую скопированные ссылки, а данные. Каждый сбой чтения операции или
    /// параметра уходит в заметку на узле.
    /// </summary>
    internal sealed partial class SwTreeReader
    {
        // ---------------------------------------------------------- Вытягивание / вырез

        private ExtrudeData ReadExtrude(sw.IFeature feat, sw.IExtrudeFeatureData2 def, FeatureNode node)
        {
            // A null result means no profile sketch was found. The sketch id then stays null, and
            // later steps fall back to defaults such as Vec3.UnitZ for the normal.
            FeatureNode sketchNode = ProfileSketchOf(feat);

            var data = new ExtrudeData
            {
                SketchId = sketchNode?.Id,
                Cut = !def.IsBossFeature(),
                Thin = def.IsThinFeature(),
                SelectedContours = def.GetContoursCount() > 0,
            };

            // A missing sketch is only noted and does not stop the read, so the caller still gets
            // a partly filled ExtrudeData.
            if (sketchNode == null) node.Notes.Add("Не найден эскиз-профиль операции");

            if (data.Thin)
            {
                // Both wall thicknesses are passed (first direction, then second), and ReadThin
                // decides which ones apply for the wall type.
                data.ThinWall = ReadThin(def.ThinWallType, def.GetWallThickness(true),
                    def.GetWallThickness(false), node);
            }

            if (data.Thin)
            {
                // If CapEnds cannot be read, the exception is swallowed and CapEnds keeps its
                // default, so no cap-ends note is added below.
                try { data.ThinWall.CapEnds = def.CapEnds; } catch { }
            }
            if (data.ThinWall != null && data.ThinWall.CapEnds)
            {
                node.Notes.Add("Тонкостенный элемент с закрытыми торцами — торцы пока не переносятся");
            }

            if (data.SelectedContours)
            {
                // The contour reader gets lambdas and the release delegate, not values, so
                // ReadContours controls when selection access is taken and released around reading
                // def.Contours.
                data.Contours = ReadContours(() => def.Contours, () => def.AccessSelections(_doc, null),
                    def.ReleaseSelectionAccess, sketchNode, node);
            }

            // The && short-circuits, so FlipSideToCut is queried only for cuts. For a boss it
            // stays false and no note is added.
            data.FlipSideToCut = data.Cut && def.FlipSideToCut;
            if (data.FlipSideToCut)
            {
                node.Notes.Add("Вырез с переворотом стороны материала (FlipSideToCut) — перенос пока не поддерживает");
            }

            // Any start condition other than the sketch plane is only noted. The depth and
            // direction below are still computed as if the extrusion started at the sketch plane.
            if (def.FromType != (int)swconst.swStartConditions_e.swStartSketchPlane)
            {
                node.Notes.Add($"Начало не от плоскости эскиза (FromType={def.FromType}) — перенос пока не поддерживает");
            }

            // Направление: бобышка идёт по нормали эскиза, вырез — против неё; ReverseDirection
            // разворачивает выбранное направление. Для выреза направление считается неуверенным.
            Vec3 normal = sketchNode?.Sketch?.Frame?.Normal ?? Vec3.UnitZ;
            bool reverse = def.ReverseDirection;
            // Example: with a sketch normal of (0,0,1), a cut gets baseDir (0,0,-1), and
            // ReverseDirection = true flips that back to (0,0,1).
            Vec3 baseDir = data.Cut ? -normal : normal;
            data.Direction = reverse ? -baseDir : baseDir;
            // Only bosses are marked certain, so consumers can treat a cut's direction as a guess
            // to be checked.
            data.DirectionCertain = !data.Cut;

            // Граничные условия: Side1 — первое направление, Side2 — второе.
            int endCond = def.GetEndCondition(true);
            Frame3 frame = sketchNode?.Sketch?.Frame;
            // The sketch frame is passed on so that ReadEnd can turn reference faces and vertices
            // into depths measured from the sketch plane.
            data.Side1 = ReadEnd(def, true, endCond, node, frame);
            // Средняя плоскость: вся глубина задаётся первой стороной, вторая сторона не читается.
            if (endCond == (int)swconst.swEndConditions_e.swEndCondMidPlane)
            {
                data.MidPlane = true;
                // Forces Side1's type to MidPlane in this branch, together with the MidPlane flag
                // on the whole extrusion.
                data.Side1.Type = EndKind.MidPlane;
            }

            // Side2 is read only for true two-direction extrusions. Otherwise it is left
            // unassigned here.
            if (def.BothDirections && !data.MidPlane)
                data.Side2 = ReadEnd(def, false, def.GetEndCondition(false), node, frame);

            return data;
        }

        private EndSpec ReadEnd(sw.IExtrudeFeatureData2 def, bool forward, int endCondition,
                                FeatureNode node, Frame3 sketchFrame)
        {
            // The depth is always read and scaled by MM, even for conditions that ignore it. For
            // OffsetFromSurface it is reused below as the offset.
            var spec = new EndSpec { Depth = def.GetDepth(forward) * MM };

            // The draft angle and its side are read only when draft is on for this direction.
            // Otherwise they keep their defaults.
            if (def.GetDraftWhileExtruding(forward))
            {
                spec.DraftAngle = def.GetDraftAngle(forward) * DEG;
                spec.DraftOutward = def.GetDraftOutward(forward);
            }

            switch ((swconst.swEndConditions_e)endCondition)
            {
                case swconst.swEndConditions_e.swEndCondBlind: spec.Type = EndKind.Blind; break;
                // Through All and Through All Both map to a single kind, as do Through Next and Up
                // To Next. Any unlisted condition becomes Unknown and is noted at the end.
                case swconst.swEndConditions_e.swEndCondThroughAll:
                case swconst.swEndConditions_e.swEndCondThroughAllBoth: spec.Type = EndKind.ThroughAll; break;
                case swconst.swEndConditions_e.swEndCondThroughNext:
                case swconst.swEndConditions_e.swEndCondUpToNext: spec.Type = EndKind.UpToNext; break;
                case swconst.swEndConditions_e.swEndCondMidPlane: spec.Type = EndKind.MidPlane; break;
                case swconst.swEndConditions_e.swEndCondUpToVertex: spec.Type = EndKind.UpToVertex; break;
                case swconst.swEndConditions_e.swEndCondUpToSurface: spec.Type = EndKind.UpToSurface; break;
                case swconst.swEndConditions_e.swEndCondOffsetFromSurface: spec.Type = EndKind.OffsetFromSurface; break;
                case swconst.swEndConditions_e.swEndCondUpToBody: spec.Type = EndKind.UpToBody; break;
                default: spec.Type = EndKind.Unknown; break;
            }

            // «До поверхности» и «На расстоянии от поверхности»: расстояние от плоскости эскиза до
            // грани-ограничителя вычисляется, если грань параллельна эскизу.
            if (spec.Type == EndKind.UpToSurface || spec.Type == EndKind.OffsetFromSurface)
            {
                // The locked flag makes sure the release in finally happens only after
                // AccessSelections returned true.
                bool locked = false;
                try
                {
                    locked = def.AccessSelections(_doc, null);
                    if (def.GetFace(forward) is sw.IFace2 face)
                    {
                        // The reference face is reduced to one interior point and the face normal
                        // at that point. This can only be compared with the sketch plane when the
                        // face is planar.
                        spec.RefPoint = PointInsideFace(face);
                        spec.RefNormal = FaceNormalAt(face, spec.RefPoint);
                    }
                }
                catch (Exception e)
                {
                    node.Notes.Add($"Грань-ограничитель не прочитана: {e.Message}");
                }
                finally
                {
                    if (locked) def.ReleaseSelectionAccess();
                }

                // Projects onto the sketch normal. Example: origin (0,0,0), normal (0,0,1), face
                // point (5,3,20) gives SurfaceDistance 20. A non-parallel face leaves
                // SurfaceDistance null.
                if (spec.RefPoint != null && spec.RefNormal != null && sketchFrame != null &&
                    spec.RefNormal.IsParallelTo(sketchFrame.Normal, 1e-6))
                {
                    spec.SurfaceDistance =
                        Math.Abs((spec.RefPoint - sketchFrame.Origin).Dot(sketchFrame.Normal));
                }

                if (spec.Type == EndKind.OffsetFromSurface)
                {
                    // For this condition the depth field holds the offset from the face, so it is
                    // copied into Offset.
                    spec.Offset = spec.Depth;
                    // A failed read leaves ReverseOffset at its default, and the offset is then
                    // subtracted.
                    try { spec.ReverseOffset = def.GetReverseOffset(forward); } catch { }
                    if (spec.SurfaceDistance.HasValue)
                    {
                        // Example: a distance of 20 and an offset of 5 give a depth of 15, or 25
                        // when ReverseOffset is set.
                        spec.MeasuredDepth = spec.SurfaceDistance.Value +
                            (spec.ReverseOffset ? spec.Offset : -spec.Offset);
                    }
                    else
                        node.Notes.Add("«На расстоянии от поверхности»: грань не плоская или не параллельна " +
                            "эскизу — глубину не вычислить");
                }
                else if (spec.SurfaceDistance.HasValue)
                    spec.MeasuredDepth = spec.SurfaceDistance;
            }

            // «До вершины»: вершина брепового тела — IVertex, у созданной на эскизе точки — ISketchPoint.
            if (spec.Type == EndKind.UpToVertex)
            {
                bool locked = false;
                try
                {
                    locked = def.AccessSelections(_doc, null);
                    // GetVertex returns an untyped object. The two forms give their point in
                    // different ways, and any other form leaves p null and gets a note.
                    object v = def.GetVertex(forward);
                    Vec3 p = null;
                    if (v is sw.IVertex vertex)
                        p = Vec3.FromArray(vertex.GetPoint() as double[], MM);
                    else if (v is sw.ISketchPoint sp)
                        p = SketchPointWorld(sp);

                    if (p != null)
                    {
                        spec.RefPoint = p;
                        // Unlike the face case, no parallelism test is needed: the absolute
                        // projection of the point onto the sketch normal is the depth.
                        if (sketchFrame != null)
                            spec.MeasuredDepth = Math.Abs((p - sketchFrame.Origin).Dot(sketchFrame.Normal));
                    }
                    else
                        node.Notes.Add($"Вершина-ограничитель не прочитана ({v?.GetType().Name ?? "null"})");
                }
                catch (Exception e)
                {
                    node.Notes.Add($"Вершина-ограничитель не прочитана: {e.Message}");
                }
                finally
                {
                    if (locked) def.ReleaseSelectionAccess();
                }
            }

            // Unsupported kinds get a note, but the spec is still returned with whatever depth and
            // draft were read.
            if (spec.Type == EndKind.UpToBody || spec.Type == EndKind.Unknown)
                node.Notes.Add($"Условие «{spec.Type}» перенос пока не поддерживает");

            return spec;
        }

        /// <summary>
        /// Эскиз, основание операции — ProfileFeature в дереве под нею. На имя ориентироваться нельзя:
        /// у «Бобышка-Вытянуть1» основание «Эскиз9», а операция не факт, что так называется всегда.
        /// </summary>
        private FeatureNode ProfileSketchOf(sw.IFeature feat)
        {
            // Walks the sub-features in tree order until GetNextSubFeature returns something that
            // is not an IFeature, such as null.
            for (object sub = feat.GetFirstSubFeature(); sub is sw.IFeature child;
                 sub = child.GetNextSubFeature())
            {
                // Returns the first ProfileFeature child whose name is a key in _sketchByName. A
                // profile that is not in that map is skipped, so null is possible even when a
                // sketch exists.
                if (SafeTypeName(child) == "ProfileFeature" &&
                    _sketchByName.TryGetValue(child.Name, out FeatureNode sk))
                    return sk;
            }
            return null;
        }

        // ---------------------------------------------------------- Вращение

        private RevolveData ReadRevolve(sw.IFeature feat, sw.IRevolveFeatureData2 def, FeatureNode node)
        {
            FeatureNode sketchNode = ProfileSketchOf(feat);

            var data = new RevolveData
            {
                SketchId = sketchNode?.Id,
                Cut = !def.IsBossFeature(),
                Thin = def.IsThinFeature(),
                SelectedContours = def.GetContoursCount() > 0,
                RevolveType = def.Type,
                Angle1 = def.GetRevolutionAngle(true) * DEG,
                Angle2 = def.GetRevolutionAngle(false) * DEG,
                Reverse = def.ReverseDirection,
            };

            if (sketchNode == null) node.Notes.Add("Не найден эскиз-профиль операции");

            if (data.Thin)
            {
                data.ThinWall = ReadThin(def.ThinWallType, def.GetWallThickness(true),
                    def.GetWallThickness(false), node);
            }
            if (data.SelectedContours)
            {
                data.Contours = ReadContours(() => def.Contours, () => def.AccessSelections(_doc, null),
                    def.ReleaseSelectionAccess, sketchNode, node);
            }

            // Reading the axis requires selection access. Any exception from the access or from
            // ReadAxis becomes a note instead of aborting the revolve read.
            bool locked = false;
            try
            {
                locked = def.AccessSelections(_doc, null);
                ReadAxis(def.Axis, sketchNode, data, node);
            }
            catch (Exception e)
            {
                node.Notes.Add($"Ось вращения не прочитана: {e.Message}");
            }
            finally
            {
                if (locked) def.ReleaseSelectionAccess();
            }

            return data;
        }

        private void ReadAxis(object axis, FeatureNode sketchNode, RevolveData data, FeatureNode node)
        {
            // Осевая линия эскиза: запоминается id сегмента, точки переводятся в мировые координаты
            // по плоскости того эскиза, которому сегмент принадлежит.
            if (axis is sw.ISketchLine line && sketchNode?.Sketch != null)
            {
                // The id of the chosen segment is stored along with its geometry, so the axis can
                // later be matched to the same sketch entity.
                sw.ISketchSegment segment = (sw.ISketchSegment)line;
                data.AxisEntityId = SegmentId(segment);
                Vec2 p1 = P2(line.GetStartPoint2());
                Vec2 p2 = P2(line.GetEndPoint2());
                sw.IFeature sk = segment.GetSketch() as sw.IFeature;
                Frame3 frame = sketchNode.Sketch.Frame;
                // The axis line may belong to a sketch other than the profile. The owning sketch's
                // frame is used when it is known, and otherwise the profile's frame is used.
                if (sk != null && _sketchByName.TryGetValue(sk.Name, out FeatureNode source) &&
                    source.Sketch != null)
                {
                    frame = source.Sketch.Frame;
                }
                data.AxisPoint = frame.ToWorld(p1);
                // The axis direction runs from the start point to the end point of the line. A
                // zero-length line would have no defined direction.
                data.AxisDirection = (frame.ToWorld(p2) - data.AxisPoint).Normalized();
                return;
            }

            if (axis is sw.IEdge edge)
            {
                EdgeRef er = EdgeRefOf(edge);
                // An edge that is not a line, or whose EdgeRef is null, does not return here. It
                // falls through to the reference-axis check and then the note.
                if (er != null && er.Curve == "line")
                {
                    data.AxisPoint = er.Start;
                    data.AxisDirection = (er.End - er.Start).Normalized();
                    return;
                }
            }

            // Справочная ось — IRefAxis, параметры — две точки оси [x1, y1, z1, x2, y2, z2] в метрах.
            sw.IRefAxis refAxis = axis as sw.IRefAxis ?? (axis as sw.IFeature)?.GetSpecificFeature2() as sw.IRefAxis;
            if (refAxis != null)
            {
                // Fewer than six parameters leave the axis unset and fall through to the note.
                if (refAxis.GetRefAxisParams() is double[] p && p.Length >= 6)
                {
                    data.AxisPoint = new Vec3(p[0] * MM, p[1] * MM, p[2] * MM);
                    data.AxisDirection = (new Vec3(p[3] * MM, p[4] * MM, p[5] * MM) - data.AxisPoint).Normalized();
                    return;
                }
            }

            node.Notes.Add($"Ось вращения неизвестного вида ({axis?.GetType().Name ?? "null"})");
        }

        // ---------------------------------------------------------- Скругление

        private FilletData ReadFillet(sw.ISimpleFilletFeatureData2 def, FeatureNode node)
        {
            var data = new FilletData
            {
                Radius = def.DefaultRadius * MM,
                Tangent = def.PropagateToTangentFaces,
                SourceFilletType = def.Type,
                Asymmetric = def.AsymmetricFillet,
            };

            // Переносится только скругление постоянного радиуса.
            if (data.SourceFilletType != (int)swconst.swFeatureFilletType_e.swFeatureFilletType_Simple)
                node.Notes.Add($"Скругление не постоянного радиуса (Type={data.SourceFilletType}) — перенос пока не поддерживает");
            if (data.Asymmetric)
                node.Notes.Add("Асимметричное скругление — перенос пока не поддерживает");

            bool locked = false;
            try
            {
                locked = def.AccessSelections(_doc, null);
                // Each count goes through SafeInt, so a failing getter yields -1 rather than an
                // exception. The -1 values then show up in the diagnostic note below.
                int edgeCount = SafeInt(() => def.GetEdgeCount());
                int faceCount = SafeInt(() => def.GetFaceCount(0));
                int itemCount = SafeInt(() => def.FilletItemsCount);
                int featureCount = SafeInt(() => def.GetFeatureCount());

                if (def.Edges is object[] edges)
                    foreach (object e in edges) AddFilletItem(def, data, node, e);

                // A count of -1 or 0 skips the face read entirely.
                if (faceCount > 0)
                {
                    if (def.GetFaces(0) is object[] faces)
                        foreach (object f in faces) AddFilletItem(def, data, node, f);
                }

                // Если ни рёбра, ни грани не прочитаны напрямую — перебор элементов скругления по индексу.
                if (data.Edges.Count == 0 && data.Faces.Count == 0)
                {
                    // The indexed fallback runs only when neither direct list produced anything.
                    // An itemCount of -1 from SafeInt makes the loop run zero times.
                    for (int i = 0; i < itemCount; i++) AddFilletItem(def, data, node, def.GetFilletItemAtIndex(i));
                }

                if (featureCount > 0)
                    node.Notes.Add($"Скругление всех рёбер операций ({featureCount} шт.) — перенос пока не поддерживает");

                // This block has no catch, so an exception from AccessSelections, GetFaces or the
                // item reads leaves ReadFillet after finally releases access.
                if (data.Edges.Count == 0 && data.Faces.Count == 0)
                    node.Notes.Add($"В скруглении не прочитано ни рёбер, ни граней (GetEdgeCount={edgeCount}, " +
                        $"GetFaceCount={faceCount}, FilletItemsCount={itemCount}, GetFeatureCount={featureCount})");
            }
            finally
            {
                if (locked) def.ReleaseSelectionAccess();
            }

            // HasVariableItems is set by AddFilletItem whenever an item's radius differs from the
            // default.
            if (data.HasVariableItems)
                node.Notes.Add("Разные радиусы у элементов — построитель разобьёт по радиусам");

            return data;
        }

        private void AddFilletItem(sw.ISimpleFilletFeatureData2 def, FilletData data, FeatureNode node,
                                   object item)
        {
            // The item radius starts at the default. A failed GetRadius call or a non-positive
            // result keeps the default.
            double r = data.Radius;
            try { r = def.GetRadius(item) * MM; } catch { }
            if (r <= 0) r = data.Radius;
            // Example: with a default of 2 and an item radius of 3, the difference of 1 exceeds
            // 1e-6, so the fillet is flagged as having variable radii.
            if (Math.Abs(r - data.Radius) > 1e-6) data.HasVariableItems = true;

            if (item is sw.IEdge edge)
            {
                EdgeRef er = EdgeRefOf(edge);
                // An edge whose EdgeRef comes back null is dropped without a note.
                if (er != null)
                {
                    er.Radius = r;
                    data.Edges.Add(er);
                }
            }
            else if (item is sw.IFace2 face)
            {
                // A face is stored as an interior point plus the normal there, not as an edge
                // list.
                Vec3 p = PointInsideFace(face);
                data.Faces.Add(new FaceRef { Point = p, Normal = FaceNormalAt(face, p) });
            }
            else
                node.Notes.Add($"Элемент скругления неизвестного вида ({item?.GetType().Name ?? "null"}) — пропущен");
        }

        /// <summary>
        /// Returns -1 when the getter throws, so callers treat any value of 0 or less as "no
        /// items".
        /// </summary>
        private static int SafeInt(Func<int> f)
        {
            try { return f(); } catch { return -1; }
        }
    }
}
