using SakuraSanctuary.Dev;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Diagnostics for players who end up walking on thin air. For every piece of ground we build, we note when
    /// it switches off: which piece, the segment, where the local character is and whether he is alive.
    /// If the ground disappears while the local character is standing on it, this is the only record.
    /// </summary>
    public sealed class GroundWatch : MonoBehaviour
    {
        /// <summary>
        /// Text that identifies this piece in the switch-off warning; it goes into the log as it
        /// stands.
        /// </summary>
        public string Label;
        /// <summary>
        /// Only the component marked as root watches for movement; the others just report their own
        /// switch off.
        /// </summary>
        public bool Root;

        // A stack trace on every single collider switching off would drown the log, so we keep at most one
        // every five seconds.
        private static float _lastStack;
        private Vector3 _pos;
        private Quaternion _rot;
        private bool _placed;
        private int _moves;

        private void LateUpdate()
        {
            // The island root must not move. When it does anyway, say so (only the first few times) and
            // put it back.
            if (!Root) return;
            // The first LateUpdate records the pose to hold, so the root is pinned wherever it
            // stood when it first ran.
            if (!_placed) { _pos = transform.position; _rot = transform.rotation; _placed = true;
                RootMoveWatch.Watched = transform;
                return; }
            // Allows about 1 cm of drift (0.0001 squared metres) and a hundredth of a degree
            // before treating it as a move.
            if ((transform.position - _pos).sqrMagnitude < 0.0001f && Quaternion.Angle(transform.rotation, _rot) < 0.01f) return;
            // The counter keeps going up after five, so only the first five moves are logged, but
            // every move is still undone.
            if (_moves++ < 5)
                Plugin.Log.LogWarning($"ground watch: the sanctuary root was moved by {(transform.position - _pos).magnitude:F2} m (parent {(transform.parent != null ? transform.parent.name : "none")}) - put back");
            transform.SetPositionAndRotation(_pos, _rot);
            // Colliders only follow the moved transform at the next physics step; syncing now
            // stops characters from standing on stale ground for a frame.
            Physics.SyncTransforms();
        }

        private void OnDisable()
        {
            // A piece being unloaded with its scene also calls OnDisable, and that is not a loss
            // of ground.
            if (!gameObject.scene.isLoaded) return;                 // scene unload, not a switch off we could act on
            if (SanctuaryRuntime.Current != null && SanctuaryRuntime.Current.Tfa) return;   // TFA destroys its own level
            // When the whole island root is switched off, its pieces go with it - that must not read as a
            // ground switch off.
            if (!Root && SanctuaryRuntime.Current?.Root != null && !SanctuaryRuntime.Current.Root.activeInHierarchy) return;
            var who = Character.localCharacter;
            var at = who != null && SanctuaryRuntime.Current != null ? SanctuaryRuntime.Current.ToLocal(who.Center).ToString() : "?";
            // The timer is static, so all watched pieces share one five-second stack-trace budget;
            // only the first switch off in a burst gets a trace.
            bool stack = Time.realtimeSinceStartup - _lastStack > 5f;
            if (stack) _lastStack = Time.realtimeSinceStartup;
            Plugin.Log.LogWarning($"ground watch: {Label} switched off (segment {MapHandler.CurrentSegmentNumber}, local scout at {at}, alive {who != null && !who.data.dead})" + (stack ? "\n" + System.Environment.StackTrace : ""));
        }
    }

    /// <summary>
    /// Every time the game moves to another segment, note it and where the local character is. The segment
    /// business fights the sanctuary, and usually leaves nothing in the log but its consequence.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class SegmentWatch
    {
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GoToSegment))]
        private static void BeforeGoTo(Segment s)
        {
            // Active is checked before Current is used below; this code assumes Current is
            // non-null whenever Active is true.
            if (!SanctuaryRuntime.Active) return;
            var who = Character.localCharacter;
            var at = who != null ? SanctuaryRuntime.Current.ToLocal(who.Center).ToString() : "?";
            Plugin.Log.LogInfo($"segment watch: GoToSegment {s} (now {MapHandler.CurrentSegmentNumber}, local scout at {at})");
        }
    }
}
