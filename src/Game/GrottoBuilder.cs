using System;
using System.Collections.Generic;
using System.Linq;
using SakuraSanctuary.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SakuraSanctuary.Game
{
    /// Builds the cave inside each mountain that has one: the rock shell, the wisteria curtain,
    /// mushrooms, lanterns, water, fish and lights.
    public static class GrottoBuilder
    {
        public static GameObject Holder;
        public static Gen.GrottoPlan Plan;

        // Handed over to the rest of the cave code rather than passed through every method signature.
        internal static MaterialLibrary Mats;
        internal static Transform Templates;
        internal static int Layer;

        public static void Build(SanctuaryState s, MaterialLibrary mats, int layer, Transform parent, List<string> rep)
        {
            // Cleared first so that, if this mountain has no grotto or the shell is missing,
            // Inside and CameraInside report false instead of testing against the last mountain's
            // cave.
            Holder = null;
            // Every static the cave has left behind: the cave-in held by the Meanie shrine, and the
            // per-clip timestamps that cap the stacked sound loops.
            GrottoCaveIn.Reset();
            GameSounds.Reset();
            Plan = s.Layout.Grotto;
            if (Plan == null)
            {
                rep.Add("grotto: none on this mountain");
                return;
            }

            Holder = new GameObject("Grotto") { layer = layer };
            Holder.transform.SetParent(parent, false);
            Holder.transform.localPosition = Plan.Pos;
            Holder.transform.localRotation = Quaternion.Euler(0f, Plan.Yaw, 0f);

            var templates = new GameObject("GrottoTemplates");
            templates.transform.SetParent(Holder.transform, false);

            Mats = mats;
            Templates = templates.transform;
            Layer = layer;

            // The shell. The mesh's own collider matches, so this is both the wall you cannot see
            // through and the ground you stand on.
            var shell = PropBuilder.Template("grotto_rock", mats, layer, templates.transform);
            if (shell == null)
            {
                rep.Add("grotto: model grotto_rock missing");
                // Without the shell nothing else is built, but Holder stays set, so Inside still
                // tests points against this plan.
                return;
            }
            var shellGo = UnityEngine.Object.Instantiate(shell, Holder.transform, false);
            shellGo.name = "grotto_rock";
            shellGo.SetActive(true);
            var groundMat = s.Frame.GroundMaterial;
            if (groundMat != null)
                foreach (var col in shellGo.GetComponentsInChildren<MeshCollider>(true)) col.sharedMaterial = groundMat;
            foreach (var r in shellGo.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.TwoSided;

            // Red mushrooms first, then the wisteria.
            RedMushrooms(mats, layer);
            // The count is only used in the report.
            int wisteria = Wisteria(mats, layer, templates.transform);
            Shimenawa(mats, layer, templates.transform);

            Waterfall(mats, layer);
            Koi(mats, layer, templates.transform);
            Chambers(mats, layer, templates.transform);
            Lights();

            Holder.AddComponent<GrottoVfx>().Init(shellGo);
            Holder.AddComponent<GrottoAmbience>().Init();
            Holder.AddComponent<GrottoGodRays>().Init(layer);
            Holder.AddComponent<GrottoLife>().Init(s, mats, layer);
            // The chimney reads the state itself and is not parented here.
            GrottoChimney.Build(s, mats, layer, rep);
            // Bruce lies where he always did; the Meanie hides stand over him.
            MeanieShrine(mats, layer, templates.transform);
            Holder.AddComponent<GrottoMushrooms>();

            // The light count is written as a fixed 3, matching the three lights Lights makes; the
            // shrine, lantern and toro lights are not included.
            rep.Add($"grotto: built at {Plan.Pos} yaw {Plan.Yaw:F0}, 3 lights, {wisteria} wisteria clusters");
        }

        /// The game's own mushroom trees, set on the cave's roots.
        internal static int MushroomTrees()
        {
            string[] variants = { "Mushroom tree Dome", "Mushroom tree Round", "Mushroom tree Flat" };
            // One pick per variant. Prefer the copy that is part of a loaded scene, else a root prefab.
            var picks = new List<GameObject>();
            foreach (string v in variants)
            {
                // Copies already under the cave are excluded, so a second call never picks its own
                // earlier clones as the template.
                var all = Resources.FindObjectsOfTypeAll<Transform>().Where(x =>
                    x != null && x.name.StartsWith(v) &&
                    (Holder == null || !x.IsChildOf(Holder.transform))).ToList();
                // Prefer a copy in a loaded scene; fall back to a root prefab that belongs to no
                // scene. Ordering by name keeps the pick stable between runs when several copies
                // match.
                var go = all.Where(x => x.gameObject.scene.isLoaded).Select(x => x.gameObject).OrderBy(x => x.name).FirstOrDefault()
                      ?? all.Where(x => !x.gameObject.scene.IsValid() && x.parent == null).Select(x => x.gameObject).OrderBy(x => x.name).FirstOrDefault();
                if (go != null) picks.Add(go);
            }
            if (picks.Count == 0) return 0;

            int built = 0;
            foreach (var (local, wantHeight) in Gen.GrottoShape.RootsShrooms)
            {
                // Variants cycle through the roots: with three picks, root 0 gets the first, root
                // 1 the second, root 3 the first again.
                var pick = picks[built % picks.Count];
                var go = UnityEngine.Object.Instantiate(pick, Holder.transform, false);
                // Kept inactive while stripped, so no game script on the copy wakes up with the
                // clone before it is removed.
                go.SetActive(false);
                go.name = "grotto_" + pick.name.Replace("(Clone)", "").Trim();

                Strip(go);
                // Position, rotation and scale are reset before measuring, so the bounds reflect
                // the model at unit scale.
                go.transform.localPosition = Vector3.zero;
                // Each copy turns 37 degrees further than the last, so neighbours using the same
                // variant do not line up.
                go.transform.localRotation = Quaternion.Euler(0f, 37f * built + 15f, 0f);
                go.transform.localScale = Vector3.one;
                go.SetActive(true);

                var b = Bounds(go);
                // A model under 5 cm tall has nothing to scale from; dividing by it would blow the
                // scale up, so it is dropped and the root is skipped.
                if (b.size.y < 0.05f) { UnityEngine.Object.Destroy(go); continue; }

                // Scale to the wanted height: a 4 m model at a 2 m root gets k = 0.5.
                float k = wantHeight / b.size.y;
                go.transform.localScale = Vector3.one * k;

                // New scale first, then where it should sit: centred on the root's point, foot on the
                // floor there.
                b = Bounds(go);
                var world = Holder.transform.TransformPoint(local);
                // Shifts by the difference between the bounds and the target point, so the root's
                // point sits under the centre and the lowest renderer rests on the floor.
                go.transform.position += new Vector3(world.x - b.center.x, world.y - b.min.y, world.z - b.center.z);
                built++;
            }
            return built;
        }

        /// Beckoner Meanie: Bruce's own prop stood on the cushion he lies on, under a spotlight.
        private static void MeanieShrine(MaterialLibrary mats, int layer, Transform templates)
        {
            var prefab = PropBuilder.Template("meanie_shrine", mats, layer, templates);
            if (prefab == null) return;
            var root = Holder.transform;
            var c = Gen.GrottoShape.Meanie;
            // Faces the spring.
            var toward = Gen.GrottoShape.Spring - c;
            // Yaw from the horizontal direction to the spring: Atan2(x, z) is zero when the spring
            // lies straight along +Z.
            float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;

            var go = UnityEngine.Object.Instantiate(prefab, root, false);
            go.name = "grotto_meanie_shrine";
            go.transform.localPosition = c;
            // Turned a further 180 degrees, so the prop's back points at the spring and its front
            // at the model's -Z side.
            go.transform.localRotation = Quaternion.Euler(0f, yaw + 180f, 0f);
            go.SetActive(true);

            var spotGo = new GameObject("meanie_spot") { layer = layer };
            spotGo.transform.SetParent(root, false);
            spotGo.transform.localPosition = c + Vector3.up * 3.4f;
            // Points straight down; forward is given as the up hint because down and world up are
            // parallel.
            spotGo.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.color = new Color(1f, 0.86f, 0.55f);
            spot.spotAngle = 34f; spot.innerSpotAngle = 12f;
            spot.range = 6f;
            spot.intensity = 9f;
            spot.shadows = LightShadows.None;
            spot.renderMode = LightRenderMode.ForcePixel;

            // And a small one close to the cushion, for when you stand on the floor.
            var glowGo = new GameObject("meanie_glow") { layer = layer };
            glowGo.transform.SetParent(root, false);
            glowGo.transform.localPosition = c + Vector3.up * 1.15f;
            var glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.8f, 0.4f);
            glow.range = 2.6f; glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
            // Motes drifting up from the cushion.
            var motes = glowGo.AddComponent<MeanieMotes>();
            // Stored in world space at build time, so it is not updated if the holder moves
            // afterwards.
            motes.Cushion = root.TransformPoint(c + Vector3.up * 1.0f);
            motes.Front = root.TransformDirection(toward.normalized);
        }

        /// Red mushroom trees on the lake bed.
        private static void RedMushrooms(MaterialLibrary mats, int layer)
        {
            int k = 0;
            foreach (var (local, height) in Gen.GrottoShape.MushroomTrees)
            {
                // Small model if small, tree if tall, split at 2.4 m.
                bool tree = height >= 2.4f;
                // These templates are parented to Holder rather than the templates object, unlike
                // the rest of the cave.
                var pfb = PropBuilder.Template(tree ? "beni_kinoko_0" : "beni_kinoko_1", mats, layer, Holder.transform);
                // A missing model skips the spot without advancing k, so names and rotations stay
                // consecutive.
                if (pfb == null) continue;
                var go = UnityEngine.Object.Instantiate(pfb, Holder.transform, false);
                go.name = "grotto_beni_kinoko_" + k;
                go.transform.localPosition = local;
                go.transform.localRotation = Quaternion.Euler(0f, 71f * k + 20f, 0f);
                go.transform.localScale = Vector3.one * (height / (tree ? 3.2f : 1.8f));
                go.SetActive(true);
                k++;
            }
        }

        /// The leaf clusters ride a sway bone so the wind moves them.
        private static int Wisteria(MaterialLibrary mats, int layer, Transform templates)
        {
            int built = 0;
            // Clusters are numbered from 0 with no gaps; the first index with no embedded mesh
            // ends the search, capped at 64.
            for (int c = 0; c < 64; c++)
            {
                if (Embedded.Bytes("mesh.grotto_wisteria_" + c) == null) break;
                var tpl = PropBuilder.Template("grotto_wisteria_" + c, mats, layer, templates);
                if (tpl == null) break;
                var mf = tpl.GetComponentInChildren<MeshFilter>(true);
                // A template with no mesh is skipped but does not end the search.
                if (mf == null || mf.sharedMesh == null) continue;

                // The pivot is the top of the cluster: it is fixed and the mesh hangs from it.
                var bone = new GameObject("grotto_wisteria_" + c) { layer = layer };
                bone.transform.SetParent(Holder.transform, false);
                var b = mf.sharedMesh.bounds;
                // Bone at the top centre of the mesh bounds; the mesh is then shifted back by the
                // same amount, so it draws where it was modelled and rotates about its top.
                bone.transform.localPosition = new Vector3(b.center.x, b.max.y, b.center.z);

                var go = UnityEngine.Object.Instantiate(tpl, bone.transform, false);
                go.name = "mesh";
                go.transform.localPosition = -bone.transform.localPosition;
                go.SetActive(true);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = ShadowCastingMode.Off;

                // Phases 1.7 s apart keep neighbouring clusters out of step.
                bone.AddComponent<WisteriaSway>().Phase = c * 1.7f;
                built++;
            }
            return built;
        }

        private static void Strip(GameObject go)
        {
            // Particle systems go with their whole GameObject; Bounds skips particle renderers,
            // but the emitters would still play.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(ps.gameObject);
            // Components that other components depend on cannot go first, so destroy in several passes.
            for (int pass = 0; pass < 3; pass++)
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
            // Rigidbodies go last, after the scripts that may require them, so the copy stays
            // where it is placed.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        }

        // ------------------------------------------------------------------ bounds

        private static Bounds Bounds(GameObject go)
        {
            // Only active renderers count, so the measured size is what is actually shown.
            var rs = go.GetComponentsInChildren<Renderer>(false).Where(r => !(r is ParticleSystemRenderer)).ToArray();
            // With no visible renderer the bounds are empty at the object's position, size zero,
            // which MushroomTrees treats as too small.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            // Starting from the first renderer's bounds rather than an empty Bounds keeps the
            // world origin out of the result.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        // ------------------------------------------------------------------ lights

        /// One amber light at the mouth, one cool one in the mossy bowl, one shaft of light overhead.
        private static void Lights()
        {
            Light Make(string name, LightType type, Vector3 local, Color col, float range, float intensity)
            {
                var go = new GameObject(name);
                go.transform.SetParent(Holder.transform, false);
                go.transform.localPosition = local;
                var l = go.AddComponent<Light>();
                l.type = type; l.color = col; l.range = range; l.intensity = intensity;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                return l;
            }

            // Warm at the mouth, cool down in the bowl, and the ray comes from above.
            Make("grotto_light_mouth", LightType.Point, new Vector3(0f, 2.8f, 2.6f), new Color(1.00f, 0.74f, 0.45f), 10f, 2.2f);
            Make("grotto_light_moss", LightType.Point, new Vector3(0f, 7f, 18f),
                new Color(0.62f, 0.95f, 0.50f), 22f, 1.8f);
            // The shaft stands back along the beam direction and looks down at its target.
            var beam = Make("grotto_light_beam", LightType.Spot,
                Gen.GrottoShape.LightShaft + Gen.GrottoShape.BeamDir * 10.5f,
                new Color(1.00f, 0.86f, 0.62f), 18f, 9f);
            beam.spotAngle = 34f; beam.innerSpotAngle = 12f;
            beam.transform.LookAt(Holder.transform.TransformPoint(Gen.GrottoShape.LightShaft));
        }

        // ------------------------------------------------------------------ detail models

        /// Shimenawa over the mouth, with a pair of paper lanterns of its own.
        private static void Shimenawa(MaterialLibrary mats, int layer, Transform templates)
        {
            var prefab = PropBuilder.Template("grotto_shimenawa", mats, layer, templates);
            if (prefab == null) return;
            var go = UnityEngine.Object.Instantiate(prefab, Holder.transform, false);
            go.name = "grotto_shimenawa";
            go.transform.localPosition = new Vector3(0f, 0f, 0.10f);
            go.SetActive(true);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.Off;

            // Pendants centred at (+-1.38, 2.26) in the mesh, under the cord. Each carries its own light.
            foreach (var x in new float[] { -1.38f, 1.38f })
            {
                var l = new GameObject("chochin_light");
                l.transform.SetParent(go.transform, false);
                l.transform.localPosition = new Vector3(x, 2.26f, -0.05f);
                var li = l.AddComponent<Light>();
                li.type = LightType.Point;
                li.color = new Color(1f, 0.52f, 0.32f);
                li.range = 4.5f; li.intensity = 1.8f;
                li.shadows = LightShadows.None;
                var waver = l.AddComponent<Waver>();
                waver.Init(li, x);
            }
        }

        /// The cave's own waterfall, falling from the top point down to the spring's surface, near its
        /// far rim.
        private static void Waterfall(MaterialLibrary mats, int layer)
        {
            var top = Gen.GrottoShape.WaterfallTop;
            // The foot sits on the spring surface, 0.6 m inside its far rim along +Z, straight
            // below the top in x.
            var foot = new Vector3(top.x, Gen.GrottoShape.Spring.y, Gen.GrottoShape.Spring.z + Gen.GrottoShape.SpringRadius - 0.60f);
            WaterBuilder.GrottoFall(Holder.transform, top, foot, Vector3.back, 1.9f, layer, mats);
            GameSounds.Loop(Holder.transform, "grotto_waterfall_audio", foot + Vector3.up * 1.5f,
                "Au_Waterfall_End", 0.70f * Mathf.Clamp01(Plugin.AmbientVolume.Value) * Plugin.WaterVolume.Value, 3f, 34f);
        }

        /// Glowing mushrooms, the altar and the floating lanterns.
        private static void Chambers(MaterialLibrary mats, int layer, Transform templates)
        {
            var root = Holder.transform;

            // Glow shrooms. They glow on their own and need no light each. Two sizes.
            {
                int k = 0;
                foreach (var (local, height) in Gen.GrottoShape.GlowShrooms)
                {
                    // Over 3 m uses the tall model based on 4 m; otherwise the short one based on
                    // 3 m.
                    bool tall = height > 3f;
                    var g = PropBuilder.Template(tall ? "hikari_take_0" : "hikari_take_1", mats, layer, templates);
                    if (g == null) continue;
                    var go = UnityEngine.Object.Instantiate(g, root, false);
                    go.name = "grotto_hikari_take_" + k;
                    go.transform.localPosition = local;
                    go.transform.localRotation = Quaternion.Euler(0f, 53f * k + 10f, 0f);
                    go.transform.localScale = Vector3.one * (height / (tall ? 4f : 3f));
                    go.SetActive(true);
                    k++;
                }
            }

            var altar = PropBuilder.Template("grotto_altar", mats, layer, templates);
            if (altar != null)
            {
                var go = UnityEngine.Object.Instantiate(altar, root, false);
                go.name = "grotto_altar";
                // Sunk 5 cm below the treasure point.
                go.transform.localPosition = Gen.GrottoShape.Treasure - new Vector3(0f, 0.05f, 0f);
                go.transform.localRotation = Quaternion.identity;
                go.SetActive(true);
            }

            // Floating lanterns drifting round the lake; every third one is lit.
            var toro = PropBuilder.Template("grotto_toro", mats, layer, templates);
            if (toro != null)
                for (int i = 0; i < 9; i++)
                {
                    var go = UnityEngine.Object.Instantiate(toro, root, false);
                    go.name = "grotto_toro_" + i;
                    go.SetActive(true);
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        r.shadowCastingMode = ShadowCastingMode.Off;
                    // Lanterns 0, 3 and 6 carry a light.
                    go.AddComponent<ToroDrift>().Init(i, i % 3 == 0);
                }
        }

        // ------------------------------------------------------------------ fish

        /// Four koi swimming circles round the spring, on a phase apiece.
        private static void Koi(MaterialLibrary mats, int layer, Transform templates)
        {
            for (int k = 0; k < 4; k++)
            {
                // Even fish use koi_0, odd ones koi_1.
                bool shiro = k % 2 == 0;
                var tpl = PropBuilder.Template(shiro ? "koi_0" : "koi_1", mats, layer, templates);
                if (tpl == null) continue;
                var go = UnityEngine.Object.Instantiate(tpl, Holder.transform, false);
                go.name = "grotto_koi_" + k;
                go.SetActive(true);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = ShadowCastingMode.Off;
                go.AddComponent<KoiSwim>().Init(k);
            }
        }

        // ------------------------------------------------------------------ detail control

        private static int _camFrame = -1;
        private static bool _camInside;

        /// Whether the camera is inside the grotto. Evaluated once a frame, whichever consumer asks first.
        public static bool CameraInside()
        {
            if (Holder == null) return false;
            // Cached by frame number, so all callers within one frame share one test; the cache
            // starts at -1 so the first call always evaluates.
            if (_camFrame != Time.frameCount)
            {
                _camFrame = Time.frameCount;
                var cam = Camera.main;
                _camInside = cam != null && Inside(cam.transform.position);
            }
            return _camInside;
        }

        /// Whether a world point is inside the grotto: under the shell, with a height gate.
        public static bool Inside(Vector3 world)
        {
            if (Holder == null || Plan == null) return false;
            var lc = Holder.transform.InverseTransformPoint(world);
            float roof = Gen.GrottoShape.ShellTop(lc.x, lc.z);
            // NaN from ShellTop means the point is outside the shell's footprint.
            if (float.IsNaN(roof)) return false;
            // Above the floor limit and below the roof over that point.
            return lc.y > -4f && lc.y < roof - 1.25f;
        }

        // ------------------------------------------------------------------ behaviours

        /// Motes that drift up out of the cushion while the shrine's light pulses. Once Bruce has lain on
        /// the cushion he is held upright on it; when he is taken or moved away the motes stop, the light
        /// dims, and if anyone is near the cave-in begins.
        public sealed class MeanieMotes : MonoBehaviour
        {
            public Vector3 Cushion;
            public Vector3 Front;                 // horizontal, pointing out through the entrance

            private Light _l;
            private Item _bruce;
            private float _look;
            private bool _had;
            private bool _taken;

            private void Start()
            {
                _l = GetComponent<Light>();
                // The particles are made in code. Clear the fresh emitter before setting it up.
                var ps = gameObject.AddComponent<ParticleSystem>();
                // Stopped and cleared right after being added so settings can be changed before
                // any particle is emitted.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = ps.main;
                m.loop = true; m.playOnAwake = false; m.maxParticles = 60;
                m.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.15f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
                // Colour channels above 1 make the motes brighter than white, for bloom to pick
                // up.
                m.startColor = new Color(1.8f, 1.4f, 0.6f, 1.0f);
                m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);   // They drift up.
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                var sh = ps.shape;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(0.7f, 0.5f, 0.7f);
                var em = ps.emission;
                em.rateOverTime = 9f;
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
                col.color = grad;
                // AddComponent<ParticleSystem> also adds the renderer, so it is fetched rather
                // than created.
                var rend = GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = GrottoVfx.Mat(GrottoVfx.DotTex(), true);
                rend.shadowCastingMode = ShadowCastingMode.Off;
                ps.Play();
            }

            private void Update()
            {
                // The shrine stays on while he is within reach of the cushion and goes off once he is
                // gone, whether he was carried away or moved off.
                if (_taken) return;
                if (_l != null) _l.intensity = 1.4f + 0.35f * Mathf.Sin(Time.time * 1.7f);
                if (_had)
                {
                    // He counts as gone when destroyed, held by a character, or more than 1.5 m
                    // from the cushion.
                    if (_bruce == null || _bruce.holderCharacter != null || (_bruce.transform.position - Cushion).sqrMagnitude > 1.5f * 1.5f)
                    {
                        _taken = true;
                        if (_l != null) _l.intensity = 0.2f;
                        var p = GetComponent<ParticleSystem>();
                        if (p != null) p.Stop();
                        bool anyoneNear = false;
                        foreach (var c in Character.AllCharacters)
                            if (c != null && (c.Center - Cushion).sqrMagnitude < 6f * 6f) anyoneNear = true;
                        if (anyoneNear) GrottoCaveIn.Begin(Cushion);
                        return;
                    }
                }
                // The search over all items runs at most once a second while no figure is claimed.
                if (_bruce == null && Time.time > _look)
                {
                    _look = Time.time + 1f;
                    foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                        if (SakuraItems.Is(it, "SakuraBruceTheMeanie") && it.holderCharacter == null)
                        {
                            // Claimed only when lying loose within 1.2 m; the tighter radius than
                            // the 1.5 m release keeps a figure at the edge from being claimed and
                            // dropped in turn.
                            if ((it.transform.position - Cushion).sqrMagnitude < 1.2f * 1.2f) { _bruce = it; _had = true; break; }
                        }
                }
                if (_bruce == null) return;
                // Stand him on the cushion by his model.
                var model = _bruce.transform.Find("sakura_bruce_meanie") ?? FindDeep(_bruce.transform, "sakura_bruce_meanie");
                if (model == null) return;

                // Hold him still: zero the speed and turn the rigidbody kinematic.
                if (_bruce.rig != null)
                {
                    _bruce.rig.linearVelocity = Vector3.zero;
                    _bruce.rig.angularVelocity = Vector3.zero;
                    // Kinematic every frame, so physics cannot tip or slide him while he is on the
                    // shrine.
                    _bruce.rig.isKinematic = true;
                }
                // Turn the model's up to world up.
                _bruce.transform.rotation = Quaternion.FromToRotation(model.up, Vector3.up) * _bruce.transform.rotation;

                // Now turn so his head points along Front. In his own frame his head is -Z.
                Vector3 head = -model.forward; head.y = 0f;
                var wantFront = Front; wantFront.y = 0f;
                if (head.sqrMagnitude > 0.01f && wantFront.sqrMagnitude > 0.01f)
                    _bruce.transform.rotation = Quaternion.FromToRotation(head.normalized, wantFront.normalized) * _bruce.transform.rotation;

                // Then put the model on the cushion wherever that turn left it.
                var tail = model.position;
                // Position is fixed last, after both turns, because rotating about the item root
                // moves the model off the cushion.
                _bruce.transform.position += Cushion - tail;
            }

            private static Transform FindDeep(Transform t, string name)
            {
                foreach (var c in t.GetComponentsInChildren<Transform>(true)) if (c.name == name) return c;
                return null;
            }
        }

        /// Hangs under its bone and sways in overlapping sines, with an occasional gust.
        public sealed class WisteriaSway : MonoBehaviour
        {
            public float Phase;
            private float _gust, _gustWant, _nextGust;

            private void Update()
            {
                float t = Time.time + Phase;

                // A fresh gust every so often.
                if (Time.time > _nextGust)
                {
                    _gustWant = UnityEngine.Random.Range(1.2f, 2.6f);
                    _nextGust = Time.time + UnityEngine.Random.Range(7f, 15f);
                }
                _gust = Mathf.MoveTowards(_gust, _gustWant, Time.deltaTime * 1.1f);
                // When the gust reaches its target the target drops to zero, so it rises and then
                // falls back at the same rate of 1.1 per second.
                if (_gust >= _gustWant - 0.01f) _gustWant = 0f;   // and ebbs back

                float swing = _gust * Mathf.Sin(t * 1.6f);
                float x = Mathf.Sin(t * 0.61f) * 2.2f + Mathf.Sin(t * 1.37f) * 0.6f + swing;
                float z = Mathf.Cos(t * 0.47f) * 1.8f + Mathf.Sin(t * 1.11f + 1f) * 0.5f + swing * 0.5f;

                transform.localRotation = Quaternion.Euler(x, Mathf.Sin(t * 0.29f) * 3f, z);
            }
        }

        public sealed class ToroDrift : MonoBehaviour
        {
            private float _phase, _r, _speed;
            private Light _light;

            public void Init(int i, bool lit)
            {
                // Nine lanterns spread evenly round the lake, each jittered by up to 0.2 radians.
                _phase = i / 9f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
                // (i * 0.37) mod 1 scatters radii between 3.1 and 5.2 m instead of growing them in
                // order.
                _r = Mathf.Lerp(3.1f, 5.2f, (i * 0.37f) % 1f);
                _speed = 0.035f + 0.015f * (i % 3);
                if (!lit) return;

                // Its own glow, a little above the lantern.
                var go = new GameObject("toro_light");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 0.25f, 0f);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = new Color(1f, 0.72f, 0.40f);
                _light.range = 3.5f; _light.intensity = 1.4f;
                _light.shadows = LightShadows.None;
            }

            private void Update()
            {
                float t = Time.time;
                float a = _phase + t * _speed;
                var lake = Gen.GrottoShape.Lake;
                transform.localPosition = new Vector3(
                    lake.x + Mathf.Cos(a) * _r,
                    lake.y - 0.16f + 0.020f * Mathf.Sin(t * 1.3f + _phase * 3f),
                    lake.z + Mathf.Sin(a) * _r);

                transform.localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 0.9f + _phase) * 3f,
                    a * Mathf.Rad2Deg * 0.6f,
                    Mathf.Cos(t * 0.8f + _phase) * 3f);

                // A soft flicker.
                if (_light != null) _light.intensity = 1.4f * (0.85f + 0.15f * Mathf.PerlinNoise(t * 4f, _phase));
            }
        }

        /// Swims a ring around the spring, held just under the water surface, head forward. The tail
        /// beat is a sharp sine scaled by a slower pace, so it does not read as a metronome.
        public sealed class KoiSwim : MonoBehaviour
        {
            private float _r, _speed, _phase, _dir;

            public void Init(int k)
            {
                // Rings grow 0.4 m per fish, from 0.9 m to 2.1 m.
                _r = 0.9f + 0.4f * k;
                _speed = 0.32f + 0.06f * k;
                // Even fish swim one way, odd ones the other; the tangent flips with them.
                _dir = (k % 2 == 0) ? 1f : -1f;
                _phase = k * 1.7f;
            }

            private void Update()
            {
                float t = Time.time;
                // Speeds up and slows down, and drifts in and out of its ring.
                float pace = 0.65f + 0.35f * Mathf.Sin(t * 0.37f + _phase);
                // Dividing by the radius gives an even speed along the ring whatever its size.
                float ang = _phase + _dir * (t * _speed / _r) + 0.30f * Mathf.Sin(t * 0.23f + _phase);
                // Capped 0.55 m inside the spring's rim, so the wobble never carries a fish past
                // it.
                float r = Mathf.Min(_r + 0.3f * Mathf.Sin(t * 0.19f + _phase * 2f), Gen.GrottoShape.SpringRadius - 0.55f);
                var c = Gen.GrottoShape.Spring;

                transform.localPosition = new Vector3(
                    c.x + Mathf.Cos(ang) * r,
                    c.y - 0.30f + 0.06f * Mathf.Sin(t * 0.5f + _phase),
                    c.z + Mathf.Sin(ang) * r);

                var tangent = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * _dir;
                float beat = Mathf.Sin(t * 7f * pace + _phase) * 9f * pace;     // sped up and eased off
                // The model's snout is -z, so it leads. The last rotation is about the fish's own axis.
                transform.localRotation = Quaternion.LookRotation(-tangent, Vector3.up) * Quaternion.Euler(0f, beat, 0f);
            }
        }

        /// Slow dim breathing on top of the light's own intensity.
        public sealed class Waver : MonoBehaviour
        {
            private Light _l;
            private float _base, _seed;
            /// <summary>
            /// The light's intensity at init is the base that the breathing scales; the seed makes
            /// the two lanterns differ.
            /// </summary>
            public void Init(Light l, float seed) { _l = l; _base = l.intensity; _seed = seed * 3.1f; }

            private void Update()
            {
                float t = Time.time;
                _l.intensity = _base * (0.85f + 0.10f * Mathf.Sin(t * 0.9f + _seed) + 0.08f * Mathf.PerlinNoise(t * 7f, _seed));
            }
        }
    }
}
