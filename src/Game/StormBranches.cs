/*
 * Branches fall from cherry crowns while a petal storm blows and can knock down the local
 * character. Start gathers crowns from the LOD groups under the sanctuary root. On the master, or
 * offline, Update times the drops and asks Drop to choose a crown and a ground point, which it
 * broadcasts as a Branch message. The handler registered in Init runs Fall on the latest
 * initialised instance; Fall animates the branch and calls Struck at most once. Init must run
 * before Start, because Start reads _s.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    // Petal storms drop branches from the crowns. Each crown reports a bottom deck taken from its LOD0 canopy bounds, and drops only start once some crown is loaded. Online the master picks the target and the landing point; the strike is evaluated locally from the local character's position during the fall.
    public sealed class StormBranches : MonoBehaviour
    {
        private SanctuaryState _s;
        private GameObject _template;
        private float _next;
        private readonly List<Crown> _crowns = new List<Crown>();

        /// <summary>
        /// Resets the counters on every call, but registers the net handler only once per process
        /// through the static _hooked. Each later Init just retargets _current, so messages always
        /// reach the newest instance.
        /// </summary>
        public void Init(SanctuaryState s, MaterialLibrary mats, int layer)
        {
            _s = s;
            _current = this;

            var holder = new GameObject("BranchTemplates") { layer = layer };
            holder.transform.SetParent(transform, false);
            _template = PropBuilder.Template("storm_branch", mats, layer, holder.transform);

            Dropped = Hits = 0;
            if (_hooked)
                return;
            _hooked = true;
            Net.On(Net.Msg.Branch, (d, _) =>
            {
                if (_current == null)
                    return;
                // Indices 1 to 7 match the array Drop builds: start xyz, landing xyz, then yaw.
                // Index 0 holds the message id.
                var from = new Vector3((float)d[1], (float)d[2], (float)d[3]);
                var land = new Vector3((float)d[4], (float)d[5], (float)d[6]);
                _current.StartCoroutine(_current.Fall(from, land, (float)d[7]));
            });
        }

        private void Start()
        {
            foreach (var l in _s.Root.GetComponentsInChildren<LODGroup>(true))
            {
                // Only LOD groups named with the sakura_ prefix count as crowns. Groups with no
                // LOD levels and LOD0 renderers that are null are skipped.
                if (!l.name.StartsWith("sakura_"))
                    continue;
                var lods = l.GetLODs();
                if (lods.Length == 0)
                    continue;
                var b = new Bounds();
                bool any = false;
                foreach (var r in lods[0].renderers)
                    if (r != null)
                    {
                        // The first renderer seeds the bounds. Encapsulating into a default Bounds
                        // would wrongly pull the origin into the box.
                        if (!any)
                        {
                            b = r.bounds;
                            any = true;
                        }
                        else
                            b.Encapsulate(r.bounds);
                    }
                // Canopies shorter than 3 m are ignored. Example: min.y 10, size.y 8 and extents 3
                // by 2.5 give Bottom 13.2, Top 18 and Radius 2.55.
                if (!any || b.size.y < 3f)
                    continue;
                _crowns.Add(new Crown
                {
                    Centre = b.center,
                    Radius = Mathf.Max(b.extents.x, b.extents.z) * 0.85f,
                    Bottom = b.min.y + b.size.y * 0.4f,
                    Top = b.max.y,
                });
            }
            // No drop can happen during the first 12 s after start.
            _next = Time.time + 12f;
        }

        private void Update()
        {
            if (_template == null || _crowns.Count == 0)
                return;
            if (SessionRules.Online && !PhotonNetwork.IsMasterClient)
                return;
            var storm = PetalStorm.Current;
            if (storm == null || !storm.Blowing)
            {
                // While there is no storm, _next keeps sliding forward, so the first drop comes at
                // least 4 s after a storm begins.
                _next = Mathf.Max(_next, Time.time + 4f);
                return;
            }
            if (Time.time < _next)
                return;
            _next = Time.time + Random.Range(10f, 20f);

            // pick a target: start from a random character and try others until one is under a deck
            var from = new List<Character>();
            foreach (var x in Character.AllCharacters)
                if (x != null && !x.data.dead)
                    from.Add(x);
            // A Fisher–Yates shuffle, so every living character is equally likely to be tried
            // first. The loop stops at the first Drop that succeeds, so at most one branch falls
            // per interval.
            for (int i = from.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (from[i], from[j]) = (from[j], from[i]);
            }
            foreach (var c in from)
                if (Drop(c, false))
                    break;
        }

        // Master only: pick a decked crown above c (or the nearest crown when forced) and fire one branch
        public bool Drop(Character c, bool force)
        {
            var p = c.Center;
            Crown best = null;
            float bestD = float.MaxValue;
            foreach (var k in _crowns)
            {
                var flat = new Vector2(p.x - k.Centre.x, p.z - k.Centre.z).magnitude;
                // The character counts as under a crown when it is horizontally inside the radius
                // and between 12 m below and 1 m above Bottom. With Bottom 13.2 that band is y 1.2
                // to 14.2. When forced, every crown qualifies and the horizontally nearest one
                // wins.
                bool under = flat < k.Radius && p.y < k.Bottom + 1f && p.y > k.Bottom - 12f;
                if ((under || force) && flat < bestD)
                {
                    bestD = flat;
                    best = k;
                }
            }
            if (best == null)
                return false;

            // The landing point is 2 to 2.8 m from the character in a random horizontal direction,
            // so the branch does not land on the centre.
            var dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(2f, 2.8f);
            var p2 = p + dir;
            int m = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // The ray starts 3 m above the offset point and reaches 5 m below it. Only terrain is
            // hit and triggers are ignored, so a ledge or drop-off makes this character fail and
            // the next one is tried.
            if (!Physics.Raycast(p2 + Vector3.up * 3f, Vector3.down, out var hit, 8f, m, QueryTriggerInteraction.Ignore))
                return false; // nothing to land on

            p2 = hit.point;
            // Release height is Bottom+1.5, clamped between 4 m above the ground and Top-1. The
            // Max keeps that range valid when the crown is low. With ground 2 and Bottom 13.2:
            // 14.7 within [6, 17], so 14.7.
            var from = new Vector3(p2.x, Mathf.Clamp(best.Bottom + 1.5f, p2.y + 4f, Mathf.Max(p2.y + 4f, best.Top - 1f)), p2.z);
            // With this yaw the branch's local right lies along dir, pointing away from the
            // character, give or take 12 degrees.
            float yaw = Mathf.Atan2(-dir.z, dir.x) * Mathf.Rad2Deg + Random.Range(-12f, 12f);
            Net.ToAll(new object[] { (byte)Net.Msg.Branch, from.x, from.y, from.z, p2.x, p2.y, p2.z, yaw });
            return true; // locals re-check the scout's position at impact
        }

        // Dev key: drop onto a chosen character from the nearest crown, bypassing the under-crown check
        public static bool DevDrop(Character c) => _current != null && _current.Drop(c, true);

        // Dev key: drop straight onto the scout from above, without a crown
        public static void DevDropOn(Character c)
        {
            var p = c.Center + Vector3.down;
            Net.ToAll(new object[] { (byte)Net.Msg.Branch, p.x, p.y + 8f, p.z, p.x, p.y, p.z, Random.Range(0f, 360f) });
        }

        // Dev key: nearest crown's deck position and radius
        public static (Vector3 deck, float radius) DevCrown(Vector3 p)
        {
            Crown best = null;
            float bd = float.MaxValue;
            if (_current != null)
                foreach (var k in _current._crowns)
                {
                    float d = (k.Centre - p).sqrMagnitude;
                    if (d < bd)
                    {
                        bd = d;
                        best = k;
                    }
                }
            // The deck point sits 3 m below Bottom at the crown centre. With no crowns, the probe
            // point comes back with radius 0.
            return best != null ? (new Vector3(best.Centre.x, best.Bottom - 3f, best.Centre.z), best.Radius) : (p, 0f);
        }

        private IEnumerator Fall(Vector3 from, Vector3 land, float yaw)
        {
            // Counted on every client that runs the fall. The fallback crack clip plays only when
            // the named game sound fails.
            Dropped++;
            // alarm cue at the moment of release
            if (Plugin.Ambience.Value && Plugin.AmbientVolume.Value > 0.01f && !GameSounds.Play("SFXI Break Coconut 3", from))
                GameSounds.At(SanctuaryAudio.Crack, from, Mathf.Clamp01(Plugin.AmbientVolume.Value) * 0.6f, 60f);
            // The cue leads the visible branch by 0.6 s. The template may have been destroyed
            // during that wait.
            yield return new WaitForSeconds(0.6f);
            if (_template == null)
                yield break;

            var go = Instantiate(_template, transform);
            go.name = "storm_branch";
            go.SetActive(true);

            var restRot = Quaternion.Euler(0f, yaw, Random.Range(-6f, 6f));
            var start = Quaternion.Euler(Random.Range(-35f, 35f), yaw + Random.Range(-40f, 40f), Random.Range(25f, 60f));

            float y = from.y;
            float v = 0f;
            // h is at least 0.5 so that t never divides by zero. Falling 12.7 m under 9.81 m/s²
            // takes about 1.6 s.
            float h = Mathf.Max(0.5f, from.y - land.y);
            bool hit = false;
            // Only the local character is tested, captured once when the fall starts. Each client
            // judges its own hits.
            var me = Character.localCharacter;
            while (y > land.y + 0.12f)
            {
                v += 9.81f * Time.deltaTime;
                y -= v * Time.deltaTime;
                float t = Mathf.Clamp01(1f - (y - land.y) / h); // 0 at top → 1 at landing
                float eased = t * t; // settle late
                var r = Quaternion.Slerp(start, restRot, eased);
                var pos = new Vector3(land.x, Mathf.Max(y, land.y + 0.12f), land.z);
                go.transform.SetPositionAndRotation(BoleEnd(r, pos), r);

                // The check needs the height band and a horizontal distance under 0.7 m to the 2.4
                // m branch axis, which runs from the bole end through pos.
                if (!hit && me != null && !me.data.dead)
                {
                    // impact band: around the scout's centre height
                    if (pos.y < me.Center.y + 1f && pos.y > me.Center.y - 0.9f)
                    {
                        // distance from the scout to the branch's segment (bole end .. tip)
                        var segA = BoleEnd(r, pos);
                        var segB = segA + r * Vector3.right * 2.4f;
                        if (DistToSegment(new Vector3(me.Center.x, 0, me.Center.z), new Vector3(segA.x, 0, segA.z), new Vector3(segB.x, 0, segB.z)) < 0.7f)
                        {
                            hit = true;
                            Struck(me, pos);
                        }
                    }
                }
                yield return null;
            }

            // The branch snaps to its rest pose. It lies for 30 s, then sinks 0.6 m over 1.5 s
            // before it is destroyed.
            go.transform.SetPositionAndRotation(BoleEnd(restRot, land + Vector3.up * 0.12f), restRot);
            yield return new WaitForSeconds(30f);
            float t0 = Time.time;
            var p0 = go.transform.position;
            while (Time.time - t0 < 1.5f)
            {
                go.transform.position = p0 + Vector3.down * (Time.time - t0) * 0.4f;
                yield return null;
            }
            Destroy(go);
        }

        private static void Struck(Character c, Vector3 from)
        {
            Hits++;
            // Applies injury 0.12 and knocks the character down, then pushes it horizontally away
            // from the branch with a small lift.
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.12f, false, true, true, false, false);
            c.Fall(1.2f, 0.35f);
            var away = c.Center - from;
            away.y = 0f;
            // Skipped when the centres nearly coincide, since normalizing a near-zero vector gives
            // no usable direction.
            if (away.sqrMagnitude > 1e-4f)
                c.AddForceAtPosition(away.normalized * 6f + Vector3.up * 2f, c.Center, 2f);
            Plugin.Log.LogInfo("storm branch: the local scout was struck");
        }

        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            // t is the projection clamped to the segment. The Max keeps a zero-length segment from
            // dividing by zero, and then the result is just the distance to a.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * t);
        }

        // bole end: centre offset back along the branch's local right by 1.2
        internal static Vector3 BoleEnd(Quaternion r, Vector3 centre) => centre - r * Vector3.right * 1.2f;

        private sealed class Crown
        {
            public Vector3 Centre;
            public float Radius;
            public float Bottom, Top;
        }

        // ---- static for net routing + dev keys ------------------------------
        private static StormBranches _current;
        private static bool _hooked;
        public static int Dropped, Hits;
    }
}
