using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>Placement data for a vertical pillar.</summary>
    public struct Pillar
    {
        /// <summary>
        /// A default Pillar has every number zero and Frame false.
        /// </summary>
        public float X, Z, Top, Radius;
        public float StairDir, StairWidth, Sheer, Seed;
        public bool Frame;
    }

    /// <summary>Kind of region.</summary>
    public enum Zone : byte { Threshold, Valley, Gorge, Gardens, Temple }
}
