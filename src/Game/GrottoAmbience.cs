using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SakuraSanctuary.Game
{
    /// Lights the grotto like it has always been lit.
    public sealed class GrottoAmbience : MonoBehaviour
    {
        // deep end, entry pool, rune circle, east gap, east cluster, antechamber lamp,
        // basin light, west underground vent crystal
        private static readonly (Vector3 pos, Color col, float range, float intensity)[] Glows =
        {
            (new Vector3(-8.5f,  1.4f, 14),  new Color(.35f,1f,.8f),   10, 3.2f),
            (new Vector3(8.5f,   1.4f, 14),  new Color(.55f,1f,.45f),  10, 3.0f),
            (new Vector3(0,      8f,   19),  new Color(.72f,.5f,1f),   15, 4.2f),
            (new Vector3(7.5f,   1.6f, 27),  new Color(.45f,.95f,1f),  10, 3.2f),
            (new Vector3(-8f,    7.5f, 26),  new Color(.75f,.55f,1f),   7, 2.6f),
            (new Vector3(17.8f,  3.5f, 10),  new Color(.35f,1f,.9f),   11, 3.4f),
            (new Vector3(-3f,    .4f,  38.5f), new Color(.3f,.65f,1f),  13, 2.6f),
            // the underground pocket off the west ridge: a tide-pool lens of vent light
            (new Vector3(-19.2f, 3f, 24.5f), new Color(.6f,.95f,.45f),   8, 1.8f)
        };

        private Transform _H;
        private Light[] _lights;
        private float[] _base, _phase;
        private Volume _vol;
        private AudioSource _cave;
        private bool _volReady;
        private float _w;

        public void Init()
        {
            _H = transform;
            _cave = GameSounds.Loop(_H, "grotto_cave_ambience", GrottoShape.HallMid,
                                     "Au_Ambience_Cavern", 0f, 30, 60);
            if (_cave != null) _cave.spatialBlend = 0.3f; // the grotto is a box, not a node
            // Init must run before Update, which reads _H and these arrays.
            _lights = new Light[Glows.Length]; _base = new float[Glows.Length]; _phase = new float[Glows.Length];
            for (int i = 0; i < Glows.Length; i++)
            {
                var g = Glows[i];
                var go = new GameObject("grotto_glow_" + i);
                go.transform.SetParent(_H, false);
                go.transform.localPosition = g.pos;
                var l = go.AddComponent<Light>();
                l.type = LightType.Point; l.color = g.col; l.range = g.range;
                l.intensity = g.intensity; l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel; // a handful of always-lit pixel lights, never per-vertex
                // Phases 1.7 apart keep the lights from pulsing in step.
                _lights[i] = l; _base[i] = g.intensity; _phase[i] = i * 1.7f;
            }
        }

        /// Inside the grotto this grades the main camera through a volume of its own: the
        /// air goes clearer, colours lift a little, the edges darken toward the moss,
        /// and bloom lifts the crystals. Its weight fades to nothing outside the grotto.
        private void MakeVolume(Camera cam)
        {
            // Set before building so the volume is made at most once, even if a later step throws.
            _volReady = true;
            var udt = cam.GetComponent<UniversalAdditionalCameraData>();
            int mask = udt != null ? (int)udt.volumeLayerMask : -1;
            int pick = 0;
            // The volume goes on the lowest layer in the camera's volume mask so the camera picks
            // it up; a mask of -1 (no URP camera data) or 0 gives layer 0.
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { pick = i; break; }
            var go = new GameObject("grotto_look") { layer = pick };
            go.transform.SetParent(_H, false);
            _vol = go.AddComponent<Volume>();
            // Priority 50 lets this grade win over volumes of lower priority; it starts at weight
            // 0 so nothing shows before the first fade.
            _vol.isGlobal = true; _vol.priority = 50; _vol.weight = 0f;
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = "SakuraGrotto";
            var bl = p.Add<Bloom>(true);
            bl.intensity.Override(1.6f);
            bl.threshold.Override(0.62f);
            bl.scatter.Override(0.75f);
            bl.tint.Override(new Color(1f, 0.92f, 0.85f));
            var ca = p.Add<ColorAdjustments>(true);
            ca.postExposure.Override(0f);
            ca.saturation.Override(14f);
            ca.contrast.Override(8f);
            ca.colorFilter.Override(new Color(0.95f, 0.97f, 1.00f));
            var vg = p.Add<Vignette>(true);
            vg.intensity.Override(0.34f);
            vg.smoothness.Override(0.5f);
            vg.color.Override(new Color(0.02f, 0.06f, 0.05f));
            _vol.sharedProfile = p;
            Plugin.Log.LogInfo($"grotto look: volume on layer {pick} ({LayerMask.LayerToName(pick)}), camera volume mask {mask}");
        }

        private void Update()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Built lazily because the layer choice depends on the camera's volume mask, which is
            // only known once a main camera exists.
            if (!_volReady) MakeVolume(cam);
            bool inside = GrottoBuilder.Inside(cam.transform.position);
            // Blend over about a second and a half: the only place this scene can pop is the door,
            // and this is what makes stepping under the canopy read as done rather than switched.
            _w = Mathf.MoveTowards(_w, inside ? 1f : 0f, Time.deltaTime / 1.4f);
            // Smoothstep of the linear fade eases both ends; at _w = 0.5 the weight is 0.5, at _w
            // = 0.25 it is about 0.16.
            if (_vol != null) _vol.weight = _w * _w * (3 - 2 * _w);
            // At full weight and an ambient setting of 1 this gives 0.75 × 0.45 ≈ 0.34; the
            // setting is clamped to 0..1 first.
            if (_cave != null) _cave.volume = _w * 0.75f * Mathf.Clamp01(Plugin.AmbientVolume.Value) * GameSounds.Mod;
            // Beyond 80 units of the hall middle the flicker stops, but the fades above still run
            // so leaving far away still fades out.
            if (Vector3.Distance(cam.transform.position, _H.TransformPoint(GrottoShape.HallMid)) > 80f) return;
            float t = Time.time;
            for (int i = 0; i < _lights.Length; i++)
            {
                // Skips any light destroyed elsewhere.
                if (_lights[i] == null) continue;
                // The intensity stays around 0.64 to 1.05 of its base value: 0.82 ± 0.18 from the
                // sine plus up to about 0.05 of noise.
                _lights[i].intensity = _base[i] * (0.82f
                    + 0.18f * Mathf.Sin(t * 0.45f + _phase[i])
                    + 0.05f * Mathf.PerlinNoise(t * 0.7f, _phase[i]));
            }
        }
    }
}
