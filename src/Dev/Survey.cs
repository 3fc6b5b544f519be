/*
 * Writes diagnostic text about the running scene and the assets in memory into Shots.Folder,
 * naming each file from a caller-supplied tag. WriteAll creates the folder, then runs the island,
 * material and prefab reports each inside Safe, so a report that throws only logs a warning and
 * the others are still written. The island report reads MapHandler.Instance segments and
 * SanctuaryRuntime.LastFrame. When a frame exists it gives positions in both world space and that
 * frame's local space, using MeshBounds, Tree, PathOf and Comps as helpers. ExternalCsv and
 * HeightMap write CSVs to the same folder but never create it themselves.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Peak;
using SakuraSanctuary.Game;
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Dev
{
    // Discovery tooling. Measures the loaded island, its segments and the assets in memory and
    // writes what it finds to disk.
    //
    public static class Survey
    {
        /// <summary>
        /// Invariant culture keeps dots as decimal separators on any system locale, so the
        /// comma-separated lines written below stay parseable.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static void WriteAll(string tag)
        {
	        // Runs outside Safe, so a failure to create the folder propagates to the caller and no
	        // report is attempted.
	        Directory.CreateDirectory(Shots.Folder);
	        Safe("frame", () => File.WriteAllText(Path.Combine(Shots.Folder, tag + "_island.txt"), Island()));
	        Safe("materials", () => File.WriteAllText(Path.Combine(Shots.Folder, tag + "_materials.txt"), Materials()));
	        Safe("prefabs", () => File.WriteAllText(Path.Combine(Shots.Folder, tag + "_prefabs.txt"), Prefabs()));
        }

        /// <summary>
        /// Catches any exception from the action and logs it with the given label, so one report's
        /// failure cannot stop the next.
        /// </summary>
        static void Safe(string what, System.Action a)
        {
	        try
	        {
		        a();
	        }
	        catch (System.Exception e)
	        {
		        Plugin.Log.LogWarning($"survey {what} failed: {e}");
	        }
        }

        /// <summary>
        /// One decimal place per axis, for example (12.34, 0, -3) becomes "(12.3, 0.0, -3.0)".
        /// </summary>
        static string V(Vector3 v) => string.Format(C, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);

        // World space bounds of the meshes and solid colliders under a root, taken from mesh extents
        // rather than renderer bounds. Trigger colliders are skipped.
        public static Bounds? MeshBounds(GameObject go, bool collidersOnly = false)
        {
	        // Stays null until the first point arrives, so a root with nothing measurable returns
	        // null instead of a zero box at the origin.
	        Bounds? b = null;
	        void Add(Vector3 p)
	        {
		        // Bounds is a struct, so it is copied out, grown and stored back.
		        if (b == null) b = new Bounds(p, Vector3.zero); else { var v = b.Value; v.Encapsulate(p); b = v; }
	        }
	        void AddLocal(Transform t, Bounds lb)
	        {
		        // Bits 0, 1 and 2 of i pick min or max on x, y and z, giving all 8 corners (i = 5
		        // is max.x, min.y, max.z). Transforming corners instead of the centre keeps
		        // rotation and scale in the world box.
		        for (int i = 0; i < 8; i++)
			        Add(t.TransformPoint(new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x,
				        (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z)));
	        }
	        // With collidersOnly set, only solid collider shapes count and visual meshes are
	        // ignored.
	        if (!collidersOnly)
		        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
			        if (mf.sharedMesh != null)
				        AddLocal(mf.transform, mf.sharedMesh.bounds);
	        // Includes inactive children.
	        foreach (var col in go.GetComponentsInChildren<Collider>(true))
	        {
		        if (col.isTrigger) continue;
		        // Only mesh, box and terrain colliders contribute; any other collider type, or a
		        // mesh collider without a mesh, adds nothing. The terrain box is centred on half
		        // its size, so it spans from the terrain's local origin to its full size.
		        if (col is MeshCollider mc && mc.sharedMesh != null)
			        AddLocal(mc.transform, mc.sharedMesh.bounds);
		        else if (col is BoxCollider bc)
			        AddLocal(bc.transform, new Bounds(bc.center, bc.size));
		        else if (col is TerrainCollider tc && tc.terrainData != null)
			        AddLocal(tc.transform, new Bounds(tc.terrainData.size * 0.5f, tc.terrainData.size));
	        }
	        return b;
        }

        /// <summary>
        /// With no MapHandler instance the segment loop throws, and Safe discards the whole island
        /// report with a warning.
        /// </summary>
        static string Island()
        {
	        var sb = new StringBuilder();
	        var scn = SceneManager.GetActiveScene();
	        sb.AppendLine("scene " + scn.name + ", game " + Application.version + ", unity " + Application.unityVersion);

	        var mh = MapHandler.Instance;
	        var fr = SanctuaryRuntime.LastFrame;
	        // Without a recorded frame this block is skipped and every later local coordinate
	        // prints "-".
	        if (fr != null)
	        {
		        sb.AppendLine("frame start " + V(fr.Start) + " end " + V(fr.End) + " forward " + V(fr.Forward)
			        + " length " + fr.Length.ToString("F1") + " height " + fr.Height.ToString("F1")
			        + " endLocal " + V(fr.EndLocal));
		        sb.AppendLine("ground start '" + fr.StartGround + "' end '" + fr.EndGround + "' physMat "
			        + (fr.GroundMaterial != null ? fr.GroundMaterial.name : "-"));
	        }

	        for (int i = 0; i < mh.segments.Length; i++)
	        {
		        var s = mh.segments[i];
		        // Unity object truthiness treats a missing or destroyed parent as false, so these
		        // checks also skip destroyed objects.
		        sb.AppendLine($"\n== segment {i} biome {s.biome} parent '{(s.segmentParent ? s.segmentParent.name : "-")}'"
			        + $" active {(s.segmentParent ? s.segmentParent.activeInHierarchy : false)} variant {s.hasVariant}");
		        if (s.segmentParent)
		        {
			        var sm = MeshBounds(s.segmentParent, false);
			        sb.AppendLine("   parent path " + PathOf(s.segmentParent.transform)
				        + " bounds " + (sm.HasValue ? V(sm.Value.min) + ".." + V(sm.Value.max) : "-"))
				        ;
			        if (fr != null && sm.HasValue)
				        sb.AppendLine("   local bounds " + V(fr.ToLocal(sm.Value.min)) + ".." + V(fr.ToLocal(sm.Value.max)));
		        }
		        if (s.segmentCampfire)
		        {
			        var c = s.segmentCampfire.GetComponentInChildren<Campfire>(true);
			        sb.AppendLine("   campfire root '" + s.segmentCampfire.name + "' at " + V(s.segmentCampfire.transform.position)
				        + " fire " + (c ? V(c.transform.position) : "-")
				        + " local " + (fr != null && c ? V(fr.ToLocal(c.transform.position)) : "-"));
			        Tree(sb, s.segmentCampfire.transform, 1, 3);
		        }
		        if (s.wallNext) sb.AppendLine("   wallNext '" + s.wallNext.name + "' " + BoundsText(s.wallNext, fr));
		        if (s.wallPrevious) sb.AppendLine("   wallPrevious '" + s.wallPrevious.name + "' " + BoundsText(s.wallPrevious, fr));
		        if (s.reconnectSpawnPos) sb.AppendLine("   reconnectSpawn " + V(s.reconnectSpawnPos.position));
		        if (s.dayNightProfile) sb.AppendLine("   dayNight '" + s.dayNightProfile.name + "'");
	        }

	        // The segment at SanctuaryRuntime.SlotIndex gets a deeper dump than the others.
	        var slot = mh.segments[SanctuaryRuntime.SlotIndex];
	        if (slot.segmentParent)
	        {
		        sb.AppendLine("\n== slot 2 hierarchy (3 levels)");
		        // Starting at depth 0 with maxDepth 3 prints three levels, and passing the frame
		        // adds local bounds on the first two.
		        Tree(sb, slot.segmentParent.transform, 0, 3, fr);

		        var siblings = slot.segmentParent.transform.parent;
		        if (siblings)
		        {
			        sb.AppendLine("\n== siblings of the slot parent under '" + siblings.name + "'");
			        foreach (Transform t in siblings)
				        sb.AppendLine($"   {t.name} active {t.gameObject.activeSelf} comps [{Comps(t)}] {BoundsText(t.gameObject, fr)}");
		        }

		        var spawner = slot.segmentParent.GetComponentInChildren<PropSpawner_AmuletStatues>(true);
		        sb.AppendLine("\namulet statue spawner: " + (spawner ? PathOf(spawner.transform) + " children "
			        + spawner.transform.childCount : "none"));
		        // Grouping by concrete type name prints counts such as "Name x3".
		        var spawners = slot.segmentParent.GetComponentsInChildren<ISpawner>(true).Cast<Component>().ToList();
		        sb.AppendLine($"spawners in slot: {spawners.Count}: " + string.Join(", ",
			        spawners.GroupBy(c => c.GetType().Name).Select(g => g.Key + " x" + g.Count())));
		        // Names are cut at the first '(' so "Bag (Clone)" and "Bag (1)" both count under
		        // "Bag".
		        var lug = slot.segmentParent.GetComponentsInChildren<Luggage>(true);
		        sb.AppendLine($"luggage in slot: {lug.Length}: " + string.Join(", ",
			        lug.GroupBy(l => l.name.Split('(')[0].Trim()).Select(g => g.Key + " x" + g.Count())));
	        }

	        sb.AppendLine("\n== fog origins");
	        // Re-sorted by sibling index; OrderBy is stable, so origins with equal indices keep
	        // their instance ID order.
	        foreach (var o in Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID)
		        .OrderBy(o => o.transform.GetSiblingIndex()))
		        sb.AppendLine($"   '{o.name}' {V(o.transform.position)} local {(fr != null ? V(fr.ToLocal(o.transform.position)) : "-")} size {o.size} moveOnHeight {o.moveOnHeight} moveOnForward {o.moveOnForward} disabled {o.disableFog}");

	        sb.AppendLine("\n== root objects");
	        foreach (var g in scn.GetRootGameObjects())
		        sb.AppendLine($"   {g.name} active {g.activeSelf} children {g.transform.childCount}");

	        // Edge and wall colliders under the map's Misc root.
	        var misc = scn.GetRootGameObjects().FirstOrDefault(g => g.name == "Misc");
	        // Only a root named exactly "Misc" is searched, and the name filter is a
	        // case-sensitive substring match.
	        if (misc)
		        foreach (var col in misc.GetComponentsInChildren<Collider>(true)
			        .Where(c => c.name.Contains("Edge") || c.name.Contains("Wall")))
			        sb.AppendLine("   misc collider " + col.name + " bounds " + V(col.bounds.min) + ".." + V(col.bounds.max));

	        sb.AppendLine("\n== lights");
	        // Only active directional lights are listed.
	        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
		        .Where(l => l.type == LightType.Directional))
		        sb.AppendLine($"   {l.name} rot {V(l.transform.eulerAngles)} color {l.color} intensity {l.intensity} shadows {l.shadows}");
	        sb.AppendLine($"   RenderSettings fog {RenderSettings.fog} mode {RenderSettings.fogMode} color {RenderSettings.fogColor} density {RenderSettings.fogDensity}"
		        + $" ambient {RenderSettings.ambientMode} {RenderSettings.ambientLight}");
	        return sb.ToString();
        }

        /// <summary>
        /// Returns "(no bounds)" when the object has no mesh or solid collider; local coordinates
        /// are appended only when a frame is given.
        /// </summary>
        static string BoundsText(GameObject go, SlotFrame f)
        {
	        var b = MeshBounds(go, false);
	        if (b == null) return "(no bounds)";
	        return "world " + V(b.Value.min) + ".." + V(b.Value.max)
		        + (f != null ? " local " + V(f.ToLocal(b.Value.min)) + ".." + V(f.ToLocal(b.Value.max)) : "");
        }

        static string PathOf(Transform t)
        {
	        var parts = new List<string>();
	        // Walks up to the root, then reverses so the path reads root first, such as
	        // "Map/Segment/Rock".
	        for (; t != null; t = t.parent) parts.Add(t.name);
	        parts.Reverse();
	        return string.Join("/", parts);
        }

        static string Comps(Transform t)
        {
	        // The null check skips entries Unity returns as null, such as components whose script
	        // is missing.
	        return string.Join(",", t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name));
        }

        /// <summary>
        /// Indents three spaces per level plus three. Each parent lists at most 60 children, so 75
        /// children print 60 lines and then "... 15 more". Recursion continues while depth + 1 &lt;
        /// maxDepth.
        /// </summary>
        static void Tree(StringBuilder sb, Transform t, int depth, int maxDepth, SlotFrame f = null)
        {
	        int n = 0;
	        foreach (Transform c in t)
	        {
		        if (++n > 60) { sb.AppendLine(new string(' ', depth * 3 + 3) + $"... {t.childCount - 60} more"); break; }
		        var loc = "";
		        // Bounds are measured only at depth 0 and 1, because each call walks the whole
		        // subtree.
		        if (depth <= 1 && f != null)
		        {
			        var b = MeshBounds(c.gameObject, false);
			        if (b != null) loc = " local " + V(f.ToLocal(b.Value.min)) + ".." + V(f.ToLocal(b.Value.max));
		        }
		        sb.AppendLine(new string(' ', depth * 3 + 3) + $"{c.name} [{Comps(c)}] active {c.gameObject.activeSelf} kids {c.childCount}{loc}");
		        if (depth + 1 < maxDepth) Tree(sb, c, depth + 1, maxDepth, f);
	        }
        }

        static string Materials()
        {
	        var sb = new StringBuilder();
	        // FindObjectsOfTypeAll also returns loaded materials that no scene object uses.
	        // Sorting by shader, then ordinal name, keeps materials of one shader together.
	        foreach (var m in Resources.FindObjectsOfTypeAll<Material>().Where(m => m && m.shader).OrderBy(m => m.shader.name).ThenBy(m => m.name, System.StringComparer.Ordinal))
	        {
		        var sh = m.shader;
		        var props = new List<string>();
		        for (int i = 0; i < sh.GetPropertyCount(); i++)
		        {
			        var pn = sh.GetPropertyName(i);
			        string val;
			        switch (sh.GetPropertyType(i))
			        {
				        case UnityEngine.Rendering.ShaderPropertyType.Color: { var c = m.GetColor(pn); val = string.Format(C, "rgba({0:F2},{1:F2},{2:F2},{3:F2})", c.r, c.g, c.b, c.a); break; }
				        case UnityEngine.Rendering.ShaderPropertyType.Vector: { var v = m.GetVector(pn); val = string.Format(C, "({0:F2},{1:F2},{2:F2},{3:F2})", v.x, v.y, v.z, v.w); break; }
				        case UnityEngine.Rendering.ShaderPropertyType.Texture: { var t = m.GetTexture(pn); val = t ? t.name : "-"; break; }
				        case UnityEngine.Rendering.ShaderPropertyType.Int: { var iv = m.GetInteger(pn); val = iv.ToString(C); break; }
				        // Covers float and range properties; "0.###" trims zeros, so 0.5 prints
				        // "0.5" and 1.23456 prints "1.235".
				        default: { var fv = m.GetFloat(pn); val = fv.ToString("0.###", C); break; }
			        }
			        props.Add(pn + "=" + val);
		        }
		        // One pipe-separated line per material: name, shader, render queue, keywords,
		        // properties.
		        sb.AppendLine($"{m.name} | {sh.name} | queue {m.renderQueue} | kw [{string.Join(" ", m.shaderKeywords)}] | {string.Join(" ", props)}");
	        }
	        return sb.ToString();
        }

        static string Prefabs()
        {
	        var sb = new StringBuilder();
	        sb.AppendLine("== items (Resources/0_Items)");
	        foreach (var g in Resources.LoadAll<GameObject>("0_Items").OrderBy(g => g.name))
		        sb.AppendLine("   " + g.name);

	        sb.AppendLine("\n== meshes in memory (name | verts | bounds)");
	        // Only meshes above 200 vertices are listed, and the cap of 3000 is applied after the
	        // name sort, so names late in the alphabet are the ones dropped.
	        foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>().Where(x => x && x.vertexCount > 200).OrderBy(x => x.name).Take(3000))
		        sb.AppendLine($"   {m.name} | {m.vertexCount} | {V(m.bounds.size)}");
	        sb.AppendLine("\n== audio clips");
	        // Lists every loaded clip by name with its length in seconds.
	        foreach (var a in Resources.FindObjectsOfTypeAll<AudioClip>().OrderBy(x => x.name))
		        sb.AppendLine($"   {a.name} {a.length:F1}s");
	        return sb.ToString();
        }

        // Writes every cell of a height grid that holds a value, one line per cell, after a header
        // line describing the grid.
        //
        public static void ExternalCsv(string tag, HeightGrid g)
        {
	        var o = new StringBuilder();
	        // The header keeps origin, cell size and dimensions, which a reader needs to place the
	        // x,z indices.
	        o.AppendLine(string.Format(C, "#grid x0={0} z0={1} cell={2} w={3} h={4}", g.X0, g.Z0, g.Cell, g.W, g.H));
	        for (int z = 0; z < g.H; z++)
		        for (int x = 0; x < g.W; x++)
		        {
			        // NaN marks an empty cell, so empty cells produce no line and the file lists
			        // only filled cells, z-major.
			        var h = g[x, z];
			        if (!float.IsNaN(h)) o.AppendLine(string.Format(C, "{0},{1},{2:F2}", x, z, h));
		        }
	        File.WriteAllText(Path.Combine(Shots.Folder, tag + "_external.csv"), o.ToString());
        }

        // A top surface sample over a frame local rectangle. 'top' is the height of the terrain hit
        // above the frame start.
        //
        public static void HeightMap(string tag, SlotFrame f, float xMin, float xMax, float zMin, float zMax, float step)
        {
	        var o = new StringBuilder();
	        o.AppendLine("x,z,top,hits,normalY,collider");
	        // Both bounds are inclusive, so 0 to 10 at step 5 samples 0, 5 and 10 on each axis.
	        for (float z = zMin; z <= zMax; z += step)
		        for (float x = xMin; x <= xMax; x += step)
		        {
			        // The sample point sits at local height 0 and is converted to world space;
			        // only its x and z are used.
			        var p = f.ToWorld(new Vector3(x, 0, z));
			        // The ray starts 1200 above the frame start and travels 2600 down, reaching
			        // 1400 below it, and ignores triggers. A hit writes height above the start,
			        // normal y and collider name with commas replaced. A miss leaves those fields
			        // empty with hits 0.
			        if (Physics.Raycast(new Vector3(p.x, f.Start.y + 1200, p.z), Vector3.down, out var h, 2600, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
				        o.AppendLine(string.Format(C, "{0},{1},{2:F2},1,{3:F2},{4}", x, z, h.point.y - f.Start.y, h.normal.y, h.collider.name.Replace(',', ' ')));
			        else
				        o.AppendLine(string.Format(C, "{0},{1},,0,,", x, z));
		        }
	        File.WriteAllText(Path.Combine(Shots.Folder, tag + "_heightmap.csv"), o.ToString());
        }
	}
}
