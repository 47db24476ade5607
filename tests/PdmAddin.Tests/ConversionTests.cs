/*
 * Tests the part conversion path. SwFeatureReader reads the sample part into a FeatureTree,
 * ConvertJson saves and reloads that tree, and KompasModelBuilder replays it as KOMPAS operations
 * while a ConversionReport rates each feature. ReadSample opens the part, reads it, and closes it
 * in finally. Further tests read a modified copy of the sample, run the probe's synthetic trees,
 * and check the verdict rule on hand-built reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using KompasStandIn;
using Newtonsoft.Json.Linq;
using PdmAddin.CadConversion;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace PdmAddin.Tests
{
    /// <summary>Перенос детали: SolidWorks (заменитель) → описание дерева (JSON) → КОМПАС-3D (заменитель).</summary>
    public class ConversionTests
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so the sample is found
        /// two directories above the test folder regardless of the working directory. For example,
        /// tests/PdmAddin.Tests/ConversionTests.cs leads to the repository root, then to
        /// examples/ConvertPart/sample.sldprt.
        /// </summary>
        private static string Sample([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "examples", "ConvertPart", "sample.sldprt"));

        private static FeatureTree ReadSample(string path = null, SwReadOptions options = null)
        {
            var sw = new SwApplication();
            // OpenPart returns null together with an error text; the assertion shows that text
            // when opening fails.
            object doc = SwFeatureReader.OpenPart(sw, path ?? Sample(), out string error);
            Assert.True(doc != null, error);
            try { return SwFeatureReader.Read(sw, doc, options); }
            finally { SwFeatureReader.Close(sw, doc); }
        }

        /// <summary>
        /// Single throws when a name is missing or repeated, so every lookup also checks that
        /// feature names are unique.
        /// </summary>
        private static FeatureNode Node(FeatureTree t, string name) => t.Features.Single(f => f.Name == name);

        [Fact]
        public void ReaderReadsSamplePart()
        {
            FeatureTree tree = ReadSample();
            Assert.Equal("Sketch Extrude Sketch Extrude RefPlane Sketch Extrude RefPlane Sketch Revolve Fillet Chamfer Sketch Hole LinearPattern Mirror",
                string.Join(" ", tree.Features.Select(f => f.Kind)));
            Assert.All(tree.Features, f => Assert.Empty(f.Notes));

            // Эскизы: сущности и опоры — стандартная плоскость, грань, опорная плоскость.
            SketchData s1 = Node(tree, "Эскиз1").Sketch, s2 = Node(tree, "Эскиз2").Sketch, s3 = Node(tree, "Эскиз3").Sketch;
            Assert.Equal("Line Arc Line Line", string.Join(" ", s1.Entities.Select(e => e.Type)));
            Assert.Equal(SupportKind.StandardPlane, s1.Support.Kind);
            Assert.Equal(110, s1.Entities[1].Mid.X, 6);
            Assert.Equal(SupportKind.Face, s2.Support.Kind);
            Assert.Equal(20, s2.Support.FacePoint.Z, 6);
            Assert.Equal(SketchEntityType.Circle, Assert.Single(s2.Entities).Type);
            Assert.Equal(SupportKind.RefPlane, s3.Support.Kind);
            SketchEntity spline = s3.Entities[0];
            Assert.Equal(SketchEntityType.Spline, spline.Type);
            Assert.Equal(3, spline.Degree);
            // Eight knots for degree 3 means four control points (knot count = points + degree +
            // 1). The clamped ends are four zeros and four ones.
            Assert.Equal(new[] { 0.0, 0, 0, 0, 1, 1, 1, 1 }, spline.Knots);
            Assert.Equal(56.25, spline.Mid.Y, 6);

            // Условия окончания, как они записаны в детали.
            ExtrudeData boss = Node(tree, "Бобышка-Вытянуть1").Extrude, cut = Node(tree, "Вырез-Вытянуть1").Extrude,
                upToNext = Node(tree, "Бобышка-Вытянуть2").Extrude;
            Assert.Equal(EndKind.Blind, boss.Side1.Type);
            Assert.Equal(20, boss.Side1.Depth, 6);
            Assert.True(cut.Cut);
            Assert.Equal(EndKind.ThroughAll, cut.Side1.Type);
            Assert.Equal(EndKind.UpToNext, upToNext.Side1.Type);
            // The up-to-next extrusion points along negative Z.
            Assert.Equal(-1, upToNext.Direction.Z, 6);

            RevolveData rev = Node(tree, "Бобышка-Повернуть1").Revolve;
            // The revolve axis must be the one construction entity in Эскиз4, matched by its id.
            Assert.Equal(rev.AxisEntityId, Node(tree, "Эскиз4").Sketch.Entities.Single(e => e.Construction).Id);
            Assert.Equal(10, rev.AxisPoint.Z, 6);
            Assert.Equal(ChamferKind.TwoDistances, Node(tree, "Фаска1").Chamfer.Type);
            Assert.Equal(5, Assert.Single(Node(tree, "Скругление1").Fillet.Edges).Radius.Value, 6);

            FeatureNode holeNode = Node(tree, "Отверстие1");
            HoleData hole = holeNode.Hole;
            Assert.Equal(Node(tree, "Эскиз5").Id, hole.PlacementSketchId);
            Assert.Equal(60, Assert.Single(hole.Positions).X, 6);
            // Distances are rounded to 6 places because Assert.Equal compares the array elements
            // exactly.
            Assert.Equal(new[] { 15.0, 60.0 }, Assert.Single(hole.PositionRefs).Edges.Select(e => Math.Round(e.Distance, 6)));
            PatternData pattern = Node(tree, "Линейный массив1").Pattern;
            Assert.Equal(new[] { holeNode.Id }, pattern.SeedIds);
            Assert.True(pattern.Direction1Certain);
            Assert.Equal(1, pattern.Direction1.X, 6);
            MirrorData mirror = Node(tree, "Зеркальное отражение1").Mirror;
            Assert.Equal(new[] { holeNode.Id, Node(tree, "Линейный массив1").Id }, mirror.SeedIds);
            Assert.Equal(30, mirror.Plane.Origin.Y, 6);

            // МЦХ: после каждой операции с телом — по черте отката; итог — с габаритом.
            Assert.Equal(124274.3343, Node(tree, "Бобышка-Вытянуть1").MassAfter.Volume, 3);
            Assert.Null(Node(tree, "Эскиз1").MassAfter);
            Assert.Equal(35, tree.FinalMass.BoxMax.Z, 6);
            Assert.Equal(tree.Features.Last().MassAfter.Volume, tree.FinalMass.Volume, 6);
        }

        [Fact]
        public void CutAfterUnreadableFirstBodyStaysCutWithoutStepOracle()
        {
            // Первое тело даёт операция, которую перенос не читает (вытягивание по траектории).
            var part = JObject.Parse(File.ReadAllText(Sample()));
            // Only a temporary copy of the sample is modified, so the cut that follows now comes
            // after an unreadable first body.
            part["features"].Single(f => (string)f["name"] == "Бобышка-Вытянуть1")["type"] = "Sweep";
            string path = Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N") + ".sldprt");
            File.WriteAllText(path, part.ToString());
            try
            {
                // With StepOracle off, the cut must still be read as a cut and carry no notes.
                FeatureTree tree = ReadSample(path, new SwReadOptions { StepOracle = false });
                Assert.Equal(FeatureKind.Unsupported, Node(tree, "Бобышка-Вытянуть1").Kind);
                FeatureNode cut = Node(tree, "Вырез-Вытянуть1");
                Assert.True(cut.Extrude.Cut);
                Assert.Empty(cut.Notes);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TreeRoundTripsThroughJsonAndWrongFilesAreRefused()
        {
            FeatureTree tree = ReadSample();
            string dir = Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "tree.json");
                // Comparing the serialized text of the original and reloaded trees checks that
                // loading loses nothing Serialize writes.
                ConvertJson.Save(tree, path);
                FeatureTree back = ConvertJson.LoadTree(path);
                Assert.Equal(ConvertJson.Serialize(tree), ConvertJson.Serialize(back));
                Assert.Contains("\"Kind\": \"Extrude\"", File.ReadAllText(path));

                // Both an unknown Format and the current Format with Version 3 must be refused
                // with InvalidDataException.
                File.WriteAllText(path, "{ \"Format\": \"другое\", \"Version\": 1 }");
                Assert.Throws<InvalidDataException>(() => ConvertJson.LoadTree(path));
                File.WriteAllText(path, "{ \"Format\": \"" + FeatureTree.CurrentFormat + "\", \"Version\": 3 }");
                Assert.Throws<InvalidDataException>(() => ConvertJson.LoadTree(path));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BuilderReplaysSampleInKompas()
        {
            var kompas = new KompasApplication();
            ConversionReport report = KompasModelBuilder.Build(kompas, ReadSample(), new KompasBuildOptions { Visible = false }, out object model);
            var ops = ((KompasDocument)model).Data.Operations;
            ModelObjectData Op(string name) => ops.Single(o => o.Name == name);
            object P(string name, string key) => Op(name).Parameters[key];

            // Plane and axis operations are filtered out. The fillet and chamfer add no operation.
            // The hole's sketch appears as "Отверстие1 профиль" followed by the cut, so 16
            // features become these 12 names.
            Assert.Equal(new[] { "Эскиз1", "Бобышка-Вытянуть1", "Эскиз2", "Вырез-Вытянуть1", "Эскиз3", "Бобышка-Вытянуть2", "Эскиз4",
                "Бобышка-Повернуть1", "Отверстие1 профиль", "Отверстие1", "Линейный массив1", "Зеркальное отражение1" },
                ops.Where(o => !o.Type.StartsWith("plane") && !o.Type.StartsWith("axis")).Select(o => o.Name));
            Assert.All(ops, o => Assert.Null(o.Error));
            Assert.Equal(new[] { "line", "arc", "line", "line" }, Op("Эскиз1").Curves.Select(c => c.Type));
            Assert.Equal("nurbs", Op("Эскиз3").Curves[0].Type);
            Assert.Equal(new object[] { "bossExtrusion", "etBlind", 20.0 },
                new[] { Op("Бобышка-Вытянуть1").Type, P("Бобышка-Вытянуть1", "NormalType"), P("Бобышка-Вытянуть1", "NormalDepth") });
            Assert.Equal(new object[] { "cutExtrusion", "etThroughAll" }, new[] { Op("Вырез-Вытянуть1").Type, P("Вырез-Вытянуть1", "NormalType") });
            Assert.Equal(new object[] { "dtReverse", "etUpToNearSurface" }, new[] { P("Бобышка-Вытянуть2", "Direction"), P("Бобышка-Вытянуть2", "ReverseType") });
            // The Plane parameter holds an operation id; that operation is an offset plane at 35.
            // The mirror plane at 595 works the same way, with its offset of 30 matching
            // mirror.Plane.Origin.Y.
            Assert.Equal(35.0, ops.Single(o => o.Id == (int)P("Эскиз3", "Plane")).Parameters["Offset"]);
            Assert.Equal(360.0, P("Бобышка-Повернуть1", "NormalAngle"));
            Assert.Equal("cutRotated", Op("Отверстие1").Type);
            Assert.Equal(new object[] { 15.0, 2, Op("Отверстие1").Id },
                new[] { P("Линейный массив1", "Step1"), P("Линейный массив1", "Count1"), ((int[])P("Линейный массив1", "InitialObjects"))[0] });
            Assert.Equal(30.0, ops.Single(o => o.Id == (int)P("Зеркальное отражение1", "Plane")).Parameters["Offset"]);

            // Отчёт: каждая операция дошла до своей ветви построителя. Граней, рёбер и МЦХ у заменителя нет:
            // эскиз на грани и отверстие — приближённо, скругление и фаска — без рёбер, итог красный.
            Assert.Equal("Native Native Approximate Native NoGeometry Native Native NoGeometry Native Native Failed Failed NoGeometry Approximate Native Native",
                string.Join(" ", report.Features.Select(f => f.Status)));
            // Index 10 is Скругление1, the eleventh feature in the tree.
            Assert.Equal("не найдено ни одного ребра/грани для скругления", report.Features[10].Message);
            Assert.Equal(ConversionVerdict.Red, report.Verdict);
            Assert.Contains(report.Notes, n => n.StartsWith("МЦХ КОМПАС недоступны"));

            string saved = Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N") + ".m3d");
            try
            {
                // The saved file is read back with DocumentData.Read and must hold as many
                // operations as the model built in memory.
                Assert.True(KompasModelBuilder.SaveAs(kompas, model, saved, out string error), error);
                Assert.Equal(ops.Count, DocumentData.Read(saved).Operations.Count);
            }
            finally { File.Delete(saved); }
        }

        [Fact]
        public void ProbeRunsBothSyntheticTrees()
        {
            var kompas = new KompasApplication();
            var runs = new[]
            {
                (KompasProbe.SyntheticTree(), KompasProbe.RunSynthetic(kompas, s => { }, out object first)),
                (KompasProbe.SyntheticTree2(), KompasProbe.RunSynthetic(kompas, KompasProbe.SyntheticTree2(), s => { }, out object second)),
            };
            Assert.NotNull(first);
            Assert.NotNull(second);
            foreach (var (tree, report) in runs)
            {
                // Each report must list the tree's features by name in the same order, with none
                // Skipped.
                Assert.Equal(tree.Features.Select(f => f.Name), report.Features.Select(f => f.Name));
                Assert.DoesNotContain(report.Features, f => f.Status == OutcomeStatus.Skipped);
                Assert.Contains("ИТОГ", report.ToText());
            }
        }

        [Fact]
        public void VerdictCountsOnlyBrokenFeaturesAgainstMatchingGeometry()
        {
            ConversionReport Report(params OutcomeStatus[] statuses)
            {
                // Final.Match is true, so only the feature statuses decide the verdict.
                var r = new ConversionReport { Final = new MassComparison { Match = true } };
                r.Features.AddRange(statuses.Select(s => new FeatureOutcome { Status = s }));
                r.ComputeVerdict();
                return r;
            }
            // NoGeometry keeps Green and Approximate gives Yellow. Skipped or Failed gives Red,
            // even when Approximate is also present.
            Assert.Equal(ConversionVerdict.Green, Report(OutcomeStatus.Native, OutcomeStatus.NoGeometry).Verdict);
            Assert.Equal(ConversionVerdict.Yellow, Report(OutcomeStatus.Native, OutcomeStatus.Approximate).Verdict);
            Assert.Equal(ConversionVerdict.Red, Report(OutcomeStatus.Approximate, OutcomeStatus.Skipped).Verdict);
            Assert.Equal(ConversionVerdict.Red, Report(OutcomeStatus.Native, OutcomeStatus.Failed).Verdict);
        }
    }
}
