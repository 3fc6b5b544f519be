/*
 * Measures frame rate in the sanctuary slot with the local character looking level and then up
 * toward the summit, at five points along the route. It then takes the spot where looking up was
 * slowest and repeats the measurement there while changing one thing at a time: renderer groups,
 * tree LODs, far trees, their materials, SceneCulling, depth priming, resolution and shadow
 * casting. Each change is logged as an fps delta against one all-on baseline taken at that spot.
 * The local functions aim and fps share yaw and pitch, so aim must run before any fps measurement
 * that should face its result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// Investigation, not regression: why does looking UP cost frames.  Measure
/// level and up at several places of diverse foliage density, then attribute
/// the cost at the worst of them.
public static class LookUpProbe
{
    /// <summary>
    /// A coroutine stepped by the AutoDriver; results go out only through d.Note lines and
    /// screenshots.
    /// </summary>
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current;
        if (s == null) { d.Note("lookup: no sanctuary"); yield break; }
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        // Waits up to 30 seconds for the slot segment to be current, then gives it a fixed 8
        // seconds before any measuring.
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(8f);   // warm-up
        PetalStorm.Suspended = true;

        // Spots are taken by fraction of the route; with 101 route points the indices are 2, 20,
        // 40, 60 and 80. The summit is the layout end point raised 10 units, in the same frame as
        // the path.
        var path = s.Layout.RoutePath;
        var summit = s.Layout.EndPoint + new Vector3(0, 10, 0);
        var spots = new List<(string, Vector3)>
        {
            ("shore",    path[Mathf.RoundToInt(0.02f * (path.Count - 1))]),
            ("glen",     path[Mathf.RoundToInt(0.20f * (path.Count - 1))]),
            ("passage",  path[Mathf.RoundToInt(0.40f * (path.Count - 1))]),
            ("pool",     path[Mathf.RoundToInt(0.60f * (path.Count - 1))]),
            ("upper",    path[Mathf.RoundToInt(0.80f * (path.Count - 1))]),
        };

        var c = Character.localCharacter;
        float yaw = 0f, pitch = 0f;

        // Warps the character 1.2 above p in world space and sets yaw and pitch to face the summit
        // from 1.6 above p. For a direction of (0, 10, 10), yaw is 0 and pitch is 45, within the
        // -60 to 70 clamp.
        void aim(Vector3 p)
        {
            DevTools.WarpLocal(s.Frame.ToWorld(p + Vector3.up * 1.2f));
            var dir = s.Frame.ToWorld(summit) - s.Frame.ToWorld(p + Vector3.up * 1.6f);
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg, -60f, 70f);
        }

        // Rewrites the look values every frame so the view stays on yaw and pitch, first for
        // settle seconds unmeasured, then for span seconds while counting frames. The rate is
        // frames over the actual elapsed time; for example, 240 frames in 4.0 seconds adds 60. The
        // result goes into a list because an iterator cannot return a value.
        IEnumerator fps(List<float> into, float settle = 2f, float span = 4f)
        {
            var t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < settle) { if (c != null) c.data.lookValues = new Vector2(yaw, pitch); yield return null; }
            int frames = 0; t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < span) { if (c != null) c.data.lookValues = new Vector2(yaw, pitch); frames++; yield return null; }
            into.Add(frames / (Time.realtimeSinceStartup - t0));
        }

        // Holds label, position, up fps and up pitch of the slowest spot. It starts at
        // float.MaxValue so the first spot always replaces it.
        var best = ("", Vector3.zero, float.MaxValue, 0f);
        foreach (var (label, pos) in spots)
        {
            aim(pos);
            // The aim result is kept because pitch is set to 0 for the level run.
            var upPitch = pitch;

            pitch = 0f;
            PerfRun.Stats();
            var level = new List<float>();
            yield return fps(level, 3f, 4f);
            var st = PerfRun.Stats();

            pitch = upPitch;
            var up = new List<float>();
            yield return fps(up, 3f, 4f);
            d.Note($"lookup {label,-8} stats level: {st}");
            d.Note($"lookup {label,-8} stats up:    {PerfRun.Stats()}");
            Shots.Take("lookup_" + label, Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900, 60f, true);
            d.Note($"lookup {label,-8}: level {F(level[0])} fps, up at the summit ({F(upPitch)} deg) {F(up[0])} fps ({F(up[0] - level[0])})");
            // The comparison is strict, so on a tie the earlier spot stays.
            if (up[0] < best.Item3) best = (label, pos, up[0], upPitch);
        }

        // Attribute the hit to its source, at the worst spot.  Disable renderer
        // groups one at a time and re-measure; what moves is what we pay for.
        aim(best.Item2);
        // Renderers under the sanctuary root plus the temple root, when there is one, bucketed by
        // GroupOf.
        var all = s.Root.GetComponentsInChildren<Renderer>().ToList();
        if (SanctuaryBuilder.TempleRoot != null) all.AddRange(SanctuaryBuilder.TempleRoot.GetComponentsInChildren<Renderer>());
        var groups = all.GroupBy(GroupOf).ToDictionary(g => g.Key, g => g.ToList());

        var bl = new List<float>();
        // bl[0] is the baseline at the slowest spot with everything on; every delta below
        // subtracts it.
        yield return fps(bl, 3f, 4f);
        d.Note($"lookup probe at {best.Item1} (up {F(best.Item4)} deg): all on {F(bl[0])} fps; groups: " +
               string.Join(", ", groups.Select(g => $"{g.Key} {g.Value.Count}")));

        var deltas = new List<(string, float)>();
        foreach (var g in groups)
        {
            // Each group is turned back on before the next one is measured, so each delta reflects
            // that one group alone. A positive delta is frame rate that the group was costing.
            foreach (var r in g.Value) r.enabled = false;
            var v = new List<float>();
            yield return fps(v, 2f, 4f);
            foreach (var r in g.Value) r.enabled = true;
            deltas.Add((g.Key, v[0] - bl[0]));
        }
        // Sorted so the groups whose removal gained the most come first.
        foreach (var (group, delta) in deltas.OrderByDescending(x => x.Item2))
            d.Note($"lookup probe: without {group,-28} {(delta >= 0 ? "+" : "")}{F(delta)} fps");

        // Is the cost geometry?  Force every tree onto a lower LOD and re-measure.
        var trees = s.Root.GetComponentsInChildren<LODGroup>().Where(g => g.name.StartsWith("sakura_")).ToList();
        foreach (var lod in new[] { 1, 2, 3 })
        {
            // The forced level is capped at the last LOD, so a tree with two LODs shows LOD1 in
            // all three passes.
            foreach (var g in trees) g.ForceLOD(Mathf.Min(lod, g.lodCount - 1));
            var v = new List<float>();
            yield return fps(v, 2f, 4f);
            d.Note($"lookup probe: all {trees.Count} trees forced to LOD{lod}: {(v[0] - bl[0] >= 0 ? "+" : "")}{F(v[0] - bl[0])} fps");
        }
        // -1 hands LOD choice back to the LODGroup.
        foreach (var g in trees) g.ForceLOD(-1);

        // Hide the trees far from the camera.
        var camPos = Camera.main.transform.position;
        // Far means a renderer whose parent is a sakura_ object and whose bounds centre lies more
        // than 80 from the camera position at the slowest spot.
        var far = all.Where(r => r.transform.parent != null && r.transform.parent.name.StartsWith("sakura_") &&
                                 (r.bounds.center - camPos).magnitude > 80f).ToList();
        foreach (var r in far) r.enabled = false;
        var stFar = new List<float>(); yield return fps(stFar, 2f, 4f);
        d.Note($"lookup probe: stats with the far trees hidden: " + PerfRun.Stats());
        foreach (var r in far) r.enabled = true;
        d.Note($"lookup probe: trees beyond 80 m hidden ({far.Count} renderers): {(stFar[0] - bl[0] >= 0 ? "+" : "")}{F(stFar[0] - bl[0])} fps");

        // Draw the far trees' blossom, then their bark, with a plain unlit material.
        var saved = far.ToDictionary(r => r, r => r.sharedMaterials);
        var cheap = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = new Color(0.9f, 0.6f, 0.75f) };

        IEnumerator swapFar(string label, System.Func<Material, Material> pick)
        {
            // pick maps each material slot. The blossom pass replaces only foliage-shader slots,
            // and the bark pass replaces all other slots.
            foreach (var r in far) r.sharedMaterials = saved[r].Select(pick).ToArray();
            var vl = new List<float>();
            yield return fps(vl, 2f, 4f);
            d.Note($"lookup probe: far trees, {label}: {(vl[0] - bl[0] >= 0 ? "+" : "")}{F(vl[0] - bl[0])} fps | " + PerfRun.Stats());
            foreach (var r in far) r.sharedMaterials = saved[r];
        }

        yield return swapFar("blossom drawn with a plain opaque unlit material", m => IsFoliage(m) ? cheap : m);
        yield return swapFar("bark drawn with a plain unlit material", m => IsFoliage(m) ? m : cheap);

        // Every SceneCulling in the scene is turned off for one measurement, then turned back on.
        var culls = Object.FindObjectsOfType<SceneCulling>();
        foreach (var sc in culls) sc.enabled = false;
        var noCull = new List<float>(); yield return fps(noCull, 2f, 4f);
        foreach (var sc in culls) sc.enabled = true;
        d.Note($"lookup probe: SceneCulling off ({culls.Length}): {(noCull[0] - bl[0] >= 0 ? "+" : "")}{F(noCull[0] - bl[0])} fps");

        // The render pipeline's own settings: depth priming, then resolution.
        {
            UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urpA =
                UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            // The renderer data list is read from a non-public field by reflection; if the field
            // is absent or the pipeline is not URP, the log shows -1 and n/a.
            var rdl = urpA == null ? null : typeof(UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset)
                .GetField("m_RendererDataList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(urpA) as UnityEngine.Rendering.Universal.ScriptableRendererData[];
            // Only the first renderer data entry is inspected and changed.
            var urp = rdl != null && rdl.Length > 0 ? rdl[0] as UnityEngine.Rendering.Universal.UniversalRendererData : null;
            d.Note($"lookup probe: urp renderers {(rdl == null ? -1 : rdl.Length)}, mode {(urp != null ? urp.renderingMode.ToString() : "n/a")}, priming {(urp != null ? urp.depthPrimingMode.ToString() : "n/a")}, msaa {(urpA != null ? urpA.msaaSampleCount : 0)}");
            if (urp != null)
            {
                var primeMode0 = urp.depthPrimingMode;
                var dps = Object.FindObjectsOfType<DepthPriming>();
                foreach (var dp in dps) dp.enabled = false;   // our auto-disable would undo the next line
                urp.depthPrimingMode = UnityEngine.Rendering.Universal.DepthPrimingMode.Disabled;
                var noPriming = new List<float>(); yield return fps(noPriming, 3f, 4f);
                d.Note($"lookup probe: depth priming OFF: {(noPriming[0] - bl[0] >= 0 ? "+" : "")}{F(noPriming[0] - bl[0])} fps vs on (was {primeMode0}) | {PerfRun.Stats()}");

                // A shot of the first three views with priming off and forced on.
                foreach (var (vn, vp) in System.Linq.Enumerable.Take(spots, 3))
                {
                    aim(vp);
                    var until = Time.realtimeSinceStartup + 2.5f;
                    while (Time.realtimeSinceStartup < until)
                    {
                        if (c != null) c.data.lookValues = new Vector2(yaw, pitch);
                        yield return null;
                    }
                    urp.depthPrimingMode = UnityEngine.Rendering.Universal.DepthPrimingMode.Disabled;
                    yield return null;
                    yield return null;
                    Shots.Take("priming_" + vn + "_off", Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900, 60f, true);
                    yield return null;
                    urp.depthPrimingMode = UnityEngine.Rendering.Universal.DepthPrimingMode.Forced;
                    yield return null;
                    yield return null;
                    Shots.Take("priming_" + vn + "_on", Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900, 60f, true);
                    yield return null;
                }
                foreach (var dp in dps) dp.enabled = true;
                // Returns to the slowest spot so the resolution test faces the same view as the
                // baseline.
                aim(best.Item2);
                yield return new WaitForSecondsRealtime(1f);
            }
            var (width, height) = (Screen.width, Screen.height);
            // Integer halving, so for example 1920x1080 becomes 960x540.
            Screen.SetResolution(width / 2, height / 2, FullScreenMode.Windowed);
            var half = new List<float>(); yield return fps(half, 3f, 4f);
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            d.Note($"lookup probe: half resolution ({width / 2}x{height / 2}): {(half[0] - bl[0] >= 0 ? "+" : "")}{F(half[0] - bl[0])} fps (big gain = GPU/pixel bound)");
            yield return new WaitForSecondsRealtime(2f);
        }

        {
            // Logs LOD quality settings and every camera with its target texture size, or screen.
            d.Note($"lookup probe: lodBias {QualitySettings.lodBias:F2}, maxLOD {QualitySettings.maximumLODLevel}, cameras {Camera.allCamerasCount}: " +
                   string.Join(", ", Camera.allCameras.Select(cm => cm.name + "(" + (cm.targetTexture != null ? cm.targetTexture.width + "x" + cm.targetTexture.height : "screen") + ")")));
            // The original shadow modes are kept in a parallel list and restored by index.
            var casters = all.Where(r => r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off).ToList();
            var castModes = casters.Select(r => r.shadowCastingMode).ToList();
            foreach (var r in casters) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var noSh = new List<float>(); yield return fps(noSh, 2f, 4f);
            for (int i = 0; i < casters.Count; i++) casters[i].shadowCastingMode = castModes[i];
            d.Note($"lookup probe: without our shadows {(noSh[0] - bl[0] >= 0 ? "+" : "")}{F(noSh[0] - bl[0])} fps ({casters.Count} casters)");
            // The ten busiest kinds of visible particle system.
            foreach (var g in s.Root.GetComponentsInChildren<ParticleSystem>().Where(p => p.GetComponent<Renderer>().isVisible)
                                    .GroupBy(p => p.gameObject.name).OrderByDescending(g => g.Sum(p => p.particleCount)).Take(10))
                d.Note($"lookup visible particles: {g.Key,-24} {g.Count()} systems, {g.Sum(p => p.particleCount)} particles, size {F(g.Max(p => p.main.startSize.constantMax))} m");
        }
    }
    /// <summary>
    /// One decimal place in invariant culture, so 59.94 becomes "59.9" whatever the locale.
    /// </summary>
    static string F(float v) => v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

    // Groups a renderer by what it draws: foliage is foliage however it was
    // named, split into tree blossom and plant cards by its parent.
    internal static string GroupOf(Renderer r)
    {
        // The checks run in order and the first match wins: particles, terrain, litter, water,
        // foliage shader, transparent queue, then models. A foliage-shader renderer under
        // "sakura_03" is tree_blossom, and the same renderer under any other parent is
        // plant_cards.
        if (r is ParticleSystemRenderer) return "ps:" + r.gameObject.name.Replace("(Clone)", "");
        // With no parent, the renderer's own name is used for the parent-name tests.
        var p = r.transform.parent != null ? r.transform.parent.name : r.name;
        if (r.name.Contains("Terrain") || p.Contains("Terrain")) return "terrain";
        if (r.name.Contains("PetalLitter")) return "litter";
        if (r.name.StartsWith("water") || p.StartsWith("water")) return "water";
        foreach (var m in r.sharedMaterials) if (m != null && m.shader != null && m.shader.name.Contains("Foliage")) return p.StartsWith("sakura_") ? "tree_blossom" : "plant_cards";
        var sm = r.sharedMaterial;
        // Only the first material's render queue is checked; 2900 or above is grouped by material
        // name with " (Instance)" removed.
        if (sm != null && sm.renderQueue >= 2900) return "transparent:" + sm.name.Replace(" (Instance)", "");
        return "models";
    }
    // True for materials drawn with a foliage shader.
    internal static bool IsFoliage(Material m) => m != null && m.shader != null && m.shader.name.Contains("Foliage");
}
