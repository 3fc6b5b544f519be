using System;
using System.Collections.Generic;
using SakuraSanctuary.Core;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    /// Nighttime look of the sanctuary: the glow material and the blossoms brighten, warm lights sit on the
    /// nearest lanterns, up-lights switch on under the big trees, fireflies rise, and stone darkens to a cool tint.
    /// All of it fades with the day/night blend.
    public sealed class YozakuraNight : MonoBehaviour
    {
        /// <summary>
        /// Static copy of the current night level, 0 by day and 1 at full night, for other code to
        /// read.
        /// </summary>
        public static float Night { get; private set; }
        SanctuaryState _s;
        readonly List<Vector3> _lanterns = new List<Vector3>();                 // lantern light positions
        readonly List<(Vector3 p, float weight)> _trees = new List<(Vector3, float)>(); // big trees: position and size weight

        // Small props with a known height of their own: the light sits ON the prop (top socket), tucked inside its
        // mesh so the emissive flame shows instead of the glow hitting the camera lens.
        static readonly Dictionary<string, float> LanternHeight = new Dictionary<string, float>
        {
            ["lantern_stone"] = 1.30f, ["lantern_post"] = 1.60f, ["lantern_moss"] = 1.20f,
            ["lantern_string"] = 2.60f,
            ["chaya"] = 0.40f,
        };
        readonly List<Light> _lanternPool = new List<Light>();                   // point lights at lantern props
        readonly List<Light> _treePool = new List<Light>();                      // spots aimed up great trunks
        ParticleSystem _flies, _halos;                                          // walk-level swarm + per-lantern glow discs
        const int LanternLights = 14, TreeLights = 6;
        Material _glow, _blossom; float _nextAssign, _night;

        public void Init(SanctuaryState s) => _s = s;

        void Start()
        {
            var lib = MaterialLibrary.Current;
            _glow = lib?.Get("glow");
            _blossom = lib?.Get("blossom");
            // The day tint is saved once because Update lerps from it every frame; reading the
            // live value back would compound the brightening.
            if (_blossom != null && _blossom.HasProperty("_Tint")) _blossomTint = _blossom.GetColor("_Tint");
            if (lib != null) foreach (var m in lib.All)
            {
                if (m == null) continue;
                var n = m.name;
                if (n != "Sakura_ground" && n != "Sakura_ground_floor" && n != "Sakura_rock"
                    && !n.StartsWith("Sakura_baked_rock") && !n.StartsWith("Sakura_baked_moss")
                    && !n.StartsWith("Sakura_baked_stone") && !n.StartsWith("Sakura_baked_root")) continue;
                string prop = m.HasProperty("_Tint") ? "_Tint" : m.HasProperty("_BaseColor") ? "_BaseColor" : null;
                // Each stone material keeps its day colour so the night tint is always derived
                // from the original rather than the last frame.
                if (prop != null) _stone.Add((m, prop, m.GetColor(prop)));
            }
            // Find the lantern props and big trees under the sanctuary root and the temple root.
            var roots = new List<Transform>{ _s.Root.transform };
            if (SanctuaryBuilder.TempleRoot != null) roots.Add(SanctuaryBuilder.TempleRoot.transform);
            foreach (var root in roots) foreach (var tr in root.GetComponentsInChildren<Transform>(true))
            {
                // Lift the light along the prop's own up (which follows the surface) by the prop's scaled height.
                if (LanternHeight.TryGetValue(tr.name, out float h))
                {
                    // Example: a stone lantern of height 1.30 at y scale 2 gets its light 2.6
                    // units along its own up.
                    _lanterns.Add(tr.position + tr.up * (h * tr.lossyScale.y));
                    continue;
                }
                if (tr.name.StartsWith("sakura_ancient"))     _trees.Add((tr.position, 1f));
                else if (tr.name.StartsWith("sakura_shidare") || tr.name.StartsWith("sakura_giant"))
                                                              _trees.Add((tr.position, 0.6f));
            }
            // Temple meshes using the glow material also count as lanterns, placed at their bounds
            // centre; the cap of 400 applies only to this step.
            if (SanctuaryBuilder.TempleRoot != null && _glow != null)
                foreach (var mr in SanctuaryBuilder.TempleRoot.GetComponentsInChildren<MeshRenderer>(true))
                    if (Array.IndexOf(mr.sharedMaterials, _glow) >= 0 && _lanterns.Count < 400) _lanterns.Add(mr.bounds.center);
            // Fixed pools of 14 point lights and 6 spots are reused across all spots; they start
            // off with zero intensity and get moved each assign.
            for (int i = 0; i < LanternLights; i++) _lanternPool.Add(MakeLight(LightType.Point, new Color(1f, 0.72f, 0.42f), 12f, 0f));
            for (int i = 0; i < TreeLights; i++) _treePool.Add(MakeLight(LightType.Spot, new Color(1f, 0.86f, 0.93f), 30f, 75f));
            _flies = MakeFireflies();
            _halos = MakeHalos();
            Plugin.Log.LogInfo($"yozakura: {_lanterns.Count} lanterns, {_trees.Count} big trees to light at night");
        }

        Light MakeLight(LightType type, Color color, float range, float angle)
        {
            var go = new GameObject(type == LightType.Spot ? "yozakura_uplight" : "yozakura_lantern_light");
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.range = range;
            if (type == LightType.Spot) { l.spotAngle = angle; l.innerSpotAngle = angle * 0.6f; }
            l.shadows = LightShadows.None;
            l.intensity = 0f;
            l.enabled = false;
            return l;
        }

        ParticleSystem MakeFireflies()
        {
            var mat = Atmosphere.FireflyMaterial();
            if (mat == null) return null;
            var go = new GameObject("yozakura_fireflies");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(6f, 11f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.12f);
            m.startColor = new Color(0.9f, 1f, 0.55f, 1f);
            m.maxParticles = 220;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission;
            // Emission begins at zero; Update sets the rate from the night level, so no fireflies
            // appear by day.
            e.rateOverTime = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(34f, 5f, 34f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.25f;
            noise.scrollSpeed = 0.2f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Fade in, then blink down to a faint glow a few times before fading out; random lifetimes keep
            // each firefly on its own clock.
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.10f, 0.35f),
                        new GradientAlphaKey(1f, 0.50f), new GradientAlphaKey(0.10f, 0.70f),
                        new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        // One soft warm disc per lantern, shown at night only.
        ParticleSystem MakeHalos()
        {
            var mat = Atmosphere.FireflyMaterial();
            if (mat == null || _lanterns.Count == 0) return null;
            var go = new GameObject("yozakura_halos");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            // One particle per lantern, emitted once with a huge lifetime; UpdateHalos relies on
            // them never dying or being reordered.
            m.maxParticles = _lanterns.Count;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startSpeed = 0f;
            var em = ps.emission;
            em.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.maxParticleSize = 2f;
            var emit = new ParticleSystem.EmitParams
            {
                startLifetime = 1e6f,
                startSize = 1.6f,
                startColor = new Color(1f, 0.7f, 0.35f, 0f)   // alpha 0: day-time lantern has no halo
            };
            foreach (var v in _lanterns) { emit.position = v; ps.Emit(emit, 1); }
            ps.Play();
            _haloBuf = new ParticleSystem.Particle[_lanterns.Count];
            return ps;
        }

        ParticleSystem.Particle[] _haloBuf;
        void UpdateHalos()
        {
            if (_halos == null) return;
            // The buffer was sized to the lantern count at creation, so it holds every halo.
            int n = _halos.GetParticles(_haloBuf);
            var c = new Color(1f, 0.42f, 0.14f, 0.55f * _night);   // deep warm orange: reads as lantern light, not a dot
            // Lifetime is reset each pass so the halos never expire, however long the session
            // runs.
            for (int i = 0; i < n; i++) { _haloBuf[i].startColor = c; _haloBuf[i].remainingLifetime = 1e6f; }
            _halos.SetParticles(_haloBuf, n);
        }

        Color _blossomTint;
        readonly List<(Material m, string prop, Color c)> _stone = new List<(Material, string, Color)>();

        void Update()
        {
            var dn = DayNightManager.instance;
            // One night signal for everything: the vanilla day/night blend, sharpened so dusk is already Yozakura.
            bool ours = PetalStorm.OnOurSegment();
            // Off our segment or without a manager the target is 0. Otherwise blend 0 gives 1,
            // 0.25 gives about 0.85 and 0.78 or more gives 0.
            float target = ours && dn != null ? Mathf.Clamp01(1f - dn.dayNightBlend * 1.6f + 0.25f) : 0f;
            // Rate 0.15 per second: a full switch between day and night takes about 6.7 seconds.
            _night = Mathf.MoveTowards(_night, target, Time.deltaTime * 0.15f);
            Night = _night;
            if (_glow != null)
                _glow.SetColor("_BaseColor", Color.Lerp(new Color(0.78f, 0.6f, 0.42f), new Color(1.6f, 1.05f, 0.5f), _night));
            // Blossoms glow slightly too.
            if (_blossom != null && _blossom.HasProperty("_Tint"))
                _blossom.SetColor("_Tint", Color.Lerp(_blossomTint, _blossomTint * 1.45f + new Color(0.08f, 0.03f, 0.06f), _night));
            // Stone darkens and shifts cool at night.
            foreach (var (m, prop, day) in _stone)
                m.SetColor(prop, Color.Lerp(day, new Color(day.r * 0.55f, day.g * 0.55f, day.b * 0.65f, day.a), _night));

            var cam = Camera.main;
            if (cam != null && _flies != null)
            {
                // The firefly box follows the camera, sitting 1.5 units below it, so they stay
                // around the player wherever they go.
                _flies.transform.position = cam.transform.position + Vector3.down * 1.5f;
                // No new fireflies while the camera is inside the grotto.
                var fe = _flies.emission;
                fe.rateOverTime = GrottoBuilder.CameraInside() ? 0f : 24f * _night;
            }
            // Reassigning lights sorts every spot, so it runs only every 0.4 seconds, not every
            // frame.
            if (cam == null || Time.time < _nextAssign) return;
            _nextAssign = Time.time + 0.4f;
            Vector3 eye = cam.transform.position;
            // Closest first, so when there are more lit spots than pool slots the ones you're standing near win.
            var spots = new List<(Vector3 pos, float weight)>(_lanterns.Count);
            foreach (var v in _lanterns) spots.Add((v, 1f));
            Assign(_lanternPool, spots, eye, 70f, 4f);
            // Trees keep their size weight; lanterns all get weight 1, which only spot lights use.
            Assign(_treePool, _trees, eye, 130f, 16f);
            UpdateHalos();
        }

        static Vector3 Offset(Vector3 foot, Vector3 eye)
        {
            Vector3 toward = eye - foot;
            toward.y = 0f;
            // Straight below the camera the flat direction is zero: keep only the lift then.
            return toward.sqrMagnitude > 0.01f ? toward.normalized * 3f + Vector3.up * 0.3f
                                               : Vector3.up * 0.3f;
        }

        // Move the pool's lights onto the closest spots in reach; lights left over are switched off.
        void Assign(List<Light> pool, List<(Vector3 pos, float weight)> spots, Vector3 eye, float reach, float strength)
        {
            var picked = new List<(float d, Vector3 pos, float weight)>();
            // Near full day nothing is picked, so every light in the pool turns off.
            if (_night > 0.01f) foreach (var s in spots)
            {
                float d = (s.pos - eye).sqrMagnitude;
                // Compares squared distances against reach squared, so no square root is needed.
                if (d < reach * reach) picked.Add((d, s.pos, s.weight));
            }
            picked.Sort((a, b) => a.d.CompareTo(b.d));
            for (int i = 0; i < pool.Count; i++)
            {
                var l = pool[i];
                if (i >= picked.Count) { l.enabled = false; continue; }
                var (_, pos, weight) = picked[i];
                if (l.type == LightType.Spot)
                {
                    // Seat the spot off the trunk toward the camera and aim it up into the canopy.
                    Vector3 seat = pos + Offset(pos, eye);
                    l.transform.position = seat;
                    // Aims 8 to 18 units up the trunk depending on weight, and the range grows
                    // with weight from 18 to 36.
                    l.transform.rotation = Quaternion.LookRotation(pos + Vector3.up * (8f + 10f * weight) - seat);
                    l.range = 18f + 18f * weight;
                }
                else
                {
                    l.transform.position = pos;
                }
                l.intensity = strength * _night;
                l.enabled = true;
            }
        }
    }
}
