/*
 * Moves a set of kinematic log bodies through a repeating drop, float and sink cycle that is timed
 * from a shared clock, so every client poses each log at the same spot. Build creates the host
 * object, and Init derives current speed, lane centres, cycle length and a time offset for each
 * log from the seed and difficulty, then places every log at once. On each physics step Pose turns
 * the clock plus a log's offset into a phase, PoseAt maps that phase to a local pose, and the
 * world result is applied along with the renderer and collider states. CarryAndCurrent then
 * compares the last two world poses Pose recorded to move the local character with the deck, or
 * pushes it downstream in open water.
 */
using UnityEngine;
using Photon.Pun;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game
{
    // A stream of logs drifting over a fall.  Each log runs a short cycle: it rolls off the lip of
    // the fall, floats on the current (with bob and sway), goes under and comes back again.  The
    // logs are posed at fixed rate on the physics frame, and each rigidbody is moved along with
    // MovePosition/MoveRotation.  When the local character stands on a log, its velocity is matched
    // to the deck and the log's motion is passed on to the character's bones.
    public sealed class LogRiver : MonoBehaviour
    {
        /// <summary>
        /// Per-log state; the Prev/Next pose pairs are the world poses from the last two Pose
        /// calls, which CarryAndCurrent compares to get the deck's motion over one step.
        /// </summary>
        private sealed class Log
        {
            public Transform T;
            public Rigidbody Body;
            public Collider[] Colliders;
            public Renderer[] Renderers;
            public int Lane;
            public float Offset;    // seconds into the shifted clock
            public float Yaw;
            public float Sway;
            public float Phase;
            public Quaternion PrevRot = Quaternion.identity, NextRot = Quaternion.identity;
            public Vector3 PrevPos, NextPos;
            /// <summary>
            /// Visible mirrors the renderers' enabled state so Pose only touches them on a change;
            /// Splashed limits each drop to one splash.
            /// </summary>
            public bool Visible = true, Splashed;
        }

        public LogPool Pool => _pool;
        public SanctuaryState State => _s;

        private SanctuaryState _s;
        private LogPool _pool;
        private Vector3 _lip;                 // local, the stream end of the lip stone
        /// <summary>
        /// Local z where logs join and leave the current, set in from the pool's ends; logs drift
        /// from _zUp toward _zDown.
        /// </summary>
        private float _zUp, _zDown;
        /// <summary>
        /// Phase lengths in seconds; _period adds 0.6 s of hidden time after the sink.
        /// </summary>
        private float _speed, _period, _drop, _float, _sink;
        private float[] _laneX;
        private ParticleSystem _splash;
        /// <summary>
        /// Whether the character stood on a log in the previous physics step; this selects a full
        /// velocity hand-off or the smaller drag top-up.
        /// </summary>
        private bool _onLog;
        private readonly System.Collections.Generic.List<Log> _logs = new System.Collections.Generic.List<Log>();

        public static LogRiver Build(SanctuaryState s, LogPool pool, Vector3 fallTop,
                                     MaterialLibrary mats, int layer, System.Collections.Generic.List<string> report)
        {
            var parent = new GameObject("LogRiver") { layer = layer };
            parent.transform.SetParent(s.Root.transform, false);
            var r = parent.AddComponent<LogRiver>();
            r.Init(s, pool, fallTop, mats, layer, report);
            return r;
        }

        private void Init(SanctuaryState s, LogPool pool, Vector3 fallTop, MaterialLibrary mats, int layer,
                          System.Collections.Generic.List<string> report)
        {
            _s = s;
            _pool = pool;
            // The first river built becomes Current, and a later one replaces it only if its pool
            // has more than two lanes.
            if (Current == null || pool.Lanes > 2) Current = this;
            var rng = Core.Rng.For(s.Seed, "logs");
            _lip = fallTop + new Vector3(0f, 0.6f, -0.4f);
            _zUp = pool.Center.z + pool.HalfLength - 1.4f;
            _zDown = pool.Center.z - pool.HalfLength + 1.8f;
            // Current and gaps from difficulty.
            float diff = s.Rules.Difficulty;
            // Difficulty 0.6 or less gives 0.85x the pool speed and 1.6 or more gives 1.25x; for
            // example difficulty 1.1 gives InverseLerp 0.5 and so 1.05x.
            _speed = pool.Speed * Mathf.Lerp(0.85f, 1.25f, Mathf.InverseLerp(0.6f, 1.6f, diff));
            float gap = Mathf.Lerp(2.3f, 2.9f, Mathf.InverseLerp(0.6f, 1.6f, diff)) + (pool.ShortLogs ? 0.5f : 0f);
            // Float time is the travel from _zUp to _zDown at the current speed, e.g. 20 m at 2
            // m/s is 10 s, giving a period of 1.5 + 10 + 1.6 + 0.6 = 13.7 s.
            _drop = 1.5f; _float = (_zUp - _zDown) / _speed; _sink = 1.6f;
            _period = _drop + _float + _sink + 0.6f;
            int lanes = Mathf.Max(1, pool.Lanes);
            _laneX = new float[lanes];
            float span = pool.HalfWidth * 2f / lanes;
            // Lanes split the pool width evenly: HalfWidth 6 with 3 lanes gives span 4 and centres
            // at Center.x − 4, 0 and +4.
            for (int k = 0; k < lanes; k++) _laneX[k] = pool.Center.x - pool.HalfWidth + (k + 0.5f) * span;
            // Enough logs that the distance covered in one cycle, divided among them, is about
            // gap: period 13.7 s at 2 m/s with gap 2.6 gives 27.4 / 2.6 ≈ 10.5, rounded up to 11.
            int perLane = Mathf.Max(3, Mathf.CeilToInt(_period * _speed / gap));
            var parent = transform;
            for (int lane = 0; lane < lanes; lane++)
            {
                for (int i = 0; i < perLane; i++)
                {
                    // The template index comes from the seeded rng; narrow lanes then swap
                    // float_log_1 out, and short-log pools override every choice with float_log_2.
                    string tpl = "float_log_" + rng.Range(0, 3);
                    if (span < 5.2f && tpl == "float_log_1") tpl = "float_log_0";   // narrow lanes: no float_log_1
                    if (pool.ShortLogs) tpl = "float_log_2";
                    var prefab = PropBuilder.Template(tpl, mats, layer, parent);
                    // A missing template just skips this slot, so a lane can end up with fewer
                    // than perLane logs.
                    if (prefab == null) continue;
                    var go = UnityEngine.Object.Instantiate(prefab, parent);
                    go.name = $"log_{lane}_{i}";
                    go.SetActive(true);
                    var rb = go.AddComponent<Rigidbody>();
                    // Kinematic, so only the scripted pose moves the log; interpolation smooths
                    // its rendering between physics steps.
                    rb.isKinematic = true;
                    rb.interpolation = RigidbodyInterpolation.Interpolate;
                    rb.mass = 800f;   // one big float log dwarfs a seated ragdoll
                    // Logs sit one slot (period / perLane) apart with up to ±0.12 slot of jitter,
                    // and each lane shifts by a fraction of a slot so lanes stagger; with 13.7 s
                    // and 11 logs a slot is about 1.25 s and lane 1 of 3 adds about 0.42 s.
                    var log = new Log
                    {
                        T = go.transform, Body = rb,
                        Colliders = go.GetComponentsInChildren<Collider>(true),
                        Renderers = go.GetComponentsInChildren<Renderer>(true),
                        Lane = lane,
                        Offset = (i + rng.Range(-0.12f, 0.12f)) * _period / perLane + lane * _period / perLane / lanes,
                        Yaw = rng.Range(-9f, 9f), Sway = rng.Range(0.12f, 0.35f), Phase = rng.Range(0f, 6.28f),
                    };
                    _logs.Add(log);
                }
            }
            _splash = MakeSplash(layer);
            // A snapped first pose places every body and makes Prev equal Next, so the first carry
            // sees no motion.
            Pose(Now(), true);
            report.Add($"log pool: {_logs.Count} drifting logs in {lanes} lanes, current {_speed:F2} m/s, " +
                       $"spacing {gap:F1} m, cycle {_period:F1} s");
        }

        // Every client agrees on this; single player it is just the frame clock.
        private static double Now() => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        /// <summary>
        /// Builds a non-looping system with emission off, so particles appear only when Pose calls
        /// Emit; returns null without a spray material, and Pose checks for that.
        /// </summary>
        private ParticleSystem MakeSplash(int layer)
        {
            var mat = WaterBuilder.SprayMaterial();
            if (mat == null) return null;
            var go = new GameObject("log_splash") { layer = layer };
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
            main.startColor = new Color(0.95f, 0.98f, 1f, 0.55f);
            main.gravityModifier = 0.9f;
            main.maxParticles = 300;
            // World space keeps earlier particles where they were emitted when the emitter is
            // moved for the next splash.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = 1.2f;
            // The cone emits along its local z, and −90° about x turns that to point up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            return ps;
        }

        // Where / how turned / visible / solid, from phase u seconds in.
        // Phases: roll down off the lip (drop), ride the current, go under (sink), then hidden
        // until the next cycle.
        private void PoseAt(Log l, float u, out Vector3 pos, out Quaternion rot, out bool visible, out bool solid)
        {
            float surface = _pool.Water;
            float x = _laneX[l.Lane];
            visible = true; solid = true;
            // Drop: y rises with smoothstep from 1.9 m below the surface to 0.12 m above, x moves
            // only 15% of the way toward the lane, z slides back from 0.5 m past _zUp, and the
            // −55° pitch levels out.
            if (u < _drop)
            {
                float a = u / _drop;
                float e = Mathf.SmoothStep(0f, 1f, a);
                pos = new Vector3(_lip.x + (x - _lip.x) * 0.15f * a, Mathf.Lerp(surface - 1.9f, surface + 0.12f, e), _zUp + 0.5f * (1f - a));
                rot = Quaternion.Euler(-55f * (1f - e) + 6f * Mathf.Sin(l.Phase), l.Yaw * a,
                                       10f * Mathf.Sin(l.Phase + a * 3f) * (1f - a));
                // Hidden for the first 5% of the drop and only standable after 70%.
                visible = a > 0.05f;
                solid = a > 0.7f;
                return;
            }
            // From here on u counts from the start of each later phase.
            u -= _drop;
            if (u < _float)
            {
                float d = u * _speed;
                float z = _zUp - d;
                // Over the first 3.5 m travelled, x blends from the lip toward the lane centre,
                // then only the sway remains.
                float entry = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / 3.5f));
                float wx = Mathf.Lerp(_lip.x, x, entry) + Mathf.Sin(l.Phase + u * 0.45f) * l.Sway;
                float ease = Mathf.Clamp01(u / 1.2f);
                // A small steady bob plus a landing wobble that fades out over the first 1.2 s of
                // floating.
                float bob = 0.05f * Mathf.Sin(l.Phase * 2f + u * 1.7f) - 0.12f * (1f - ease) * Mathf.Cos(u * 6f);
                pos = new Vector3(wx, surface + 0.12f + bob, z);
                rot = Quaternion.Euler(1.5f * Mathf.Sin(u * 1.3f + l.Phase),
                                       l.Yaw + 6f * Mathf.Sin(u * 0.3f + l.Phase),
                                       2f * Mathf.Sin(u * 0.9f + l.Phase * 1.3f));
                return;
            }
            u -= _float;
            if (u < _sink)
            {
                float a = u / _sink;
                // Sink: the log drops 1.8 m on a quadratic curve, creeps 0.4 m past _zDown and
                // tips to −14°, staying solid only for the first 40%.
                pos = new Vector3(_laneX[l.Lane], surface + 0.12f - 1.8f * a * a, _zDown - 0.4f * a);
                rot = Quaternion.Euler(-14f * a, l.Yaw, 0f);
                solid = a < 0.4f;
                return;
            }
            // Rest pose for the hidden 0.6 s, below the lip and out of reach.
            pos = new Vector3(_lip.x, surface - 3f, _zUp);
            rot = Quaternion.identity;
            visible = false; solid = false;
        }

        private void Pose(double now, bool snap)
        {
            var fr = _s.Frame;
            foreach (var l in _logs)
            {
                // C# % keeps the sign of the dividend, so a negative sum would give a negative
                // phase; the next line wraps it into [0, period).
                float u = (float)((now + l.Offset) % _period);
                if (u < 0f) u += _period;
                PoseAt(l, u, out var loc, out var lr, out bool vis, out bool solid);
                var w = fr.ToWorld(loc);
                var wr = fr.Rotation * lr;
                // Prev takes the last Next, so the pair spans exactly one physics step; on a snap
                // both are the same pose.
                l.PrevPos = snap ? w : l.NextPos; l.PrevRot = snap ? wr : l.NextRot;
                l.NextPos = w; l.NextRot = wr;
                // Snapping and a hidden log are teleported, so the jump from the rest pose back to
                // the lip isn't made as a MovePosition move.
                if (snap || !l.Visible) { l.Body.position = w; l.Body.rotation = wr; l.T.SetPositionAndRotation(w, wr); }
                else { l.Body.MovePosition(w); l.Body.MoveRotation(wr); }
                if (vis != l.Visible) { l.Visible = vis; foreach (var r in l.Renderers) r.enabled = vis; }
                // All colliders of a log share one solid state, written only when it changes.
                foreach (var c in l.Colliders) if (c.enabled != solid) c.enabled = solid;
                bool dropping = u < _drop;
                // One splash in the last 15% of the drop, e.g. between 1.275 s and 1.5 s for a 1.5
                // s drop; Splashed clears once the phase leaves the drop.
                if (dropping && u > _drop * 0.85f && !l.Splashed)
                {
                    l.Splashed = true;
                    if (_splash != null) { _splash.transform.position = w; _splash.Emit(28); }
                }
                if (!dropping) l.Splashed = false;
            }
        }

        // The bodies of the logs that are visible and solid, for debug checks.
        public System.Collections.Generic.List<Rigidbody> DevFloating()
        {
            // The first collider stands for the whole log, since Pose enables or disables all of
            // its colliders together.
            var list = new System.Collections.Generic.List<Rigidbody>();
            foreach (var l in _logs)
                if (l.Visible && l.Colliders.Length > 0 && l.Colliders[0].enabled) list.Add(l.Body);
            return list;
        }

        private void FixedUpdate()
        {
            // FixedUpdate does nothing until Init has set the state.
            if (_s == null) return;
            // Posing comes first so Prev/Next describe this step's motion when the carry reads
            // them.
            Pose(Now(), false);
            CarryAndCurrent();
        }

        // ---- the local character: carry it on a log, or push it along in the water ----
        public static int LocalCarried;

        public static LogRiver Current;

        private void CarryAndCurrent()
        {
            var ch = Character.localCharacter;
            if (ch == null || ch.data.dead || ch.GetBodypartRig(BodypartType.Hip) == null) return;
            // Standing on a log: hand on the log's motion under the feet; on the first frame the
            // full velocity, afterwards only what the movement drag takes away.
            if (ch.data.isGrounded || ch.data.sinceGrounded < 0.15f)
            {
                // The feet count as on a log when they are within 0.2 m of any enabled collider;
                // only the first such log is used.
                var feet = ch.data.groundPos;
                foreach (var l in _logs)
                {
                    if (!l.Visible) continue;
                    bool on = false;
                    foreach (var c in l.Colliders)
                        if (c.enabled && (c.ClosestPoint(feet) - feet).sqrMagnitude < 0.2f * 0.2f) { on = true; break; }
                    if (!on) continue;
                    var anchor = feet;
                    // The feet are put into the log's previous local frame and carried out through
                    // its next pose; the difference is how that deck point moved in one step.
                    var surf = Quaternion.Inverse(l.PrevRot) * (anchor - l.PrevPos);
                    var d = (l.NextPos + l.NextRot * surf) - anchor;
                    // Only horizontal motion is handed on; vertical motion is left to the physics
                    // contact.
                    d.y = 0f;
                    // Steps of 0.5 m or more (squared 0.25) are treated as the cycle wrapping or a
                    // teleport, not deck motion.
                    if (d.sqrMagnitude > 1e-8f && d.sqrMagnitude < 0.25f)   // a wrap is not a carry
                    {
                        var want = d / Time.fixedDeltaTime;
                        float drag = Mathf.Clamp(ch.refs.movement.drag, 0.5f, 0.99f);
                        // Adds want × (1 − drag) / drag, e.g. drag 0.8 gives 0.25 × want; drag is
                        // clamped to 0.5–0.99 so the factor stays between about 0.01 and 1.
                        var boost = want * ((1f - drag) / drag);
                        if (!_onLog) boost = want;
                        foreach (var bp in ch.refs.ragdoll.partList)
                            if (bp != null && bp.Rig != null && !bp.Rig.isKinematic) bp.Rig.linearVelocity += boost;
                        LocalCarried++;
                    }
                    _onLog = true;
                    // Returning here skips the water push while the character rides a log.
                    return;
                }
            }
            // Cleared when on no log, so the next landing gets the full velocity again.
            _onLog = false;
            // In the water of the pool, the current pushes the character downstream.
            var loc = _s.Frame.ToLocal(ch.Center);
            // Frame-local box test: up to 0.4 m above the water level and inside the pool's
            // footprint.
            if (loc.y < _pool.Water + 0.4f && Mathf.Abs(loc.x - _pool.Center.x) < _pool.HalfWidth &&
                Mathf.Abs(loc.z - _pool.Center.z) < _pool.HalfLength)
            {
                // Local back is −z, the same way the logs drift; 9 m/s² is applied as acceleration
                // to every part.
                var push = _s.Frame.DirToWorld(Vector3.back) * 9f;
                foreach (var bp in ch.refs.ragdoll.partList)
                    if (bp != null && bp.Rig != null) bp.Rig.AddForce(push, ForceMode.Acceleration);
            }
        }
    }
}
