using System.Collections.Generic;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Hanaikada, the flower raft: petals gathered on the water and drifting downstream. Here it is two
    /// cheap things.
    ///
    /// On every calm stretch of the main stream a shallow swarm of petal cards drifts downhill: a box
    /// just above the water, so the current does the travelling. On every pool, a few heaps circle
    /// slowly around the pool's centre.
    /// </summary>
    public static class Hanaikada
    {
        public static void Build(MountainLayout L, Transform root, int layer, List<string> report)
        {
            var tex = Embedded.Texture("petal", false, TextureWrapMode.Clamp);
            var mat = WaterBuilder.SpriteMaterial("Sakura_petal_rafts", tex);
            if (tex == null || mat == null) { report.Add("hanaikada: no petal material"); return; }
            var go = new GameObject("Hanaikada") { layer = layer };
            go.transform.SetParent(root, false);
            var petalMesh = PetalFall.PetalMesh();
            int streams = 0, rafts = 0;

            // 1. Downhill drifting, petal by petal. Steep stretches (waterfalls, pool inlets and outlets)
            //    and very short ones get nothing.
            var r = L.Water.River;
            // Each step compares river points six apart; any tail of fewer than six points at the
            // end of the list gets no emitter.
            for (int i = 0; i + 6 < r.Count; i += 6)
            {
                Vector3 a = r[i], b = r[i + 6];
                // A height change over 0.8 m between the two points is treated as a drop, not calm
                // water.
                if (Mathf.Abs(a.y - b.y) > 0.8f) continue;      // waterfall / pool outlet / pool inlet
                Vector3 d = b - a;
                float len = new Vector2(d.x, d.z).magnitude;
                if (len < 2f) continue;
                // The petals ride the current along the stretch with a little sideways wobble; the
                // vertical speed follows the slope, so they stay on the water.
                float w = i < L.Water.Width.Count ? L.Water.Width[i] : 3f;
                float speed = 0.7f;
                // The box is 70% of the stream width across and 0.6 deep along the flow. The
                // lifetime len / speed lets a petal cover the stretch, for example 6 m at 0.7 m/s
                // is about 8.6 s.
                var v = Emitter(go.transform, mat, petalMesh, layer, "petal_stream", a + Vector3.up * 0.04f,
                    Quaternion.LookRotation(new Vector3(d.x, 0, d.z)), new Vector3(w * 0.7f, 0.01f, 0.6f), 36, len / speed).velocityOverLifetime;
                v.enabled = true; v.space = ParticleSystemSimulationSpace.Local;
                v.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                // The sink rate spreads the height difference over that same lifetime. For example
                // a 0.5 m fall over 6 m gives -0.5 / 8.57, about -0.058 m/s, so petals end at the
                // lower point and not above it or below it.
                float drop = (b.y - a.y) / (len / speed);
                v.y = new ParticleSystem.MinMaxCurve(drop, drop);
                v.z = new ParticleSystem.MinMaxCurve(speed * 0.85f, speed * 1.15f);
                streams++;
            }

            // 2. The rafts: a few heaps per pool. Each one is a small box of cards that circles the
            //    pool's centre slowly, with a small random drift on top.
            var pools = new List<(Vector3 c, float r)>(L.Water.Pools);
            // The log pool joins the list, and its radius is the smaller half-size, so heaps stay
            // inside its narrow side.
            if (L.Pool != null) pools.Add((new Vector3(L.Pool.Center.x, L.Pool.Water, L.Pool.Center.z), Mathf.Min(L.Pool.HalfWidth, L.Pool.HalfLength)));
            // The generator is seeded from the map seed, so every client with the same seed places
            // the rafts in the same spots.
            var rng = Rng.For(L.Seed, "hanaikada");
            foreach (var (c, pr) in pools)
            {
                // One heap for each 2.5 m of radius, held between 2 and 6. A 4 m pool gets 2 heaps
                // and a 20 m pool gets 6.
                int count = Mathf.Clamp(Mathf.RoundToInt(pr / 2.5f), 2, 6);
                for (int i = 0; i < count; i++)
                {
                    float ang = rng.Range(0, Mathf.PI * 2f), rad = rng.Range(0.2f, 0.7f) * pr;
                    var at = new Vector3(c.x + Mathf.Cos(ang) * rad, c.y + 0.04f, c.z + Mathf.Sin(ang) * rad);
                    float hs = rng.Range(1.2f, 2.4f);
                    var p = Emitter(go.transform, mat, petalMesh, layer, "petal_raft", at, Quaternion.identity,
                        new Vector3(hs, 0.01f, hs), 70, 70f).velocityOverLifetime;
                    p.enabled = true; p.space = ParticleSystemSimulationSpace.Local;
                    p.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f); p.orbitalY = new ParticleSystem.MinMaxCurve(0.012f, 0.02f); p.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
                    // The orbit offset moves the rotation centre from the emitter back to the pool
                    // centre, so each heap circles the pool and not its own middle.
                    p.orbitalOffsetX = new ParticleSystem.MinMaxCurve(c.x - at.x); p.orbitalOffsetY = new ParticleSystem.MinMaxCurve(0f); p.orbitalOffsetZ = new ParticleSystem.MinMaxCurve(c.z - at.z);
                    p.x = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f); p.y = new ParticleSystem.MinMaxCurve(0f, 0f); p.z = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f);
                    rafts++;
                }
            }
            report.Add($"hanaikada: petals drifting on {streams} calm stream stretches, {rafts} petal rafts on {pools.Count} pools");
        }

        private static ParticleSystem Emitter(Transform parent, Material mat, Mesh mesh, int layer, string name,
            Vector3 at, Quaternion rot, Vector3 box, int max, float life)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = rot;
            var ps = go.AddComponent<ParticleSystem>();
            // A new system starts playing straight away with its defaults; stopping and clearing
            // it first lets the settings below apply before any particle exists.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Prewarm makes the system start already full, instead of filling up after the island
            // appears.
            main.loop = true; main.prewarm = true;
            main.maxParticles = max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.9f, life * 1.1f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.14f);
            // Each piece needs its own turn, or a mesh-mode raft is the same shape stamped thirty times.
            main.startRotation3D = true;
            main.startRotationX = 0f; main.startRotationY = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f); main.startRotationZ = 0f;
            // Sakura pink, never one flat number.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1.0f, 0.93f, 0.96f, 1f), new Color(1.0f, 0.76f, 0.86f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var em = ps.emission;
            em.rateOverTime = max / life;                                       // keeps the system full over one lifetime
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box; sh.scale = box;
            // A slow turn around the vertical axis.
            var ro = ps.rotationOverLifetime;
            ro.enabled = true; ro.separateAxes = true; ro.y = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.06f), new GradientAlphaKey(1f, 0.9f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat; r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = mesh;
            // Local alignment keeps the mesh petals lying in the emitter's plane rather than
            // turning to face the camera.
            r.alignment = ParticleSystemRenderSpace.Local;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            ps.Play();
            return ps;
        }
    }
}
