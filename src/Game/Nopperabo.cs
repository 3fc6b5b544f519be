/*
 * Runs a ghost that hunts one isolated player at a time in a networked session. The host (every
 * client counts as host when offline) decides in HostTick when a hunt starts, where the ghost
 * spawns and why it ends. It broadcasts numbered state messages, and only Apply turns those
 * messages into local state. Update then moves and animates the body on every client, and only the
 * target's own client detects the catch and puts its character to sleep. Init must run first,
 * because Update and Apply do nothing while the model is null. Closeness to the local player
 * drives a full-screen fear effect whose volume is built lazily.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    public sealed class Nopperabo : MonoBehaviour
    {
        /// <summary>
        /// The most recent instance passed to Init; the network handler and the static properties
        /// all go through it.
        /// </summary>
        static Nopperabo _inst;
        /// <summary>
        /// Keeps the message handler registered only once per process, even if Init runs again.
        /// </summary>
        static bool _hooked;

        /// <summary>
        /// Counts catches seen by this client, raised in Apply on each state-2 message that arrives
        /// while hunting.
        /// </summary>
        public static int Caught;

        /// <summary>
        /// Distances are world units and HuntTime is seconds of the host clock. Alone is both the
        /// isolation a target needs and the margin kept from each end of the segment; Regroup ends
        /// a hunt when another player comes that close.
        /// </summary>
        const float SpawnDist = 25f, Alone = 25f, Regroup = 12f, HuntTime = 50f;
        /// <summary>
        /// Speeds are units per second, and Reach is the catch distance measured from a point 1.1
        /// above the ghost's feet.
        /// </summary>
        const float SlowSpeed = 2.4f, FastSpeed = 5.2f, Reach = 1.25f;

        SanctuaryState _s;
        Transform _model, _armL, _armR;
        Light _light;
        ParticleSystem _mist, _puff;
        AudioSource _drone;
        Volume _vol;
        bool _volReady;

        int _state; // 0 gone 1 hunting
        /// <summary>
        /// Actor number of the hunted player, or -1 when none; Actor returns 0 for a character
        /// without an owner.
        /// </summary>
        int _target = -1;
        /// <summary>
        /// _pos is simulated locally each frame, and _hostPos is the latest position from a state-4
        /// message that non-host clients drift toward.
        /// </summary>
        Vector3 _pos, _hostPos;
        /// <summary>
        /// Start of the current hunt in Now units, so that HuntTime is measured the same way on
        /// every client.
        /// </summary>
        double _since; // host clock
        /// <summary>
        /// _vis is the 0..1 fade, _reach the 0..1 arm raise, _nextHunt the earliest Time.time for a
        /// new hunt, and _fear the smoothed post-effect weight.
        /// </summary>
        float _vis, _reach, _nextHostTick, _nextSend, _nextHunt = 0f, _fear;
        /// <summary>
        /// -1 while the host is off our segment; otherwise the Time.time at which it arrived.
        /// </summary>
        float _inStageSince = -1f;
        /// <summary>
        /// Makes sure the local catch fires only once per hunt; Apply clears it when a new hunt
        /// starts.
        /// </summary>
        bool _caughtMe;

        // ---------------------------------------------------------------- casting

        static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;
        /// <summary>
        /// Offline play always counts as host, so the hunting logic runs on the single client.
        /// </summary>
        static bool Host => !SessionRules.Online || PhotonNetwork.IsMasterClient;

        public static bool Hunting => _inst != null && _inst._state == 1;
        public static Transform Model => _inst != null ? _inst._model : null;

        /// <summary>
        /// Builds the hidden body, arms, face light, mist and drone under this object. If the body
        /// model is missing, it reports the problem and leaves _model null, which disables Update
        /// and Apply for good.
        /// </summary>
        public void Init(SanctuaryState s, MaterialLibrary mats, int layer)
        {
            _s = s;
            _inst = this;
            Hook();

            var go = new GameObject("Nopperabo") { layer = layer };
            go.transform.SetParent(transform, false);
            _model = go.transform;

            if (Part("noppera_body", mats, _model) == null)
            {
                s.Report.Add("nopperabo: model missing");
                Destroy(go);
                _model = null;
                return;
            }
            // The arms are parented to _model, so they can only be built after the body succeeds.
            _armR = Arm(mats, 1f);
            _armL = Arm(mats, -1f);

            var l = new GameObject("face_light");
            l.transform.SetParent(_model, false);
            l.transform.localPosition = new Vector3(0f, 1.7f, -0.45f);
            _light = l.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.75f, 0.80f, 1f);
            _light.range = 3.2f;
            // Intensity starts at zero; Update scales it by _vis every frame.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;

            _mist = Mist(_model);
            _puff = Puff(_model);

            var clip = GameSounds.Clip("AU_Ghost_Bell_Drone");
            if (clip != null)
            {
                var ds = new GameObject("drone");
                ds.transform.SetParent(_model, false);
                ds.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                _drone = ds.AddComponent<AudioSource>();
                _drone.clip = clip;
                _drone.loop = true;
                _drone.spatialBlend = 1f;
                _drone.minDistance = 3f;
                _drone.maxDistance = 30f;
                _drone.rolloffMode = AudioRolloffMode.Linear;
                _drone.dopplerLevel = 0f;
                _drone.volume = 0f;
                GameSounds.Route(_drone, ambience: true);
            }

            // The body stays hidden until a state-1 message arrives.
            _model.gameObject.SetActive(false);
            _nextHunt = 0f;
            s.Report.Add("nopperabo: ready");
        }

        /// <summary>
        /// Builds a renderer from LOD 0 with one material per slot. It returns null when the model
        /// is unknown or has no LODs, and a null library leaves every slot without a material.
        /// </summary>
        Transform Part(string model, MaterialLibrary mats, Transform parent)
        {
            var m = SsmModel.Get(model);
            if (m == null || m.Lods.Count == 0) return null;
            var go = new GameObject(model) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m.Lods[0].Mesh;
            var r = go.AddComponent<MeshRenderer>();
            var slotMats = new Material[m.Lods[0].Slots.Length];
            for (int i = 0; i < slotMats.Length; i++) slotMats[i] = mats != null ? mats.Get(m.Lods[0].Slots[i]) : null;
            r.sharedMaterials = slotMats;
            r.shadowCastingMode = ShadowCastingMode.On;
            return go.transform;
        }

        /// <summary>
        /// Creates a shoulder pivot that Update rotates. The left arm reuses the same mesh,
        /// mirrored on x on the child, so the pivot itself stays unmirrored. The pivot is returned
        /// even if the mesh failed to load.
        /// </summary>
        Transform Arm(MaterialLibrary mats, float side)
        {
            var root = new GameObject(side > 0 ? "arm_r" : "arm_l");
            root.transform.SetParent(_model, false);
            root.transform.localPosition = new Vector3(0.205f * side, 1.40f, 0f);
            var t = Part("noppera_arm", mats, root.transform);
            if (t != null && side < 0f) t.localScale = new Vector3(-1f, 1f, 1f);
            return root.transform;
        }

        /// <summary>
        /// Builds a looping hem mist that plays from the start but emits nothing until Update sets
        /// its rate to 26 × _vis. Its alpha rises over the first 30% of each particle's life and
        /// then fades out.
        /// </summary>
        static ParticleSystem Mist(Transform parent)
        {
            var go = new GameObject("hem_mist");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.maxParticles = 80;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            m.startColor = new Color(0.12f, 0.12f, 0.20f, 0.35f);
            // World space lets the mist trail behind the moving body instead of following it
            // rigidly.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.radius = 0.35f;
            // The cone is turned -90° about x so that it sprays upward.
            sh.rotation = new Vector3(-90f, 0f, 0f);
            var cl = ps.colorOverLifetime;
            cl.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            cl.color = g;
            var e = ps.emission;
            e.rateOverTime = 0f;
            var psr = go.GetComponent<ParticleSystemRenderer>();
            var sp = WaterBuilder.SprayMaterial();
            if (sp != null) psr.sharedMaterial = sp;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// Dissolve, not flash.
        static ParticleSystem Puff(Transform parent)
        {
            var go = new GameObject("vanish");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 1.0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.maxParticles = 60;
            m.startLifetime = 1.4f;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m.startColor = new Color(0.10f, 0.10f, 0.16f, 0.6f);
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(0.5f, 1.7f, 0.4f);
            var cl = ps.colorOverLifetime;
            cl.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            cl.color = g;
            var e = ps.emission;
            e.rateOverTime = 0f;
            var psr = go.GetComponent<ParticleSystemRenderer>();
            var sp = WaterBuilder.SprayMaterial();
            if (sp != null) psr.sharedMaterial = sp;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            return ps;
        }

        // ---------------------------------------------------------------- net

        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Index 0 holds the message id; the handler drops messages when no instance exists.
            Net.On(Net.Msg.Noppera, (d, sender) =>
            {
                if (_inst == null) return;
                // 0 message, 1 state, 2 actor, 3..5 pos, 6 host seconds
                _inst.Apply((int)d[1], (int)d[2], new Vector3((float)d[3], (float)d[4], (float)d[5]), (double)d[6]);
            });
        }

        /// <summary>
        /// The order of the payload must match the indices read in Hook's handler.
        /// </summary>
        static void Send(int state, int actor, Vector3 p, double at)
            => Net.ToAll(new object[] { (byte)Net.Msg.Noppera, state, actor, p.x, p.y, p.z, at });

        static int Actor(Character c)
            => c != null && c.photonView != null && c.photonView.Owner != null ? c.photonView.Owner.ActorNumber : 0;

        /// <summary>
        /// Finds the target by actor number and skips bots; returns null once that player is gone.
        /// </summary>
        Character Target()
        {
            foreach (var c in Character.AllCharacters)
                if (c != null && !c.isBot && Actor(c) == _target) return c;
            return null;
        }

        /// <summary>
        /// State 1 starts a hunt, 4 updates the host position, 2 is a catch and 3 a vanish. Ends
        /// are ignored unless hunting, so a duplicate state-2 message raises Caught only once, and
        /// a state 4 arriving before state 1 is dropped.
        /// </summary>
        void Apply(int state, int actor, Vector3 p, double at)
        {
            if (_model == null) return;
            if (state == 1)
            {
                _state = 1;
                _target = actor;
                _pos = _hostPos = p;
                _since = at;
                _caughtMe = false;
                _reach = 0f;
                _model.gameObject.SetActive(true);
                _model.position = p;
                GameSounds.Play("SFXI Ghost FadeIn", p);
                if (_drone != null && !_drone.isPlaying) _drone.Play();
                Plugin.Log.LogInfo($"nopperabo: hunting actor {actor} from {p}");
            }
            else if (state == 4)
            {
                if (_state == 1) _hostPos = p;
            }
            else if (state == 2 || state == 3)
            {
                if (_state != 1) return;
                _state = 0;
                if (_puff != null) _puff.Emit(40);
                GameSounds.Play(state == 2 ? "SFXI Ghost Splode" : "SFXI Ghost FadeOut", _pos + Vector3.up);
                if (state == 2) Caught++;
                // After a catch, the host waits 150–240 s scaled by Spacing. A solo player at
                // night gets 1.6 × 0.7 = 1.12, which gives 168–269 s.
                if (state == 2 && Host) _nextHunt = Time.time + UnityEngine.Random.Range(150f, 240f) * Spacing();
                Plugin.Log.LogInfo(state == 2 ? $"nopperabo: caught actor {actor}" : "nopperabo: gone");
                _target = -1;
            }
        }

        // ---------------------------------------------------------------- host brain

        void HostTick()
        {
            // Leaving the segment ends any running hunt and clears the arrival time, so coming
            // back restarts the grace period.
            if (!PetalStorm.OnOurSegment()) { _inStageSince = -1f; if (_state == 1) Send(3, _target, _pos, Now); return; }
            // On arrival the first hunt waits at least 120 s.
            if (_inStageSince < 0f) { _inStageSince = Time.time; _nextHunt = Time.time + 120f; }

            if (_state == 1)
            {
                var t = Target();
                string why = null;
                // The first reason that matches wins, and the hunt ends with a vanish (state 3)
                // rather than a catch.
                if (t == null || t.data.dead || t.data.passedOut) why = "target gone";
                else if (Now - _since > HuntTime) why = "time";
                else if (ClosestOther(t) < Regroup) why = "regrouped";
                else if (TempleCats.Near(t.Center, TempleCats.GhostShield)) why = "cat";
                else if (GrottoBuilder.Inside(t.Center)) why = "grotto";
                else
                {
                    // Any living character for whom GhostNight.Scary holds within 8 units of the
                    // ghost drives it off.
                    foreach (var c in Character.AllCharacters)
                        if (c != null && !c.data.dead && GhostNight.Scary(c, out _) && Vector3.Distance(c.Center, _pos) < 8f)
                        { why = "light"; break; }
                }
                if (why != null)
                {
                    // Only a broadcast is sent here; _state itself changes when Apply handles the
                    // message.
                    Send(3, _target, _pos, Now);
                    _nextHunt = Time.time + UnityEngine.Random.Range(150f, 240f) * Spacing();
                    return;
                }
                // While a hunt is running, the position is broadcast at most four times a second.
                if (Time.time > _nextSend) { _nextSend = Time.time + 0.25f; Send(4, _target, _pos, Now); }
                return;
            }

            // While idle, the search repeats every 8 s, including after a pick that fails.
            if (Time.time < _nextHunt) return;
            _nextHunt = Time.time + 8f;

            // most-alone player with 25m behind them; never on another segment
            Character pick = null;
            // Starting at Alone means only players whose nearest living human is at least 25 away
            // qualify. With >=, a tie goes to the later character, and a lone player, whose
            // distance is MaxValue, always passes this test.
            float best = Alone;
            int humans = 0;
            foreach (var c in Character.AllCharacters)
            {
                if (c == null || c.isBot || c.data.dead || c.data.passedOut) continue;
                humans++;
                var loc = _s.Frame.ToLocal(c.Center);
                // In segment-local coordinates, z must lie at least 25 past the start and 25
                // before the layout's end point.
                if (loc.z < Alone || loc.z > _s.Layout.EndPoint.z - Alone) continue;
                if (GrottoBuilder.Inside(c.Center) || TempleCats.Near(c.Center, TempleCats.GhostShield)) continue;
                float d = ClosestOther(c);
                if (d >= best) { best = d; pick = c; }
            }
            if (pick == null) return;

            if (!SpawnBehind(pick, out var at)) return;
            Send(1, Actor(pick), at, Now);
            // Effectively blocks new hunts until an end reschedules _nextHunt.
            _nextHunt = Time.time + 9999f; // one at a time
        }

        /// <summary>
        /// Counts non-bot characters: one player alone gives ×1.6, and night above 0.5 gives ×0.7,
        /// so two players at night get 0.7.
        /// </summary>
        static float Spacing()
        {
            int n = 0;
            foreach (var c in Character.AllCharacters) if (c != null && !c.isBot) n++;
            return (n <= 1 ? 1.6f : 1f) * (YozakuraNight.Night > 0.5f ? 0.7f : 1f);
        }

        /// <summary>
        /// Ignores bots and the dead but counts passed-out players. Returns float.MaxValue when no
        /// other human exists.
        /// </summary>
        static float ClosestOther(Character t)
        {
            float best = float.MaxValue;
            foreach (var c in Character.AllCharacters)
                if (c != null && c != t && !c.isBot && !c.data.dead)
                    best = Mathf.Min(best, Vector3.Distance(c.Center, t.Center));
            return best;
        }

        /// <summary>
        /// Makes up to 10 tries behind the player, within ±60° and at 21–29 units. Each try casts
        /// 70 units down from 30 above onto terrain and rejects hits more than 18 above or below
        /// the player. On failure no hunt starts, and it is tried again 8 s later.
        /// </summary>
        bool SpawnBehind(Character t, out Vector3 at)
        {
            var dir = t.data.lookDirection; dir.y = 0f;
            // Falls back to the body's facing when the look direction is nearly vertical.
            if (dir.sqrMagnitude < 0.01f) dir = t.transform.forward;
            dir.Normalize();
            for (int i = 0; i < 10; i++)
            {
                float ang = UnityEngine.Random.Range(-60f, 60f);
                var d = Quaternion.Euler(0f, ang, 0f) * -dir;
                var probe = t.Center + d * (SpawnDist + UnityEngine.Random.Range(-4f, 4f)) + Vector3.up * 30f;
                if (!Physics.Raycast(probe, Vector3.down, out var hit, 70f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(hit.point.y - t.Center.y) > 18f) continue;
                at = hit.point;
                return true;
            }
            at = default;
            return false;
        }

        // ---------------------------------------------------------------- local body

        void Update()
        {
            if (_s == null || _model == null) return;
            // The host thinks ten times a second while hunting and once a second otherwise.
            if (Host && Time.time > _nextHostTick) { _nextHostTick = Time.time + (_state == 1 ? 0.1f : 1f); HostTick(); }

            float want = _state == 1 ? 1f : 0f;
            // Fading in takes 1.25 s at 0.8 per second, and fading out 0.4 s at 2.5.
            _vis = Mathf.MoveTowards(_vis, want, Time.deltaTime * (want > 0 ? 0.8f : 2.5f));

            var t = _state == 1 ? Target() : null;
            // The body is hidden only after the fade-out finishes, and each hidden frame keeps
            // easing the fear back to zero.
            if (_vis <= 0.001f && _state == 0)
            {
                if (_model.gameObject.activeSelf) _model.gameObject.SetActive(false);
                if (_drone != null && _drone.isPlaying) _drone.Stop();
                Fear(0f);
                return;
            }

            // At _vis 0 the body is 0.51 tall and 0.85 wide, so it grows up out of the ground as
            // it fades in.
            _model.localScale = new Vector3(1f, Mathf.Lerp(0.6f, 1f, _vis), 1f) * Mathf.Lerp(0.85f, 1f, _vis);

            // 99 keeps the arms lowered and the fear at zero when no target is known.
            float dist = 99f;
            if (t != null)
            {
                var to = t.Center - (_pos + Vector3.up * 1.1f);
                dist = to.magnitude;
                float speed = Watched(t) ? SlowSpeed : FastSpeed;
                // Close in, it slows by 20%: unwatched within 4 units it moves at 5.2 × 0.8 =
                // 4.16.
                if (dist < 4f) speed *= 0.8f;
                // During a fade-out the body keeps tracking the target but no longer advances.
                if (_state == 1) _pos += Vector3.ClampMagnitude(to, speed * Time.deltaTime);
                // terrain
                if (Physics.Raycast(_pos + Vector3.up * 1.6f, Vector3.down, out var h, 3.2f,
                        HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore))
                    _pos.y = Mathf.Max(_pos.y, h.point.y + 0.05f);
                // Non-host clients pull toward the host's reported position to correct drift.
                if (!Host) _pos = Vector3.Lerp(_pos, _hostPos, Time.deltaTime * 2f);

                var flat = to; flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f)
                    _model.rotation = Quaternion.Slerp(_model.rotation, Quaternion.LookRotation(-flat.normalized, Vector3.up) * Quaternion.Euler(-6f, 0f, 0f), Time.deltaTime * 3f);

                t.data.myersDistance = dist;

                // Only the target's own client can trigger the catch, and only once per hunt.
                if (t.IsLocal && _state == 1 && dist < Reach && !_caughtMe)
                {
                    _caughtMe = true;
                    StartCoroutine(Sleep(t));
                    Send(2, _target, _pos, Now); // the determination is the host's; the aftermath is local
                }
            }

            float bob = Time.time;
            // Bobs between 0.01 and 0.07 above _pos.
            _model.position = _pos + Vector3.up * (0.04f + 0.03f * Mathf.Sin(bob * 1.7f));

            // The arms rise within 7 units, reaching full height in about 0.7 s.
            _reach = Mathf.MoveTowards(_reach, dist < 7f ? 1f : 0f, Time.deltaTime * 1.4f);
            float wob = Mathf.Sin(bob * 2.3f) * 4f;
            if (_armR != null) _armR.localRotation = Quaternion.Euler(_reach * 82f + wob, 0f, -4f - _reach * 6f);
            if (_armL != null) _armL.localRotation = Quaternion.Euler(_reach * 78f - wob, 0f, 4f + _reach * 6f);

            // dim face light, a little brighter as night falls
            if (_light != null) _light.intensity = _vis * Mathf.Lerp(0.4f, 1.1f, Mathf.Clamp01((YozakuraNight.Night - 0.2f) / 0.5f));
            if (_mist != null) { var e = _mist.emission; e.rateOverTime = 26f * _vis; }
            if (_drone != null) _drone.volume = _vis * 0.55f * Mathf.Clamp01(Plugin.AmbientVolume.Value) * GameSounds.Mod;

            // InverseLerp(26, 3, dist) maps 26 units to 0, 3 to 1 and 14.5 to 0.5, scaled by the
            // fade.
            Fear(t != null && t.IsLocal ? Mathf.InverseLerp(26f, 3f, dist) * _vis : 0f);
        }

        /// <summary>
        /// Counts as watched when the ghost's head point lies within 40° of the look direction and
        /// no terrain blocks the line from the player's head.
        /// </summary>
        bool Watched(Character t)
        {
            var to = (_pos + Vector3.up * 1.4f) - t.Head;
            if (Vector3.Angle(t.data.lookDirection, to) > 40f) return false;
            var hit = HelperFunctions.LineCheck(t.Head, _pos + Vector3.up * 1.4f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            return hit.transform == null;
        }

        /// Passes out at once; after 7 s the drowsiness is trimmed so the total is back to 0.9.
        IEnumerator Sleep(Character t)
        {
            var my = t.refs.afflictions;
            float keep = my.statusSum;
            // Adds enough drowsiness to lift the total to 1.04, but never less than 0.35. A sum of
            // 0.2 gets 0.84, and a sum of 0.9 gets 0.35.
            my.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, Mathf.Max(0.35f, 1.04f - keep), false, true, true, false, false);
            t.PassOutInstantly();
            Plugin.Log.LogInfo($"nopperabo: {t.characterName} falls asleep (drowsy {my.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy):F2}, sum {my.statusSum:F2})");

            yield return new WaitForSeconds(7f);
            // If the character is gone or dead after the wait, its statuses are left untouched.
            if (t == null || t.data.dead) yield break;
            float over = my.statusSum - 0.9f;
            // Removes only the excess above 0.9, capped at the current drowsiness, so other
            // statuses stay as they are.
            if (over > 0f) my.SubtractStatus(CharacterAfflictions.STATUSTYPE.Drowsy, Mathf.Min(over, my.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy)), false, false);
        }

        // ------------------------------------------------------------------ fear

        void Fear(float k)
        {
            // Eases toward k at 0.7 per second, so a full rise takes about 1.4 s.
            _fear = Mathf.MoveTowards(_fear, k, Time.deltaTime * 0.7f);
            // The volume is built only once fear first rises and a main camera exists.
            if (!_volReady)
            {
                if (_fear <= 0.001f) return;
                var cam = Camera.main;
                if (cam == null) return;
                MakeVolume(cam);
            }
            if (_vol != null) _vol.weight = _fear; // own volume only
        }

        void MakeVolume(Camera cam)
        {
            // Set first, so the build happens once even if the camera has no URP data.
            _volReady = true;
            // match the camera's volume layers
            int mask = -1;
            var u = cam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            if (u != null) mask = (int)u.volumeLayerMask;

            int layer = 0;
            // Picks the lowest layer the camera's volume mask renders, or layer 0 when the mask is
            // -1 or there is no URP data.
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { layer = i; break; }

            var go = new GameObject("noppera_fear") { layer = layer };
            go.transform.SetParent(transform, false);
            _vol = go.AddComponent<Volume>();
            _vol.isGlobal = true;
            // The high priority lets these overrides win over other global volumes while the
            // weight is up.
            _vol.priority = 60f;
            _vol.weight = 0f;

            var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();

            var cc = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
            cc.saturation.Override(-70f);
            cc.postExposure.Override(-0.6f);
            cc.colorFilter.Override(new Color(0.78f, 0.84f, 1f));

            var vg = profile.Add<UnityEngine.Rendering.Universal.Vignette>(true);
            vg.intensity.Override(0.55f);
            vg.smoothness.Override(0.6f);
            vg.color.Override(new Color(0.02f, 0.02f, 0.06f));

            var fg = profile.Add<UnityEngine.Rendering.Universal.FilmGrain>(true);
            fg.type.Override(UnityEngine.Rendering.Universal.FilmGrainLookup.Large01);
            fg.intensity.Override(0.6f);

            _vol.profile = profile;
        }

        // ---------------------------------------------------------------- dev

        public static bool DevHunt(Character c)
        {
            // A debug entry that skips the segment, isolation and timing checks; it fails only
            // when no instance exists, the character is null or no spawn point is found.
            if (_inst == null || c == null || !_inst.SpawnBehind(c, out var at)) return false;
            Send(1, Actor(c), at, Now);
            _inst._nextHunt = Time.time + 9999f;
            return true;
        }
    }
}
