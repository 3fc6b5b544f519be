using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using SakuraSanctuary.Game;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Read what the renderer is actually asked to do, by measuring it: the engine
/// counters that the editor profiler reads (draw calls, batches, triangles,
/// setpass), plus what kind of thing each renderer in the scene is.
/// </summary>
public static class PerfRun
{
    static readonly string[] Counters = {
        "Main Thread", "Render Thread", "Draw Calls Count", "SetPass Calls Count",
        "Batches Count", "Triangles Count", "Vertices Count",
        "Shadow Casters Count", "Visible Skinned Meshes Count",
    };
    static ProfilerRecorder[] _rec;
    /// <summary>Skip the per-kind fps sweep when rerunning a different change.</summary>
    public static bool SkipKinds = true;

    private static string F(float v) => v.ToString("F1", CultureInfo.InvariantCulture);

    /// <summary>
    /// One line of the engine's render counters. The first call only starts the
    /// recorders; later calls report their last values.
    /// </summary>
    internal static string Stats()
    {
        if (_rec == null)
        {
            _rec = new ProfilerRecorder[Counters.Length];
            for (int i = 0; i < Counters.Length; i++)
            {
                // The first two counters are thread timings in the Internal category; the rest are
                // render counters. The same index split drives formatting below, so reordering
                // Counters changes both.
                var cat = i < 2 ? ProfilerCategory.Internal : ProfilerCategory.Render;
                _rec[i] = ProfilerRecorder.StartNew(cat, Counters[i], 30);
            }
            // Recorders need at least one frame before LastValue means anything, so the first call
            // reports nothing.
            return "(recorders started)";
        }
        var sb = new StringBuilder();
        for (int i = 0; i < Counters.Length; i++)
        {
            var r = _rec[i];
            // A recorder the engine did not recognise stays invalid; it is reported as n/a rather
            // than read as zero.
            if (!r.Valid) { sb.Append(Counters[i]).Append(" n/a; "); continue; }
            double v = r.LastValue;
            // Thread timings are recorded in nanoseconds; dividing by 1e6 gives milliseconds, so
            // 16,600,000 prints as 16.6 ms.
            if (i < 2) sb.Append(Counters[i]).Append(' ').Append((v / 1e6).ToString("F1", CultureInfo.InvariantCulture)).Append(" ms; ");
            else sb.Append(Counters[i].Replace(" Count", "")).Append(' ').Append(v.ToString("F0", CultureInfo.InvariantCulture)).Append("; ");
        }
        return sb.ToString();
    }

    /// <summary>What kind of thing a renderer is *for*, by where it stands and
    /// what it reads — the same reasoning a person walking the scene uses, made
    /// explicit so the cost can be summed per kind instead of per object.</summary>
    internal static string KindOf(Renderer r)
    {
        if (r is ParticleSystemRenderer) return "particles";
        var mats = r.sharedMaterials;
        // A renderer with no parent is matched by its own name instead.
        var parent = r.transform.parent != null ? r.transform.parent.name : r.name;
        if (r.name.StartsWith("SakuraTerrain") || parent.StartsWith("SakuraTerrain")
            || (r.name.StartsWith("Sakura") && r.name.Contains("Terrain"))) return "terrain";
        if (r.name.Contains("PetalLitter")) return "litter";
        if (r.name.StartsWith("water")) return "water";
        // Foliage-shaded renderers split by parent: under a sakura_ tree they are blossom,
        // elsewhere plant cards. Order matters: this check precedes tree_wood, so blossom on a
        // tree is never counted as wood.
        foreach (var m in mats) if (m != null && m.shader != null && m.shader.name.Contains("Foliage"))
                return parent.StartsWith("sakura_") ? "tree_blossom" : "plant_cards";
        if (parent.StartsWith("sakura_")) return "tree_wood";
        return "other_models";
    }
    /// <summary>
    /// Mode perf: at each of the layout's views, the frame rate and the engine's counters; unless
    /// SkipKinds, the frame rate again with each kind of renderer (KindOf) hidden in turn.
    /// </summary>
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current;
        if (s == null) { d.Note("perf: no sanctuary"); yield break; }
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        d.Note("perf: " + Stats());
        foreach (var (name, eye, look) in s.Layout.Views)
        {
            DevTools.WarpLocal(s.Frame.ToWorld(eye) + Vector3.down * 1.4f);
            yield return new WaitForSecondsRealtime(2f);
            var fps = new float[1];
            yield return Fps(fps);
            d.Note($"perf {name}: {F(fps[0])} fps; {Stats()}");
            if (SkipKinds) continue;
            var kinds = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Where(r => r.enabled && r.transform.IsChildOf(s.Root.transform)).GroupBy(KindOf).ToList();
            foreach (var kind in kinds)
            {
                foreach (var r in kind) r.enabled = false;
                yield return Fps(fps);
                foreach (var r in kind) if (r != null) r.enabled = true;
                d.Note($"perf {name} without {kind.Key} ({kind.Count()}): {F(fps[0])} fps");
            }
        }
    }

    /// <summary>Mode gpu: what the render pipeline is set to, what the renderers are, and the counters.</summary>
    public static IEnumerator GpuCheck(AutoDriver d)
    {
        var urp = GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
        d.Note($"gpu: pipeline {(urp != null ? urp.name : "none")}, msaa {(urp != null ? urp.msaaSampleCount : 0)}, screen {Screen.width}x{Screen.height}, {Camera.allCamerasCount} camera(s)");
        d.Note("gpu: " + Stats());
        yield return new WaitForSecondsRealtime(1f);
        var all = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
        d.Note("gpu renderers: " + string.Join(", ", all.GroupBy(KindOf).Select(g => $"{g.Key} {g.Count()}")));
        d.Note("gpu: " + Stats());
    }

    static IEnumerator Fps(float[] result)
    {
        float t0 = Time.realtimeSinceStartup;
        int f0 = Time.frameCount;
        yield return new WaitForSecondsRealtime(2f);
        result[0] = (Time.frameCount - f0) / Mathf.Max(1e-3f, Time.realtimeSinceStartup - t0);
    }
}
