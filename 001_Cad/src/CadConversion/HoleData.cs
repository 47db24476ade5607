/*
 * Describes a hole feature taken from the tree: its source and wizard settings, direction,
 * placement sketches, depth and thread values, and the positions and profile points it applies to.
 */
using System.Collections.Generic;

namespace PdmAddin.CadConversion
{
    /// <summary>Готовое или дискретное отверстие.</summary>
    public sealed class HoleData
    {
        public string Source { get; set; }
        public int WizardType { get; set; }
        public string Standard { get; set; }
        public string FastenerSize { get; set; }
        public Vec3 Direction { get; set; }
        public bool DirectionCertain { get; set; }
        public string PlacementSketchId { get; set; }
        /// <summary>
        /// Has no initializer, unlike Positions and Profile, so it may be null after loading.
        /// </summary>
        public List<string> SketchIds { get; set; }
        public bool ThroughAll { get; set; }
        public double TipAngle { get; set; }
        public double ThreadDiameter { get; set; }
        public double ThreadDepth { get; set; }
        public double ThreadPitch { get; set; }
        public List<Vec3> Positions { get; set; } = new List<Vec3>();
        public List<Vec2> Profile { get; set; } = new List<Vec2>();
        /// <summary>
        /// Extra named numeric values keyed by string. It has no initializer and may be null.
        /// </summary>
        public Dictionary<string, double> Raw { get; set; }
        public List<HolePositionRef> PositionRefs { get; set; }
    }
}
