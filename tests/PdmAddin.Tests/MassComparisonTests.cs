using System.Collections.Generic;
using PdmAddin.CadConversion;
using Xunit;

namespace PdmAddin.Tests
{
    public class MassComparisonTests
    {
        private static MassSnapshot Part(double dv = 0, double dx = 0, double box = 0) => new MassSnapshot
        {
            Volume = 190367 + dv, Area = 25000, Center = new Vec3(50 + dx, 40, 10),
            BoxMin = new Vec3(0, 0, 0), BoxMax = new Vec3(120 + box, 80, 20)
        };

        private static ConversionReport Final(MassSnapshot source, MassSnapshot target, params GeometryAllowance[] allowances)
        {
            var r = new ConversionReport { SourceMass = source, TargetMass = target };
            r.Allowances.AddRange(allowances);
            r.Final = MassComparison.Compare(GeometryAllowance.Apply(source, r.Allowances), target, MassTolerance.Default);
            r.ComputeVerdict();
            return r;
        }

        [Fact]
        public void FinalVerdictFollowsTolerance()
        {
            // Счётный шум в пределах допуска — зелёный.
            Assert.Equal(ConversionVerdict.Green, Final(Part(), Part(0.05, 0.001, 0.001)).Verdict);

            // Лишняя вершина сверла (≈48 мм³, 2,5·10⁻⁴) и сдвиг габарита на 1 мм — красный.
            var drill = Final(Part(), Part(-48));
            Assert.Equal(ConversionVerdict.Red, drill.Verdict);
            Assert.Equal(ConversionVerdict.Red, Final(Part(), Part(box: 1)).Verdict);
            Assert.True(MassComparison.Compare(Part(), Part(-20), null).VolumeRelError < drill.Final.VolumeRelError);

            // Та же разница, записанная допущением, — сверка с учётом него.
            var allowed = Final(Part(), Part(-48), new GeometryAllowance { DeltaVolume = -48, DeltaMoment = new Vec3(50, 40, 10) * -48 });
            Assert.Equal(ConversionVerdict.Green, allowed.Verdict);

            // Эталона нет (старое описание без FinalMass) — не совпало, но итог есть.
            var none = Final(null, Part());
            Assert.False(none.Final.Match);
            Assert.False(string.IsNullOrEmpty(none.Final.Text));
            Assert.Equal(ConversionVerdict.Red, none.Verdict);
        }

        [Fact]
        public void StepComparisonRules()
        {
            var tol = MassTolerance.Default;
            // Пустая деталь против шага без тела (эскиз, плоскость) — тело не меняется.
            Assert.True(MassComparison.Compare(new MassSnapshot(), new MassSnapshot { Bodies = 0 }, tol).Match);
            // Шаговые снимки без габарита сверяются с итоговым по остальным каналам.
            var noBox = Part(); noBox.BoxMin = noBox.BoxMax = null;
            Assert.True(MassComparison.Compare(Part(), noBox, tol).Match);
            // Тот же объём, но тело сдвинуто на 1 мм — центр масс не совпал.
            Assert.False(MassComparison.Compare(Part(), Part(dx: 1), tol).Match);
            // МЦХ результата не получены — не совпало, ошибка объёма сравнима с любой другой.
            var lost = MassComparison.Compare(Part(), null, tol);
            Assert.False(lost.Match);
            Assert.True(MassComparison.Compare(Part(), Part(-1000), tol).VolumeRelError < lost.VolumeRelError);
        }
    }
}
