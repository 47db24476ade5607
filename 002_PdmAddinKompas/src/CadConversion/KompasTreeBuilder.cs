/*
 * Rebuilds a source CAD feature tree as a new KOMPAS-3D part and returns a ConversionReport. Build
 * opens the part and marks hole-placement sketches to skip. It then sends each FeatureNode, in
 * tree order, to a builder for its kind; the builder fills a FeatureOutcome and records what it
 * made in _built and _sketches, where later features find it. Most builders list parameter
 * variants and pass them to ApplyWithOracle, which re-applies them to one object, or to
 * ApplyRebuildVariants, which deletes and rebuilds. Either keeps the first variant whose mass
 * properties match the source's MassAfter. Faces, edges and vertices are found by point queries,
 * and built planes are reused through _planeCache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Kompas6Constants;
using KompasAPI7;
using PdmAddin.Kompas;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Переносит дерево операций в КОМПАС-3D штатными операциями: эскизы рисуются отрезками,
    /// окружностями, дугами, эллипсами и NURBS, плоскости берутся стандартные, смещённые или
    /// построенные, рёбра/грани/вершины ищутся по точкам. Каждый шаг, где это возможно,
    /// сверяется с МЦХ исходника.
    /// </summary>
    internal sealed class KompasTreeBuilder
    {
        /// <summary>
        /// Distance tolerance for a point lying on a plane, used by the sketch-plane check,
        /// PlaneSurfaceMatches, PlaneMatches and the axis-in-plane test. FindFace also uses it as
        /// the parallelism tolerance when it compares a face normal with the expected one.
        /// </summary>
        private const double PointTol = 1e-4;

        /// <summary>
        /// Object type for a plane without history, written as a cast from a bare number;
        /// CreateUnhistoriedPlane is its only user.
        /// </summary>
        private const Kompas6Constants3D.ksObj3dTypeEnum UnhistoriedPlaneType = (Kompas6Constants3D.ksObj3dTypeEnum)643;
        /// <summary>
        /// The enum values below are written as casts from small integers. Only these names are
        /// used in the rest of the class, so changing a number changes the KOMPAS option passed
        /// under that name everywhere.
        /// </summary>
        private const Kompas6Constants3D.ksRotatedTypeEnum RotatedByAngle = 0;
        private const Kompas6Constants3D.ksLoftBuildingType LoftByDefault = 0;
        private const Kompas6Constants3D.ksLoftBuildingType LoftTangent = (Kompas6Constants3D.ksLoftBuildingType)1;
        private const Kompas6Constants3D.ksHoleTypeEnum HoleSimple = 0;
        private const Kompas6Constants3D.ksHoleTypeEnum HoleCounterbore = (Kompas6Constants3D.ksHoleTypeEnum)1;
        private const Kompas6Constants3D.ksHoleTypeEnum HoleCountersink = (Kompas6Constants3D.ksHoleTypeEnum)2;
        private const Kompas6Constants3D.ksDepthTypeEnum DepthBlind = 0;
        private const Kompas6Constants3D.ksDepthTypeEnum DepthThroughAll = (Kompas6Constants3D.ksDepthTypeEnum)1;
        private const Kompas6Constants3D.ksEndFaceTypeEnum EndFaceFlat = 0;
        private const Kompas6Constants3D.ksEndFaceTypeEnum EndFaceCone = (Kompas6Constants3D.ksEndFaceTypeEnum)1;
        private const Kompas6Constants3D.ksCountersinkTypeEnum CountersinkByDiameter = 0;
        private const Kompas6Constants3D.ksChamferBuildingTypeEnum ChamferDistanceAngle = 0;
        private const Kompas6Constants3D.ksChamferBuildingTypeEnum ChamferTwoDistances = (Kompas6Constants3D.ksChamferBuildingTypeEnum)1;
        private const Kompas6Constants3D.ksPoint3DTypeEnum PointCartesian = (Kompas6Constants3D.ksPoint3DTypeEnum)1;
        private const Kompas6Constants3D.ksPoint3DSurfaceParamTypeEnum SurfaceParamUV = (Kompas6Constants3D.ksPoint3DSurfaceParamTypeEnum)1;
        private const Kompas6Constants3D.ksPoint3DSurfaceParamTypeEnum SurfaceParamOffset = (Kompas6Constants3D.ksPoint3DSurfaceParamTypeEnum)2;

        /// <summary>
        /// Host application supplied by the caller. Build adds one part document to it and mutes
        /// its messages through SilentScope while building. The document is left open so the caller
        /// can reach it through Document.
        /// </summary>
        private readonly IApplication _app;
        /// <summary>
        /// Options read throughout the build: Visible, Log, UseOracle, StepTolerance and
        /// FinalTolerance.
        /// </summary>
        private readonly KompasBuildOptions _opt;

        /// <summary>
        /// Set by Build: the new part document, its top part, and the same part cast to
        /// IModelContainer. Every operation, point, axis and plane is added through the container.
        /// </summary>
        private IKompasDocument3D _doc;
        private IPart7 _part;
        private IModelContainer _mc;
        /// <summary>
        /// Report of the current build. Expected reads its Allowances, so an allowance recorded by
        /// an earlier feature changes what every later step is compared against.
        /// </summary>
        private ConversionReport _report;

        /// <summary>
        /// Starts as an empty snapshot and moves to each non-failed feature's MassAfter. BuildNode
        /// compares an unsupported feature's MassAfter with it to decide whether skipping that
        /// feature loses geometry.
        /// </summary>
        private MassSnapshot _lastOracle;      // последняя МЦХ, по которой можно проверяться
        /// <summary>
        /// Once set, ApplyWithOracle and ApplyRebuildVariants take the first valid variant and
        /// attach only a reference comparison that does not affect the status.
        /// </summary>
        private bool _oracleBroken;            // после первого несовпадения справочно
        // МЦХ КОМПАС не считаются (ноль при построенной операции) — оракул выключен до конца сессии.
        private bool _massUnavailable;
        /// <summary>
        /// Guards the zero-volume test in ApplyWithOracle. A zero reading means "mass properties
        /// unavailable" only if no positive volume was ever read before.
        /// </summary>
        private bool _bodyEverMeasured;        // ненулевая масса между шагами однажды была
        /// <summary>
        /// Decides whether BuildExtrude and BuildLoft add the base-operation type as a second
        /// attempt. Any valid non-cut extrude, revolve or loft sets it.
        /// </summary>
        private bool _bodyExists;              // первая операция построена
        /// <summary>
        /// Once true, TryNativeHoles returns false for every later hole and BuildNativeHole throws,
        /// so all remaining holes go through revolve cuts.
        /// </summary>
        private bool _nativeHolesBroken = false;   // Holes3D.Add не работает в этом документе
        private bool _nativeHolePlacedOnce = false; // хоть одно встало на нужное место
        /// <summary>
        /// Text before the first comma of the last successful placement label; BuildNativeHole
        /// moves placements that start with it to the front for the next hole.
        /// </summary>
        private string _holePlacementHint;         // какой способ сработал для прошлого отверстия

        /// <summary>
        /// Built sketches keyed by source sketch id. BuildSketch fills it; extrude, revolve and
        /// ProfileSketch read it. A sketch that failed is absent, so any feature that uses it fails
        /// with "profile sketch not built".
        /// </summary>
        private readonly Dictionary<string, KompasSketchInfo> _sketches =
            new Dictionary<string, KompasSketchInfo>();

        // Описания эскизов и эскизы-подмножества для профилей, выбранных частью контуров.
        private readonly Dictionary<string, SketchData> _sketchData =
            new Dictionary<string, SketchData>();
        /// <summary>
        /// Subset sketches keyed by sketch id plus the sorted entity ids, so features that select
        /// the same contours in any order share one sketch.
        /// </summary>
        private readonly Dictionary<string, KompasSketchInfo> _subsetSketches =
            new Dictionary<string, KompasSketchInfo>();

        /// <summary>Что построено в этой операции (объекты КОМПАС).</summary>
        private readonly Dictionary<string, List<IModelObject>> _built =
            new Dictionary<string, List<IModelObject>>();

        // Эскизы точек отверстий: у <Hole> координаты уже есть.
        private readonly HashSet<string> _skipSketches = new HashSet<string>();

        /// <summary>
        /// Плоскости, уже построенные в КОМПАС: эскизы на одинаковых плоскостях ставятся на одну
        /// и ту же. Ключ — нормаль плюс точка.
        /// </summary>
        private readonly List<KeyValuePair<Frame3,IModelObject>> _planeCache =
            new List<KeyValuePair<Frame3,IModelObject>>();

        /// <summary>Длина "насквозь" — с запасом больше диагонали детали.</summary>
        private double _throughLength = 2000.0;

        /// <summary>
        /// Only stores its arguments; no document exists until Build runs.
        /// </summary>
        public KompasTreeBuilder(IApplication app, KompasBuildOptions opt)
        {
            _app = app;
            _opt = opt;
        }

        /// <summary>
        /// Null until Build creates the part. The document stays open after Build, so the caller
        /// can pass it to SaveAsFile.
        /// </summary>
        public IKompasDocument3D Document { get { return _doc; } }

        /// <summary>
        /// Messages are dropped when no log delegate is configured, so the many diagnostic calls
        /// cost only the string formatting.
        /// </summary>
        private void Log(string m) { if (_opt.Log != null) _opt.Log(m); }

        // ------------------------------------------------------------------
        public ConversionReport Build(FeatureTree tree)
        {
            // Runs the whole conversion and returns the filled report. The report starts with the
            // source's identity, the start time and the source's final mass; that mass is compared
            // with KOMPAS's final mass at the end.
            _report = new ConversionReport
            {
                SourceCad = tree.SourceCad, SourceFile = tree.SourceFile,
                TargetCad = "КОМПАС-3D", StartedAt = DateTime.Now,
                SourceMass = tree.FinalMass
            };
            // Reader notes are copied with a prefix so they stay distinct from the notes the
            // builders add.
            foreach (string n in tree.Notes) _report.Notes.Add("Читатель: " + n);

            // Every KOMPAS call of the build runs with messages hidden. The scope closes after the
            // final rebuild and before the final mass is taken.
            using (new SilentScope(_app, ksHideMessageEnum.ksHideMessageYes))
            {
                // The visibility flag from the options is passed straight to Documents.Add.
                _doc = (IKompasDocument3D)_app.Documents.Add(
                    DocumentTypeEnum.ksDocumentPart, _opt.Visible);
                _part = _doc.TopPart;
                // The cast requires the top part to implement IModelContainer. An invalid cast
                // throws here, outside the per-feature catch, and ends Build.
                _mc = (IModelContainer)_part;

                // Оси вращения по эскизам, на которых строятся операции вращения.
                var revolveAxes = CollectRevolveAxes(tree);

                // The comparison base for the first feature is an empty snapshot, so a leading
                // unsupported feature whose MassAfter has volume counts as changing the body.
                _lastOracle = new MassSnapshot();   // деталь пустая, V=0
                // Pre-pass over all features: each hole's placement sketch and any sketch ids it
                // lists are marked, and BuildNode later reports them as NoGeometry instead of
                // drawing them.
                foreach (FeatureNode node in tree.Features)
                {
                    if (node.Hole != null && node.Hole.PlacementSketchId != null) _skipSketches.Add(node.Hole.PlacementSketchId);
                    if (node.Hole != null && node.Hole.SketchIds != null)
                        foreach (string sid in node.Hole.SketchIds) _skipSketches.Add(sid);
                }
                // Computed once from the source's final box; BuildHole still raises it when the
                // current part is larger.
                _throughLength = ThroughLength(tree);

                // Features are built strictly in tree order. Later builders depend on _sketches,
                // _built, _planeCache and the body flag left by earlier ones.
                foreach (FeatureNode node in tree.Features)
                {
                    // The outcome starts with the node's identity and the reader's notes; the
                    // builder then sets Status, Message, Step and TargetName.
                    var oc = new FeatureOutcome
                    {
                        Id = node.Id, Name = node.Name, Kind = node.Kind, SourceType = node.SourceType
                    };
                    oc.Notes.AddRange(node.Notes);
                    var sw = Stopwatch.StartNew();
                    // An exception from a builder fails only this feature, and the loop continues
                    // with the next one.
                    try
                    {
                        BuildNode(node, oc, revolveAxes);
                    }
                    catch (Exception ex)
                    {
                        // The report gets the exception type and text; the full exception, with
                        // its stack, goes only to the log.
                        oc.Status = OutcomeStatus.Failed;
                        oc.Message = "Исключение: " + ex.GetType().Name + ": " + ex.Message;
                        Log("КОМПАС: " + node + " — " + ex);
                    }
                    // Time is recorded whether the feature succeeded, failed or threw.
                    oc.Seconds = sw.Elapsed.TotalSeconds;

                    // Единожды разошлось — дальнейшие расхождения уже следствия, а не причины.
                    if (!_oracleBroken && BreaksOracle(node, oc))
                    {
                        // Only the first breaking feature is named in the report; later skipped or
                        // failed features add no further note of this kind.
                        _oracleBroken = true;
                        _report.Notes.Add(
                            "Геометрия разошлась на операции «" + node.Name +
                            "» — дальше пошаговая сверка справочная");
                    }
                    // Only Failed is excluded here, so a Skipped or NoGeometry feature with a
                    // recorded MassAfter still becomes the base for the next unsupported feature.
                    if (node.MassAfter != null && oc.Status != OutcomeStatus.Failed)
                        _lastOracle = node.MassAfter;

                    // One log line per feature, e.g. "[Native] Extrude1 → name — message | step
                    // text". Each part is left out when its TargetName, Message or Step is null.
                    _report.Features.Add(oc);
                    Log(string.Format("КОМПАС: [{0}] {1}{2}",
                        oc.Status, node.Name, oc.TargetName != null ? " → " + oc.TargetName : "") +
                        (oc.Message != null ? " — " + oc.Message : "") +
                        (oc.Step != null ? " | " + oc.Step.Text : ""));
                }

                // Final regeneration of the whole model; a failure here is ignored so the report
                // is still produced.
                try { _part.RebuildModel(false); } catch { }
            }

            // The final mass includes the bounding box (withBox true) and is taken after the
            // silent scope has closed.
            _report.TargetMass = TakeMass(_doc, true, Log);
            // ApplyWithOracle sets this flag the first time a built operation measures zero volume
            // before any body was ever measured.
            if (_massUnavailable)
                _report.Notes.Add(
                    "МЦХ КОМПАС недоступны ни через API7, ни через API5 — пошаговая сверка " +
                    "не выполнялась, итог решает сравнение STEP");
            // The final check compares the source mass, adjusted by all recorded allowances, with
            // KOMPAS's mass, using the final tolerance rather than the per-step one.
            _report.Final = MassComparison.Compare(
                Expected(tree.FinalMass), _report.TargetMass, _opt.FinalTolerance);
            // When any allowance was recorded (for example a thread drill that differs from the
            // source), the final text says so.
            if (_report.Allowances.Count > 0)
                _report.Final.Text = "с учётом допущений: " + _report.Final.Text;
            _report.FinishedAt = DateTime.Now;
            // FinishedAt is set before ComputeVerdict, which works from the collected feature
            // outcomes and Final.
            _report.ComputeVerdict();
            return _report;
        }

        // ------------------------------------------------------------------
        #region Операции

        private void BuildNode(FeatureNode node, FeatureOutcome outcome,
            Dictionary<string,List<RevolveData>> revolveAxes)
        {
            // A suppressed feature gets NoGeometry, which BreaksOracle does not count, so step
            // checks continue for the following features.
            if (node.Suppressed)
            {
                outcome.Status = OutcomeStatus.NoGeometry;
                outcome.Message = "погашена в исходнике — не переносится";
                return;
            }
            switch (node.Kind)
            {
                case FeatureKind.Sketch:
                    // Sketches marked in the pre-pass are not drawn; the hole builders take the
                    // positions from the Hole description instead.
                    if (_skipSketches.Contains(node.Id))
                    {
                        outcome.Status = OutcomeStatus.NoGeometry;
                        outcome.Message = "эскиз размещения отверстий — отверстия строятся по его точкам";
                        return;
                    }
                    // axes stays null when no revolve uses this sketch. CreateKompasSketch accepts
                    // null and then draws no rotation axis.
                    List<RevolveData> axes;
                    revolveAxes.TryGetValue(node.Id, out axes);
                    BuildSketch(node, outcome, axes);
                    break;
                // 3D sketches produce nothing in KOMPAS; the operations that need their points
                // read them from the feature description.
                case FeatureKind.Sketch3D:
                    outcome.Status = OutcomeStatus.NoGeometry;
                    outcome.Message = "3D-эскиз: его точки операции берут из описания напрямую";
                    break;
                // Each Build* method sets the outcome itself, including Failed or Skipped with a
                // reason, and records what it made in _built.
                case FeatureKind.Loft: BuildLoft(node, outcome); break;
                case FeatureKind.Hole: BuildHole(node, outcome); break;
                case FeatureKind.LinearPattern: BuildLinearPattern(node, outcome); break;
                case FeatureKind.CircularPattern: BuildCircularPattern(node, outcome); break;
                case FeatureKind.Mirror: BuildMirror(node, outcome); break;
                case FeatureKind.Extrude: BuildExtrude(node, outcome); break;
                case FeatureKind.Revolve: BuildRevolve(node, outcome); break;
                case FeatureKind.Fillet: BuildFillet(node, outcome); break;
                case FeatureKind.Chamfer: BuildChamfer(node, outcome); break;
                case FeatureKind.RefPlane:
                case FeatureKind.RefAxis:
                    // Отдельной операцией не переносятся: плоскость строится на месте, когда она нужна.
                    outcome.Status = OutcomeStatus.NoGeometry;
                    outcome.Message = "вспомогательная геометрия: плоскость создаётся там, где на ней строится эскиз";
                    break;
                default:
                    // Остальные виды операций не переносятся; без вреда пропускается только та,
                    // что по МЦХ исходника тело не меняет.
                    bool changes = node.MassAfter == null ||
                        !MassComparison.Compare(_lastOracle, node.MassAfter, _opt.StepTolerance).Match;
                    // Example: last base volume 1000 and this feature's MassAfter 1000 within
                    // StepTolerance → NoGeometry. A MassAfter of 950, or none at all, gives
                    // Skipped, which BreaksOracle then counts as breaking.
                    outcome.Status = changes ? OutcomeStatus.Skipped : OutcomeStatus.NoGeometry;
                    outcome.Message = changes ? "перенос этого вида операции пока не реализован"
                        : "тело не меняет (по МЦХ исходника) — пропущена без последствий";
                    break;
            }
        }

        /// <summary>
        /// Операция, которая не перенесена или провалилась, ломает пошаговую сверку следующих.
        /// Вспомогательная геометрия не ломает.
        /// </summary>
        private static bool BreaksOracle(FeatureNode node, FeatureOutcome outcome)
        {
            // Sketches, reference planes, reference axes and 3D sketches never break the oracle,
            // whatever their status. For every other kind only Skipped and Failed break it;
            // Approximate and NoGeometry do not.
            if (node.Kind == FeatureKind.Sketch || node.Kind == FeatureKind.RefPlane ||
                node.Kind == FeatureKind.RefAxis || node.Kind == FeatureKind.Sketch3D)
                return false;
            return outcome.Status == OutcomeStatus.Skipped || outcome.Status == OutcomeStatus.Failed;
        }

        /// <summary>Операции вращения по id их эскиза.</summary>
        private static Dictionary<string,List<RevolveData>> CollectRevolveAxes(FeatureTree tree)
        {
            // Revolves are grouped by the sketch they use so BuildSketch can draw each one's axis;
            // several revolves may share a sketch. Revolves without a SketchId are left out here,
            // and BuildRevolve passes their data to ProfileSketch itself.
            var dict = new Dictionary<string,List<RevolveData>>();
            foreach (FeatureNode f in tree.Features)
                if (f.Kind == FeatureKind.Revolve && f.Revolve != null && f.Revolve.SketchId != null)
                {
                    List<RevolveData> list;
                    if (!dict.TryGetValue(f.Revolve.SketchId, out list)) dict[f.Revolve.SketchId] = list = new List<RevolveData>();
                    list.Add(f.Revolve);
                }
            return dict;
        }

        /// <summary>
        /// Перебор вариантов параметров одной операции: первый, чьи МЦХ совпали с исходником,
        /// принимается. Без оракула — первый построенный.
        /// </summary>
        private void ApplyWithOracle(FeatureNode node, FeatureOutcome outcome,
            IModelObject obj, IList<Variant> variants)
        {
            // Every variant acts on the same object obj, and each Apply overwrites the parameters
            // the previous one set. best keeps the built but mismatched variant with the smallest
            // relative volume error.
            MassComparison best = null; int bestIndex = -1;
            for (int i = 0; i < variants.Count; i++)
            {
                variants[i].Apply();
                bool updated = false;
                // Update's result is used only in the log text; validity is read separately
                // through SafeValid. If Update throws, updated stays false.
                try { updated = obj.Update(); }
                catch (Exception e) { Log("КОМПАС: Update '" + variants[i].Label + "' — " + e.Message); }
                // From the second variant on, the whole model is regenerated as well, with any
                // error ignored.
                if (i > 0) { try { _part.RebuildModel(false); } catch { } }
                bool valid = SafeValid(obj);
                // Oracle off (by option, no MassAfter, earlier divergence, or mass unavailable):
                // the first valid variant is accepted, and an invalid one falls through to the
                // next variant without any measurement.
                if (!_opt.UseOracle || node.MassAfter == null || _oracleBroken || _massUnavailable)
                {
                    if (valid)
                    {
                        outcome.Status = OutcomeStatus.Native;
                        if (variants.Count > 1) outcome.Notes.Add("вариант «" + variants[i].Label + "» (без проверки оракулом)");
                        if (variants[i].Approximate) MarkApproximate(outcome, "приближение: " + variants[i].Label);
                        // проверка шага всё равно нужна — справочно, без влияния на вердикт
                        if (_opt.UseOracle && node.MassAfter != null)
                        {
                            outcome.Step = MassComparison.Compare(Expected(node.MassAfter),
                                TakeMass(_doc, false, Log), _opt.StepTolerance);
                            outcome.Step.Text = "справочно (геометрия разошлась раньше): " + outcome.Step.Text;
                        }
                        return;
                    }
                }
                else if (!valid)
                {
                    Log(string.Format("КОМПАС: {0}: вариант «{1}» — операция не построена (Update={2})",
                        node.Name, variants[i].Label, updated));
                }
                else
                {
                    // Oracle on and the variant built: the mass of the whole part is taken and
                    // compared with the expected mass for this step.
                    var full = TakeMass(_doc, false, Log);
                    // Zero volume where the source expects some, with no positive reading ever
                    // seen, is taken to mean that KOMPAS does not compute mass here.
                    // _massUnavailable then sends every later step of the build down the no-oracle
                    // path. Example: source volume 1200, KOMPAS reports 0 on the first boss →
                    // oracle off, and this feature is Native.
                    if (full.Volume <= 0.0 && node.MassAfter.Volume > 0.0 && !_bodyEverMeasured)
                    {
                        _massUnavailable = true;
                        Log("КОМПАС: МЦХ модели не считаются (ноль при построенной операции) — оракул выключен");
                        outcome.Status = OutcomeStatus.Native;
                        outcome.Notes.Add("МЦХ КОМПАС недоступны — шаг не сверялся");
                        return;
                    }
                    // After one positive reading, a later zero is treated as a real mismatch
                    // rather than as unavailable mass.
                    if (full.Volume > 0.0) _bodyEverMeasured = true;
                    // Expected folds the recorded allowances into the source mass before the
                    // comparison with the step tolerance.
                    MassComparison cmp = MassComparison.Compare(Expected(node.MassAfter), full, _opt.StepTolerance);
                    Log("КОМПАС: " + node.Name + ": вариант «" + variants[i].Label + "» — " + cmp.Text);
                    if (cmp.Match)
                    {
                        // A match ends the search. A note names the chosen variant only when it
                        // was not the first one.
                        outcome.Status = OutcomeStatus.Native; outcome.Step = cmp;
                        if (i > 0) outcome.Notes.Add("неоднозначность разрешена оракулом: вариант «" + variants[i].Label + "»");
                        if (variants[i].Approximate) MarkApproximate(outcome, "приближение: " + variants[i].Label);
                        return;
                    }
                    // Mismatch: the variant is remembered if it comes closer in volume than any
                    // earlier one, and the search goes on.
                    if (best == null || cmp.VolumeRelError < best.VolumeRelError) { best = cmp; bestIndex = i; }
                }
            }

            // Reached when no variant was accepted. bestIndex is non-negative only in oracle mode
            // when at least one variant was built.
            if (bestIndex >= 0)
            {
                // МЦХ не совпали ни в одном — оставляем ближайший по объёму вариант.
                if (bestIndex != variants.Count - 1)
                {
                    variants[bestIndex].Apply();
                    try { obj.Update(); _part.RebuildModel(false); } catch { }
                }
                // The operation stays in the model but is marked Failed, and BreaksOracle counts
                // it.
                outcome.Status = OutcomeStatus.Failed;
                outcome.Step = best;
                outcome.Message = "построена, но МЦХ шага не совпали (лучший вариант «" +
                    variants[bestIndex].Label + "»)";
            }
            else
            {
                // Nothing was built (or, in no-oracle mode, nothing was valid): the object is
                // deleted. A message set earlier by the builder is kept in place of the generic
                // one.
                outcome.Status = OutcomeStatus.Failed;
                outcome.Message = outcome.Message ?? "КОМПАС не построил операцию ни в одном варианте";
                TryDelete(obj);
            }
        }

        /// <summary>
        /// A COM property read can throw on a broken object; that is reported as invalid instead of
        /// being propagated.
        /// </summary>
        private static bool SafeValid(IModelObject obj)
        {
            try { return obj.Valid; }
            catch { return false; }
        }

        /// <summary>
        /// Deletion goes through the object's Owner. Failures are only logged, so a rollback never
        /// aborts a build step.
        /// </summary>
        private void TryDelete(IModelObject obj)
        {
            try { if (obj.Owner != null) obj.Owner.Delete(); }
            catch (Exception e) { Log("КОМПАС: не удалось удалить неудачную операцию — " + e.Message); }
        }

        /// <summary>
        /// Масса, ожидаемая от КОМПАС-детали: исходная с учётом записанных допущений.
        /// Без допущений — сама исходная.
        /// </summary>
        private MassSnapshot Expected(MassSnapshot source)
        {
            // _report is read with a null-conditional because Expected may run outside Build.
            // Allowances from features already built shift the expected mass of every later step.
            return GeometryAllowance.Apply(source, _report?.Allowances);
        }

        internal static MassSnapshot TakeMass(IKompasDocument3D doc, bool withBox, Action<string> log)
        {
            // Thin wrapper over KompasMass.Take. withBox asks for the bounding box too; only the
            // final measurement in Build asks for it.
            return KompasMass.Take(doc, withBox, log);
        }

        /// <summary>
        /// Сохранение документа: удалить старый файл, сохранить новый, убедиться, что он появился.
        /// </summary>
        internal static bool SaveAsFile(IApplication app, IKompasDocument doc, string path, out string error)
        {
            // Saves the document to a path and returns false with a reason instead of throwing.
            error = null;
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { error = "старый файл не удалён: " + e.Message; return false; } // иначе проверка ниже нашла бы его
            using (new SilentScope(app, ksHideMessageEnum.ksHideMessageYes))
            {
                // SaveAs runs with KOMPAS messages hidden; an exception from it becomes the error
                // text.
                try { doc.SaveAs(path); }
                catch (Exception e) { error = e.Message; return false; }
            }
            // SaveAs can return without an exception and still leave no file, so the missing file
            // is the failure signal. The text gets KompasError's code and description when they
            // can be read.
            if (!File.Exists(path))
            {
                error = "файл не появился";
                try
                {
                    var ke = app.KompasError;
                    error = error + string.Format(" (KompasError {0}: {1})", ke?.Code, ke?.Description);
                }
                catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Выдавливание/вырез: o3d_bossExtrusion или o3d_cutExtrusion, для первой операции тела
        /// запасной o3d_baseExtrusion. Варианты направлений, глубин и тонкой стенки перебираются
        /// со сверкой по МЦХ.
        /// </summary>
        private void BuildExtrude(FeatureNode node, FeatureOutcome outcome)
        {
            // Extrusion builder. Unsupported combinations are reported as Skipped before anything
            // is created in KOMPAS.
            var d = node.Extrude;
            if (d == null) { Fail(outcome, "в описании нет параметров вытягивания"); return; }

            // A thin wall is accepted only when it is described and has no capped ends; a contour
            // selection only when its contours are described.
            bool thinOk = !d.Thin || (d.ThinWall != null && !d.ThinWall.CapEnds);
            bool profOk = !d.SelectedContours || d.Contours != null;
            if (!thinOk || !profOk || d.FlipSideToCut || Unsupported(d.Side1) || (d.Side2 != null && Unsupported(d.Side2)))
            {
                outcome.Status = OutcomeStatus.Skipped;
                outcome.Message = "вариант вытягивания пока не переносится (см. замечания)"; return;
            }

            KompasSketchInfo info;
            // A contour selection builds or reuses a subset sketch. Otherwise the whole source
            // sketch is looked up by id, and a missing id leaves info null.
            if (d.Contours != null) info = ProfileSketch(d.Contours, node.Name + " (контуры)", null, outcome);
            else if (d.SketchId == null || !_sketches.TryGetValue(d.SketchId, out info)) info = null;
            if (info == null) { Fail(outcome, "эскиз-профиль не построен"); return; }

            // dir is the sketch normal as KOMPAS sees it, reversed for cuts. sameSide says whether
            // the source direction agrees with it, and is true when the source gives no direction.
            // Example: normal (0,0,1), boss, source direction (0,0,-1) → dot −1 and sameSide
            // false, so the one-direction variants start with dtReverse.
            Vec3 dir = d.Cut ? -info.KNormal : info.KNormal;
            bool sameSide = d.Direction == null || d.Direction.Dot(dir) > 0.0;

            // MapEnd returns null, and may set outcome.Message, when a limiting face or vertex is
            // missing and no measured depth can replace it.
            MappedEnd m1 = MapEnd(d.Side1, outcome), m2 = null;
            if (d.Side2 != null) m2 = MapEnd(d.Side2, outcome);
            if (m1 == null || (d.Side2 != null && m2 == null))
            {
                Fail(outcome, outcome.Message != null ? outcome.Message : "ограничитель не найден"); return;
            }

            // The first pair keeps the exact limits. A second pair is added only when a side has a
            // fallback, and it replaces each such limit with its measured depth. Example: side 1
            // up to a found face with MeasuredDepth 12 → pairs (face, null) and (blind 12, null).
            var depthPairs = new List<KeyValuePair<MappedEnd,MappedEnd>>{ new KeyValuePair<MappedEnd,MappedEnd>(m1, m2) };
            if (m1.Fallback != null || (m2 != null ? m2.Fallback : null) != null)
                depthPairs.Add(new KeyValuePair<MappedEnd,MappedEnd>(m1.Fallback ?? m1, m2 != null ? (m2.Fallback ?? m2) : null));   // ограничитель не сработал — глубиной

            // A cut uses cutExtrusion and a boss uses bossExtrusion; baseExtrusion is added as a
            // second attempt only while no solid exists yet.
            var types = new List<Kompas6Constants3D.ksObj3dTypeEnum>
                { d.Cut ? Kompas6Constants3D.ksObj3dTypeEnum.o3d_cutExtrusion : Kompas6Constants3D.ksObj3dTypeEnum.o3d_bossExtrusion };
            if (!d.Cut && !_bodyExists)
                types.Add(Kompas6Constants3D.ksObj3dTypeEnum.o3d_baseExtrusion);
            // Each type gets the full variant list. The loop ends at the first type that leaves a
            // valid operation or an accepted status.
            foreach (var type in types)
            {
            // A new extrusion for each type. The profile sketch is set once before the variants,
            // which all reuse it.
            IExtrusion ext = _mc.Extrusions.Add(type);
            ext.Sketch = (Sketch)info.Sketch;
            try { ext.Name = node.Name; } catch { }

            // Null means that a wall was requested but the operation has no IThinParameters; the
            // new extrusion is removed and the feature fails.
            var thinVariants = ThinVariants(ext, d.ThinWall, outcome);
            if (thinVariants == null) { TryDelete(ext); Fail(outcome, outcome.Message); return; }

            // The draft direction is tried both ways only when a side has a non-zero draft angle.
            bool drafts = Math.Abs(d.Side1.DraftAngle) > 1e-9 || (d.Side2 != null && Math.Abs(d.Side2.DraftAngle) > 1e-9);
            var variants = new List<Variant>();
            foreach (var dp in depthPairs)
            {
                bool approx = dp.Key.Approximate || (dp.Value != null && dp.Value.Approximate);   // глубина взамен «до грани» — приближение
                var baseVariants = ExtrudeBaseVariants(ext, d, dp.Key, dp.Value, sameSide);
                // The variants are every combination of draft flip, wall variant and base variant
                // for each depth pair. Example: one direction, one depth, no draft, no wall →
                // 1×1×2 = 2 variants per pair, 4 with a fallback pair.
                foreach (bool flip in (drafts ? new[] { false, true } : new[] { false }))
                    foreach (var thin in thinVariants)
                        foreach (var bv in baseVariants)
                        {
                            // Loop values are copied into locals so that each lambda keeps its own
                            // choice.
                            Action<bool> apply = bv.Value; Action thinAction = thin.Value;
                            bool fl = flip;
                            // The label gives the base variant, then the draft flip, the wall, and
                            // the note of a replaced limit, so the log shows which combination was
                            // accepted.
                            string label = bv.Key + (fl ? ", уклон в другую сторону" : "") +
                                (thin.Key.Length > 0 ? ", " + thin.Key : "") +
                                (approx ? ", " + (dp.Key.Note ?? dp.Value?.Note ?? "глубиной") : "");
                            variants.Add(new Variant(label, () => { apply(fl); thinAction(); }, approx));
                        }
            }
            // Cleared so that any failure message now comes from ApplyWithOracle.
            outcome.Message = null;

            ApplyWithOracle(node, outcome, ext, variants);
            // A valid extrusion ends the type loop even when its mass did not match (status
            // Failed); only an unbuilt one lets the next type be tried.
            if (outcome.Status == OutcomeStatus.Native || outcome.Status == OutcomeStatus.Approximate || SafeValid(ext))
            {
                if (type == Kompas6Constants3D.ksObj3dTypeEnum.o3d_baseExtrusion)
                    outcome.Notes.Add("первая операция построена как o3d_baseExtrusion (o3d_bossExtrusion на пустой детали не сработал)");
                // Only a boss marks the body as existing; a cut does not.
                if (!d.Cut) _bodyExists = true;
                outcome.TargetName = SafeName(ext);
                // Recorded so that patterns and mirrors can use this extrusion as a seed.
                _built[node.Id] = new List<IModelObject> { ext };
                if (d.ThinWall != null) outcome.Notes.Add("тонкостенный элемент");
                return;
            }
            Log(string.Format("КОМПАС: {0}: тип {1} не построился — {2}", node.Name, type,
                types.Count > 1 ? "пробую следующий" : "больше вариантов нет"));
            }
        }

        private static KeyValuePair<MappedEnd,MappedEnd> Pair2(MappedEnd a, MappedEnd b)
        { return new KeyValuePair<MappedEnd,MappedEnd>(a, b); }


        /// <summary>
        /// Варианты условий вытягивания: от средней плоскости — полная и половинная глубина;
        /// в две стороны — как в исходнике и со сторонами переставленными; в одну сторону —
        /// прямое и обратное направление для каждой известной глубины.
        /// </summary>
        private List<KeyValuePair<string,Action<bool>>> ExtrudeBaseVariants(
            IExtrusion ext, ExtrudeData d, MappedEnd side1, MappedEnd side2, bool sameSide)
        {
            // Builds labelled setters that receive the draft-flip flag. The depth comes from the
            // mapped end when a measured depth replaced a limit, otherwise from the source side.
            var variants = new List<KeyValuePair<string,Action<bool>>>();
            if (d.MidPlane)
            {
                // Mid-plane: the same depth goes on both sides, once in full and once halved.
                // Example: depth 20 → one variant with 20 per side, one with 10.
                double depth = side1.Depth != null ? side1.Depth.Value : d.Side1.Depth;
                variants.Add(Pair("средняя плоскость, глубина полная", flip =>
                {
                    ext.Direction = Kompas6Constants3D.ksDirectionTypeEnum.dtMiddlePlane;
                    SetBothSides(ext, side1, d.Side1, depth, DraftOut(d, d.Side1, flip));
                }));
                variants.Add(Pair("средняя плоскость, глубина половинная", flip =>
                {
                    ext.Direction = Kompas6Constants3D.ksDirectionTypeEnum.dtMiddlePlane;
                    SetBothSides(ext, side1, d.Side1, depth / 2.0, DraftOut(d, d.Side1, flip));
                }));
            }
            else if (side2 != null)
            {
                // Two directions: with sameSide, side 1 goes to the normal side and side 2 to the
                // other; the second variant swaps which side gets which parameters.
                variants.Add(Pair("в обе стороны", flip =>
                {
                    ext.Direction = Kompas6Constants3D.ksDirectionTypeEnum.dtBoth;
                    ext.SetSideParameters(sameSide, side1.Type, side1.Depth != null ? side1.Depth.Value : d.Side1.Depth,
                        d.Side1.DraftAngle, DraftOut(d, d.Side1, flip), side1.Object);
                    ext.SetSideParameters(!sameSide, side2.Type, side2.Depth != null ? side2.Depth.Value : d.Side2.Depth,
                        d.Side2.DraftAngle, DraftOut(d, d.Side2, flip), side2.Object);
                }));
                variants.Add(Pair("в обе стороны, стороны переставлены", flip =>
                {
                    ext.Direction = Kompas6Constants3D.ksDirectionTypeEnum.dtBoth;
                    ext.SetSideParameters(!sameSide, side1.Type, side1.Depth != null ? side1.Depth.Value : d.Side1.Depth,
                        d.Side1.DraftAngle, DraftOut(d, d.Side1, flip), side1.Object);
                    ext.SetSideParameters(sameSide, side2.Type, side2.Depth != null ? side2.Depth.Value : d.Side2.Depth,
                        d.Side2.DraftAngle, DraftOut(d, d.Side2, flip), side2.Object);
                }));
            }
            else
            {
                // One direction: the main depth, plus AltDepth when MapEnd computed a positive one
                // for an offset-from-surface end.
                var depths = new List<double>();
                depths.Add(side1.Depth != null ? side1.Depth.Value : d.Side1.Depth);
                if (side1.AltDepth != null && side1.AltDepth.Value > 0) depths.Add(side1.AltDepth.Value);
                foreach (var depth in depths)
                {
                    // The depth appears in the label only when two depths are tried.
                    string sfx = depths.Count > 1 ? string.Format(", глубина {0:0.###}", depth) : "";
                    // For each depth the direction implied by sameSide comes first, and the
                    // opposite one follows as an extra try.
                    variants.Add(Pair((sameSide ? "прямое" : "обратное") + sfx, flip =>
                    {
                        ext.Direction = sameSide ? Kompas6Constants3D.ksDirectionTypeEnum.dtNormal : Kompas6Constants3D.ksDirectionTypeEnum.dtReverse;
                        SetBothSides(ext, side1, d.Side1, depth, DraftOut(d, d.Side1, flip));
                    }));
                    variants.Add(Pair((sameSide ? "обратное (перебор)" : "прямое (перебор)") + sfx, flip =>
                    {
                        ext.Direction = sameSide ? Kompas6Constants3D.ksDirectionTypeEnum.dtReverse : Kompas6Constants3D.ksDirectionTypeEnum.dtNormal;
                        SetBothSides(ext, side1, d.Side1, depth, DraftOut(d, d.Side1, flip));
                    }));
                }
            }
            return variants;
        }

        /// <summary>
        /// Параметры тонкой стенки через <see cref="IThinParameters"/>. К какой стороне отнести
        /// стенку, исходник и КОМПАС могут понимать по-разному, поэтому пробуются оба варианта.
        /// </summary>
        private List<KeyValuePair<string,Action>> ThinVariants(object operation, ThinSpec t, FeatureOutcome outcome)
        {
            // With no wall, the list holds one empty no-op entry, so callers multiply their
            // variants by one.
            var list = new List<KeyValuePair<string,Action>>();
            if (t == null) { list.Add(new KeyValuePair<string,Action>("", () => { })); return list; }
            var thin = operation as IThinParameters;
            if (thin == null) { outcome.Message = "у операции КОМПАС нет параметров тонкой стенки (IThinParameters)"; return null; }

            // The second thickness falls back to the first when it is not positive.
            double a = t.Thickness1, b = t.Thickness2 > 0 ? t.Thickness2 : t.Thickness1;
            // on builds a deferred SetThinParameters call for one direction and two thicknesses.
            Func<Kompas6Constants3D.ksDirectionTypeEnum,double,double,Action> on = (type,p,n) => () => thin.SetThinParameters(true, type, p, n);
            switch (t.Type)
            {
                case 2:   // от средней плоскости
                    // Example: thickness 2 → a full wall (2, 2) and a half wall (1, 1).
                    list.Add(new KeyValuePair<string,Action>("стенка от средней, полная", on(Kompas6Constants3D.ksDirectionTypeEnum.dtMiddlePlane, a, a)));
                    list.Add(new KeyValuePair<string,Action>("стенка от средней, половинная", on(Kompas6Constants3D.ksDirectionTypeEnum.dtMiddlePlane, a / 2, a / 2))); break;
                case 3:   // в обе стороны
                    // Both ways: thicknesses as given and swapped. Example a = 2, b = 0.5 → (2,
                    // 0.5), then (0.5, 2).
                    list.Add(new KeyValuePair<string,Action>("стенка в обе стороны", on(Kompas6Constants3D.ksDirectionTypeEnum.dtBoth, a, b)));
                    list.Add(new KeyValuePair<string,Action>("стенка в обе стороны, переставлены", on(Kompas6Constants3D.ksDirectionTypeEnum.dtBoth, b, a))); break;
                case 1:   // в обратную
                    // A one-sided wall is tried first on the side the source states and then on
                    // the other side; the unused side gets thickness 0.
                    list.Add(new KeyValuePair<string,Action>("стенка в обратную сторону", on(Kompas6Constants3D.ksDirectionTypeEnum.dtReverse, 0, a)));
                    list.Add(new KeyValuePair<string,Action>("стенка в прямую сторону", on(Kompas6Constants3D.ksDirectionTypeEnum.dtNormal, a, 0))); break;
                default:  // в прямую
                    list.Add(new KeyValuePair<string,Action>("стенка в прямую сторону", on(Kompas6Constants3D.ksDirectionTypeEnum.dtNormal, a, 0)));
                    list.Add(new KeyValuePair<string,Action>("стенка в обратную сторону", on(Kompas6Constants3D.ksDirectionTypeEnum.dtReverse, 0, a))); break;
            }
            return list;
        }

        /// <summary>
        /// Writes the same end type, depth, draft and limiting object for both the normal and the
        /// reverse side.
        /// </summary>
        private static void SetBothSides(IExtrusion ext, MappedEnd m, EndSpec s, double depth, bool draftOutward)
        {
            ext.SetSideParameters(true, m.Type, depth, s.DraftAngle, draftOutward, m.Object);
            ext.SetSideParameters(false, m.Type, depth, s.DraftAngle, draftOutward, m.Object);
        }

        /// <summary>
        /// A cut inverts the source's draft-outward flag, and the flip is then applied by XOR.
        /// Example: boss, outward true, flip true → false; cut, outward true, flip false → false.
        /// </summary>
        private static bool DraftOut(ExtrudeData d, EndSpec s, bool flip)
        {
            return (d.Cut ? !s.DraftOutward : s.DraftOutward) ^ flip;
        }

        private static KeyValuePair<string,Action<bool>> Pair(string label, Action<bool> apply)
        {
            return new KeyValuePair<string,Action<bool>>(label, apply);
        }

        private static bool Unsupported(EndSpec s)
        {
            // Ends that cannot be expressed: no spec, up to body, or unknown; up to vertex with
            // neither a point nor a measured depth; offset from surface without a measured depth.
            if (s == null || s.Type == EndKind.UpToBody || s.Type == EndKind.Unknown) return true;
            if (s.Type == EndKind.UpToVertex && s.RefPoint == null && !s.MeasuredDepth.HasValue) return true;
            if (s.Type == EndKind.OffsetFromSurface) return !s.MeasuredDepth.HasValue;
            return false;
        }

        /// <summary>
        /// A blind end standing in for a limit. It is always marked approximate, and its note names
        /// what it replaced.
        /// </summary>
        private static MappedEnd ByDepth(double depth, string note)
        {
            return new MappedEnd
            {
                Type = Kompas6Constants3D.ksEndTypeEnum.etBlind, Depth = depth, Approximate = true, Note = note
            };
        }

        /// <summary>
        /// Maps a source end condition to a KOMPAS end type, looking up limiting faces and vertices
        /// in the current model.
        /// </summary>
        private MappedEnd MapEnd(EndSpec s, FeatureOutcome outcome)
        {
            switch (s.Type)
            {
                case EndKind.Blind:
                // Mid-plane maps to a plain blind end; the middle-plane direction is set
                // separately in ExtrudeBaseVariants.
                case EndKind.MidPlane:
                    return new MappedEnd { Type = Kompas6Constants3D.ksEndTypeEnum.etBlind };
                case EndKind.ThroughAll:
                    return new MappedEnd { Type = Kompas6Constants3D.ksEndTypeEnum.etThroughAll };
                case EndKind.UpToNext:
                    return new MappedEnd { Type = Kompas6Constants3D.ksEndTypeEnum.etUpToNearSurface };
                case EndKind.UpToSurface:
                {
                    // The face is searched at the reference point and filtered by the reference
                    // normal when there is one. The measured depth, when present, becomes the
                    // fallback either way.
                    IModelObject face = s.RefPoint != null ? FindFace(s.RefPoint, s.RefNormal, false) : null;
                    MappedEnd byDepth = s.MeasuredDepth.HasValue ? ByDepth(s.MeasuredDepth.Value, "«до поверхности» заменено глубиной") : null;
                    if (face == null)
                    {
                        if (byDepth != null)
                        {
                            outcome.Notes.Add(string.Format("грань-ограничитель не найдена по точке {0} — взята измеренная глубина", s.RefPoint));
                            return byDepth;
                        }
                        outcome.Message = string.Format("грань-ограничитель не найдена по точке {0}", s.RefPoint);
                        return null;
                    }
                    // Face found: exact up-to-surface, with the measured depth kept as the
                    // fallback for the second depth pair.
                    return new MappedEnd { Type = Kompas6Constants3D.ksEndTypeEnum.etUpToSurfaceTo, Object = face, Fallback = byDepth };
                }
                case EndKind.OffsetFromSurface:
                {
                    // MeasuredDepth has a value here, because Unsupported rejects this end kind
                    // without one and BuildExtrude calls Unsupported before MapEnd.
                    MappedEnd m = ByDepth(s.MeasuredDepth.Value, "«на расстоянии от поверхности» заменено глубиной");
                    // The alternative depth is the surface distance plus or minus the offset.
                    // Example: distance 30, offset 5 → 35, or 25 when the offset is reversed.
                    if (s.SurfaceDistance.HasValue)
                        m.AltDepth = s.SurfaceDistance.Value + (s.ReverseOffset ? -s.Offset : s.Offset);
                    return m;
                }
                case EndKind.UpToVertex:
                {
                    // Same scheme as up-to-surface but with a vertex: without one, the measured
                    // depth is used and noted; without either, the end fails.
                    MappedEnd byDepth = s.MeasuredDepth.HasValue ? ByDepth(s.MeasuredDepth.Value, "«до вершины» заменено глубиной") : null;
                    IModelObject vertex = s.RefPoint != null ? FindVertex(s.RefPoint) : null;
                    if (vertex != null)
                        return new MappedEnd { Type = Kompas6Constants3D.ksEndTypeEnum.etUpToVertexTo, Object = vertex, Fallback = byDepth };
                    if (byDepth != null)
                    {
                        outcome.Notes.Add(string.Format("вершина-ограничитель не найдена по точке {0} — взята измеренная глубина", s.RefPoint));
                        return byDepth;
                    }
                    outcome.Message = string.Format("вершина-ограничитель не найдена по точке {0}", s.RefPoint);
                    return null;
                }
                default:
                    // Any other kind fails, and its name appears in the message.
                    outcome.Message = string.Format("условие окончания {0} не поддерживается", s.Type);
                    return null;
            }
        }

        private void BuildRevolve(FeatureNode node, FeatureOutcome outcome)
        {
            // Revolve builder. It reports Skipped when a wall or a contour selection is flagged
            // but not described.
            var d = node.Revolve;
            if (d == null) { Fail(outcome, "в описании нет параметров вращения"); return; }
            if ((d.Thin && d.ThinWall == null) || (d.SelectedContours && d.Contours == null))
            {
                outcome.Status = OutcomeStatus.Skipped;
                outcome.Message = "вариант вращения пока не переносится (см. замечания)"; return;
            }

            KompasSketchInfo info;
            // This revolve is passed along so that its axis is drawn into the subset sketch too.
            if (d.Contours != null) info = ProfileSketch(d.Contours, node.Name + " (контуры)", new List<RevolveData> { d }, outcome);
            else if (d.SketchId == null || !_sketches.TryGetValue(d.SketchId, out info)) info = null;
            if (info == null) { Fail(outcome, "эскиз-профиль не построен"); return; }

            IRotated rot = _mc.Rotateds.Add(d.Cut ? Kompas6Constants3D.ksObj3dTypeEnum.o3d_cutRotated
                                                  : Kompas6Constants3D.ksObj3dTypeEnum.o3d_bossRotated);
            rot.Profile = info.Sketch;
            // Name and toroid flag are set on a best-effort basis; an exception from either is
            // ignored.
            try { rot.Name = node.Name; } catch { }
            try { rot.ToroidShapeType = false; } catch { }

            // The turn is full when RevolveType is 3 or more, or when angle 1 is 360. A full turn
            // uses 360° and drops the half-angle and opposite-direction extras. RevolveType modulo
            // 3 picks the scheme: 1 mid-plane, 2 two directions, 0 one direction. Example:
            // RevolveType 4 → full and mid-plane, a single variant at 360°.
            bool full = d.RevolveType >= 3 || Math.Abs(d.Angle1 - 360.0) < 1e-9;
            double a1 = full ? 360.0 : d.Angle1;
            double a2 = d.Angle2;
            var variants = new List<Variant>();
            switch (d.RevolveType % 3)
            {
                case 1:
                    variants.Add(new Variant("средняя плоскость, угол полный",
                        () => SetRotationBoth(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtMiddlePlane, a1)));
                    if (!full)
                        variants.Add(new Variant("средняя плоскость, угол половинный",
                            () => SetRotationBoth(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtMiddlePlane, a1 / 2.0)));
                    break;
                case 2:
                    // Two directions: angle 1 on the normal side and angle 2 on the reverse side,
                    // then the same with the angles swapped.
                    variants.Add(new Variant("в две стороны", () =>
                    {
                        SetRotation(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtBoth, true, a1);
                        SetRotation(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtBoth, false, a2);
                    }));
                    variants.Add(new Variant("в две стороны, стороны переставлены", () =>
                    {
                        SetRotation(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtBoth, true, a2);
                        SetRotation(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtBoth, false, a1);
                    }));
                    break;
                default:
                    // One direction: the source's own direction first; the other direction is
                    // added only for a partial turn.
                    bool reverse = d.Reverse;
                    variants.Add(new Variant(reverse ? "обратное" : "прямое", () => SetRotationBoth(rot,
                        reverse ? Kompas6Constants3D.ksDirectionTypeEnum.dtReverse : Kompas6Constants3D.ksDirectionTypeEnum.dtNormal, a1)));
                    if (!full)
                        variants.Add(new Variant(reverse ? "прямое (перебор)" : "обратное (перебор)", () => SetRotationBoth(rot,
                            reverse ? Kompas6Constants3D.ksDirectionTypeEnum.dtNormal : Kompas6Constants3D.ksDirectionTypeEnum.dtReverse, a1)));
                    break;
            }

            var thinVariants = ThinVariants(rot, d.ThinWall, outcome);
            if (thinVariants == null) { TryDelete(rot); Fail(outcome, outcome.Message); return; }
            // With a wall, every wall variant is combined with every direction variant, wall
            // varying slowest; without a wall the direction variants are used as they are.
            if (d.ThinWall != null)
            {
                var combined = new List<Variant>();
                foreach (var thin in thinVariants)
                    foreach (var v in variants)
                    {
                        Action apply = v.Apply; Action thinAction = thin.Value;
                        combined.Add(new Variant(v.Label + ", " + thin.Key, () => { apply(); thinAction(); }));
                    }
                variants = combined;
            }

            ApplyWithOracle(node, outcome, rot, variants);
            // The revolve counts as built whenever it is valid, even if the oracle marked it
            // Failed for a mass mismatch; an unbuilt one was already deleted by ApplyWithOracle.
            if (SafeValid(rot))
            {
                if (!d.Cut) _bodyExists = true;
                outcome.TargetName = SafeName(rot);
                _built[node.Id] = new List<IModelObject> { rot };
            }
        }

        private static void SetRotationBoth(IRotated rot, Kompas6Constants3D.ksDirectionTypeEnum direction, double angle)
        {
            // SetRotation sets Direction and the normal-side angle; the reverse side then gets the
            // same angle, also by angle type.
            SetRotation(rot, direction, true, angle);
            rot.set_RotatedType(false, RotatedByAngle);
            rot.set_Angle(false, angle);
        }

        private static void SetRotation(IRotated rot, Kompas6Constants3D.ksDirectionTypeEnum direction, bool normalSide, double angle)
        {
            // Sets the shared Direction, and the angle type and angle of one side. Two-direction
            // variants call it twice with the same Direction.
            rot.Direction = direction;
            rot.set_RotatedType(normalSide, RotatedByAngle);
            rot.set_Angle(normalSide, angle);
        }

        /// <summary>Скругление: рёбра группируются по радиусу, на каждую группу — своя операция.</summary>
        private void BuildFillet(FeatureNode node, FeatureOutcome outcome)
        {
            // Fillet builder: one KOMPAS fillet for each distinct radius.
            var d = node.Fillet;
            if (d == null) { Fail(outcome, "в описании нет параметров скругления"); return; }
            // Only source fillet type 0 without asymmetry is carried over; others are Skipped.
            if (d.SourceFilletType != 0 || d.Asymmetric)
            {
                outcome.Status = OutcomeStatus.Skipped;
                outcome.Message = "вид скругления пока не переносится (см. замечания)"; return;
            }

            // An edge without its own radius uses the feature radius. Rounding to 6 decimals puts
            // 2.0000001 and 2 into one group.
            var groups = d.Edges.GroupBy(e => Math.Round(e.Radius ?? d.Radius, 6)).ToList();
            var fillets = new List<IFillet>();
            // missing counts edges and faces that were not found. When it is positive, a Native
            // result is turned into Failed at the end.
            int missing = 0;
            bool facesAdded = false;
            foreach (var group in groups)
            {
                var objs = new List<object>();
                foreach (EdgeRef r in group)
                {
                    IModelObject edge = FindEdge(r);
                    if (edge != null) objs.Add(edge);
                    else
                    {
                        missing++;
                        outcome.Notes.Add(string.Format("ребро не найдено: середина {0}, концы {1}–{2}", r.Mid, r.Start, r.End));
                    }
                }
                // The feature's faces go only into the first group's fillet, so no face is given
                // to two fillets.
                if (!facesAdded)
                {
                    foreach (FaceRef fr in d.Faces)
                    {
                        IModelObject face = FindFace(fr.Point, fr.Normal, false);
                        if (face != null) objs.Add(face);
                        else
                        {
                            missing++;
                            outcome.Notes.Add(string.Format("грань скругления не найдена по точке {0}", fr.Point));
                        }
                    }
                    facesAdded = true;
                }
                // A group in which nothing was found creates no fillet.
                if (objs.Count == 0) continue;

                IFillet fillet = _mc.Fillets.Add();
                fillet.BaseObjects = objs.ToArray();
                fillet.Radius1 = group.Key;
                try { fillet.Tangent = d.Tangent; } catch { }
                try { fillet.Name = groups.Count > 1 ? string.Format("{0} R{1:0.###}", node.Name, group.Key) : node.Name; } catch { }
                fillets.Add(fillet);
            }
            // Faces but no edges: a single fillet on the faces found, with the feature radius.
            if (groups.Count == 0 && d.Faces.Count > 0)
            {
                object[] faces = d.Faces.Select(fr => (object)FindFace(fr.Point, fr.Normal, false)).Where(o => o != null).ToArray();
                if (faces.Length > 0)
                {
                    IFillet fillet = _mc.Fillets.Add();
                    fillet.BaseObjects = faces;
                    fillet.Radius1 = d.Radius;
                    try { fillet.Tangent = d.Tangent; } catch { }
                    fillets.Add(fillet);
                }
            }
            if (fillets.Count == 0) { Fail(outcome, "не найдено ни одного ребра/грани для скругления"); return; }

            // ApplyWithOracle updates and checks only the last fillet; its single variant updates
            // all the earlier ones first, so the measured mass includes every group.
            IFillet last = fillets[fillets.Count - 1];
            ApplyWithOracle(node, outcome, last, new List<Variant> { new Variant("как в исходнике", () =>
            {
                for (int i = 0; i < fillets.Count - 1; i++) fillets[i].Update();
            }) });
            outcome.TargetName = string.Join(", ", fillets.Select(f => SafeName(f)));
            _built[node.Id] = new List<IModelObject>(fillets);
            // Missing elements turn Native into Failed; an Approximate or Failed status is left as
            // it is.
            if (missing > 0 && outcome.Status == OutcomeStatus.Native)
            {
                outcome.Status = OutcomeStatus.Failed;
                outcome.Message = string.Format("не найдено {0} элементов из исходных", missing);
            }
        }

        /// <summary>Фаска: рёбра группируются по признаку перевёрнутой стороны.</summary>
        private void BuildChamfer(FeatureNode node, FeatureOutcome outcome)
        {
            // Chamfer builder; only the two-distance and the distance-angle kinds are carried
            // over.
            var d = node.Chamfer;
            if (d == null) { Fail(outcome, "в описании нет параметров фаски"); return; }
            if (d.Type != ChamferKind.TwoDistances && d.Type != ChamferKind.DistanceAngle)
            {
                outcome.Status = OutcomeStatus.Skipped;
                outcome.Message = "вид фаски пока не переносится"; return;
            }

            var chamfers = new List<KeyValuePair<IChamfer,bool>>();
            int missing = 0;
            // Edges are grouped by their flipped flag (missing counts as false), and each group
            // gets one chamfer.
            foreach (var group in d.Edges.GroupBy(e => e.Flipped.GetValueOrDefault()))
            {
                var objs = new List<object>();
                foreach (EdgeRef r in group)
                {
                    IModelObject edge = FindEdge(r);
                    if (edge != null) objs.Add(edge);
                    else
                    {
                        missing++;
                        outcome.Notes.Add(string.Format("ребро не найдено: середина {0}", r.Mid));
                    }
                }
                if (objs.Count == 0) continue;

                IChamfer ch = _mc.Chamfers.Add();
                ch.BaseObjects = objs.ToArray();
                if (d.Type == ChamferKind.TwoDistances)
                {
                    ch.BuildingType = ChamferTwoDistances;
                    ch.Distance1 = d.Distance1;
                    ch.Distance2 = d.Distance2;
                }
                else
                {
                    ch.BuildingType = ChamferDistanceAngle;
                    ch.Distance1 = d.Distance1;
                    ch.Angle = d.Angle;
                }
                try { ch.Tangent = d.Tangent; } catch { }
                try { ch.Name = node.Name; } catch { }
                chamfers.Add(new KeyValuePair<IChamfer,bool>(ch, group.Key));
            }
            if (chamfers.Count == 0) { Fail(outcome, "не найдено ни одного ребра для фаски"); return; }

            // Equal distances, or 45° in distance-angle mode, give the same shape with the sides
            // swapped, so the swapped variant is added only for asymmetric chamfers.
            bool symmetric = d.Type == ChamferKind.TwoDistances
                ? Math.Abs(d.Distance1 - d.Distance2) < 1e-9
                : Math.Abs(d.Angle - 45.0) < 1e-9;
            var variants = new List<Variant> { new Variant("стороны как в исходнике", () => SetChamferSides(chamfers, false)) };
            if (!symmetric)
                variants.Add(new Variant("стороны переставлены", () => SetChamferSides(chamfers, true)));

            // The last chamfer is the object ApplyWithOracle updates and checks; each variant
            // updates the other chamfers through SetChamferSides.
            ApplyWithOracle(node, outcome, chamfers[chamfers.Count - 1].Key, variants);
            outcome.TargetName = string.Join(", ", chamfers.Select(c => SafeName(c.Key)));
            _built[node.Id] = chamfers.Select(c => (IModelObject)c.Key).ToList();
            if (missing > 0 && outcome.Status == OutcomeStatus.Native)
            {
                outcome.Status = OutcomeStatus.Failed;
                outcome.Message = string.Format("не найдено {0} рёбер из исходных", missing);
            }
        }

        private static void SetChamferSides(List<KeyValuePair<IChamfer,bool>> chamfers, bool invert)
        {
            // Each chamfer's Direction is its group's flipped flag XOR invert. All but the last
            // are updated here, and the last is updated by ApplyWithOracle.
            for (int i = 0; i < chamfers.Count; i++)
            {
                chamfers[i].Key.Direction = chamfers[i].Value ^ invert;
                if (i < chamfers.Count - 1) chamfers[i].Key.Update();
            }
        }

        private IEnumerable<object> ObjectsAt(Vec3 p, double epsilon)
        {
            // Queries with tolerance epsilon when it is positive, exactly otherwise. The COM
            // result becomes a sequence: object[] as is, any other Array cast element by element,
            // a single object wrapped, null or an exception as empty.
            object raw = null;
            try
            {
                raw = epsilon > 0.0
                    ? _part.FindObjectsByPointEx(p.X, p.Y, p.Z, false, epsilon)
                    : _part.FindObjectsByPoint(p.X, p.Y, p.Z, false);
            }
            catch (Exception e) { Log(string.Format("КОМПАС: FindObjectsByPoint{0} — {1}", p, e.Message)); }
            var arr = raw as object[];
            if (arr != null) return arr;
            var array = raw as Array;
            if (array != null) return array.Cast<object>();
            if (raw == null) return new object[0];
            return new[] { raw };
        }

        private IModelObject FindFace(Vec3 point, Vec3 normal, bool planarOnly)
        {
            // Searches exactly first and then within 0.001. With planarOnly a face must be planar.
            // With a normal given, the face normal at the projected point must be parallel to it
            // within PointTol; a face whose normal cannot be computed is accepted.
            foreach (double eps in new[] { 0.0, 0.001 })
                foreach (object o in ObjectsAt(point, eps))
                {
                    var face = o as IFace;
                    if (face == null) continue;
                    if (planarOnly && !SafePlanar(face)) continue;
                    if (normal != null)
                    {
                        Vec3 n = FaceNormal(face, point);
                        if (n != null && !n.IsParallelTo(normal, PointTol)) continue;
                    }
                    return face;
                }
            return null;
        }

        private static bool SafePlanar(IFace face)
        {
            // A failing IsPlanar read counts as not planar, so the face is excluded from
            // planar-only searches.
            try { return face.IsPlanar; }
            catch { return false; }
        }

        private static Vec3 FaceNormal(IFace face, Vec3 p)
        {
            // Projects the point onto the face to get its UV, then reads the normal at that UV;
            // any failure returns null.
            try
            {
                double u, v, nx, ny, nz;
                if (face.NearPointProjection(p.X, p.Y, p.Z, out u, out v) &&
                    face.GetNormal(u, v, out nx, out ny, out nz))
                    return new Vec3(nx, ny, nz).Normalized();
            }
            catch { }
            return null;
        }

        /// <summary>Ребро по средней точке; при известных концах — то, чьи концы совпали.</summary>
        private IModelObject FindEdge(EdgeRef r)
        {
            if (r == null || r.Mid == null) return null;
            // seen collects what was found at the point, for the log line written when no edge
            // matches.
            var seen = new List<string>();
            // Each tolerance pass first looks for an edge whose ends match the reference. An edge
            // with unreadable ends, or any edge when the reference has no ends, becomes that
            // pass's fallback, used only if nothing matched in the same pass.
            foreach (double eps in new[] { 0.0, 0.001 })
            {
                IModelObject fallback = null;
                foreach (object o in ObjectsAt(r.Mid, eps))
                {
                    var edge = o as IEdge;
                    if (edge == null) { seen.Add(o != null ? o.GetType().Name : "null"); continue; }
                    // Sketch curves and bodiless edges are skipped, as IsSketchCurve decides.
                    if (IsSketchCurve(edge)) { seen.Add("кривая эскиза"); continue; }

                    Vec3 p0 = null, p1 = null;
                    try
                    {
                        double x, y, z;
                        if (edge.GetPoint(true, out x, out y, out z)) p0 = new Vec3(x, y, z);
                        if (edge.GetPoint(false, out x, out y, out z)) p1 = new Vec3(x, y, z);
                    }
                    catch { }
                    seen.Add(string.Format("ребро {0}–{1}", p0, p1));

                    if (p0 == null || p1 == null || r.Start == null || r.End == null)
                    {
                        if (fallback == null) fallback = edge;
                        continue;
                    }
                    // A closed reference matches an edge whose own ends coincide; otherwise both
                    // ends must lie within 0.001 of the reference ends, in either order.
                    bool closed = r.Closed && p0.DistanceTo(p1) < 0.001;
                    bool match = closed ||
                        (p0.DistanceTo(r.Start) < 0.001 && p1.DistanceTo(r.End) < 0.001) ||
                        (p0.DistanceTo(r.End) < 0.001 && p1.DistanceTo(r.Start) < 0.001);
                    if (match)
                    {
                        Log(string.Format("КОМПАС: ребро по точке {0}: найдено {1}–{2}", r.Mid, p0, p1));
                        return edge;
                    }
                }
                if (fallback != null)
                {
                    Log(string.Format("КОМПАС: ребро по точке {0}: концы не прочитаны, взято первое ребро в точке", r.Mid));
                    return fallback;
                }
            }
            Log(string.Format("КОМПАС: ребро по точке {0} (концы {1}–{2}) НЕ найдено; в точке: ", r.Mid, r.Start, r.End) +
                (seen.Count == 0 ? "ничего" : string.Join("; ", seen)));
            return null;
        }

        private IModelObject FindVertex(Vec3 p)
        {
            // Exact search, then within 0.001. Sketch vertices and vertices without a body are
            // passed over; a vertex whose properties throw is accepted.
            foreach (double eps in new[] { 0.0, 0.001 })
                foreach (object o in ObjectsAt(p, eps))
                {
                    var vertex = o as IVertex;
                    if (vertex == null) continue;
                    try
                    {
                        if (vertex.IsSketchVertex || vertex.Body == null) continue;
                    }
                    catch { }
                    return vertex;
                }
            Log(string.Format("КОМПАС: вершина по точке {0} не найдена", p));
            return null;
        }

        private static bool IsSketchCurve(IEdge edge)
        {
            // An edge flagged as a sketch edge, or one without a body, counts as a sketch curve;
            // if the body cannot be read, it does not.
            try { if (edge.IsSketchEdge) return true; } catch { }
            try { return edge.Body == null; }
            catch { return false; }
        }

        private static void Fail(FeatureOutcome outcome, string message)
        {
            // Sets Failed with the given message and leaves the notes untouched.
            outcome.Status = OutcomeStatus.Failed;
            outcome.Message = message;
        }

        private static void MarkApproximate(FeatureOutcome outcome, string why)
        {
            // Only Native is downgraded to Approximate; Failed, Skipped or NoGeometry stay as they
            // are, but the note is added in every case.
            if (outcome.Status == OutcomeStatus.Native) outcome.Status = OutcomeStatus.Approximate;
            outcome.Notes.Add(why);
        }

        private static void ResetOutcome(FeatureOutcome outcome)
        {
            // Clears status, message and step after a failed native-hole attempt, so its failure
            // does not carry over to the revolve fallback; the notes are kept.
            outcome.Status = OutcomeStatus.Native;
            outcome.Message = null;
            outcome.Step = null;
        }

        /// <summary>Вид родного «Отверстия» КОМПАС по профилю исходника; null — не выражается.</summary>
        private static NativeHoleSpec ClassifyHole(HoleData d)
        {
            // Profile points are (radius, depth from the placement face), and the first must lie
            // at depth 0. The shape picks the hole type. Simple: two points at one radius, e.g.
            // (3,0),(3,10) → Ø6 deep 10. Any other shape returns null.
            var pr = d.Profile;
            var s = new NativeHoleSpec { Through = d.ThroughAll };
            Vec2 last = pr[pr.Count - 1];
            if (pr.Count == 2 && Math.Abs(pr[0].X - pr[1].X) < 1e-6 && Math.Abs(pr[0].Y) < 1e-6)
            {
                s.Type = HoleSimple;
                s.TypeName = "простое";
            }
            else if (pr.Count == 3 && Math.Abs(pr[0].Y) < 1e-6 && pr[0].X > pr[1].X + 1e-6 && pr[1].Y > 1e-6 &&
                     Math.Abs(pr[1].X - pr[2].X) < 1e-6)
            {
                // Countersink: wide at the surface, narrowing to the bore, then straight down.
                // Example (5,0),(3,2),(3,12): countersink Ø10, angle 2·atan(2/2) = 90°, bore Ø6
                // starting at depth 2.
                s.Type = HoleCountersink;
                s.TypeName = "с зенковкой";
                s.CountersinkDiameter = 2.0 * pr[0].X;
                s.CountersinkAngle = 2.0 * Math.Atan((pr[0].X - pr[1].X) / pr[1].Y) * 180.0 / Math.PI;
                s.BoreTop = pr[1].Y;
            }
            else if (pr.Count == 4 && Math.Abs(pr[0].Y) < 1e-6 && Math.Abs(pr[0].X - pr[1].X) < 1e-6 &&
                     Math.Abs(pr[1].Y - pr[2].Y) < 1e-6 && pr[1].X > pr[2].X + 1e-6 && Math.Abs(pr[2].X - pr[3].X) < 1e-6)
            {
                // Counterbore: straight, a step inward at one depth, then straight again. Example
                // (5,0),(5,4),(3,4),(3,15): counterbore Ø10 deep 4, bore Ø6 from depth 4.
                s.Type = HoleCounterbore;
                s.TypeName = "с цековкой";
                s.CounterboreDiameter = 2.0 * pr[0].X;
                s.CounterboreDepth = pr[1].Y;
                s.BoreTop = pr[1].Y;
            }
            else return null;

            // Common fields come from the last point: bore diameter and check radius. A through
            // hole gets bottom depth 0 and no tip angle.
            s.Diameter = 2.0 * last.X;
            s.CheckRadius = last.X;
            s.BoreBottom = d.ThroughAll ? 0.0 : last.Y;
            s.Depth = s.BoreBottom;
            s.TipAngle = d.ThroughAll ? 0.0 : d.TipAngle;
            return s;
        }

        /// <summary>Варианты глубины родного отверстия: до плеча, до вершины конуса, от дна цековки.</summary>
        private List<NativeHoleSpec> NativeHoleSpecs(HoleData d, NativeHoleSpec basic)
        {
            // Several depth candidates are listed, since the source depth may be counted to the
            // shoulder, to the drill tip, or from the counterbore floor.
            var depths = new List<KeyValuePair<string,double>>();
            if (!basic.Through)
            {
                double shoulder = basic.BoreBottom;
                // Cone height is r / tan(angle/2). Example Ø6 at 118°: 3 / tan 59° ≈ 1.80, so a
                // shoulder at 15 also gives 16.80; with a counterbore depth of 4 there are also 11
                // and 12.80.
                double tip = basic.TipAngle > 0.0 && basic.TipAngle < 180.0
                    ? basic.Diameter / 2.0 / Math.Tan(basic.TipAngle / 2.0 * Math.PI / 180.0) : 0.0;
                depths.Add(new KeyValuePair<string,double>("глубина до плеча", shoulder));
                if (tip > 0.0) depths.Add(new KeyValuePair<string,double>("глубина до вершины конуса", shoulder + tip));
                if (basic.CounterboreDepth > 0.0)
                {
                    depths.Add(new KeyValuePair<string,double>("глубина от дна цековки", shoulder - basic.CounterboreDepth));
                    if (tip > 0.0)
                        depths.Add(new KeyValuePair<string,double>("от дна цековки до вершины", shoulder - basic.CounterboreDepth + tip));
                }
            }
            else depths.Add(new KeyValuePair<string,double>("насквозь", 0.0));

            var specs = new List<NativeHoleSpec>();
            // Blind holes drop non-positive depths. Depths equal after rounding to 6 decimals keep
            // only the first label.
            foreach (var kv in depths.Where(x => basic.Through || x.Value > 1e-6)
                                     .GroupBy(x => Math.Round(x.Value, 6))
                                     .Select(g => g.First()))
            {
                NativeHoleSpec s = basic.Clone();
                s.Depth = kv.Value;
                s.ThreadLength = d.ThreadDepth;
                s.ThreadNominal = d.ThreadDiameter;
                // Pitch comes from the source, or else is the coarse metric pitch for the nominal
                // rounded to 3 decimals.
                s.ThreadPitch = d.ThreadPitch > 0.0 ? d.ThreadPitch : MetricThread.CoarsePitch(Math.Round(d.ThreadDiameter, 3));
                s.Label = kv.Key;
                specs.Add(s);
            }
            return specs;
        }

        /// <summary>Родное «Отверстие» КОМПАС во всех позициях; false — строить вырезом вращением.</summary>
        private bool TryNativeHoles(FeatureNode node, HoleData d, FeatureOutcome outcome)
        {
            // Builds every position as a native KOMPAS hole; returning false sends BuildHole to
            // the revolve-cut fallback.
            if (_nativeHolesBroken) return false;
            NativeHoleSpec basic = ClassifyHole(d);
            if (basic == null)
            {
                outcome.Notes.Add("вид отверстия «Отверстием» КОМПАС не выражается — вырез вращением профиля");
                return false;
            }

            Vec3 axis = d.Direction.Normalized();
            var placementsUsed = new List<string>();
            NativeHoleSpec lastSpec = null;
            var variants = new List<RebuildVariant>();
            // Axis reversal is tried only when the source direction is uncertain. Variants are
            // every direction combined with every depth, the direction varying slowest.
            foreach (Vec3 dirVariant in d.DirectionCertain ? new[] { axis } : new[] { axis, -axis })
                foreach (NativeHoleSpec sp in NativeHoleSpecs(d, basic))
                {
                    NativeHoleSpec spec = sp;
                    Vec3 a = dirVariant;
                    variants.Add(new RebuildVariant
                    {
                        Label = spec.Label + (a.Dot(axis) < 0.0 ? ", ось в обратную сторону" : ""),
                        Build = created =>
                        {
                            // Each Build call overwrites lastSpec and placementsUsed, so after a
                            // success they describe the accepted variant.
                            lastSpec = spec;
                            placementsUsed.Clear();
                            var holes = new List<IModelObject>();
                            for (int i = 0; i < d.Positions.Count; i++)
                            {
                                string how;
                                holes.Add(BuildNativeHole(node, spec, d, i, a, created, out how));
                                placementsUsed.Add(how);
                            }
                            return holes;
                        }
                    });
                }

            // keepBestOnFail is false: a mismatched native hole is not kept, and the revolve
            // fallback builds the hole instead.
            var result = ApplyRebuildVariants(node, outcome, variants, false);
            if (result == null || (outcome.Status != OutcomeStatus.Native && outcome.Status != OutcomeStatus.Approximate))
            {
                Log("КОМПАС: " + node.Name + ": родное отверстие не получилось (" + outcome.Message + ") — строю вырезом вращением");
                outcome.Notes.Add("родное «Отверстие» КОМПАС не совпало с исходником — построено вырезом вращением профиля");
                return false;
            }
            _built[node.Id] = result;
            outcome.TargetName = string.Join(", ", result.Select(r => SafeName(r)));
            // Placements are summarised with counts, e.g. "label ×3" when three holes were placed
            // the same way.
            var used = placementsUsed.GroupBy(x => x)
                .Select(g => g.Count() > 1 ? string.Format("{0} ×{1}", g.Key, g.Count()) : g.Key);
            outcome.Notes.Add(string.Format("«Отверстие» КОМПАС {0}, {1} шт.; размещение: {2}",
                basic.TypeName, d.Positions.Count, string.Join("; ", used)));
            if (d.ThreadDiameter > 0.0 && lastSpec != null)
                ApplyThreadsInHoles(node, d, result, lastSpec, outcome);
            return true;
        }

        /// <summary>
        /// Резьба в самих отверстиях. Диаметр сверла КОМПАС считает сам (D − k·P), и разница с
        /// исходником записывается допущением по измеренной разнице объёма.
        /// </summary>
        private void ApplyThreadsInHoles(FeatureNode node, HoleData d, List<IModelObject> holes,
            NativeHoleSpec spec, FeatureOutcome outcome)
        {
            // Turns on the thread inside each native hole and sets the hole to the thread's
            // nominal diameter. If every hole stays valid, the difference between the two drills
            // is recorded as an allowance.
            double nominal = spec.ThreadNominal;
            double pitch = spec.ThreadPitch;
            string size = string.Format("M{0:0.##}×{1:0.###}", nominal, pitch);
            // The mass before the change is needed for the measured difference; it is not taken
            // when mass properties are unavailable.
            MassSnapshot before = _massUnavailable ? null : TakeMass(_doc, false, null);
            // Default internal-diameter coefficient, replaced by the thread's own when it reports
            // a positive one.
            double coef = 1.0825;
            int ok = 0;
            foreach (IModelObject obj in holes)
            {
                var hole = obj as IHole3D;
                if (hole == null) continue;
                try
                {
                    hole.ShowThread = true;
                    IThread thread = hole.Thread;
                    if (thread != null)
                    {
                        SetThreadSize(thread, nominal, pitch);
                        try
                        {
                            var tp = thread as IThreadsParameters;
                            if (tp != null && tp.InternalDiameterCoefficient > 0.0) coef = tp.InternalDiameterCoefficient;
                        }
                        catch { }
                        if (spec.ThreadLength > 0.0) { thread.AutoLenght = false; thread.Lenght = spec.ThreadLength; }
                        else thread.AutoLenght = true;
                    }
                    hole.Diameter = nominal;
                    hole.Update();
                    if (SafeValid(obj)) ok++;
                }
                catch (Exception e) { Log("КОМПАС: " + node.Name + ": резьба в отверстии — " + e.Message); }
            }

            // If any hole failed, every hole goes back to no thread and the source drill diameter,
            // and the feature is marked approximate instead of getting an allowance.
            if (ok < holes.Count)
            {
                foreach (IModelObject obj in holes)
                {
                    var hole = obj as IHole3D;
                    if (hole == null) continue;
                    try { hole.ShowThread = false; hole.Diameter = spec.Diameter; hole.Update(); } catch { }
                }
                MarkApproximate(outcome, string.Format("резьба {0} в отверстии не включилась ({1} из {2}) — отверстия без резьбы",
                    size, ok, holes.Count));
                return;
            }

            double swDrill = spec.Diameter;
            // The KOMPAS drill is D − k·P. Example M6×1 with k 1.0825: 6 − 1.0825 = 4.9175,
            // against a source drill of 5.0.
            double kompasDrill = nominal - coef * pitch;
            string text = string.Format("сверло под резьбу {0}: КОМПАС Ø{1:0.###} (D − {2:0.#####}·P) вместо Ø{3:0.###} SolidWorks, {4} шт.",
                size, kompasDrill, coef, swDrill, holes.Count);
            outcome.Notes.Add("резьба " + size + " — в самой операции «Отверстие»");
            // Equal drills need no allowance.
            if (Math.Abs(kompasDrill - swDrill) < 1e-6) return;

            if (before != null)
            {
                MassSnapshot after = TakeMass(_doc, false, null);
                // Deltas are measured as after minus before. DeltaMoment is the change of centre ×
                // volume; CopyAllowances later divides it by DeltaVolume to find the centre of the
                // change. MaxDeviation is the radial difference, e.g. (5.0 − 4.9175) / 2 ≈ 0.041.
                var allowance = new GeometryAllowance
                {
                    FeatureId = node.Id, Name = node.Name, Text = text,
                    DeltaVolume = after.Volume - before.Volume,
                    DeltaArea = after.Area - before.Area,
                    DeltaMoment = (after.Center ?? Vec3.Zero) * after.Volume - (before.Center ?? Vec3.Zero) * before.Volume,
                    MaxDeviation = Math.Abs(swDrill - kompasDrill) / 2.0
                };
                if (!spec.Through)
                {
                    // For blind holes the expected difference is a cylinder from BoreTop to
                    // BoreBottom plus the drill cone, computed for both radii and multiplied by
                    // the hole count; tipH is the cone height per unit radius.
                    double tipH = spec.TipAngle > 0.0 ? 1.0 / Math.Tan(spec.TipAngle / 2.0 * Math.PI / 180.0) : 0.0;
                    Func<double,double> volume = r =>
                        Math.PI * r * r * (spec.BoreBottom - spec.BoreTop) + Math.PI * r * r * r * tipH / 3.0;
                    double expected = (volume(swDrill / 2.0) - volume(kompasDrill / 2.0)) * holes.Count;
                    Log(string.Format("КОМПАС: {0}: допущение по сверлу — ΔV измерено {1:0.###} мм³, по формуле {2:0.###} мм³",
                        node.Name, allowance.DeltaVolume, expected));
                    // A warning note is added when the measured and computed differences disagree
                    // by more than 1% of the computed value, with a floor of 0.001.
                    if (Math.Abs(allowance.DeltaVolume - expected) > Math.Max(0.01 * Math.Abs(expected), 0.001))
                        outcome.Notes.Add(string.Format("ВНИМАНИЕ: разница объёма от резьбы {0:0.###} мм³ не сходится с расчётной {1:0.###} мм³",
                            allowance.DeltaVolume, expected));
                }
                else
                {
                    Log(string.Format("КОМПАС: {0}: допущение по сверлу — ΔV измерено {1:0.###} мм³", node.Name, allowance.DeltaVolume));
                }
                // Through Expected, the allowance also shifts the expected mass of every later
                // step and of the final comparison.
                _report.Allowances.Add(allowance);
                text += string.Format(", ΔV = {0:0.###} мм³", allowance.DeltaVolume);
            }
            MarkApproximate(outcome, "допущение: " + text);
        }

        /// <summary>Допущения исходных операций переносятся на каждую копию массива/зеркала.</summary>
        private void CopyAllowances(FeatureNode node, IEnumerable<string> seedIds, IList<Func<Vec3,Vec3>> copies)
        {
            // Each seed allowance is repeated for every copy with the same deltas and a moved
            // centre. The matches are copied with ToList because the new allowances are appended
            // to the same collection.
            var seeds = new HashSet<string>(seedIds ?? new string[0]);
            foreach (GeometryAllowance a in _report.Allowances.Where(x => seeds.Contains(x.FeatureId)).ToList())
            {
                // An allowance with near-zero volume or no moment has no centre to move and is not
                // copied.
                if (Math.Abs(a.DeltaVolume) < 1e-12 || a.DeltaMoment == null) continue;
                // Example: DeltaVolume 2 and DeltaMoment (20,0,4) give centre (10,0,2); a copy
                // shifted by (30,0,0) gets moment (80,0,4).
                Vec3 center = a.DeltaMoment * (1.0 / a.DeltaVolume);
                foreach (Func<Vec3,Vec3> copy in copies)
                    _report.Allowances.Add(new GeometryAllowance
                    {
                        FeatureId = node.Id, Name = node.Name, Text = "копия: " + a.Text,
                        DeltaVolume = a.DeltaVolume, DeltaArea = a.DeltaArea,
                        DeltaMoment = copy(center) * a.DeltaVolume,
                        MaxDeviation = a.MaxDeviation
                    });
            }
        }

        /// <summary>
        /// Writes a spec into a KOMPAS hole: type, diameter, depth type, end face, then the
        /// counterbore or countersink parameters. A missing parameter interface throws, and
        /// BuildNativeHole turns that into an abort of the whole hole.
        /// </summary>
        private void ApplyHoleParameters(IHole3D hole, NativeHoleSpec s)
        {
            hole.HoleType = s.Type;
            hole.Diameter = s.Diameter;
            if (s.Through) hole.DepthType = DepthThroughAll;
            else
            {
                hole.DepthType = DepthBlind;
                hole.Depth = s.Depth;
            }
            // A cone end only for blind holes with a tip angle; every other hole gets a flat end.
            if (s.TipAngle > 0.0 && !s.Through)
            {
                hole.EndFaceType = EndFaceCone;
                hole.EndFaceAngle = s.TipAngle;
            }
            else hole.EndFaceType = EndFaceFlat;

            if (s.Type == HoleCounterbore)
            {
                var p = hole.HoleParameters as ISpotfacingHoleParameters;
                if (p == null) throw new InvalidOperationException("у отверстия нет параметров цековки (ISpotfacingHoleParameters)");
                p.SpotfacingDiameter = s.CounterboreDiameter;
                p.SpotfacingDepth = s.CounterboreDepth;
            }
            else if (s.Type == HoleCountersink)
            {
                var p = hole.HoleParameters as ICountersinkHoleParameters;
                if (p == null) throw new InvalidOperationException("у отверстия нет параметров зенковки (ICountersinkHoleParameters)");
                p.CountersinkType = CountersinkByDiameter;
                p.CountersinkDiameter = s.CountersinkDiameter;
                p.CountersinkAngle = s.CountersinkAngle;
            }

            // With the thread flag, thread size and length are set, and the diameter is written
            // again after the thread.
            if (s.Thread)
            {
                hole.ShowThread = true;
                IThread thread = hole.Thread;
                if (thread != null)
                {
                    SetThreadSize(thread, s.ThreadNominal, s.ThreadPitch);
                    if (s.ThreadLength > 0.0) { thread.AutoLenght = false; thread.Lenght = s.ThreadLength; }
                    else thread.AutoLenght = true;
                }
                hole.Diameter = s.Diameter;
                return;
            }
            try { hole.ShowThread = false; } catch { }
        }

        /// <summary>
        /// Одно родное отверстие: способы размещения перебираются (и с перевёрнутым направлением),
        /// пока отверстие не встанет на место по цилиндру стенки и центру выреза.
        /// </summary>
        private IModelObject BuildNativeHole(FeatureNode node, NativeHoleSpec spec, HoleData d, int index,
            Vec3 dir, List<IModelObject> created, out string how)
        {
            // Places the hole at position index. Each placement is tried with Direction as the
            // placement left it and then inverted; after each miss the hole and its helper objects
            // are deleted.
            if (_nativeHolesBroken) throw new InvalidOperationException("родные отверстия недоступны");
            Vec3 P = d.Positions[index];
            // The placement face must be planar, with its normal parallel to the hole direction.
            IModelObject face = FindFace(P, dir, true);
            if (face == null) throw new InvalidOperationException(string.Format("грань размещения не найдена по точке {0}", P));

            // Source edge distances for this position, if the source recorded any; HolePlacements
            // turns them into the first placement methods.
            List<HoleEdgeDistance> swRefs = d.PositionRefs?.FirstOrDefault(r => r.Index == index)?.Edges;
            List<HolePlacement> placements = HolePlacements(face, P, swRefs);
            // OrderBy is stable, so placements matching the previous success move to the front and
            // the rest keep their order.
            if (_holePlacementHint != null)
                placements = placements.OrderBy(x => x.Label.StartsWith(_holePlacementHint) ? 0 : 1).ToList();

            string name = node.Name + (index > 0 ? string.Format(" ({0})", index + 1) : "");
            // One mass reading before all tries; HoleIsInPlace compares each try with it.
            MassSnapshot before = _massUnavailable ? null : TakeMass(_doc, false, null);
            foreach (HolePlacement placement in placements)
                foreach (bool reverse in new[] { false, true })
                {
                    var local = new List<IModelObject>();
                    IHole3D hole;
                    // If Holes3D.Add fails, native holes are taken as unavailable in this
                    // document, and the flag stops every later hole from trying.
                    try { hole = _mc.Holes3D.Add(); }
                    catch (Exception e)
                    {
                        _nativeHolesBroken = true;
                        throw new InvalidOperationException("Holes3D.Add: " + e.Message);
                    }
                    string label = placement.Label + (reverse ? ", Direction обратный" : "");
                    try
                    {
                        try { hole.Name = name; } catch { }
                        // A parameter error does not depend on placement, so its message prefix is
                        // recognized below and the whole hole is aborted.
                        try { ApplyHoleParameters(hole, spec); }
                        catch (Exception e)
                        {
                            TryDelete(hole);
                            throw new InvalidOperationException("параметры отверстия не заданы: " + e.Message);
                        }
                        var disp = hole as IHoleDisposal;
                        if (disp == null)
                        {
                            _nativeHolesBroken = true;
                            throw new InvalidOperationException("у отверстия нет размещения (IHoleDisposal)");
                        }
                        // The base surface is the found face, set perpendicular where supported;
                        // the placement method then fills in its offsets or point.
                        disp.BaseSurface = face;
                        try { disp.Perpendicular = true; } catch { }
                        string given = placement.Apply(disp, face, local);
                        if (reverse) disp.Direction = !disp.Direction;
                        bool updated = hole.Update();
                        bool valid = SafeValid(hole);
                        string actual = DescribeDisposal(disp);
                        string where = string.Format("не построено (Update={0})", updated);
                        // Position is checked only for a valid hole; where keeps the reason for
                        // the log line.
                        bool inPlace = valid && HoleIsInPlace(before, P, dir, spec, out where);
                        Log("КОМПАС: " + name + ": «" + label + "» — " + (inPlace ? "НА МЕСТЕ" : "не на месте") + ": " +
                            where + "; задано: " + given + "; КОМПАС: " + actual);
                        // Success: helper objects go into created so that a rejected rebuild
                        // variant deletes them along with the hole; the label prefix becomes the
                        // hint for the next hole.
                        if (inPlace)
                        {
                            created.AddRange(local);
                            created.Add(hole);
                            how = label;
                            _holePlacementHint = placement.Label.Split(',')[0];
                            _nativeHolePlacedOnce = true;
                            return hole;
                        }
                    }
                    catch (Exception e)
                    {
                        Log("КОМПАС: " + name + ": «" + label + "» — " + e.Message);
                        // Exceptions caused by document-wide unavailability or by parameter setup
                        // are rethrown; any other only means this placement failed.
                        if (_nativeHolesBroken || e.Message.StartsWith("параметры отверстия"))
                        {
                            TryDelete(hole);
                            throw;
                        }
                    }
                    TryDelete(hole);
                    foreach (IModelObject o in local) TryDelete(o);
                }

            // If no native hole has yet been placed in this document, native holes are switched
            // off for the rest of the build.
            if (!_nativeHolePlacedOnce)
            {
                _nativeHolesBroken = true;
                Log("КОМПАС: родное отверстие не встало на место ни одним способом — дальше отверстия строятся вырезом вращением");
            }
            throw new InvalidOperationException(string.Format("отверстие {0}: положение не задалось ни одним способом", index + 1));
        }

        /// <summary>
        /// The hole is in place when the removed material's centre lies on the axis and ahead of
        /// the position along dir. Without mass data, the bore probe decides alone.
        /// </summary>
        private bool HoleIsInPlace(MassSnapshot before, Vec3 P, Vec3 dir, NativeHoleSpec spec, out string where)
        {
            bool bore = BorePresent(P, dir, spec);
            if (before == null || before.Center == null)
            {
                where = bore ? "стенка цилиндра на месте (МЦХ недоступны)" : "стенки цилиндра на месте нет (МЦХ недоступны)";
                return bore;
            }
            MassSnapshot after = TakeMass(_doc, false, null);
            // Nothing removed (ΔV ≤ 1e-6), or no centre after the change: not in place.
            double cut = before.Volume - after.Volume;
            if (after.Center == null || cut <= 1e-6)
            {
                where = string.Format("ничего не вырезано (ΔV={0:0.###} мм³), стенка цилиндра {1}", cut, bore ? "есть" : "нет");
                return false;
            }
            // Centre of removed material = (Cb·Vb − Ca·Va) / ΔV. Example: P at origin, dir
            // (0,0,−1), centre (0.002,0,−5) → along 5, off 0.002, so in place since off < 0.01 and
            // along > 0.
            Vec3 center = (before.Center * before.Volume - after.Center * after.Volume) * (1.0 / cut);
            Vec3 rel = center - P;
            double along = rel.Dot(dir);
            double off = (rel - dir * along).Length;
            where = string.Format("вырезано {0:0.###} мм³, центр выреза {1}, от оси {2:0.####} мм, вдоль оси {3:0.###} мм, ",
                cut, center, off, along) + "стенка цилиндра " + (bore ? "есть" : "нет");
            // With mass data the bore probe appears only in the text and does not decide.
            return off < 0.01 && along > 0.0;
        }

        private static string DescribeDisposal(IHoleDisposal disp)
        {
            // Diagnostic text of the placement as KOMPAS holds it. Each read is guarded, so one
            // failing property does not hide the others.
            var parts = new List<string>();
            try { parts.Add("тип " + disp.OffsetType); } catch { }
            try
            {
                var sp = disp.Point3DParamSurface as IPoint3DParamSurface;
                if (sp != null)
                {
                    parts.Add(string.Format("объект1 {0}, объект2 {1}, смещения {2:0.###} / {3:0.###}",
                        EdgeText(sp.Object1), EdgeText(sp.Object2), sp.Offset1, sp.Offset2));
                    parts.Add("поверхность " + (SafeName(sp.SurfaceObject) ?? "—"));
                }
            }
            catch (Exception e) { parts.Add("смещения не прочитаны: " + e.Message); }
            try { parts.Add("точка привязки " + (SafeName(disp.AssociationVertex) ?? "—")); } catch { }
            try { parts.Add("Direction " + disp.Direction); } catch { }
            try { parts.Add("поверхность " + (SafeName(disp.BaseSurface) ?? "—")); } catch { }
            return string.Join(", ", parts);
        }

        /// <summary>Параметры КОМПАС-отверстия для одного варианта исходного отверстия.</summary>
        private sealed class NativeHoleSpec
        {
            /// <summary>
            /// Clone is MemberwiseClone; every field is a value or a string, so each clone can be
            /// changed without touching the original.
            /// </summary>
            public Kompas6Constants3D.ksHoleTypeEnum Type;
            public string TypeName;
            public double Diameter;
            public double Depth;
            public bool Through;
            public double TipAngle;
            public double CounterboreDiameter, CounterboreDepth;
            public double CountersinkDiameter, CountersinkAngle;
            // цилиндр исходника — проверка размещения строится по нему
            public double BoreTop, BoreBottom;   // верх/низ цилиндра диаметра D (от плоскости размещения)
            public double CheckRadius;           // радиус контрольной проверки
            public bool Thread;
            public double ThreadLength;
            public double ThreadNominal, ThreadPitch;
            public bool SeparateThread;
            public string Label;
            public NativeHoleSpec Clone() { return (NativeHoleSpec)MemberwiseClone(); }
        }

        /// <summary>Способ размещения отверстия на грани.</summary>
        private sealed class HolePlacement
        {
            /// <summary>
            /// Apply fills in the placement, may add helper objects to the list, and returns
            /// descriptive text, or throws when the placement cannot be set.
            /// </summary>
            public string Label;
            public Func<IHoleDisposal, IModelObject, List<IModelObject>, string> Apply;   // (размещение, грань, создано)
        }

        /// <summary>Способ конца в терминах КОМПАС.</summary>
        private sealed class MappedEnd
        {
            public Kompas6Constants3D.ksEndTypeEnum Type;
            public IModelObject Object;     // грань или вершина-ограничитель, иначе null
            public bool Approximate;        // глубина взамен точного ограничителя
            public double? Depth;           // глубина, заменившая ограничитель
            public double? AltDepth;        // вторая возможная глубина «на расстоянии от поверхности»
            public MappedEnd Fallback;      // альтернатива, если ограничитель не сработал
            public string Note;             // что именно заменило ограничитель
        }

        /// <summary>
        /// A parameter set applied to an existing object; Approximate makes an accepted result
        /// approximate.
        /// </summary>
        private sealed class Variant
        {
            public string Label;
            public Action Apply;
            public bool Approximate;

            public Variant(string label, Action apply, bool approximate = false)
            {
                Label = label;
                Apply = apply;
                Approximate = approximate;
            }
        }

        /// <summary>
        /// A variant that creates its own objects: Build records everything it creates in the list
        /// it receives and returns the objects whose validity decides.
        /// </summary>
        private sealed class RebuildVariant
        {
            public string Label;
            public Func<List<IModelObject>, List<IModelObject>> Build;
            public bool Approximate;
        }

        /// <summary>
        /// Варианты, которые строят операцию заново: неудачный удаляется целиком вместе со всем,
        /// что создал, и пробуется следующий.
        /// </summary>
        private List<IModelObject> ApplyRebuildVariants(FeatureNode node, FeatureOutcome outcome,
            IList<RebuildVariant> variants, bool keepBestOnFail = true)
        {
            // Unlike ApplyWithOracle, a rejected variant's objects are deleted before the next
            // variant runs, so each variant is measured on the model as it stood before this
            // feature.
            MassComparison best = null; int bestIndex = -1;
            for (int i = 0; i < variants.Count; i++)
            {
                var created = new List<IModelObject>();
                List<IModelObject> result = null;
                // A Build that throws leaves its partial objects in created; ok is then false, and
                // they are deleted.
                try { result = variants[i].Build(created); }
                catch (Exception e) { Log("КОМПАС: " + node.Name + ": вариант «" + variants[i].Label + "» — " + e.Message); }
                // A variant is accepted only with a non-empty result in which every object is
                // valid.
                bool ok = result != null && result.Count > 0 && result.All(SafeValid);
                if (!_opt.UseOracle || node.MassAfter == null || _oracleBroken || _massUnavailable)
                {
                    if (ok) { outcome.Status = OutcomeStatus.Native;
                        if (variants.Count > 1) outcome.Notes.Add("вариант «" + variants[i].Label + "» (без проверки оракулом)");
                        if (variants[i].Approximate) MarkApproximate(outcome, "приближение: " + variants[i].Label);
                        // Same reference-only comparison as in ApplyWithOracle; it does not affect
                        // the status.
                        if (_opt.UseOracle && node.MassAfter != null) { outcome.Step = MassComparison.Compare(Expected(node.MassAfter), TakeMass(_doc, false, Log), _opt.StepTolerance); outcome.Step.Text = "справочно (геометрия разошлась раньше): " + outcome.Step.Text; }
                        return result; }
                    DeleteAll(created);
                }
                else if (!ok) { Log("КОМПАС: " + node.Name + ": вариант «" + variants[i].Label + "» — не построен"); DeleteAll(created); }
                else
                {
                    MassComparison cmp = MassComparison.Compare(Expected(node.MassAfter), TakeMass(_doc, false, Log), _opt.StepTolerance);
                    Log("КОМПАС: " + node.Name + ": вариант «" + variants[i].Label + "» — " + cmp.Text);
                    if (cmp.Match)
                    {
                        outcome.Status = OutcomeStatus.Native; outcome.Step = cmp;
                        if (i > 0) outcome.Notes.Add("неоднозначность разрешена оракулом: вариант «" + variants[i].Label + "»");
                        if (variants[i].Approximate) MarkApproximate(outcome, "приближение: " + variants[i].Label);
                        return result;
                    }
                    if (best == null || cmp.VolumeRelError < best.VolumeRelError) { best = cmp; bestIndex = i; }
                    DeleteAll(created);
                }
            }
            // With keepBestOnFail, the closest variant is built again and kept, marked Failed. A
            // throw during that rebuild is swallowed, so result may be null.
            if (bestIndex >= 0 && keepBestOnFail)
            {
                var created = new List<IModelObject>();
                List<IModelObject> result = null;
                try { result = variants[bestIndex].Build(created); } catch { }
                outcome.Status = OutcomeStatus.Failed; outcome.Step = best;
                outcome.Message = "построена, но МЦХ шага не совпали (лучший вариант «" + variants[bestIndex].Label + "»)";
                return result;
            }
            // Otherwise nothing is kept, and the best comparison is still reported when there was
            // one.
            outcome.Status = OutcomeStatus.Failed;
            if (bestIndex >= 0) { outcome.Step = best; outcome.Message = "МЦХ шага не совпали ни в одном варианте (лучший «" + variants[bestIndex].Label + "»)"; }
            outcome.Message = outcome.Message ?? "КОМПАС не построил операцию ни в одном варианте";
            return null;
        }

        private void DeleteAll(List<IModelObject> created)
        {
            // Deletes the newest objects first, so objects made from earlier ones (an axis from
            // its points, a cut from its sketch) go before them; cache entries for the deleted
            // planes are dropped.
            for (int i = created.Count - 1; i >= 0; i--) TryDelete(created[i]);
            _planeCache.RemoveAll(kv => created.Contains(kv.Value));
            created.Clear();
        }

        /// <summary>Операция по сечениям: o3d_bossLoft/o3d_cutLoft, для первой операции тела запасной o3d_baseLoft.</summary>
        private void BuildLoft(FeatureNode node, FeatureOutcome outcome)
        {
            // Loft builder; it uses the same type fallback as extrusion.
            var d = node.Loft;
            if (d == null) { Fail(outcome, "в описании нет параметров операции по сечениям"); return; }
            // Guide curves, a centreline, or an undescribed wall make the loft Skipped.
            if (d.GuideCurveCount > 0 || d.HasCenterline || (d.Thin && d.ThinWall == null))
            { outcome.Status = OutcomeStatus.Skipped; outcome.Message = "вариант операции по сечениям пока не переносится (направляющие/осевая — см. замечания)"; return; }
            if (d.Profiles.Count < 2) { Fail(outcome, "сечений " + d.Profiles.Count + " — нужно не меньше двух"); return; }

            var infos = new List<KompasSketchInfo>();
            // Every section gets its own profile sketch; one missing section fails the whole loft.
            for (int i = 0; i < d.Profiles.Count; i++)
            { var info = ProfileSketch(d.Profiles[i], node.Name + " сечение " + (i + 1), null, outcome);
              if (info == null) { Fail(outcome, "сечение " + (i + 1) + " не построено"); return; }
              infos.Add(info); }

            var types = new List<Kompas6Constants3D.ksObj3dTypeEnum> { d.Cut ? Kompas6Constants3D.ksObj3dTypeEnum.o3d_cutLoft : Kompas6Constants3D.ksObj3dTypeEnum.o3d_bossLoft };
            if (!d.Cut && !_bodyExists) types.Add(Kompas6Constants3D.ksObj3dTypeEnum.o3d_baseLoft);
            foreach (var type in types)
            {
            ILoft loft;
            // Lofts.Add may throw for a given type; that type is skipped and the next one tried.
            try { loft = _mc.Lofts.Add(type); }
            catch (Exception e) { Log(string.Format("КОМПАС: Lofts.Add({0}) — {1}", type, e.Message)); continue; }
            loft.Sketchs = infos.Select(s => (object)s.Sketch).ToArray();
            try { loft.Name = node.Name; } catch { }

            var thinVariants = ThinVariants(loft, d.ThinWall, outcome);
            if (thinVariants == null) { TryDelete(loft); Fail(outcome, outcome.Message); return; }

            // ends sets closure and the start and end conditions; every variant runs it before its
            // wall setting.
            Action ends = () =>
            {
                try { loft.Closed = d.Closed; } catch { }
                SetLoftEnd(loft, true, d.StartTangency, d.StartTangentLength);
                SetLoftEnd(loft, false, d.EndTangency, d.EndTangentLength);
            };

            // Tangency codes above 1 have no setting here, so they make every variant approximate.
            bool endsApprox = d.StartTangency > 1 || d.EndTangency > 1;
            var variants = new List<Variant>();
            foreach (var tvEntry in thinVariants)
            { Action thinAction = tvEntry.Value; variants.Add(new Variant(tvEntry.Key.Length > 0 ? tvEntry.Key : "как в исходнике", () => { ends(); thinAction(); }, endsApprox)); }
            outcome.Message = null;
            ApplyWithOracle(node, outcome, loft, variants);
            if (outcome.Status == OutcomeStatus.Native || outcome.Status == OutcomeStatus.Approximate || SafeValid(loft))
            {
                if (type == Kompas6Constants3D.ksObj3dTypeEnum.o3d_baseLoft)
                    outcome.Notes.Add("первая операция построена как o3d_baseLoft (o3d_bossLoft на пустой детали не сработал)");
                if (!d.Cut) _bodyExists = true;
                outcome.TargetName = SafeName(loft);
                _built[node.Id] = new List<IModelObject> { loft };
                if (d.StartTangency > 1 || d.EndTangency > 1) outcome.Notes.Add("ограничения на концах заменены автоматическими");
                return;
            }
            // Unlike BuildExtrude, an invalid loft is deleted here before the next type is tried.
            TryDelete(loft);
            Log(string.Format("КОМПАС: {0}: тип {1} не построился — {2}", node.Name, type,
                types.Count > 1 ? "пробую следующий" : "больше вариантов нет"));
            }
            // If no type gave a result and no failure was recorded yet, the feature is failed
            // explicitly.
            if (outcome.Status != OutcomeStatus.Failed)
                Fail(outcome, "КОМПАС не построил операцию по сечениям");
        }
        private static void SetLoftEnd(ILoft loft, bool begin, int tangency, double length)
        {
            // Code 1 means tangent, with length written as the factor when positive; any other
            // code resets to default; exceptions are ignored.
            try { if (tangency == 1) { loft.set_BuildingType(begin, LoftTangent); if (length > 0) loft.set_BuildingFactor(begin, length); } else loft.set_BuildingType(begin, LoftByDefault); } catch { }
        }

        /// <summary>
        /// Отверстие: сперва родное «Отверстие» КОМПАС; если не вышло — вырез вращением профиля
        /// исходного отверстия в каждой позиции.
        /// </summary>
        private void BuildHole(FeatureNode node, FeatureOutcome outcome)
        {
            // Hole builder; it needs positions, a profile and a direction.
            var d = node.Hole;
            if (d == null || d.Positions.Count == 0 || d.Profile.Count == 0 || d.Direction == null)
            { Fail(outcome, "в описании отверстия нет положения, оси или профиля"); return; }

            if (TryNativeHoles(node, d, outcome)) return;
            ResetOutcome(outcome);

            // Вырез вращением: глубина выреза «насквозь» перекрывает деталь с запасом.
            double through = Math.Max(_throughLength, CurrentGabaritDiagonal() * 2 + 10);
            double tipH = 0.0;
            var last = d.Profile[d.Profile.Count - 1];
            if (!d.ThroughAll && d.TipAngle > 0.0 && d.TipAngle < 180.0)
                tipH = last.X / Math.Tan(d.TipAngle / 2.0 * Math.PI / 180.0);   // конус сверла

            Vec3 dir = d.Direction.Normalized();
            var variants = new List<RebuildVariant>
            {
                new RebuildVariant { Label = "ось как в исходнике, глубина до плеча",
                    Build = created => BuildHoleRevolves(node, d, dir, through, tipH, false, created) },
            };
            // Variants: shoulder depth; depth with the drill cone inside it (only when there is a
            // cone); axis reversed (only when the direction is uncertain).
            if (tipH > 0.0)
                variants.Add(new RebuildVariant { Label = "глубина с конусом сверла",
                    Build = created => BuildHoleRevolves(node, d, dir, through, tipH, true, created) });
            if (!d.DirectionCertain)
                variants.Add(new RebuildVariant { Label = "ось в обратную сторону",
                    Build = created => BuildHoleRevolves(node, d, -dir, through, tipH, false, created) });

            // keepBestOnFail is true here, so the closest variant stays even when its mass does
            // not match.
            var result = ApplyRebuildVariants(node, outcome, variants);
            if (result == null) return;
            _built[node.Id] = result;
            outcome.TargetName = string.Join(", ", result.Select(r => SafeName(r)));
            // Revolve cuts are always noted as approximate; the status changes only when it is
            // Native.
            MarkApproximate(outcome, string.Format(
                "отверстие построено вырезом вращением профиля ({0} шт.), а не операцией «Отверстие» КОМПАС", d.Positions.Count));
            // Резьба отверстий — условное изображение на стенке.
            if (d.ThreadDiameter > 0.0 && outcome.Status != OutcomeStatus.Failed)
                AddThreads(node, d, dir, outcome, d.ThreadDiameter,
                    d.ThreadPitch > 0.0 ? d.ThreadPitch : MetricThread.CoarsePitch(Math.Round(d.ThreadDiameter, 3)));
        }

        /// <summary>
        /// Габарит детали сейчас — чтобы глубина выреза перекрывала её насквозь.
        /// </summary>
        private double CurrentGabaritDiagonal()
        {
            // Current bounding-box diagonal; 0 when unavailable, so that BuildHole falls back on
            // _throughLength.
            try
            {
                double x1, y1, z1, x2, y2, z2;
                if (_part.GetGabarit(true, false, out x1, out y1, out z1, out x2, out y2, out z2))
                    return new Vec3(x1, y1, z1).DistanceTo(new Vec3(x2, y2, z2));
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Замкнутый профиль отверстия в плоскости оси: от оси по профилю исходника и обратно к оси.
        /// </summary>
        private static List<Vec2> HolePolygon(HoleData d, double through, double tipH, bool tipInsideDepth)
        {
            // Polygon in (radius, depth) from the axis at depth 0, along the profile and back to
            // the axis. The last point goes to the through length, or is raised by the tip height
            // (but not above the previous point) when the tip must fit inside the depth. Example
            // (3,0),(3,10), tip 1.8: (0,0),(3,0),(3,10),(0,11.8); with the tip inside:
            // (0,0),(3,0),(3,8.2),(0,10).
            var points = new List<Vec2>{ new Vec2(0, 0) };
            for (int i = 0; i < d.Profile.Count; i++)
            {
                Vec2 p = d.Profile[i];
                bool last = i == d.Profile.Count - 1;
                double y = p.Y;
                if (last && d.ThroughAll) y = through;
                else if (last && tipInsideDepth && tipH > 0) y = Math.Max(y - tipH, i > 0 ? d.Profile[i - 1].Y : 0.0);
                points.Add(new Vec2(p.X, y));
            }
            var end = points[points.Count - 1];
            points.Add(new Vec2(0, end.Y + (d.ThroughAll ? 0.0 : tipH)));
            var clean = new List<Vec2>();   // совпадающие соседние точки убираются
            foreach (Vec2 pt in points)
                if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(pt) > 1e-9) clean.Add(pt);
            return clean;
        }

        private List<IModelObject> BuildHoleRevolves(FeatureNode node, HoleData d, Vec3 dir,
            double through, double tipH, bool tipInsideDepth, List<IModelObject> created)
        {
            // topY is the deepest depth in the polygon; the construction axis runs from −1 to topY
            // + 1 so it spans the whole profile.
            var polygon = HolePolygon(d, through, tipH, tipInsideDepth);
            double topY = polygon.Max(p => p.Y);

            var done = new List<IModelObject>();
            var sub = new FeatureOutcome();
            for (int i = 0; i < d.Positions.Count; i++)
            {
                Vec3 P = d.Positions[i];
                // The frame's origin is the position, X is perpendicular to dir and Y runs along
                // dir, so profile depth runs along the hole axis.
                var frame = new Frame3(P, PerpendicularTo(dir), dir);

                var data = new SketchData { Frame = frame,
                    Support = new SketchSupport { Kind = SupportKind.Unknown } };
                for (int s = 0; s + 1 < polygon.Count; s++)
                    data.Entities.Add(new SketchEntity
                    { Id = "h" + s, Type = SketchEntityType.Line, Start = polygon[s], End = polygon[s + 1] });
                data.Entities.Add(new SketchEntity { Id = "h-close", Type = SketchEntityType.Line,
                    Start = polygon[polygon.Count - 1], End = polygon[0] });
                data.Entities.Add(new SketchEntity { Id = "axis", Type = SketchEntityType.Line,
                    Construction = true, Start = new Vec2(0, -1), End = new Vec2(0, topY + 1) });

                // Plane and sketch go into created, so a rejected variant removes them.
                string how; IModelObject plane = PlaneForFrame(frame, created, out how);
                if (plane == null) throw new InvalidOperationException("плоскость профиля отверстия " + (i + 1) + " не построена");
                var axes = new List<RevolveData> { new RevolveData { AxisEntityId = "axis" } };
                string nm = d.Positions.Count > 1 ? node.Name + " (" + (i + 1) + ")" : node.Name;
                int dr, sk;
                // sub collects the sketch's notes, which are only logged and never reach the
                // outcome.
                var info = CreateKompasSketch(nm + " профиль", data, plane, axes, null, sub, out dr, out sk);
                if (info == null) throw new InvalidOperationException("эскиз профиля отверстия не построен");
                created.Add(info.Sketch);

                var rot = _mc.Rotateds.Add(Kompas6Constants3D.ksObj3dTypeEnum.o3d_cutRotated);
                rot.Profile = info.Sketch;
                try { rot.Name = nm; } catch { }
                try { rot.ToroidShapeType = false; } catch { }
                // Full 360° cut around the axis drawn in the sketch.
                SetRotationBoth(rot, Kompas6Constants3D.ksDirectionTypeEnum.dtNormal, 360.0);
                rot.Update();
                created.Add(rot);
                done.Add(rot);
            }
            foreach (string s in sub.Notes) Log("КОМПАС: " + node.Name + ": " + s);
            return done;
        }

        /// <summary>
        /// Условное изображение резьбы на цилиндрической стенке каждого отверстия.
        /// </summary>
        private bool AddThreads(FeatureNode node, HoleData d, Vec3 dir, FeatureOutcome outcome,
            double nominal, double pitch)
        {
            // Cosmetic thread on each hole wall; returns true only when every position got one.
            var dep = d.Profile[d.Profile.Count - 1];
            // Probe depth: the second-last profile point's depth plus half of the thread depth
            // capped at 1. Example (5,0),(5,4),(3,4),(3,15): 4 + 0.5 = 4.5, probe at P + dir·4.5 +
            // radial·3.
            double L = (d.Profile.Count > 1 ? d.Profile[d.Profile.Count - 2].Y : 0.0)
                + (d.ThreadDepth > 0 ? Math.Min(d.ThreadDepth, 1.0) : 1.0) / 2.0;
            int n = 0;
            foreach (Vec3 P in d.Positions)
            {
                Vec3 radial = PerpendicularTo(dir);
                Vec3 start = P + dir * L + radial * dep.X;
                try
                {
                    var face = FindFace(start, radial, false);
                    if (face == null) { Log(string.Format("КОМПАС: {0}: стенка под резьбу не найдена по точке {1}", node.Name, start)); continue; }

                    var th = (IThread)_mc.AddObject(Kompas6Constants3D.ksObj3dTypeEnum.o3d_thread);
                    th.BaseObject = face;
                    // A fixed diameter is tried first; AutoDiameter is used only when that fails.
                    th.AutoDiameter = false;
                    SetThreadSize(th, nominal, pitch);
                    if (d.ThreadDepth > 0) { th.AutoLenght = false; th.Lenght = d.ThreadDepth; }
                    else th.AutoLenght = true;
                    th.Update();
                    if (!SafeValid(th))
                    {
                        // Номинал может не попасть в стандарт — тогда диаметр подбирает КОМПАС.
                        Log("КОМПАС: " + node.Name + ": резьба с заданным номиналом не построилась — пробую автоматический диаметр");
                        th.AutoDiameter = true; th.Update();
                    }
                    if (SafeValid(th)) n++; else TryDelete(th);
                }
                catch (Exception e) { Log("КОМПАС: " + node.Name + ": резьба — " + e.Message); }
            }
            if (n == d.Positions.Count)
                outcome.Notes.Add(string.Format("резьба M{0:0.##}×{1:0.###} — условное изображение ({2} шт.)",
                    nominal, pitch, n));
            else
                outcome.Notes.Add(string.Format("резьба M{0:0.##}×{1:0.###}: условное изображение добавлено {2} из {3}",
                    nominal, pitch, n, d.Positions.Count));
            return n == d.Positions.Count;
        }

        private List<object> SeedObjects(List<string> seedIds, List<string> seedNames, FeatureOutcome outcome)
        {
            // Исходные операции массива — то, что уже построено в КОМПАС с тем же id.
            var objs = new List<object>();
            // A seed is used only when every object built for it is still valid; any other seed is
            // noted and left out.
            for (int i = 0; i < seedIds.Count; i++)
            {
                List<IModelObject> list;
                if (_built.TryGetValue(seedIds[i], out list) && list.Count > 0 &&
                    list.All(SafeValid)) { objs.AddRange(list); continue; }
                outcome.Notes.Add("исходная операция " + seedIds[i] + " не построена в КОМПАС");
            }
            return objs;
        }

        private bool PatternUnsupported(PatternData d, FeatureOutcome outcome)
        {
            // Returns true after setting Skipped with the first matching reason.
            string why = null;
            if (d == null) why = "в описании нет параметров массива";
            else if (d.BodyPattern) why = "массив тел пока не переносится";
            else if (d.SeedIds.Count == 0) why = d.FacePattern ? "массив граней пока не переносится" : "у массива нет исходных операций";
            else if (d.Skipped != null && d.Skipped.Count > 0) why = "пропущенные экземпляры пока не переносятся";
            else if (d.D2SeedOnly) why = "«только исходный экземпляр» во втором направлении пока не переносится";
            else if (d.HasSecondDirection) why = "второе направление кругового массива пока не переносится";
            if (why == null) return false;
            outcome.Status = OutcomeStatus.Skipped; outcome.Message = why; return true;
        }
        private void BuildLinearPattern(FeatureNode node, FeatureOutcome outcome)
        {
            // Linear pattern; both direction axes pass through the origin.
            var d = node.Pattern;
            if (PatternUnsupported(d, outcome)) return;
            if (d.Direction1 == null) { Fail(outcome, "направление массива не прочитано"); return; }

            var seeds = SeedObjects(d.SeedIds, d.SeedNames, outcome);
            if (seeds.Count == 0) { Fail(outcome, "исходные операции массива не построены"); return; }

            var created = new List<IModelObject>();
            bool dir1Normal; bool dir2Normal = false;
            // dir1Normal is true when the pattern direction is opposite the standard axis chosen.
            IModelObject axis1 = AxisFor(Vec3.Zero, d.Direction1, created, out dir1Normal);
            IModelObject axis2 = null;
            bool two = d.Direction2 != null && d.Count2 > 1;
            if (two) axis2 = AxisFor(Vec3.Zero, d.Direction2, created, out dir2Normal);
            if (axis1 == null || (two && axis2 == null))
            { DeleteAll(created); Fail(outcome, "ось направления массива не построена"); return; }

            ILinearPattern lp;
            try
            {
                lp = (ILinearPattern)_mc.FeaturePatterns.Add(Kompas6Constants3D.ksObj3dTypeEnum.o3d_meshCopy);
            }
            catch (Exception e) { DeleteAll(created); Fail(outcome, "КОМПАС не создал линейный массив: " + e.Message); return; }
            try { lp.Name = node.Name; } catch { }

            var variants = new List<Variant>();
            // Direction flags: the flag that matches the axis first, then the other; two
            // directions give 4 variants and one direction gives 2.
            foreach (bool a in new[] { !dir1Normal, dir1Normal })
            foreach (bool b in two ? new[] { !dir2Normal, dir2Normal } : new[] { true })
            {
                bool a1 = a, b1 = b;
                variants.Add(new Variant("направление 1 " + (a1 ? "прямое" : "обратное") +
                    (two ? ", направление 2 " + (b1 ? "прямое" : "обратное") : ""), () =>
                {
                    lp.InitialObjects = seeds.ToArray();
                    lp.Axis1 = axis1; lp.Direction1 = a1;
                    // The first count is at least 1; the second count is 1 when there is only one
                    // direction.
                    lp.Step1 = d.Spacing1; lp.Count1 = Math.Max(1, d.Count1);
                    lp.BoundaryInstancesStepFactor1 = false;
                    if (two)
                    {
                        lp.Axis2 = axis2; lp.Direction2 = b1;
                        lp.Step2 = d.Spacing2; lp.Count2 = d.Count2;
                        lp.BoundaryInstancesStepFactor2 = false;
                    }
                    else lp.Count2 = 1;
                    try { lp.GeometryPattern = d.GeometryPattern; } catch { }
                }));
            }
            if (d.Direction1Certain) { if (!two || d.Direction2Certain) outcome.Notes.Add("направления подтверждены положением экземпляров SolidWorks"); }

            // Допущения исходных операций переносятся на каждую копию.
            var copies = new List<System.Func<Vec3,Vec3>>();
            // Every grid cell except (0,0) is a copy. Example: Count1 3 and Spacing1 10 along X →
            // shifts (10,0,0) and (20,0,0).
            for (int a = 0; a < Math.Max(1, d.Count1); a++)
            for (int b = 0; b < (two ? d.Count2 : 1); b++)
            {
                if (a == 0 && b == 0) continue;
                Vec3 shift = d.Direction1 * (d.Spacing1 * a) + (two ? d.Direction2 * (d.Spacing2 * b) : Vec3.Zero);
                copies.Add(p => p + shift);
            }
            // Allowances are copied before the oracle runs, so Expected already includes them for
            // this step.
            CopyAllowances(node, d.SeedIds, copies);

            ApplyWithOracle(node, outcome, lp, variants);
            FinishPattern(node, outcome, lp, created);
        }

        private void BuildCircularPattern(FeatureNode node, FeatureOutcome outcome)
        {
            // Circular pattern around the source axis.
            var d = node.Pattern;
            if (PatternUnsupported(d, outcome)) return;
            if (d.AxisDirection == null || d.AxisPoint == null) { Fail(outcome, "ось массива не прочитана"); return; }

            var seeds = SeedObjects(d.SeedIds, d.SeedNames, outcome);
            if (seeds.Count == 0) { Fail(outcome, "исходные операции массива не построены"); return; }

            var created = new List<IModelObject>();
            bool normal;
            IModelObject axis = AxisFor(d.AxisPoint, d.AxisDirection, created, out normal);
            if (axis == null) { DeleteAll(created); Fail(outcome, "ось массива не построена"); return; }

            ICircularPattern cp;
            try
            {
                cp = (ICircularPattern)_mc.FeaturePatterns.Add(Kompas6Constants3D.ksObj3dTypeEnum.o3d_circularCopy);
            }
            catch (Exception e) { DeleteAll(created); Fail(outcome, "КОМПАС не создал круговой массив: " + e.Message); return; }
            try { cp.Name = node.Name; } catch { }

            // Шаг исходника; при равном шаге — ещё угол, делённый на число экземпляров и на число промежутков.
            var steps = new List<double> { d.AngleStep };
            // Example: equal spacing over 360° with 6 instances → 60 and 72 are added to the
            // source step, and Distinct drops any repeat.
            if (d.EqualSpacing && d.Count > 1) { steps.Add(d.SourceAngle / d.Count); steps.Add(d.SourceAngle / (d.Count - 1)); }
            steps = steps.Where(x => x > 1e-9).Distinct().ToList();
            var variants = new List<Variant>();
            // Variant order: ring as direction 2 first, then each step, then each reversal flag,
            // giving 2 × steps × 2 variants.
            foreach (bool second in new[] { true, false })
            foreach (double st in steps)
            foreach (bool flip in new[] { normal, !normal })
            {
                double step = st; bool second2 = second; bool fl = flip;
                variants.Add(new Variant(string.Format("шаг {0:0.###}°, {1}, {2}", step,
                    second2 ? "кольцо — направление 2" : "кольцо — направление 1", fl ? "обратное" : "прямое"), () =>
                {
                    cp.InitialObjects = seeds.ToArray();
                    cp.Axis = axis; cp.ReverseDirection = fl;
                    if (second2)
                    {
                        cp.Count1 = 1;
                        cp.Count2 = Math.Max(1, d.Count);
                        cp.Step2 = step;
                        cp.BoundaryInstancesStepFactor2 = false;
                    }
                    else
                    {
                        cp.Count2 = 1;
                        cp.Count1 = Math.Max(1, d.Count);
                        cp.Step1 = step;
                        cp.BoundaryInstancesStepFactor1 = false;
                    }
                    try { cp.SaveInitialOrientation = false; } catch { }
                    try { cp.GeometryPattern = d.GeometryPattern; } catch { }
                }));
            }

            var copies = new List<System.Func<Vec3,Vec3>>();
            // Copies rotate by AngleStep·a around the axis for a = 1 … Count − 1.
            for (int a = 1; a < Math.Max(1, d.Count); a++)
            { double ang = d.AngleStep * a * Math.PI / 180.0; copies.Add(p => Rotate(p, d.AxisPoint, d.AxisDirection.Normalized(), ang)); }
            CopyAllowances(node, d.SeedIds, copies);

            ApplyWithOracle(node, outcome, cp, variants);
            FinishPattern(node, outcome, cp, created);
        }

        /// <summary>Зеркало операций или всего тела относительно плоскости.</summary>
        private void BuildMirror(FeatureNode node, FeatureOutcome outcome)
        {
            // Mirror of seed operations, or of the whole body.
            var d = node.Mirror;
            if (d == null || d.Plane == null) { Fail(outcome, "плоскость зеркала не прочитана"); return; }
            if (!d.Bodies && d.SeedIds.Count == 0)
            { outcome.Status = OutcomeStatus.Skipped; outcome.Message = d.FaceMirror ? "зеркало граней пока не переносится" : "у зеркала нет исходных операций"; return; }

            var created = new List<IModelObject>();
            // The plane is a found face or a built plane; any built objects are recorded in
            // created.
            IModelObject plane = PlaneForRef(d.Plane, created, outcome);
            if (plane == null) { Fail(outcome, "плоскость зеркала не найдена и не построена"); return; }

            List<object> seeds = null;
            if (!d.Bodies)
            {
                seeds = SeedObjects(d.SeedIds, d.SeedNames, outcome);
                if (seeds.Count == 0) { DeleteAll(created); Fail(outcome, "исходные операции зеркала не построены"); return; }
            }
            IMirrorPattern mp = null;
            var type = d.Bodies ? Kompas6Constants3D.ksObj3dTypeEnum.o3d_mirrorAllOperation
                                : Kompas6Constants3D.ksObj3dTypeEnum.o3d_mirrorOperation;
            try { mp = (IMirrorPattern)_mc.FeaturePatterns.Add(type); }
            catch (Exception e) { Log(string.Format("КОМПАС: FeaturePatterns.Add({0}) — {1}", type, e.Message)); }
            // If FeaturePatterns.Add fails, AddObject is tried with the same type.
            if (mp == null)
            {
                try { mp = (IMirrorPattern)_mc.AddObject(type); }
                catch (Exception e) { DeleteAll(created); Fail(outcome, string.Format("КОМПАС не создал зеркало ({0}): {1}", type, e.Message)); return; }
            }
            try { mp.Name = node.Name; } catch { }

            // Допущения исходных операций (или всего тела) переносятся на отражённую копию.
            Vec3 n0 = d.Plane.Normal.Normalized(), o0 = d.Plane.Origin;
            // Reflection p − 2n((p − o)·n). Example: plane z = 0 maps (1,2,3) to (1,2,−3).
            Func<Vec3,Vec3> mirror = p => p - n0 * (2.0 * (p - o0).Dot(n0));
            // A whole-body mirror copies the allowances of every feature that has one.
            CopyAllowances(node, d.Bodies
                ? _report.Allowances.Select(a => a.FeatureId).Distinct().ToList()
                : d.SeedIds, new List<System.Func<Vec3,Vec3>> { mirror });

            ApplyWithOracle(node, outcome, mp, new List<Variant> { new Variant(
                d.Bodies ? "зеркально всё тело" : "зеркально операции", () =>
                {
                    if (seeds != null) mp.InitialObjects = seeds.ToArray();
                    mp.Plane = plane;
                    try { mp.GeometryPattern = d.GeometryPattern; } catch { }
                }) });
            FinishPattern(node, outcome, mp, created);
        }

        /// <summary>Поворот точки вокруг оси (формула Родрига).</summary>
        private static Vec3 Rotate(Vec3 p, Vec3 o, Vec3 k, double a)
        {
            // Rodrigues rotation; k must be a unit vector, and callers pass it normalized.
            // Example: k (0,0,1), a 90°, p (1,0,0), o at origin → (0,1,0).
            Vec3 v = p - o;
            Vec3 r = v * Math.Cos(a) + k.Cross(v) * Math.Sin(a) + k * (k.Dot(v) * (1.0 - Math.Cos(a)));
            return o + r;
        }

        private void FinishPattern(FeatureNode node, FeatureOutcome outcome, IModelObject pattern, List<IModelObject> created)
        {
            // A valid pattern is recorded in _built; for a failed one, the helper axes and points
            // are deleted.
            if (SafeValid(pattern))
            {
                outcome.TargetName = SafeName(pattern);
                _built[node.Id] = new List<IModelObject> { pattern };
            }
            else if (outcome.Status == OutcomeStatus.Failed)
            {
                DeleteAll(created);
            }
        }

        /// <summary>
        /// A constant hash makes Distinct compare every pair through Equals, so the 1e-9 tolerance
        /// works.
        /// </summary>
        private sealed class UvComparer : IEqualityComparer<double[]>
        {
            public bool Equals(double[] a, double[] b) { return Math.Abs(a[0]-b[0]) < 1e-9 && Math.Abs(a[1]-b[1]) < 1e-9; }
            public int GetHashCode(double[] a) { return 0; }
        }

        /// <summary>Способы размещения отверстия на грани в порядке предпочтения:
        /// от кромок по размерам исходника, от ближайших прямых кромок грани, по UV грани,
        /// по точке привязки.</summary>
        private List<HolePlacement> HolePlacements(IModelObject faceObj, Vec3 P,
            List<HoleEdgeDistance> swRefs)
        {
            // The list order is the order in which BuildNativeHole tries the placements.
            var list = new List<HolePlacement>();
            var face = faceObj as IFace;

            // 1. Расстояния до кромок из исходника.
            if (swRefs != null && swRefs.Count >= 2)
            {
                // Source edge distances: the first edge plus the first later edge not parallel to
                // it.
                var a = swRefs[0];
                var b = swRefs.Skip(1).FirstOrDefault(x => !LineDir(x.Edge).IsParallelTo(LineDir(a.Edge), 1e-6));
                if (b != null) AddEdgePlacements(list, "от кромок размеров SW", a.Edge, a.Distance, b.Edge, b.Distance);
            }

            // 2. Две ближайшие прямые кромки грани точки, смещения — из координат точки.
            var lines = new List<KeyValuePair<EdgeRef,double>>();   // кромка, кратчайшее расстояние от точки
            try
            {
                // Face edges are turned into a sequence the same way ObjectsAt does.
                object rawEdges = face != null ? face.LimitingEdges : null;
                IEnumerable<object> candidates = rawEdges is object[] ? (object[])rawEdges :
                    rawEdges is Array ? ((Array)rawEdges).Cast<object>() :
                    rawEdges != null ? new[]{ rawEdges } : new object[0];
                foreach (object ed in candidates)
                {
                    var edge = ed as IEdge;
                    if (edge == null) continue;
                    bool straight = false;
                    try { straight = edge.IsStraight; } catch { }
                    double x0d, y0d, z0d;
                    // Only straight edges with readable ends count; the stored distance is from P
                    // to the edge's infinite line.
                    if (!straight || !edge.GetPoint(true, out x0d, out y0d, out z0d)) continue;
                    Vec3 p0 = new Vec3(x0d,y0d,z0d);
                    if (!edge.GetPoint(false, out x0d, out y0d, out z0d)) continue;
                    Vec3 p1 = new Vec3(x0d,y0d,z0d);
                    var c = new EdgeRef { Start = p0, End = p1, Mid = (p0 + p1) * 0.5, Curve = "line" };
                    Vec3 d0 = (p1 - p0).Normalized();
                    Vec3 rel = P - p0;
                    lines.Add(new KeyValuePair<EdgeRef,double>(c, (rel - d0 * rel.Dot(d0)).Length));
                }
            }
            catch (Exception e) { Log("КОМПАС: кромки грани размещения не прочитаны — " + e.Message); }

            if (lines.Count >= 2)
            {
                // The nearest edge goes first; the second edge is the nearest perpendicular one
                // (|dot| < 0.001), else the nearest non-parallel one.
                var ea = lines.OrderBy(x => x.Value).First();   // ближайшая к центру
                Vec3 dirA = LineDir(ea.Key);
                // Вторая должна быть не параллельна первой; перпендикулярная — предпочтительнее.
                var others = lines.Where(x => x.Key != ea.Key && !LineDir(x.Key).IsParallelTo(dirA, 1e-6)).ToList();
                var perpendicular = others.Where(x => Math.Abs(LineDir(x.Key).Dot(dirA)) < 0.001).OrderBy(x => x.Value).FirstOrDefault();
                // A default KeyValuePair has a null Key, which is how a missing candidate is
                // recognized.
                var eb = perpendicular.Key != null ? perpendicular : others.OrderBy(x => x.Value).FirstOrDefault();
                if (eb.Key != null)
                    AddEdgePlacements(list, "от кромок грани", ea.Key, ea.Value, eb.Key, eb.Value);
            }

            // 3. Положение на грани в UV-координатах — для граней без прямых кромок.
            if (face != null)
            {
                try
                {
                    double u0, v0;
                    // UV from projecting P, plus the surface parameters from GetSurfaceParam;
                    // duplicates are removed.
                    if (face.NearPointProjection(P.X, P.Y, P.Z, out u0, out v0))
                    {
                    double u1 = u0, v1 = v0;
                    try { face.GetSurfaceParam(u0, v0, ref u1, ref v1); } catch { }
                    foreach (double[] uv in new[]{ new[]{u0,v0}, new[]{u1,v1} }.Distinct(new UvComparer()))
                    {
                        double uu = uv[0], vv = uv[1];
                        list.Add(new HolePlacement {
                            Label = string.Format("по UV грани ({0:0.####}; {1:0.####})", uu, vv),
                            Apply = (disp, f, local) =>
                            {
                                disp.OffsetType = SurfaceParamUV;
                                var sp = (IPoint3DParamSurface)disp.Point3DParamSurface;
                                sp.OffsetType = SurfaceParamUV;
                                bool acc = sp.SetSurfaceObject(f);
                                sp.Offset1 = uu; sp.Offset2 = vv;
                                return string.Format("UV ({0:0.####}; {1:0.####}), SetSurfaceObject={2}", uu, vv, acc);
                            } });
                    }
                    }
                }
                catch (Exception e) { Log("КОМПАС: UV точки на грани не получены — " + e.Message); }
            }

            // 4. Последний резерв — точка привязки по координатам.
            list.Add(new HolePlacement {
                Label = "точка привязки по координатам",
                Apply = (disp, f, local) => { disp.AssociationVertex = CreatePoint(P, local);
                    return string.Format("точка {0}", P); } });
            // The list always ends with the point-by-coordinates placement.
            return list;
        }

        /// <summary>
        /// Unit direction from start to end.
        /// </summary>
        private static Vec3 LineDir(EdgeRef e) { return (e.End - e.Start).Normalized(); }

        /// <summary>Способы задания размещения по двум кромкам грани (оба порядка кромок,
        /// все знаки расстояний).</summary>
        private void AddEdgePlacements(List<HolePlacement> list, string source,
            EdgeRef e1, double d1, EdgeRef e2, double d2)
        {
            // Each edge pair yields 16 placements: 2 edge orders × 4 sign pairs.
            foreach (bool swap in new[]{ false, true })
            {
                EdgeRef a = swap ? e2 : e1, b = swap ? e1 : e2;
                double da = swap ? d2 : d1, db = swap ? d1 : d2;
                int[][] signs = { new[]{1,1}, new[]{1,-1}, new[]{-1,1}, new[]{-1,-1} };
                foreach (int[] s in signs)
                {
                    int s1 = s[0], s2 = s[1];
                    list.Add(new HolePlacement {
                        Label = string.Format("{0}{1}, {2:0.###} и {3:0.###} мм",
                            source, swap ? " (роли переставлены)" : "", s1*da, s2*db),
                        Apply = (disp, f, local) =>
                        {
                            // Edges are looked up when the placement is applied, in the model as
                            // it is at that moment.
                            IModelObject o1 = FindEdge(a), o2 = FindEdge(b);
                            if (o1 == null || o2 == null)
                                throw new InvalidOperationException("кромка не найдена по точке (" +
                                    (o1 == null ? a.Mid : b.Mid) + ")");
                            disp.OffsetType = SurfaceParamOffset;
                            var sp = (IPoint3DParamSurface)disp.Point3DParamSurface;
                            sp.OffsetType = SurfaceParamOffset;
                            bool acc = sp.SetSurfaceObject(f);
                            bool b1 = sp.SetObject1(o1);
                            bool b2 = sp.SetObject2(o2);
                            // Если прочитаны не те кромки — задаём в другом порядке.
                            string how = "1→2";
                            // If the edges read back differ from the ones wanted, they are set
                            // again in reverse order; if they still differ, the placement throws.
                            if (!EdgeAccepted(sp.Object1, a, b1) || !EdgeAccepted(sp.Object2, b, b2))
                            {
                                b2 = sp.SetObject2(o2);
                                b1 = sp.SetObject1(o1);
                                how = "2→1";
                            }
                            bool ok1 = EdgeAccepted(sp.Object1, a, b1), ok2 = EdgeAccepted(sp.Object2, b, b2);
                            sp.Offset1 = s1 * da; sp.Offset2 = s2 * db;
                            string diag = string.Format("кромки {0}–{1} и {2}–{3}, смещения {4:0.###} / {5:0.###}, ",
                                a.Start, a.End, b.Start, b.End, s1 * da, s2 * db) +
                                string.Format("SetSurfaceObject={0}, SetObject1={1}, SetObject2={2} (порядок {3})",
                                    acc, b1, b2, how);
                            if (!ok1 || !ok2) throw new InvalidOperationException("КОМПАС не принял кромки (" +
                                diag + "; прочитано: объект1 " + EdgeText(sp.Object1) +
                                ", объект2 " + EdgeText(sp.Object2) + ")");
                            return diag;
                        }});
                }
            }
        }

        /// <summary>Прочитанный объект — кромка с нужными концами; не кромку судим по результату установки.</summary>
        private static bool EdgeAccepted(IModelObject obj, EdgeRef want, bool setResult)
        {
            // A non-edge object, or one whose ends cannot be read, falls back to the result of the
            // set call.
            var edge = obj as IEdge;
            if (edge == null) return setResult;
            try
            {
                double x0, y0, z0;
                if (!edge.GetPoint(true, out x0, out y0, out z0)) return setResult;
                Vec3 p0 = new Vec3(x0, y0, z0);
                if (!edge.GetPoint(false, out x0, out y0, out z0)) return setResult;
                Vec3 p1 = new Vec3(x0, y0, z0);
                const double eps = 1e-3;
                return (p0.DistanceTo(want.Start) < eps && p1.DistanceTo(want.End) < eps) ||
                       (p0.DistanceTo(want.End) < eps && p1.DistanceTo(want.Start) < eps);
            }
            catch { return setResult; }
        }

        private static string EdgeText(IModelObject obj)
        {
            // Text for logs: edge end points, otherwise a name or a type name.
            var edge = obj as IEdge;
            if (edge == null) return obj != null ? (SafeName(obj) ?? obj.GetType().Name) : "—";
            try
            {
                double x0, y0, z0, x1, y1, z1;
                edge.GetPoint(true, out x0, out y0, out z0);
                edge.GetPoint(false, out x1, out y1, out z1);
                return string.Format("{0}–{1}", new Vec3(x0,y0,z0), new Vec3(x1,y1,z1));
            }
            catch { return "кромка"; }
        }

        private void SetThreadSize(IThread thread, double nominal, double pitch)
        {
            // Only positive values are written; the values read back are logged.
            var tp = thread as IThreadsParameters;
            if (tp == null)
            { Log("КОМПАС: у резьбы нет IThreadsParameters — номинал и шаг не заданы"); return; }
            try { if (nominal > 0) tp.Diameter = nominal; }
            catch (Exception e) { Log("КОМПАС: резьба: Diameter — " + e.Message); }
            try { if (pitch > 0) tp.Pitch = pitch; }
            catch (Exception e) { Log("КОМПАС: резьба: Pitch — " + e.Message); }
            try
            {
                Log(string.Format("КОМПАС: резьба: задано M{0:0.##}×{1:0.###}, КОМПАС: D={2:0.###}, P={3:0.###}, " +
                    "коэффициент внутреннего диаметра {4:0.#####}, внутренняя={5}, стандарт «{6}»",
                    nominal, pitch, tp.Diameter, tp.Pitch, tp.InternalDiameterCoefficient,
                    tp.Internal, tp.ThreadStandardFileName));
            }
            catch (Exception e) { Log("КОМПАС: резьба: параметры не прочитаны — " + e.Message); }
        }

        /// <summary>
        /// Цилиндрическая стенка отверстия на месте: в трёх направлениях от оси на радиусе
        /// отверстия должна найтись цилиндрическая грань.
        /// </summary>
        private bool BorePresent(Vec3 P, Vec3 dir, NativeHoleSpec s)
        {
            // Probe depth is 0.3 below BoreTop for through holes, midway between top and bottom
            // otherwise. Example: BoreTop 4, BoreBottom 15 → 9.5. Probes in all three radial
            // directions must hit a cylindrical face.
            double r = s.CheckRadius;
            double depth = s.Through ? (s.BoreTop + 0.3) : (s.BoreTop + s.BoreBottom) / 2.0;
            Vec3 r1 = PerpendicularTo(dir), r2 = dir.Cross(r1).Normalized();
            foreach (Vec3 radial in new[]{ r1, r2, -r1 })
            {
                Vec3 probe = P + dir * depth + radial * r;
                var face = FindFace(probe, radial, false) as IFace;
                bool cyl = false; try { cyl = face != null && face.IsCylinder; } catch { }
                if (!cyl) return false;
            }
            return true;
        }

        private IModelObject PlaneForFrame(Frame3 f, List<IModelObject> created, out string how)
        {
            // Plane for a frame, tried in order: standard plane at the origin, cached plane,
            // offset standard plane, plane by three points, plane without history. New planes are
            // cached and added to created when it is given.
            how = null;
            bool atOrigin = Math.Abs(f.OffsetFromWorldOrigin) < 1e-6;
            var standard = StandardPlaneFor(f.Normal);
            if (atOrigin && standard.HasValue)
            { how = "стандартная"; return _part.get_DefaultObject(standard.Value); }

            foreach (var kv in _planeCache)
                if (kv.Key.Normal.IsParallelTo(f.Normal, 1e-9) &&
                    Math.Abs((f.Origin - kv.Key.Origin).Dot(kv.Key.Normal)) < 1e-6 &&
                    SafeValid(kv.Value))
                { how = "уже созданная"; return kv.Value; }

            IModelObject obj = null;
            if (standard.HasValue)
            {
                obj = CreateOffsetPlane(standard.Value, f);
                if (obj != null) how = "смещённая";
            }
            if (obj == null)
            {
                obj = CreatePlane3Points(f, created);
                if (obj != null) how = "по трём точкам";
            }
            if (obj == null)
            {
                obj = CreateUnhistoriedPlane(f);
                if (obj != null) how = "без истории (по матрице)";
            }
            if (obj != null) { created?.Add(obj); _planeCache.Add(new KeyValuePair<Frame3,IModelObject>(f, obj)); }
            return obj;
        }

        /// <summary>Плоская грань модели по точке; не нашлась — построенная плоскость.</summary>
        private IModelObject PlaneForRef(PlaneRef r, List<IModelObject> created, FeatureOutcome outcome)
        {
            // A planar face is tried first; if none is found, a built plane is used.
            if (r == null || r.Normal == null || r.Origin == null) return null;
            if (r.FacePoint != null)
            {
                var face = FindFace(r.FacePoint, r.Normal, true);
                if (face != null) return face;
                outcome.Notes.Add(string.Format("грань-плоскость не найдена по точке {0} — строится плоскость по геометрии", r.FacePoint));
            }
            string how; var obj = PlaneForFrame(FrameFromNormal(r.Origin, r.Normal), created, out how);
            if (obj != null && how != "стандартная") outcome.Notes.Add("плоскость: " + how);
            return obj;
        }
        internal static Frame3 FrameFromNormal(Vec3 origin, Vec3 normal)
        {
            // Frame with normal n: X from PerpendicularTo, Y = n × X. Example: n (0,0,1) gives X
            // (1,0,0) and Y (0,1,0).
            Vec3 n = normal.Normalized();
            Vec3 u = PerpendicularTo(n);
            return new Frame3(origin, u, n.Cross(u));
        }

        /// <summary>Единичный вектор, перпендикулярный n, — от ближайшей к перпендикулярной мировой оси.</summary>
        internal static Vec3 PerpendicularTo(Vec3 n)
        {
            // The world axis with the smallest |dot| wins, and ties go to the earlier axis.
            // Example: n (0,0,1) picks X.
            Vec3 best = null; double bestDot = 2;
            foreach (Vec3 a in new[] { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ })
            {
                double d = Math.Abs(a.Dot(n));
                if (d < bestDot - 1e-12) { bestDot = d; best = a; }
            }
            return (best - n * best.Dot(n)).Normalized();
        }

        private IModelObject CreatePoint(Vec3 p, List<IModelObject> created)
        {
            // Hidden Cartesian point, added to created when the caller passes a list.
            IPoint3D pt = _mc.Points3D.Add();
            pt.ParameterType = PointCartesian;
            pt.X = p.X; pt.Y = p.Y; pt.Z = p.Z;
            // Вспомогательная точка скрыта, чтобы не торчала в модели.
            try { pt.Hidden = true; } catch { }
            pt.Update();
            if (created != null) created.Add(pt);
            return pt;
        }

        private IModelObject CreatePlane3Points(Frame3 f, List<IModelObject> created)
        {
            // Three points: origin, +100 along X, +100 along Y.
            var local = new List<IModelObject>();
            try
            {
                var p1 = CreatePoint(f.Origin, local);
                var p2 = CreatePoint(f.Origin + f.XAxis * 100, local);
                var p3 = CreatePoint(f.Origin + f.YAxis * 100, local);
                IPlane3DBy3Points pl = (IPlane3DBy3Points)_mc.AddObject(
                    Kompas6Constants3D.ksObj3dTypeEnum.o3d_plane3Points);
                pl.Point1 = p1; pl.Point2 = p2; pl.Point3 = p3;
                pl.Update();
                if (!SafeValid(pl) || !PlaneSurfaceMatches(pl.Surface, f))
                {
                    Log("КОМПАС: плоскость по трём точкам не легла на место");
                    TryDelete(pl); foreach (var o in local) TryDelete(o);
                    return null;
                }
                created?.AddRange(local);
                return pl;
            }
            catch (Exception e)
            {
                Log("КОМПАС: плоскость по трём точкам не создана — " + e.Message);
                foreach (var o in local) TryDelete(o);
                return null;
            }
        }

        /// <summary>
        /// Плоскость без истории, заданная началом и осями СК, — последний способ построить
        /// плоскость произвольного положения.
        /// </summary>
        private IModelObject CreateUnhistoriedPlane(Frame3 f)
        {
            try
            {
                // Placement from the frame's origin and X/Y axes; the result is checked with
                // PlaneSurfaceMatches.
                var pln = (IPlane3DUnhistoried)_mc.AddObject(UnhistoriedPlaneType);
                object rawPlacement; IPlacement3D pm;
                if (!pln.GetPlacement(out rawPlacement) ||
                    (pm = rawPlacement as IPlacement3D) == null)
                { Log("КОМПАС: у плоскости без истории нет размещения"); TryDelete(pln); return null; }
                pm.SetOrigin(f.Origin.X, f.Origin.Y, f.Origin.Z);
                pm.SetVector(Kompas6Constants3D.ksObj3dTypeEnum.o3d_axisOX, f.XAxis.X, f.XAxis.Y, f.XAxis.Z);
                pm.SetVector(Kompas6Constants3D.ksObj3dTypeEnum.o3d_axisOY, f.YAxis.X, f.YAxis.Y, f.YAxis.Z);
                pln.SetPlacement(pm);
                pln.Update();
                if (!PlaneSurfaceMatches(pln.Surface, f)) { Log("КОМПАС: плоскость без истории не легла на место"); TryDelete(pln); return null; }
                return pln;
            }
            catch (Exception e) { Log("КОМПАС: плоскость без истории не создана — " + e.Message); return null; }
        }

        /// <summary>Поверхность лежит в плоскости рамки: точка на плоскости, нормаль параллельна.</summary>
        private static bool PlaneSurfaceMatches(IMathSurface3D surface, Frame3 target)
        {
            // Checks that the surface point (0,0) lies on the plane and, when tangents are
            // readable, that their cross product is parallel to the normal.
            if (surface == null) return false;
            double x, y, z;
            if (!surface.GetPoint(0, 0, out x, out y, out z)) return false;
            if (Math.Abs((new Vec3(x, y, z) - target.Origin).Dot(target.Normal)) > PointTol) return false;
            double ux, uy, uz, vx, vy, vz;
            if (surface.GetTangentVectorU(0, 0, out ux, out uy, out uz) &&
                surface.GetTangentVectorV(0, 0, out vx, out vy, out vz))
            {
                Vec3 n = new Vec3(ux, uy, uz).Cross(new Vec3(vx, vy, vz));
                if (n.Length > 1e-12 && !n.IsParallelTo(target.Normal, 1e-6)) return false;
            }
            return true;
        }

        /// <summary>
        /// Ось для массива: мировая ось КОМПАС, если ось проходит через начало координат вдоль неё,
        /// иначе — скрытая ось по двум точкам.
        /// </summary>
        private IModelObject AxisFor(Vec3 p, Vec3 dir, List<IModelObject> created, out bool reversedDefault)
        {
            // A standard axis is used when the line passes through the origin along a world axis;
            // otherwise a hidden axis through two points is built.
            reversedDefault = false;
            Vec3 u = dir.Normalized();
            // For a unit u, |p × u| is the line's distance from the origin.
            if (p.Cross(u).Length < 1e-6)
            {
                Kompas6Constants3D.ksObj3dTypeEnum? std = null;
                Vec3 stdDir = null;
                if (u.IsParallelTo(Vec3.UnitX, 1e-6)) { std = Kompas6Constants3D.ksObj3dTypeEnum.o3d_axisOX; stdDir = Vec3.UnitX; }
                else if (u.IsParallelTo(Vec3.UnitY, 1e-6)) { std = Kompas6Constants3D.ksObj3dTypeEnum.o3d_axisOY; stdDir = Vec3.UnitY; }
                else if (u.IsParallelTo(Vec3.UnitZ, 1e-6)) { std = Kompas6Constants3D.ksObj3dTypeEnum.o3d_axisOZ; stdDir = Vec3.UnitZ; }
                if (std.HasValue)
                {
                    try
                    {
                        var a2 = _part.get_DefaultObject(std.Value);
                        if (a2 != null) { reversedDefault = u.Dot(stdDir) < 0; return a2; }
                    }
                    catch { }
                }
            }

            var local = new List<IModelObject>();
            try
            {
                var p1 = CreatePoint(p, local);
                var p2 = CreatePoint(p + u * 100, local);
                IAxis3DBy2Points ax = (IAxis3DBy2Points)_mc.AddObject(
                    Kompas6Constants3D.ksObj3dTypeEnum.o3d_axis2Points);
                ax.Point1 = p1; ax.Point2 = p2;
                try { ax.Hidden = true; } catch { }
                ax.Update();
                if (!SafeValid(ax)) { Log("КОМПАС: ось по двум точкам не построилась"); TryDelete(ax); foreach (var o in local) TryDelete(o); return null; }
                created?.AddRange(local); created?.Add(ax);
                return ax;
            }
            catch (Exception e)
            {
                Log("КОМПАС: ось по двум точкам не создана — " + e.Message);
                foreach (var o in local) TryDelete(o);
                return null;
            }
        }

        #endregion

        #region Эскизы

        private void BuildSketch(FeatureNode node, FeatureOutcome outcome, List<RevolveData> revolves)
        {
            // Sketch builder; needs a frame.
            SketchData data = node.Sketch;
            if (data == null || data.Frame == null)
            {
                outcome.Status = OutcomeStatus.Failed;
                outcome.Message = "в описании нет системы координат эскиза";
                return;
            }

            IModelObject surface = ResolvePlane(data, outcome);
            if (surface == null)
            {
                outcome.Status = OutcomeStatus.Failed;
                outcome.Message = outcome.Message ?? "не удалось найти или создать плоскость эскиза";
                return;
            }

            int drawn, skipped;
            KompasSketchInfo info = CreateKompasSketch(node.Name, data, surface, revolves, null,
                outcome, out drawn, out skipped);
            if (info == null)
            {
                outcome.Status = OutcomeStatus.Failed;
                outcome.Message = outcome.Message ?? "эскиз не построен";
                return;
            }
            // Registered in both dictionaries for later profile use.
            _sketches[node.Id] = info;
            _sketchData[node.Id] = data;
            outcome.TargetName = SafeName(info.Sketch);

            // Status: Approximate if any entity was skipped or approximated; otherwise Native.
            if (skipped > 0) { outcome.Status = OutcomeStatus.Approximate; outcome.Message = string.Format("нарисовано {0} сущностей, не перенесено {1}", drawn, skipped); }
            else outcome.Status = outcome.Status == OutcomeStatus.Approximate ? OutcomeStatus.Approximate : OutcomeStatus.Native;
            if (outcome.Status == OutcomeStatus.Native)
                outcome.Message = string.Format("{0} сущностей", drawn);
        }

        /// <summary>Эскиз в КОМПАС по описанию и готовой плоскости.
        /// <paramref name="filter"/> — рисовать только эти сущности (профиль из части контуров);
        /// оси вращения рисуются всегда.</summary>
        private KompasSketchInfo CreateKompasSketch(string name, SketchData data, IModelObject plane,
            List<RevolveData> revolves, ICollection<string> filter, FeatureOutcome outcome,
            out int drawn, out int skipped)
        {
            // Creates a KOMPAS sketch on a plane and draws the entities, honouring the filter.
            drawn = skipped = 0;
            ISketch sketch = _mc.Sketchs.Add();
            sketch.Plane = plane;
            try { sketch.Name = name; } catch { }
            if (!sketch.Update()) Log("КОМПАС: эскиз '" + name + "': Update после выбора плоскости вернул false");

            KompasSketchInfo info = MakeSketchInfo(sketch, data.Frame);
            info.Plane = plane;
            Log(string.Format("КОМПАС: эскиз '{0}': СК КОМПАС O{1} X{2} Y{3} N{4}, зеркальна исходной: {5}",
                name, info.KOrigin, info.KX, info.KY, info.KNormal, info.Mirrored));
            // An offset or normal mismatch is only noted, not failed.
            double offset = Math.Abs((info.KOrigin - data.Frame.Origin).Dot(data.Frame.Normal));
            if (offset > PointTol || !info.KNormal.IsParallelTo(data.Frame.Normal, 1e-6))
            {
                outcome.Notes.Add(string.Format(
                    "плоскость эскиза КОМПАС не совпала с исходной (смещение {0:0.####} мм, нормаль {1} против {2})",
                    offset, info.KNormal, data.Frame.Normal));
                Log("КОМПАС: эскиз '" + name + "': ПЛОСКОСТЬ НЕ СОВПАЛА с исходной");
            }


            // Оси вращения этого эскиза: либо отрезок эскиза, либо ось, заданная точкой и направлением.
            var axisEntityIds = new HashSet<string>();
            var axisPoints = new List<RevolveData>();
            if (revolves != null)
                foreach (var rv in revolves)
                {
                    // An axis is either an entity of this sketch or given by point and direction.
                    if (rv.AxisEntityId != null && data.Entities.Exists(e => e.Id == rv.AxisEntityId)) { axisEntityIds.Add(rv.AxisEntityId); continue; }
                    if (rv.AxisPoint != null && rv.AxisDirection != null) { axisPoints.Add(rv); continue; }
                }

            // BeginEdit gives the 2D container; EndEdit runs in finally.
            var fd = sketch.BeginEdit();
            try
            {
                var container = (IDrawingContainer)((IKompasDocument2D)fd).ViewsAndLayersManager.Views.ActiveView;
                foreach (SketchEntity e in data.Entities)
                {
                    bool isAxis = axisEntityIds.Contains(e.Id);
                    if (filter != null && !filter.Contains(e.Id) && !isAxis) continue;
                    // 1 — основная линия, 6 — вспомогательная, 3 — осевая.
                    int style = isAxis && e.Construction ? 3 : (e.Construction ? 6 : 1);
                    if (DrawEntity(container, info, e, style, outcome)) drawn++;
                    else skipped++;
                    // Ось вращения, нарисованная основной линией, дублируется осевой.
                    if (isAxis && !e.Construction && e.Type == SketchEntityType.Line)
                        DrawLine(container, info.ToKompas(e.Start), info.ToKompas(e.End), 3);
                }

                // Ось вращения, не являющаяся отрезком эскиза, — осевая линия по ней.
                foreach (var rv in axisPoints)
                {
                    // The axis must lie in the plane: its point within PointTol, its direction
                    // perpendicular to the normal.
                    if (Math.Abs((rv.AxisPoint - data.Frame.Origin).Dot(data.Frame.Normal)) >= PointTol ||
                        Math.Abs(rv.AxisDirection.Dot(data.Frame.Normal)) >= 1e-6)
                    { outcome.Notes.Add("ось вращения не лежит в плоскости эскиза — осевая не нарисована"); continue; }
                    Vec2 ap = info.ToKompas(rv.AxisPoint);
                    Vec2 aq = info.ToKompas(rv.AxisPoint + rv.AxisDirection * 100.0);
                    DrawLine(container, ap, aq, 3);
                    outcome.Notes.Add("ось вращения — не отрезок эскиза: добавлена осевая линия по оси");
                }
            }
            finally { sketch.EndEdit(); }
            return info;
        }

        /// <summary>
        /// Эскиз профиля операции. Если выбрана только часть контуров, строится отдельный эскиз
        /// из этих сущностей на той же плоскости.
        /// </summary>
        private KompasSketchInfo ProfileSketch(ProfileRef pr, string name, List<RevolveData> revolves,
            FeatureOutcome outcome)
        {
            // Returns the full sketch when no entity ids are given; otherwise a cached subset
            // sketch.
            KompasSketchInfo full;
            if (pr == null || pr.SketchId == null || !_sketches.TryGetValue(pr.SketchId, out full)) return null;
            if (pr.EntityIds == null) return full;
            SketchData data;
            if (!_sketchData.TryGetValue(pr.SketchId, out data)) return null;
            // Key example: "S1|e2,e5".
            string key = pr.SketchId + "|" + string.Join(",", pr.EntityIds.OrderBy(x => x));
            KompasSketchInfo cached;
            if (_subsetSketches.TryGetValue(key, out cached) && SafeValid(cached.Sketch)) return cached;
            int drawn, skipped;
            KompasSketchInfo sub = CreateKompasSketch(name, data, full.Plane, revolves,
                new HashSet<string>(pr.EntityIds), outcome, out drawn, out skipped);
            if (sub == null) return null;
            if (drawn == 0) { outcome.Notes.Add("в выбранных контурах не нарисовано ни одной сущности"); return null; }
            outcome.Notes.Add(string.Format("профиль — часть эскиза ({0}): отдельный эскиз из {1} сущностей", pr.Source, drawn));
            if (pr.Partial) MarkApproximate(outcome, "область сопоставлена с эскизом не полностью");
            _subsetSketches[key] = sub;
            return sub;
        }

        /// <summary>
        /// Reads the sketch's own axes by mapping (0,0), (1,0) and (0,1) to 3D.
        /// </summary>
        private KompasSketchInfo MakeSketchInfo(ISketch sketch, Frame3 source)
        {
            double x, y, z;
            sketch.GetPoint3D(0, 0, out x, out y, out z); Vec3 o = new Vec3(x, y, z);
            sketch.GetPoint3D(1, 0, out x, out y, out z); Vec3 ax = new Vec3(x, y, z);
            sketch.GetPoint3D(0, 1, out x, out y, out z); Vec3 ay = new Vec3(x, y, z);

            var info = new KompasSketchInfo
            {
                Sketch = sketch, Source = source,
                KOrigin = o, KX = (ax - o).Normalized(), KY = (ay - o).Normalized()
            };
            info.KNormal = info.KX.Cross(info.KY).Normalized();

            // Самопроверка: проекция произвольной точки плоскости двумя способами должна совпасть.
            try
            {
                // Self-check at local point (10,20).
                Vec3 w = source.ToWorld(new Vec2(10, 20));
                double kx, ky;
                if (sketch.GetPointProjectionToXY(w.X, w.Y, w.Z, out kx, out ky))
                {
                    Vec2 p = info.ToKompas(w);
                    if (Math.Abs(p.X - kx) > 1e-6 || Math.Abs(p.Y - ky) > 1e-6)
                        Log(string.Format("КОМПАС: ВНИМАНИЕ — GetPoint3D и GetPointProjectionToXY расходятся: {0} против ({1}; {2})", p, kx, ky));
                }
            }
            catch (Exception e) { Log("КОМПАС: GetPointProjectionToXY — " + e.Message); }
            return info;
        }

        /// <summary>
        /// Плоскость эскиза: стандартная при нулевом смещении, грань модели, смещённая
        /// стандартная, иначе построенная.
        /// </summary>
        private IModelObject ResolvePlane(SketchData data, FeatureOutcome outcome)
        {
            // Plane for a sketch, tried in order: standard, face, offset, built.
            Frame3 f = data.Frame;
            bool atOrigin = Math.Abs(f.OffsetFromWorldOrigin) < 1e-6;

            // 1. Стандартная плоскость только для нулевого смещения.
            var standard = StandardPlaneFor(f.Normal);
            if (atOrigin && standard.HasValue)
                return _part.get_DefaultObject(standard.Value);

            // 2. Грань модели.
            SketchSupport s = data.Support;
            if (s != null && s.Kind == SupportKind.Face && s.FacePoint != null)
            {
                IModelObject face = FindFace(s.FacePoint, f.Normal, true);
                if (face != null) return face;
                outcome.Notes.Add(string.Format("грань под эскизом не найдена по точке {0}", s.FacePoint));
            }

            // 3. Построенная смещением стандартной плоскости.
            if (standard.HasValue)
            {
                IModelObject o = CreateOffsetPlane(standard.Value, f);
                if (o != null)
                {
                    // A plane other than the face drops the face link, making the sketch
                    // approximate.
                    if (s != null && s.Kind == SupportKind.Face) { outcome.Status = OutcomeStatus.Approximate; outcome.Notes.Add("эскиз на смещённой плоскости вместо грани — связь с гранью потеряна"); }
                    return o;
                }
            }

            // 4. Построенная плоскость произвольного положения.
            {
                string how;
                IModelObject obj = PlaneForFrame(f, null, out how);
                if (obj != null)
                {
                    outcome.Notes.Add("плоскость эскиза: " + how);
                    if (s != null && s.Kind == SupportKind.Face)
                    { outcome.Status = OutcomeStatus.Approximate; outcome.Notes.Add("эскиз на построенной плоскости вместо грани — связь с гранью потеряна"); }
                    return obj;
                }
            }
            outcome.Message = "плоскость эскиза не удалось ни найти, ни построить";
            return null;
        }

        /// <summary>Стандартная плоскость КОМПАС по нормали.</summary>
        private static Kompas6Constants3D.ksObj3dTypeEnum? StandardPlaneFor(Vec3 normal)
        {
            // Z normal → XOY, Y → XOZ, X → YOZ.
            if (normal.IsParallelTo(Vec3.UnitZ, 1e-6)) return Kompas6Constants3D.ksObj3dTypeEnum.o3d_planeXOY;
            if (normal.IsParallelTo(Vec3.UnitY, 1e-6)) return Kompas6Constants3D.ksObj3dTypeEnum.o3d_planeXOZ;
            if (normal.IsParallelTo(Vec3.UnitX, 1e-6)) return Kompas6Constants3D.ksObj3dTypeEnum.o3d_planeYOZ;
            return null;
        }

        /// <summary>
        /// Плоскость, смещённая на <c>|OffsetFromWorldOrigin|</c> от стандартной. Направление
        /// смещения проверяется по положению построенной плоскости; не сошлось — пробуется другое.
        /// </summary>
        private IModelObject CreateOffsetPlane(Kompas6Constants3D.ksObj3dTypeEnum basePlane, Frame3 target)
        {
            // The sign of the offset picks the first Direction; the opposite is tried if the plane
            // misses. Example: −15 → offset 15, Direction false, then true.
            try
            {
                IPlane3DByOffset p = (IPlane3DByOffset)_mc.AddObject(
                    Kompas6Constants3D.ksObj3dTypeEnum.o3d_planeOffset);
                p.BasePlane = _part.get_DefaultObject(basePlane);
                double d = target.OffsetFromWorldOrigin;
                p.Offset = Math.Abs(d);
                p.Direction = d > 0;
                p.Update();
                if (PlaneMatches(p, target)) return p;
                p.Direction = !p.Direction;
                p.Update();
                if (PlaneMatches(p, target)) return p;
                TryDelete(p);
                Log("КОМПАС: смещённая плоскость не легла на нужное место ни в одном направлении");
                return null;
            }
            catch (Exception e)
            {
                Log("КОМПАС: смещённая плоскость не создана — " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks only the point; the normal follows from the base plane.
        /// </summary>
        private static bool PlaneMatches(IPlane3DByOffset plane, Frame3 target)
        {
            IMathSurface3D s = plane.Surface;
            if (s == null) return false;
            double x, y, z;
            if (!s.GetPoint(0, 0, out x, out y, out z)) return false;
            return Math.Abs((new Vec3(x, y, z) - target.Origin).Dot(target.Normal)) < PointTol;
        }

        /// <summary>Рисование сущности в СК эскиза КОМПАС.</summary>
        private bool DrawEntity(IDrawingContainer container, KompasSketchInfo info, SketchEntity e,
            int style, FeatureOutcome outcome)
        {
            // Draws each entity; construction entities of an unknown type count as drawn.
            switch (e.Type)
            {
                case SketchEntityType.Line:
                    DrawLine(container, info.ToKompas(e.Start), info.ToKompas(e.End), style);
                    return true;
                case SketchEntityType.Circle:
                {
                    var c = info.ToKompas(e.Center);
                    ICircle circle = container.Circles.Add();
                    circle.Xc = c.X; circle.Yc = c.Y; circle.Radius = e.Radius; circle.Style = style;
                    circle.Update();
                    return true;
                }
                case SketchEntityType.Arc:
                    return DrawArc(container, info, e, style, outcome);
                case SketchEntityType.Ellipse:
                    return DrawEllipse(container, info, e, style, outcome);
                case SketchEntityType.Spline:
                    return DrawSpline(container, info, e, style, outcome);
                default:
                    if (e.Construction) return true;
                    outcome.Notes.Add(string.Format("сущность {0} ({1}) не перенесена", e.Id, e.Type));
                    return false;
            }
        }

        private static void DrawLine(IDrawingContainer container, Vec2 a, Vec2 b, int style)
        {
            ILineSegment l = container.LineSegments.Add();
            l.X1 = a.X; l.Y1 = a.Y; l.X2 = b.X; l.Y2 = b.Y; l.Style = style;
            l.Update();
        }

        /// <summary>
        /// Дуга задаётся центром, радиусом, начальным и конечным углами и направлением.
        /// Направление проверяется по средней точке; не легла — флаг переворачивается.
        /// </summary>
        private bool DrawArc(IDrawingContainer container, KompasSketchInfo info, SketchEntity e,
            int style, FeatureOutcome outcome)
        {
            // Angles are taken from the centre in KOMPAS coordinates; the mid point decides the
            // direction.
            Vec2 c = info.ToKompas(e.Center);
            Vec2 ks = info.ToKompas(e.Start), ke = info.ToKompas(e.End);
            Vec2 km = e.Mid != null ? info.ToKompas(e.Mid) : null;
            // В зеркальной СК направление обхода меняется.
            bool ccw = info.Mirrored ? !e.CounterClockwise : e.CounterClockwise;

            IArc arc = container.Arcs.Add();
            arc.Xc = c.X; arc.Yc = c.Y; arc.Radius = e.Radius;
            arc.Angle1 = Math.Atan2(ks.Y - c.Y, ks.X - c.X) * 180.0 / Math.PI;
            arc.Angle2 = Math.Atan2(ke.Y - c.Y, ke.X - c.X) * 180.0 / Math.PI;
            arc.Direction = !ccw;
            arc.Style = style;
            arc.Update();

            if (km == null) return true;

            // Средняя точка должна лежать на построенной дуге; если нет — флаг направления меняем.
            double dev = DistanceToCurve(arc, km);
            if (dev < 1e-3) return true;
            arc.Direction = ccw;
            arc.Update();
            double dev2 = DistanceToCurve(arc, km);
            if (dev2 < 1e-3)
            {
                Log(string.Format("КОМПАС: дуга {0}: направление пришлось перевернуть (флаг Direction={1} для ccw={2})",
                    e.Id, ccw, ccw));
                return true;
            }
            outcome.Notes.Add(string.Format("дуга {0}: средняя точка не легла на построенную дугу ({1:0.####} / {2:0.####} мм)", e.Id, dev, dev2));
            // The arc counts as drawn even when the mid point misses it.
            return true;
        }

        /// <summary>
        /// Наибольшее расстояние от точек до построенной кривой; double.MaxValue, если кривую
        /// не удалось опросить.
        /// </summary>
        private static double MaxDeviation(object drawingObject, IEnumerable<Vec2> points)
        {
            // Returns MaxValue on failure and 0 for no points.
            try
            {
                ICurve2D curve = ((IDrawingObject1)drawingObject).GetCurve2D();
                double max = 0.0;
                foreach (Vec2 p in points) max = Math.Max(max, Math.Abs(curve.GetDistanceToPoint(p.X, p.Y)));
                return max;
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Эллипс и дуга эллипса. Для дуги трактовка параметров КОМПАС перебирается
        /// (параметры в градусах, в радианах, полярные углы; оба направления) и проверяется
        /// по точкам исходной кривой.
        /// </summary>
        private bool DrawEllipse(IDrawingContainer container, KompasSketchInfo info, SketchEntity e,
            int style, FeatureOutcome outcome)
        {
            // Ellipse: the major axis is mapped through world coordinates into KOMPAS.
            Vec2 c = info.ToKompas(e.Center);
            // Большая ось единичным вектором в СК эскиза КОМПАС.
            double th = e.MajorAngle * Math.PI / 180.0;
            Vec2 local = e.Center + new Vec2(Math.Cos(th), Math.Sin(th)) * e.MajorRadius;
            Vec3 worldMajor = info.Source.ToWorld(local);
            Vec2 kMajor = info.ToKompas(worldMajor);
            Vec2 u = (kMajor - c) * (1.0 / e.MajorRadius);
            Vec2 v = new Vec2(-u.Y, u.X);
            double angleDeg = Math.Atan2(u.Y, u.X) * 180.0 / Math.PI;

            var kpoly = (e.Samples ?? new List<Vec2>()).Select(q => info.ToKompas(q)).ToList();

            if (e.Closed)
            {
                IEllipse el = container.Ellipses.Add();
                el.Xc = c.X; el.Yc = c.Y; el.SemiAxisA = e.MajorRadius; el.SemiAxisB = e.MinorRadius;
                el.Angle = angleDeg; el.Style = style; el.Update();
                double devF = MaxDeviation(el, kpoly);
                if (devF > 1e-3 && devF != double.MaxValue)
                    outcome.Notes.Add(string.Format("эллипс {0}: точки исходной кривой отходят на {1:0.####} мм", e.Id, devF));
                return true;
            }

            Vec2 ks = info.ToKompas(e.Start), ke = info.ToKompas(e.End);
            Func<Vec2, double> ellipseParam = p =>
            {
                Vec2 d = p - c;
                // Parametric angle. Example: the point c + u·a gives t = 0.
                return Math.Atan2((d.X * v.X + d.Y * v.Y) / e.MinorRadius, (d.X * u.X + d.Y * u.Y) / e.MajorRadius);
            };
            double t1 = ellipseParam(ks), t2 = ellipseParam(ke);
            // В зеркальной СК направление обхода меняется.
            bool dir = info.Mirrored ? !e.CounterClockwise : e.CounterClockwise;

            IEllipseArc arc = container.EllipseArcs.Add();
            arc.Xc = c.X; arc.Yc = c.Y; arc.SemiAxisA = e.MajorRadius; arc.SemiAxisB = e.MinorRadius;
            arc.Angle = angleDeg;
            arc.Style = style;
            double p1deg = Math.Atan2(ks.Y - c.Y, ks.X - c.X) * 180.0 / Math.PI;
            double p2deg = Math.Atan2(ke.Y - c.Y, ke.X - c.X) * 180.0 / Math.PI;

            var variants = new List<KeyValuePair<string,Action<bool>>>();
            variants.Add(new KeyValuePair<string,Action<bool>>("T в градусах", d =>
            {
                arc.T1 = t1 * 180.0 / Math.PI; arc.T2 = t2 * 180.0 / Math.PI; arc.Direction = d;
            }));
            variants.Add(new KeyValuePair<string,Action<bool>>("T в радианах", d =>
            {
                arc.T1 = t1; arc.T2 = t2; arc.Direction = d;
            }));
            variants.Add(new KeyValuePair<string,Action<bool>>("полярные углы", d =>
            {
                arc.Angle1 = p1deg; arc.Angle2 = p2deg; arc.Direction = d;
            }));

            double best = double.MaxValue; string bestLabel = null; Action bestSet = null;
            foreach (var variant in variants)
            foreach (bool d0 in new[] { dir, !dir })
            {
                Action<bool> set = variant.Value; bool d = d0;
                try { set(d); arc.Update(); } catch { continue; }
                double dev = MaxDeviation(arc, kpoly);
                if (dev < best) { best = dev; bestLabel = variant.Key + ", Direction=" + d; bestSet = () => set(d); }
                if (dev < 1e-3)
                {
                    Log(string.Format("КОМПАС: дуга эллипса {0}: «{1}», Direction={2} (ccw={3})",
                        e.Id, variant.Key, d, dir));
                    return true;
                }
            }
            if (bestSet != null) { bestSet(); arc.Update(); }   // оставляем лучший вариант
            outcome.Notes.Add(string.Format("дуга эллипса {0}: точки исходной кривой не легли (лучше всего «{1}», {2:0.####} мм)", e.Id, bestLabel, best));
            // Accepted when the best deviation is under 0.05.
            return best != double.MaxValue ? best < 0.05 : false;
        }

        /// <summary>
        /// Сплайн — NURBS КОМПАС; способы задания перебираются и проверяются по точкам исходной
        /// кривой. Не сошёлся ни один — ломаная по точкам сплайна.
        /// </summary>
        private bool DrawSpline(IDrawingContainer container, KompasSketchInfo info, SketchEntity e,
            int style, FeatureOutcome outcome)
        {
            // NURBS variants; accepted when the call returned true and the deviation is below
            // 1e-3.
            if (e.Points == null || e.Knots == null || e.Points.Count < 2)
            { outcome.Notes.Add("сплайн " + e.Id + ": в описании нет полюсов"); return false; }

            var poles = e.Points.Select(p => info.ToKompas(p)).ToList();
            var kpoly = (e.Samples ?? new List<Vec2>()).Select(q => info.ToKompas(q)).ToList();
            var weights = e.Weights ?? poles.Select(_ => 1.0).ToList();
            var flat = new double[poles.Count * 2];
            for (int k = 0; k < poles.Count; k++) { flat[2 * k] = poles[k].X; flat[2 * k + 1] = poles[k].Y; }

            var nurbs = container.Nurbses.Add();
            nurbs.Style = style;
            int order = e.Degree + 1;
            var variants = new List<KeyValuePair<string,Func<bool>>>
            {
                new KeyValuePair<string,Func<bool>>("SetNurbsParams, порядок = степень + 1, незамкнутый", () => nurbs.SetNurbsParams((object)flat, (object)weights.ToArray(), (object)e.Knots.ToArray(), order, false)),
                new KeyValuePair<string,Func<bool>>("SetNurbsParams, порядок = степень + 1, замкнутый", () => nurbs.SetNurbsParams((object)flat, (object)weights.ToArray(), (object)e.Knots.ToArray(), order, e.Closed)),
                new KeyValuePair<string,Func<bool>>("AddPoint, порядок = степень + 1", () =>
                {
                    nurbs.Clear(); nurbs.Degree = order;
                    for (int k = 0; k < poles.Count; k++) nurbs.AddPoint(k, poles[k].X, poles[k].Y, weights[k]);
                    nurbs.Closed = false; return true;
                }),
                new KeyValuePair<string,Func<bool>>("SetNurbsParams, точки x,y подряд", () => nurbs.SetNurbsParams((object)flat, (object)weights.ToArray(), (object)e.Knots.ToArray(), e.Degree, e.Closed)),
                new KeyValuePair<string,Func<bool>>("SetNurbsParams, без крайних узлов", () => nurbs.SetNurbsParams((object)flat, (object)weights.ToArray(), (object)e.Knots.Skip(1).Take(e.Knots.Count - 2).ToArray(), e.Degree, e.Closed)),
                new KeyValuePair<string,Func<bool>>("AddPoint по полюсам", () =>
                {
                    nurbs.Clear(); nurbs.Degree = e.Degree;
                    for (int k = 0; k < poles.Count; k++) nurbs.AddPoint(k, poles[k].X, poles[k].Y, weights[k]);
                    nurbs.Closed = e.Closed; return true;
                }),
            };
            double best = double.MaxValue; string bestLabel = null;
            foreach (var v in variants)
            {
                bool ret; double dev;
                try { ret = v.Value(); nurbs.Update(); }
                catch (Exception ex) { Log("КОМПАС: сплайн " + e.Id + ": «" + v.Key + "» — " + ex.Message); continue; }
                dev = kpoly.Count > 0 ? MaxDeviation(nurbs, kpoly) : 0.0;
                Log(string.Format("КОМПАС: сплайн {0}: «{1}» вернул {2}, отклонение {3:0.######} мм", e.Id, v.Key, ret, dev));
                if (dev < best) { best = dev; bestLabel = v.Key; }
                if (ret && dev < 1e-3)
                { Log("КОМПАС: сплайн " + e.Id + ": построен NURBS — «" + v.Key + "»"); return true; }
            }
            // On failure the NURBS is deleted and a 64-segment polyline drawn instead.
            try { ((IDrawingObject) nurbs).Delete(); } catch { }

            var poly = SplinePolyline(e, 64).Select(q => info.ToKompas(q)).ToList();
            for (int i = 0; i + 1 < poly.Count; i++) DrawLine(container, poly[i], poly[i + 1], style);
            MarkApproximate(outcome, string.Format("сплайн {0} заменён ломаной из {1} отрезков (NURBS КОМПАС не сошёлся: «{2}», {3:0.####} мм)",
                e.Id, poly.Count - 1, bestLabel, best));
            return true;
        }

        /// <summary>Точки сплайна для ломаной; не вычислились — точки исходной кривой.</summary>
        private static List<Vec2> SplinePolyline(SketchEntity e, int count)
        {
            // Samples count + 1 points; falls back to the source samples.
            try
            {
                var cps = e.Points.Select(p => new[] { p.X, p.Y }).ToList();
                var got = NurbsMath.Sample(e.Degree, e.Knots, cps, e.Weights, count + 1);
                return got.Select(a => new Vec2(a[0], a[1])).ToList();
            }
            catch { return e.Samples ?? new List<Vec2>(); }
        }

        /// <summary>
        /// Returns 0 on failure.
        /// </summary>
        private static double DistanceToCurve(IArc arc, Vec2 p)
        {
            try { return Math.Abs(((IDrawingObject1)arc).GetCurve2D().GetDistanceToPoint(p.X, p.Y)); }
            catch { return 0.0; }
        }

        #endregion

        #region Разное

        /// <summary>
        /// Name, or null if it throws.
        /// </summary>
        private static string SafeName(IModelObject obj)
        {
            try { return obj.Name; }
            catch { return null; }
        }

        /// <summary>Длина выреза «насквозь»: удвоенная диагональ внешнего габарита исходника с запасом.</summary>
        private static double ThroughLength(FeatureTree tree)
        {
            // Example: a box diagonal of 120 gives 250; without a box, 2000.
            MassSnapshot f = tree.FinalMass;
            if (f != null && f.BoxMin != null && f.BoxMax != null)
            {
                double d = f.BoxMin.DistanceTo(f.BoxMax);
                if (d > 1e-6) return d * 2 + 10;
            }
            return 2000.0;
        }

        #endregion
    }
}
