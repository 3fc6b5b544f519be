using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>
    /// A lake with its footprint, its level and the layout of the
    /// floating-log pool on it.
    /// </summary>
    public sealed class LogPool
    {
        public Vector3 Center;
        public float HalfWidth;
        public float HalfLength;
        /// <summary>
        /// The Y of Near and Far is separate from this water level.
        /// </summary>
        public float Water;        // water surface Y

        /// Drift endpoints of the logs.
        public Vector3 Near;
        public Vector3 Far;
        public bool OnRoute;

        /// <summary>
        /// Speed, lane count and log length are defaults for a pool that the generator does not
        /// override.
        /// </summary>
        public float Speed = 0.65f;
        public int Lanes = 3;
        public bool ShortLogs;
    }
}
