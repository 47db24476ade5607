/*
 * Holds the loft parameters read from the feature tree: its section profiles as references to
 * sketch contours, tangency at the start and end, guide and centerline information, and thin-wall
 * settings.
 */
using System.Collections.Generic;

namespace PdmAddin.CadConversion
{
    /// <summary>Элемент по сечениям (в том числе вырез).</summary>
    public sealed class LoftData
    {
        public bool Cut { get; set; }
        public bool Closed { get; set; }
        public int StartTangency { get; set; }
        public int EndTangency { get; set; }
        public double StartTangentLength { get; set; }
        public double EndTangentLength { get; set; }
        /// <summary>
        /// Initialized empty, so code can enumerate the sections when the JSON omits this property.
        /// </summary>
        public List<ProfileRef> Profiles { get; set; } = new List<ProfileRef>();
        public int GuideCurveCount { get; set; }
        public bool HasCenterline { get; set; }
        public bool Thin { get; set; }
        public ThinSpec ThinWall { get; set; }
    }
}
