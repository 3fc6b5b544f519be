/*
 * Audits the active sanctuary layout and then photographs it, as a single coroutine driven by an
 * AutoDriver. Run jumps to the sanctuary slot, suspends the petal storm and scene culling, then
 * runs four checks in order: terrain colliders against the planned height grid, prop grounding,
 * material and shader health, and water vertices against the ground below them. Each finding goes
 * to the driver's log. ChecksOnly ends the run with close-up shots of the high water spots, the
 * creatures and the slick moss. Otherwise Run builds a named list of views, or the EdgesOnly list
 * in its place, then warps to each view and takes a shot. Culling is switched back on at both
 * exits. The WaterHigh cluster centres are kept in a static field, so they carry from the water
 * check into the close-up phase.
 */
using System;
using System.Collections;
using System.Linq;
using SakuraSanctuary.Gen;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev
{
    /// <summary>Sweeps the current sanctuary: checks the ground colliders, the props, the materials
    /// and the water surfaces, writes the findings to the log, then warps through a list of
    /// views and takes a shot at each.</summary>
    public static class SweepTest
    {
        /// <summary>
        /// Formats with one decimal in the invariant culture, so log numbers always use '.'
        /// whatever the machine's locale.
        /// </summary>
        private static string F(float v) => v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Replaces the view list with the edge walks, the edge views, the end views,
        /// the route views and the waterfall views.</summary>
        public static bool EdgesOnly;
        /// <summary>Stops after the checks and takes close-ups of the high water spots,
        /// the creatures and the slick moss.</summary>
        public static bool ChecksOnly;
        /// <summary>
        /// Local-frame centres of the largest high-water clusters from the latest run, read only by
        /// the ChecksOnly close-ups; being static, it keeps its contents between runs.
        /// </summary>
        private static System.Collections.Generic.List<UnityEngine.Vector3> WaterHigh = new System.Collections.Generic.List<UnityEngine.Vector3>();

        /// <summary>
        /// Greedy single-pass clustering: each point joins the first existing cluster whose anchor
        /// lies within 10 m (squared distance &lt; 100), or else starts its own. The anchor stays
        /// the first point seen, so the result depends on input order. Example: (0,0,0), (5,0,0),
        /// (12,0,0) give [(0,0,0)x2, (12,0,0)x1], because 12 m from the anchor is outside the
        /// radius.
        /// </summary>
        private static System.Collections.Generic.List<(Vector3 p, int n)> Cluster(System.Collections.Generic.List<Vector3> pts)
        {
            var clusters = new System.Collections.Generic.List<(Vector3 p, int n)>();
            foreach (var pt in pts)
            {
                int i = clusters.FindIndex(c => (c.p - pt).sqrMagnitude < 100f);
                if (i < 0) clusters.Add((pt, 1)); else clusters[i] = (clusters[i].p, clusters[i].n + 1);
            }
            // Largest clusters first; callers take the head of this list, so ties keep their
            // first-seen order.
            return clusters.OrderByDescending(c => c.n).ToList();
        }

        /// <summary>
        /// Coroutine meant to be started by the driver; every yield hands a frame back, so the long
        /// loops spread their ray casts across frames.
        /// </summary>
        public static IEnumerator Run(AutoDriver d)
        {
            var instA = SanctuaryRuntime.Current;
            // Bails out before any global flag is touched, so nothing needs restoring on this
            // path.
            if (instA == null) { d.Note("sweep: no sanctuary"); yield break; }
            var slotA = SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slotA);
            // The sweep measures the sanctuary only after its segment has become the current one.
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slotA, 30f, "slot active");
            // Real-time wait, so it still elapses if Time.timeScale is changed.
            yield return new WaitForSecondsRealtime(6f);
            PetalStorm.Suspended = true;    // no wind runs while we hold still on purpose
            // Culling is disabled and every SceneCulling told to show everything, so the renderer
            // lists and shots below see the whole map; both exits re-enable it.
            SceneCulling.Enabled = false;
            foreach (var sc in UnityEngine.Object.FindObjectsOfType<SceneCulling>()) sc.ShowAll();

            var layout = instA.Layout;
            var G = layout.Terrain;
            // ground query set: the game's terrain mask
            int mask = (int)HelperFunctions.terrainMapMask;

            // gn counts sampled ground points and gh counts holes; holes keeps at most 400
            // positions to feed the cluster summary, while gh keeps counting past that.
            int gn = 0, gh = 0; var holes = new System.Collections.Generic.List<Vector3>();
            // 2 m grid in the sanctuary's local frame, x from -150 up to 170 and z from 2 to 20 m
            // past the route end.
            for (float z0 = 2f; z0 < layout.EndPoint.z + 20f; z0 += 2f)
                for (float x0 = -150f; x0 < 170f; x0 += 2f)
                {
                    // Cells outside the height grid or with no planned height (NaN) are neither
                    // counted nor tested.
                    if (!G.Contains(x0, z0) || float.IsNaN(G.Sample(x0, z0))) continue;
                    float planned = G.Sample(x0, z0);
                    gn++;
                    float hit = float.NegativeInfinity;
                    // The ray starts 40 m above the planned height and runs 80 m, so it can find a
                    // collider up to 40 m below plan; triggers are ignored so only solid ground
                    // counts.
                    if (Physics.Raycast(instA.Frame.ToWorld(new Vector3(x0, planned + 40f, z0)), Vector3.down, out var gh0, 80f, mask, QueryTriggerInteraction.Ignore))
                        hit = instA.Frame.ToLocal(gh0.point).y;
                    // A hole is a hit more than 2.5 m below plan. Example: planned 10, hit 7 is a
                    // hole (7 < 7.5), while hit 8 is not. A surface above the plan never counts.
                    if (hit < planned - 2.5f) { gh++; if (holes.Count < 400) holes.Add(new Vector3(x0, planned, z0)); }
                    // Yields once every 4000 counted points.
                    if (gn % 4000 == 0) yield return null;
                }
            d.Note($"sweep holes: {gh} of {gn} ground points (2 m grid) have no collider within 2.5 m below the planned ground" + (gh <= 0 ? "" : "; clusters: " + string.Join(" ", Cluster(holes).Take(15).Select(c => $"({F(c.p.x)},{F(c.p.y)},{F(c.p.z)})x{c.n}"))));

            // ---- every prop must be on its feet: no pole in mid-air, pivot on the ground
            //      (stuck-in-the-ground decorators are told apart by eye in the shots) ----
            var propsRoot = instA.Root.transform.Find("Props");
            // floating, sunken and outside collect name, local position and, where present, the
            // metre gap for the per-name summaries.
            var floating = new System.Collections.Generic.List<(string name, Vector3 pos, float above)>();
            var sunken = new System.Collections.Generic.List<(string name, Vector3 pos, float under)>();
            var outside = new System.Collections.Generic.List<(string name, Vector3 pos)>();
            int propsChecked = 0;
            // Matched as substrings of the prop name, so any name containing one of these words
            // skips the grounding checks.
            var freeProps = new[] { "lantern_string", "kusari", "furin", "bridge", "rope", "liana", "shimenawa", "torii", "senbon", "cloud", "mist", "petal", "float_log", "koi", "hanging", "suzu", "ema", "deck", "gallery", "plank" }; // hanging, spanning and floating props
            if (propsRoot != null)
                foreach (Transform pr in propsRoot)
                {
                    // Inactive props are skipped and left out of propsChecked.
                    if (!pr.gameObject.activeInHierarchy) continue;
                    // Strips the instancing suffix so copies of one prop group under one name in
                    // the summaries.
                    string pn = pr.name.Replace("(Clone)", "");
                    Vector3 lp = instA.Frame.ToLocal(pr.position);
                    propsChecked++;
                    // Local bounds of the playable box; props beyond them are listed as outside
                    // and get no grounding check.
                    if (lp.x < -175f || lp.x > 195f || lp.z < -10f || lp.z > layout.EndPoint.z + 60f || lp.y < -120f) { outside.Add((pn, lp)); continue; }
                    if (freeProps.Any(p => pn.Contains(p))) continue;

                    // Casts from 3 m above the pivot down 30 m and sorts the hits, since
                    // RaycastAll returns them in no particular order.
                    var hits = Physics.RaycastAll(pr.position + Vector3.up * 3f, Vector3.down, 30f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).ToList();
                    // under is the first hit below anything other than the prop itself, hitName
                    // labels it, and ground is the first hit that is true terrain rather than
                    // another prop or a wrapper collider.
                    float under = float.NaN, ground = float.NaN; string hitName = "";
                    foreach (var h in hits)
                    {
                        if (h.collider.transform.IsChildOf(pr)) continue;   // the prop's own collider
                        if (float.IsNaN(under)) { under = h.point.y; hitName = h.collider.name + "@" + (h.collider.transform.parent != null ? h.collider.transform.parent.name : ""); }
                        bool builtProp = propsRoot != null && h.collider.transform.IsChildOf(propsRoot);   // another prop (a stepping-stone a nearly-covered one stands on)
                        // A wrapper is a collider under the sanctuary root that is neither named
                        // SakuraTerrain nor parented to anything with "Terrain" in its name.
                        // Colliders outside the root never count as wrappers, so they are taken as
                        // ground.
                        bool wrapper = !h.collider.name.StartsWith("SakuraTerrain") && h.collider.transform.IsChildOf(instA.Root.transform)
                            && (h.collider.transform.parent == null || !h.collider.transform.parent.name.Contains("Terrain"));
                        if (!builtProp && !wrapper) { ground = h.point.y; break; }
                    }
                    // 99 m marks a prop with nothing at all beneath it, so such props sort as the
                    // worst floaters.
                    if (float.IsNaN(under)) { floating.Add((pn, lp, 99f)); continue; }   // nothing under it at all
                    // Measured to the first hit, even when that is another prop, so a prop resting
                    // on a stepping-stone is not flagged. Example: pivot y 5.0 and first hit 4.2
                    // give 0.8 m, which is over the 0.6 m limit, so the prop counts as floating.
                    float above = pr.position.y - under;
                    if (above > 0.6f)
                    {
                        floating.Add((pn, lp, above));
                        // The planned height is only for the log line and is NaN when the prop
                        // lies outside the height grid.
                        float planned = G.Contains(lp.x, lp.z) ? G.Sample(lp.x, lp.z) : float.NaN;
                        // Only the first 40 floating props get a detail line; the rest appear in
                        // the grouped summary.
                        if (floating.Count <= 40) d.Note($"sweep floating detail: {pn} at {lp}: pivot {F(above)} m above '{hitName}'; planned ground {F(planned)}, hit ground {F(instA.Frame.ToLocal(new Vector3(pr.position.x, under, pr.position.z)).y)}");
                    }
                    // full sunken check: the top of the prop's own geometry against the ground under it
                    var rr = pr.GetComponentInChildren<Renderer>();
                    // Needs a real ground hit and a visible renderer; the renderer is the first
                    // one found in the prop or its children.
                    if (!float.IsNaN(ground) && rr != null && rr.enabled)
                    {
                        var b = rr.bounds;
                        // Both values are world heights. Example: ground 3.0 and renderer top 2.8
                        // give 0.2 m under, which passes the 0.1 m tolerance, so the prop counts
                        // as sunken.
                        if (b.max.y < ground - 0.1f) sunken.Add((pn, lp, ground - b.max.y));   // the whole prop below the ground
                    }
                    // Yields every 300 checked props.
                    if (propsChecked % 300 == 0) yield return null;
                }
            d.Note($"sweep props: {propsChecked} checked, {floating.Count} floating (> 0.6 m air under the pivot), {sunken.Count} fully sunken, {outside.Count} outside the map");
            // Top 20 names by count, each with its largest gap and where it occurs.
            foreach (var grp in floating.GroupBy(f => f.name).OrderByDescending(g => g.Count()).Take(20)) d.Note($"sweep floating: {grp.Key,-22} {grp.Count()}x, worst {F(grp.Max(f => f.above))} m at {grp.OrderByDescending(f => f.above).First().pos}");
            foreach (var grp in sunken.GroupBy(f => f.name).OrderByDescending(g => g.Count()).Take(10)) d.Note($"sweep sunken: {grp.Key,-22} {grp.Count()}x, e.g. at {grp.First().pos} ({F(grp.First().under)} m under)");
            foreach (var o in outside.Take(10)) d.Note($"sweep outside: {o.name} at {o.pos}");

            // ---- every mesh renderer/material: null or error shaders mean pink ----
            var rends = instA.Root.GetComponentsInChildren<Renderer>(true).ToList();
            // The temple hierarchy is added separately because it hangs under its own root.
            if (SanctuaryBuilder.TempleRoot != null) rends.AddRange(SanctuaryBuilder.TempleRoot.GetComponentsInChildren<Renderer>(true));
            int nullMat = 0, badShader = 0;
            var badNames = new System.Collections.Generic.HashSet<string>();
            foreach (var r in rends)
                foreach (var m in r.sharedMaterials)
                {
                    // An empty material slot counts once per slot; badNames is a set, so repeated
                    // renderer and material pairs are named once.
                    if (m == null) { nullMat++; badNames.Add(r.name + "(null material)"); continue; }
                    if (m.shader == null || m.shader.name.Contains("InternalError") || m.shader.name == "Hidden/InternalErrorShader") { badShader++; badNames.Add(r.name + "/" + m.name); }
                }
            var lib = MaterialLibrary.Current;
            // Takes the material library's own report lines for slots that fell back or were
            // unknown; with no library the list is empty.
            var fallbacks = lib == null ? new System.Collections.Generic.List<string>() : lib.Report.Where(l => l.Contains("FALLBACK") || l.Contains("unknown slot")).ToList();
            d.Note($"sweep materials: {rends.Count} renderers, {nullMat} null materials, {badShader} error shaders, {fallbacks.Count} fallback/unknown slots" + (badNames.Count > 0 ? ": " + string.Join(", ", badNames.Take(12)) : "") + (fallbacks.Count > 0 ? " | " + string.Join(" | ", fallbacks.Take(12)) : ""));

            // Water surfaces are found only by the name prefix, inactive ones included.
            var waterMeshes = instA.Root.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("water_surface")).ToList();
            var waterHigh = new System.Collections.Generic.List<Vector3>();
            int waterVerts = 0;
            foreach (var mr in waterMeshes)
            {
                var mf = mr.GetComponent<MeshFilter>();
                // Vertex data can't be read from a mesh that isn't marked readable, so those
                // meshes are skipped and add nothing to the vertex count.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var verts = mf.sharedMesh.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    var wp = mr.transform.TransformPoint(verts[i]);
                    waterVerts++;
                    // The ray starts 0.05 m above the vertex, so a hit distance over 1.6 m means
                    // ground more than about 1.55 m below it. A vertex with no ground within 40 m
                    // is flagged too.
                    if (!Physics.Raycast(wp + Vector3.up * 0.05f, Vector3.down, out var h, 40f, mask, QueryTriggerInteraction.Ignore) || h.distance > 1.6f)
                        waterHigh.Add(instA.Frame.ToLocal(wp));
                }
                // One yield per water mesh.
                yield return null;
            }
            d.Note($"sweep water: {waterMeshes.Count} water meshes, {waterVerts} vertices, {waterHigh.Count} more than 1.5 m above the ground under them"
                + (waterHigh.Count <= 0 ? "" : "; clusters: " + string.Join(" ", Cluster(waterHigh).Take(15).Select(c => $"({F(c.p.x)},{F(c.p.y)},{F(c.p.z)})x{c.n}")))
                + " | renderers: " + string.Join(",", waterMeshes.Select(r => r.name).Distinct().Take(8)));
            // Keeps the six largest cluster anchors, in local coordinates, for the close-ups.
            WaterHigh = Cluster(waterHigh).Take(6).Select(c => c.p).ToList();
            // Drops the local lists once their results are logged and stored.
            waterMeshes = null; waterHigh = null;
            if (ChecksOnly)
            {
                // close-ups of the water spots that sit high above the ground
                waterVerts = 0;
                // For this one seed the computed spots are replaced by a fixed list of local
                // points.
                if (layout.Seed == 3020UL)
                    WaterHigh = new System.Collections.Generic.List<UnityEngine.Vector3> { new Vector3(14.3f, -8.6f, 47f), new Vector3(26.8f, -7.6f, 70.8f), new Vector3(20.5f, -8.4f, 55.8f), new Vector3(-25.8f, 79.8f, 210.8f), new Vector3(26.8f, 48.8f, 135.8f), new Vector3(28f, 48.9f, 152f) };
                foreach (var wp in WaterHigh)
                {
                    // The eye sits 6 m toward -x, 4 m up and 8 m toward -z from the spot, looking
                    // back at it.
                    var wNear = wp + new Vector3(-6f, 4f, -8f);
                    // The warp target is 1.5 m below the eye, then real time is allowed to pass
                    // before the shot.
                    DevTools.WarpLocal(instA.Frame.ToWorld(wNear + Vector3.down * 1.5f)); var t0 = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - t0 < 1.5f) yield return null;  // settle
                    Shots.Take($"waterhigh_{waterVerts++}", instA.Frame.ToWorld(wNear), instA.Frame.ToWorld(wp), 960, 540, 70f, true);
                }

                if (layout.Seed == 3020UL)
                {
                    // one probe ray through a fixed point of a known view: what it hits and which renderers it passes
                    var probeEye = new Vector3(-38.75f, 71.21f, 156.5f);
                    // Builds a camera basis (fwd, right, up) for a fixed local view, used only for
                    // this seed.
                    var fwd = (new Vector3(-35.75f, 69.01f, 159.5f) - probeEye).normalized;
                    var right = Vector3.Cross(Vector3.up, fwd).normalized;
                    var upV = Vector3.Cross(fwd, right);
                    float tanHalf = Mathf.Tan(35f * Mathf.Deg2Rad);
                    // Maps normalised screen offsets to a ray: horizontal offset times tan(35°)
                    // times 16/9, vertical offset times tan(35°). This is a ray through one screen
                    // point of a 70° vertical, 16:9 view.
                    var dir = (fwd + right * (0.498f * tanHalf * (16f / 9f)) + upV * (0.604f * tanHalf)).normalized;
                    var eyeW = instA.Frame.ToWorld(probeEye);
                    // The direction is carried into world space by transforming a point one unit
                    // ahead and subtracting the world eye, so the frame's rotation applies to it.
                    var dirW = instA.Frame.ToWorld(probeEye + dir) - eyeW;
                    // Every layer (-1) and trigger colliders included, nearest six within 60 m,
                    // each logged with two levels of parents.
                    foreach (var ph in Physics.RaycastAll(eyeW, dirW.normalized, 60f, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance).Take(6))
                    {
                        var par = ph.collider.transform.parent;
                        d.Note($"sweep probe ray: {F(ph.distance)} m {ph.collider.name} <- {(par != null ? par.name : "")} <- {(par != null && par.parent != null ? par.parent.name : "")} at {instA.Frame.ToLocal(ph.point)}");
                    }
                    var ray = new Ray(eyeW, dirW.normalized);
                    // Active renderers whose world bounds the ray enters within 40 m. The bounds
                    // are axis-aligned boxes, so this lists candidates rather than exact hits.
                    foreach (var hitR in instA.Root.GetComponentsInChildren<Renderer>(false).Where(r => r.bounds.IntersectRay(ray, out float dist) && dist < 40f).Take(12))
                        d.Note("sweep probe renderer: " + hitR.name + " <- " + (hitR.transform.parent != null ? hitR.transform.parent.name : "") + " mats " + string.Join(",", hitR.sharedMaterials.Where(x => x != null).Select(x => x.name)));
                }

                // ---- the creatures, from the front and at an angle ----
                Transform tanuki = null;
                // The tanuki must be a direct child of Props named exactly "tanuki"; the takenoko
                // may be any descendant, but must carry a Critter.
                if (propsRoot != null)
                    foreach (Transform c in propsRoot)
                        if (c.name == "tanuki") { tanuki = c; break; }
                Transform takenoko = null;
                foreach (var t in instA.Root.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("takenoko_") && t.GetComponent<Critter>() != null) { takenoko = t; break; }
                int ci = 0;
                // Either entry may be null; ci still advances, so index 0 always names the tanuki
                // and index 1 the takenoko.
                foreach (var cr in new[] { tanuki, takenoko })
                {
                    if (cr == null) { ci++; continue; }
                    var cp = instA.Frame.ToLocal(cr.position);
                    // The creature's forward axis is taken into the local frame by transforming a
                    // point one unit ahead.
                    var fwdL = instA.Frame.ToLocal(cr.position + cr.forward) - cp;
                    // away is the horizontal opposite of that forward axis.
                    var away = new Vector3(-fwdL.x, 0f, -fwdL.z).normalized;
                    // Falls back to -z when the forward axis is near vertical and its horizontal
                    // part vanishes.
                    if (away.sqrMagnitude < 0.1f) away = Vector3.back;
                    foreach (var (view, turn) in new[] { ("front", 0f), ("three", 0.8f) })
                    {
                        // "front" keeps away as it is; "three" turns it 0.8 × 50 = 40° about the
                        // vertical.
                        var off = Quaternion.Euler(0f, turn * 50f, 0f) * away;
                        // The eye sits 2 m out and 1 m up; the warp goes a further 1.5 m out and
                        // 1.2 m below the eye.
                        var eye = cp + off * 2f + Vector3.up * 1f;
                        DevTools.WarpLocal(instA.Frame.ToWorld(eye + off * 1.5f + Vector3.down * 1.2f)); var t0 = Time.realtimeSinceStartup;
                        while (Time.realtimeSinceStartup - t0 < 1.2f) yield return null;
                        // Aims 0.45 m above the creature's pivot with the narrower 50° value.
                        Shots.Take("creature_" + (ci != 0 ? "takenoko" : "tanuki") + "_" + view, instA.Frame.ToWorld(eye), instA.Frame.ToWorld(cp + Vector3.up * 0.45f), 960, 540, 50f, true);
                    }
                    ci++;
                }

                // ---- the first three slick moss patches, from two sides ----
                int mossN = 0;
                if (propsRoot != null)
                    foreach (Transform mo in propsRoot)
                    {
                        // Walks all Props children but shoots only the first three slick_moss
                        // patches, in child order.
                        if (!mo.name.StartsWith("slick_moss") || mossN >= 3) continue;
                        var ml = instA.Frame.ToLocal(mo.position);
                        d.Note($"sweep slick moss {mossN}: {mo.name} at {ml}, scale {F(mo.localScale.x)}, tilt {F(mo.localEulerAngles.x)}");
                        // Two eyes on opposite diagonals, one higher (2.2 m) and one lower (1.2
                        // m), both aimed at the patch pivot.
                        foreach (var (tag, off) in new[] { ("a", new Vector3(-3f, 2.2f, -3f)), ("b", new Vector3(2.5f, 1.2f, 3f)) })
                        {
                            var eye = ml + off;
                            DevTools.WarpLocal(instA.Frame.ToWorld(eye + Vector3.down * 1.5f)); var t0 = Time.realtimeSinceStartup;
                            while (Time.realtimeSinceStartup - t0 < 1.2f) yield return null;
                            Shots.Take($"slickmoss_{mossN}_{tag}", instA.Frame.ToWorld(eye), instA.Frame.ToWorld(ml), 960, 540, 70f, true);
                        }
                        mossN++;
                    }
                // Restores culling and ends the run here, so no view list is built in this mode.
                SceneCulling.Enabled = true; yield break;
            }

            // ---- shots: orbits around the hill, low and high ----
            float midZ = layout.EndPoint.z * 0.5f;
            // Orbit centre sits 5 m along x, 100 m up, halfway along the route's z extent.
            Vector3 hillC = new Vector3(5f, 100f, midZ);
            var shots = new System.Collections.Generic.List<(string name, Vector3 pos, Vector3 look)>();
            // Ten headings 36° apart. Example: i 0 gives direction (0,0,1), so the low eye is at
            // (5, 80, midZ + 230) looking at y 130.
            for (int i = 0; i < 10; i++)
            {
                float a = i / 10f * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                shots.Add(($"a_orbit_low_{i:00}", hillC + dir * 230f + Vector3.up * -20f, hillC + Vector3.up * 30f));
                shots.Add(($"b_orbit_high_{i:00}", hillC + dir * 200f + Vector3.up * 200f, hillC));
            }
            // aerials over a grid of spots
            for (int row = 0; row < 5; row++)
                for (int side = 0; side < 3; side++)
                {
                    // Columns at x -90, 5 and 100; rows start at z 30 and step a fifth of the
                    // route end's z.
                    float x = -90f + side * 95f, z = 30f + row * (layout.EndPoint.z / 5f);
                    // Falls back to height 50 where the grid has no ground.
                    float g = G.Contains(x, z) && !float.IsNaN(G.Sample(x, z)) ? G.Sample(x, z) : 50f;
                    shots.Add(($"c_aerial_{row}_{side}", new Vector3(x, g + 55f, z - 35f), new Vector3(x, g, z + 10f)));
                }
            // rows from both outside edges: the rim band and the walk around full width
            foreach (float side in new[] { -1f, 1f })
                for (int row = 0; row < 6; row++)
                {
                    // Six rows from z 40 to 20 m before the route end.
                    float z = 40f + row * (layout.EndPoint.z - 60f) / 5f;
                    float edgeX = (side < 0f) ? -118f : 138f;
                    float g = G.Contains(edgeX, z) && !float.IsNaN(G.Sample(edgeX, z)) ? G.Sample(edgeX, z) : 50f;
                    // The eye stands 12 m inside the wall line (left: -118 + 12 = -106) and looks
                    // 20 m beyond it.
                    shots.Add(($"d_wall_{(side < 0f ? "left" : "right")}_{row}", new Vector3(edgeX - side * 12f, g + 4f, z - 10f), new Vector3(edgeX + side * 20f, g + 6f, z + 15f)));
                }
            // along the route, looking back
            {
                var route = layout.RoutePath;
                for (int row = 1; row <= 8; row++)
                {
                    // Spreads eight points over the route at row/9 of its length. Example: with
                    // 101 points, row 1 gives index 11. The clamp needs at least two route points.
                    int i = Mathf.Clamp(Mathf.RoundToInt(row / 9f * (route.Count - 1)), 1, route.Count - 1);
                    // Looks back to the point 20 entries earlier, or to the start.
                    int prev = Mathf.Max(0, i - 20);
                    shots.Add(($"e_back_{row}", route[i] + Vector3.up * 1.7f, route[prev] + Vector3.up * 0.5f));  // head level, back to the previous leg
                }
            }
            // spots off the route, at least 12 m away from it
            var rngShots = new System.Random(4711);
            for (int t = 0; t < 4000; t++)
            {
                // Candidates span x -130 to 150 and z 15 up to 5 m before the route end.
                float kx = (float)(rngShots.NextDouble() * 280.0 - 130.0), kz = (float)(rngShots.NextDouble() * (layout.EndPoint.z - 20f) + 15.0);
                if (!G.Contains(kx, kz)) continue; float kg = G.Sample(kx, kz); if (float.IsNaN(kg)) continue;
                // 144 = 12², so any route point within 12 m horizontally rejects the spot.
                bool near = false; foreach (var rpt in layout.RoutePath) { var dd = new Vector2(rpt.x - kx, rpt.z - kz); if (dd.sqrMagnitude < 144f) { near = true; break; } }
                if (near) continue;
                float face = (float)(rngShots.NextDouble() * Mathf.PI * 2.0); var spot = new Vector3(kx, kg + 1.7f, kz);
                // The number in the name counts the f_ views already added, 00 to 15.
                shots.Add(($"f_offway_{shots.Count(s => s.name.StartsWith("f_")):00}", spot, spot + new Vector3(Mathf.Sin(face) * 10f, -1.5f, Mathf.Cos(face) * 10f)));   // a little below, so the tilted ground reads against the sky rather than the horizon
                // Stops at 16 spots, or when the 4000 tries run out.
                if (shots.Count(s => s.name.StartsWith("f_")) >= 16) break;
            }
            // the highest grounded point on each side, looking out over the edge
            foreach (float side in new[] { -1f, 1f })
                for (int row = 0; row < 6; row++)
                {
                    // Six rows per side, from z 45 to 25 m before the route end.
                    float z = 45f + row * (layout.EndPoint.z - 70f) / 5f, edgeGround = float.MinValue, edgeX = 0f;
                    // The left scan covers x -150 to -20 and the right scan x 20 to 170, in 2 m
                    // steps.
                    for (float x = (side < 0f) ? -150f : 20f; (side < 0f) ? x < -20f : x < 170f; x += 2f)
                    {
                        if (!G.Contains(x, z)) continue; float g = G.Sample(x, z);
                        // Accepts a cell only where a real collider lies within 1.5 m of the
                        // planned height, so holes can't be picked as ridges.
                        if (float.IsNaN(g) || !Physics.Raycast(instA.Frame.ToWorld(new Vector3(x, g + 30f, z)), Vector3.down, out var hh, 40f, mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(instA.Frame.ToLocal(hh.point).y - g) > 1.5f) continue;
                        if (g > edgeGround) { edgeX = x; edgeGround = g; }
                    }
                    // A row with no accepted cell adds no view.
                    if (edgeGround == float.MinValue) continue;
                    var p = new Vector3(edgeX, edgeGround + 1.7f, z);
                    shots.Add(($"g_ridge_{(side < 0f ? "left" : "right")}_{row}", p, p + new Vector3(side * 20f, -8f, 4f)));
                }
            if (EdgesOnly)
            {
                // Discards every view built above; only the edge set below remains.
                shots.Clear();
                // ---- edge walks: how far the ground outside the walls can be walked on foot ----
                var env = WaterBuilder.Env;
                // The wall lines come from the water environment, with built-in defaults when none
                // exists.
                float wl = env == null ? -128.8f : env.XMin;
                float wr = env == null ? 154f : env.XMax;
                // tan 50° ≈ 1.19, so the largest step between neighbour cells is 1.19 × cell size.
                // Example: a 2 m cell allows about 2.38 m.
                float maxStep = Mathf.Tan(50f * Mathf.Deg2Rad);
                foreach (float side in new[] { -1f, 1f })
                {
                    // A column counts as outside when it lies more than 2 m beyond its side's
                    // wall.
                    bool OutsideWalls(int i) => side < 0f ? G.Xof(i) < wl - 2f : G.Xof(i) > wr + 2f;
                    var seen = new bool[G.W * G.H];
                    var queue = new System.Collections.Generic.Queue<int>();
                    // Seeds the flood with every valid outside cell below z 70.
                    for (int i = 0; i < G.W; i++)
                        for (int k = 0; k < G.H; k++)
                            if (OutsideWalls(i) && G.Zof(k) < 70f && !float.IsNaN(G[i, k])) { seen[G.Idx(i, k)] = true; queue.Enqueue(G.Idx(i, k)); }
                    float farZ = 0f, farH = 0f;
                    // Breadth-first flood over 4-neighbours, kept to outside columns and steps no
                    // steeper than maxStep; farZ and farH record the farthest z reached and its
                    // height.
                    while (queue.Count > 0)
                    {
                        int idx = queue.Dequeue();
                        // Recovers the column and row as idx % W and idx / W, which treats indices
                        // as rows of G.W cells.
                        int cx = idx % G.W, cz = idx / G.W;
                        if (G.Zof(cz) > farZ) { farZ = G.Zof(cz); farH = G[cx, cz]; }
                        for (int n4 = 0; n4 < 4; n4++)
                        {
                            int nx = cx + (n4 == 0 ? 1 : n4 == 1 ? -1 : 0);
                            int nz = cz + (n4 == 2 ? 1 : n4 == 3 ? -1 : 0);
                            if (nx < 0 || nz < 0 || nx >= G.W || nz >= G.H || !OutsideWalls(nx)) continue;
                            int ni = G.Idx(nx, nz);
                            if (seen[ni] || float.IsNaN(G[nx, nz]) || Mathf.Abs(G[nx, nz] - G[cx, cz]) > maxStep * G.Cell) continue;
                            seen[ni] = true; queue.Enqueue(ni);
                        }
                    }
                    d.Note($"edge walk {(side < 0f ? "left" : "right")}: on foot outside the walls up to z {farZ:F0} (h {farH:F0}) of {layout.EndPoint.z:F0} (h {layout.EndPoint.y:F0})");
                }
                // ---- where the ground ends on each side ----
                float endZ = layout.EndPoint.z;
                foreach (float side in new[] { -1f, 1f })
                    for (int row = 0; row < 4; row++)
                    {
                        // Four rows per side, from z 30 in steps of a quarter of (end z - 40).
                        float z = 30f + row * (endZ - 40f) / 4f;
                        float lastX = float.NaN, lastH = 0f;
                        // Walks outward from x ±20 in 2 m steps until the grid ends or the height
                        // turns NaN; lastX is the last valid cell.
                        for (float x = side * 20f; Mathf.Abs(x) < 260f; x += side * 2f)
                        {
                            if (!G.Contains(x, z)) break;
                            float g = G.Sample(x, z);
                            if (float.IsNaN(g)) break;
                            lastX = x; lastH = g;
                        }
                        if (float.IsNaN(lastX)) continue;
                        string sn = side < 0f ? "left" : "right";
                        d.Note($"edge {sn} z {z:F0}: ground ends at x {lastX:F0}, h {lastH:F0}");
                        // The eye stands 6 m back inward from the last ground, at head height.
                        var ep = new Vector3(lastX - side * 6f, lastH + 1.7f, z);
                        shots.Add(($"h_edge_{sn}_{row}_up", ep, ep + new Vector3(0f, 25f, 60f)));
                        shots.Add(($"h_edge_{sn}_{row}_out", ep, ep + new Vector3(side * 40f, -10f, 10f)));
                    }
                // views from and around the end of the route
                Vector3 endTop = layout.EndPoint + Vector3.up * 1.7f;
                shots.Add(("i_top_ahead", endTop, endTop + new Vector3(0f, 5f, 60f)));
                shots.Add(("i_top_left", endTop, endTop + new Vector3(-60f, -5f, 10f)));
                shots.Add(("i_top_right", endTop, endTop + new Vector3(60f, -5f, 10f)));
                shots.Add(("i_top_back", endTop, endTop + new Vector3(0f, -30f, -60f)));
                shots.Add(("i_top_down", endTop + new Vector3(0f, 0f, 4f), endTop + new Vector3(0f, -40f, 25f)));
                // The end fire is read from its live transform and taken into the local frame.
                var fireLocal = instA.Frame.ToLocal(instA.EndFire.transform.position);
                shots.Add(("i_fire_back", fireLocal + new Vector3(0f, 2f, 4f), fireLocal + new Vector3(0f, -20f, -60f)));
                shots.Add(("i_air_top", layout.EndPoint + new Vector3(70f, 60f, -40f), layout.EndPoint + new Vector3(0f, 0f, 20f)));
                shots.Add(("i_air_top_b", layout.EndPoint + new Vector3(-70f, 60f, -40f), layout.EndPoint + new Vector3(0f, 0f, 20f)));
                // aerial views of the end from behind, both sides and ahead
                var ce = layout.EndPoint;
                shots.Add(("i_air_behind", ce + new Vector3(0f, 40f, -30f), ce + new Vector3(0f, -10f, 90f)));
                shots.Add(("i_air_side_r", ce + new Vector3(140f, 30f, 40f), ce + new Vector3(0f, -10f, 50f)));
                shots.Add(("i_air_side_l", ce + new Vector3(-140f, 30f, 40f), ce + new Vector3(0f, -10f, 50f)));
                shots.Add(("i_air_from_next", ce + new Vector3(0f, 25f, 180f), ce + new Vector3(0f, -15f, 0f)));
                shots.Add(("i_air_from_next_low", ce + new Vector3(30f, -20f, 120f), ce + new Vector3(0f, -30f, 20f)));
                d.Note($"top: route end {layout.EndPoint}, end fire local {fireLocal}");
                // all around from points on the upper part of the route
                {
                    var route = layout.RoutePath;
                    for (int row = 0; row < 5; row++)
                    {
                        // Five points from 66% to 97% of the route. Example: with 101 points, row
                        // 0 gives index 66.
                        int i = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(0.66f, 0.97f, row / 4f) * (route.Count - 1)), 0, route.Count - 1);
                        var c = route[i] + Vector3.up * 1.7f;
                        for (int ang = 0; ang < 6; ang++)
                        {
                            float a = ang / 6f * Mathf.PI * 2f;
                            // Six headings 60° apart; even headings look 6 m down and odd ones 4 m
                            // up.
                            shots.Add(($"k_route_{row}_{ang}", c, c + new Vector3(Mathf.Sin(a) * 30f, ang % 2 == 0 ? -6f : 4f, Mathf.Cos(a) * 30f)));
                        }
                    }
                }
                // ---- waterfalls: the front, the lip and the foot ----
                for (int w = 0; w < layout.Water.Falls.Count; w++)
                {
                    var (fTop, fFoot, fWidth) = layout.Water.Falls[w];
                    // push is the horizontal direction from the top of the fall to its foot, or -z
                    // for a vertical fall.
                    var pushWF = new Vector3(fFoot.x - fTop.x, 0f, fFoot.z - fTop.z);
                    var push = pushWF.sqrMagnitude > 0.01f ? pushWF.normalized : Vector3.back;
                    float wh = fTop.y - fFoot.y;
                    // Stands off by 0.6 × drop + 10 and rises half the drop. Example: a 20 m drop
                    // gives 22 m out and 10 m up, aimed at the fall's midpoint.
                    var front = fFoot + push * (wh * 0.6f + 10f) + Vector3.up * (wh * 0.5f);
                    shots.Add(($"j_fall_{w}_front", front, (fTop + fFoot) * 0.5f));
                    // Cross(up, push) is horizontal and at right angles to push, so the lip and
                    // foot views sit 5 m to opposite sides.
                    shots.Add(($"j_fall_{w}_lip", fTop + push * 6f + Vector3.up * 3f + Vector3.Cross(Vector3.up, push) * 5f, fTop + Vector3.down * 2f));
                    shots.Add(($"j_fall_{w}_foot", fFoot + push * 8f + Vector3.up * 2.5f + Vector3.Cross(Vector3.up, push) * -5f, fFoot));
                    d.Note($"fall {w}: top {fTop} bottom {fFoot} width {fWidth:F1}");
                }
            }
            // Logs the whole view list before any warping, so the log still has it if the shots
            // stop part-way.
            foreach (var s in shots) d.Note($"sweep view {s.name}: eye {s.pos} -> {s.look}");

            foreach (var sh in shots)
            {
                string nm = sh.name;
                // Example: "c_aerial_0_0" starts below 'd', so the player waits at the route end;
                // "i_top_ahead" stands at its eye; "i_air_top" waits at the route end.
                bool onGround = nm[0] >= 'd' && !nm.StartsWith("i_air");  // the a/b/c orbits and the i_air views are in mid-air: the player waits at the route end; the others stand at their eye
                // Ground views put the warp target 1.5 m below the eye; others use 1.2 m above the
                // route end.
                DevTools.WarpLocal(instA.Frame.ToWorld(onGround ? sh.pos + Vector3.down * 1.5f : layout.EndPoint + Vector3.up * 1.2f));
                DevTools.Heal();   // don't die mid-sweep
                // Each shot waits 1.2 s of real time after the warp.
                var t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < 1.2f) yield return null;
                // The stored local eye and target are converted to world space for the shot.
                Shots.Take("sweep_" + nm, instA.Frame.ToWorld(sh.pos), instA.Frame.ToWorld(sh.look), 960, 540, 70f, true);
            }
            d.Note($"sweep: {shots.Count} shots");
            SceneCulling.Enabled = true;
        }
    }
}
