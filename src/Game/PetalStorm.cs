/*
 * Runs a timed storm in two phases: a six-second warning, then a blowing phase of the sent length.
 * Init registers one shared network handler that forwards each storm message to the newest
 * instance's Begin. On the host, or offline, Update schedules storms and sends a yaw and a
 * duration to all, and Trigger sends one on demand. Begin sets the wind direction and the end
 * times that every other check reads. Each frame Update fades the petal and haze emitters, the
 * wind audio and the global shader wind, and wears down an unsheltered local character, while
 * FixedUpdate pushes that character along the wind.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The petal storm: the host schedules storms and sends them to everyone; each client drives the particles, the wind sound and the global wind, and pushes and wears down an unsheltered local character.
    /// </summary>
    public sealed class PetalStorm : MonoBehaviour
    {
        /// <summary>
        /// The instance that last ran Init; the static network handler and Trigger act through it.
        /// </summary>
        public static PetalStorm Current { get { return _current; } }
        /// <summary>
        /// Smoothed wind level that Update also writes to the global shader float.
        /// </summary>
        public float Wind { get { return _globalWind; } }
        /// <summary>
        /// Result of the last shelter check. The check runs only while the storm blows, at most
        /// every 0.3 seconds, so between storms this keeps its last value.
        /// </summary>
        public bool IsSheltered { get { return _sheltered; } }
        public bool ShelteredNow { get { return _sheltered; } }
        /// <summary>True while the storm blows, after its warning.</summary>
        public bool Blowing { get { return Time.time >= _warnUntil && Time.time < _until; } }
        /// <summary>
        /// True during the warning that Begin opens before the storm blows. Both end times start at
        /// zero, so before the first storm this and Blowing are false.
        /// </summary>
        public bool Coming { get { return Time.time < _warnUntil; } }

        /// <summary>
        /// Cached ID of the global shader float that Update writes.
        /// </summary>
        private static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");
        /// <summary>
        /// When set, the host schedules no new storms. A storm already sent still runs, and Trigger
        /// ignores this flag.
        /// </summary>
        public static bool Suspended;
        /// <summary>0..1 severity: scales how often and how long storms come and how hard they hit.</summary>
        public static float Hardness = 0.5f;
        /// <summary>
        /// Static so the network handler is registered only once, even when Init runs on later
        /// instances.
        /// </summary>
        private static bool _hooked;
        private static PetalStorm _current;
        private SanctuaryState _s;
        /// <summary>
        /// Earliest time at which the host may send the next storm.
        /// </summary>
        private float _next;
        /// <summary>
        /// End of the warning and end of the storm, in Time.time seconds. Begin sets both.
        /// </summary>
        private float _warnUntil;
        private float _until;
        /// <summary>
        /// Unit wind direction set by Begin. Emitter placement, the push force and the shelter rays
        /// all use it.
        /// </summary>
        private Vector3 _dir;
        private ParticleSystem _ps;
        private ParticleSystem _haze;
        private PetalFace _face;
        private float _globalWind;
        private AudioSource _audio;
        /// <summary>
        /// Time after which the shelter raycasts may run again.
        /// </summary>
        private float _shelterCheck;
        private bool _sheltered;
        /// <summary>
        /// Grotto state of the camera on the previous frame, so particles are cleared only once, on
        /// entering.
        /// </summary>
        private bool _wasCave;

        /// <summary>
        /// Update does nothing until this has run, because it returns while _s is null. The first
        /// scheduled storm can come 30 to 55 seconds after this call.
        /// </summary>
        public void Init(SanctuaryState s)
        {
            _s = s;
            _current = this;
            if (!_hooked)
            {
                _hooked = true;
                // The payload is the message kind byte, then yaw in degrees and duration in
                // seconds. Both are unboxed as float, so every sender must send floats.
                Net.On(Net.Msg.Storm, delegate (object[] d, int sender)
                { if (_current != null) { _current.Begin((float)d[1], (float)d[2]); } });
            }
            _next = Time.time + UnityEngine.Random.Range(30f, 55f);
            BuildParticles();
        }

        /// <summary>
        /// Sends a storm with a random yaw to all clients, bypassing Suspended and the schedule.
        /// Does nothing until an instance has run Init.
        /// </summary>
        public static void Trigger(float seconds = 30f)
        {
            if (_current != null)
            {
                Net.ToAll(new object[] { (byte)Net.Msg.Storm, UnityEngine.Random.Range(0f, 360f), seconds });
            }
        }

        /// <summary>True when we stand in our own segment and it runs its own weather.</summary>
        public static bool OnOurSegment()
        {
            return SanctuaryRuntime.InSlot && SanctuaryRuntime.OwnWeather;
        }

        private void Update()
        {
            if (_s == null)
            {
                return;
            }
            // Only the host, or an offline game, schedules a storm, and only after both the
            // scheduled time and the previous storm have passed.
            if ((!SessionRules.Online || Photon.Pun.PhotonNetwork.IsMasterClient) && !Suspended
                && Time.time > _next && Time.time > _until && OnOurSegment())
            {
                // At Hardness 0.5 the recovery multiplier is 1.025 and the duration multiplier is
                // 1.0. A 20-second storm with a 50-second draw therefore sets _next to now + 6 +
                // 20 + 51.25 = now + 77.25.
                float recover = UnityEngine.Random.Range(35f, 75f) * Mathf.Lerp(1.3f, 0.75f, Hardness);
                float duration = UnityEngine.Random.Range(14f, 24f) * Mathf.Lerp(0.85f, 1.15f, Hardness);
                // The 6 seconds match the warning that Begin puts before the duration.
                _next = Time.time + 6f + duration + recover;
                Net.ToAll(new object[] { (byte)Net.Msg.Storm, UnityEngine.Random.Range(0f, 360f), duration });
            }
            Camera cam = Camera.main;
            // True through both the warning and the blowing phase, but only on our own segment.
            bool blow = Time.time < _until && OnOurSegment();
            bool inCave = GrottoBuilder.CameraInside();
            // Entering a grotto wipes existing petals and haze once, so none linger inside.
            if (inCave && !_wasCave)
            {
                if (_ps != null) { _ps.Clear(true); }
                if (_haze != null) { _haze.Clear(true); }
            }
            _wasCave = inCave;
            if (_ps != null)
            {
                ParticleSystem.EmissionModule em = _ps.emission;
                if (blow && cam != null && !inCave)
                {
                    // The emitter box sits 16 units upwind of the camera and faces along the wind,
                    // so petals stream past the viewer.
                    _ps.transform.position = cam.transform.position - _dir * 16f + Vector3.up * 2f;
                    _ps.transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);
                    // During the warning the ramp rises from 0 to 0.25 over six seconds. While
                    // blowing it stays 1 until the last four seconds, then falls to 0. Two seconds
                    // before the end it is 0.5, so on High the rate is 5000 × 0.9 × 0.5 = 2250 per
                    // second.
                    float ramp = Coming ? Mathf.InverseLerp(_warnUntil - 6f, _warnUntil, Time.time) * 0.25f
                                        : Mathf.Clamp01((_until - Time.time) / 4f);
                    em.rateOverTime = Max() * 0.9f * ramp;
                    if (_haze != null)
                    {
                        _haze.transform.position = cam.transform.position - _dir * 30f + Vector3.up * 2f;
                        _haze.transform.rotation = _ps.transform.rotation;
                        ParticleSystem.EmissionModule hem = _haze.emission;
                        hem.rateOverTime = 26f * ramp;
                    }
                }
                else
                {
                    em.rateOverTime = 0f;
                    if (_haze != null) { ParticleSystem.EmissionModule hem = _haze.emission; hem.rateOverTime = 0f; }
                }
            }
            if (_audio != null)
            {
                // Same shape as the emission ramp, but it peaks at 0.6 in the warning. Inside a
                // grotto the target is quartered. The volume then moves toward target × volume
                // settings at no more than 0.5 per second.
                float target = !blow ? 0f
                    : (Coming ? Mathf.InverseLerp(_warnUntil - 6f, _warnUntil, Time.time) * 0.6f
                              : Mathf.Clamp01((_until - Time.time) / 4f));
                if (inCave) { target *= 0.25f; }
                _audio.volume = Mathf.MoveTowards(_audio.volume, target * Plugin.AmbientVolume.Value * Plugin.WindVolume.Value * GameSounds.Mod, Time.deltaTime * 0.5f);
                // Starts or stops the loop around a small threshold, so a silent source is not
                // left playing.
                if (_audio.volume > 0.001f && !_audio.isPlaying) { _audio.Play(); }
                else if (_audio.volume <= 0.001f && _audio.isPlaying) { _audio.Stop(); }
            }
            // Full wind while blowing. During the warning the wind is at least 0.3, otherwise the
            // breeze level, and it is zero off our segment.
            float want = blow && Blowing ? 1f : (OnOurSegment() ? Mathf.Max(Breeze.Level, blow ? 0.3f : 0f) : 0f);
            // Shader writes stop once the value has settled at zero. The value moves 0.4 per
            // second, so 0 to 1 takes 2.5 seconds.
            if (Mathf.Abs(want - _globalWind) > 0.001f || want > 0f)
            {
                _globalWind = Mathf.MoveTowards(_globalWind, want, Time.deltaTime * 0.4f);
                Shader.SetGlobalFloat(GlobalWind, _globalWind);
            }
            // Effects on the character apply only in the blowing phase, not during the warning.
            if (!blow || !Blowing)
            {
                return;
            }
            Character c = Character.localCharacter;
            if (c == null || c.data.dead)
            {
                return;
            }
            // Shelter raycasts are throttled to every 0.3 seconds; FixedUpdate reads the cached
            // result.
            if (Time.time > _shelterCheck)
            {
                _shelterCheck = Time.time + 0.3f;
                _sheltered = Sheltered(c);
            }
            // An umbrella stops the face hits and the drowsiness here. The push in FixedUpdate
            // checks shelter only.
            if (_sheltered || ShrineItems.UmbrellaUp)
            {
                return;
            }
            if (_face == null)
            {
                _face = GetComponent<PetalFace>();
            }
            if (_face != null)
            {
                _face.Hit(Mathf.Lerp(0.030f, 0.055f, Hardness));
            }
            // Drowsiness accrues per second, for example 0.012 per second at Hardness 0.5.
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, Mathf.Lerp(0.008f, 0.016f, Hardness) * Time.deltaTime, false, true, true);
            if (c.data.isClimbing)
            {
                // Climbing in the storm drains stamina at 0.05 per second.
                c.UseStamina(0.05f * Time.deltaTime);
            }
        }

        private void FixedUpdate()
        {
            // Pushes only in the blowing phase, on our segment, when the last shelter check found
            // no cover.
            if (!Blowing || !OnOurSegment() || _sheltered)
            {
                return;
            }
            Character c = Character.localCharacter;
            if (c == null || c.data.dead || c.data.currentClimbHandle != null)
            {
                return;     // holding a rock or a rope, the wind cannot pull you off
            }
            // The force ramps in over the first three seconds after the warning ends.
            float ramp = Mathf.Clamp01((Time.time - _warnUntil) / 3f);
            // A gust factor of about 0.7 to 1.3 that varies smoothly with time through Perlin
            // noise.
            float gust = 0.7f + 0.6f * Mathf.PerlinNoise(Time.time * 0.6f, 3.7f);
            float resin = SakuraResin.WindFactor;
            // Base force is 8 when climbing, 12 on the ground and 16 in the air. At Hardness 0.5
            // the multiplier is 1.05, so a grounded character with gust 1, full ramp and resin
            // factor 1 gets 12.6.
            float force = (c.data.isClimbing ? 8f : c.data.isGrounded ? 12f : 16f) * Mathf.Lerp(0.85f, 1.25f, Hardness) * gust * ramp * resin;
            if (c.data.isClimbing)
            {
                // Raises slipperiness to at least the storm's value and never lowers a higher one.
                c.data.slippy = Mathf.Max(c.data.slippy, 0.45f * ramp * gust * resin);
            }
            c.AddForceAtPosition(_dir * force, c.Center, 2f);
        }

        /// <summary>
        /// Being inside a grotto counts as shelter. Otherwise six rays go upwind up to 12 units
        /// against terrain, from three points across the wind at two heights. Any hit counts as
        /// cover.
        /// </summary>
        private bool Sheltered(Character c)
        {
            if (GrottoBuilder.Inside(c.Center))
            {
                return true;
            }
            Vector3 windDir = -_dir;
            Vector3 across = Vector3.Cross(Vector3.up, _dir).normalized;
            // Offsets of 0.4 units to either side of the character's centre, across the wind.
            Vector3[] fans = { Vector3.zero, across * 0.4f, -across * 0.4f };
            float[] heights = { 0.2f, 0.9f };
            foreach (Vector3 f in fans)
            {
                foreach (float h in heights)
                {
                    if (Physics.Raycast(c.Center + Vector3.up * h + f, windDir, out RaycastHit _, 12f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on each client through the network handler. A new storm overwrites any storm in
        /// progress.
        /// </summary>
        private void Begin(float yaw, float seconds)
        {
            Vector3 flat = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // A slight downward tilt, so the wind also presses a little toward the ground.
            _dir = (flat + Vector3.down * 0.08f).normalized;
            _warnUntil = Time.time + 6f;
            _until = _warnUntil + seconds;
            if (_ps != null)
            {
                // Resets the petal velocities to the values BuildParticles set, then makes sure
                // the system plays.
                ParticleSystem.VelocityOverLifetimeModule vel = _ps.velocityOverLifetime;
                vel.x = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
                vel.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.2f);
                vel.z = new ParticleSystem.MinMaxCurve(13f, 19f);
                _ps.Play();
            }
        }

        /// <summary>
        /// Petal cap for each quality; the default covers any setting above High. maxParticles is
        /// fixed at build time, while the emission rate reads this every frame.
        /// </summary>
        private static int Max()
        {
            switch (Plugin.Graphics.Value)
            {
                case Plugin.Quality.Low: return 1500;
                case Plugin.Quality.Medium: return 3000;
                case Plugin.Quality.High: return 5000;
                default: return 7000;
            }
        }

        private void BuildParticles()
        {
            Texture2D tex = Embedded.Texture("petal", false, TextureWrapMode.Clamp);
            Material mat = WaterBuilder.SpriteMaterial("Sakura_storm_petals", tex);
            // Without the petal material nothing is built: no petals, haze or audio. Update skips
            // every part that is null.
            if (mat == null)
            {
                return;
            }
            GameObject g = new GameObject("petal_storm");
            g.transform.SetParent(transform, false);
            _ps = g.AddComponent<ParticleSystem>();
            // Stops and clears first, so the system starts empty while it is configured. Emission
            // stays zero until Update raises it.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _ps.main;
            main.loop = true;
            main.maxParticles = Max();
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 3.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.90f, 1f), new Color(1f, 0.68f, 0.82f, 1f));
            // Petals simulate in world space, so they stay put as the emitter follows the camera.
            // Their velocity is in local space, so +z runs along the wind the emitter faces.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = _ps.emission;
            em.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(40f, 14f, 6f);
            ParticleSystem.VelocityOverLifetimeModule vel = _ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            vel.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.2f);
            vel.z = new ParticleSystem.MinMaxCurve(13f, 19f);
            ParticleSystem.RotationOverLifetimeModule rot = _ps.rotationOverLifetime;
            rot.enabled = true;
            rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rot.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            ParticleSystem.NoiseModule noise = _ps.noise;
            noise.enabled = true;
            noise.strength = 1.2f;
            noise.frequency = 0.4f;
            // Petals hit world geometry, keep 10% of their speed and lose half their remaining
            // life on impact.
            ParticleSystem.CollisionModule col = _ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Low;
            col.dampen = new ParticleSystem.MinMaxCurve(0.9f);
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.5f);
            ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = PetalFall.PetalMesh();
            r.alignment = ParticleSystemRenderSpace.Local;
            r.shadowCastingMode = ShadowCastingMode.Off;
            _ps.Play();
            Material hazeMat = WaterBuilder.SprayMaterial();
            // The haze is optional; Update checks it for null each frame.
            if (hazeMat != null)
            {
                GameObject h = new GameObject("petal_storm_haze");
                h.transform.SetParent(transform, false);
                _haze = h.AddComponent<ParticleSystem>();
                _haze.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule hm = _haze.main;
                hm.loop = true;
                hm.maxParticles = 160;
                hm.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
                hm.startSpeed = 0f;
                hm.startSize = new ParticleSystem.MinMaxCurve(9f, 16f);
                hm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                hm.startColor = new Color(1f, 0.92f, 0.95f, 0.30f);
                hm.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.EmissionModule he = _haze.emission;
                he.rateOverTime = 0f;
                ParticleSystem.ShapeModule hs = _haze.shape;
                hs.shapeType = ParticleSystemShapeType.Box;
                hs.scale = new Vector3(50f, 10f, 6f);
                ParticleSystem.VelocityOverLifetimeModule hv = _haze.velocityOverLifetime;
                hv.enabled = true;
                hv.space = ParticleSystemSimulationSpace.Local;
                hv.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                hv.y = new ParticleSystem.MinMaxCurve(0f, 0f);
                hv.z = new ParticleSystem.MinMaxCurve(11f, 15f);
                ParticleSystem.ColorOverLifetimeModule hc = _haze.colorOverLifetime;
                hc.enabled = true;
                Gradient hg = new Gradient();
                // Each puff fades in over the first quarter of its life and fades out over the
                // last 30%.
                hg.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
                hc.color = hg;
                Renderer hr = h.GetComponent<ParticleSystemRenderer>();
                hr.sharedMaterial = hazeMat;
                hr.shadowCastingMode = ShadowCastingMode.Off;
                _haze.Play();
            }
            _audio = gameObject.AddComponent<AudioSource>();
            AudioClip stock = GameSounds.Clip("Au_Ambience_WindRough");   // the game's own storm wind
            // When the game's own clip is missing, the fallback wind clip plays at a higher pitch.
            _audio.clip = stock != null ? stock : SanctuaryAudio.Wind;
            _audio.loop = true;
            _audio.spatialBlend = 0f;
            _audio.volume = 0f;
            _audio.pitch = stock != null ? 1f : 1.25f;
            GameSounds.Route(_audio, true);
        }
    }
}
