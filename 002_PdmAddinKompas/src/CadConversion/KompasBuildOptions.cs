/*
 * Options bag for building a KOMPAS model: an optional log sink, the UseOracle flag, step and
 * final mass tolerances, and window visibility, each with a default.
 */
using System;

namespace PdmAddin.CadConversion
{
    /// <summary>Параметры построения модели в КОМПАС.</summary>
    public sealed class KompasBuildOptions
    {
        public Action<string> Log { get; set; }

        public bool UseOracle { get; set; } = true;

        public MassTolerance StepTolerance { get; set; } = MassTolerance.Default;

        public MassTolerance FinalTolerance { get; set; } = MassTolerance.Default;

        public bool Visible { get; set; } = true;
    }
}
