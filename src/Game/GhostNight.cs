/*
 * Places a pool of night ghosts beside the mountain route and runs their shared state. Init picks
 * homes with a random generator seeded from the layout seed and builds one Ghost per home, keyed
 * by id in the static All map. On the host, Update polls HostCheck on every ghost four times a
 * second, and HostCheck turns what it sees into Send calls. The handler that Hook registers routes
 * each received message to Ghost.Apply. Apply sets the chase and hide timestamps, and each Ghost's
 * own Update derives visibility, wisp choice, motion and bites from them and from Now.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    // Night ghosts. They drift in loops around homes set beside the mountain
    // route. A player who comes close wakes one, and it chases and chills that
    // player. It is driven off by a lit lantern or a played plush horn. It also
    // leaves when its target reaches the temple cats, or when it is shooed away.
    //
    // The host decides over a fixed pool (8 + 2 per extra player, up to sixteen)
    // and broadcasts each state change. Idle motion is computed from network
    // time, so every client sees the same thing.
    public sealed class GhostNight : MonoBehaviour
    {
        /// <summary>
        /// Upper bound both for the ghosts Init places and for the Active pool.
        /// </summary>
        private const int Count = 16;
        /// <summary>
        /// Active pool size with zero or one human player.
        /// </summary>
        private const int Base = 8;
        // After this many touches the ghost stops biting.
        private const int Hits = 4;
        /// <summary>
        /// Distance from a player's Center to the ghost's simulated position within which HostCheck
        /// starts a chase.
        /// </summary>
        private const float WakeRange = 5.5f;
        /// <summary>
        /// Units per second the ghost closes on its target while chasing.
        /// </summary>
        private const float ChaseSpeed = 3.7f;
        /// <summary>
        /// Cross holds only for this many seconds after the chase start. The same value is also
        /// added to the host's wake cooldown.
        /// </summary>
        private const float ChaseTime = 12f;
        private const float HideTime = 40f;
        /// <summary>
        /// Added after a chase or a hide before the ghost may wake again. For example, a dismissal
        /// at t=100 gives _calmAgain = 100 + 40 + 22 = 162.
        /// </summary>
        private const float Cooldown = 22f;
        /// <summary>
        /// Drowsiness added once per touch, on top of the steady Creep.
        /// </summary>
        private const float Chill = 0.10f;
        // Stamina each touch drains.
        private const float StaminaBite = 0.25f;
        // Drowsiness per second while the ghost is close.
        private const float Creep = 0.025f;
        /// <summary>
        /// Guards Hook so the network handler is registered once per process, even when Init runs
        /// again.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Static and created only when null, so every ghost of every Init shares the same two
        /// materials.
        /// </summary>
        private static Material _matCalm;
        private static Material _matAngry;
        /// <summary>
        /// Set by Init. Update returns at once until it is set.
        /// </summary>
        private SanctuaryState _s;
        /// <summary>
        /// Game time of the host's next HostCheck pass.
        /// </summary>
        private float _nextCheck;

        /// <summary>
        /// Maps a ghost id (0 to n-1, in placement order) to its Ghost. The message handler, the
        /// host loop and Init's spacing check all read it.
        /// </summary>
        private static readonly Dictionary<int, Ghost> All = new Dictionary<int, Ghost>();

        /// <summary>
        /// Inside a Photon room this is the room's shared clock, so timestamps carried in messages
        /// compare across clients. Offline it falls back to local time.
        /// </summary>
        private static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        /// <summary>
        /// Offline this client decides everything. Online only the master client does.
        /// </summary>
        private static bool Host => !SessionRules.Online || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// One wisp at one home. Its state lives in the network timestamps _crossAt and _goneAt,
        /// where -1 means unset.
        /// </summary>
        public sealed class Ghost : MonoBehaviour, IInteractible
        {
            /// <summary>
            /// IdleAt passes Home through _s.Frame.ToWorld, so it is in the same space as the route
            /// points it was derived from.
            /// </summary>
            public Vector3 Home;
            private int _id;
            private SanctuaryState _s;
            /// <summary>
            /// Network time the current chase began, or -1 when calm.
            /// </summary>
            private double _crossAt = -1;
            /// <summary>
            /// Network time of the last dismissal, or -1. It stays set after the hide ends, and
            /// Gone then simply turns false.
            /// </summary>
            private double _goneAt = -1;
            /// <summary>
            /// Actor number of the chased player. Owner-less characters count as 0, matching how
            /// Target and HostCheck compute it.
            /// </summary>
            private int _target = -1;
            private GameObject _calm;
            private GameObject _angry;
            private AudioSource _audio;
            private ParticleSystem _puff;
            /// <summary>
            /// Network time before which HostCheck will not wake this ghost. Both Apply (on
            /// dismissal) and the host's wake branch set it.
            /// </summary>
            private double _calmAgain;
            /// <summary>
            /// Touches landed in the current chase. It is reset to 0 each time a chase starts.
            /// </summary>
            private int _hits;
            /// <summary>
            /// Simulated position, advanced independently on each client and never sent. The
            /// transform adds a small bob on top.
            /// </summary>
            private Vector3 _pos;
            /// <summary>
            /// Lets the first Update place the ghost directly on its idle path.
            /// </summary>
            private bool _posSet;
            /// <summary>
            /// Local game time before which no further touch can land.
            /// </summary>
            private float _nextHit;
            private float _nextHum;
            // A camera-facing additive glow behind the wisp, plus a dim point light.
            private GameObject _halo;
            private Material _haloMat;
            private Light _light;
            /// <summary>
            /// Fade level from 0 to 1. The initial -1 makes the first Update jump straight to the
            /// target fade instead of easing.
            /// </summary>
            private float _vis = -1;
            /// <summary>
            /// Built once on the first HaloMaterial call and reused by every ghost.
            /// </summary>
            private static Texture2D _haloTex;
            /// <summary>
            /// Animate blends between these two colours by _anger for both the halo and the light.
            /// </summary>
            private static readonly Color CalmGlow = new Color(0.72f, 0.84f, 1f);
            private static readonly Color CrossGlow = new Color(1f, 0.45f, 0.5f);
            // Anger eases in and out rather than snapping.
            private float _anger;

            /// <summary>
            /// Must run before the ghost does anything, because Update does nothing while _s is
            /// null. The audio source is fully 3D and fades linearly to silence at 25 units.
            /// </summary>
            public void Setup(int id, SanctuaryState s, Vector3 home, GameObject calm, GameObject angry)
            {
                _id = id;
                _s = s;
                Home = home;
                _calm = calm;
                _angry = angry;
                _audio = base.gameObject.AddComponent<AudioSource>();
                _audio.spatialBlend = 1f;
                _audio.maxDistance = 25f;
                _audio.rolloffMode = AudioRolloffMode.Linear;
                GameSounds.Route(_audio, false);
                // Staggers the first hum by id. Ghost 0 hums at 3 s and ghost 4 at 3 + 6.8 = 9.8
                // s.
                _nextHum = Time.time + 3f + id * 1.7f;

                // Dismissal poof, emitted when the ghost is driven off.
                GameObject pg = new GameObject("puff");
                pg.transform.SetParent(base.transform, false);
                _puff = pg.AddComponent<ParticleSystem>();
                // Stopped and cleared, and given zero emission rate below, so particles appear
                // only from the Emit(26) burst in Apply.
                _puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _puff.main;
                main.loop = false;
                main.playOnAwake = false;
                main.startLifetime = 0.9f;
                main.startSpeed = 1.6f;
                main.startSize = 0.45f;
                main.startColor = new Color(1f, 1f, 1f, 0.7f);
                // World space keeps the puff where it was emitted while the ghost moves on.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emis = _puff.emission;
                emis.rateOverTime = 0f;
                var shape = _puff.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.3f;
                var cl = _puff.colorOverLifetime;
                cl.enabled = true;
                Gradient grad = new Gradient();
                // White throughout, with alpha fading from 0.7 to nothing over each particle's 0.9
                // s life.
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
                cl.color = grad;
                var pr = pg.GetComponent<ParticleSystemRenderer>();
                Material spray = WaterBuilder.SprayMaterial();
                // When the spray material is unavailable, the renderer keeps its default material.
                if (spray != null) pr.sharedMaterial = spray;

                // The halo: a quad with a soft radial glow, additive, facing the camera.
                _halo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad keeps no collider. The ghost's only collider is the trigger sphere Init
                // adds.
                Destroy(_halo.GetComponent<Collider>());
                _halo.name = "halo";
                _halo.transform.SetParent(base.transform, false);
                _halo.transform.localPosition = new Vector3(0f, 0.34f, 0f);
                _halo.transform.localScale = Vector3.one * 1.5f;
                _haloMat = HaloMaterial();
                var hr = _halo.GetComponent<MeshRenderer>();
                hr.sharedMaterial = _haloMat;
                hr.shadowCastingMode = ShadowCastingMode.Off;

                // A dim point light tinted with the glow colour.
                GameObject lg = new GameObject("glow");
                lg.transform.SetParent(base.transform, false);
                lg.transform.localPosition = new Vector3(0f, 0.3f, 0f);
                _light = lg.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.range = 4.5f;
                // Starts dark. Animate sets the intensity every frame.
                _light.intensity = 0f;
                _light.shadows = LightShadows.None;
                _light.color = CalmGlow;
            }

            /// <summary>
            /// Builds the radial texture only once, but creates a new Material on every call, so
            /// each ghost can tint its own halo through _BaseColor. Returns null when the URP Unlit
            /// shader is missing, and Animate skips a null material.
            /// </summary>
            private static Material HaloMaterial()
            {
                if (_haloTex == null)
                {
                    Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.name = "Sakura_ghost_halo";
                    _haloTex = tex;
                    Color32[] px = new Color32[64 * 64];
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 64; x++)
                        {
                            // Maps each pixel centre onto -1..1. For example, x=0 gives 0.5/64*2-1
                            // ≈ -0.984.
                            float dx = (x + 0.5f) / 64f * 2f - 1f;
                            float dy = (y + 0.5f) / 64f * 2f - 1f;
                            float d = Mathf.Sqrt(dx * dx + dy * dy);
                            // Alpha is (1-d)^3. The centre is near 255, d=0.5 gives 0.125 or about
                            // alpha 31, and corners beyond d=1 are fully transparent.
                            float a = Mathf.Clamp01(1f - d);
                            a = a * a * a; // soft falloff
                            px[y * 64 + x] = new Color32(255, 255, 255, (byte)(255 * a));
                        }
                    _haloTex.SetPixels32(px);
                    _haloTex.Apply();
                }
                var shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
                Material m = new Material(shader);
                m.name = "Sakura_ghost_halo";
                m.SetTexture("_BaseMap", _haloTex);
                // Alpha starts at 0, so the halo is invisible until Animate raises it.
                m.SetColor("_BaseColor", new Color(CalmGlow.r, CalmGlow.g, CalmGlow.b, 0f));
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 2f); // additive: only light
                m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", (float)BlendMode.One);
                m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // The ghost materials use queue 3000, so the halo draws over the wisp.
                m.renderQueue = 3001; // after the wisp
                return m;
            }

            // The wisp's motion: a slow sway and float from the ghost's own
            // clock, with a restless shudder creeping in with anger.
            private void Animate(bool show)
            {
                // Offset by id so ghosts do not sway in step. This uses local Time.time, not Now,
                // so the sway is not matched across clients.
                float t = Time.time + _id * 1.37f;
                // Anger moves toward 1 while chasing at 3 per second, reaching full in about a
                // third of a second.
                _anger = Mathf.MoveTowards(_anger, Cross ? 1f : 0f, Time.deltaTime * 3f);
                // Shimmer frequency rises from 2.1 rad/s when calm to 4.6 when fully angry.
                float shimmer = Mathf.Sin(t * (2.1f + 2.5f * _anger));
                // X and z shrink by half as much as y grows. For example, shimmer 1 when calm
                // gives (0.975, 1.05, 0.975). Anger adds up to an 8% pulse.
                Vector3 wispScale = new Vector3(1f - 0.025f * shimmer, 1f + 0.05f * shimmer,
                    1f - 0.025f * shimmer) * (1f + 0.08f * _anger * Mathf.Abs(Mathf.Sin(t * 9f)));
                // Anger trades a slow 7-degree roll for a fast 4-degree jitter, and the forward
                // lean grows to 16 degrees.
                float tiltZ = Mathf.Sin(t * 1.3f) * 7f * (1f - _anger) + Mathf.Sin(t * 41f) * 4f * _anger;
                float tiltX = Mathf.Sin(t * 0.9f) * 4f + 16f * _anger;
                float turn = Mathf.Sin(t * 0.45f) * 18f * (1f - _anger);
                Quaternion wispRot = Quaternion.Euler(tiltX, turn, tiltZ);
                // Calm wisps sit exactly at the centre. Angry ones jitter by at most 0.018 units.
                Vector3 wispPos = _anger > 0.01f
                    ? new Vector3(Mathf.Sin(t * 53f), Mathf.Sin(t * 47f + 1f), 0f) * 0.018f * _anger
                    : Vector3.zero;
                // Only the active wisp is posed. The inactive one is skipped and posed once it
                // becomes active.
                foreach (GameObject g in new[] { _calm, _angry })
                {
                    if (g == null || !g.activeSelf) continue;
                    g.transform.localScale = wispScale;
                    g.transform.localRotation = wispRot;
                    g.transform.localPosition = wispPos;
                }
                // Halo and light follow the fade and shift toward red with anger.
                Camera cam = Camera.main;
                float dist = cam != null ? Vector3.Distance(cam.transform.position, base.transform.position) : 0f;
                // Scales the fade by a night ramp from 0.35 to 0.6. For example, Night 0.475 with
                // _vis 1 gives vis 0.5.
                float vis = show ? _vis * Mathf.Clamp01((YozakuraNight.Night - 0.35f)
                    / 0.25f) : 0f;
                Color glowBase = Color.Lerp(CalmGlow, CrossGlow, _anger);
                if (_haloMat != null)
                    _haloMat.SetColor("_BaseColor", new Color(glowBase.r, glowBase.g, glowBase.b,
                        vis * (0.32f + 0.08f * shimmer + 0.18f * _anger)));
                if (_halo != null && cam != null)
                {
                    // Unity's quad shows its face along -Z, so pointing +Z away from the camera
                    // turns the face toward it.
                    _halo.SetActive(vis > 0.01f);
                    _halo.transform.rotation = Quaternion.LookRotation(
                        _halo.transform.position - cam.transform.position, Vector3.up);
                }
                if (_light != null)
                {
                    // The light is off once faded out or when the camera is 45 or more units away.
                    _light.enabled = vis > 0.01f && dist < 45f;
                    _light.color = glowBase;
                    _light.intensity = vis * (0.9f + 0.15f * shimmer + 0.6f * _anger);
                }
            }

            /// <summary>
            /// True only within 12 s of the chase start and while no dismissal is recorded.
            /// </summary>
            private bool Cross => _crossAt >= 0 && GhostNight.Now - _crossAt < ChaseTime && _goneAt < 0;
            /// <summary>
            /// Hides the ghost for 40 s after a dismissal.
            /// </summary>
            private bool Gone => _goneAt >= 0 && GhostNight.Now - _goneAt < HideTime;
            /// <summary>
            /// Ids at or above Active stay hidden. For example, two humans give Active 10, so
            /// ghosts 10 to 15 are hidden.
            /// </summary>
            private bool Visible => YozakuraNight.Night > 0.35f && !Gone && _id < Active;

            /// <summary>
            /// Runs on a client when a ghost message arrives. State 0 calms, 1 starts a chase on
            /// actor, 2 dismisses, and any other value is ignored. The timestamp is the sender's
            /// Now, so every client counts the timers from the same moment.
            /// </summary>
            public void Apply(int state, int actor, double at)
            {
                if (state == 0)
                {
                    _crossAt = -1;
                    _target = -1;
                    return;
                }
                if (state == 1)
                {
                    _crossAt = at;
                    _goneAt = -1;
                    _target = actor;
                    _hits = 0;
                    GameSounds.OneShot(_audio, SanctuaryAudio.GhostAngry, 0.56f * Plugin.AmbientVolume.Value);
                    return;
                }
                if (state != 2) return;
                _goneAt = at;
                _crossAt = -1;
                _target = -1;
                // Set on every client, including the host, so after a dismissal the host cannot
                // wake this ghost for 40 + 22 = 62 s.
                _calmAgain = at + HideTime + Cooldown;
                if (_puff != null)
                {
                    // The puff bursts at the ghost's simulated position on this client.
                    _puff.transform.position = _pos + Vector3.up * 0.3f;
                    _puff.Emit(26);
                }
                GameSounds.OneShot(_audio, SanctuaryAudio.GhostPoof, 0.9f * 0.7f * Plugin.AmbientVolume.Value);
            }

            /// <summary>
            /// Host only, about every 0.25 s. A scare is checked first and ends the pass even when
            /// the ghost is calm, so a lantern within range also stops it waking that tick. Then a
            /// running chase is checked for its end. Only after that may the ghost wake.
            /// </summary>
            public void HostCheck()
            {
                if (!Visible) return;
                foreach (Character c in Character.AllCharacters)
                {
                    if (c == null || c.data.dead) continue;
                    Vector3 p = c.Center;
                    float range;
                    if (Scary(c, out range) && Vector3.Distance(p, _pos) < range)
                    {
                        // Only a chasing ghost is dismissed. A calm one near a scare is simply
                        // left asleep.
                        if (Cross) Send(_id, 2, -1);
                        return;
                    }
                }
                if (Cross)
                {
                    Character target = Target();
                    if (target != null && TempleCats.Near(target.Center, TempleCats.GhostShield))
                    {
                        Send(_id, 2, -1); // the target reached the temple cats
                        return;
                    }
                    // Ends the chase at 11.7 s, just before Cross would close on its own at 12 s.
                    // _crossAt is cleared on the host at once so later passes do not resend.
                    if (target == null || target.data.dead || GhostNight.Now - _crossAt > 11.7)
                    {
                        _crossAt = -1;
                        Send(_id, 0, -1);
                    }
                    return;
                }
                // Still cooling down from the last chase or dismissal.
                if (GhostNight.Now < _calmAgain) return;
                foreach (Character c in Character.AllCharacters)
                {
                    if (c == null || c.data.dead || c.photonView == null) continue;
                    // The first living character, in AllCharacters order, within 5.5 units and
                    // outside the temple cats' shield becomes the target.
                    if (Vector3.Distance(c.Center, _pos) > WakeRange) continue;
                    if (TempleCats.Near(c.Center, TempleCats.GhostShield)) continue;
                    Send(_id, 1, c.photonView.Owner != null ? c.photonView.Owner.ActorNumber : 0);
                    // For example, a wake at t=200 blocks the next wake until 234, unless a
                    // dismissal sets a later time.
                    _calmAgain = GhostNight.Now + ChaseTime + Cooldown;
                    return;
                }
            }

            /// <summary>
            /// Maps the stored actor number back to a character by linear search. Returns null once
            /// that player is gone.
            /// </summary>
            private Character Target()
            {
                foreach (Character c in Character.AllCharacters)
                    if (c != null && c.photonView != null
                        && (c.photonView.Owner != null ? c.photonView.Owner.ActorNumber : 0) == _target) return c;
                return null;
            }

            /// <summary>
            /// Because t is Now, the same id and time give the same point on every client. Each
            /// ghost traces a loop of ±2.4 by ±0.35 by ±1.4 around Home, with x repeating about
            /// every 35 s, and id shifts each ghost's phase.
            /// </summary>
            private Vector3 IdleAt(double t)
            {
                float u = (float)(t * 0.18 + _id * 5.3);
                Vector3 local = new Vector3(Mathf.Sin(u) * 2.4f, 0.35f * Mathf.Sin(u * 2.3f), Mathf.Sin(u * 2f) * 1.4f);
                return _s.Frame.ToWorld(Home + local);
            }

            private void Update()
            {
                if (_s == null) return;
                // Fade in once night is past its first third, over the next stretch of dusk.
                float targetVis = Visible ? Mathf.Clamp01((YozakuraNight.Night - 0.35f) / 0.2f) : 0f;
                if (Mathf.Abs(targetVis - _vis) > 0.01f)
                {
                    // Snaps on the first frame while _vis is -1. After that it moves 1.5 per
                    // second, so a full fade takes about 0.67 s.
                    _vis = Mathf.MoveTowards(_vis < 0f ? targetVis : _vis, targetVis, Time.deltaTime * 1.5f);
                    foreach (Material m in new[] { _matCalm, _matAngry })
                        if (m != null) m.SetColor("_BaseColor", new Color(1f, 1f, 1f, 0.86f));
                    // The wisps shrink away with the fade.
                    transform.localScale = Vector3.one * Mathf.Max(0.001f, _vis);
                }
                bool show = _vis > 0.01f;
                bool cross = Cross;
                // Toggled only on change, showing the angry wisp while chasing and the calm one
                // otherwise.
                if (_calm.activeSelf != (show && !cross)) _calm.SetActive(show && !cross);
                if (_angry.activeSelf != (show && cross)) _angry.SetActive(show && cross);
                Animate(show);
                double now = GhostNight.Now;
                if (!_posSet)
                {
                    _pos = IdleAt(now);
                    _posSet = true;
                }
                Vector3 to;
                Character target = cross ? Target() : null;
                if (target != null)
                {
                    Vector3 goal = target.Center + Vector3.up * 0.2f;
                    // Each client runs the chase on its own copy of _pos toward the target as that
                    // client sees them.
                    _pos = Vector3.MoveTowards(_pos, goal, ChaseSpeed * Time.deltaTime);
                    to = goal - _pos;
                    // Drowsiness creeps up while the ghost is close.
                    if (target.IsLocal && Vector3.Distance(_pos, goal) < 2.6f)
                        target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, GhostNight.Creep * Time.deltaTime);
                    // Each touch drains stamina, adds drowsiness and knocks the ghost back.
                    if (target.IsLocal && Vector3.Distance(_pos, goal) < 1.1f && Time.time > _nextHit && _hits < Hits)
                    {
                        _nextHit = Time.time + 1.6f;
                        _hits++;
                        target.UseStamina(StaminaBite);
                        target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, Chill);
                        GameSounds.OneShot(_audio, SanctuaryAudio.GhostAngry, 0.9f * 0.7f * Plugin.AmbientVolume.Value);
                        // Pushes the ghost 1.4 units back, away from the target.
                        _pos -= to.normalized * 1.4f;
                        Plugin.Log.LogInfo(string.Format("ghost {0}: chilled {1} ({2}/{3})", _id, target.characterName, _hits, Hits));
                    }
                }
                else
                {
                    Vector3 goal = IdleAt(now);
                    _pos = Vector3.MoveTowards(_pos, goal, 2.2f * Time.deltaTime);
                    to = goal - _pos;
                    // Once the idle goal is reached, the ghost turns toward the local player, or
                    // faces along +Z as a fallback.
                    if (to.sqrMagnitude < 0.01f)
                        to = (Character.localCharacter != null ? Character.localCharacter.Center : goal + Vector3.forward) - _pos;
                }
                transform.position = _pos + Vector3.up * (0.06f * Mathf.Sin(Time.time * 2.2f + _id));
                // Flattened so the ghost only yaws. The rotation uses the reversed direction and
                // eases in at rate 4 per second.
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f)
                {
                    Quaternion look = Quaternion.LookRotation(-to.normalized, Vector3.up);
                    transform.rotation = Quaternion.Slerp(transform.rotation, look, Time.deltaTime * 4f);
                }
                // An idle ghost hums now and then.
                if (show && !cross && Time.time > _nextHum)
                {
                    _nextHum = Time.time + UnityEngine.Random.Range(7f, 14f);
                    GameSounds.OneShot(_audio, SanctuaryAudio.GhostHum, 0.7f * 0.45f * Plugin.AmbientVolume.Value);
                }
            }

            // A chasing, visible ghost can be shooed away by the local player.
            public bool IsInteractible(Character interactor)
                => interactor != null && interactor.IsLocal && Cross && _vis > 0.5f;

            /// <summary>
            /// Broadcasts the dismissal straight from the interacting client, without going through
            /// HostCheck.
            /// </summary>
            public void Interact(Character interactor) => Send(_id, 2, -1);

            /// <summary>
            /// At the same height as the trigger sphere's centre set in Init.
            /// </summary>
            public Vector3 Center() => transform.position + Vector3.up * 0.32f;
            public Transform GetTransform() => transform;

            public void HoverEnter()
            {
            }

            public void HoverExit()
            {
            }

            public string GetInteractionText() => "SHOO!";
            public string GetName() => "Obake";
        }

        /// <summary>
        /// Clears All, then places up to sixteen ghosts. It places none when the route has fewer
        /// than 20 points or a model template is missing.
        /// </summary>
        public void Init(SanctuaryState s, MaterialLibrary mats, int layer)
        {
            _s = s;
            All.Clear();
            Hook();
            MountainLayout m = s.Layout;
            var route = m.RoutePath;
            if (route == null || route.Count < 20) return;

            GameObject root = new GameObject("Ghosts") { layer = layer };
            root.transform.SetParent(base.transform, false);
            GameObject holder = new GameObject("GhostTemplates");
            holder.transform.SetParent(root.transform, false);
            GameObject calm = PropBuilder.Template("ghost_calm", mats, layer, holder.transform);
            GameObject angry = PropBuilder.Template("ghost_angry", mats, layer, holder.transform);
            if (calm == null || angry == null) { s.Report.Add("ghosts: models missing"); return; }
            // Their own translucent materials, shared by every ghost so they fade together.
            if (_matCalm == null) _matCalm = GhostMaterial("ghost_calm");
            if (_matAngry == null) _matAngry = GhostMaterial("ghost_angry");

            // Homes come from draws on a generator seeded from the layout seed with the label
            // "ghosts".
            Rng rng = Rng.For(m.Seed, "ghosts");
            HeightGrid grid = m.Terrain;
            int n = 0;
            // At most 64 tries, so fewer than sixteen ghosts may be placed.
            for (int attempt = 0; attempt < 64 && n < Count; attempt++)
            {
                // Skips both route ends. For a 200-point route the index starts at 24 and stays
                // below about 186.
                int i = rng.Range((int)(route.Count * 0.12f), (int)(route.Count * 0.93f));
                Vector3 at = route[i];
                // The tangent runs from three points behind to three ahead, clamped at the route's
                // ends.
                Vector3 tangent = route[Mathf.Min(route.Count - 1, i + 3)] - route[Mathf.Max(0, i - 3)];
                tangent.y = 0;
                if (tangent.sqrMagnitude < 0.01f) continue;
                // Perpendicular to the flattened tangent, on a random side, 4 to 9 units out.
                Vector3 off = Vector3.Cross(Vector3.up, tangent.normalized) * rng.Sign() * rng.Range(4f, 9f);
                Vector3 p = at + off;
                if (!grid.Contains(p.x, p.z)) continue;
                // The home rises above the higher of the terrain and the route point, so it clears
                // both.
                p.y = Mathf.Max(grid.Sample(p.x, p.z), at.y) + rng.Range(1.4f, 2.4f); // headroom above terrain
                bool crowded = false;
                foreach (Ghost other in All.Values)
                    if ((other.Home - p).sqrMagnitude < 22f * 22f) { crowded = true; break; }
                if (crowded) continue;

                GameObject go = new GameObject("ghost_" + n) { layer = layer };
                go.transform.SetParent(root.transform, false);
                GameObject vc = UnityEngine.Object.Instantiate(calm, go.transform, false);
                GameObject va = UnityEngine.Object.Instantiate(angry, go.transform, false);
                vc.SetActive(true);
                va.SetActive(false);
                foreach (Renderer r in vc.GetComponentsInChildren<Renderer>(true))
                {
                    r.sharedMaterial = _matCalm;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                foreach (Renderer r in va.GetComponentsInChildren<Renderer>(true))
                {
                    r.sharedMaterial = _matAngry;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                // A trigger sphere around the ghost body, so the interaction pick can find it.
                SphereCollider col = go.AddComponent<SphereCollider>();
                col.isTrigger = true;
                col.radius = 0.55f;
                col.center = new Vector3(0f, 0.32f, 0f);
                // The ghost root goes on the Default layer, while its wisp children keep the given
                // layer.
                go.layer = LayerMask.NameToLayer("Default");
                Ghost ghost = go.AddComponent<Ghost>();
                // Ids are contiguous from 0 in placement order, and those ids address messages and
                // limit the active pool.
                ghost.Setup(n, s, p, vc, va);
                All[n] = ghost;
                n++;
            }
            s.Report.Add(string.Format("ghosts: {0} night ghosts", n));
        }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Slot 0 is the message type from Send, followed by id, state, actor and time. Unknown
            // ids are ignored.
            Net.On(Net.Msg.Ghost, (d, sender) =>
            {
                Ghost g;
                if (All.TryGetValue((int)d[1], out g))
                    g.Apply((int)d[2], (int)d[3], (double)d[4]);
            });
        }

        private static Material GhostMaterial(string tex)
        {
            // Returns null without the URP Unlit shader. Otherwise it builds an alpha-blended
            // translucent material at 86% opacity.
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return null;
            Material m = new Material(shader);
            m.name = "Sakura_" + tex;
            Texture2D t = Embedded.Texture(tex, false, TextureWrapMode.Clamp);
            if (t != null) m.SetTexture("_BaseMap", t);
            m.SetColor("_BaseColor", new Color(1f, 1f, 1f, 0.86f));
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f); // alpha blend
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
            return m;
        }

        // The active pool: 8 + 2 per extra human player, at most sixteen.
        internal static int Active
        {
            get
            {
                // Bots are not counted. For example, three humans give 8 + 4 = 12, zero or one
                // human gives 8, and five or more give 16.
                int humans = 0;
                foreach (Character c in Character.AllCharacters)
                    if (c != null && !c.isBot) humans++;
                return Mathf.Clamp(Base + 2 * (humans - 1), Base, Count);
            }
        }

        private void Update()
        {
            // Only the host drives state changes, at a 0.25 s cadence.
            if (_s == null || !Host) return;
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.25f;
            foreach (Ghost g in All.Values) g.HostCheck();
        }

        // What scares a ghost off: a lit lantern, or the neko plush while its horn is held.
        internal static bool Scary(Character c, out float range)
        {
            // Range stays 0 when nothing scares. A lit lantern scares within 5 units and is
            // checked before the plush, whose held horn reaches 7.
            range = 0f;
            Item item = c != null ? c.data.currentItem : null;
            if (item == null) return false;
            Lantern lantern = item.GetComponent<Lantern>();
            if (lantern != null && lantern.lit)
            {
                range = 5f;
                return true;
            }
            if (SakuraItems.Is(item, "SakuraNekoPlush"))
            {
                BugleSFX bugle = item.GetComponent<BugleSFX>();
                if (bugle != null && bugle.hold)
                {
                    range = 7f;
                    return true;
                }
            }
            return false;
        }

        // Broadcasts a ghost's state change to every client.
        internal static void Send(int id, int state, int actor)
        {
            // Stamps the message with the sender's Now, which Apply uses as the start of its
            // timers. Calm and dismiss messages carry actor -1.
            Net.ToAll(new object[] { (byte)Net.Msg.Ghost, id, state, actor, Now });
        }
    }
}
