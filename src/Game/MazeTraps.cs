/*
 * Builds animated maze traps from the layout's trap list and runs them each frame from a shared
 * clock. Build makes one child object per trap entry under a "MazeTraps" root. It stores the kind,
 * the width and a phase taken from the position on a new component, then Make builds primitive
 * geometry for a swinging log, a spike plate with a trigger, or a wall dart tube. Update animates
 * from Photon time when in a room, else local time, plus the phase, so clients in a room run the
 * same cycles. The log hurts through a CollisionModifier, darts test their distance to the local
 * character in Update, and spikes are reported by the nested trigger component calling Spiked.
 */
using System;
using Photon.Pun;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Three kinds of maze trap:
    /// - Log: a bamboo log pendulum swinging across the path. Bumps anyone standing in the way.
    /// - Spikes: bamboo spears rise from a pressure plate on a cycle; stepping on it while they are up hurts.
    /// - Darts: a wall tube that fires a dart across the path on a cycle - sleep dart.
    /// Visible before you go in, which is the whole point of a maze you can see.
    /// </summary>
    public sealed class MazeTraps : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by every trap: Built counts traps made by the latest Build, and Hits
        /// counts dart and spike hits on the local character since then.
        /// </summary>
        public static int Built;
        public static int Hits;

        /// <summary>
        /// 0 builds a log and 1 builds spikes; Make builds the dart tube for any other value, and
        /// Update moves the dart only when the value is 2.
        /// </summary>
        private int _kind;
        /// <summary>
        /// Full width across the trap along its local X; Make trims it by 0.5 for the log and spike
        /// geometry, while the dart uses the full width.
        /// </summary>
        private float _width;
        /// <summary>
        /// Seconds added to the clock so neighbouring traps are out of step.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Time.time before which this trap cannot hit the local character again; the dart and
        /// spike cooldowns both use it.
        /// </summary>
        private float _nextHit;
        private Transform _swing;            // pendulum arm
        private Transform _spikes;           // spike field, raised on a cycle
        private Transform _dart;             // the dart, travels and hides
        private Collider _spikeZone;          // trigger over the plate

        /// <summary>
        /// In a room every client reads the same server time, so the animations line up across
        /// clients.
        /// </summary>
        private static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        public static void Build(SanctuaryState s, MaterialLibrary mats, int layer, Transform parent)
        {
            // Counters reset even when the layout has no traps.
            Built = 0;
            Hits = 0;
            MountainLayout L = s.Layout;
            // An empty trap list returns before any root object is created.
            if (L.Traps.Count == 0) return;
            GameObject root = new GameObject("MazeTraps") { layer = layer };
            root.transform.SetParent(parent, false);
            foreach ((int kind, Vector3 where, float heading, float width) in L.Traps)
            {
                string name = kind == 0 ? "trap_log" : kind == 1 ? "trap_spikes" : "trap_darts";
                GameObject go = new GameObject(name) { layer = layer };
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = where;
                // Heading turns the trap about Y, so its local X runs across the path and local Z
                // along it.
                go.transform.localRotation = Quaternion.Euler(0f, heading, 0f);
                MazeTraps t = go.AddComponent<MazeTraps>();
                t._kind = kind;
                t._width = width;
                // Example: where = (10, 0, 20) gives 3.7 + 14.2 = 17.9, and 17.9 % 7 = 3.9;
                // negative coordinates give a negative remainder, so the phase lies between -7 and
                // 7.
                t._phase = (where.x * 0.37f + where.z * 0.71f) % 7f;
                // Make reads _kind, _width and _phase, so it must run after they are set.
                t.Make(mats, layer);
                Built++;
            }
            s.Report.Add($"maze traps: {Built} (logs, spikes, darts)");
        }

        /// <summary>
        /// Creates a primitive that takes the parent's layer; its collider is destroyed unless
        /// keepCollider is set, so most parts are visual only.
        /// </summary>
        private static GameObject Part(PrimitiveType type, Transform parent, Material mat, Vector3 pos,
            Vector3 scale, Quaternion rot, bool keepCollider = false)
        {
            GameObject b = GameObject.CreatePrimitive(type);
            b.layer = parent.gameObject.layer;
            b.transform.SetParent(parent, false);
            b.transform.localPosition = pos;
            b.transform.localRotation = rot;
            b.transform.localScale = scale;
            if (mat != null) b.GetComponent<Renderer>().sharedMaterial = mat;
            if (!keepCollider) Destroy(b.GetComponent<Collider>());
            return b;
        }

        private void Make(MaterialLibrary mats, int layer)
        {
            Material wood = mats.Get("bark");
            Material woodRed = mats.Get("wood_red");
            Material stone = mats.Get("stone");
            Material rope = mats.Get("rope");
            // Example: a width of 4 gives w = 3.5.
            float w = _width - 0.5f;
            if (_kind == 0)
            {
                // Log pendulum: a log swings across the path, bumps anyone standing in it.
                GameObject arm = new GameObject("swing");
                arm.transform.SetParent(transform, false);
                // The arm's pivot sits at beam height, so rotating it swings the ropes and the log
                // together.
                arm.transform.localPosition = new Vector3(0f, 3.4f, 0f);
                _swing = arm.transform;
                // beam across the top
                Part(PrimitiveType.Cylinder, transform, woodRed, new Vector3(0f, 3.4f, 0f),
                    new Vector3(0.22f, w * 0.5f + 0.4f, 0.22f), Quaternion.Euler(0f, 0f, 90f));
                foreach (float side in new[] { -1f, 1f })
                {
                    Part(PrimitiveType.Cylinder, arm.transform, rope, new Vector3(side * w * 0.35f, -1.3f, 0f),
                        new Vector3(0.05f, 1.3f, 0.05f), Quaternion.identity);
                }
                // A capsule is 2 units tall, so a Y scale of w * 0.5 gives a log of length w, laid
                // across the path by the 90 degree Z turn and hung 2.75 below the pivot; it keeps
                // its collider.
                GameObject log = Part(PrimitiveType.Capsule, arm.transform, wood,
                    new Vector3(0f, -2.75f, 0f), new Vector3(0.62f, w * 0.5f, 0.62f),
                    Quaternion.Euler(0f, 0f, 90f), true);
                // Moves the log from the trap layer inherited in Part to layer 0.
                log.layer = 0;
                // Kinematic, so the log follows the animated transform and is not pushed around by
                // physics.
                log.AddComponent<Rigidbody>().isKinematic = true;
                CollisionModifier cm = log.AddComponent<CollisionModifier>();
                cm.applyEffects = true;
                cm.statusType = CharacterAfflictions.STATUSTYPE.Injury;
                cm.damage = 0.05f;
                cm.knockback = 26f;
                cm.ragdolledKnockback = 40f;
                cm.useBounceCoroutine = false;
                cm.standable = false;
                cm.cooldown = 1.2f;
                cm.knockbackTowardsFwdVector = 0f;
                cm.staminaBackOnBounce = 0f;
                cm.bounceSFX = GameSounds.Sfx("SFXI Bridge Break 3");
            }
            else if (_kind == 1)
            {
                // Spike field: bamboo spears out of the ground over a pressure plate.
                Part(PrimitiveType.Cube, transform, stone, new Vector3(0f, 0.02f, 0f),
                    new Vector3(w, 0.06f, 1.5f), Quaternion.identity); // plate
                GameObject spikes = new GameObject("spikes");
                spikes.transform.SetParent(transform, false);
                _spikes = spikes.transform;
                // Seeded from the phase, so a trap at the same position gets the same spike layout
                // on every client; a phase of 3.9 gives seed 3900.
                System.Random rng = new System.Random((int)(_phase * 1000));
                for (int i = 0; i < 18; i++)
                {
                    // sx falls within ±(w - 0.2) / 2 and sz within ±0.65, keeping the 18 spears
                    // over the 1.5 deep plate.
                    float sx = (float)(rng.NextDouble() - 0.5) * (w - 0.2f);
                    float sz = (float)(rng.NextDouble() - 0.5) * 1.3f;
                    Part(PrimitiveType.Cylinder, _spikes, wood, new Vector3(sx, 0.45f, sz),
                        new Vector3(0.07f, 0.45f, 0.07f),
                        Quaternion.Euler((float)rng.NextDouble() * 8f - 4f, 0f, (float)rng.NextDouble() * 8f - 4f));
                }
                GameObject zone = new GameObject("spike_zone") { layer = 0 };
                zone.transform.SetParent(transform, false);
                zone.transform.localPosition = new Vector3(0f, 0.6f, 0f);
                BoxCollider bc = zone.AddComponent<BoxCollider>();
                bc.isTrigger = true;
                // Centred 0.6 up with a height of 1.2, the box reaches from the ground to 1.2 over
                // the plate's full footprint.
                bc.size = new Vector3(w, 1.2f, 1.5f);
                _spikeZone = bc;
                // The trigger child forwards characters standing in it to Spiked.
                zone.AddComponent<SpikeZone>().Trap = this;
            }
            else
            {
                // Dart tube: a short tube in the wall; a dart shoots across the path.
                Part(PrimitiveType.Cylinder, transform, wood, new Vector3(-_width * 0.5f + 0.15f, 1.35f, 0f),
                    new Vector3(0.16f, 0.2f, 0.16f), Quaternion.Euler(0f, 0f, 90f));
                // The dart starts at the left edge of the path, just at the tube's mouth.
                _dart = Part(PrimitiveType.Cylinder, transform, woodRed, new Vector3(-_width * 0.5f, 1.35f, 0f),
                    new Vector3(0.04f, 0.16f, 0.04f), Quaternion.Euler(0f, 0f, 90f)).transform;
            }
        }

        private void Update()
        {
            // Taking the time modulo 3600 keeps the value small before the float cast so precision
            // holds; the cycles jump once per hour when it wraps.
            float t = (float)(Now % 3600.0) + _phase;
            // The log swings ±58 degrees about local X with a 3.6 second period.
            if (_kind == 0 && _swing != null)
            {
                // big gentle pendulum
                _swing.localRotation = Quaternion.Euler(58f * Mathf.Sin(t * Mathf.PI * 2f / 3.6f), 0f, 0f);
            }
            else if (_kind == 1 && _spikes != null)
            {
                // cycle: out of the ground every ~4s, down the rest of the time
                float c = Mathf.Repeat(t, 4.2f);
                // In each 4.2 second cycle the spikes rise over 0.15 s, stay up until 1.3 s, sink
                // until 1.7 s, then stay down; at c = 1.5 the raise is 1 - 0.2 / 0.4 = 0.5.
                float raise = c < 0.15f ? c / 0.15f : c < 1.3f ? 1f : c < 1.7f ? 1f - (c - 1.3f) / 0.4f : 0f;
                // A raise of 0 hides the spears 0.95 below their resting height.
                _spikes.localPosition = new Vector3(0f, Mathf.Lerp(-0.95f, 0f, raise), 0f);
                // Raised is true for c between about 0.09 and 1.46, so only a mostly raised field
                // can hurt.
                Raised = raise > 0.6f;
            }
            else if (_kind == 2 && _dart != null)
            {
                // Example: width 4 puts x at -2 when c = 0, and the dart flies while c * 14 < 4,
                // about 0.29 s of each 3 s cycle, hidden the rest of the time.
                float c = Mathf.Repeat(t, 3.0f);                 // every 3s, quick flight then rest
                float x = -_width * 0.5f + c * 14f;              // 14 m/s flight
                bool flying = x < _width * 0.5f;
                _dart.gameObject.SetActive(flying);
                if (!flying) return;
                _dart.localPosition = new Vector3(x, 1.35f, 0f);
                Character me = Character.localCharacter;
                // Only the local character is tested, so each client checks its own player; 0.49
                // is 0.7 squared, a hit radius of 0.7.
                if (me != null && !me.data.dead && Time.time > _nextHit &&
                    (me.Center - _dart.position).sqrMagnitude < 0.49f)
                {
                    // A 2.5 second cooldown per trap keeps one flight from hitting the same player
                    // more than once.
                    _nextHit = Time.time + 2.5f;
                    me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.15f, false, true, true, false, false);
                    GameSounds.Play("SFXI Thorn 1", me.Center);
                    Hits++;
                    Plugin.Log.LogInfo("maze: a sleeping dart hit");
                }
            }
        }

        /// <summary>
        /// Set by Update for spike traps and read by Spiked.
        /// </summary>
        internal bool Raised;

        /// <summary>Called by the pressure plate's trigger.</summary>
        internal void Spiked(Character c)
        {
            // OnTriggerStay calls this on every physics step, so the 1.5 second cooldown and the
            // Raised check decide when a hit lands; other players are left to their own clients.
            if (!Raised || Time.time < _nextHit || c == null || !c.IsLocal || c.data.dead) return;
            _nextHit = Time.time + 1.5f;
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.08f, false, true, true, false, false);
            // Pushes up and back against the trap's forward direction.
            c.AddForce((Vector3.up * 14f) - (transform.forward * 8f), 0.6f, 1.0f);
            GameSounds.Play("SFXI Thorn 1", c.Center);
            Hits++;
            Plugin.Log.LogInfo("maze: bamboo spikes hit");
        }

        /// <summary>
        /// Lives on the spike trigger child and reports each collider inside it to its trap.
        /// </summary>
        private sealed class SpikeZone : MonoBehaviour
        {
            public MazeTraps Trap;
            private void OnTriggerStay(Collider other)
            {
                // Colliders that do not resolve to a Character are ignored.
                if (Trap != null && CharacterRagdoll.TryGetCharacterFromCollider(other, out Character c))
                    Trap.Spiked(c);
            }
        }
    }
}
