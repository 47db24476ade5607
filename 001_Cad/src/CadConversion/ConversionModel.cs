/*
 * Records the result of a conversion run as one FeatureOutcome per tree element, collected in a
 * ConversionReport with source and target mass snapshots, the final comparison, notes and geometry
 * allowances. ComputeVerdict derives a three-level verdict from the final comparison and the
 * feature statuses, and stores it in Verdict. ToText renders the whole report as plain text,
 * reading the stored verdict rather than recomputing it, so ComputeVerdict has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdmAddin.CadConversion
{
    /// <summary>Исход по одному элементу дерева.</summary>
    public sealed class FeatureOutcome
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public FeatureKind Kind { get; set; }
        public string SourceType { get; set; }
        public OutcomeStatus Status { get; set; }
        public string TargetName { get; set; }
        public string Message { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
        /// <summary>Инкрементная сверка: объём/центр/габарит после шага.</summary>
        public MassComparison Step { get; set; }
        public double Seconds { get; set; }
    }

    /// <summary>Полный отчёт конвертации — собирается во время прогона.</summary>
    public sealed class ConversionReport
    {
        public string SourceCad { get; set; }
        public string SourceFile { get; set; }
        public string TargetCad { get; set; }
        public string TargetFile { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public MassSnapshot SourceMass { get; set; }
        public MassSnapshot TargetMass { get; set; }
        public MassComparison Final { get; set; }
        public ConversionVerdict Verdict { get; set; }
        /// <summary>
        /// Kept in the order outcomes were added; ToText lists them in that order.
        /// </summary>
        public List<FeatureOutcome> Features { get; set; } = new List<FeatureOutcome>();
        public List<string> Notes { get; set; } = new List<string>();
        /// <summary>
        /// Допущения по геометрии: сопоставленные, но собранные не точь-в-точь элементы.
        /// В вердикт не входят; для сверки с эталоном уже применены к расчётным МЦХ.
        /// </summary>
        public List<GeometryAllowance> Allowances { get; set; } = new List<GeometryAllowance>();

        /// <summary>
        /// Linear count over Features for one status; ToText calls it once per status for the
        /// summary line.
        /// </summary>
        public int Count(OutcomeStatus s) => Features.Count(f => f.Status == s);

        public ConversionVerdict ComputeVerdict()
        {
            // A missing final comparison counts as a mismatch, so a run whose geometry was never
            // compared cannot be green.
            bool geometryMatch = Final != null && Final.Match;
            // Skipped is treated as broken, just like Failed. NoGeometry outcomes affect neither
            // this check nor the approximate one.
            bool hasBroken = Features.Any(f => f.Status == OutcomeStatus.Failed || f.Status == OutcomeStatus.Skipped);
            bool hasApproximate = Features.Any(f => f.Status == OutcomeStatus.Approximate);

            // Example: with Final.Match true, ten Native, one Approximate and one NoGeometry
            // outcome, the verdict is Yellow. Adding a single Skipped outcome turns it Red.
            if (!geometryMatch || hasBroken)
                Verdict = ConversionVerdict.Red;
            else if (hasApproximate)
                Verdict = ConversionVerdict.Yellow;
            else
                Verdict = ConversionVerdict.Green;
            return Verdict;
        }

        public string ToText()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Конвертация {SourceCad} → {TargetCad}");
            sb.AppendLine($"Исходник: {SourceFile}");
            sb.AppendLine($"Результат: {TargetFile}");
            // Duration is FinishedAt minus StartedAt in seconds, shown with one decimal, so both
            // timestamps must be set before rendering.
            sb.AppendLine($"Начало: {StartedAt:yyyy-MM-dd HH:mm:ss}, длительность {(FinishedAt - StartedAt).TotalSeconds:0.0} с");
            sb.AppendLine();

            sb.AppendLine($"ИТОГ: {VerdictText(Verdict)}");
            sb.AppendLine($"  Геометрия: {Final?.Text ?? "не сравнивалась"}");
            sb.AppendLine($"  Операций: перенесено {Count(OutcomeStatus.Native)}, "
                + $"приближённо {Count(OutcomeStatus.Approximate)}, "
                + $"пропущено {Count(OutcomeStatus.Skipped)}, "
                + $"ошибок {Count(OutcomeStatus.Failed)}, "
                + $"без геометрии {Count(OutcomeStatus.NoGeometry)}");
            if (SourceMass != null)
                sb.AppendLine($"  МЦХ исходника: {SourceMass}");
            if (TargetMass != null)
                sb.AppendLine($"  МЦХ результата: {TargetMass}");
            foreach (var n in Notes)
                sb.AppendLine("  ! " + n);
            // The allowance block is printed only when at least one allowance exists. Its header
            // shows the summed volume and area deltas and the largest single surface deviation.
            if (Allowances.Count > 0)
            {
                var total = GeometryAllowance.Total(Allowances);
                sb.AppendLine($"  Допущения по геометрии ({Allowances.Count}): "
                    + $"ΔV={total.DeltaVolume:0.###} мм³, ΔS={total.DeltaArea:0.###} мм², "
                    + $"отклонение поверхности до {total.MaxDeviation:0.####} мм — сверка с учётом их:");
                foreach (var a in Allowances)
                    sb.AppendLine($"    · {a.Name}: {a.Text} (ΔV={a.DeltaVolume:0.###} мм³)");
            }
            sb.AppendLine();

            sb.AppendLine("По операциям:");
            foreach (var f in Features)
            {
                // StatusText returns fixed-width labels, so the bracketed status column lines up
                // across rows.
                sb.Append($"  [{StatusText(f.Status)}] {f.Name} ({f.SourceType})");
                if (!string.IsNullOrEmpty(f.TargetName))
                    sb.Append(" → " + f.TargetName);
                sb.AppendLine();
                if (!string.IsNullOrEmpty(f.Message))
                    sb.AppendLine("        " + f.Message);
                // Step is the incremental comparison taken after this operation, and it is printed
                // only when present.
                if (f.Step != null)
                    sb.AppendLine("        шаг: " + f.Step.Text);
                foreach (var n in f.Notes)
                    sb.AppendLine("        · " + n);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any value other than Green or Yellow, Red included, falls through to the red text.
        /// </summary>
        public static string VerdictText(ConversionVerdict v)
        {
            switch (v)
            {
                case ConversionVerdict.Green: return "ЗЕЛЁНЫЙ — геометрия совпала, все операции перенесены";
                case ConversionVerdict.Yellow: return "ЖЁЛТЫЙ — геометрия совпала, есть приближения";
                default: return "КРАСНЫЙ — геометрия не совпала или операции не перенесены";
            }
        }

        /// <summary>
        /// Each label is eleven characters long, padded with spaces or shortened. The default
        /// branch covers NoGeometry and any other value.
        /// </summary>
        public static string StatusText(OutcomeStatus s)
        {
            switch (s)
            {
                case OutcomeStatus.Native: return "перенесена ";
                case OutcomeStatus.Approximate: return "приближённо";
                case OutcomeStatus.Skipped: return "пропущена  ";
                case OutcomeStatus.Failed: return "ОШИБКА     ";
                default: return "без геометр";
            }
        }
    }
}
