/*
 * Serves two jobs around the KOMPAS model builder. DumpPlanes opens a new part in a running KOMPAS
 * instance and builds a sketch on each of the three default planes. For each one it logs where
 * that sketch's origin, axes and normal land in model space, then closes the part unsaved.
 * SyntheticTree and SyntheticTree2 build FeatureTree descriptions in code and keep a MassAcc
 * running beside them, fed by closed-form volume, centroid and area formulas, so each feature's
 * MassAfter and the tree's FinalMass can be checked against what KOMPAS builds. RunSynthetic hands
 * such a tree to KompasModelBuilder.Build. KompasSketchInfo maps model points into a KOMPAS
 * sketch's own axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Временная разведка поведения API КОМПАС на живой машине и синтетические описания деталей
    /// с независимо рассчитанной массой для проверки построителя.
    /// Документ, созданный в DumpPlanes, закрывается без сохранения.
    /// </summary>
    public static class KompasProbe
    {
        /// <summary>
        /// Для каждой из трёх базовых плоскостей создаёт эскиз, перестраивает его и пишет в журнал
        /// начало эскиза (`GetPoint3D(0,0)`), его оси и нормаль, а также проекцию точки (10;20;30)
        /// через `GetPointProjectionToXY` вместе с результатом этого вызова.
        /// </summary>
        public static void DumpPlanes(object kompasApp, Action<string> log)
        {
            // The cast throws InvalidCastException if the object passed in is not a KOMPAS
            // IApplication.
            IApplication app = (IApplication)kompasApp;
            // The scope covers everything from creating the document to closing it, so it is
            // disposed only after the probe document has been closed.
            using (new Kompas.SilentScope(app, ksHideMessageEnum.ksHideMessageYes))
            {
                // Creates a new part document; every sketch below is added to its top part, and
                // nothing is saved.
                IKompasDocument3D doc = (IKompasDocument3D)app.Documents.Add(DocumentTypeEnum.ksDocumentPart, true);
                Part7 top = doc.TopPart;
                // The same top part, seen as a model container, gives access to its sketch
                // collection.
                IModelContainer m = (IModelContainer)top;

                ksObj3dTypeEnum[] planes =
                {
                    ksObj3dTypeEnum.o3d_planeXOY,
                    ksObj3dTypeEnum.o3d_planeXOZ,
                    ksObj3dTypeEnum.o3d_planeYOZ
                };
                foreach (ksObj3dTypeEnum code in planes)
                {
                    // Each plane has its own try block, so an API error on one plane is logged and
                    // the remaining planes are still probed.
                    try
                    {
                        Sketch sk = (Sketch)m.Sketchs.Add();
                        // Binds the sketch to the part's built-in plane for this code rather than
                        // to a user-made plane.
                        sk.Plane = top.get_DefaultObject(code);
                        // The Update result is only logged; the point queries below run even when
                        // it is false.
                        bool updated = sk.Update();
                        // Sketch points (0,0), (1,0) and (0,1) are mapped to model space, so the
                        // differences are the model-space directions of the sketch X and Y axes.
                        sk.GetPoint3D(0, 0, out double ox, out double oy, out double oz);
                        sk.GetPoint3D(1, 0, out double ax, out double ay, out double az);
                        sk.GetPoint3D(0, 1, out double bx, out double by, out double bz);
                        // For a sketch laid like XY these would be (1;0;0) and (0;1;0), and their
                        // cross product, logged as the normal, would be (0;0;1); a negative
                        // component shows an axis that KOMPAS reverses.
                        Vec3 edU = new Vec3(ax - ox, ay - oy, az - oz);
                        Vec3 edV = new Vec3(bx - ox, by - oy, bz - oz);
                        // Projects the fixed test point (10;20;30) into sketch coordinates; the
                        // call's boolean result is logged in square brackets.
                        bool projected = sk.GetPointProjectionToXY(10, 20, 30, out double px, out double py);
                        log($"РАЗВЕДКА: плоскость {code}: Update={updated}, начало ({ox}; {oy}; {oz}), "
                            + $"ось X эскиза → {edU}, ось Y → {edV}, нормаль → {edU.Cross(edV)}; "
                            + $"проекция (10;20;30) → ({px}; {py}) [{projected}]");
                    }
                    catch (Exception ex)
                    {
                        // Only the exception type and message are logged, and the loop moves on to
                        // the next plane.
                        log($"РАЗВЕДКА: плоскость {code}: {ex.GetType().Name}: {ex.Message}");
                    }
                }

                // Errors on close are swallowed so that the silent scope is still disposed.
                try { doc.Close(DocumentCloseOptions.kdDoNotSaveChanges); } catch { }
            }
        }

        /// <summary>
        /// Собирает деталь из синтетического описания и прогоняет `KompasModelBuilder` с журналом.
        /// Построенный документ возвращается через `document`.
        /// </summary>
        public static ConversionReport RunSynthetic(object kompasApp, Action<string> log,
            out object document)
        {
            // This overload always runs the first-stage tree; a caller wanting SyntheticTree2 must
            // use the overload that takes a tree.
            return RunSynthetic(kompasApp, SyntheticTree(), log, out document);
        }

        public static ConversionReport RunSynthetic(object kompasApp, FeatureTree tree,
            Action<string> log, out object document)
        {
            // Reads tree.Features and tree.FinalMass, so the tree must not be null; the logged
            // final mass is the hand-computed target.
            log("РАЗВЕДКА: синтетическое описание — " + tree.Features.Count + " узлов, "
                + "итог " + tree.FinalMass);
            // The only option set is Log, so the builder writes into the same log as the probe.
            return KompasModelBuilder.Build(kompasApp, tree, new KompasBuildOptions { Log = log }, out document);
        }

        /// <summary>
        /// Five solid operations: block, cut hole, fillet, chamfer and revolve. Each one adds its
        /// mass change to the accumulator before the snapshot stored in its MassAfter.
        /// </summary>
        public static FeatureTree SyntheticTree()
        {
            var tree = new FeatureTree
            {
                SourceCad = "синтетика (KompasProbe)",
                SourceFile = "Разведка.m3d",
                ExportedAt = DateTime.Now
            };
            // Totals volume, first moments and area across all features; each snapshot copies the
            // running totals.
            var acc = new MassAcc();
            int id = 1;
            // The closure shares the counter, so ids come out f1, f2, … in the order next() is
            // called; sketches take their id before their feature does.
            Func<string> next = () => "f" + id++;

            // 1 — основание 100×50 в плоскости XY.
            string sketch1 = next();
            // Its frame is model XY at the origin, and Rect lays out a 100×50 rectangle from
            // (0,0).
            tree.Features.Add(new FeatureNode
            {
                Id = sketch1,
                Name = "Эскиз-основание",
                Kind = FeatureKind.Sketch,
                SourceType = "synthetic",
                Sketch = new SketchData
                {
                    Frame = new Frame3(Vec3.Zero, Vec3.UnitX, Vec3.UnitY),
                    Support = new SketchSupport { Kind = SupportKind.StandardPlane },
                    Entities = Rect("r", 0, 0, 100, 50)
                }
            });
            // Block 100×50×20: volume 100000, centroid (50;25;10), area 2·100·50 + 2·(100+50)·20 =
            // 10000 + 6000 = 16000.
            acc.Add(100000, new Vec3(50, 25, 10), 16000);
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "Брусок",
                Kind = FeatureKind.Extrude,
                SourceType = "synthetic",
                Extrude = new ExtrudeData
                {
                    SketchId = sketch1,
                    Direction = Vec3.UnitZ,
                    DirectionCertain = true,
                    Side1 = new EndSpec { Type = EndKind.Blind, Depth = 20 }
                },
                MassAfter = acc.Snapshot()
            });

            // 2 — отверстие Ø20 на верхней грани, записанное с ЗАВЕДОМО НЕВЕРНЫМ направлением
            // (+Z по внешней нормали).
            string sketch2 = next();
            // Sketch frame raised to z=20, the block's top face; the support keeps a point and the
            // outward normal of that face.
            tree.Features.Add(new FeatureNode
            {
                Id = sketch2,
                Name = "Эскиз-отверстие",
                Kind = FeatureKind.Sketch,
                SourceType = "synthetic",
                Sketch = new SketchData
                {
                    Frame = new Frame3(new Vec3(0, 0, 20), Vec3.UnitX, Vec3.UnitY),
                    Support = new SketchSupport
                    {
                        Kind = SupportKind.Face,
                        FacePoint = new Vec3(10, 40, 20),
                        FaceNormal = Vec3.UnitZ
                    },
                    Entities = new List<SketchEntity>
                    {
                        new SketchEntity { Id = "c1", Type = SketchEntityType.Circle,
                            Center = new Vec2(50, 25), Radius = 10 }
                    }
                }
            });
            // Here d is the radius. The hole runs 10 deep from the top face, from z=10 to 20, so
            // it removes π·10²·10 ≈ 3141.6 centred at z=15. The top face loses a disc and the new
            // floor gains an equal one, so the area grows by the wall alone: 2π·10·10 ≈ 628.3.
            const double d = 10.0;
            acc.Add(-Math.PI * d * d * 10, new Vec3(50, 25, 15), 2 * Math.PI * d * 10);
            // Direction +Z with DirectionCertain false; the mass above assumes the cut goes down
            // into the block, so the built result has to disagree with the stated direction to
            // match it.
            FeatureNode hole = new FeatureNode
            {
                Id = next(),
                Name = "Отверстие",
                Kind = FeatureKind.Extrude,
                SourceType = "synthetic",
                Extrude = new ExtrudeData
                {
                    SketchId = sketch2,
                    Cut = true,
                    Direction = Vec3.UnitZ,
                    DirectionCertain = false,
                    Side1 = new EndSpec { Type = EndKind.Blind, Depth = 10 }
                },
                MassAfter = acc.Snapshot()
            };
            hole.Notes.Add("направление задано намеренно неверно — проверка оракула");
            tree.Features.Add(hole);

            // 3 — скругление вертикального ребра в начале координат R5.
            double r = 5.0;
            double h = 20.0;
            // Cross-section removed by an R5 round on a square corner: square minus quarter disc,
            // r²(1−π/4) = 25·0.2146 ≈ 5.365.
            double innerArea = r * r * (1.0 - Math.PI / 4.0);
            // Centroid of that corner region along both x and y, from (r²·r/2 − (πr²/4)(r −
            // 4r/3π)) / (r²(1−π/4)); for r=5 this gives ≈ 1.117, near the corner at the origin.
            double lead = r * ((10.0 - 3.0 * Math.PI) / 12.0) / (1.0 - Math.PI / 4.0);
            // Volume −5.365·20 ≈ −107.3. Area: two flat strips r×h are lost (−200), a
            // quarter-cylinder π·5/2·20 ≈ 157.1 is added, and top and bottom each lose the corner
            // region (−10.73), for a net of ≈ −53.6.
            acc.Add(-innerArea * h,
                new Vec3(lead, lead, h / 2),
                -2 * r * h + Math.PI * r / 2 * h - 2 * innerArea);
            var fillet = new FilletData { Radius = r, Tangent = true };
            fillet.Edges.Add(new EdgeRef { Start = new Vec3(0, 0, 0), End = new Vec3(0, 0, h),
                Mid = new Vec3(0, 0, h / 2), Curve = "line" });
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "Скругление",
                Kind = FeatureKind.Fillet,
                SourceType = "synthetic",
                Fillet = fillet,
                MassAfter = acc.Snapshot()
            });

            // 4 — фаска 2×2 по ВЕРХНЕМУ внешнему ребру.
            double triangle = 2.0 * 2.0 / 2.0;
            // Chamfer along the edge y=50, z=20, 100 long: triangle area 2 gives volume −200, and
            // the centroid sits 2/3 in from each face. Area: −2·100 from both the top and the
            // side, plus a slanted face 2√2·100 ≈ 282.8, minus the two end triangles, ≈ −121.2.
            acc.Add(-triangle * 100.0,
                new Vec3(50, 50 - 2.0 / 3.0, 20 - 2.0 / 3.0),
                -400.0 + 2.0 * Math.Sqrt(2.0) * 100.0 - 2.0 * triangle);
            var chamfer = new ChamferData { Type = ChamferKind.TwoDistances, Distance1 = 2.0,
                Distance2 = 2.0, Tangent = false };
            chamfer.Edges.Add(new EdgeRef { Start = new Vec3(0, 50, 20), End = new Vec3(100, 50, 20),
                Mid = new Vec3(50, 50, 20), Curve = "line" });
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "Фаска",
                Kind = FeatureKind.Chamfer,
                SourceType = "synthetic",
                Chamfer = chamfer,
                MassAfter = acc.Snapshot()
            });

            // 5 — вращение: прямоугольник 120..140 × 0..10 в плоскости XZ вокруг вспомогательной
            // оси вдоль X даёт цилиндр R10 длиной 20.
            string sketch3 = next();
            // The frame's Y axis points to −Z, so the rectangle 120..140 × 0..10 lies in model XZ
            // at x 120..140, z 0..−10. The construction line at local y=0 lies on the model X
            // axis.
            var revolveSketch = new SketchData
            {
                Frame = new Frame3(Vec3.Zero, Vec3.UnitX, new Vec3(0, 0, -1)),
                Support = new SketchSupport { Kind = SupportKind.StandardPlane },
                Entities = Rect("q", 120, 0, 140, 10)
            };
            // The id "axis" is the one RevolveData.AxisEntityId points to; Construction marks it
            // as not part of the profile.
            revolveSketch.Entities.Add(new SketchEntity { Id = "axis", Type = SketchEntityType.Line,
                Construction = true, Start = new Vec2(110, 0), End = new Vec2(150, 0) });
            tree.Features.Add(new FeatureNode
            {
                Id = sketch3,
                Name = "Эскиз-вращение",
                Kind = FeatureKind.Sketch,
                SourceType = "synthetic",
                Sketch = revolveSketch
            });
            // Cylinder R10 of length 20 about the X axis: volume π·100·20 ≈ 6283.2 centred at
            // (130;0;0), area 2π·10·20 + 2π·10². It lies past x=100, clear of the block, so the
            // areas just add.
            acc.Add(Math.PI * 10.0 * 10.0 * 20.0, new Vec3(130, 0, 0),
                2.0 * Math.PI * 10.0 * 20.0 + 2.0 * Math.PI * 10.0 * 10.0);
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "Цилиндр",
                Kind = FeatureKind.Revolve,
                SourceType = "synthetic",
                Revolve = new RevolveData
                {
                    SketchId = sketch3,
                    AxisEntityId = "axis",
                    AxisPoint = Vec3.Zero,
                    AxisDirection = Vec3.UnitX,
                    RevolveType = 3,
                    Angle1 = 360
                },
                MassAfter = acc.Snapshot()
            });

            // The final mass equals the revolve's snapshot, since no change is added after it.
            tree.FinalMass = acc.Snapshot();
            return tree;
        }
        /// <summary>
        /// Second-stage tree: a 120×80×20 plate carries counterbored holes with a linear pattern
        /// and a mirror, and a boss with a circular pattern. Separate bodies far along X test a
        /// loft, a tilted sketch, an ellipse, a rational spline, a thin wall and a selected
        /// contour. Countersunk and threaded holes in the plate follow.
        /// </summary>
        public static FeatureTree SyntheticTree2()
        {
            var tree = new FeatureTree
            {
                SourceCad = "синтетика этапа 2 (KompasProbe)",
                SourceFile = "Разведка2.m3d",
                ExportedAt = DateTime.Now
            };
            var acc = new MassAcc();
            int id = 1;
            // The same id counter as in the first tree, restarting at f1.
            Func<string> next = () => "f" + id++;
            var basePlane = new Frame3(Vec3.Zero, Vec3.UnitX, Vec3.UnitY);
            // Sketch-node helper; its support carries only the kind, and face point or normal must
            // be set on the node afterwards, as the boss sketch does.
            Func<string, string, Frame3, List<SketchEntity>, SupportKind, FeatureNode> sk =
                (sid, name, frame, ents, kind) => new FeatureNode
                {
                    Id = sid, Name = name, Kind = FeatureKind.Sketch, SourceType = "synthetic",
                    Sketch = new SketchData
                    {
                        Frame = frame,
                        Support = new SketchSupport { Kind = kind },
                        Entities = ents
                    }
                };
            // Blind-extrude helper with a certain direction; cut, thin or contour options are set
            // on the returned node when needed.
            Func<string, string, string, double, Vec3, FeatureNode> ex =
                (fid, name, sketchId, depth, dir) => new FeatureNode
                {
                    Id = fid, Name = name, Kind = FeatureKind.Extrude, SourceType = "synthetic",
                    Extrude = new ExtrudeData
                    {
                        SketchId = sketchId,
                        Direction = dir,
                        DirectionCertain = true,
                        Side1 = new EndSpec { Type = EndKind.Blind, Depth = depth }
                    }
                };

            // плита 120×80 высотой 20
            string sp = next();
            tree.Features.Add(sk(sp, "Эскиз-плита", basePlane, Rect("p", 0, 0, 120, 80),
                SupportKind.StandardPlane));
            // Plate: volume 120·80·20 = 192000, centroid (60;40;10), area 2·9600 + 2·200·20 =
            // 27200.
            acc.Add(120.0 * 80 * 20, new Vec3(60, 40, 10), 2 * 120.0 * 80 + 2 * (120.0 + 80) * 20);
            FeatureNode fp = ex(next(), "Плита", sp, 20, Vec3.UnitZ);
            fp.MassAfter = acc.Snapshot();
            tree.Features.Add(fp);

            // отверстие Ø10 насквозь с цековкой Ø18 глубиной 5 мм.
            Action<double, double> addHole = (hx, hy) =>
            {
                // One Ø18 counterbore from z=15 to 20 and one Ø10 hole from z=0 to 15, together ≈
                // −2450.4 in volume. All the area goes on the second call: the two walls and the
                // ledge ring are added, the top and bottom discs removed, ≈ +596.9.
                acc.Add(-(Math.PI * 9 * 9 * 5), new Vec3(hx, hy, 17.5), 0);
                acc.Add(-(Math.PI * 5 * 5 * 15), new Vec3(hx, hy, 7.5),
                    2 * Math.PI * 9 * 5 + Math.PI * (9 * 9 - 5 * 5) + 2 * Math.PI * 5 * 15
                    - Math.PI * 9 * 9 - Math.PI * 5 * 5);
            };
            // The seed hole's mass goes in before its node takes a snapshot.
            addHole(20, 20);

            // шесть отверстий: исходное с привязкой к двум рёбрам, линейный массив из трёх
            // и его зеркало.
            FeatureNode hole = new FeatureNode
            {
                Id = next(),
                Name = "Отверстие-цековка",
                Kind = FeatureKind.Hole,
                SourceType = "synthetic",
                Hole = new HoleData
                {
                    Source = "synthetic", WizardType = 0,
                    Positions = new List<Vec3> { new Vec3(20, 20, 20) },
                    Direction = new Vec3(0, 0, -1), DirectionCertain = true,
                    Profile = new List<Vec2> { new Vec2(9, 0), new Vec2(9, 5), new Vec2(5, 5), new Vec2(5, 0) },
                    ThroughAll = true,
                    PositionRefs = new List<HolePositionRef>
                    {
                        new HolePositionRef
                        {
                            Index = 0,
                            Edges = new List<HoleEdgeDistance>
                            {
                                new HoleEdgeDistance
                                {
                                    // Edges y=0 and x=0 on the top face; the point (20;20;20) in
                                    // Positions is exactly 20 from each, which matches Distance
                                    // and DimensionValue.
                                    Edge = new EdgeRef { Start = new Vec3(0, 0, 20), End = new Vec3(120, 0, 20),
                                        Mid = new Vec3(60, 0, 20), Curve = "line" },
                                    Distance = 20,
                                    DimensionValue = 20,
                                    DimensionName = "D1@Эскиз-размещение"
                                },
                                new HoleEdgeDistance
                                {
                                    Edge = new EdgeRef { Start = new Vec3(0, 0, 20), End = new Vec3(0, 80, 20),
                                        Mid = new Vec3(0, 40, 20), Curve = "line" },
                                    Distance = 20,
                                    DimensionValue = 20,
                                    DimensionName = "D2@Эскиз-размещение"
                                }
                            }
                        }
                    }
                },
                MassAfter = acc.Snapshot()
            };
            tree.Features.Add(hole);
            // A three-instance pattern at spacing 40 along X from x=20 puts copies at 60 and 100,
            // so their mass is added before the pattern's snapshot.
            addHole(60, 20);
            addHole(100, 20);
            FeatureNode holeArray = new FeatureNode
            {
                Id = next(),
                Name = "Массив отверстий",
                Kind = FeatureKind.LinearPattern,
                SourceType = "synthetic",
                Pattern = new PatternData
                {
                    SeedIds = new List<string> { hole.Id },
                    SeedNames = new List<string> { hole.Name },
                    Direction1 = Vec3.UnitX,
                    Spacing1 = 40, Count1 = 3, Count2 = 1
                },
                MassAfter = acc.Snapshot()
            };
            tree.Features.Add(holeArray);
            // Mirroring about y=40 sends y=20 to y=60, which gives these three holes before the
            // mirror's snapshot.
            addHole(20, 60);
            addHole(60, 60);
            addHole(100, 60);

            // зеркало отверстия и массива относительно плоскости y = 40.
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "Зеркало отверстий",
                Kind = FeatureKind.Mirror,
                SourceType = "synthetic",
                Mirror = new MirrorData
                {
                    Plane = new PlaneRef { Origin = new Vec3(60, 40, 10), Normal = Vec3.UnitY,
                        Source = "plane" },
                    SeedIds = new List<string> { hole.Id, holeArray.Id },
                    SeedNames = new List<string> { hole.Name, holeArray.Name }
                },
                MassAfter = acc.Snapshot()
            });

            // Бобышка Ø6 — от эскиза на ГРАНИ (опора: плоскость ‖ XY, точка грани (40,40,20),
            // нормаль +Z).
            Frame3 bossFrame = new Frame3(new Vec3(0, 0, 20), Vec3.UnitX, Vec3.UnitY);
            string sb = next();
            // Circle R3 at (40;50) on the top face; the boss extrudes from z=20 to 25.
            FeatureNode bossSketch = sk(sb, "Эскиз-бобышка", bossFrame, new List<SketchEntity>
            {
                new SketchEntity { Id = "c", Type = SketchEntityType.Circle,
                    Center = new Vec2(40, 50), Radius = 3 }
            }, SupportKind.Face);
            // Written onto the Support object that the sk helper created for this node.
            bossSketch.Sketch.Support.FacePoint = new Vec3(40, 40, 20);
            bossSketch.Sketch.Support.FaceNormal = Vec3.UnitZ;
            tree.Features.Add(bossSketch);

            // Boss volume π·9·5 ≈ 141.4, centred 2.5 above the plate. Only the side wall adds
            // area, because the new cap replaces an equal disc of the plate's top face.
            Action<double, double> addBoss = (bx, by) =>
                acc.Add(Math.PI * 3.0 * 3.0 * 5.0, new Vec3(bx, by, 22.5), 2.0 * Math.PI * 3.0 * 5.0);
            addBoss(40, 50);
            FeatureNode fb = ex(next(), "Бобышка", sb, 5, Vec3.UnitZ);
            fb.MassAfter = acc.Snapshot();
            tree.Features.Add(fb);

            // круговой массив — копии вокруг (40;40;0)
            addBoss(30, 40);
            addBoss(40, 30);
            addBoss(50, 40);
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "Круговой массив бобышек",
                Kind = FeatureKind.CircularPattern,
                SourceType = "synthetic",
                Pattern = new PatternData
                {
                    SeedIds = new List<string> { fb.Id },
                    SeedNames = new List<string> { fb.Name },
                    AxisPoint = new Vec3(40, 40, 0), AxisDirection = Vec3.UnitZ,
                    Count = 4, EqualSpacing = true, SourceAngle = 360, AngleStep = 90
                },
                MassAfter = acc.Snapshot()
            });

            // По сечениям: в основании Ø20, на высоте 30 — Ø10. Конус усечённый:
            // r1=10, r2=5, H=30.
            string slBottom = next();
            // The loft's sections sit at x=200, apart from the plate, so its mass just adds.
            tree.Features.Add(sk(slBottom, "Сечение-низ", basePlane,
                new List<SketchEntity> { new SketchEntity { Id = "c", Type = SketchEntityType.Circle,
                    Center = new Vec2(200, 0), Radius = 10 } }, SupportKind.StandardPlane));
            string slTop = next();
            Frame3 topFrame = new Frame3(new Vec3(0, 0, 30), Vec3.UnitX, Vec3.UnitY);
            tree.Features.Add(sk(slTop, "Сечение-верх", topFrame,
                new List<SketchEntity> { new SketchEntity { Id = "c", Type = SketchEntityType.Circle,
                    Center = new Vec2(200, 0), Radius = 5 } }, SupportKind.RefPlane));
            // Frustum from radius 10 at z=0 to radius 5 at z=30.
            double R1 = 10.0, R2 = 5.0, H = 30.0;
            // R1² + R1·R2 + R2² = 100 + 50 + 25 = 175, so the volume πH/3·q ≈ 5497.8.
            double qLoft = R1 * R1 + R1 * R2 + R2 * R2;
            // Frustum centroid above the larger base: 30·(100+100+75)/(4·175) ≈ 11.79.
            double zLoft = H * (R1 * R1 + 2 * R1 * R2 + 3 * R2 * R2) / (4 * qLoft);
            // Area is the side π(R1+R2)·slant (slant √925 ≈ 30.41) plus both end discs.
            acc.Add(Math.PI * H / 3.0 * qLoft, new Vec3(200, 0, zLoft),
                Math.PI * (R1 + R2) * Math.Sqrt(H * H + (R1 - R2) * (R1 - R2))
                + Math.PI * (R1 * R1 + R2 * R2));
            tree.Features.Add(new FeatureNode
            {
                Id = next(),
                Name = "По сечениям",
                Kind = FeatureKind.Loft,
                SourceType = "synthetic",
                Loft = new LoftData
                {
                    Profiles = new List<ProfileRef>
                    {
                        new ProfileRef { SketchId = slBottom, Source = "sketch" },
                        new ProfileRef { SketchId = slTop, Source = "sketch" }
                    }
                },
                MassAfter = acc.Snapshot()
            });

            // Выдавливание на наклонной плоскости: эскиз на плоскости, повёрнутой на 30° вокруг
            // оси X, брусок 20×10, выдавливание 5 по нормали плоскости.
            double tilt = 30.0 * Math.PI / 180.0;
            // Plane through (300;0;0) whose Y axis is model Y turned 30° toward +Z.
            Frame3 tiltFrame = new Frame3(new Vec3(300, 0, 0), Vec3.UnitX,
                new Vec3(0, Math.Cos(tilt), Math.Sin(tilt)));
            string st = next();
            tree.Features.Add(sk(st, "Эскиз-наклонный", tiltFrame,
                Rect("q", 0, 0, 20, 10), SupportKind.RefPlane));
            // Centroid of the 20×10×5 box: the rectangle's centre (10;5) moved half the depth
            // along the frame normal; area 2·200 + 2·30·5 = 700.
            acc.Add(20.0 * 10 * 5, tiltFrame.ToWorld(new Vec2(10, 5)) + tiltFrame.Normal * 2.5,
                2.0 * 20 * 10 + 2 * (20.0 + 10) * 5);
            FeatureNode ft = ex(next(), "Брусок-наклонный", st, 5, tiltFrame.Normal);
            ft.MassAfter = acc.Snapshot();
            tree.Features.Add(ft);

            // Эллипс с полуосями 20 и 10, повёрнутый на 30°, выдавливание 5.
            SketchEntity ellipse = new SketchEntity
            { Id = "e", Type = SketchEntityType.Ellipse, Center = new Vec2(400, 0),
                MajorRadius = 20, MinorRadius = 10, MajorAngle = 30, Closed = true };
            // 33 samples of the ellipse outline on an even parameter grid.
            ellipse.Samples = EllipsePoints(ellipse, 33);
            string se = next();
            tree.Features.Add(sk(se, "Эскиз-эллипс", basePlane, new List<SketchEntity> { ellipse },
                SupportKind.StandardPlane));
            // Elliptic cylinder: volume πab·h = π·200·5; area is the two faces plus perimeter (≈
            // 96.9 for 20 and 10) times the height.
            acc.Add(Math.PI * 20 * 10 * 5.0, new Vec3(400, 0, 5.0 / 2),
                2.0 * Math.PI * 20 * 10 + EllipsePerimeter(20, 10) * 5);
            FeatureNode fe = ex(next(), "Эллипс-тело", se, 5, Vec3.UnitZ);
            fe.MassAfter = acc.Snapshot();
            tree.Features.Add(fe);

            // NURBS: рациональная окружность r=10 с центром (500;0) — 9 контрольных точек с весами
            // 1, √½, 1, … и узловым вектором [0;0;0;.25;.25;.5;.5;.75;.75;1;1;1], выдавливание 5.
            double sq = Math.Sqrt(0.5);
            const double nr = 10.0, nx = 500.0;
            // Degree 2 with 9 control points needs 9 + 2 + 1 = 12 knots; the closing point repeats
            // the first.
            SketchEntity nurbs = new SketchEntity
            { Id = "n", Type = SketchEntityType.Spline, Degree = 2, Closed = true,
                Points = new List<Vec2>
                {
                    new Vec2(nx + nr, 0), new Vec2(nx + nr, nr), new Vec2(nx, nr),
                    new Vec2(nx - nr, nr), new Vec2(nx - nr, 0), new Vec2(nx - nr, -nr),
                    new Vec2(nx, -nr), new Vec2(nx + nr, -nr), new Vec2(nx + nr, 0)
                },
                Weights = new List<double> { 1, sq, 1, sq, 1, sq, 1, sq, 1 },
                Knots = new List<double> { 0, 0, 0, .25, .25, .5, .5, .75, .75, 1, 1, 1 }
            };
            // Points go in as [x,y] arrays and come back as Vec2; the weights and knots are the
            // ones stored on the entity.
            nurbs.Samples = NurbsMath.Sample(2, nurbs.Knots,
                nurbs.Points.Select(p => new[] { p.X, p.Y }).ToList(), nurbs.Weights, 33)
                .Select(p => new Vec2(p[0], p[1])).ToList();
            string sn = next();
            tree.Features.Add(sk(sn, "Эскиз-NURBS", basePlane, new List<SketchEntity> { nurbs },
                SupportKind.StandardPlane));
            // The curve is an exact circle of radius 10, so plain cylinder formulas give the
            // expected mass.
            acc.Add(Math.PI * nr * nr * 5.0, new Vec3(nx, 0, 5.0 / 2),
                2.0 * Math.PI * nr * nr + 2.0 * Math.PI * nr * 5.0);
            FeatureNode fnu = ex(next(), "NURBS-тело", sn, 5, Vec3.UnitZ);
            fnu.MassAfter = acc.Snapshot();
            tree.Features.Add(fnu);

            // Тонкая стенка: эскиз — круг Ø20, выдавливание 10 со стенкой 2 мм внутрь контура.
            const double tr = 10.0, th = 2.0, td = 10.0;
            string sth = next();
            tree.Features.Add(sk(sth, "Эскиз-труба", basePlane,
                new List<SketchEntity> { new SketchEntity { Id = "c", Type = SketchEntityType.Circle,
                    Center = new Vec2(600, 0), Radius = tr } }, SupportKind.StandardPlane));
            // Труба: объём π(r² − (r−t)²)h, площадь — наружная и внутренняя стенки плюс два торца.
            acc.Add(Math.PI * (tr * tr - (tr - th) * (tr - th)) * td, new Vec3(600, 0, td / 2),
                2 * Math.PI * tr * td + 2 * Math.PI * (tr - th) * td
                + 2 * Math.PI * (tr * tr - (tr - th) * (tr - th)));
            // Tube R10, wall 2, height 10: volume π(100−64)·10 ≈ 1131, area 2π·10·10 + 2π·8·10 +
            // 2π·36 ≈ 1357.2.
            FeatureNode fth = ex(next(), "Труба-тонкостенная", sth, td, Vec3.UnitZ);
            // The thin-wall settings are set on the node after the helper builds it; the mass
            // above assumes the wall grows inward from the circle.
            fth.Extrude.Thin = true;
            fth.Extrude.ThinWall = new ThinSpec { Type = 1, Thickness1 = th };
            fth.Notes.Add("стенка 2 мм внутрь контура: какую сторону КОМПАС считает прямой — "
                + "выберет оракул");
            fth.MassAfter = acc.Snapshot();
            tree.Features.Add(fth);

            // Выдавливание выбранного контура: из двух концентрических окружностей берётся
            // только внешняя.
            const double or = 10.0, nr2 = 4.0, tdk = 5.0;
            string skm = next();
            tree.Features.Add(sk(skm, "Эскиз-кольцо", basePlane,
                new List<SketchEntity>
                {
                    new SketchEntity { Id = "outer", Type = SketchEntityType.Circle,
                        Center = new Vec2(700, 0), Radius = or },
                    new SketchEntity { Id = "inner", Type = SketchEntityType.Circle,
                        Center = new Vec2(700, 0), Radius = nr2 }
                }, SupportKind.StandardPlane));
            // Only the outer circle is extruded, so the mass is a full R10 disc 5 thick; the inner
            // circle leaves no hole in this figure.
            acc.Add(Math.PI * or * or * tdk, new Vec3(700, 0, tdk / 2),
                2.0 * Math.PI * or * or + 2.0 * Math.PI * or * tdk);
            FeatureNode fmk = ex(next(), "Диск-по-контуру", skm, tdk, Vec3.UnitZ);
            // Selects the contour by the entity id "outer" within this sketch.
            fmk.Extrude.SelectedContours = true;
            fmk.Extrude.Contours = new ProfileRef { SketchId = skm,
                EntityIds = new List<string> { "outer" }, Source = "contour" };
            fmk.MassAfter = acc.Snapshot();
            tree.Features.Add(fmk);

            // Зенковка: конус от R6 на верхней грани до R3 на глубине 3, далее отверстие R3 насквозь.
            const double sinkTop = 6.0, sinkHole = 3.0, sinkDepth = 3.0;
            // The same frustum sum as the loft, with radii 6 and 3: 36 + 18 + 9 = 63.
            double sinkQ = sinkTop * sinkTop + sinkTop * sinkHole + sinkHole * sinkHole;
            // The cone hangs from the top face, so its centroid is measured downward from z=20: 20
            // − 3·99/252 ≈ 18.82.
            double sinkZ = 20.0 - sinkDepth
                * (sinkTop * sinkTop + 2.0 * sinkTop * sinkHole + 3.0 * sinkHole * sinkHole) / (4.0 * sinkQ);
            // Removes π·63 ≈ 197.9. Area loses the top disc π·36 and gains the cone wall π·9·√18 ≈
            // 120.
            acc.Add(-Math.PI * sinkDepth / 3.0 * sinkQ, new Vec3(80, 40, sinkZ),
                -Math.PI * sinkTop * sinkTop + Math.PI * (sinkTop + sinkHole)
                    * Math.Sqrt(sinkDepth * sinkDepth + (sinkTop - sinkHole) * (sinkTop - sinkHole)));
            // The R3 bore covers the remaining 17 mm, z 0..17. It adds its wall and loses the disc
            // where it opens through the bottom face; it meets the cone at the same radius, so
            // there is no ledge.
            acc.Add(-Math.PI * sinkHole * sinkHole * 17.0, new Vec3(80, 40, 8.5),
                2 * Math.PI * sinkHole * 17.0 - Math.PI * sinkHole * sinkHole);
            tree.Features.Add(new FeatureNode
            {
                Id = next(), Name = "Отверстие-зенковка", Kind = FeatureKind.Hole, SourceType = "synthetic",
                Hole = new HoleData
                {
                    Source = "synthetic", WizardType = 1,
                    Positions = new List<Vec3> { new Vec3(80, 40, 20) },
                    Direction = new Vec3(0, 0, -1), DirectionCertain = true,
                    Profile = new List<Vec2>
                    {
                        new Vec2(sinkTop, 0),
                        new Vec2(sinkHole, sinkDepth),
                        new Vec2(sinkHole, 0)
                    },
                    ThroughAll = true
                },
                MassAfter = acc.Snapshot()
            });

            // Резьбовое M10: глухое отверстие Ø8,5 глубиной 12 с конусом 118° на дне,
            // резьба на глубину 10.
            const double ns = 4.25, thk = 12.0;
            // Drill-point height for a 118° tip on radius 4.25: 4.25 / tan 59° ≈ 2.55.
            double tipH = ns / Math.Tan(118.0 / 2.0 * Math.PI / 180.0);
            // Blind bore 12 deep from the top: centroid at z=14, wall added, top-face disc
            // removed.
            acc.Add(-Math.PI * ns * ns * thk, new Vec3(100, 40, 20 - thk / 2.0),
                2 * Math.PI * ns * thk - Math.PI * ns * ns);
            // The conical tip below the bore has its centroid a quarter of its height from the
            // base, and only its side surface adds area; the thread depth does not enter the mass.
            acc.Add(-Math.PI * ns * ns * tipH / 3.0, new Vec3(100, 40, 20 - thk - tipH / 4.0),
                Math.PI * ns * Math.Sqrt(ns * ns + tipH * tipH));
            tree.Features.Add(new FeatureNode
            {
                Id = next(), Name = "Отверстие-резьбовое", Kind = FeatureKind.Hole, SourceType = "synthetic",
                Hole = new HoleData
                {
                    Source = "synthetic", WizardType = 4,
                    Positions = new List<Vec3> { new Vec3(100, 40, 20) },
                    Direction = new Vec3(0, 0, -1), DirectionCertain = true,
                    Profile = new List<Vec2> { new Vec2(ns, 0), new Vec2(ns, thk) },
                    TipAngle = 118, ThreadDiameter = 10, ThreadDepth = 10
                },
                MassAfter = acc.Snapshot()
            });

            // The final mass is the threaded hole's snapshot.
            tree.FinalMass = acc.Snapshot();
            return tree;
        }

        /// <summary>count точек эллипса на равной параметрической сетке.</summary>
        private static List<Vec2> EllipsePoints(SketchEntity e, int count)
        {
            // The axes are rotated by MajorAngle; ay is ax turned +90°.
            double a = e.MajorAngle * Math.PI / 180.0;
            var ax = new Vec2(Math.Cos(a), Math.Sin(a));
            var ay = new Vec2(-ax.Y, ax.X);
            var pts = new List<Vec2>();
            for (int i = 0; i < count; i++)
            {
                // Dividing by count−1 makes the first and last samples both fall on t=0 and 2π, so
                // the outline closes on itself. With count 33 the step is 2π/32, and count must be
                // at least 2.
                double t = 2 * Math.PI * i / (count - 1);
                pts.Add(e.Center + ax * (e.MajorRadius * Math.Cos(t))
                    + ay * (e.MinorRadius * Math.Sin(t)));
            }
            return pts;
        }

        /// <summary>Периметр эллипса — численная сумма Симпсона (20 000 делений).</summary>
        private static double EllipsePerimeter(double a, double b)
        {
            // An even number of intervals, which Simpson's weights need.
            int n = 20000;
            double step = 2 * Math.PI / n, sum = 0;
            for (int i = 0; i <= n; i++)
            {
                double t = i * step;
                // Speed of (a cos t, b sin t), the integrand of the arc length.
                double q = Math.Sqrt(a * a * Math.Sin(t) * Math.Sin(t) + b * b * Math.Cos(t) * Math.Cos(t));
                // Simpson weights 1, 4, 2, …, 4, 1.
                sum += (i == 0 || i == n ? 1 : (i % 2 == 1 ? 4 : 2)) * q;
            }
            return sum * step / 3;
        }

        /// <summary>
        /// Four line entities with ids prefix0..prefix3 that walk (x1,y1)→(x2,y1)→(x2,y2)→(x1,y2)
        /// and back to the start. The ids are unique only inside one sketch: "q" is used for two
        /// sketches.
        /// </summary>
        private static List<SketchEntity> Rect(string prefix, double x1, double y1, double x2, double y2)
        {
            // Отрезки по порядку обхода контура.
            var corners = new[]
            {
                new Vec2(x1, y1), new Vec2(x2, y1), new Vec2(x2, y2), new Vec2(x1, y2)
            };
            var lines = new List<SketchEntity>();
            for (int i = 0; i < 4; i++)
            {
                lines.Add(new SketchEntity
                {
                    Id = prefix + i,
                    Type = SketchEntityType.Line,
                    Start = corners[i],
                    End = corners[(i + 1) % 4]
                });
            }
            return lines;
        }

        /// <summary>Независимый расчёт массы синтетической детали — сверяется с геометрией КОМПАСа.</summary>
        private sealed class MassAcc
        {
            /// <summary>
            /// Running volume, area and first moments volume·x, volume·y, volume·z.
            /// </summary>
            private double _v, _a, _mx, _my, _mz;

            /// <summary>
            /// Volume may be negative for removed material, so its moment is subtracted. areaDelta
            /// is the net surface change, not the area of the piece.
            /// </summary>
            public void Add(double volume, Vec3 center, double areaDelta)
            {
                _v += volume;
                _mx += volume * center.X;
                _my += volume * center.Y;
                _mz += volume * center.Z;
                _a += areaDelta;
            }

            /// <summary>
            /// Centroid = moment / volume; after the block and hole, (1000000 − 47124)/96858 ≈ 9.84
            /// in z. When the total volume is zero or less, the centre is reported as the origin.
            /// </summary>
            public MassSnapshot Snapshot()
            {
                return new MassSnapshot
                {
                    Volume = _v,
                    Area = _a,
                    Center = _v > 0 ? new Vec3(_mx / _v, _my / _v, _mz / _v) : Vec3.Zero
                };
            }
        }
    }

    /// <summary>
    /// Pairs a KOMPAS sketch and the plane it sits on with the source frame it came from. The K*
    /// fields are the KOMPAS sketch origin, axes and normal in model space, so a point can be
    /// converted between the two.
    /// </summary>
    internal sealed class KompasSketchInfo
    {
        public ISketch Sketch;
        public IModelObject Plane;
        public Frame3 Source;
        public Vec3 KOrigin;
        public Vec3 KX;
        public Vec3 KY;
        public Vec3 KNormal;

        /// <summary>
        /// Subtracts the origin and dots with the axes; the part along KNormal is dropped. With
        /// origin (0;0;20) and axes X, Y, the model point (50;25;20) maps to (50;25).
        /// </summary>
        public Vec2 ToKompas(Vec3 world)
        {
            Vec3 d = world - KOrigin;
            return new Vec2(d.Dot(KX), d.Dot(KY));
        }

        /// <summary>
        /// Goes through model space: the source frame gives the model point, and the KOMPAS axes
        /// then project it.
        /// </summary>
        public Vec2 ToKompas(Vec2 sourceLocal)
        {
            return ToKompas(Source.ToWorld(sourceLocal));
        }

        /// <summary>Нормаль эскиза КОМПАС направлена против нормали исходного кадра.</summary>
        public bool Mirrored { get { return Source.Normal.Dot(KNormal) < 0; } }
    }
}
