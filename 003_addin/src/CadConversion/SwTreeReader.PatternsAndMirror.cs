/*
 * Reads linear pattern, circular pattern and mirror feature definitions into PatternData and
 * MirrorData, and records every problem as a note on the FeatureNode instead of throwing. Each
 * reader opens selection access on the definition, reads the seed features through ReadSeeds
 * against the nodes already collected in _nodeByName, then reads the geometry. The directions read
 * from the definition are checked against instance transforms taken from the model, and when they
 * disagree the model wins. Selection access is released in a finally block only when it was
 * actually granted, and the summary notes are added after that release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace PdmAddin.CadConversion
{
    internal sealed partial class SwTreeReader
    {
        /// <summary>Точка эскиза в мировых мм: через систему координат прочитанного эскиза, иначе через обратную трансформацию эскиза.</summary>
        private Vec3 SketchPointWorld(ISketchPoint sp)
        {
            // The point's coordinates are local to its sketch, so the owning sketch decides how
            // they are placed in the model.
            var sk = sp.GetSketch();
            var v = new Vec3(sp.X * MM, sp.Y * MM, sp.Z * MM);
            // With no owning sketch the scaled coordinates are returned unconverted.
            if (sk == null || sk.Is3D()) return v;           // в 3D-эскизе координаты уже мировые
            // A frame from an already read sketch node is preferred, so points line up with the
            // sketch geometry built from that frame.
            if (sk is IFeature skFeature && _sketchByName.TryGetValue(skFeature.Name, out var skNode) && skNode.Sketch?.Frame != null)
                return skNode.Sketch.Frame.ToWorld(new Vec2(v.X, v.Y));
            // Inverting the model-to-sketch transform gives sketch-to-model; if FrameOf yields
            // null the whole result is null.
            var t = (MathTransform)sk.ModelToSketchTransform.Inverse();
            return FrameOf(t)?.ToWorld(new Vec2(v.X, v.Y));
        }

        /// <summary>Исходные операции-зёрна: к какой операции применён массив/зеркало и можно ли ссылаться.</summary>
        private void ReadSeeds(dynamic array, List<string> ids, List<string> names, FeatureNode node)
        {
            // Anything other than an object array, including null, adds no seeds and no notes.
            if (!(array is object[] seeds)) return;
            foreach (IFeature f in seeds.OfType<IFeature>())
            {
                // Every seed name is kept, but only seeds found among the read nodes of a kind
                // that can be referenced also get an id.
                names.Add(f.Name);
                if (_nodeByName.TryGetValue(f.Name, out var src))
                {
                    // Sketches, reference geometry and unsupported features are skipped silently,
                    // so they count neither as ids nor as missing.
                    if (src.Kind == FeatureKind.Sketch || src.Kind == FeatureKind.RefPlane || src.Kind == FeatureKind.RefAxis
                        || src.Kind == FeatureKind.Unsupported) continue;
                    ids.Add(src.Id);
                }
                else node.Notes.Add("Исходная операция «" + f.Name + "» не найдена среди прочитанных");
            }
        }

        private PatternData ReadLinearPattern(ILinearPatternFeatureData def, FeatureNode node)
        {
            Vec3 origin = null, axis = null;
            var d = new PatternData();
            var access = false;
            try
            {
                // ReleaseSelectionAccess in the finally block runs only if this call returned
                // true.
                access = def.AccessSelections(_doc, null);
                ReadSeeds(def.PatternFeatureArray, d.SeedIds, d.SeedNames, node);
                d.FacePattern = SafeInt(() => def.GetPatternFaceCount()) > 0;
                // Each optional property has its own try so that one failing property does not
                // stop the rest of the read.
                try { d.BodyPattern = def.BodyPattern; } catch { }
                try { d.GeometryPattern = def.GeometryPattern; } catch { }

                // Направление берётся из выбранного объекта; ниже оно проверяется смещениями экземпляров
                if (TryReadLine(def.D1Axis, node, out origin, out axis))
                    d.Direction1 = def.D1ReverseDirection ? -axis : axis;
                else node.Notes.Add("Направление 1 массива не прочитано");
                // Spacing and count are kept even when the end condition is not a fixed spacing,
                // as the note below records.
                d.Spacing1 = def.D1Spacing * MM;
                d.Count1 = def.D1TotalInstances;
                if (SafeInt(() => def.D1EndCondition) > 0)
                    node.Notes.Add("Направление 1 «до опорного объекта» — взяты шаг и число экземпляров");

                // A pattern with no second direction is stored as one instance along it, which
                // keeps the total count a plain product.
                d.Count2 = 1;
                if (def.IsDirection2Specified())
                {
                    if (TryReadLine(def.D2Axis, node, out origin, out axis))
                        d.Direction2 = def.D2ReverseDirection ? -axis : axis;
                    else node.Notes.Add("Направление 2 массива не прочитано");
                    d.Spacing2 = def.D2Spacing * MM;
                    d.Count2 = def.D2TotalInstances;
                    try { d.D2SeedOnly = def.D2PatternSeedOnly; } catch { }
                }

                // Skipped stays null for an empty array, so any non-null value means at least one
                // instance is skipped.
                if (def.SkippedItemArray is int[] skip && skip.Length > 0) d.Skipped = skip.ToList();

                // Смещения экземпляров из модели — источник истины для направления и шага
                d.InstanceOffsets = new List<Vec3>();
                // A count of zero or less is treated as 1, so total is at least 1.
                var total = Math.Max(1, d.Count1) * Math.Max(1, d.Count2);
                // Instance 0 is the seed itself and is skipped; at most instances 1 to 3 are
                // sampled, e.g. total 6 gives i = 1, 2, 3 and total 2 gives only i = 1.
                for (int i = 1; i < Math.Min(total, 4); i++)
                {
                    try
                    {
                        var t = (MathTransform)def.GetTransform(i);
                        if (t == null) continue;
                        // Applying the instance transform to the origin gives that instance's
                        // translation relative to the seed.
                        var off = Transform(t, 0, 0, 0);
                        if (off != null) d.InstanceOffsets.Add(off * MM);
                    }
                    catch { }
                }
                // Направление подтверждается смещением экземпляра, параллельным ему и кратным шагу
                d.Direction1Certain = ConfirmDirection(d.InstanceOffsets, d.Direction1, d.Spacing1, out var c1);
                // The confirmed direction replaces the one read from the selection, which may
                // point the opposite way.
                if (c1 != null) d.Direction1 = c1;
                if (d.Direction2 != null)
                {
                    d.Direction2Certain = ConfirmDirection(d.InstanceOffsets, d.Direction2, d.Spacing2, out var c2);
                    if (c2 != null) d.Direction2 = c2;
                }
            }
            catch (Exception ex) { node.Notes.Add("Линейный массив прочитан не полностью: " + ex.Message); }
            finally { if (access) def.ReleaseSelectionAccess(); }

            // Notes are added after the finally block, so they also reflect whatever was read
            // before an exception.
            PatternNotes(d, node);
            if (d.D2SeedOnly) node.Notes.Add("Во втором направлении — только исходный экземпляр: перенос пока не поддерживает");
            return d;
        }

        /// <summary>Подтверждает направление массива: есть смещение экземпляра, параллельное направлению
        /// и кратное шагу; возвращается направление этого смещения.</summary>
        private static bool ConfirmDirection(List<Vec3> offsets, Vec3 dir, double spacing, out Vec3 confirmed)
        {
            confirmed = null;
            // A missing direction or offsets, or a spacing of zero or less, leaves the direction
            // unconfirmed.
            if (dir == null || offsets == null || spacing <= 0) return false;
            foreach (var off in offsets)
            {
                var len = off.Length;
                // Zero-length offsets and offsets not parallel to the direction cannot confirm it.
                if (len < 1e-9 || !off.IsParallelTo(dir, 1e-6)) continue;
                var req = len / spacing;
                // The offset length must be a whole multiple of the spacing, at least one: spacing
                // 10 with length 20 gives 2 and confirms, length 15 gives 1.5 and is rejected.
                if (Math.Abs(req - Math.Round(req)) <= 1e-6 && Math.Round(req) >= 1)
                {
                    // The returned direction follows the offset's own sign, so an antiparallel
                    // offset flips the direction.
                    confirmed = off.Normalized();
                    return true;
                }
            }
            return false;
        }

        private PatternData ReadCircularPattern(ICircularPatternFeatureData def, FeatureNode node)
        {
            Vec3 origin = null, axis = null;
            var d = new PatternData();
            var access = false;
            try
            {
                access = def.AccessSelections(_doc, null);
                ReadSeeds(def.PatternFeatureArray, d.SeedIds, d.SeedNames, node);
                d.FacePattern = SafeInt(() => def.GetPatternFaceCount()) > 0;
                try { d.BodyPattern = def.BodyPattern; } catch { }
                try { d.GeometryPattern = def.GeometryPattern; } catch { }

                if (TryReadLine(def.Axis, node, out origin, out axis))
                {
                    d.AxisPoint = origin;
                    d.AxisDirection = def.ReverseDirection ? -axis : axis;
                }
                else node.Notes.Add("Ось кругового массива не прочитана");

                d.Count = def.TotalInstances;
                d.EqualSpacing = def.EqualSpacing;
                // SourceAngle is Spacing multiplied by DEG.
                d.SourceAngle = def.Spacing * DEG;   // Spacing всегда угловой, независимо от EqualSpacing
                // При равномерном шаге описанный угол относится ко всему массиву — шаг между экземплярами иной
                if (d.EqualSpacing && d.Count > 1)
                    d.AngleStep = Math.Abs(d.SourceAngle - 360.0) < 1e-6
                        ? 360.0 / d.Count : d.SourceAngle / (d.Count - 1);
                else d.AngleStep = d.SourceAngle;
                // Direction2 failing to read leaves HasSecondDirection false.
                try { d.HasSecondDirection = def.Direction2; } catch { }
                if (def.SkippedItemArray is int[] skip && skip.Length > 0) d.Skipped = skip.ToList();

                // Направление оси и сторону поворота сверяем с первым экземпляром модели;
                // при расхождении ось разворачивается
                try
                {
                    if (d.AxisDirection != null)
                    {
                        var t = (MathTransform)def.GetTransform(1);
                        if (t != null)
                        {
                            // The probe point sits 100 units from the axis point, perpendicular to
                            // the axis; dividing by MM and then multiplying the result by MM keeps
                            // Transform on the model's own units.
                            var probe = d.AxisPoint + Perpendicular(d.AxisDirection) * 100;
                            var rotated = Transform(t, probe.X / MM, probe.Y / MM, probe.Z / MM);
                            if (rotated != null)
                            {
                                rotated *= MM;
                                var r0 = probe - d.AxisPoint;
                                var r1 = rotated - d.AxisPoint;
                                // The cross product of the two radius vectors along the axis is
                                // positive when instance 1 turns counterclockwise about
                                // AxisDirection and negative when it turns the other way.
                                var sin = r0.Cross(r1).Dot(d.AxisDirection);
                                // A zero value, as with a 180° step or an identity transform,
                                // cannot fix the turning direction, so the axis is left as read
                                // and not marked certain.
                                if (Math.Abs(sin) > 1e-6)
                                {
                                    if (sin < 0) d.AxisDirection = -d.AxisDirection;
                                    d.AxisDirectionCertain = true;
                                    // Both radii are 100 long, so the scale cancels in Atan2 and
                                    // the result is the angle between them scaled by DEG, used
                                    // only for the log line.
                                    var swAngle = Math.Atan2(Math.Abs(sin), r0.Dot(r1)) * DEG;
                                    d.InstanceOffsets = new List<Vec3> { rotated - probe };
                                    Log(string.Format(
                                        "SW: круговой массив «{0}»: первый экземпляр повёрнут на {1:0.###}° (шаг по описанию {2:0.###}°)",
                                        node.Name, swAngle, d.AngleStep));
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex) { node.Notes.Add("Круговой массив прочитан не полностью: " + ex.Message); }
            finally { if (access) def.ReleaseSelectionAccess(); }

            PatternNotes(d, node);
            if (d.HasSecondDirection) node.Notes.Add("Второе направление кругового массива — перенос пока не поддерживает");
            return d;
        }

        /// <summary>
        /// Removes from a helper axis its component along n, which for a unit n leaves a unit
        /// vector perpendicular to n.
        /// </summary>
        private static Vec3 Perpendicular(Vec3 n)
        {
            // The X axis is avoided when n lies close to it, so the subtraction never nears zero;
            // n = (1,0,0) picks UnitY and gives (0,1,0).
            var t = Math.Abs(n.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY;
            return (t - n * t.Dot(n)).Normalized();
        }

        private static void PatternNotes(PatternData d, FeatureNode node)
        {
            if (d.BodyPattern) node.Notes.Add("Массив тел — перенос пока не поддерживает");
            // A face pattern only gets this note when no referenceable seed was found.
            if (d.FacePattern && d.SeedIds.Count == 0) node.Notes.Add("Массив граней — перенос пока не поддерживает");
            // The no-seeds note is skipped for body and face patterns, which already have their
            // own notes.
            if (d.SeedIds.Count == 0 && !d.BodyPattern && !d.FacePattern) node.Notes.Add("У массива не найдено исходных операций");
            if (d.Skipped != null) node.Notes.Add($"Пропущенные экземпляры ({d.Skipped.Count} шт.) — перенос пока не поддерживает");
        }

        private MirrorData ReadMirror(IMirrorPatternFeatureData def, FeatureNode node)
        {
            var d = new MirrorData();
            var access = false;
            try
            {
                access = def.AccessSelections(_doc, null);
                // ReadPlaneRef reads the mirror plane while selection access is open.
                d.Plane = ReadPlaneRef(def.Plane, node);
                ReadSeeds(def.PatternFeatureArray, d.SeedIds, d.SeedNames, node);
                d.FaceMirror = SafeInt(() => def.GetMirrorFaceCount()) > 0;
                try { d.GeometryPattern = def.GeometryPattern; } catch { }
            }
            catch (Exception ex) { node.Notes.Add("Зеркало прочитано не полностью: " + ex.Message); }
            finally { if (access) def.ReleaseSelectionAccess(); }
            // The plane check comes after the finally block, so a null plane is noted whether
            // reading failed with an exception or simply returned null.
            if (d.Plane == null) node.Notes.Add("Плоскость зеркала не прочитана");
            if (d.FaceMirror && d.SeedIds.Count == 0) node.Notes.Add("Зеркало граней — перенос пока не поддерживает");
            if (d.SeedIds.Count == 0 && !d.FaceMirror) node.Notes.Add("У зеркала не найдено исходных операций (отражение тел — отдельной операцией)");
            return d;
        }
    }
}
