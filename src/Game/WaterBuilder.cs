using System.Collections.Generic;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The mountain's water: one surface over every wet cell of the layout's water grid (river,
    /// log pool and basins), the plunge pools on their own material, and each waterfall as a
    /// flowing cascade with spray at its foot and a push strip down its face. Also the shared soft
    /// particle materials for mist, spray and sprites.
    /// </summary>
    public static class WaterBuilder
    {
        /// <summary>The slot's scenery as measured for this build, kept for the dev checks.</summary>
        public static SlotEnvironment Env;

        /// <summary>
        /// true = water over clefts as in 0.2.2 (A/B tests only). By default, outside the pools,
        /// water never stands more than <see cref="Cleft"/> over the ground under it: over a cleft
        /// the surface is laid down into it instead of hanging level across it.
        /// </summary>
        public static bool NoErode;

        private const float Cleft = 1.5f;
        // Cascade strands across a fall and vertex rows down it.
        private const int Cols = 6, Rows = 12;
        // Every eighth river point (12 m of river) is heard as a stream.
        private const int StreamStep = 8;

        private static Material _spray;
        private static readonly Dictionary<string, Material> Sprites = new Dictionary<string, Material>();

        /// <summary>
        /// Builds the water under <paramref name="root"/> and returns the layout-local points where
        /// it is heard: every fall's foot, exactly, and stream points along the river.
        /// </summary>
        public static List<Vector3> Build(MountainLayout L, Transform root, MaterialLibrary mats, int layer, List<string> report)
        {
            var sounds = new List<Vector3>();
            var holder = new GameObject("Water") { layer = layer };
            holder.transform.SetParent(root, false);
            var wp = L.Water;

            var (riverQuads, poolQuads) = L.WaterY != null ? Surface(L, holder.transform, mats, layer) : (0, 0);

            int pushed = 0;
            foreach (var (top, foot, width) in wp.Falls)
            {
                var dir = Flat(foot - top);
                Fall(holder.transform, top, foot, dir, width, layer, mats);
                if (FallPush.Add(holder.transform, L, top, foot, dir, width, layer)) pushed++;
                sounds.Add(foot);
            }
            for (int i = 0; i < wp.River.Count; i += StreamStep)
            {
                // A stream point close to a fall's foot would only double the fall.
                bool nearFall = false;
                foreach (var f in wp.Falls)
                    if ((f.Foot - wp.River[i]).sqrMagnitude < 36f) nearFall = true;
                if (!nearFall) sounds.Add(wp.River[i]);
            }

            report.Add($"water: {riverQuads} surface quads, {poolQuads} in {wp.Pools.Count} pools, {wp.Falls.Count} falls " +
                       $"({pushed} with a push strip), {sounds.Count} sound points{(NoErode ? ", level over clefts" : "")}");
            return sounds;
        }

        /// <summary>The grotto's own small waterfall, built like the mountain's.</summary>
        public static void GrottoFall(Transform parent, Vector3 top, Vector3 foot, Vector3 dir, float width, int layer,
            MaterialLibrary mats)
        {
            Fall(parent, top, foot, dir, width, layer, mats);
        }

        /// <summary>A soft white puff for mist and spray particles. Made once; null without a particle shader.</summary>
        public static Material SprayMaterial()
        {
            if (_spray != null) return _spray;
            var src = GrottoVfx.Mat(GrottoVfx.DotTex(), false);
            if (src == null) return null;
            return _spray = new Material(src) { name = "Sakura_spray" };
        }

        /// <summary>
        /// A transparent sprite material for particles and petal quads, wearing the texture (none for
        /// a null one). Made once per name; null without a particle shader.
        /// </summary>
        public static Material SpriteMaterial(string name, Texture2D tex)
        {
            if (Sprites.TryGetValue(name, out var m) && m != null) return m;
            var src = GrottoVfx.Mat(tex, false);
            if (src == null) return null;
            return Sprites[name] = new Material(src) { name = name };
        }

        // ------------------------------------------------------------------ the surface

        /// <summary>
        /// A quad for every grid cell whose four corners are wet, at each corner's water level.
        /// Quads inside a plunge pool go to the pool mesh, all others to the main surface.
        /// </summary>
        private static (int river, int pool) Surface(MountainLayout L, Transform parent, MaterialLibrary mats, int layer)
        {
            var g = L.Terrain;
            var wy = L.WaterY;
            var river = new MeshBuilder();
            var pool = new MeshBuilder();
            var riverAt = new Dictionary<int, int>();
            var poolAt = new Dictionary<int, int>();
            int nRiver = 0, nPool = 0;
            var white = new Color32(255, 255, 255, 255);

            int Vert(MeshBuilder mb, Dictionary<int, int> at, int i, int j)
            {
                int k = g.Idx(i, j);
                if (at.TryGetValue(k, out int v)) return v;
                float x = g.Xof(i), z = g.Zof(j), y = wy[k];
                // Outside the basins the surface stands at most Cleft over the ground.
                if (!NoErode && !Basin(L, x, z) && g.Y[k] < y - Cleft) y = g.Y[k] + Cleft;
                return at[k] = mb.Vert(new Vector3(x, y, z), Vector3.up, new Vector2(x, z) * 0.1f, white);
            }

            for (int j = 0; j + 1 < g.H; j++)
                for (int i = 0; i + 1 < g.W; i++)
                {
                    if (float.IsNaN(wy[g.Idx(i, j)]) || float.IsNaN(wy[g.Idx(i + 1, j)]) ||
                        float.IsNaN(wy[g.Idx(i, j + 1)]) || float.IsNaN(wy[g.Idx(i + 1, j + 1)])) continue;
                    bool inPool = InPool(L, g.Xof(i) + g.Cell * 0.5f, g.Zof(j) + g.Cell * 0.5f);
                    var mb = inPool ? pool : river;
                    var at = inPool ? poolAt : riverAt;
                    int a = Vert(mb, at, i, j), b = Vert(mb, at, i + 1, j);
                    int c = Vert(mb, at, i + 1, j + 1), d = Vert(mb, at, i, j + 1);
                    // Wound to face up, as MeshBuilder.Quad does.
                    mb.Tri("water", a, c, b);
                    mb.Tri("water", a, d, c);
                    if (inPool) nPool++; else nRiver++;
                }
            Piece(parent, "water_surface", river, mats.Get("water"), layer);
            Piece(parent, "water_surface_pool", pool, mats.Get("water_pool"), layer);
            return (nRiver, nPool);
        }

        private static bool InPool(MountainLayout L, float x, float z)
        {
            foreach (var (pos, radius) in L.Water.Pools)
                if (new Vector2(x - pos.x, z - pos.z).sqrMagnitude < radius * radius) return true;
            return false;
        }

        /// <summary>The deep water that is meant to be deep: the plunge pools and the log pool's basin.</summary>
        private static bool Basin(MountainLayout L, float x, float z)
        {
            if (InPool(L, x, z)) return true;
            var p = L.Pool;
            // The log pool's water bodies reach 3 m past its near end.
            return p != null && Mathf.Abs(x - p.Center.x) <= p.HalfWidth + 1f &&
                   z >= p.Center.z - p.HalfLength - 4f && z <= p.Center.z + p.HalfLength + 1f;
        }

        /// <summary>The builder's mesh as an unshadowed object under the parent; null when it is empty.</summary>
        private static GameObject Piece(Transform parent, string name, MeshBuilder mb, Material mat, int layer)
        {
            if (mb.VertexCount == 0) return null;
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh(name);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        // ------------------------------------------------------------------ the falls

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A fall straight down has no run of its own; the water runs down the mountain, -z.
            return v.sqrMagnitude > 0.01f ? v.normalized : Vector3.back;
        }

        /// <summary>
        /// A "Waterfall" at the lip, facing down the fall: its cascade is two layers of strands
        /// (front, then back a little nearer the rock), each strand a ribbon of Rows vertex pairs
        /// curving out over the lip and down to the foot. FallFlow scrolls their uvs.
        /// </summary>
        private static GameObject Fall(Transform parent, Vector3 top, Vector3 foot, Vector3 dir, float width, int layer,
            MaterialLibrary mats)
        {
            var go = new GameObject("Waterfall") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = top;
            go.transform.localRotation = Quaternion.LookRotation(dir, Vector3.up);
            // The foot in the fall's own frame: x across, y up, z out over the lip.
            var f = Quaternion.Inverse(go.transform.localRotation) * (foot - top);
            float drop = Mathf.Max(0.5f, -f.y);

            var mb = new MeshBuilder();
            var white = new Color32(255, 255, 255, 255);
            for (int layerIx = 0; layerIx < 2; layerIx++)
            {
                bool back = layerIx == 1;
                float spread = back ? 0.85f : 1f, behind = back ? -0.35f : 0f;
                for (int c = 0; c < Cols; c++)
                {
                    // Strands overlap by a fifth and wander a little, each on its own phase.
                    float mid = ((c + 0.5f) / Cols - 0.5f) * width * spread;
                    float half = width * spread * 0.6f / Cols;
                    float phase = c * 1.7f + layerIx * 0.9f;
                    int first = mb.VertexCount;
                    for (int r = 0; r < Rows; r++)
                    {
                        float v = r / (float)(Rows - 1);
                        // Thrown level off the lip, then falling: out with the root of the drop.
                        float x = mid * (1f + 0.2f * v) + f.x * v + Mathf.Sin(v * 4f + phase) * 0.15f;
                        float z = f.z * Mathf.Sqrt(v) + behind;
                        float y = -drop * v;
                        float h = half * (1f + 0.3f * v);
                        // v runs 1 per 3 m down the fall, offset per strand so they don't scroll in step.
                        float tv = -drop * v / 3f + phase * 0.37f;
                        mb.Vert(new Vector3(x - h, y, z), Vector3.forward, new Vector2(0f, tv), white);
                        mb.Vert(new Vector3(x + h, y, z), Vector3.forward, new Vector2(1f, tv), white);
                    }
                    for (int r = 0; r + 1 < Rows; r++)
                    {
                        int l0 = first + r * 2, r0 = l0 + 1, l1 = l0 + 2, r1 = l0 + 3;
                        // Wound to face out, toward someone looking back up the fall.
                        mb.Tri("waterfall", l0, r1, r0);
                        mb.Tri("waterfall", l0, l1, r1);
                    }
                }
            }
            var cascade = Piece(go.transform, "waterfall_cascade", mb, mats.Get("waterfall"), layer);
            cascade.AddComponent<FallFlow>().Init(cascade.GetComponent<MeshFilter>().sharedMesh, mb.UV, Cols, Rows, drop);

            Spray(go.transform, f, width, drop);
            return go;
        }

        /// <summary>White water thrown up where the fall lands.</summary>
        private static void Spray(Transform fall, Vector3 foot, float width, float drop)
        {
            var mat = SprayMaterial();
            if (mat == null) return;
            var ps = GrottoVfx.Make("waterfall_spray", fall, foot + Vector3.up * 0.2f, mat, 80, ParticleSystemSimulationSpace.Local);
            var main = ps.main;
            main.loop = true;
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f + drop * 0.05f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startColor = new Color(0.95f, 0.98f, 1f, 0.35f);
            main.gravityModifier = 0.05f;
            var em = ps.emission;
            // Taller falls throw more: 12 a second from a 3 m fall, 30 from a 20 m one.
            em.rateOverTime = Mathf.Lerp(12f, 30f, Mathf.InverseLerp(3f, 20f, drop));
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(width * 0.8f, 0.2f, 1f);
            GrottoVfx.Fade(ps, 0.15f);
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }
    }
}
