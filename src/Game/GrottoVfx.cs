using System.Collections.Generic;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The grotto's small effects: water dripping from each chamber's roof, dust motes hanging in
    /// the dim air, and the bursts the cave's life calls for - a soft puff where something slips
    /// away or is drunk, the spore mushroom's cloud and the knot of motes it lets go. It also makes
    /// the particle material and the soft dot the other cave effects are drawn with.
    /// </summary>
    public sealed class GrottoVfx : MonoBehaviour
    {
        private static ParticleSystem _puffs, _motes;
        private static Transform _home;
        private static Texture2D _dot;
        private static readonly Dictionary<(Texture2D, bool), Material> Mats = new Dictionary<(Texture2D, bool), Material>();

        /// <summary>Drips and motes ride the shell, so they come and go with the rock.</summary>
        public void Init(GameObject shell)
        {
            _home = transform;
            var dripMat = Mat(DotTex(), false);
            foreach (var room in GrottoShape.Rooms)
            {
                // A drip falls from 85% of the chamber's height; its life is the fall time, t = sqrt(2h/g).
                float h = room.H * 0.85f;
                var ps = Make("grotto_drips", shell.transform, room.Center + Vector3.up * h, dripMat, 40,
                    ParticleSystemSimulationSpace.World);
                var main = ps.main;
                main.loop = true;
                main.startLifetime = Mathf.Sqrt(2f * h / 9.81f);
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
                main.startColor = new Color(0.8f, 0.9f, 1f, 0.7f);
                main.gravityModifier = 1f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(room.RX, 0.1f, room.RZ);
                var em = ps.emission;
                // Roughly one drip a second for every 40 m² of roof.
                em.rateOverTime = Mathf.Max(0.3f, room.RX * room.RZ * 4f / 40f);
                ps.Play();
            }

            // Motes over the whole footprint, from the floor to head height and a little over.
            var rect = GrottoShape.Bounds();
            var motes = Make("grotto_motes", shell.transform, new Vector3(rect.center.x, 3.5f, rect.center.y),
                Mat(DotTex(), true), 120, ParticleSystemSimulationSpace.Local);
            var mm = motes.main;
            mm.loop = true;
            mm.prewarm = true;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(8f, 12f);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            mm.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
            mm.startColor = new Color(1f, 0.85f, 0.6f, 0.5f);
            var ms = motes.shape;
            ms.shapeType = ParticleSystemShapeType.Box;
            ms.scale = new Vector3(rect.width, 5.5f, rect.height);
            var me = motes.emission;
            me.rateOverTime = 12f;
            Fade(motes, 0.2f);
            motes.Play();
        }

        /// <summary>
        /// A soft round dot: white, its alpha falling off smoothly from the centre to nothing at the
        /// rim. Made once.
        /// </summary>
        public static Texture2D DotTex()
        {
            if (_dot != null) return _dot;
            const int n = 32;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(255 * a * a));
                }
            _dot = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "sakura_dot", wrapMode = TextureWrapMode.Clamp };
            _dot.SetPixels32(px);
            _dot.Apply();
            return _dot;
        }

        /// <summary>
        /// A transparent particle material wearing the texture, additive (light only adds) or
        /// alpha-blended. One per texture and blend; null when no particle or unlit shader exists.
        /// </summary>
        public static Material Mat(Texture2D tex, bool add)
        {
            if (Mats.TryGetValue((tex, add), out var m) && m != null) return m;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return null;
            m = new Material(shader) { name = add ? "Sakura_particles_add" : "Sakura_particles" };
            if (tex != null) m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_Surface", 1f);
            // URP blend modes: 0 alpha, 2 additive.
            m.SetFloat("_Blend", add ? 2f : 0f);
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)(add ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
            Mats[(tex, add)] = m;
            return m;
        }

        /// <summary>
        /// The spore mushroom's cloud, stopped and ready: two bursts of pale pink spores that rise,
        /// swell and fade over five or six seconds. The caller plays it.
        /// </summary>
        public static ParticleSystem SporeCloud(Transform parent, Vector3 local)
        {
            var ps = Make("grotto_spores", parent, local, Mat(DotTex(), false), 160, ParticleSystemSimulationSpace.World);
            var main = ps.main;
            // It waits for the mushroom to be touched, even when the grotto wakes.
            main.duration = 1.2f; main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4.5f, 6.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.3f);
            main.startColor = new Color(0.95f, 0.82f, 0.9f, 0.32f);
            main.gravityModifier = 0.03f;
            var em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)90), new ParticleSystem.Burst(0.4f, (short)50) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 1.2f;
            shape.rotation = new Vector3(-90f, 0f, 0f);   // point up
            Fade(ps, 0.15f);
            var szl = ps.sizeOverLifetime;
            szl.enabled = true;
            szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.2f));
            return ps;
        }

        /// <summary>A soft white puff at a world point; a big one for a catch or a drink.</summary>
        public static void Puff(Vector3 pos, bool big)
        {
            if (_puffs == null)
            {
                _puffs = Make("grotto_puffs", _home, Vector3.zero, Mat(DotTex(), false), 200, ParticleSystemSimulationSpace.World);
                var main = _puffs.main;
                main.loop = false; main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                main.startColor = new Color(1f, 0.97f, 0.95f, 0.6f);
                var em = _puffs.emission;
                em.enabled = false;
                var shape = _puffs.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.2f;
                Fade(_puffs, 0.1f);
                var szl = _puffs.sizeOverLifetime;
                szl.enabled = true;
                szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.8f));
                _puffs.Play();
            }
            int count = big ? 36 : 14;
            for (int i = 0; i < count; i++)
            {
                var ep = new ParticleSystem.EmitParams
                {
                    position = pos + Random.insideUnitSphere * (big ? 0.4f : 0.2f),
                    startSize = big ? Random.Range(0.5f, 0.9f) : Random.Range(0.25f, 0.45f),
                    startLifetime = Random.Range(0.8f, 1.6f),
                };
                _puffs.Emit(ep, 1);
            }
        }

        /// <summary>A knot of bright motes rising from a world point, as the spore cloud is let go.</summary>
        public static void SporeMotes(Vector3 pos)
        {
            if (_motes == null)
            {
                _motes = Make("grotto_spore_motes", _home, Vector3.zero, Mat(DotTex(), true), 120, ParticleSystemSimulationSpace.World);
                var main = _motes.main;
                main.loop = false; main.playOnAwake = false;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
                main.gravityModifier = -0.05f;   // they drift up
                var em = _motes.emission;
                em.enabled = false;
                Fade(_motes, 0.2f);
                _motes.Play();
            }
            for (int i = 0; i < 40; i++)
            {
                var ep = new ParticleSystem.EmitParams
                {
                    position = pos + Random.insideUnitSphere * 0.5f,
                    startSize = Random.Range(0.04f, 0.09f),
                    startLifetime = Random.Range(2f, 3.5f),
                    startColor = new Color(1.4f, 1.1f, 1.3f, 1f),
                };
                _motes.Emit(ep, 1);
            }
        }

        /// <summary>
        /// A stopped particle system under the parent, drawn with the material, no shadows. It plays
        /// on waking unless told otherwise, as the grotto is built while the sanctuary sleeps.
        /// </summary>
        internal static ParticleSystem Make(string name, Transform parent, Vector3 local, Material mat, int max,
            ParticleSystemSimulationSpace space)
        {
            var go = new GameObject(name);
            if (parent != null) { go.layer = parent.gameObject.layer; go.transform.SetParent(parent, false); }
            go.transform.localPosition = local;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so the settings apply before any particle exists.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.maxParticles = max;
            main.simulationSpace = space;
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return ps;
        }

        /// <summary>Fades each particle in over the first part of its life and out to the end.</summary>
        internal static void Fade(ParticleSystem ps, float inBy)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inBy), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }
    }
}
