using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>How two points are joined.</summary>
    public enum LinkKind : byte { Walk, Stairs, Climb, Jump, Drop, Bridge, Ladder, Structure, Logs }
}
