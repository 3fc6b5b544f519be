using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>
    /// Plain holder filled by the temple generator; the lists are readonly references, so callers
    /// append to them rather than replace them.
    /// </summary>
    public sealed class TempleResult
    {
        public Vector3 Entry;
        /// <summary>
        /// TowerX0 and TowerX1 bound the tower along x; nothing here enforces that X0 is the
        /// smaller.
        /// </summary>
        public float TowerX0;
        public float TowerX1;
        /// <summary>
        /// Z depth where the facade meets its base.
        /// </summary>
        public float FaceFootZ;
        // Rests are the only nav nodes the rain/hazard climbers ever target: every one must sit
        // on solid floor (never in a link gap) so a climber always has a node to aim for.
        public readonly List<Vector3> Rests = new List<Vector3>();
        // Links form the climb graph; kind says how each one is taken (jump arc / ladder / ledge).
        public readonly List<(int A, int B, LinkKind Kind, float)> Links = new List<(int, int, LinkKind, float)>();
        // Axis-aligned boxes that must stay clear of terrain: the grip traces only look down, so a
        // hillside poking through the core or the facade would cling without the player ever
        // touching a surface.
        public readonly List<(Vector3 Min, Vector3 Max)> Clear = new List<(Vector3, Vector3)>();
    }
}
