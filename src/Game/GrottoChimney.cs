/*
 * Builds the way out of an underground grotto and the light effects inside it. Build reads the
 * grotto holder and plan and puts bounce pads on tall mushroom caps. It then either plugs the
 * opening or uses the chimney top's height above the grotto to build a ring-stitched tube mesh
 * (only above 15.2 m) and a spiral of shelf mushrooms with their own pads. Bouncers and Shelves
 * are static counters that Build zeroes, Bouncy and ShelfShrooms raise, and the report line reads.
 * GrottoGodRays is a separate component: Init builds the ray meshes and the floor disc, and Update
 * rewrites their vertex alpha every frame from the main camera's position.
 */
using System.Collections.Generic;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// The way up out of the grotto. Bounce pads sit on the grotto's mushroom caps.
    /// A rough ring-built tube runs from the grotto up to the chimney top and flares
    /// out onto the surrounding ground. Shelf mushrooms with their own pads follow
    /// the tube's inner wall. Where the plan found no chimney (ChimneyTop NaN), a
    /// plug closes the opening instead.
    /// </summary>
    public static class GrottoChimney
    {
        /// <summary>Bounce pads built (caps and shelves), for the report.</summary>
        public static int Bouncers;

        /// <summary>Shelf mushrooms built, for the report.</summary>
        public static int Shelves;

        /// <summary>
        /// Puts bounce pads on the grotto's caps. Without a chimney top it plugs the
        /// opening. Otherwise it builds the tube when the chimney is tall enough and
        /// lines it with shelf mushrooms.
        /// </summary>
        public static void Build(SanctuaryState s, MaterialLibrary mats, int layer, List<string> rep)
        {
            // Zeroing here makes the report count only this build; Bouncy keeps raising Bouncers
            // afterwards, including for shelf pads.
            Shelves = 0;
            Bouncers = 0;
            Transform H = GrottoBuilder.Holder != null ? GrottoBuilder.Holder.transform : null;
            GrottoPlan p = s.Layout.Grotto;
            // A missing holder or plan ends the build with both counters at zero and no report
            // line.
            if (H == null || p == null) return;
            // Cap pads are placed before the plug or tube choice, so they exist in both cases.
            // Bouncers was just zeroed, so the returned count equals what Bouncy already added.
            Bouncers = Bounces(H, layer);

            // NaN marks "no chimney". NaN never compares equal to itself, so IsNaN is needed here.
            if (float.IsNaN(p.ChimneyTop))
            {
                Plug(H, mats, layer);
                rep.Add($"grotto: {Bouncers} bouncing mushrooms, chimney plugged ({p.ChimneyWhy})");
                return;
            }

            // Chimney height above the grotto origin, e.g. top 40 with Pos.y 22 gives 18 m.
            float ht = p.ChimneyTop - p.Pos.y;

            // Tube rings start at 10.5 m, so shorter chimneys get no tube. With ht 14, for
            // example, only the shelf loop runs, and it yields one shelf at y 9.1.
            if (ht > 15.2f)
                Tube(s, p, H, mats, layer, ht);

            ShelfShrooms(H, mats, layer, ht);

            rep.Add($"grotto: {Bouncers} bouncing mushrooms, chimney {ht:F1} m high with {Shelves} shelf mushrooms");
        }

        /// <summary>
        /// A loaded vanilla bounce shroom's CollisionModifier to copy settings from.
        /// The search runs once; the result is null when none is loaded.
        /// </summary>
        private static CollisionModifier Vanilla()
        {
            // _searched is set before searching, so a search that finds nothing is not repeated
            // and the cached null is returned afterwards.
            if (_searched) return _vanilla;
            _searched = true;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
            // active scene objects.
            foreach (CollisionModifier m in Resources.FindObjectsOfTypeAll<CollisionModifier>())
            {
                if (m == null || m.bounceSFX == null) continue;
                // The first modifier whose bounce sound name contains the shroom name and whose
                // knockback is positive wins.
                if (m.bounceSFX.name.Contains("BounceShroom") && m.knockback > 0f) { _vanilla = m; break; }
            }
            Plugin.Log.LogInfo(_vanilla != null
                ? $"bounce: vanilla shroom found ({_vanilla.name}: knockback {_vanilla.knockback}, coroutine {_vanilla.useBounceCoroutine}, fwd {_vanilla.knockbackTowardsFwdVector})"
                : "bounce: no vanilla shroom loaded, own settings");
            return _vanilla;
        }
        /// <summary>
        /// Shared across all calls; once true, later pads reuse _vanilla without searching.
        /// </summary>
        private static bool _searched;
        private static CollisionModifier _vanilla;

        /// <summary>Knockback of the pads when no vanilla shroom is loaded.</summary>
        public static float Knockback = 34f;

        /// <summary>Multiplier on the vanilla shroom's knockback.</summary>
        public static float Strength = 1f;

        /// <summary>
        /// A bounce pad: a thin box trigger facing up just under the given top. It
        /// takes the vanilla shroom's settings where one is loaded and its own
        /// otherwise. Fall damage is prevented on knockback.
        /// </summary>
        public static GameObject Bouncy(Transform parent, Vector3 worldTop, float radius, int layer, string name)
        {
            GameObject g = new GameObject(name) { layer = layer };
            // worldPositionStays is true and the next line sets a world position, so the pad lands
            // at worldTop whatever the parent's transform.
            g.transform.SetParent(parent, true);
            // The box is 0.3 m deep, so its upper face ends 0.12 - 0.15 = 0.03 m above worldTop.
            g.transform.position = worldTop - Vector3.up * 0.12f;
            // Turns the box's local z (its thin 0.3 m side) to world up, so the forward vector of
            // the pad points up.
            g.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            // The square side is 1.7 × radius, e.g. radius 0.75 gives a 1.275 m pad.
            g.AddComponent<BoxCollider>().size = new Vector3(radius * 1.7f, radius * 1.7f, 0.3f);
            CollisionModifier m = g.AddComponent<CollisionModifier>();
            // Vanilla() is called for every pad but searches only the first time.
            CollisionModifier v = Vanilla();
            m.applyEffects = true;
            m.damage = 0f;
            m.standable = false;
            m.useBounceCoroutine = v != null ? v.useBounceCoroutine : true;
            // Strength scales only the two knockback values taken from a vanilla shroom; the
            // fallback Knockback is used unscaled.
            m.knockback = v != null ? v.knockback * Strength : Knockback;
            m.ragdolledKnockback = v != null ? v.ragdolledKnockback * Strength : 60f;
            m.knockbackTowardsFwdVector = v != null ? v.knockbackTowardsFwdVector : 0.85f;
            m.superBouncePow = v != null ? v.superBouncePow : 2f;
            m.sinceGroundedOffset = v != null ? v.sinceGroundedOffset : -0.5f;
            // bounceDotMinimum is fixed at 0.2 even when a vanilla shroom supplies the other
            // settings.
            m.bounceDotMinimum = 0.2f;
            m.staminaBackOnBounce = v != null ? v.staminaBackOnBounce : 0.15f;
            m.cooldown = v != null ? v.cooldown : 0.5f;
            m.preventFallDamageIfKnockback = true;
            m.bounceSFX = v != null ? v.bounceSFX : GameSounds.Sfx("SFXI BounceShroom");
            if (Plugin.DevMode)
            {
                // In dev mode each pad logs hits by the local character with its fall time, time
                // since grounded and vertical speed.
                m.onCollide += (ch, mod, col, part) =>
                {
                    if (ch != null && ch.IsLocal)
                        Plugin.Log.LogInfo($"bounce pad {mod.name}: hit, fall {ch.data.fallSeconds:F1}, sinceGrounded {ch.data.sinceGrounded:F2}, vel {ch.data.avarageVelocity.y:F1}");
                };
            }
            // Counts every pad built, cap or shelf, so the final report total covers both.
            Bouncers++;
            return g;
        }

        /// <summary>
        /// Puts a pad on top of every grotto mushroom at least 1.4 m tall. Returns
        /// how many it built.
        /// </summary>
        private static int Bounces(Transform H, int layer)
        {
            // Pushes pending transform changes into the physics scene before colliders are added
            // under the holder.
            Physics.SyncTransforms();
            int before = Bouncers;
            // Children are copied into a list first, because Bouncy adds new children to H while
            // the loop runs.
            List<Transform> kids = new List<Transform>();
            foreach (Transform t in H) kids.Add(t);
            foreach (Transform t in kids)
            {
                if (!t.name.StartsWith("grotto_beni_kinoko") && !t.name.StartsWith("grotto_hikari_take")) continue;
                Renderer[] rs = t.GetComponentsInChildren<Renderer>();
                if (rs.Length == 0) continue;
                // Starts from the first renderer's bounds and encapsulates the rest, so the box
                // covers the whole mushroom.
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                if (b.size.y < 1.4f) continue;
                // Uses 0.85 of the smaller horizontal half-extent, e.g. extents 1.2 and 0.9 give
                // radius 0.765 and a 1.3 m pad.
                float rad = Mathf.Min(b.extents.x, b.extents.z) * 0.85f;
                // The pad's top sits 0.05 m above the cap's highest point.
                Bouncy(H, new Vector3(b.center.x, b.max.y + 0.05f, b.center.z), rad, layer, "bounce_cap_" + t.name);
            }
            return Bouncers - before;
        }

        /// <summary>
        /// Chimney axis in holder-local space; the tube, shelves and plug are all placed relative
        /// to it.
        /// </summary>
        private static Vector3 Axis => GrottoShape.Chimney;

        /// <summary>
        /// The chimney tube. Rings run one metre apart from 10.5 m up to the top.
        /// A lip and a rim sit at the top, then two rings follow the ground outward
        /// and grow wider where the ground lies below the top.
        /// </summary>
        private static void Tube(SanctuaryState s, GrottoPlan plan, Transform H, MaterialLibrary mats, int layer, float top)
        {
            HeightGrid g = s.Layout.Terrain;
            // Inner radius R; Ro = 2.9 m is the rim and Rf = 4.5 m the outer flare.
            float R = 2.1f;
            float Ro = R + 0.8f;
            float Rf = R + 2.4f;
            float bottom = 10.5f;
            // XOR with a constant gives this noise a stream of its own for each seed.
            Noise2 noise = new Noise2(s.Seed ^ 50202ul);
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color32> cols = new List<Color32>();
            List<int> tris = new List<int>();

            // Ground height around the axis relative to the grotto; the top outside the grid.
            float Ground(float a, float r)
            {
                // Ground takes the point at angle a and radius r around the axis and samples the
                // terrain in slot coordinates. Outside the grid it returns top, so Spill there is
                // zero.
                Vector3 local = Axis + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                Vector3 slot = plan.ToSlot(local);
                if (!g.Contains(slot.x, slot.z)) return top;
                return g.Sample(slot.x, slot.z) - plan.Pos.y;
            }

            // Radial jitter of up to about ±0.18 × rough metres. The noise input mixes angle and
            // height so neighbouring rings differ.
            float Rough(float a, float y) => 0.18f * noise.Sample(Mathf.Cos(a) * 2f + y * 0.21f, Mathf.Sin(a) * 2f + y * 0.13f);

            // Adds 37 vertices (i = 0..36). The last one repeats the first angle, so the UV seam
            // can wrap. It returns the first index. With follow set, y is ignored and the ring
            // sits on the ground plus lift. grow widens the radius per angle.
            int Ring(float r0, float y, float rough, float yOff = 0f, bool follow = false, float lift = 0f, System.Func<float, float> grow = null)
            {
                int first = verts.Count;
                for (int i = 0; i <= 36; i++)
                {
                    float ang = i * Mathf.PI * 2f / 36f;
                    float rr = r0 + (grow != null ? grow(ang) : 0f);
                    float yy = follow ? Ground(ang, rr) + lift : y + yOff;
                    float rad = rr + Rough(ang, yy) * rough;
                    verts.Add(Axis + new Vector3(Mathf.Cos(ang) * rad, yy, Mathf.Sin(ang) * rad));
                    // u scales with ring radius so texture density stays similar on wider rings; v
                    // is height × 0.25.
                    uvs.Add(new Vector2(i / 36f * rr * 1.6f, yy * 0.25f));
                    // Grey vertex shade from noise, clamped to 150–240.
                    byte shade = (byte)Mathf.Clamp(200f + 40f * Rough(ang, yy * 1.7f), 150f, 240f);
                    cols.Add(new Color32(shade, shade, shade, 255));
                }
                return first;
            }

            void Stitch(int a, int b, bool flip)
            {
                // Joins ring a to ring b with 36 quads of two triangles each. d + 1 and e + 1
                // reach the repeated seam vertex, so no extra wrap is needed. flip picks the
                // winding, and every call here passes true.
                for (int i = 0; i < 36; i++)
                {
                    int d = a + i;
                    int e = b + i;
                    if (!flip)
                        tris.AddRange(new[] { d, e, d + 1, d + 1, e, e + 1 });
                    else
                        tris.AddRange(new[] { d, d + 1, e, d + 1, e + 1, e });
                }
            }

            // How far the ground 4.9 m from the axis lies below the top, or zero. Ground 2 m below
            // gives apron growth 0.9 m and foot growth 1.3 m.
            float Spill(float a) => Mathf.Max(0f, top - Ground(a, Ro + 2f));

            // Rings run every metre while h < top. With top 18, body rings sit at 10.5 to 17.5 and
            // the lip at 18.
            int prev = Ring(R, bottom, 1f);
            for (float h = bottom + 1f; h < top; h++)
            {
                int next = Ring(R, h, 1f);
                Stitch(prev, next, true);
                prev = next;
            }
            int lip = Ring(R, top, 0.6f);
            Stitch(prev, lip, true);
            // The rim flares 0.8 m wider and rises 0.25 m above the top, then the shoulder drops
            // to 0.2 m below it.
            int rim = Ring(Ro, top + 0.25f, 0.8f);
            Stitch(lip, rim, true);
            int shoulder = Ring(Ro + 0.6f, top - 0.2f, 2.2f);
            Stitch(rim, shoulder, true);
            // The apron sits 4.1 m out plus spill growth, lifted 0.35 m off the ground; the y
            // argument of 0 is ignored because follow is set.
            int apron = Ring(Ro + 1.2f, 0f, 3f, 0f, true, 0.35f, a => Spill(a) * 0.45f);
            Stitch(shoulder, apron, true);
            // The foot is 5.3 m out plus growth and 0.4 m below the ground, so the outer edge
            // sinks into the terrain.
            int foot = Ring(Rf + 0.8f, 0f, 2.5f, 0f, true, -0.4f, a => Spill(a) * 0.65f);
            Stitch(apron, foot, true);

            // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit.
            Mesh mesh = new Mesh { name = "grotto_chimney", indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Tangents are computed after normals, because they use both the normals and UVs.
            mesh.RecalculateTangents();

            GameObject go = new GameObject("grotto_chimney") { layer = layer };
            // worldPositionStays is false, so the holder-local vertex positions line up with the
            // grotto.
            go.transform.SetParent(H, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mats.Get("ground");
            mr.shadowCastingMode = ShadowCastingMode.TwoSided;
            // The collider uses the same mesh, so the tube walls and rim are solid.
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            if (s.Frame.GroundMaterial != null)
                mc.sharedMaterial = s.Frame.GroundMaterial;
        }

        /// <summary>
        /// Shelf mushrooms up the chimney wall, 3.6 m apart on a spiral. Each carries a
        /// bounce pad, and every second one also holds a cyan glow light.
        /// </summary>
        private static void ShelfShrooms(Transform H, MaterialLibrary mats, int layer, float top)
        {
            // The shelf still gets its pad and light when no template is found; only the mushroom
            // model is skipped.
            GameObject template = PropBuilder.Template("hikari_take_1", mats, layer, H);
            float R = 2.1f;
            int n = 0;
            // Shelves start at 9.1 m, 3.6 m apart, while y stays below top - 1.8. With top 18 that
            // gives y 9.1 and 12.7.
            for (float y = 9.1f; y < top - 1.8f; y += 3.6f, n++)
            {
                // Each shelf turns 2.4 rad further around than the last, so consecutive shelves
                // never stack directly above each other.
                float ang = n * 2.4f + 0.6f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // The shelf origin sits 0.15 m inside the 2.1 m wall radius.
                Vector3 at = Axis + dir * (R - 0.15f) + Vector3.up * y;
                GameObject shelf = new GameObject("chimney_shelf_" + n) { layer = layer };
                shelf.transform.SetParent(H, false);
                shelf.transform.localPosition = at;
                if (template != null)
                {
                    GameObject m = UnityEngine.Object.Instantiate(template, shelf.transform, false);
                    m.transform.localPosition = -dir * 0.25f;
                    // Tilts the cap from straight up towards the axis (up × 1.6 minus the outward
                    // direction).
                    m.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (Vector3.up * 1.6f - dir).normalized);
                    m.transform.localScale = Vector3.one * 0.55f;
                    m.SetActive(true);
                }
                // Holder-local point 1.1 m from the axis and 0.6 m above the shelf, converted to
                // world space because Bouncy takes a world position.
                Vector3 pad = H.TransformPoint(Axis + dir * (R - 1f) + Vector3.up * (y + 0.6f));
                Bouncy(shelf.transform, pad, 0.75f, layer, "bounce_shelf");
                // Even-numbered shelves (0, 2, 4 …) get the glow light.
                if (n % 2 == 0)
                {
                    GameObject glow = new GameObject("glow") { layer = layer };
                    glow.transform.SetParent(shelf.transform, false);
                    glow.transform.localPosition = -dir * 0.9f + Vector3.up * 0.8f;
                    Light l = glow.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = new Color(0.4f, 1f, 0.85f);
                    l.range = 5.5f;
                    l.intensity = 1.6f;
                    l.shadows = LightShadows.None;
                }
                Shelves++;
            }
        }

        /// <summary>A flat ground-coloured cylinder that closes the opening when there is no chimney.</summary>
        private static void Plug(Transform H, MaterialLibrary mats, int layer)
        {
            // CreatePrimitive also adds its default collider, so the plug blocks movement as well
            // as closing the view.
            GameObject plug = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            plug.name = "grotto_chimney_plug";
            plug.layer = layer;
            plug.transform.SetParent(H, false);
            plug.transform.localPosition = Axis + Vector3.up * 8.7f;
            // The unit cylinder becomes 5.46 m across and 2.4 m tall, wider than the 4.2 m tube
            // bore.
            plug.transform.localScale = new Vector3(5.46f, 1.2f, 5.46f);
            plug.GetComponent<MeshRenderer>().sharedMaterial = mats.Get("ground");
        }
    }

    /// <summary>
    /// Godrays along the grotto's light shaft. There is one central tapered tube and
    /// six thinner ones, slightly offset and tilted. The renderer is additive and
    /// two-sided, and each vertex is brightest where the camera sees the tube
    /// edge-on. Brightness pulses slowly, and a glowing disc on the floor under the
    /// shaft breathes with it.
    /// </summary>
    public sealed class GrottoGodRays : MonoBehaviour
    {
        /// <summary>Builds the ray tubes and the floor disc.</summary>
        public void Init(int layer)
        {
            // A new Material instance, so the colour and cull changes below stay off the base
            // material.
            _mat = new Material(GrottoVfx.Mat(Streaks(), add: true)) { name = "Sakura_godrays" };
            if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", new Color(1.7f, 0.95f, 0.45f));
            // Setting _Cull to 0 turns culling off, so both sides of the tubes render.
            if (_mat.HasProperty("_Cull")) _mat.SetFloat("_Cull", 0f);
            Vector3 mid = GrottoShape.LightShaft + GrottoShape.BeamDir * 11f;
            // The fixed seed gives the same ray layout on every run.
            System.Random rng = new System.Random(7781);
            float ran(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // Entry one is the central tube with fixed radii; six random thinner tubes follow.
            var spec = new List<(Vector2 Axis, float R0, float R1, float Str, float Phase)> { (Vector2.zero, 0.5f, 1.9f, 1f, 0.55f) };
            for (int a = 0; a < 6; a++)
                spec.Add((new Vector2(ran(-1.3f, 1.3f), ran(-0.8f, 0.8f)), ran(0.1f, 0.24f), ran(0.35f, 0.8f), ran(0.7f, 1.02f), ran(0.35f, 0.7f)));
            // Tubes run from mid back toward the light source, opposite BeamDir; U and V span the
            // plane across that direction.
            Vector3 sun = -GrottoShape.BeamDir;
            Vector3 U = Vector3.Cross(sun, Vector3.forward).normalized;
            Vector3 V = Vector3.Cross(sun, U).normalized;
            foreach (var sp in spec)
            {
                // Each tube's direction is tilted by up to 0.05 along U and V.
                Vector3 dir = (sun + U * ran(-.05f, .05f) + V * ran(-.05f, .05f)).normalized;
                Vector3 start = mid + U * sp.Axis.x + V * sp.Axis.y;
                // Length is 11 × Str, e.g. Str 0.8 gives 8.8 m. The phase passed to Build is a
                // fresh random draw from 0 to 6.28.
                _shafts.Add(Build(start, dir, 11f * sp.Str, sp.R0, sp.R1, sp.Str, ran(0, 6.28f), layer));
            }
            // Bright diffuse floor disc under the shaft
            GameObject fg = new GameObject("grotto_godray_floor") { layer = layer };
            fg.transform.SetParent(transform, false);
            fg.transform.localPosition = GrottoShape.LightShaft + Vector3.up * 0.06f;
            // Unit quad stretched to 4.6 × 3.6 m; Update rescales it around these sizes.
            fg.transform.localScale = new Vector3(4.6f, 1f, 3.6f);
            fg.AddComponent<MeshFilter>().sharedMesh = Disc();
            MeshRenderer fr = fg.AddComponent<MeshRenderer>();
            Material floorMat = new Material(GrottoVfx.Mat(GrottoVfx.DotTex(), add: true)) { name = "Sakura_godray_floor" };
            if (floorMat.HasProperty("_BaseColor")) floorMat.SetColor("_BaseColor", new Color(1.1f, 0.74f, 0.38f, 0.6f));
            if (floorMat.HasProperty("_Cull")) floorMat.SetFloat("_Cull", 0f);
            fr.sharedMaterial = floorMat;
            fr.shadowCastingMode = ShadowCastingMode.Off;
            _floor = fg.transform;
        }

        private GrottoGodRays.Shaft Build(Vector3 start, Vector3 dir, float length, float r0, float r1, float strength, float phase, int layer)
        {
            GameObject go = new GameObject("grotto_godray") { layer = layer };
            go.transform.SetParent(transform, false);
            // Falls back to world right when dir is nearly vertical and its cross product with up
            // vanishes.
            Vector3 u = Vector3.Cross(dir, Vector3.up).sqrMagnitude > 0.0001f ? Vector3.Cross(dir, Vector3.up).normalized : Vector3.right;
            Vector3 v = Vector3.Cross(dir, u).normalized;
            // (28 + 1) × (10 + 1) = 319 vertices, with a repeated seam column per ring.
            int n = (Segs + 1) * (Rings + 1);
            // Cols starts transparent, so tubes stay invisible until the first Update writes
            // alpha.
            Shaft s = new Shaft { Verts = new Vector3[n], Normals = new Vector3[n], Along = new float[n], Cols = new Color[n], Strength = strength, Phase = phase };
            Vector2[] uv = new Vector2[n];
            var tris = new List<int>();
            for (int j = 0; j <= Rings; j++)
            {
                float t = j / (float)Rings;
                // The radius widens linearly from r0 at the start to r1 at the far end.
                float r = Mathf.Lerp(r0, r1, t);
                Vector3 c = start + dir * (length * t);
                for (int i = 0; i <= Segs; i++)
                {
                    float th = i / (float)Segs * Mathf.PI * 2f;
                    Vector3 radial = u * Mathf.Cos(th) + v * Mathf.Sin(th);
                    int idx = j * (Segs + 1) + i;
                    s.Verts[idx] = c + radial * r;
                    s.Normals[idx] = radial;
                    s.Along[idx] = t;
                    // u wraps the streak texture three times around the tube, shifted by phase; v
                    // runs 0 to 0.6 along it.
                    uv[idx] = new Vector2(i / (float)Segs * 3f + phase, t * 0.6f);
                }
            }
            for (int j = 0; j < Rings; j++)
                for (int i = 0; i < Segs; i++)
                {
                    int a = j * (Segs + 1) + i, b = a + 1, c = a + Segs + 1, d = c + 1;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }
            Mesh mesh = new Mesh { name = "sakura_godray" };
            mesh.vertices = s.Verts;
            mesh.normals = s.Normals;
            mesh.uv = uv;
            mesh.colors = s.Cols;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Bounds grow by 2 m so tubes are not culled while near the edge of view.
            mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * 2f);
            s.Mesh = mesh;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return s;
        }

        /// <summary>
        /// Per frame: brightness follows view-angle alignment with this camera per
        /// ray, gently pulsing; the floor disc breathes with it.
        /// </summary>
        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // Eye position in this component's space, the same space as the shaft vertices, whose
            // objects have identity local transforms.
            Vector3 eye = transform.InverseTransformPoint(cam.transform.position);
            // Beyond 90 m from the hall centre, colours are left at their last values.
            if ((eye - GrottoShape.HallMid).sqrMagnitude > 90f * 90f) return; // too far away to matter in the scene
            float t = Time.time;
            foreach (Shaft s in _shafts)
            {
                // Slow pulse between about 0.82 and 1.0, offset per shaft by Phase.
                float pulse = 0.82f + 0.18f * Mathf.PerlinNoise(t * 0.35f, s.Phase);
                for (int i = 0; i < s.Verts.Length; i++)
                {
                    // align is 1 when the view direction lies along the vertex normal and 0 when
                    // it is perpendicular.
                    float align = Mathf.Abs(Vector3.Dot((eye - s.Verts[i]).normalized, s.Normals[i]));
                    // Cubing sharpens the falloff, e.g. align 0.8 gives 0.512.
                    float facing = align * align * align;
                    float along = s.Along[i];
                    // Fades in over the first 18 % of the length, stays full to 55 %, and fades to
                    // zero at the end; along 0.09 gives 0.5.
                    float fade = Mathf.SmoothStep(0f, 1f, along / 0.18f) * (1f - Mathf.SmoothStep(0f, 1f, (along - 0.55f) / 0.45f));
                    float mul = s.Strength * pulse * facing * fade * 0.5f;
                    // RGB stays white and alpha carries all brightness for the additive material.
                    s.Cols[i] = new Color(1f, 1f, 1f, mul);
                }
                // Reassigning the array sends the new colours to the mesh.
                s.Mesh.colors = s.Cols;
            }
            if (_floor != null)
            {
                // The floor disc scale breathes by ±5 % with a period of about 10.5 s.
                float s = 1f + 0.05f * Mathf.Sin(t * 0.6f);
                _floor.localScale = new Vector3(4.6f * s, 1f, 3.6f * s);
            }
        }

        private static Texture2D Streaks()
        {
            if (_streaks != null) return _streaks;
            // A 128 × 4 texture; only x varies, and Repeat wrap lets the streaks tile around the
            // tube.
            _streaks = new Texture2D(128, 4, TextureFormat.RGBA32, mipChain: true) { name = "sakura_godray_streaks", wrapMode = TextureWrapMode.Repeat };
            Color32[] p = new Color32[512];
            for (int x = 0; x < 128; x++)
            {
                float v = x / 128f;
                // Two products of sines plus Perlin noise, clamped to 0–1 and stored as alpha.
                float w = 0.45f + 0.3f * Mathf.Sin(v * Mathf.PI * 2f * 3f) * Mathf.Sin(v * Mathf.PI * 2f * 7f + 1f) + 0.25f * Mathf.PerlinNoise(v * 24f, 0.5f);
                for (int y = 0; y < 4; y++) p[y * 128 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(w) * 255f));
            }
            _streaks.SetPixels32(p);
            // Builds the mipmaps and then marks the texture non-readable, dropping its CPU copy.
            _streaks.Apply(true, true);
            return _streaks;
        }

        private static Mesh Disc()
        {
            // One quad mesh is cached and shared by every instance.
            if (_disc != null) return _disc;
            Mesh m = new Mesh { name = "sakura_godray_disc" };
            m.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(.5f, 0, .5f), new Vector3(-.5f, 0, .5f) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return _disc = m;
        }

        private Material _mat;
        private Transform _floor;
        /// <summary>
        /// Segs and Rings set the tube resolution and the vertex count used in Build.
        /// </summary>
        private const int Segs = 28;
        private const int Rings = 10;
        private static Texture2D _streaks;
        private static Mesh _disc;

        private readonly List<GrottoGodRays.Shaft> _shafts = new List<GrottoGodRays.Shaft>();

        /// <summary>
        /// CPU-side arrays for each ray, kept so Update can rewrite colours without reading them
        /// back from the mesh.
        /// </summary>
        private sealed class Shaft
        {
            public float Phase;
            public float[] Along;
            public Color[] Cols;
            public Mesh Mesh;
            public Vector3[] Normals;
            public float Strength;
            public Vector3[] Verts;
        }
    }
}
