/*
 * A development coroutine that surveys how the game shows lava falls and water. It finds LavaRiver
 * components and splits them into scene instances and loaded assets by whether their scene is
 * valid. It dumps a few of each with their hierarchy, meshes, materials and particles, then lists
 * scene renderers with water-like shaders, and writes everything to water_survey.txt in
 * Shots.Folder. If a scene river has a spline, it then moves to the segment holding it, warps the
 * player there and takes four screenshots. AutoDriver supplies the notes and the timed waits.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary.Dev;

// Lava falls depicted by the game: LavaRiver/LavaRiverFrame spline data, in-scene vs prefab assets.
// Writes water_survey.txt and pictures.
public static class WaterSurvey
{
    /// <summary>
    /// Builds the full slash-separated hierarchy path by recursing up to the root.
    /// </summary>
    static string Path(Transform t)
    {
        return t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    }

    static void Dump(StringBuilder sb, Transform t, int depth)
    {
        // Null components, such as missing scripts, and the Transform itself are left out of the
        // list.
        var comps = string.Join(",", t.GetComponents<Component>().Where(c => c != null && c is not Transform).Select(c => c.GetType().Name));
        sb.AppendLine($"{new string(' ', depth * 2)}{t.name} [{comps}] active {t.gameObject.activeSelf} lpos {t.localPosition} lrot {t.localEulerAngles} lscale {t.localScale}");
        foreach (var c in t.GetComponents<Component>())
        {
            if (c == null) continue;
            var type = c.GetType();
            // SplineExtrude is matched by type name and read by reflection, covering only
            // non-indexed simple properties; a getter that throws is skipped without writing a
            // line.
            if (type.Name == "SplineExtrude")
            {
                foreach (var p in type.GetProperties())
                {
                    if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
                    if (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(Vector2) || p.PropertyType == typeof(float))
                    {
                        try { sb.AppendLine($"{new string(' ', depth * 2 + 2)}extrude.{p.Name} = {p.GetValue(c)}"); } catch { }
                    }
                }
            }
            if (c is MeshFilter mf && mf.sharedMesh != null) MeshInfo(sb, mf.sharedMesh, depth);
            if (c is Renderer r)
            {
                foreach (var m in r.sharedMaterials)
                    if (m != null) sb.AppendLine($"{new string(' ', depth * 2 + 2)}mat {m.name} [{m.shader?.name}] queue {m.renderQueue}");
                var mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                // Only a renderer with a non-empty property block gets its _WorldPositionY line.
                if (!mpb.isEmpty) sb.AppendLine($"{new string(' ', depth * 2 + 2)}mpb _WorldPositionY {mpb.GetFloat("_WorldPositionY")}");
                sb.AppendLine($"{new string(' ', depth * 2 + 2)}bounds {r.bounds.center} size {r.bounds.size} shadows {r.shadowCastingMode}");
            }
            if (c is ParticleSystem ps)
            {
                var main = ps.main;
                sb.AppendLine($"{new string(' ', depth * 2 + 2)}particles life {main.startLifetime.constantMin}-{main.startLifetime.constantMax} size {main.startSize.constantMin}-{main.startSize.constantMax} speed {main.startSpeed.constantMin}-{main.startSpeed.constantMax} max {main.maxParticles} rate {ps.emission.rateOverTime.constantMax} shape {ps.shape.shapeType} {ps.shape.scale} r {ps.shape.radius}");
                var pr = ps.GetComponent<ParticleSystemRenderer>();
                if (pr != null) sb.AppendLine($"{new string(' ', depth * 2 + 2)}prender {pr.renderMode} mesh {pr.mesh?.name} mat {pr.sharedMaterial?.name} [{pr.sharedMaterial?.shader?.name}]");
            }
        }
        // Recursion stops after depth 6, which bounds the size of the dump.
        if (depth < 6)
        {
            int n = 0;
            foreach (Transform child in t)
            {
                // n++ > 14 trips on the 16th child, so 15 children are dumped; with 20 children
                // the note reads "5 more".
                if (n++ > 14) { sb.AppendLine($"{new string(' ', depth * 2 + 2)}... {t.childCount - 15} more"); break; }
                Dump(sb, child, depth + 1);
            }
        }
    }

    static void MeshInfo(StringBuilder sb, Mesh m, int depth)
    {
        var pad = new string(' ', depth * 2 + 2);
        // Unreadable meshes expose no vertex data, so only the vertex count and bounds are
        // printed.
        if (!m.isReadable) { sb.AppendLine($"{pad}mesh {m.name} (not readable) verts {m.vertexCount} bounds {m.bounds}"); return; }
        var verts = m.vertices;
        var uv = m.uv;
        var cols = m.colors;
        sb.AppendLine($"{pad}mesh {m.name} verts {verts.Length} tris {m.triangles.Length/3} bounds {m.bounds} colors {cols.Length} uv2 {m.uv2.Length}");
        if (uv.Length > 0)
        {
            float minx = uv.Min(a => a.x), maxx = uv.Max(a => a.x), miny = uv.Min(a => a.y), maxy = uv.Max(a => a.y);
            sb.AppendLine($"{pad}uv u {minx:F3}..{maxx:F3} v {miny:F3}..{maxy:F3}");
            // Lists at most the first 24 vertices; colors appear only where the mesh has them.
            for (int i = 0; i < Mathf.Min(verts.Length, 24); i++)
                sb.AppendLine($"{pad}  v{i} {verts[i].ToString("F2")} uv {uv[i].ToString("F3")}{(cols.Length>i ? " col " + cols[i] : "")}");
        }
    }

    public static IEnumerator Run(AutoDriver d)
    {
        var sb = new StringBuilder();
        var all = Resources.FindObjectsOfTypeAll<LavaRiver>();
        // FindObjectsOfTypeAll also returns loaded prefabs, which have no valid scene, so this
        // split separates placed rivers from assets.
        var scene = all.Where(l => l.gameObject.scene.IsValid()).ToList();
        var assets = all.Where(l => !l.gameObject.scene.IsValid()).ToList();
        d.Note($"LavaRiver: {scene.Count} in scene, {assets.Count} prefab assets ({string.Join(", ", assets.Select(a => a.name).Distinct())})");

        sb.AppendLine($"== LavaRiver in scene {scene.Count}, assets {assets.Count}");
        foreach (var a in assets.Take(3))
        {
            sb.AppendLine($"-- asset {a.name}" + $" spawnVel {a.spawnVel} gravity {a.gravity} wallStick {a.wallStick} drag {a.drag} pref {a.prefDistancePerFrame} maxLength {a.maxLength}");
            Dump(sb, a.transform, 0);
        }
        LavaRiver shown = null;
        foreach (var l in scene.Take(3))
        {
            sb.AppendLine($"-- scene {Path(l.transform)} pos {l.transform.position} fwd {l.transform.forward} frames {l.frames.Count} spawnVel {l.spawnVel} gravity {l.gravity} wallStick {l.wallStick} drag {l.drag}");
            if (l.frames.Count > 1)
            {
                float len = 0;
                // Spline length sums the straight distances between successive frames; the drop is
                // the first frame's height minus the last frame's height.
                for (int i = 1; i < l.frames.Count; i++) len += Vector3.Distance(l.frames[i - 1].position, l.frames[i].position);
                sb.AppendLine($"   spline length {len:F1} m, drop {l.frames[0].position.y - l.frames[l.frames.Count-1].position.y:F1} m");
                // The first scene river with at least two frames is kept for the screenshots,
                // which need both ends of the spline.
                if (shown == null) shown = l;
            }
            Dump(sb, l.transform, 1);
        }
        sb.AppendLine("== water surfaces");
        foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var mat = r.sharedMaterial;
            if (mat == null || mat.shader == null) continue;
            var sn = mat.shader.name;
            // Water is picked by shader-name substring, and renderers inside a LavaRiver are
            // skipped because the dump above already covers them.
            if (!(sn.Contains("Water") || sn.Contains("Splash") || sn.Contains("Waterfall"))) continue;
            if (r.GetComponentInParent<LavaRiver>(true) != null) continue;
            sb.AppendLine($"-- {Path(r.transform)} mat {mat.name} [{sn}] scale {r.transform.lossyScale}");
            var mf = r.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) MeshInfo(sb, mf.sharedMesh, 1);
            sb.AppendLine($"   bounds {r.bounds.center} size {r.bounds.size}");
        }
        File.WriteAllText(System.IO.Path.Combine(Shots.Folder, "water_survey.txt"), sb.ToString());
        d.Note("water survey written");

        // Vanilla falls, for scale comparison.
        if (shown != null)
        {
            // Jumps to each segment whose parent holds the river, waiting up to 30 s for each, so
            // the last match is the segment that stays current.
            for (int s = 0; s < MapHandler.Instance.segments.Length; s++)
            {
                var seg = MapHandler.Instance.segments[s];
                if (seg.segmentParent == null || !shown.transform.IsChildOf(seg.segmentParent.transform)) continue;
                MapHandler.JumpToSegment((Segment)s);
                yield return d.WaitFor(() => (int)MapHandler.CurrentSegmentNumber == s, 30f, $"segment {s} with the waterfall");
            }
            // Real-time waits run regardless of the game's time scale.
            yield return new WaitForSecondsRealtime(4);
            var f0 = shown.frames[0];
            var fN = shown.frames[shown.frames.Count - 1];
            var mid = (f0.position + fN.position) * 0.5f;
            // The away direction is the first frame's forward flattened to horizontal, falling
            // back to world forward when it points nearly straight up or down; side is horizontal
            // and perpendicular to it.
            var away = f0.forward; away.y = 0; if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            var side = Vector3.Cross(Vector3.up, away);
            // The player is warped 6 m out from the foot of the fall and 1.5 m up before the
            // shots.
            DevTools.WarpLocal(fN.position + away * 6f + Vector3.up * 1.5f);
            yield return new WaitForSecondsRealtime(3);
            // All four views aim at the fall: the front from 14 m out at the midpoint, the side
            // from 12 m, one at the foot, and one from above the top looking down to the foot.
            Shots.Take("water_vanilla_front", mid + away * 14f + Vector3.up * 2f, mid, 1600, 900, 60, true);
            Shots.Take("water_vanilla_side", mid + side * 12f + away * 4f, mid, 1600, 900, 60, true);
            Shots.Take("water_vanilla_foot", fN.position + away * 5f + Vector3.up * 2.5f, fN.position, 1600, 900, 60, true);
            Shots.Take("water_vanilla_top", f0.position + away * 3f + Vector3.up * 3f, fN.position, 1600, 900, 60, true);
        }
    }
}
