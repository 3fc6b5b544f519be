using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// One waterfall fall path: a permanent trigger strip along the vertical
    /// drop's face. Crossing it shoves the scout the rest of the way over the
    /// lip and down, so the fall they were dragged over ends.
    /// </summary>
    public sealed class FallPush : MonoBehaviour
    {
        private float _next;

        /// <summary>
        /// Drop a push strip along the vertical fall's face. Passing the face
        /// shoves the scout clear of the lip. Returns false where the drop is
        /// too small or a route passes close by.
        /// </summary>
        public static bool Add(Transform parent, MountainLayout L, Vector3 top, Vector3 bottom, Vector3 dir,
            float width, int layer)
        {
            float drop = top.y - bottom.y;
            // Drops under 2.5 m get no strip.
            if (drop < 2.5f) return false;
            // Straight down the face in plan - the fall's own first segment.
            var a = new Vector2(top.x, top.z);
            var d = new Vector2(bottom.x, bottom.z) - a;
            // A route often runs alongside a cliff within a few metres: the face
            // strip must not straddle it and shove a scout off the path.
            foreach (var rp in L.RoutePath)
            {
                // Only route points within 1.5 m of the drop's height range count.
                if (rp.y < bottom.y - 1.5f || rp.y > top.y + 1.5f) continue;
                var q = new Vector2(rp.x, rp.z);
                // The route point is projected onto the face segment, clamped to its ends; a
                // zero-length segment uses the top.
                float along = d.sqrMagnitude < 0.001f ? 0f
                    : Mathf.Clamp01(Vector2.Dot(q - a, d) / d.sqrMagnitude);
                // Rejected when a route comes within half the width plus 2.5 m; for a 6 m width,
                // 5.5 m.
                if (Vector2.Distance(a + d * along, q) < width * 0.5f + 2.5f) return false;
            }
            var pgo = new GameObject("fall_push") { layer = layer };
            pgo.transform.SetParent(parent, false);
            var fmid = (top + bottom) * 0.5f;
            // Centred between 0.6 m under the top and 0.4 m over the bottom.
            pgo.transform.localPosition = new Vector3(fmid.x, (top.y - 0.6f + bottom.y + 0.4f) * 0.5f, fmid.z);
            // Local +Z is the shove direction (down the face).
            pgo.transform.localRotation = Quaternion.LookRotation(dir, Vector3.up);
            var bc = pgo.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            // 85 % of the width and 1.6 m deep, never under 1 m tall.
            bc.size = new Vector3(width * 0.85f, Mathf.Max(1f, drop - 1f), 1.6f);
            pgo.AddComponent<FallPush>();
            return true;
        }

        private void OnTriggerEnter(Collider other) => Push(other);
        /// <summary>
        /// Stay repeats the push for someone left inside; the 1.2 s gate limits it.
        /// </summary>
        private void OnTriggerStay(Collider other) => Push(other);

        private void Push(Collider other)
        {
            if (Time.time < _next) return;
            if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out var c))
                return;
            // Only the local character is pushed, so each client moves only its own.
            if (c == null || !c.IsLocal || c.data.dead) return;
            // One timer per strip, so a second scout inside within 1.2 s is not pushed.
            _next = Time.time + 1.2f;
            // Over the lip and down: forward so they don't sit under the face,
            // plus a downward drive so the shove reads as "fell off",
            // not "got a push".
            var fwd = transform.forward;
            // Flattened so the shove is horizontal; the drop comes from the separate down term.
            fwd.y = 0f;
            c.Fall(0.45f, 0f);
            c.AddForce(fwd.normalized * 22f + Vector3.down * 14f, 0.7f, 1.3f);
            GameSounds.Play("SFX_Splash", c.Center);
            if (GamefeelHandler.instance != null)
                GamefeelHandler.instance.AddPerlinShake(18f, 0.5f, 18f);
            Plugin.Log.LogInfo($"waterfall pushed {c.characterName} off its face");
        }
    }
}
