/*
 * Builds one seeded mountain height field on a fixed 1.25 m grid, along with the layout data that
 * sits on it: zones, a profile spine, a river, a log pool, a passage of rock bodies, a stair,
 * water levels and camera views. Generate runs GenerateOnce on the given seed and up to five
 * derived ones, and keeps the first result whose route is valid. Each run owns one Ctx that every
 * pass reads and writes. Compose must come first, because Raw (the base height at any point) reads
 * the zones, profile keys, mounds, pillars and terrain 2.0 plan that Compose fills in.
 * ShapeColumns then samples Raw over the grid, and the later passes edit the grid in place before
 * the route, decoration and water passes read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    public static class MountainGenerator
    {
        /// <summary>
        /// Start z for the edge saddles. The first saddle sits 0 to 10 m past this z, and later
        /// ones follow every 30 to 45 m.
        /// </summary>
        public const float FlankFrom = 55f;
        /// <summary>
        /// Depth in metres of the trench StartDrop cuts below the reference floor. DropRim looks
        /// for ground more than this plus 1.2 m (8.7 m) below that floor.
        /// </summary>
        public const float DropDepth = 7.5f;
        public const float FrameFrom = 5f;
        public const float FrameFace = 9f;
        /// <summary>
        /// When true, every edge pass returns early or adds nothing: FlankCliffs, StartDrop,
        /// FrameWalls, EdgeSaddles, the wall fringe in RawT2, the wall notches, and the flank
        /// bedding cut-off and cliff bands in ShapeColumns.
        /// </summary>
        public static bool NoEdgeFix = false;
        /// <summary>
        /// Grid spacing in metres. RockFoot and the probe line in CrestProfile also step by it.
        /// </summary>
        public const float Cell = 1.25f;
        /// <summary>
        /// Grid origin x. With 297 columns at 1.25 m, the last column sits at -172 + 296 * 1.25 =
        /// 198, which is GX1. FrameWalls opens the terrain out near both x limits.
        /// </summary>
        public const float GX0 = -172f;
        public const float GZ0 = 22f;
        public const float GX1 = 198f;

        /// <summary>
        /// Makes Compose take the terrain 2.0 plan (pool, then massifs) instead of the pillar
        /// field.
        /// </summary>
        public static bool Terrain2 = true;

        /// <summary>
        /// Gives one jittered seed point per cell of a column field, with a height and a planar
        /// gradient. The result is cached in the field's dictionary, so every later lookup of a
        /// cell returns the same triple.
        /// </summary>
        static (Vector2, float, Vector2) ColumnCell(Ctx c, ColumnField f, int cx, int cz)
        {
            // cx fills the high 32 bits and cz, cast to uint, fills the low 32, so negative
            // indices still give distinct keys.
            long key = ((long)cx << 32) ^ (uint)cz;
            if (f.Cells.TryGetValue(key, out var cell))
                return cell;
            // One 64-bit hash feeds five disjoint bit fields. Bits 0-15 and 16-31 jitter the seed,
            // bits 32-47 offset the height, and bits 48-55 and 56-63 tilt the plane.
            ulong h = Hash.Mix(f.Seed, (uint)cx * 2654435761UL ^ ((ulong)(uint)cz << 21), 0);
            // Jitter of plus or minus 0.4 cell keeps the seed between 0.1 and 0.9 of the cell on
            // each axis.
            float jx = ((h & 0xFFFF) / 65535f - 0.5f) * 0.8f;
            float jz = (((h >> 16) & 0xFFFF) / 65535f - 0.5f) * 0.8f;
            float off = ((h >> 32) & 0xFFFF) / 65535f - 0.5f;
            float tiltX = (((h >> 48) & 0xFF) / 255f - 0.5f) * 0.1f;
            float tiltZ = (((h >> 56) & 0xFF) / 255f - 0.5f) * 0.1f;
            var seed = new Vector2((cx + 0.5f + jx) * f.Size, (cz + 0.5f + jz) * f.Size);
            // The cell height is the base surface at the seed plus an offset of up to 0.6 m either
            // way.
            float at = Raw(c, seed.x, seed.y) + off * 1.2f;
            // Central differences over 3 m give the base surface's slope per metre in x and z.
            var grad = new Vector2(Raw(c, seed.x + 1.5f, seed.y) - Raw(c, seed.x - 1.5f, seed.y), Raw(c, seed.x, seed.y + 1.5f) - Raw(c, seed.x, seed.y - 1.5f)) / 3f;
            // Caps the gradient's length but keeps its direction. For example, with MaxGradient
            // 0.9 a slope of (1.2, 1.6), length 2, becomes (0.54, 0.72).
            if (grad.magnitude > f.MaxGradient) grad = grad.normalized * f.MaxGradient;
            // The stored plane follows Follow times the ground slope, plus a random tilt of at
            // most 0.05 per axis.
            cell = (seed, at, grad * f.Follow + new Vector2(tiltX, tiltZ));
            f.Cells[key] = cell;
            return cell;
        }

        /// <summary>
        /// Voronoi lookup over the 3 by 3 block of cells around the point. It returns the nearest
        /// seed's plane height at the point and reports three things: the direction to the
        /// second-nearest seed, the distance to the bisector between the two, and the height jump
        /// across that bisector.
        /// </summary>
        static float ColumnAt(Ctx c, ColumnField f, float x, float z, out Vector2 toJoint, out float jointDist, out float step)
        {
            int cx = Mathf.FloorToInt(x / f.Size), cz = Mathf.FloorToInt(z / f.Size);
            var p = new Vector2(x, z);
            float d1 = float.MaxValue, d2 = float.MaxValue;
            var a = default((Vector2, float, Vector2)); var b = default((Vector2, float, Vector2));
            for (int k = -1; k <= 1; k++) for (int i = -1; i <= 1; i++)
            {
                var cell = ColumnCell(c, f, cx + i, cz + k);
                float d = (cell.Item1 - p).sqrMagnitude;
                // A closer seed pushes the current nearest into second place, so a and b always
                // hold the two smallest squared distances seen so far.
                if (d < d1) { d2 = d1; b = a; d1 = d; a = cell; }
                else if (d < d2) { d2 = d; b = cell; }
            }
            var between = b.Item1 - a.Item1;
            float seg = between.magnitude;
            // If the two seeds coincide, the direction falls back to the x axis so it stays a unit
            // vector.
            toJoint = seg > 0.0001f ? between / seg : Vector2.right;
            // With d1 and d2 the squared distances and seg the seed spacing, (d2 - d1) / (2 seg)
            // is the distance to the bisector. A point 1 m from a and 3 m from b on a 4 m segment
            // gives (9 - 1) / 8 = 1, its distance to the midpoint.
            jointDist = (d2 - d1) / (2 * Mathf.Max(seg, 0.0001f));
            var ha = a.Item2 + Vector2.Dot(a.Item3, p - a.Item1);
            var hb = b.Item2 + Vector2.Dot(b.Item3, p - b.Item1);
            // Positive when the nearest column stands above its neighbour's plane at this point.
            step = ha - hb;
            return ha;
        }

        /// <summary>
        /// Applies the massif rock treatment to the whole grid in two passes. The first stores Raw
        /// per vertex, together with the ridge-step and river-cut strengths that RawT2 leaves in
        /// LastSteps and LastCut. The second adds fractured columns, bedding, terrace steps or
        /// cliff bands, and fine footholds near the river banks, each weighted by slope, noise and
        /// zone masks.
        /// </summary>
        static void ShapeColumns(Ctx c)
        {
            var g = c.G;
            // Read once for the whole pass. If the variable holds "noshape", the raw heights are
            // kept.
            string dbgEnv = Environment.GetEnvironmentVariable("SAKURA_DEBUG") ?? "";
            var raw = new float[g.W * g.H]; var steps = new float[g.W * g.H]; var cut = new float[g.W * g.H];
            for (int z = 0; z < g.H; z++) for (int x = 0; x < g.W; x++)
            {
                // RawT2 only writes these inside its blend zone, so they are reset first to stop
                // one vertex's values leaking into the next.
                c.LastSteps = 0; c.LastCut = 0;
                raw[g.Idx(x, z)] = Raw(c, g.Xof(x), g.Zof(z));
                steps[g.Idx(x, z)] = c.LastSteps;
                cut[g.Idx(x, z)] = c.LastCut;
            }
            int stepped = 0, banded = 0, inFlank = 0;
            // The coarse field uses 13 m columns with the defaults of 0.9 follow and a gradient
            // cap of 6. The fine field uses 6.5 m columns that follow the ground less and tilt at
            // most 0.9.
            var field = new ColumnField { Size = 13f, Seed = Hash.Mix(c.Seed, "columns") };
            var fine = new ColumnField { Size = 6.5f, Follow = 0.45f, MaxGradient = 0.9f, Seed = Hash.Mix(c.Seed, "footholds") };
            // These arrays are allocated at full grid size here. GenerateOnce later tests
            // TerraceRiser and ColumnSnap per cell when it fills Terraced.
            c.L.TerraceYY = new float[g.W * g.H]; c.L.TerraceRiser = new float[g.W * g.H];
            c.L.TerraceLevels = c.Levels;
            c.L.ColumnSnap = new Vector2[g.W * g.H];
            var zn = c.Zn;
            int exposed = 0;
            for (int z = 0; z < g.H; z++) for (int x = 0; x < g.W; x++)
            {
                int i = g.Idx(x, z);
                float rx = g.Xof(x), rz = g.Zof(z);
                // Neighbour indices are clamped, so edge vertices use a one-sided difference over
                // a single cell instead of a central one over two.
                int x0 = Math.Max(x - 1, 0), x1 = Math.Min(x + 1, g.W - 1), z0 = Math.Max(z - 1, 0), z1 = Math.Min(z + 1, g.H - 1);
                float sx = (raw[g.Idx(x1, z)] - raw[g.Idx(x0, z)]) / ((x1 - x0) * g.Cell);
                float sz = (raw[g.Idx(x, z1)] - raw[g.Idx(x, z0)]) / ((z1 - z0) * g.Cell);
                float slope = Mathf.Sqrt(sx * sx + sz * sz);
                // life is 1 below F1 - 25 and 0 above F1 - 5, and is forced to 0 once the forest
                // is lifted. brk is multiplied by 1 - life, so an unlifted forest floor gets no
                // columns.
                float life = c.L.ForestLifted ? 0 : 1 - Smooth(zn.F1 - 25, zn.F1 - 5, rz);
                float fault = Smooth(-0.35f, 0.45f, c.N1.Sample(rx * 0.022f + 83f, rz * 0.022f));
                // Columns break out on slopes between 0.85 and 2.2, at 25 to 100 percent depending
                // on fault noise. A slope of 2.2 with full fault, outside the forest, gives brk =
                // 1.
                float brk = Smooth(0.85f, 2.2f, slope) * (0.25f + 0.75f * fault) * (1 - life);
                float h = ColumnAt(c, field, rx, rz, out _, out float jointDist, out _);
                // blend is 0 on a column joint and 1 at 1.5 m (1.2 cells) from it, which softens
                // the seams between columns.
                float blend = Smooth(0, g.Cell * 1.2f, jointDist);
                // The column relief is clamped to 2.4 m either way; this is the bound quoted in
                // the report.
                float adj = Mathf.Clamp(h - raw[i], -2.4f, 2.4f);
                // desk ramps from 0 to 1 over the 18 m before the terrain 2.0 start, and stays 0
                // without a terrain 2.0 plan.
                float desk = c.T2 != null ? Smooth(c.T2.Z0 - 18, c.T2.Z0, rz) : 0;
                float cuted = desk > 0 ? FractureNear(c, rx, rz) : 0;
                // Inside the terrain 2.0 zone, columns survive only near the gully and the
                // needles: with desk 1 and cuted 0, brk becomes 0.
                brk *= 1 - desk * (1 - cuted);
                if (dbgEnv.Contains("noshape"))
                {
                    g[x, z] = raw[i];
                }
                else
                {
                    g[x, z] = raw[i] + adj * brk * blend;
                    if (desk > 0)
                    {
                        // Bedding appears only in noise patches, inside the walls with a 12 m
                        // fade, on slopes between 1 and 2, and away from fractures.
                        float patch = Smooth(0.15f, 0.45f, c.N2.Sample(rx * 0.02f + 211f, rz * 0.02f - 5f));
                        float inside = Smooth(c.In.WallXMin - 2, c.In.WallXMin + 12, rx) * (1 - Smooth(c.In.WallXMax - 12, c.In.WallXMax + 2, rx));
                        float bedding = desk * Smooth(1, 2, slope) * patch * inside * (1 - cuted);
                        // With the edge fix on, bedding stops beyond 60 m from the centre line,
                        // where the cliff bands below take over.
                        if (!NoEdgeFix && Mathf.Abs(rx) > 60f) bedding = 0;
                        if (bedding > 0) g[x, z] = Mathf.Lerp(g[x, z], Bedding(c, raw[i], rx, rz), bedding);

                        // Stepping fades where RawT2 already stepped the ridge (steps near 1), and
                        // where the surface sits on the river cut (a cut value of 3 or more leaves
                        // none).
                        float edge = NoEdgeFix ? 0 : desk * (1 - steps[i]) * (1 - Smooth(0.5f, 3f, cut[i]));
                        if (edge > 0.01f)
                        {
                            float at = AdaptiveSteps(c, raw[i], rx, rz, sx, sz);
                            float weight = edge;
                            // Over the outer flanks the steps become cliff bands.
                            if (!NoEdgeFix && Mathf.Abs(rx) > 60f)
                            {
                                at = CliffBands(c, raw[i], rx, rz, sx, sz);
                                weight = Smooth(0.45f, 0.55f, edge);
                                if (weight > 0.5f) banded++;
                            }
                            // Adds only the step's offset from the raw height, so the column and
                            // bedding terms already written into g are kept.
                            g[x, z] += (at - raw[i]) * weight;
                            if (edge > 0.5f) stepped++;
                        }
                    }

                    float bank = RiverX(c, rz) * 0.35f + 12 * Mathf.Sin(rz / 37f + c.RiverPhase);
                    float dB = Mathf.Min(Mathf.Abs(rx - bank - 24), Mathf.Abs(rx - bank + 24));
                    // Full within 15 m of either line and gone by 24 m. Applies only on slopes
                    // from 0.28 up, reaching full strength at 0.55.
                    float cuts = (1 - Smooth(15, 24, dB)) * Smooth(0.28f, 0.55f, slope);
                    // Uses the same terrain 2.0 suppression as brk, so past the start footholds
                    // remain only near fractures.
                    if (c.T2 != null) cuts *= 1 - Smooth(c.T2.Z0 - 18, c.T2.Z0, rz) * (1 - FractureNear(c, rx, rz));
                    if (cuts > 0)
                    {
                        // Blends toward the fine field's column height, which leaves small
                        // flat-topped footholds on steep bank slopes.
                        g[x, z] = Mathf.Lerp(g[x, z], ColumnAt(c, fine, rx, rz, out _, out _, out _), cuts);
                    }
                    if (brk > 0.5f) exposed++;
                    // Counts cells more than 65 m out that are still inside the walls. The report
                    // shows banded cells, counted past 60 m, against this number.
                    if (Mathf.Abs(rx) > 65 && rx > c.In.WallXMin && rx < c.In.WallXMax) inFlank++;
                }
            }
            c.L.Report.Add($"massif rock: {field.Cells.Count} fracture cells, {exposed} exposed vertices; continuous slopes, bounded 2.4 m relief; {stepped} cells stepped off the route, outer flanks {banded}/{inFlank} cells in cliff bands");
        }

        /// <summary>
        /// Runs after Passage. Turns every cell at least 12 m high that lies more than 60 m from
        /// centre and no more than 4 m beyond a wall into cliff bands.
        /// </summary>
        static void FlankCliffs(Ctx c)
        {
            if (NoEdgeFix) return;
            var g = c.G;
            // Slopes are taken from this snapshot, so cells already rewritten in this pass do not
            // change the slopes seen at their neighbours.
            var orig = (float[])g.Y.Clone();
            int cliffs = 0;
            for (int z = 0; z < g.H; z++) for (int x = 0; x < g.W; x++)
            {
                float rx = g.Xof(x), rz = g.Zof(z);
                if (Mathf.Abs(rx) <= 60f || rx < c.In.WallXMin - 4 || rx > c.In.WallXMax + 4) continue;
                int i = g.Idx(x, z);
                float y0 = orig[i];
                // Undefined or low ground, under 12 m, is left as it is.
                if (float.IsNaN(y0) || y0 < 12) continue;
                int x0 = Math.Max(x - 1, 0), x1 = Math.Min(x + 1, g.W - 1), z0 = Math.Max(z - 1, 0), z1 = Math.Min(z + 1, g.H - 1);
                float sx = (orig[g.Idx(x1, z)] - orig[g.Idx(x0, z)]) / ((x1 - x0) * g.Cell);
                float sz = (orig[g.Idx(x, z1)] - orig[g.Idx(x, z0)]) / ((z1 - z0) * g.Cell);
                // With t = 1, the cell takes the cliff band height outright.
                g.Y[i] = Mathf.Lerp(y0, CliffBands(c, y0, rx, rz, sx, sz), 1f);
                cliffs++;
            }
            c.L.Report.Add($"flank cliffs in front of the massifs: {cliffs} cells");
        }

        // Height discretised into 11.5 m bands with a near-sheer riser and a
        // rounded upper edge.
        static float CliffBands(Ctx c, float y, float x, float z, float sx, float sz)
        {
            // Shares its noise phase with the terrain 2.0 steps through StepSeed when a plan
            // exists; otherwise it uses a fixed 53.
            float seed = c.T2 != null ? c.T2.StepSeed + 53 : 53;
            float Off(float px, float pz) =>
                1.6f * c.N1.Sample(px * 0.03f + seed, pz * 0.03f)
                + 1.0f * c.N2.Sample(px * 0.07f - seed, pz * 0.05f + 77)
                + 0.4f * c.N3.Sample(px * 0.13f, pz * 0.13f + seed);
            float off = Off(x, z);
            // j counts 11.5 m bands after a noise offset of up to about 3 m, so band edges wander
            // across the face.
            float j = (y + off) / 11.5f;
            float flo = Mathf.Floor(j);
            float f = j - flo;
            float gx = sx + (Off(x + 0.5f, z) - Off(x - 0.5f, z));
            float gz = sz + (Off(x, z + 0.5f) - Off(x, z - 0.5f));
            // g is the slope in band heights per metre doubled, clamped to 0.02..0.40. It sets the
            // fraction of each band taken by the riser, so steeper ground gets a wider riser.
            float g = Mathf.Clamp(Mathf.Sqrt(gx * gx + gz * gz) * 2 / 11.5f, 0.02f, 0.40f);
            // Most of each band stays a tread and rises only in its last g fraction. The 8 percent
            // linear term keeps the treads slightly sloped.
            float f2 = Smooth(1 - g, 1, f) * 0.92f + f * 0.08f;
            // Example: y 30 with zero offset and g 0.4 gives j 2.608, f 0.608 and f2 about 0.050.
            // The result is 2.050 * 11.5, about 23.6, on the tread of the band that starts at 23
            // m.
            return (flo + f2) * 11.5f - off;
        }

        // 5.2 m terrace steps whose riser width follows the local slope.
        static float AdaptiveSteps(Ctx c, float y, float x, float z, float sx, float sz)
        {
            // Without a terrain 2.0 plan the seed is 0, so the step pattern is the same for every
            // run.
            float seed = c.T2 != null ? c.T2.StepSeed + 17 : 0;
            // Three noise octaves plus 0.16 m per metre of x, so the step levels drift sideways
            // across the slot.
            float Off(float px, float pz) =>
                3.2f * c.N1.Sample(px * 0.07f + seed, pz * 0.05f)
                + 2.5f * c.N2.Sample(px * 0.11f - seed, pz * 0.02f + 31)
                + 0.6f * c.N3.Sample(px * 0.15f, pz * 0.15f + seed) + 0.16f * px;
            float off = Off(x, z);
            // A sine of the height shifts the phase by up to 0.6 m, making the step heights
            // uneven.
            float j = (y + off + 0.6f * Mathf.Sin(y * 0.37f + seed)) / 5.2f;
            float flo = Mathf.Floor(j);
            float f = j - flo;
            float gx = sx + (Off(x + 0.5f, z) - Off(x - 0.5f, z));
            float gz = sz + (Off(x, z + 0.5f) - Off(x, z - 0.5f));
            // Riser width follows the local slope, including the sine's derivative (0.6 * 0.37 *
            // cos), and is clamped to 1 to 32 percent of a step.
            float g = Mathf.Clamp(Mathf.Sqrt(gx * gx + gz * gz) * (1 + 0.6f * 0.37f * Mathf.Abs(Mathf.Cos(y * 0.37f + seed))) * 1.2f / 5.2f, 0.01f, 0.32f);
            // The shape is the same as CliffBands, but with 5.2 m steps and a 12 percent linear
            // term.
            float f2 = Smooth(1 - g, 1, f) * 0.88f + f * 0.12f;
            return (flo + f2) * 5.2f - off;
        }

        /// <summary>
        /// Carves a footpath through five waypoints across the forest, from (-18, 72) to 10 m past
        /// F1, and flattens a 12 m turning terrace around the third waypoint. Waypoint heights are
        /// sampled once from the grid, before any carving.
        /// </summary>
        static void ForestWalk(Ctx c)
        {
            var g = c.G;
            var p = new[] {
                new Vector3(-18, 0, 72), new Vector3(22, 0, 96),
                new Vector3(-22, 0, 120), new Vector3(22, 0, 144),
                new Vector3(0, 0, c.Zn.F1 + 10),
            };
            for (int i = 0; i < p.Length; i++) p[i].y = g.Sample(p[i].x, p[i].z);
            int carved = 0;
            // Visits only vertices within x -36..36 and z 62..F1 + 18.
            for (int z = g.Jz(62); z <= g.Jz(c.Zn.F1 + 18); z++) for (int x = g.Ix(-36); x <= g.Ix(36); x++)
            {
                var q = new Vector2(g.Xof(x), g.Zof(z));
                float dist = float.MaxValue, y = g[x, z];
                for (int k = 1; k < p.Length; k++)
                {
                    var a = new Vector2(p[k - 1].x, p[k - 1].z); var d = new Vector2(p[k].x, p[k].z) - a;
                    float t2 = Mathf.Clamp01(Vector2.Dot(q - a, d) / d.sqrMagnitude);
                    float dd = (q - (a + d * t2)).magnitude;
                    // Keeps the nearest segment, and the path height at the closest point on that
                    // segment.
                    if (dd < dist) { dist = dd; y = Mathf.Lerp(p[k - 1].y, p[k].y, t2); }
                }
                if (dist < 7)
                {
                    // Full pull within 2.8 m of the path, fading out at 7 m.
                    float k2 = 1 - Smooth(2.8f, 7, dist);
                    g[x, z] = Mathf.Lerp(g[x, z], y, k2);
                    carved++;
                }
                float dn = (q - new Vector2(-22, 120)).magnitude;
                // Within 9 m of the turning terrace the ground takes the terrace height, fading
                // out by 12 m.
                if (dn < 12) g[x, z] = Mathf.Lerp(g[x, z], p[2].y, 1 - Smooth(9, 12, dn));
            }
            c.L.ForestRest = p[2] + new Vector3(4, 0, 0);
            c.L.Views.Add(("18_switchback", p[1] + new Vector3(-7, 5, -10), p[2] + Vector3.up * 1.5f));
            c.L.Views.Add(("19_forest_rest", p[2] + new Vector3(9, 1.7f, -4), p[2] + new Vector3(-3, 1.5f, 2)));
            c.L.Report.Add($"forest walk: local switchback, {carved} grid vertices; 18 m turning terrace at {p[2]}");
        }

        /// <summary>
        /// Zones are derived from the rock foot. End is the foot's median z, clamped between 62
        /// percent of the length and 2 m before the grid's far edge. F1 is fixed at 155. V1, G1 and
        /// Ga1 sit at 30, 55 and 85 percent of the span after F1 + 6. For example, End 300 gives
        /// span 139, V1 196.7, G1 231.5 and Ga1 273.2.
        /// </summary>
        static Zones Z(Ctx c)
        {
            float approachY = RockFoot(c, out float frontZ);
            float end = Mathf.Clamp(frontZ, c.In.Length * 0.62f, GZ1(c.In.Length) - 2f);
            var zones = new Zones { F1 = 155, End = end, ApproachY = approachY };
            c.L.ApproachY = approachY;
            float span = end - zones.F1 - 6;
            zones.V1 = zones.F1 + 0.30f * span;
            zones.G1 = zones.V1 + 0.25f * span;
            zones.Ga1 = zones.G1 + 0.30f * span;
            return zones;
        }

        // The foot of the external rock: a low quartile of the first heights
        // met along a band of columns, and the median z where they start.
        static float RockFoot(Ctx c, out float frontZ)
        {
            // Samples 17 columns from x -40 to 40 at 5 m. In each column it walks from 60 percent
            // of the length toward the end until the external height is defined, and keeps that
            // first height and its z.
            var runs = new List<float>();
            var zs = new List<float>();
            float at = c.In.Length * 0.6f;
            for (float x = -40; x <= 40; x += 5)
            {
                for (float z = at; z < c.In.Length; z += Cell)
                {
                    float y = c.In.External(x, z);
                    if (float.IsNaN(y)) continue;
                    runs.Add(y);
                    zs.Add(z);
                    break;
                }
            }
            float floor = c.In.EndLocal.y - 75;
            frontZ = c.In.Length - 71;
            // With fewer than four hits, the foot falls back to 75 m below the end point and the
            // front to 71 m short of the length.
            if (runs.Count < 4) return floor;
            runs.Sort();
            // Heights and z values are sorted separately. Only a quartile of one and the median of
            // the other are read, so losing their pairing does not matter.
            zs.Sort();
            frontZ = zs[zs.Count / 2];
            // The result is the 25th-percentile height less 1.5 m, kept between 95 m and 12 m
            // below the end point.
            return Mathf.Clamp(runs[runs.Count / 4] - 1.5f, c.In.EndLocal.y - 95f, c.In.EndLocal.y - 12f);
        }

        /// <summary>
        /// Plans the large-scale layout in a fixed order: zones, profile keys, river and gorge
        /// parameters, mounds, terrace levels, then either the pool and massif plan or the pillar
        /// field. All of these draw from c.Rng, so reordering them shifts every later value.
        /// </summary>
        static void Compose(Ctx c)
        {
            var rng = c.Rng;
            var L = c.L;
            Zones zn = c.Zn = Z(c);
            L.ZForest = zn.F1;
            L.ZValley = zn.V1;
            L.ZGorge = zn.G1;
            L.ZGardens = zn.Ga1;
            L.ZEnd = zn.End;

            float yF;
            float yA = zn.ApproachY;
            // Mean rise per metre from the start (height 0) to the approach, measured over at
            // least 60 m. For example, an approach at 120 m with End 300 gives 120 / 213, about
            // 0.56.
            float deltaY = yA / Mathf.Max(60, (zn.End - 25) - 62);
            // A linear rise from z 62 at 95 percent of that rate, never below -9.
            float Rise(float z) => Mathf.Max(-9, (z - 62) * deltaY * 0.95f);
            // Hy reads yF at call time, after yF is set below. It interpolates from the forest end
            // up to the approach.
            float Hy(float t) => yF + t * (yA - yF);
            // Forest lift fraction: 0 up to a rise of 0.38 per metre and 1 from 0.68. The
            // example's 0.56 gives about 0.61, which marks the forest as lifted.
            float f = Mathf.Clamp01((deltaY - 0.38f) / 0.30f);
            var ys = new[] { -44f, -50f, -57f, -54f, -48f };
            var zsA = new[] { 20f, 52, 68, zn.F1 - 5, zn.F1 + 15 };
            // Each default forest depth is pulled toward the linear rise at its key z, by that
            // fraction.
            for (int q = 0; q < 5; q++) ys[q] = Mathf.Lerp(ys[q], Rise(zsA[q]), f);
            yF = ys[4];
            L.ForestLifted = f > 0.5f;
            if (f > 0) L.Report.Add($"steep slot (rise ratio {deltaY:F2}): forest lifted {f * 100:F0}%");
            // Eleven keys in rising z: five forest keys, the V1, G1 and Ga1 starts, and three keys
            // near End that run from 5 m below to 8 m above the approach height.
            c.ProfZ = new float[] { zsA[0], zsA[1], zsA[2], zsA[3], zsA[4], zn.V1, zn.G1, zn.Ga1, zn.End - 25, zn.End - 12, zn.End };
            c.ProfY = new float[] { ys[0], ys[1], ys[2], ys[3], ys[4], Hy(0.26f), Hy(0.52f), Hy(0.84f), yA - 5, yA, yA + 8 };
            // Indices 4 to 7 (the last forest key and the V1, G1 and Ga1 keys) get up to 4 m of
            // jitter in both z and height. The first four and last three keys stay fixed.
            for (int i = 4; i < c.ProfZ.Length - 3; i++)
            {
                c.ProfZ[i] += rng.Range(-4f, 4f);
                c.ProfY[i] += rng.Range(-4f, 4f);
            }

            c.RiverPhase = rng.Range(0f, 6.28f);
            c.RiverPhase2 = rng.Range(0f, 6.28f);
            c.RiverX0 = rng.Range(-6f, 22f);
            c.GorgeX = rng.Range(-14f, 26f);
            L.Variant = $"river {c.RiverX0:F0}/{c.RiverPhase:F1}, gorge x {c.GorgeX:F0}, length {c.In.Length:F0}";

            int mounds = rng.Range(6, 10);
            // Each mound is (x, z, height, radius), read by Raw's bump loop.
            for (int i = 0; i < mounds; i++)
                c.Mounds.Add(new Vector4(rng.Range(-110f, 135f), rng.Range(zn.F0 + 18, zn.F1 - 8), rng.Range(2f, 7f), rng.Range(10f, 22f)));

            var levels = new List<float>();
            float yy = -62;
            // Largest gap between terrace levels: the climb limit less 0.6 m, at most 7.2, scaled
            // by the difficulty clamped to 0.8..1.1.
            float limit = Mathf.Min(c.In.MaxClimb - 0.6f, 7.2f) * Mathf.Clamp(c.In.Difficulty, 0.8f, 1.1f);
            // Levels start at -62 and continue until 40 m above the end point, in ascending order,
            // as Terrace's binary search needs.
            while (yy < c.In.EndLocal.y + 40)
            {
                levels.Add(yy);
                float t2 = Mathf.InverseLerp(-50, yA, yy);
                // Gaps grow with height along a square-root curve: from 2.8..4.4 m at -50 up to
                // 5.8 m..limit at the approach height.
                float minGap = Mathf.Lerp(2.8f, 5.8f, Mathf.Sqrt(t2)), maxGap = Mathf.Lerp(4.4f, limit, Mathf.Sqrt(t2));
                yy += rng.Range(minGap, maxGap);
            }
            c.Levels = levels.ToArray();

            // PlanMassifs reads the pool placed by LogPoolPlan, so on this path the pool is
            // planned first. On the other path it comes after the pillars.
            if (Terrain2) { LogPoolPlan(c); PlanMassifs(c); return; }
            Pillars(c);
            LogPoolPlan(c);
        }

        /// <summary>
        /// Fills Pillars2 in three passes: a row alternating across the river from V1 - 6,
        /// scattered islands up to a target count, and backdrop towers outside the walls. The last
        /// two passes reject positions too close to any pillar already placed.
        /// </summary>
        static void Pillars(Ctx c)
        {
            var rng = c.Rng;
            var zn = c.Zn;
            var pillars = c.Pillars2;
            bool Clear(float x, float z, float rad)
            {
                foreach (var q in pillars)
                    if (new Vector2(q.X - x, q.Z - z).magnitude < (q.Radius + rad) * 1.12f + 3) return false;
                return true;
            }

            // A row of terraces alternating either side of the river.
            float z0 = zn.V1 - 6, side = rng.Sign();
            while (z0 < zn.End - 22)
            {
                float rad = rng.Range(9f, 15f);
                // Row pillars sit 12 to 30 m to one side of a damped river line, and the side
                // flips each time.
                float x = RiverX(c, z0) * 0.3f + side * rng.Range(12f, 30f);
                float top = Profile(c, z0) + rng.Range(-2f, 6f);
                pillars.Add(new Pillar
                {
                    X = x, Z = z0, Top = top, Radius = rad,
                    Sheer = rng.Range(3.2f, 4.5f), Seed = rng.Range(0f, 100f),
                    StairDir = Mathf.Atan2(-(x - RiverX(c, z0 - 14) * 0.3f) * 0.4f, -1) + rng.Range(-0.5f, 0.5f),
                    StairWidth = rng.Range(0.65f, 1.0f),
                });
                side = -side;
                z0 += rng.Range(16f, 24f);
            }

            // Scattered islands.
            int want = pillars.Count + Mathf.RoundToInt((zn.End - zn.V1) * 0.22f);
            // At most 900 draws. A failed clearance test just moves on to the next draw.
            for (int tries = 0; tries < 900; tries++)
            {
                float z = rng.Range(zn.V1 - 20, zn.End - 10);
                float x = rng.Range(c.In.WallXMin - 10, c.In.WallXMax + 10);
                float rad = rng.Range(6f, 13f);
                if (!Clear(x, z, rad)) continue;
                float top = Profile(c, z) + rng.Range(-14f, 8f);
                pillars.Add(new Pillar { X = x, Z = z, Top = top, Radius = rad, Sheer = rng.Range(3.5f, 5f), Seed = rng.Range(0f, 100f), StairDir = rng.Range(0f, 6.28f), StairWidth = rng.Range(0.4f, 0.8f) });
                if (pillars.Count >= want) break;
            }

            // Backdrop pillars outside the walls.
            for (int i = 0; i < 26; i++)
            {
                // Even indices go left of the west wall and odd ones right of the east wall, each
                // at least 4 m clear of it.
                float x = (i % 2 == 0 ? -1 : 1) < 0 ? rng.Range(-164f, c.In.WallXMin - 4) : rng.Range(c.In.WallXMax + 4, 190f);
                float z = rng.Range(zn.F1 - 30, zn.End);
                float rad = rng.Range(8f, 16f);
                if (!Clear(x, z, rad)) continue;
                // Backdrop tops stand 10 to 45 m above the profile, so they frame the valley from
                // outside.
                float top = Profile(c, z) + rng.Range(10f, 45f);
                pillars.Add(new Pillar
                {
                    X = x, Z = z, Top = top, Radius = rad, Sheer = rng.Range(4f, 6f),
                    Seed = rng.Range(0f, 100f), StairDir = rng.Range(0f, 6.28f), StairWidth = 0.3f, Frame = true,
                });
            }
            c.L.Report.Add($"pillars: {pillars.Count} ({pillars.FindAll(p => p.Frame).Count} backdrop)");
        }

        /// <summary>
        /// How far the valley floor lies below the profile. It is 0 before F1, then three ramps of
        /// 12, 26 and 12 m around F1, V1 and G1 add up to 50 m, and near End this fades to a flat 6
        /// m over End - 40..End - 10.
        /// </summary>
        static float Depth(Ctx c, float z)
        {
            var zn = c.Zn;
            if (z < zn.F1) return 0;
            float fc = Smooth(zn.F1, zn.F1 + 25, z) * 12;
            float v = Smooth(zn.V1 - 15, zn.V1 + 15, z) * 26;
            float gg = Smooth(zn.G1 - 10, zn.G1 + 20, z) * 12;
            float danger = 1 - Smooth(zn.End - 40, zn.End - 10, z);
            return (fc + v + gg) * danger + 6 * (1 - danger);
        }

        /// <summary>
        /// Height of one pillar at a point: a wobbly-edged top with a 1.7 m bell and a slight lean.
        /// Outside its radius it falls Sheer metres per metre, except in a stair wedge where it
        /// falls only 1.1. Returns float.MinValue more than 1.4 radii plus 40 m away.
        /// </summary>
        static float PillarHeight(Ctx c, in Pillar p, float x, float z)
        {
            float dx = x - p.X, dz = z - p.Z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d > p.Radius * 1.4f + 40) return float.MinValue;
            float a = Mathf.Atan2(dx, dz);
            // The radius varies with angle by up to about 38 percent (two sines and noise), seeded
            // per pillar.
            float wobble = 1 + 0.18f * Mathf.Sin(a * 3 + p.Seed) + 0.12f * Mathf.Sin(a * 5 + p.Seed * 1.7f) + 0.08f * c.N2.Sample(dx * 0.15f + p.Seed, dz * 0.15f);
            float r = p.Radius * wobble;
            float bell = 1.7f * (1 - Mathf.Min(1, d / Mathf.Max(r, 1)) * Mathf.Min(1, d / Mathf.Max(r, 1)));
            float lean = 0.1f * (dx * Mathf.Sin(p.Seed) + dz * Mathf.Cos(p.Seed));
            float y = p.Top + bell + lean + 0.45f * c.N3.Sample(x * 0.1f, z * 0.1f);

            if (d <= r) return y;
            float out_ = d - r;
            // Angle between the point's bearing and the stair direction in radians, wrapped by
            // DeltaAngle to 0..pi.
            float face = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, p.StairDir * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
            // 1 within 0.75 StairWidth of the stair bearing and 0 beyond StairWidth. With
            // StairWidth 0.8, the full ramp spans 0.6 rad either side.
            float onStair = 1 - Smooth(p.StairWidth * 0.75f, p.StairWidth, face);
            float sheer = Mathf.Lerp(p.Sheer, 1.1f, onStair);
            return y - out_ * sheer;
        }

        // Monotone spine: Hermite with finite-difference tangents over the
        // profile keys.
        static float Profile(Ctx c, float z)
        {
            // Outside the key range the end heights hold. Inside, the first segment with z <=
            // P[i+1] is used, so ProfZ must rise for the search to pick the right segment.
            var P = c.ProfZ;
            var Y = c.ProfY;
            if (z <= P[0]) return Y[0];
            for (int i = 0; i < P.Length - 1; i++)
            {
                if (z <= P[i + 1])
                {
                    float t = (z - P[i]) / (P[i + 1] - P[i]);
                    // Tangents are centred differences over the neighbouring keys (one-sided at
                    // the ends), scaled by the segment length h in the Hermite sum below.
                    float m0 = i > 0 ? (Y[i + 1] - Y[i - 1]) / (P[i + 1] - P[i - 1]) : (Y[1] - Y[0]) / (P[1] - P[0]);
                    float m1 = i + 2 < P.Length ? (Y[i + 2] - Y[i]) / (P[i + 2] - P[i]) : (Y[i + 1] - Y[i]) / (P[i + 1] - P[i]);
                    float h = P[i + 1] - P[i];
                    float t2 = t * t, t3 = t2 * t;
                    return (2 * t3 - 3 * t2 + 1) * Y[i] + (t3 - 2 * t2 + t) * m0 * h + (-2 * t3 + 3 * t2) * Y[i + 1] + (t3 - t2) * m1 * h;
                }
            }
            return Y[Y.Length - 1];
        }

        /// <summary>
        /// Free river course: 22 m swings with a period of about 289 m plus 7 m swings of about 107
        /// m, around rx0.
        /// </summary>
        public static float RiverX(float rx0, float ph, float ph2, float z) => rx0 + 22 * Mathf.Sin(z / 46 + ph) + 7 * Mathf.Sin(z / 17 + ph2);

        // The river's course, handed over to the passage's own channel where
        // the passage exists.
        static float RiverX(Ctx c, float z)
        {
            // Past RiverZ1 this gives the free course. Between RiverZ0 and RiverZ1 it gives the
            // passage channel. In the 25 m below RiverZ0 it blends from the free course to the
            // channel's lower end, and further down it is the free course again.
            float riverX = RiverX(c.RiverX0, c.RiverPhase, c.RiverPhase2, z);
            var P = c.Passage;
            if (P == null || z > P.RiverZ1) return riverX;
            if (z >= P.RiverZ0) return PassageRiverX(P, z);
            return Mathf.Lerp(riverX, PassageRiverX(P, P.RiverZ0), Smooth(P.RiverZ0 - 25, P.RiverZ0, z));
        }

        /// <summary>
        /// Smoothstep of x between a and b. a may exceed b, which reverses the ramp; FrameWalls
        /// relies on this with Smooth(15, 2, ...).
        /// </summary>
        static float Smooth(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3 - 2 * t); }
        /// <summary>
        /// Smooth maximum with blend width k. When a and b differ by k or more it returns the
        /// larger one; when they are equal it returns b + k / 4.
        /// </summary>
        static float SMax(float a, float b, float k) { float h = Mathf.Clamp01(0.5f + 0.5f * (a - b) / k); return b + (a - b) * h + k * h * (1 - h); }

        // The base surface: the profile spine minus the valley depth, the
        // river channel, the mounds, the pitch, the pillars and noise, then
        // the terrain 2.0 blend and the edge passes.
        static float Raw(Ctx c, float x, float z)
        {
            // The domain warp shifts x and z by up to 7 m of low-frequency noise. All base terms
            // read the warped point, while the four edge passes at the end read the original one.
            var zn = c.Zn;
            float wx = x + 7 * c.N1.Sample(x * 0.012f, z * 0.012f);
            float wz = z + 7 * c.N1.Sample(x * 0.012f + 31, z * 0.012f - 7);

            float h = Profile(c, wz) - Depth(c, wz);
            float bank = RiverX(c, wz);
            float d = Math.Abs(wx - bank);
            float open = Smooth(zn.F1 - 10, zn.F1 + 25, wz) * (1 - Smooth(zn.V1 + 10, zn.G1, wz));
            // A 10 m trench within 14 m of the river, fading out by 38 m, applied only between the
            // forest start and G1.
            h -= open * 10 * (1 - Smooth(14, 38, d));
            foreach (var m in c.Mounds)
            {
                float r = new Vector2(wx - m.x, wz - m.y).magnitude / m.w;
                // A mound is its full height at the centre, 0.55 of it at one radius, and nothing
                // past 1.6 radii.
                if (r < 1.6f) h += m.z * Mathf.Max(0, 1 - r * r * 0.45f) * (1 - Smooth(1.2f, 1.6f, r));
            }

            // Raises the far sides before the forest. It is zero within 70 m of x = 12 and full
            // beyond 150 m, adding 20 m plus 0.15 m per metre past z 40.
            float pitch = (1 - Smooth(zn.F1 - 20, zn.F1 + 30, wz)) * Smooth(70, 150, Math.Abs(wx - 12)) * (20 + 0.15f * Mathf.Max(0, wz - 40));
            h += pitch;
            foreach (var p in c.Pillars2)
            {
                // A box reject runs before the exact pillar height. Pillars combine with the
                // ground by plain maximum.
                if (Math.Abs(p.Z - wz) > p.Radius * 1.5f + 45 || Math.Abs(p.X - wx) > p.Radius * 1.5f + 45) continue;
                float ph = PillarHeight(c, p, wx, wz);
                if (ph > h) h = ph;
            }
            float downhill = Smooth(zn.F1, zn.V1, wz);
            // Both the ridged octave and the overall amplitude grow from the forest start to V1.
            h += (c.N2.Fbm(wx * 0.035f, wz * 0.035f, 4) * 2.4f + c.N3.Ridged(wx * 0.05f, wz * 0.05f, 3) * 2.2f * downhill) * (0.4f + 0.6f * downhill);
            h += c.N3.Fbm(wx * 0.09f, wz * 0.09f, 3) * 0.6f;
            // The wrappers run innermost first: terrain 2.0, then saddles, start drop and frame
            // walls.
            return FrameWalls(c, x, z, StartDrop(c, x, z, EdgeSaddles(c, x, z, c.T2 != null ? RawT2(c, x, z, h) : h)));
        }

        // Per column: where the external ground first falls more than the
        // drop below the reference floor, cached by quarter-metre x.
        static Vector2 DropRim(Ctx c, float x)
        {
            // Keys are x in quarter metres, so x values within 0.125 m of each other share one
            // cached rim.
            int key = Mathf.RoundToInt(x * 4);
            if (c.DropRims == null) c.DropRims = new Dictionary<int, Vector2>();
            if (c.DropRims.TryGetValue(key, out var r)) return r;
            float dipY = c.In.External(x, 22);
            // The reference floor is the higher of the profile at z 22 and the external ground
            // there plus 0.25 m.
            float floor = Mathf.Max(Profile(c, 22), float.IsNaN(dipY) ? float.MinValue : dipY + 0.25f);
            float z = 33 + 3 * c.N1.Sample(x * 0.04f + 7, 1.3f);
            // Walks z from about 33 (plus or minus 3) toward 70 in 0.625 m steps. It stops at the
            // first sample that is undefined or more than 8.7 m below the floor; with no such
            // sample, z ends at the last step below 70.
            for (float i = z; i < 70; i += 0.625f)
            {
                float dip = c.In.External(x, i);
                if (float.IsNaN(dip) || dip < floor - DropDepth - 1.2f) { z = i; break; }
                z = i;
            }
            // Cached as (front z, floor). MergeExternal and Passage read the same dictionary.
            return c.DropRims[key] = new Vector2(z, floor);
        }

        static float StartDrop(Ctx c, float x, float z, float y)
        {
            // Acts only with the edge fix on, at z 110 or less, and only when the forest is
            // lifted.
            if (NoEdgeFix || z > 110 || !c.L.ForestLifted) return y;
            // 1 inside the walls, fading over 6 m at each wall.
            float inward = Smooth(c.In.WallXMin - 2, c.In.WallXMin + 4, x) * (1 - Smooth(c.In.WallXMax - 4, c.In.WallXMax + 2, x));
            if (inward <= 0) return y;
            var rim = DropRim(c, x);
            float front = rim.x, floor = rim.y;
            float baseY = y;
            // Before the rim front the ground is held up to the floor, with up to 0.35 m of noise.
            if (z <= front) y = Mathf.Max(y, floor + 0.35f * c.N3.Sample(x * 0.2f, z * 0.2f));
            // The trench starts over 1.1 m past the front, stays full to front + 16 and is gone by
            // front + 34.
            float trench = Smooth(front, front + 1.1f, z) * (1 - Smooth(front + 16, front + 34, z));
            y = Mathf.Lerp(y, Mathf.Min(y, floor - DropDepth), trench);
            return Mathf.Lerp(baseY, y, inward);
        }

        static float FrameWalls(Ctx c, float x, float z, float y)
        {
            if (NoEdgeFix) return y;
            // Positive outside the walls. Within 4 m outside, nothing changes.
            float beyond = Mathf.Max(c.In.WallXMin - x, x - c.In.WallXMax);
            if (beyond < 4) return y;
            float side = x < 0 ? -1f : 1;
            float lip = c.N2.Sample(z * 0.035f + side * 17, 3.1f);
            float shelf = c.N3.Sample(z * 0.11f - side * 5, beyond * 0.08f);
            float groundBelow = Profile(c, Mathf.Clamp(z, c.ProfZ[0], c.Zn.End));
            // The frame rises 47 m, give or take about 10 m of noise, above the higher of the
            // profile and the current ground.
            float wallTop = Mathf.Max(groundBelow, y) + 47 + 8 * lip + 2.5f * shelf;
            // The wall face climbs between 5 and 14 m outside, with both ends shifted by the lip
            // noise. lifted never sits below y.
            float face = Smooth(5 + 1.2f * lip, 14 + 1.2f * lip, beyond);
            float lifted = Mathf.Max(y, Mathf.Lerp(y, wallTop, face));
            float bulge = side < 0 ? x - GX0 : GX1 - x;
            // Within 15 m of the grid's x limits the ground drops toward 90 m below the profile,
            // reaching it fully at 2 m, which opens the frame's ends.
            float open = Smooth(15, 2, bulge);
            return Mathf.Lerp(lifted, groundBelow - 90, open);
        }

        static float EdgeSaddles(Ctx c, float x, float z, float y)
        {
            if (NoEdgeFix) return y;
            float beyond = Mathf.Max(c.In.WallXMin - x, x - c.In.WallXMax);
            // Before the terrain 2.0 start, virtual walls 2 m outside the inset passage limits (at
            // most 101 m from centre) also count. They fade out over Z0 - 10..Z0 + 10.
            if (c.T2 != null && z < c.T2.Z0 + 10)
            {
                var wallX0 = Mathf.Max(c.In.WallXMin + 4, -95) - 6;
                var wallX1 = Mathf.Min(c.In.WallXMax - 4, 95) + 6;
                beyond = Mathf.Max(beyond, Mathf.Max(wallX0 - x, x - wallX1) * (1 - Smooth(c.T2.Z0 - 10, c.T2.Z0 + 10, z)));
            }
            // Points more than 1 m inside the walls keep their height.
            if (beyond <= -1) return y;
            if (c.EdgeSaddles == null)
            {
                c.EdgeSaddles = new List<Vector2>();
                // The saddle list is built once per run from its own System.Random seeded from the
                // run seed, so building it draws nothing from the shared streams.
                var rng = new System.Random((int)(c.Seed & 0x7FFFFFFF) ^ 0x5ADD1E5);
                for (float z2 = FlankFrom + (float)rng.NextDouble() * 10; z2 < c.Zn.End - 12;
                     z2 += 30 + (float)rng.NextDouble() * 15)
                    c.EdgeSaddles.Add(new Vector2(z2, 14 + (float)rng.NextDouble() * 6));
            }
            // Saddles fade in from 1 m inside the wall and are full at 2.5 m outside.
            float blend = Smooth(-1f, 2.5f, beyond);
            foreach (var s in c.EdgeSaddles)
            {
                float d = Math.Abs(z - s.x);
                // Each saddle lowers the ground by its full depth within 3 m of its z, fading out
                // by 3 + depth / 3.7. With depths of 14 to 20 m that is 6.8 to 8.4 m, inside the 9
                // m test.
                if (d < 9) y -= blend * s.y * (1 - Smooth(3, 3 + s.y / 3.7f, d));
            }
            return y;
        }

        /// <summary>
        /// Places the log pool on the river line, 35 to 60 percent of the way from F1 + 18 to V1 -
        /// 12, with random half sizes. ShapePool later sets its water level and carves it.
        /// </summary>
        static void LogPoolPlan(Ctx c)
        {
            var zn = c.Zn;
            float pz = Mathf.Lerp(zn.F1 + 18, zn.V1 - 12, c.Rng.Range(0.35f, 0.6f));
            float px = RiverX(c, pz);
            var pool = new LogPool { HalfWidth = c.Rng.Range(9f, 12f), HalfLength = c.Rng.Range(8f, 10f), Lanes = 3 };
            pool.Center = new Vector3(px, 0, pz);
            c.L.Pool = pool;
        }

        /// <summary>
        /// Walks the river from V1 + 8 down to z 64 in 1.5 m steps and carves a bowl at each step.
        /// It records a fall wherever the water drops more than 2.2 m, adds plunge pools where the
        /// ground is level, and ends with a 9 m pool 6 m past the last point.
        /// </summary>
        static void Rivers(Ctx c)
        {
            var g = c.G;
            var river = c.L.Water;
            var zn = c.Zn;
            // Ground is sampled from this snapshot, so bowls carved along the way do not feed back
            // into later heights.
            var orig = (float[])g.Y.Clone();
            float origAt(float x, float z)
            {
                float gx = (x - g.X0) / g.Cell, gz = (z - g.Z0) / g.Cell;
                // Indices stop at W - 2 and H - 2 and the fractions are clamped, so points off the
                // grid take the nearest edge values.
                int ix = Mathf.Clamp((int)gx, 0, g.W - 2), iz = Mathf.Clamp((int)gz, 0, g.H - 2);
                float fx = Mathf.Clamp01(gx - ix), fz = Mathf.Clamp01(gz - iz);
                return Mathf.Lerp(Mathf.Lerp(orig[g.Idx(ix, iz)], orig[g.Idx(ix + 1, iz)], fx),
                                  Mathf.Lerp(orig[g.Idx(ix, iz + 1)], orig[g.Idx(ix + 1, iz + 1)], fx), fz);
            }
            bool isLevel(float x, float z, float r)
            {
                float mn = float.MaxValue, mx = float.MinValue;
                // Eight samples on a ring, one every 0.785 rad. The ground counts as level when
                // they span under 1.2 m.
                for (float k = 0; k < 6.28f; k += 0.785f)
                {
                    float y = origAt(x + Mathf.Cos(k) * r, z + Mathf.Sin(k) * r);
                    mn = Math.Min(mn, y); mx = Math.Max(mx, y);
                }
                return mx - mn < 1.2f;
            }

            LogPool pool = c.L.Pool;
            float zTop = zn.V1 + 8;
            Vector3? prev = null;
            float prevY = float.MaxValue;
            for (float z = zTop; z >= 64; z -= 1.5f)
            {
                float x = RiverX(c, z);
                float ground = origAt(x, z);
                // Steps over the log pool are skipped and prev is cleared, so no fall is drawn
                // across the pool.
                if (pool != null && Math.Abs(z - pool.Center.z) < pool.HalfLength + 2) { prev = null; continue; }
                float radius = z > zn.F1 ? 7f : 5.5f;
                float y = ground - 0.35f;
                // The bowl is carved at the lower of this step's water height and the level so
                // far.
                CarveBowl(c, x, z, radius * 0.5f + 0.6f, Mathf.Min(y, prevY), 1.5f);
                if (prev != null && prevY - y > 2.2f)
                {
                    river.Falls.Add((new Vector3(prev.Value.x, prevY, prev.Value.z), new Vector3(x, y, z), radius * 0.9f));
                    // A plunge pool under the fall, where the ground around it is level enough.
                    if (isLevel(x, z - 2.5f, radius * 0.9f + 1.5f))
                    {
                        river.Pools.Add((new Vector3(x, y, z - 2.5f), radius * 0.9f + 1.5f));
                        c.WaterBodies.Add(new Vector4(x, z - 2.5f, radius * 0.9f + 4f, y));
                        CarveBowl(c, x, z - 2.5f, radius * 0.9f + 1.2f, y, 2.4f);
                    }
                }
                // In effect this sets prevY = min(prevY, y), so the water level never rises as z
                // decreases.
                if (y < prevY - 0.01f || prev == null) prevY = Mathf.Min(prevY, y);
                river.River.Add(new Vector3(x, prevY, z));
                river.Width.Add(radius);
                // Water bodies are stored as (x, z, radius, level) for FillWater.
                c.WaterBodies.Add(new Vector4(x, z, radius * 0.5f + 3.5f, prevY));
                prev = new Vector3(x, prevY, z);
                MarkWater(c, x, z, radius * 0.5f);
            }
            if (river.River.Count > 0)
            {
                var end = river.River[river.River.Count - 1];
                river.Pools.Add((end + new Vector3(0, 0, -6), 9));
                CarveBowl(c, end.x, end.z - 6, 8.6f, end.y, 2.2f);
                c.WaterBodies.Add(new Vector4(end.x, end.z - 6, 12, end.y));
                MarkWater(c, end.x, end.z - 6, 9);
            }
            if (pool != null) ShapePool(c, pool, origAt);
            c.L.Report.Add($"river: {river.River.Count} points, {river.Falls.Count} waterfalls");
        }

        /// <summary>
        /// Rewrites the grid around the pool inside a rounded, noisy rim: a basin inside the rim, a
        /// beach on the near side, a ledge and fall shelf at the far end, and raised walls
        /// elsewhere. Every visited cell is barred from terracing.
        /// </summary>
        static void ShapePool(Ctx c, LogPool pool, Func<float, float, float> orig)
        {
            var g = c.G;
            float cx = pool.Center.x, cz = pool.Center.z;
            // The bank height comes from the passage when one was built; otherwise it is the
            // original ground 3 m before the pool's near edge.
            float bankY = c.Passage != null ? c.Passage.BankY : orig(cx, cz - pool.HalfLength - 3);
            pool.Water = bankY - 0.7f;
            float water = pool.Water, ledgeY = water + 6.5f, topY = water + 16;
            float hw = pool.HalfWidth, hl = pool.HalfLength;
            // Normalised distance to a rounded, noise-deformed rim.
            float Rim(float x, float z) => Mathf.Pow(Mathf.Pow(Math.Abs(x) / hw, 4) + Mathf.Pow(Math.Abs(z) / hl, 4), 0.25f) * (1 + 0.09f * c.N2.Sample((cx + x) * 0.14f + 31, (cz + z) * 0.14f - 7));
            for (int z = g.Jz(cz - hl - 14); z <= g.Jz(cz + hl + 16); z++)
                for (int x = g.Ix(cx - hw - 16); x <= g.Ix(cx + hw + 16); x++)
                {
                    float dx = g.Xof(x) - cx, dz = g.Zof(z) - cz;
                    float ax = Math.Abs(dx);
                    float rim = Rim(dx, dz);
                    float ground = g[x, z];
                    // Approximate metres outside the rim.
                    float out_ = (rim - 1) * Mathf.Min(hw, hl);
                    // Inside the rim the ground sits at water - 0.6 at the rim, deepening to water
                    // - 6 from rim 0.7 inward.
                    if (rim <= 1) ground = water - 0.6f - 5.4f * Smooth(1, 0.7f, rim);
                    else if (dz < 0 && ax <= hw * 0.8f && out_ < 10) ground = Mathf.Lerp(water - 0.2f, bankY, Smooth(0, 9, out_));
                    else if (dz > hl * 0.6f && dz < hl + 5 && ax <= hw)
                        ground = ax < 3.5f ? Math.Max(ground, topY + 4) : ledgeY;
                    else if (out_ < 12 && dz > -hl - 2)
                        ground = Math.Max(ground, water + 1.2f + (topY - water - 1.2f) * Smooth(1.2f, 4, out_) + Smooth(4, 12, out_) * 6);
                    // Earlier branches win, so a cell inside the rim is basin even within the
                    // far-end band. The near beach rises from water - 0.2 to the bank over 9 m.
                    // The far band is a ledge at water + 6.5, with a 7 m strip held at least at
                    // water + 20 for the fall. The rest within 12 m only rises, toward topY and
                    // then 6 m more.
                    g[x, z] = ground;
                    // NoTerrace is marked on every visited cell, including cells left unchanged.
                    c.NoTerrace[g.Idx(x, z)] = true;
                    if (rim <= 1) c.Water[g.Idx(x, z)] = true;
                }
            pool.Center = new Vector3(cx, water, cz);
            // Small water bodies every 3 m cover the basin plus 3 m before it.
            for (float dx = -hw; dx <= hw; dx += 3)
                for (float dz = -hl - 3; dz <= hl; dz += 3)
                    c.WaterBodies.Add(new Vector4(cx + dx, cz + dz, 3.2f, pool.Water));
            pool.Near = new Vector3(cx, pool.Water + 0.6f, cz - hl - 4);
            // The far exit lands on one side of the ledge, chosen by chance.
            pool.Far = new Vector3(cx + (c.Rng.Chance(0.5f) ? -1 : 1) * (hw * 0.6f), ledgeY, cz + hl + 2.5f);
            c.L.Water.Falls.Add((new Vector3(cx, topY + 4, cz + hl + 0.2f), new Vector3(cx, pool.Water, cz + hl - 1.6f), 6.5f));
            c.L.Report.Add($"log pool at z {cz:F0}: {2 * hw:F0} x {2 * hl:F0} m, water {pool.Water:F1}, ledge {ledgeY:F1}");
        }

        // Terrain 2.0: ridged massifs along spines, cuts for the river, the
        // gully and the side gullies, and standing needles.
        static void PlanMassifs(Ctx c)
        {
            // Draws from its own "massifs" stream, and the chasm steps below use another, so
            // neither shifts c.Rng.
            var zn = c.Zn;
            var rng = Rng.For(c.Seed, "massifs");
            var t2 = c.T2 = new T2();
            var pool = c.L.Pool;
            // The massif zone starts 4 m past the pool's far end, or at F1 + 25 when there is no
            // pool.
            t2.Z0 = pool != null ? pool.Center.z + pool.HalfLength + 4 : zn.F1 + 25;
            float from = t2.Z0 - 12;
            float end = zn.End - 6;
            float side = rng.Sign();

            float poolZ = pool != null ? pool.Center.z : zn.F1;
            // The crest cap starts 6 m below the valley floor at the pool.
            t2.CapY0 = Profile(c, poolZ) - Depth(c, poolZ) - 6;
            float groundRise = (zn.ApproachY - t2.CapY0) / Mathf.Max(40, zn.End - 16 - (t2.Z0 - 6));
            // The cap climbs at least 0.85 m per metre, and 8 percent faster than the ground
            // between the cap start and the approach.
            t2.CapRate = Mathf.Max(0.85f, groundRise * 1.08f);

            var route = new Massif { Name = "route", Flank = rng.Range(1.8f, 2.6f), Seed = rng.Range(0f, 100f) };
            float p0 = rng.Range(0f, 6.28f), p1 = rng.Range(0.45f, 0.65f);
            float mid = rng.Range(26f, 30f);
            for (float z = from; z <= end; z += 5)
            {
                float f = Mathf.InverseLerp(from, end, z);
                float bank = RiverX(c, Mathf.Min(z, zn.V1 + 8));
                float turn = Smooth(zn.G1 + 34, zn.G1 + 34 + Mathf.Lerp(25, 45, p1), z);
                // The route runs 26 to 30 m out from the river bank, then after G1 + 34 swings
                // over 25 to 45 m to near the centre. A 9 m weave grows from 40 to 100 percent
                // through the turn.
                var pth = new Vector2(Mathf.Lerp(bank + side * mid, 6 * Mathf.Sin(p0), turn) + 9 * Mathf.Sin(f * 7.5f + p0) * (0.4f + 0.6f * turn), z);
                route.Spine.Add(pth);
                // Half widths run from 11 to 19 m, up to 60 percent wider over the last fifth.
                route.Half.Add(Mathf.Lerp(11, 19, 0.5f + 0.5f * Mathf.Sin(f * 5.3f + p0 * 1.7f)) * (1 + 0.6f * Smooth(0.8f, 1, f)));
                route.Crest.Add(1.2f + 2.5f * Mathf.Sin(f * 9 + p0 * 0.7f));
            }
            t2.Massifs.Add(route);

            var across = new Massif { Name = "across", Flank = rng.Range(2.2f, 3.2f), Seed = rng.Range(0f, 100f) };
            float p2 = rng.Range(0f, 6.28f);
            // The across massif stops 10 to 30 m past G1. Its crest sits 2 to 9 m below the
            // profile, plus or minus 4.
            float across_end = zn.G1 + rng.Range(10f, 30f), across_w = rng.Range(30f, 36f), across_drop = rng.Range(2f, 9f);
            for (float z = from; z <= across_end; z += 5)
            {
                float f = Mathf.InverseLerp(from, across_end, z);
                float bank = RiverX(c, Mathf.Min(z, zn.V1 + 8));
                across.Spine.Add(new Vector2(bank - side * across_w + 7 * Mathf.Sin(f * 6 + p2), z));
                across.Half.Add(Mathf.Lerp(10, 22, 0.5f + 0.5f * Mathf.Sin(f * 4.1f + p2)));
                across.Crest.Add(-across_drop + 4 * Mathf.Sin(f * 6.5f + p2));
            }
            t2.Massifs.Add(across);

            foreach (var ds in new float[] { -1, 1 })
            {
                var s = new Massif { Name = ds < 0 ? "wall left" : "wall right", Flank = rng.Range(3.2f, 4.2f), Seed = rng.Range(0f, 100f), Rugged = 2.2f };
                // Wall spines lie 4 to 14 m outside each wall.
                float px = ds < 0 ? c.In.WallXMin - rng.Range(4f, 14f) : c.In.WallXMax + rng.Range(4f, 14f), wp = rng.Range(0f, 6.28f), wp2 = rng.Range(0f, 6.28f);
                float peak = rng.Range(6f, 12f);
                for (float z = from; z <= zn.End; z += 6)
                {
                    float f = Mathf.InverseLerp(from, zn.End, z);
                    s.Spine.Add(new Vector2(px + ds * 10 * Mathf.Sin(f * 5 + wp), z));
                    s.Half.Add(11 + 5 * Mathf.Sin(f * 3.3f + wp2));
                    s.Crest.Add(peak + 8 + 12 * Mathf.Sin(f * 4 + wp) + 5 * Mathf.Sin(f * 11 + wp2));
                }
                // Notches use a System.Random per wall, seeded from the massif seed. They are
                // spaced 30 to 45 m apart with depths of 14 to 20 m.
                var rr = new System.Random((int)(s.Seed * 1000) ^ (ds < 0 ? 0x5ADD1E : 0x5ADD2E));
                float nz = from + 18 + (float)rr.NextDouble() * 12;
                while (!NoEdgeFix && nz < zn.End - 12)
                {
                    s.Notches.Add(new Vector2(nz, 14 + (float)rr.NextDouble() * 6));
                    nz += 30 + (float)rr.NextDouble() * 15;
                }
                t2.Massifs.Add(s);
            }

            var summit = new Massif { Name = "summit", Flank = rng.Range(2.4f, 3.2f), Seed = rng.Range(0f, 100f) };
            t2.StepSeed = rng.Range(0f, 100f);
            float sx0 = rng.Range(-10f, 10f), sx1 = rng.Range(-10f, 10f);
            // Five summit spine points from Ga1 + 5 to End + 4, widening from 18 to 34 m.
            for (float s = 0; s <= 4; s++)
            {
                float z = Mathf.Lerp(zn.Ga1 + 5, zn.End + 4, s / 4);
                summit.Spine.Add(new Vector2(Mathf.Lerp(sx0, sx1, s / 4), z));
                summit.Half.Add(Mathf.Lerp(18f, 34f, s / 4));
                summit.Crest.Add(Mathf.Lerp(-3f, 0f, s / 4));
            }
            t2.Massifs.Add(summit);

            // The river's chasm, its floor falling in steps.
            var chasm = new Cut { Half = 6.5f, Wall = 1.5f, River = true };
            float zt = zn.V1 + 10;
            float pit = 0;
            // The steps draw from their own stream, so the shared massif stream stays as it was.
            var steps = Rng.For(c.Seed, "chasm");
            float floor = Profile(c, zn.V1 + 10) - 14;
            for (float z = zn.V1 + 10; z >= from; z -= 2)
            {
                chasm.Line.Add(new Vector2(RiverX(c, z), z));
                // Once the current run, 10 to 18 m long, has been passed, a new step drops the
                // floor by 2.6 to 5.5 m. Since pit starts at 0, the first drop comes 2 m in.
                if (zt - z > pit) { floor -= steps.Range(2.6f, 5.5f); pit = steps.Range(10f, 18f); zt = z; }
                // The floor never rises above 10 m below the profile.
                chasm.Floor.Add(Mathf.Min(floor, Profile(c, z) - 10));
            }
            t2.Cuts.Add(chasm);

            var gully = new Cut { Half = rng.Range(4f, 7f), Wall = 4.5f };
            float g0 = rng.Range(0f, 6.28f);
            for (float z = zn.V1 - 4; z <= zn.G1 + 12; z += 2)
            {
                float f = Mathf.InverseLerp(zn.V1 - 4, zn.G1 + 12, z);
                float cx = RiverX(c, Mathf.Min(z, zn.V1 + 8)) + 6 * Mathf.Sin(f * 3.4f + g0);
                gully.Line.Add(new Vector2(cx, z));
                // The gully floor is 30 m below the profile at both ends and 38 m at its middle.
                gully.Floor.Add(Profile(c, z) - Mathf.Lerp(30, 38, Mathf.Sin(f * Mathf.PI)));
            }
            t2.Cuts.Add(gully);

            // Side gullies running off the route's flank; dropped where they
            // would run back into the route further along.
            int gullies = rng.Range(3, 6);
            for (int gi = 0; gi < gullies; gi++)
            {
                // The origin index leaves room for the neighbour lookups at at - 1 and at + 1.
                int at = rng.Range(4, route.Spine.Count - 6);
                var origin = route.Spine[at];
                var along = (route.Spine[at + 1] - route.Spine[at - 1]).normalized;
                // Perpendicular to the spine, on a random side.
                var outward = new Vector2(along.y, -along.x) * rng.Sign();
                var side_cut = new Cut { Half = rng.Range(1.2f, 2.5f), Wall = rng.Range(1.2f, 2f) };
                float top = Profile(c, origin.y) + route.Crest[at] - rng.Range(3f, 6f);
                float fall = rng.Range(0.9f, 1.3f);
                // A gully starts 1.3 half widths plus 3 m out and runs 26 m further in 2 m steps.
                float start = route.Half[at] * 1.3f + 3;
                bool blocked = false;
                for (float d = start; d <= start + 26; d += 2)
                {
                    var q = origin + outward * d + along * (3 * Mathf.Sin(d * 0.2f));
                    float near = Nearest(route.Spine, q, out int seg, out _);
                    // A point within 1.3 half widths plus 6 m of a spine segment more than three
                    // segments from the origin blocks the whole gully.
                    if (Math.Abs(seg - at) > 3 && near < route.Half[seg] * 1.3f + 6) { blocked = true; break; }
                    side_cut.Line.Add(q);
                    // The floor falls 0.9 to 1.3 m per metre from a top 3 to 6 m below the crest.
                    side_cut.Floor.Add(top - (d - start) * fall);
                }
                if (!blocked && side_cut.Line.Count >= 3) t2.Cuts.Add(side_cut);
            }

            // Needles: free-standing rock towers clear of the route and of each other.
            int wantNeedles = rng.Range(5, 9);
            // At most 300 draws.
            for (int tries = 0; tries < 300 && t2.Needles.Count < wantNeedles; tries++)
            {
                float nzp = rng.Range(zn.G1 + 4, zn.Ga1 + 10);
                float nxp = rng.Range(c.In.WallXMin + 15, c.In.WallXMax - 15);
                // A 30 percent chance of a broad tower with radius 14 to 22 m.
                float rad = rng.Chance(0.3f) ? rng.Range(14f, 22f) : rng.Range(6f, 11f);
                bool ok = true;
                foreach (var q in t2.Needles)
                {
                    // Needles must clear each other by 1.2 times the summed radii plus 6 m, and
                    // must clear the route by its half width plus the radius plus 8 m.
                    if (new Vector2(q.X - nxp, q.Z - nzp).magnitude < (q.Radius + rad) * 1.2f + 6) { ok = false; break; }
                }
                if (Nearest(route.Spine, new Vector2(nxp, nzp), out int seg, out _) < route.Half[seg] + rad + 8) ok = false;
                if (!ok) continue;
                // Broad towers end near the profile (-4 to +6 m); narrow ones end 2 to 16 m above
                // it.
                float top = Profile(c, nzp) + (rad > 13 ? rng.Range(-4f, 6f) : rng.Range(2f, 16f));
                t2.Needles.Add(new Pillar { X = nxp, Z = nzp, Top = top, Radius = rad, Sheer = rng.Range(3.5f, 5.5f), Seed = rng.Range(0f, 100f), StairDir = rng.Range(0f, 6.28f), StairWidth = rng.Range(0.45f, 0.9f) });
            }
            // Needles also join Pillars2, so Raw's pillar loop sees them before RawT2 merges them
            // again.
            c.Pillars2.AddRange(t2.Needles);
            // Crag kind is 0 before the massif zone, 1 near fractures and 2 elsewhere.
            c.L.CragKind = (x, z) => z < t2.Z0 - 8 ? 0 : FractureNear(c, x, z) > 0.4f ? 1 : 2;
            // Density is 1 before the zone. Inside, it moves toward the larger of a noise patch
            // and the nearness to a fracture.
            c.L.CragDensity = (x, z) =>
            {
                float d = Smooth(t2.Z0 - 18, t2.Z0, z);
                if (d <= 0) return 1;
                float v = Smooth(0.10f, 0.35f, c.N2.Sample(x * 0.028f + 57, z * 0.028f - 13));
                return Mathf.Lerp(1, Mathf.Max(v, FractureNear(c, x, z)), d);
            };

            foreach (var q in t2.Cuts)
                c.L.Report.Add($"  cut from ({q.Line[0].x:F0}, {q.Line[0].y:F0}) to ({q.Line[q.Line.Count - 1].x:F0}, {q.Line[q.Line.Count - 1].y:F0}), half {q.Half:F1}, floor {q.Floor[0]:F0}..{q.Floor[q.Floor.Count - 1]:F0}");
            c.L.Report.Add($"  zones: V1 {zn.V1:F0}, G1 {zn.G1:F0}, Ga1 {zn.Ga1:F0}, End {zn.End:F0}");
            c.L.Report.Add($"terrain 2.0: {t2.Massifs.Count} massifs, {t2.Cuts.Count} cuts ({gullies} gullies), {t2.Needles.Count} needles, from z {t2.Z0:F0}");
        }

        /// <summary>
        /// Mirror of SMax: returns the smaller value, dipping k / 4 below when the two are equal.
        /// </summary>
        static float SMin(float a, float b, float k) => -SMax(-a, -b, k);

        /// <summary>
        /// Closest point on a polyline: returns the distance, the segment index and the fraction
        /// along that segment. With fewer than two points no segment is tested, and the distance
        /// returned is the square root of float.MaxValue.
        /// </summary>
        static float Nearest(List<Vector2> line, Vector2 p, out int seg, out float f)
        {
            float best = float.MaxValue;
            seg = 0; f = 0;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var a = line[i];
                var d = line[i + 1] - a;
                // The floor on the squared length keeps a zero-length segment from dividing by
                // zero.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(0.0001f, d.sqrMagnitude));
                float dist = (a + d * t - p).sqrMagnitude;
                if (dist < best) { best = dist; seg = i; f = t; }
            }

            return Mathf.Sqrt(best);
        }

        static float MassifHeight(Ctx c, Massif m, float x, float z)
            => MassifHeight(c, m, x, z, out _);

        // Also gives how strongly the point's ridge is stepped (route and
        // summit only).
        static float MassifHeight(Ctx c, Massif m, float x, float z, out float steps)
        {
            // Reads the half width and crest at the nearest spine point and takes the profile
            // there plus the crest as the ridge top. Outside the half width the height falls at
            // the massif's flank rate.
            steps = 0;
            var p = new Vector2(x, z);
            float dist = Nearest(m.Spine, p, out int seg, out float t0);
            float halfW = Mathf.Lerp(m.Half[seg], m.Half[seg + 1], t0);
            float crest = Mathf.Lerp(m.Crest[seg], m.Crest[seg + 1], t0);
            var on = Vector2.Lerp(m.Spine[seg], m.Spine[seg + 1], t0);
            float maxH = Profile(c, on.y) + crest;
            foreach (var n in m.Notches)
            {
                float d = Math.Abs(z - n.x);
                // Notch depth is full within 3 m of the notch z and gone by 3 + depth / 3.7, as in
                // EdgeSaddles.
                if (d < 9) maxH -= n.y * (1 - Smooth(3, 3 + n.y / 3.7f, d));
            }
            if (m.Name == "route" || m.Name == "summit")
            {
                // The cap rises from CapY0 at Z0 - 6 by CapRate per metre. For example, CapY0 10,
                // CapRate 1 and Z0 100 give 66 at z 150.
                float cap = c.T2.CapY0 + Mathf.Max(0, Mathf.Min(on.y, z) - c.T2.Z0 + 6) * c.T2.CapRate;
                // The route and summit are lifted to at least 2 m under the cap (or the approach
                // height if lower) and never rise above the cap.
                maxH = Mathf.Max(maxH, Mathf.Min(cap - 2, c.Zn.ApproachY));
                maxH = Mathf.Min(maxH, cap);
                float t = dist / Mathf.Max(1, Mathf.Lerp(m.Half[seg], m.Half[seg + 1], t0));
                // Stepping is full up to 0.95 half widths from the spine and gone by 1.25.
                steps = 1 - Smooth(0.95f, 1.25f, t);
            }
            // The half width then varies by up to 28 percent with noise; the step test above used
            // the unvaried width.
            halfW *= 1 + 0.28f * c.N2.Sample(x * 0.03f + m.Seed, z * 0.03f);
            float rough = (4.5f * c.N3.Ridged(x * 0.022f + m.Seed, z * 0.022f, 3) + 3 * c.N1.Sample(x * 0.012f - m.Seed, z * 0.012f) - 2) * m.Rugged;
            if (dist <= halfW)
            {
                float f = dist / Mathf.Max(halfW, 1f);
                // Inside: 1.6 m of rounding at the spine, a slight side tilt, and roughness halved
                // toward the edge.
                return maxH + 1.6f * (1 - f * f) + 0.05f * ((x - on.x) * Mathf.Sin(m.Seed)) + rough * (1 - 0.5f * f * f);
            }
            // The flank falls at 0.8 to 1.2 times Flank per metre.
            float fallRate = m.Flank * (0.8f + 0.4f * (0.5f + 0.5f * c.N1.Sample(x * 0.02f - m.Seed, z * 0.02f)));
            return maxH + rough * 0.5f - (dist - halfW) * fallRate;
        }

        /// <summary>
        /// Flat floor within Half of the line, with walls rising Wall metres per metre beyond it.
        /// For example, Half 6.5 and Wall 1.5 give floor + 5.25 at 10 m.
        /// </summary>
        static float CutHeight(Cut cut, float x, float z)
        {
            float dist = Nearest(cut.Line, new Vector2(x, z), out int seg, out float t);
            float floor = Mathf.Lerp(cut.Floor[seg], cut.Floor[seg + 1], t);
            return floor + Mathf.Max(0, dist - cut.Half) * cut.Wall;
        }

        /// <summary>
        /// Blends the terrain 2.0 surface over the old one across the 18 m before Z0. The new
        /// surface is an abyss floor, with massifs and needles merged by smooth maximum, cuts
        /// subtracted by smooth minimum, ridge steps, then noise.
        /// </summary>
        static float RawT2(Ctx c, float x, float z, float old)
        {
            var t2 = c.T2;
            float f = Smooth(t2.Z0 - 18, t2.Z0, z);
            if (f <= 0) return old;
            // A stronger, slower warp than Raw's: up to 11 m in x and 9 m in z.
            float wx = x + 11 * c.N1.Sample(x * 0.008f + 17, z * 0.008f);
            float wz = z + 9 * c.N1.Sample(x * 0.008f - 41, z * 0.008f + 5);

            // The abyss lies 34 m below the profile, rising to 18 m below between Ga1 and End.
            float r = Profile(c, wz) - Mathf.Lerp(34, 18, Smooth(c.Zn.Ga1, c.Zn.End, wz));
            // Outside the walls the ground falls away.
            float fringe = Mathf.Max(c.In.WallXMin - x, x - c.In.WallXMax) - 28;
            // Beyond 28 m outside the walls, the floor falls 2.2 m per metre plus 0.08 m per
            // square metre, so 10 m further out it drops 30 m.
            if (fringe > 0 && !NoEdgeFix) r -= fringe * 2.2f + fringe * fringe * 0.08f;

            float steps = 0;
            foreach (var massif in t2.Massifs)
            {
                // Merge width is 7 m. Each point keeps the strongest ridge stepping of any massif.
                r = SMax(r, MassifHeight(c, massif, wx, wz, out float s), 7);
                steps = Mathf.Max(steps, s);
            }
            foreach (var p in t2.Needles)
            {
                if (Math.Abs(p.Z - wz) > p.Radius * 1.5f + 45 || Math.Abs(p.X - wx) > p.Radius * 1.5f + 45) continue;
                float ph = PillarHeight(c, in p, wx, wz);
                if (ph > float.MinValue) r = SMax(r, ph, 3.5f);
            }
            float nearest = float.MaxValue;
            foreach (var q in t2.Cuts)
            {
                float qq = CutHeight(q, wx, wz);
                // nearest ends up as the river cut's height at this point.
                if (q.River) nearest = qq;
                r = SMin(r, qq, 2.5f);
            }
            c.LastSteps = steps * f;
            // LastCut is 3 at the river cut's height and 0.5 at 2.5 m above it, and 0 higher up.
            // ShapeColumns uses it to keep terrace steps off the chasm.
            c.LastCut = nearest < float.MaxValue ? Mathf.Max(0, r + 3 - nearest) * (r < nearest + 2.5f ? 1 : 0) : 0;
            // Stepping is blended in by the strongest massif step weight.
            if (steps > 0) r = Mathf.Lerp(r, RidgeSteps(c, r, wx, wz, t2.StepSeed), steps);
            // Noise is halved on stepped ridges so the steps stay crisp.
            r += (c.N2.Fbm(wx * 0.035f, wz * 0.035f, 4) * 2 + c.N3.Ridged(wx * 0.05f, wz * 0.05f, 3) * 1.6f) * (1 - 0.5f * steps);
            r += c.N3.Fbm(wx * 0.09f, wz * 0.09f, 3) * 0.6f * (1 - 0.7f * steps);
            return Mathf.Lerp(old, r, f);
        }

        // Rock bedding: noisy, tilted layers of varying thickness.
        static float Bedding(Ctx c, float y, float x, float z)
        {
            // Layer thickness is 5.2 m, give or take 1.8 m of noise.
            float step = 5.2f + 1.8f * c.N2.Sample(x * 0.035f + 7, z * 0.035f - 3);
            // Layers tilt 0.09 m per metre in x and are warped by two noise octaves.
            float w = 9 * c.N1.Sample(x * 0.006f + 3, z * 0.006f + 9) + 0.09f * x + 2.5f * c.N3.Sample(x * 0.03f, z * 0.03f);
            float h = (y + w) / step;
            float flo = Mathf.Floor(h);
            float f = h - flo;
            // Each layer gets its own riser fraction, 0.55 to 0.85, because the noise is sampled
            // at an x shifted by its layer index.
            float thick = 0.55f + 0.3f * (0.5f + 0.5f * c.N3.Sample(x * 0.05f + flo * 3.1f, z * 0.05f));
            // Only 60 percent of the shape is stepped, so layers read as soft ledges rather than
            // cliffs.
            float f2 = Smooth(1 - thick, 1, f) * 0.6f + f * 0.4f;
            return (flo + f2) * step - w;
        }

        /// <summary>
        /// The same 5.2 m steps as AdaptiveSteps, but with a fixed riser in the top 32 percent of
        /// each step and the seed supplied by the caller.
        /// </summary>
        static float RidgeSteps(Ctx c, float y, float x, float z, float seed)
        {
            float Off(float px, float pz) =>
                3.2f * c.N1.Sample(px * 0.07f + seed, pz * 0.05f)
                + 2.5f * c.N2.Sample(px * 0.11f - seed, pz * 0.02f + 31)
                + 0.6f * c.N3.Sample(px * 0.15f, pz * 0.15f + seed) + 0.16f * px;
            float off = Off(x, z);
            float h = (y + off + 0.6f * Mathf.Sin(y * 0.37f + seed)) / 5.2f;
            float flo = Mathf.Floor(h);
            float f = h - flo;
            float f2 = Smooth(0.68f, 1, f) * 0.88f + f * 0.12f;
            return (flo + f2) * 5.2f - off;
        }

        // How near the gully and the needles are, 0..1.
        static float FractureNear(Ctx c, float x, float z)
        {
            // Cuts[1] is the gully in PlanMassifs' order. Nearness is full within Half + 6 m and
            // gone by Half + 18.
            var t2 = c.T2; float near = 0;
            if (t2.Cuts.Count > 1) { var g = t2.Cuts[1]; float dg = Nearest(g.Line, new Vector2(x, z), out _, out _); near = 1 - Smooth(g.Half + 6, g.Half + 18, dg); }
            // Needles count fully within radius + 3 m and fade out by radius + 12. The larger
            // nearness wins.
            foreach (var p in t2.Needles) { float dp = new Vector2(x - p.X, z - p.Z).magnitude; near = Mathf.Max(near, 1 - Smooth(p.Radius + 3, p.Radius + 12, dp)); }
            return near;
        }

        // Debug output: the route crest, and with SAKURA_PROBE=x,z a height
        // grid, a slope line and the massif heights around that point.
        static void CrestProfile(Ctx c)
        {
            // Runs only when a terrain 2.0 plan exists and the debug variable holds "crest".
            // Massifs[0] is the route.
            if (c.T2 == null || !(Environment.GetEnvironmentVariable("SAKURA_DEBUG") ?? "").Contains("crest")) return;
            var route = c.T2.Massifs[0];
            var sb = new System.Text.StringBuilder("  crest:");
            float prev = float.NaN;
            foreach (var s in route.Spine)
            {
                float h = c.G.Sample(s.x, s.y);
                // Each entry reads z@x:height, with the signed change from the previous spine
                // point.
                sb.Append($" {s.y:F0}@{s.x:F0}:{h:F0}{(float.IsNaN(prev) ? "" : $"({h - prev:+0;-0})")}"); prev = h;
            }
            c.L.Report.Add(sb.ToString());
            var probeEnv = Environment.GetEnvironmentVariable("SAKURA_PROBE");
            if (string.IsNullOrEmpty(probeEnv)) return;
            // SAKURA_PROBE must be "x,z", parsed with the invariant culture.
            var from = probeEnv.Split(','); float px = float.Parse(from[0], CultureInfo.InvariantCulture), pz = float.Parse(from[1], CultureInfo.InvariantCulture);
            // A 13 by 13 grid at 2.5 m spacing, printed from the far z row down.
            for (int k = 6; k >= -6; k--)
            {
                var rowSb = new System.Text.StringBuilder($"  probe z {pz + k * 2.5f,6:F1}:");
                for (int j = -6; j <= 6; j++) rowSb.Append($" {c.G.Sample(px + j * 2.5f, pz + k * 2.5f),6:F1}");
                c.L.Report.Add(rowSb.ToString());
            }
            var ln = new System.Text.StringBuilder("  probe line:");
            for (float iz = pz - 15; iz <= pz + 15; iz += Cell)
            {
                float a = c.G.Sample(px, iz), bb = c.G.Sample(px, iz + Cell);
                float a2 = Raw(c, px, iz), bb2 = Raw(c, px, iz + Cell);
                // Each sample shows the grid height and slope in degrees next to Raw's height and
                // slope.
                ln.Append($" {iz:F0}:{a:F0}/{Mathf.Atan2(bb - a, Cell) * Mathf.Rad2Deg:F0}(raw {a2:F0}/{Mathf.Atan2(bb2 - a2, Cell) * Mathf.Rad2Deg:F0})");
            }
            c.L.Report.Add(ln.ToString());

            for (int k = 6; k >= -6; k--)
            {
                float mx = px, rz = pz + k * 2.5f;
                // Repeats RawT2's warp so these massif heights match the ones RawT2 merged.
                float slideX = mx + 11 * c.N1.Sample(mx * 0.008f + 17, rz * 0.008f);
                float slideZ = rz + 9 * c.N1.Sample(mx * 0.008f - 41, rz * 0.008f + 5);
                var rowSb = new System.Text.StringBuilder($"  massifs z {rz,6:F1}: abyss {Profile(c, slideZ) - Mathf.Lerp(34, 18, Smooth(c.Zn.Ga1, c.Zn.End, slideZ)),6:F1}");
                foreach (var m in c.T2.Massifs)
                {
                    float mh = MassifHeight(c, m, slideX, slideZ, out float ss);
                    rowSb.Append($" {m.Name} {mh,6:F1}(st {ss:F2} -> {RidgeSteps(c, mh, slideX, slideZ, c.T2.StepSeed):F1})");
                }
                rowSb.Append($" | ground {c.G.Sample(mx, rz),6:F1}");
                c.L.Report.Add(rowSb.ToString());
            }
        }

        // A rib of ground from the pool's far ledge up to the route massif.
        static void PoolExit(Ctx c)
        {
            // Builds a rib from the pool's far ledge toward the first route spine point at least
            // 30 m past it, or the last spine point if none is that far.
            var t2 = c.T2;
            var pool = c.L.Pool;
            if (t2 == null || pool == null || t2.Massifs.Count == 0) return;
            var g = c.G;
            var m = t2.Massifs[0];
            var far = new Vector2(pool.Far.x, pool.Far.z);
            int at = 0;
            while (at < m.Spine.Count - 1 && m.Spine[at].y < pool.Far.z + 30) at++;
            var spine = m.Spine[at];
            var dir = spine - far;
            float span = dir.magnitude;
            // If the two ends are under 5 m apart, nothing is built.
            if (span < 5) return;
            dir /= span;
            float ledgeY = pool.Far.y;
            float over = g.Sample(spine.x, spine.y);
            // The slope is clamped to -0.2..0.8, so the rib may end below the massif. A ledge at
            // 10 and a massif at 40 over a 30 m span gives slope 0.8 and an end at 34.
            float slope = Mathf.Clamp((over - ledgeY) / span, -0.2f, 0.8f);
            int n = 0;
            for (float d = 0; d <= span; d += g.Cell * 0.5f)
            {
                var q = far + dir * d;
                float want = ledgeY + slope * d;
                for (float o = -4.5f; o <= 4.5f; o += g.Cell * 0.5f)
                {
                    var r = q + new Vector2(dir.y, -dir.x) * o;
                    int x = g.Ix(r.x), z = g.Jz(r.y);
                    if (!g.In(x, z) || c.Water[g.Idx(x, z)]) continue;
                    float ao = Math.Abs(o);
                    // A 2.6 m half-width core sits at the rib height and blends back to the ground
                    // by 4.5 m. Water cells are left alone.
                    float h = ao <= 2.6f ? want : Mathf.Lerp(want, g[x, z], Smooth(2.6f, 4.5f, ao));
                    // Only changes over 5 cm are written and counted.
                    if (Math.Abs(g[x, z] - h) > 0.05f) { g[x, z] = h; n++; }
                }
            }
            c.L.Report.Add($"terrain 2.0: crest cap from {t2.CapY0:F1} rising {t2.CapRate:F2} (ledge {ledgeY:F1})");
            c.L.Report.Add($"terrain 2.0: pool exit rib {span:F0} m from the ledge ({ledgeY:F1}) to the route massif ({over:F1}), slope {slope:F2}, {n} cells");
        }

        /// <summary>
        /// Far z edge of the grid, 15 m short of the length.
        /// </summary>
        public static float GZ1(float length) => length - 15;
        public static HeightGrid NewGrid(float length, float fill)
        {
            // For length 400: (385 - 22) / 1.25 = 290.4, which rounds to 290, giving 291 rows with
            // the last at z 384.5.
            int W = 297, H = (int)Math.Round((GZ1(length) - GZ0) / Cell) + 1;
            return new HeightGrid(GX0, GZ0, Cell, W, H, fill);
        }

        public static MountainLayout Generate(GenInput input, ulong seed)
        {
            MountainLayout fallback = null;
            var tried = new List<string>();
            int count = (Environment.GetEnvironmentVariable("SAKURA_DEBUG") ?? "").Contains("nofallback") ? 1 : 6;
            for (int attempt = 0; attempt < count; attempt++)
            {
                // Attempt 0 uses the given seed; later attempts mix in the attempt number.
                // "nofallback" in SAKURA_DEBUG allows only one attempt.
                ulong ts = attempt == 0 ? seed : Hash.Mix(seed, (ulong)attempt, 0xFA11BAC4UL);
                var attemptLayout = GenerateOnce(input, ts);
                if (attempt > 0)
                    attemptLayout.Report.Insert(0, $"fallback variant {attempt} (seed {ts:X16}) after seed {seed:X16} had no provable route; stuck at {string.Join(" ", tried)}");
                attemptLayout.Seed = ts;
                if (attemptLayout.RouteValid) return attemptLayout;
                tried.Add(attemptLayout.StuckAt.ToString());
                // Keeps the first attempt's layout, which is returned only if no attempt has a
                // valid route.
                if (fallback == null) fallback = attemptLayout;
            }
            return fallback;
        }

        static MountainLayout GenerateOnce(GenInput input, ulong seed)
        {
            // Each concern draws from its own named stream, so adding draws in one pass leaves the
            // values of the others unchanged.
            var c = new Ctx
            {
                In = input, Seed = seed, Rng = Rng.For(seed, "layout"),
                N1 = new Noise2(Hash.Mix(seed, "n1")),
                N2 = new Noise2(Hash.Mix(seed, "n2")),
                N3 = new Noise2(Hash.Mix(seed, "n3")),
                L = new MountainLayout { Seed = seed },
            };
            c.G = NewGrid(input.Length, 0);

            int W = c.G.W, H = c.G.H;
            c.L.Terrain = c.G;
            c.L.Petals = new HeightGrid(GX0, GZ0, Cell, W, H, 0);
            PickTheme(c.L, seed);
            c.KeepClear = new bool[W * H];
            c.Water = new bool[W * H];
            c.NoTerrace = new bool[W * H];
            c.L.StartPoint = Vector3.zero;
            c.L.EndPoint = input.EndLocal;

            Compose(c);
            ShapeColumns(c);
            Passage(c);
            FlankCliffs(c);
            // This snapshot is taken before MergeExternal. It is used at the end to mark which
            // cells kept their shaped height.
            var shaped = (float[])c.G.Y.Clone();

            MergeExternal(c);
            GrandStair(c);
            Rivers(c);
            // With "riverlift" set, Lift reports water cells raised more than 0.3 m above their
            // post-Rivers heights after each later stage, sampling up to 12 of them.
            bool liftDbg = (Environment.GetEnvironmentVariable("SAKURA_DEBUG") ?? "").Contains("riverlift");
            float[] afterRivers = liftDbg ? (float[])c.G.Y.Clone() : null;
            void Lift(string stage)
            {
                if (!liftDbg) return;
                int n = 0; var sample = new System.Text.StringBuilder();
                for (int i = 0; i < c.G.Y.Length; i++) if (c.Water[i] && c.G.Y[i] > afterRivers[i] + 0.3f)
                {
                    if (n < 12) sample.Append($" ({c.G.Xof(i % c.G.W):F0},{c.G.Zof(i / c.G.W):F0} +{c.G.Y[i] - afterRivers[i]:F1})");
                    n++;
                }
                c.L.Report.Add($"river lift after {stage}: {n} river cells raised >0.3 m:{sample}");
            }
            if (c.T2 != null) PoolExit(c);
            Lift("pool exit");
            CrestProfile(c);
            var templeResult = TemplePlan.Plan(c.L, input, Rng.For(seed, "temple"));
            RouteFinder.Solve(c.L, input, templeResult, Rng.For(seed, "route"), c.KeepClear);
            // A grotto is planned only for a valid route; when one exists it is cleaned and
            // dressed after decoration.
            if (c.L.RouteValid) c.L.Grotto = GrottoPlanner.Plan(c.L, input, c.KeepClear, c.Water);
            Lift("route");
            Decorator.Decorate(c.L, input, Rng.For(seed, "decor"), c.KeepClear, c.Water, c.N3);
            if (c.L.Grotto != null) { GrottoPlanner.Clean(c.L); GrottoPlanner.Dress(c.L); }
            Lift("decor");
            // Water levels are filled after every terrain edit, and the views come last.
            FillWater(c);
            Views(c);

            c.L.Terraced = new bool[shaped.Length];
            // A cell counts as terraced if it moved less than 5 cm since the snapshot and has a
            // riser width or column snap set.
            for (int i = 0; i < shaped.Length; i++)
                c.L.Terraced[i] = Math.Abs(shaped[i] - c.G.Y[i]) < 0.05f
                    && (c.L.TerraceRiser[i] > 0 || c.L.ColumnSnap[i] != Vector2.zero);
            return c.L;
        }

        static void PickTheme(MountainLayout L, ulong seed)
        {
            // Uses its own stream. The thresholds give spring 30, hanafubuki 22, lanterns 20,
            // misty 14 and bamboo 14 percent.
            var rng = Rng.For(seed, "theme");
            float t = rng.Value();
            L.Theme = t < 0.30f ? "spring" : t < 0.52f ? "hanafubuki" : t < 0.72f ? "lanterns" : t < 0.86f ? "misty" : "bamboo";
            L.Onsen = rng.Chance(0.25f);
            L.Hardness = rng.Range(0.1f, 0.95f);
            L.Report.Add($"theme: {L.Theme}{(L.Onsen ? " + hot springs" : "")}, hardness {L.Hardness:F2}");
        }

        static float Terrace(Ctx c, float y, float x, float z)
            => Terrace(c, y, x, z, out _, out _);

        static float Terrace(Ctx c, float y, float x, float z, out float yyOut, out float riserOut)
        {
            var levels = c.Levels;
            yyOut = float.NaN; riserOut = 0;
            // w shifts the lookup by up to about 7.3 m of noise, so terrace edges meander.
            float w = 5.5f * c.N1.Sample(x * 0.0045f + 50, z * 0.0045f) + 1.8f * c.N2.Sample(x * 0.021f - 9, z * 0.021f + 4);
            float yy = y + w;
            int i = Array.BinarySearch(levels, yy);
            // BinarySearch returns either the exact index or the complement of the next larger
            // one; ~i - 1 is then the level just below.
            if (i < 0) i = ~i - 1;
            // Below the first level, or at or above the last, the height is unchanged and yyOut
            // stays NaN.
            if (i < 0 || i >= levels.Length - 1) return y;
            yyOut = yy;
            float a = levels[i], b = levels[i + 1];
            float e = (yy - a) / (b - a);
            // inner is 0 below -56 and 1 above -40. Deep ground keeps wide, soft risers and takes
            // only a quarter of the terracing.
            float inner = Smooth(-56, -40, y);
            float t = Mathf.Lerp(0.55f, 0.09f, inner), tp = Mathf.Lerp(0.6f, 0.1f, inner);
            // The riser width is reported only where the terracing is nearly full.
            riserOut = inner > 0.95f ? t : 0;
            float blend = Smooth(1 - t, 1, e) * (1 - tp) + e * tp;
            float flat = a + blend * (b - a) - w;
            // Example: levels 0 and 5, y + w = 4.8 and inner 1 give e 0.96, t 0.09 and a blend of
            // about 0.62, so flat is 3.10 - w and is taken fully.
            return Mathf.Lerp(y, flat, Mathf.Lerp(0.25f, 1f, inner));
        }

        /// <summary>
        /// Samples Raw over the grid, then terraces each vertex and records TerraceYY and
        /// TerraceRiser per cell.
        /// </summary>
        static void Shape(Ctx c)
        {
            var g = c.G;
            var y = new float[g.W * g.H];
            for (int z = 0; z < g.H; z++)
                for (int x = 0; x < g.W; x++)
                    y[g.Idx(x, z)] = Raw(c, g.Xof(x), g.Zof(z));

            c.L.TerraceYY = new float[g.W * g.H];
            c.L.TerraceRiser = new float[g.W * g.H];
            c.L.TerraceLevels = c.Levels;
            for (int z = 0; z < g.H; z++)
                for (int x = 0; x < g.W; x++)
                {
                    float s = 0;
                    for (int sz = 0; sz < 1; sz++)
                        for (int sx = 0; sx < 1; sx++)
                        {
                            // With one sample per axis the offset is 0, so raw is the vertex's own
                            // Raw height and s holds one Terrace result.
                            float ox = (sx + 0.5f) / 1 - 0.5f, oz = (sz + 0.5f) / 1 - 0.5f;
                            int x0 = ox < 0 ? Math.Max(x - 1, 0) : x;
                            int z0 = oz < 0 ? Math.Max(z - 1, 0) : z;
                            int x1 = Math.Min(x0 + 1, g.W - 1), z1 = Math.Min(z0 + 1, g.H - 1);
                            float bx = ox < 0 ? 1 + ox : ox, bz = oz < 0 ? 1 + oz : oz;
                            float raw = Mathf.Lerp(
                                Mathf.Lerp(y[g.Idx(x0, z0)], y[g.Idx(x1, z0)], bx),
                                Mathf.Lerp(y[g.Idx(x0, z1)], y[g.Idx(x1, z1)], bx), bz);
                            float sxw = g.Xof(x) + ox * g.Cell, szw = g.Zof(z) + oz * g.Cell;
                            s += Terrace(c, raw, sxw, szw, out float yy, out float riser);
                            c.L.TerraceYY[g.Idx(x, z)] = yy;
                            c.L.TerraceRiser[g.Idx(x, z)] = riser;
                        }
                    g[x, z] = s / (1 * 1);
                }
        }

        // Lowers the ground inside a widening corridor from the start toward
        // the temple so it stays in view.
        static void LineOfSight(Ctx c)
        {
            // Lowers ground inside a corridor from (0, 2, 2) toward 14 m above the end point,
            // between z 60 and 60 m before the end.
            var g = c.G;
            var s = new Vector3(0, 2, 2);
            var e = c.In.EndLocal + new Vector3(0, 14, 0);
            int lowered = 0;
            for (int z = 0; z < g.H; z++)
            {
                float pz = g.Zof(z);
                if (pz < 60 || pz > e.z - 60) continue;
                float t = (pz - s.z) / (e.z - s.z);
                // The corridor floor lies 4 m under the sight line.
                float ey = Mathf.Lerp(s.y, e.y, t) - 4;
                // The half width is 10 m plus 0.08 per metre; at z 202 it is 26 m.
                float half = 10 + 0.08f * (pz - s.z);
                for (int x = 0; x < g.W; x++)
                {
                    float off = Math.Abs(g.Xof(x) - Mathf.Lerp(s.x, e.x, t));
                    if (off > half + 12) continue;
                    // Past the half width the cap rises 60 m over 12 m. Cells are only ever
                    // lowered.
                    float want = ey + Smooth(half, half + 12, off) * 60;
                    if (g[x, z] > want) { g[x, z] = want; lowered++; }
                }
            }
            c.L.Report.Add($"view corridor to the temple: {lowered} cells lowered");
        }

        // Keeps the generated terrain just under the external rock.
        static void MergeExternal(Ctx c)
        {
            // Caps the grid 1.2 m under the external rock before z 120 and 0.6 m under it after.
            var g = c.G;
            int n = 0;
            for (int z = 0; z < g.H; z++)
                for (int x = 0; x < g.W; x++)
                {
                    float ext = c.In.External(g.Xof(x), g.Zof(z));
                    if (float.IsNaN(ext)) continue;
                    float skirt = g.Zof(z) < 120 ? ext - 1.2f : ext - 0.6f;
                    // These exceptions keep shaped features above the rock: lifted forest ground
                    // more than 3 m above it near the start, the passage's first 16 m, and ground
                    // before a drop rim front.
                    if (c.L.ForestLifted && g.Zof(z) < 120 && g[x, z] > ext + 3) continue;
                    if (c.Passage != null && g.Zof(z) < c.Passage.Z0 + 16 && g[x, z] > ext - 0.25f) continue;
                    if (c.DropRims != null && c.DropRims.TryGetValue(Mathf.RoundToInt(g.Xof(x) * 4), out var rim)
                        && g.Zof(z) <= rim.x + 0.7f && g[x, z] > ext) continue;
                    if (g[x, z] > skirt) { g[x, z] = skirt; n++; }
                }
            c.L.Report.Add($"terrain kept under vanilla rock at {n} cells");
        }

        // A switchback stone stair from the shore's edge down to the forest
        // floor: 26 m flights at 30 degrees, each placed where the external
        // rock leaves room, and the ground raised to carry them.
        static void GrandStair(Ctx c)
        {
            // Finds where the shore ends along a random x. It walks from z 30 in 0.5 m steps while
            // the external rock stands at least 0.5 m above the grid and does not fall faster than
            // 0.55 per metre over the next 1.5 m.
            var g = c.G;
            float x = c.Rng.Range(-14f, 18f);
            float topZ = 30;
            float topY = c.In.External(x, 30);
            if (float.IsNaN(topY)) topY = 0;
            for (float z = 30; z < 110; z += 0.5f)
            {
                float y = c.In.External(x, z);
                float ahead = c.In.External(x, z + 1.5f);
                if (float.IsNaN(y) || y < g.Sample(x, z) + 0.5f) break;
                topZ = z;
                topY = y;
                if (float.IsNaN(ahead) || (y - ahead) / 1.5f > 0.55f) break;
            }
            var stair = new StairPlan { Width = 3, Style = "stone" };
            float slope = Mathf.Tan(30 * Mathf.Deg2Rad);
            // The forest floor height is read 40 m past the top.
            float floorY = g.Sample(x, topZ + 40);
            // A flight is clear when the external rock stays 0.6 m under the stair line (or the
            // floor). This is checked every 2 m along the flight and across three rows 2.5 m apart
            // in z.
            bool Clear(float zb, float xs, float ys, float dx)
            {
                for (float d = 0; d <= 26; d += 2)
                    for (float o = -2.5f; o <= 2.5f; o += 2.5f)
                    {
                        float ext = c.In.External(xs + dx * d, zb + o);
                        if (!float.IsNaN(ext) && ext > Mathf.Max(floorY, ys - d * slope) - 0.6f) return false;
                    }
                return true;
            }
            // The forest floor must lie at least 6 m below the top.
            if (floorY > topY - 6)
            {
                c.L.Report.Add("grand stair: skipped, forest is not below the shore");
                return;
            }
            float drop = 26 * slope;
            // Each 26 m flight at 30 degrees drops about 15 m. A top at 20 and a floor at -30 give
            // ceil(49 / 15.01) = 4 flights.
            int flights = Math.Max(1, Mathf.CeilToInt((topY - floorY - 1) / drop));
            float dir = c.Rng.Chance(0.5f) ? 1 : -1;
            // Flights start 13 m off x so that they straddle it.
            float x0 = x - dir * 26 * 0.5f;
            var at = new Vector3(x0, topY, topZ - 1);
            stair.Points.Add(at);
            var runs = new List<(float z, float x, float y, float dir)>();
            float lastZ = topZ - 6 + 2;
            for (int s = 0; s < flights; s++)
            {
                float z = lastZ + 6;
                while (z < topZ + 70 && !Clear(z, at.x, at.y, dir)) z++;
                stair.Points.Add(new Vector3(at.x, at.y, (at.z + z) * 0.5f));
                stair.Points.Add(new Vector3(at.x, at.y, z));
                float y0 = at.y;
                runs.Add((z, at.x, y0, dir));
                for (int v = 1; v <= 26; v++)
                    stair.Points.Add(new Vector3(at.x + dir * v, Mathf.Max(floorY, y0 - v * slope), z));
                at = stair.Points[stair.Points.Count - 1];
                lastZ = z;
                dir = -dir;
                // Stops early once a flight reaches the floor.
                if (at.y <= floorY + 0.5f) break;
            }
            float lastRunZ = runs[runs.Count - 1].z;
            for (int zi = g.Jz(topZ - 2); zi <= g.Jz(lastRunZ + 6 + 26); zi++)
                for (int xi = g.Ix(Math.Min(x0 - 26, x0) - 30); xi <= g.Ix(Math.Max(x0 + 26, x0) + 30); xi++)
                {
                    float rx = g.Xof(xi), rz = g.Zof(zi);
                    int run = 0;
                    for (int k = 0; k < runs.Count; k++)
                        if (rz >= runs[k].z - 3) run = k;
                    var r = runs[run];
                    // Before the first run, a 6 m wide strip around its x is raised to the
                    // landing.
                    if (run == 0 && rz < r.z - 2 && Math.Abs(rx - r.x) < 3)
                    {
                        float landing = r.y - 0.05f;
                        if (landing > g[xi, zi]) g[xi, zi] = landing;
                    }
                    else
                    {
                        float along = Mathf.Clamp((rx - r.x) * r.dir, 0, 26);
                        float tread = Mathf.Max(floorY, r.y - along * slope) - 0.05f;
                        float lo = Math.Min(r.x, r.x + r.dir * 26);
                        float hi = Math.Max(r.x, r.x + r.dir * 26);
                        float aside = Math.Max(0, Math.Max(lo - 2.5f - rx, rx - hi - 2.5f));
                        float beyond = Math.Max(0, rz - (lastRunZ + 3 + 1));
                        // Elsewhere the ground is raised to the tread, falling 1.05 m per metre
                        // beyond 2.5 m to the side or past the last run. Cells are only raised.
                        float h = tread - Math.Max(aside, beyond) * 1.05f;
                        if (h > g[xi, zi]) g[xi, zi] = h;
                    }
                }
            c.L.Stairs.Add(stair);
            c.L.Report.Add($"grand stair: x {x:F1}, from z {topZ:F1} (y {topY:F1}) down {stair.Points.Count} m");
        }

        /// <summary>
        /// Lowers the ground to bed within radius, blending back to the existing ground by radius +
        /// 3. Cells are only lowered.
        /// </summary>
        static void Carve(Ctx c, float x, float z, float radius, float bed)
        {
            var g = c.G;
            int r = Mathf.CeilToInt((radius + 3) / Cell);
            int cx = g.Ix(x), cz = g.Jz(z);
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    int gx = cx + dx, gz = cz + dz;
                    if (!g.In(gx, gz)) continue;
                    float d = new Vector2(g.Xof(gx) - x, g.Zof(gz) - z).magnitude;
                    if (d > radius + 3) continue;
                    float f = Smooth(radius, radius + 3, d);
                    float target = Mathf.Lerp(bed, g[gx, gz], f);
                    if (target < g[gx, gz]) g[gx, gz] = target;
                }
        }

        /// <summary>
        /// Carves a parabolic bowl depth below the water within half, rising 0.45 m per metre above
        /// the water out to half + 6. For half 4 and depth 1.5 this gives water - 1.5 at the
        /// centre, water - 1.125 at 2 m and water + 1.8 at 8 m. Cells are only lowered.
        /// </summary>
        static void CarveBowl(Ctx c, float x, float z, float half, float water, float depth)
        {
            var g = c.G;
            float radius = half + 6;
            int r = Mathf.CeilToInt(radius / Cell);
            int cx = g.Ix(x), cz = g.Jz(z);
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    int gx = cx + dx, gz = cz + dz;
                    if (!g.In(gx, gz)) continue;
                    float d = new Vector2(g.Xof(gx) - x, g.Zof(gz) - z).magnitude;
                    if (d > radius) continue;
                    float frac = d / half;
                    float target = frac < 1 ? water - depth * (1 - frac * frac) : water + (d - half) * 0.45f;
                    if (target < g[gx, gz]) g[gx, gz] = target;
                }
        }

        // Per cell, the level of the nearest water body that covers it.
        static void FillWater(Ctx c)
        {
            // Gives each cell the level of the nearest water body centre among those that reach
            // it, if the ground lies between 7 m below and 0.4 m above that level. All other cells
            // stay NaN.
            var g = c.G;
            var wy = new float[g.W * g.H];
            var zm = new float[g.W * g.H];
            for (int i = 0; i < wy.Length; i++) { wy[i] = float.NaN; zm[i] = float.MaxValue; }
            foreach (var w in c.WaterBodies)
            {
                float x = w.x, z = w.y, r = w.z, y = w.w;
                int rr = Mathf.CeilToInt(r / Cell) + 1;
                int cx = g.Ix(x), cz = g.Jz(z);
                for (int dz = -rr; dz <= rr; dz++)
                    for (int dx = -rr; dx <= rr; dx++)
                    {
                        int gx = cx + dx, gz = cz + dz;
                        if (!g.In(gx, gz)) continue;
                        float d = new Vector2(g.Xof(gx) - x, g.Zof(gz) - z).magnitude;
                        if (d > r) continue;
                        int i = g.Idx(gx, gz);
                        float terrain = g.Y[i];
                        if (terrain > y + 0.4f || terrain < y - 7) continue;
                        if (d < zm[i]) { zm[i] = d; wy[i] = y; }
                    }
            }
            c.L.WaterY = wy;
            // With "waterholes" set, counts dry interior cells with at least five wet neighbours
            // and samples up to 15 of them.
            if ((Environment.GetEnvironmentVariable("SAKURA_DEBUG") ?? "").Contains("waterholes"))
            {
                int holes = 0; var sample = new System.Text.StringBuilder();
                for (int z = 1; z < g.H - 1; z++)
                    for (int x = 1; x < g.W - 1; x++)
                    {
                        int i = g.Idx(x, z);
                        if (!float.IsNaN(wy[i])) continue;
                        int near = 0; float nw = 0;
                        for (int oz = -1; oz <= 1; oz++) for (int ox = -1; ox <= 1; ox++)
                        {
                            if (!float.IsNaN(wy[g.Idx(x + ox, z + oz)])) { near++; nw = wy[g.Idx(x + ox, z + oz)]; }
                        }
                        if (near < 5) continue;
                        holes++;
                        if (holes <= 15) sample.Append($" ({g.Xof(x):F0},{g.Zof(z):F0} ground {g.Y[i]:F1} water {nw:F1})");
                    }
                c.L.Report.Add($"water holes: {holes} dry cells inside water:{sample}");
            }
        }

        /// <summary>
        /// Flags cells within radius + 0.6 m as water. Flags are only set here, never cleared.
        /// </summary>
        static void MarkWater(Ctx c, float x, float z, float radius)
        {
            var g = c.G;
            int r = Mathf.CeilToInt(radius / Cell) + 1;
            int cx = g.Ix(x), cz = g.Jz(z);
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    int gx = cx + dx, gz = cz + dz;
                    if (!g.In(gx, gz)) continue;
                    if (new Vector2(g.Xof(gx) - x, g.Zof(gz) - z).magnitude <= radius + 0.6f)
                        c.Water[g.Idx(gx, gz)] = true;
                }
        }

        // Landmark camera shots: (name, camera, target).
        static void Views(Ctx c)
        {
            var L = c.L;
            var g = c.G;
            // at samples the ground at z clamped to the grid's far edge, then lifts it by up.
            Vector3 at(float x, float z, float up) => new Vector3(x, g.Sample(x, Mathf.Min(z, g.Z1)) + up, z);

            var zn = c.Zn;
            var end = L.EndPoint;
            float fc = (zn.F1 + zn.End) * 0.5f;
            L.Views.Add(("01_overview", new Vector3(-260f, end.y - 20f, zn.F1 - 60f), new Vector3(10f, end.y * 0.35f, fc)));
            L.Views.Add(("02_threshold_entry", at(4, 70, 6), at(15, 125, 4)));
            L.Views.Add(("03_tree_closeup", at(-20, 100, 3), at(-5, 112, 7)));
            L.Views.Add(("04_valley_bridge", at(-50, zn.F1 + 15, 22), at(RiverX(c, zn.F1 + 45), zn.F1 + 45, 2)));
            if (L.Pool != null) L.Views.Add(("04b_log_pool", L.Pool.Center + new Vector3(18, 9, -20), L.Pool.Center + new Vector3(0, 1, 4)));
            float mid = (zn.V1 + zn.G1) * 0.5f;
            L.Views.Add(("05_gorge", at(c.GorgeX + 40, zn.V1 - 10, 30), new Vector3(c.GorgeX, Profile(c, mid) - 20, mid)));
            float ga = (zn.G1 + zn.Ga1) * 0.5f;
            L.Views.Add(("06_gardens", new Vector3(110, Profile(c, ga) + 30, zn.G1 - 20), new Vector3(0, Profile(c, ga), ga)));
            L.Views.Add(("07_temple_far", at(0, 90, 4), end + new Vector3(0, 15, 0)));
            L.Views.Add(("08_temple_near", end + new Vector3(30, 8, -55), end + new Vector3(0, 8, 10)));
            L.Views.Add(("09_courtyard", end + new Vector3(-9, 3.2f, -14), end + new Vector3(0, 1.2f, 0)));
            L.Views.Add(("10_summit_view", end + new Vector3(0, 3, -20), new Vector3(10, -40, fc * 0.6f)));
            L.Views.Add(("11_from_start", new Vector3(0, 3, -8), end));
            if (c.Pillars2.Count > 0)
            {
                var p = c.Pillars2[0];
                // The rock face view uses the first pillar; with terrain 2.0 that is the first
                // needle.
                L.Views.Add(("16_rock_face", at(p.X + p.Radius + 14, p.Z - 12, 8), new Vector3(p.X, p.Top - 5, p.Z)));
            }
            L.Views.Add(("17_massif_silhouette", new Vector3(-150, Profile(c, mid) + 35, zn.F1 - 25), new Vector3(0, Profile(c, ga), ga)));
        }

        static float BodyHeight(Ctx c, Body b, float x, float z)
            => BodyHeight(c, b, x, z, out _, out _);

        // Also gives the signed distance to the body's footprint and its flat
        // surface (no bevel, no roughness) at that spot.
        static float BodyHeight(Ctx c, Body b, float x, float z, out float dOut, out float surface)
        {
            // Rotates the offset into the body's frame using Cos and Sin.
            float dx = x - b.C.x, dz = z - b.C.y;
            float lx = dx * b.Cos + dz * b.Sin;
            float lz = -dx * b.Sin + dz * b.Cos;
            float qx = Math.Abs(lx) - b.Half.x + b.Round;
            float qz = Math.Abs(lz) - b.Half.y + b.Round;
            float outx = Math.Max(qx, 0), outz = Math.Max(qz, 0);
            // Rounded-box signed distance, negative inside. For Half (10, 5) and Round 2 at local
            // (12, 0): qx is 4 and qz -3, so d = 4 - 2 = 2, which is 2 m past the long edge.
            float d = Mathf.Sqrt(outx * outx + outz * outz) + Math.Min(Math.Max(qx, qz), 0) - b.Round;
            // Wobble noise moves the edge in or out.
            if (b.Wobble > 0) d += b.Wobble * c.N2.Sample(x * 0.13f + b.NoiseSeed, z * 0.13f - b.NoiseSeed);

            float surface0 = b.Top + b.Tilt.x * dx + b.Tilt.y * dz;
            dOut = d;
            surface = surface0;
            if (d <= 0)
            {
                // The bevel lowers the top over the last 1.6 m inside the edge.
                float top = surface0 - b.Bevel * Smooth(-1.6f, 0, d);
                // A dome rises toward the interior, reaching full height at a depth equal to the
                // smaller half size.
                if (b.Dome != 0) top += b.Dome * Smooth(0, Math.Min(b.Half.x, b.Half.y), -d);
                if (b.Rough > 0) top += b.Rough * c.N3.Sample(x * 0.09f + b.NoiseSeed, z * 0.09f);
                return top;
            }
            float sheer = b.Sheer;
            if (b.SideSheer > 0)
            {
                float radial = Mathf.Sqrt(dx * dx + dz * dz);
                // Cosine between the point's bearing from the centre and FaceDir. The face side
                // uses Sheer from 0.65 upward, and the sides use SideSheer below 0.15.
                float frontal = radial > 0.001f ? (dx * b.FaceDir.x + dz * b.FaceDir.y) / radial : 0;
                sheer = Mathf.Lerp(b.SideSheer, b.Sheer, Smooth(0.15f, 0.65f, frontal));
            }
            // Outside the footprint, the body falls d * sheer from its bevelled top.
            return surface0 - b.Bevel - d * sheer;
        }

        // The passage from the forest to the pool: a glen, then cycles of
        // cleft, side ledge, climb and rest terrace, a beach at the pool's
        // mouth, flanking rock, a gorge river with falls, all written into the
        // grid.
        static void Passage(Ctx c)
        {
            var L = c.L;
            var pool = L.Pool;
            if (pool == null) return;
            var g = c.G;
            var rng = Rng.For(c.Seed, "passage");
            var zn = c.Zn;

            var P = c.Passage = new PassagePlan();
            float capHalf = pool.HalfLength;
            float mouthZ = pool.Center.z - capHalf - 3;
            // A lifted forest starts the passage at z 50. Otherwise it starts 40 m before F1, but
            // not before 70.
            float startZ = L.ForestLifted ? 50 : Mathf.Max(70, zn.F1 - 40);
            // With under 60 m to the pool mouth, the passage is dropped and c.Passage cleared, so
            // later passes treat it as absent.
            if (mouthZ - startZ < 60)
            {
                L.Report.Add("passage: section too short, skipped");
                c.Passage = null;
                return;
            }
            P.Z0 = startZ - 6;
            P.Z1 = mouthZ + 2;

            // Walkable x limits sit 4 m inside the walls and at most 95 m from centre.
            P.X0 = Mathf.Max(c.In.WallXMin + 4, -95);
            P.X1 = Mathf.Min(c.In.WallXMax - 4, 95);

            // bump is the ground near the start and bankY the ground at the pool mouth. The
            // passage climbs or descends by their difference.
            float bump = g.Sample(0, startZ + 4);
            float bankY = g.Sample(pool.Center.x, mouthZ);
            P.BankY = bankY;
            P.Side = rng.Sign();
            float side = P.Side;
            float glenX = rng.Range(-6f, 6f);
            var start = new Body
            {
                C = new Vector2(glenX, startZ + 15), Half = new Vector2(rng.Range(12f, 14f), 10.5f),
                Round = 5, Top = bump + 0.2f, Bevel = 0.2f, Wobble = 1.2f, NoiseSeed = rng.Range(0f, 50f),
                Rough = 0.25f, Sheer = 1.6f, Path = true, Name = "glen",
            };
            start.SetYaw(rng.Range(-0.15f, 0.15f));
            P.Bodies.Add(start);
            var at = new Vector3(glenX, bump + 0.2f, startZ + 15);
            // A ramp from before Z0 up into the glen.
            var mouthGate = Body.Segment(new Vector3(glenX * 0.4f, bump, P.Z0 - 8), new Vector3(glenX, bump + 0.2f, startZ + 10), 7, 1, "glen mouth");
            mouthGate.Bevel = 0.2f; mouthGate.Rough = 0.2f; mouthGate.Sheer = 1.4f; mouthGate.Wobble = 1.2f; mouthGate.NoiseSeed = rng.Range(0f, 50f);
            P.Bodies.Add(mouthGate);
            P.Places.Add((at, "glen"));
            L.PassagePlaces.Clear();
            L.PassagePlaces.Add((at, "glen", Vector2.up, start.Half, Vector2.zero));
            P.PathPts.Add(new Vector3(glenX * 0.5f, bump, startZ + 2));
            P.PathPts.Add(at);

            // The glen's two flanking shoulders.
            for (int s = -1; s <= 1; s += 2)
            {
                // Shoulders stand 25 to 29 m out and 16 to 24 m above the glen, steep on the side
                // facing it.
                var flank = new Body
                {
                    C = new Vector2(glenX + s * rng.Range(25f, 29f), startZ + 20 + rng.Range(-3f, 4f)),
                    Half = new Vector2(rng.Range(10f, 13f), rng.Range(13f, 17f)), Round = 4,
                    Top = bump + rng.Range(16f, 24f), Sheer = 6.5f, SideSheer = 2.2f,
                    FaceDir = new Vector2(-s, 0), Wobble = 2.2f, Dome = 3.5f, Rough = 1.2f,
                    NoiseSeed = rng.Range(0f, 50f), Name = "glen flank",
                };
                flank.SetYaw(rng.Range(-0.35f, 0.35f));
                P.Bodies.Add(flank);
            }

            // The descent: the height between the glen and the bank is split
            // into cycles.
            float descentZ = at.z + 10.5f;
            float endZ = mouthZ - 16;
            float need = bankY - (bump + 0.2f);
            float toDrop = endZ - descentZ;
            // One cycle per 28 m, kept between 1 and 5. The count is raised while a cycle would
            // have to change more than 27 m.
            int n = Mathf.Clamp(Mathf.RoundToInt(toDrop / 28), 1, 5);
            while (n < 5 && Math.Abs(need) / n > 27) n++;
            // run is each cycle's length in z.
            float run = toDrop / n;
            L.Report.Add($"passage: z {startZ:F0}..{mouthZ:F0}, gain {need:F1} m, {n} cycles of {run:F0} m, gorge on the {(side > 0 ? "right" : "left")}");

            // The gorge runs 40 to 48 m off centre, on the side set by side.
            float riverX = side * rng.Range(40f, 48f);

            at = new Vector3(glenX, bump + 0.2f, descentZ);
            for (int j = 0; j < n; j++)
            {
                // Cycles alternate sides, starting on the side away from the gorge.
                float gside = j % 2 == 0 ? -side : side;
                // fall is this cycle's share of the total change, measured from the current
                // height.
                float fall = bump + 0.2f + need * (j + 1f) / n - at.y;
                // Steps take 60 percent of the fall at 5.2 m per step, between 1 and 5 of them; a
                // fall under 1.5 m gets none. A fall of 30 gives 4 steps and 18 m of climb.
                int steps = Math.Abs(fall) > 1.5f ? Mathf.Clamp(Mathf.CeilToInt(Math.Abs(fall) * 0.6f / 5.2f), 1, 5) : 0;
                float height = steps > 0 ? Mathf.Sign(fall) * Mathf.Min(Math.Abs(fall) * 0.6f, steps * 5.6f) : 0;
                // horizon is the side ledge's slope, 6 percent of the fall, clamped to -1.2..1.6
                // m.
                float horizon = Mathf.Clamp(fall * 0.06f, -1.2f, 1.6f);
                // The cleft ramp takes the rest. In the 30 m example that is 30 - 18 - 1.6 = 10.4
                // m over a 26 m tread.
                float tray = fall - height - horizon;
                // Its length is set for a grade of 0.4, clamped to 8..26 m.
                float tread = Mathf.Clamp(Math.Abs(tray) / 0.4f, 8, 26);
                // If the ramp still exceeds a 0.42 grade, the excess moves to the climb and the
                // step count is redone at 5.6 m per step.
                if (Math.Abs(tray) > 0.42f * tread)
                {
                    float over = Math.Abs(tray) - 0.42f * tread;
                    tray -= Mathf.Sign(tray) * over; height += Mathf.Sign(fall) * over;
                    steps = Mathf.Clamp(Mathf.CeilToInt(Math.Abs(height) / 5.6f), 1, 6);
                }
                // The wall before the turn, 4 to 7 m, shrinks as runs get shorter and steps add
                // up.
                float wall = Mathf.Clamp(run - 18.5f - steps * 0.9f, 4, 7);
                float ledge = Mathf.Clamp(run - 11.5f - wall - steps * 0.9f, 3, tread * 0.95f);
                // Sideways reach makes the ramp's horizontal length roughly tread, given its z
                // advance. It is capped so the ramp stays within 40 m of centre.
                float reach = Mathf.Sqrt(Mathf.Max(0, tread * tread - ledge * ledge));
                if (Math.Abs(at.x + gside * reach) > 40) reach = Math.Max(0, 40 - Math.Abs(at.x));

                var turn = at + new Vector3(0, 0, wall);
                var exit = Body.Segment(at, turn, 2.6f, 1.2f, "terrace exit");
                exit.Bevel = 0.15f; exit.Rough = 0.1f; exit.Sheer = 1;
                P.Bodies.Add(exit);
                P.PathPts.Add(turn);

                // The cleft: a ramp with a rib or wall on either side.
                var cleft = turn + new Vector3(gside * reach, tray, Math.Max(2, ledge - 2.5f));
                var ramp = Body.Segment(turn, cleft, 2.4f, 1.5f, "cleft ramp");
                ramp.Sheer = 1.0f; ramp.Bevel = 0.15f; ramp.Rough = 0.15f;
                P.Bodies.Add(ramp);
                P.PathPts.Add(cleft);
                var cv = new Vector2(cleft.x - turn.x, cleft.z - turn.z).normalized;
                var binorm = new Vector2(cv.y, -cv.x);
                float cvLen = new Vector2(cleft.x - turn.x, cleft.z - turn.z).magnitude;
                for (int s = -1; s <= 1; s += 2)
                {
                    // The rib on the side the ramp turns toward is lower and narrower (a cleft
                    // rib); the other side gets a full wall.
                    bool tight = s * gside < 0;
                    float ribTop = Math.Max(turn.y, cleft.y) + (tight ? rng.Range(1.5f, 3.5f) : rng.Range(5f, 9f));
                    float ribHalf = tight ? rng.Range(2.5f, 3.5f) : rng.Range(4.5f, 7f);
                    // The clearance keeps the rib's sloping face off the 2.4 m ramp: half width,
                    // plus height over the 8.5 sheer, plus 0.3 m.
                    float clear = 2.4f + ribHalf + (ribTop - Math.Min(turn.y, cleft.y)) / 8.5f + 0.3f;
                    float far = rng.Range(1f, 4f);
                    var center = new Vector2((turn.x + cleft.x) * 0.5f, (turn.z + cleft.z) * 0.5f)
                        + binorm * (s * clear) + cv * ((far + 1.5f) * 0.5f);
                    var rib = new Body { C = center, Half = new Vector2(ribHalf, cvLen * 0.5f + (far - 1.5f) * 0.5f), Round = 2, Top = ribTop, Sheer = 8.5f, SideSheer = tight ? 2.4f : 3.2f, FaceDir = -binorm * s, Wobble = 1, Dome = 1.5f, Rough = 0.8f, NoiseSeed = rng.Range(0f, 50f), Name = tight ? "cleft rib" : "cleft wall" };
                    // Ribs share the ramp's rotation.
                    rib.Sin = ramp.Sin; rib.Cos = ramp.Cos;
                    P.Bodies.Add(rib);
                }
                P.Places.Add(((turn + cleft) * 0.5f, "cleft"));
                L.PassagePlaces.Add(((turn + cleft) * 0.5f, "cleft", cv, new Vector2(2.4f, cvLen * 0.5f), binorm));
                if (j < 2) P.WayViews.Add(($"31_cleft_{j}", turn + new Vector3(0, 1.7f, -1), cleft + new Vector3(0, 1.5f, 0)));

                // The side ledge out from the cleft's end.
                var restHalf = new Vector2(rng.Range(8f, 9.5f), rng.Range(5.5f, 6.5f));
                // On the gorge side the shelf stays 14 m short of the river; on the other side the
                // limit is 48.
                float bankX = gside == side ? Math.Abs(riverX) - 14 : 48;
                float span = 3.6f * Math.Max(0, steps - 1) + 1.5f + restHalf.x + 1;
                float room = Math.Max(bankX - span, 6);
                float shelfX = gside * Math.Min(rng.Range(26f, 34f), room);
                // The shelf always reaches at least 8 m out from the cleft.
                if ((shelfX - cleft.x) * gside < 8) shelfX = cleft.x + gside * 8;
                var shelf = new Vector3(shelfX, cleft.y + horizon, cleft.z + rng.Range(0.5f, 2f));
                var sideLedge = Body.Segment(cleft, shelf, 2.9f, 1.5f, "side ledge");
                sideLedge.Bevel = 0.25f; sideLedge.Wobble = 0.35f; sideLedge.Rough = 0.2f; sideLedge.NoiseSeed = rng.Range(0f, 50f);
                sideLedge.Sheer = 2.3f; P.Bodies.Add(sideLedge);
                P.PathPts.Add(shelf);
                P.Places.Add(((cleft + shelf) * 0.5f, "ledge"));
                var shelfRun = new Vector2(shelf.x - cleft.x, shelf.z - cleft.z);
                // The normal is flipped to point toward larger z.
                var sbn = new Vector2(-shelfRun.y, shelfRun.x).normalized; if (sbn.y < 0) sbn = -sbn;
                L.PassagePlaces.Add(((cleft + shelf) * 0.5f, "ledge", shelfRun.normalized, new Vector2(2.9f, shelfRun.magnitude * 0.5f), sbn));
                if (j < 2) P.WayViews.Add(($"32_ledge_{j}", cleft + new Vector3(0, 1.7f, 0) - (shelf - cleft).normalized * 1.5f, shelf + new Vector3(0, 1.2f, 0)));

                // The wall behind the ledge.
                var dir = shelfRun.normalized;
                var nrm = new Vector2(-dir.y, dir.x); if (nrm.y < 0) nrm = -nrm;
                float ridge = Math.Max(cleft.y, shelf.y) + rng.Range(8f, 13f);
                float width = rng.Range(4f, 6f);
                // The wall stands clear of the 2.9 m ledge by its width, the run of its face and
                // 0.4 m.
                float offset = 2.9f + width + (ridge - Math.Max(cleft.y, shelf.y)) / 8 + 0.4f;
                var wallC = new Vector2((cleft.x + shelf.x) * 0.5f, (cleft.z + shelf.z) * 0.5f) + nrm * offset;
                var ledgeWall = new Body { C = wallC, Half = new Vector2(width, shelfRun.magnitude * 0.5f - 1), Round = 2, Top = ridge, Sheer = 8, SideSheer = 2.6f, FaceDir = -nrm, Wobble = 1.4f, Dome = 3, Rough = 1, NoiseSeed = rng.Range(0f, 50f), Name = "ledge wall" };
                ledgeWall.Sin = -dir.x; ledgeWall.Cos = dir.y;
                // The wall is then shifted 2.5 m back along the ledge toward the cleft.
                ledgeWall.C -= dir * 2.5f;
                P.Bodies.Add(ledgeWall);

                // The climb: stepped ledges up from the shelf.
                var climbAt = shelf;
                float rise = steps > 0 ? height / steps : 0;
                var lo = new Vector2(shelf.x, shelf.z); var hi = lo;
                for (int k = 0; k < steps - 1; k++)
                {
                    float step = gside * rng.Range(3.3f, 3.8f);
                    // A step that would pass 47 m from centre turns back.
                    if (Math.Abs(climbAt.x + step) > 47) step = -step;
                    climbAt += new Vector3(step, rise, rng.Range(0.6f, 1.2f));
                    var climbStep = new Body { C = new Vector2(climbAt.x, climbAt.z), Half = new Vector2(rng.Range(1.9f, 2.3f), rng.Range(1.8f, 2.2f)), Round = 0.9f, Top = climbAt.y, Sheer = 9f, Bevel = 0.2f, Wobble = 0.3f, NoiseSeed = rng.Range(0f, 50f), Path = true, Name = "climb ledge" };
                    P.Bodies.Add(climbStep);
                    P.PathPts.Add(climbAt);
                    lo = Vector2.Min(lo, new Vector2(climbAt.x, climbAt.z));
                    hi = Vector2.Max(hi, new Vector2(climbAt.x, climbAt.z));
                }
                if (steps > 1)
                {
                    // A bench under the climb spans its footprint plus about 3.5 m on each side.
                    var bc = (lo + hi) * 0.5f; var bh = (hi - lo) * 0.5f + new Vector2(3.6f, 3.4f);
                    var bench = new Body { C = bc, Half = bh, Round = 1.6f, Top = shelf.y, Sheer = 3.5f, Bevel = 0.2f, Wobble = 0.5f, Rough = 0.15f, NoiseSeed = rng.Range(0f, 50f), Path = true, Name = "climb bench" };
                    P.Bodies.Add(bench);
                }
                if (steps > 0)
                {
                    P.Places.Add((shelf + new Vector3(0, height * 0.5f, 2), "climb"));
                    if (j < 2) P.WayViews.Add(($"33_climb_{j}", shelf - new Vector3(dir.x, 0, dir.y) * 5 + new Vector3(0, 1.7f, -1.5f), climbAt + new Vector3(0, rise + 1, 2)));
                }

                // The rest terrace at the top of the cycle.
                var restAt = new Vector3(climbAt.x + gside * 1.5f, at.y + tray + horizon + height, climbAt.z + (steps > 0 ? 2.3f : 1.5f) + restHalf.y + 0.4f);
                // Kept within 44 m of centre.
                restAt.x = Mathf.Clamp(restAt.x, -44, 44);
                var rest = new Body { C = new Vector2(restAt.x, restAt.z), Half = restHalf, Round = 3.5f, Top = restAt.y, Sheer = 7.5f, SideSheer = 2.4f, FaceDir = new Vector2(side, -0.6f).normalized, Bevel = 0.35f, Wobble = 1, Rough = 0.3f, NoiseSeed = rng.Range(0f, 50f), Path = true, Name = "rest terrace" };
                rest.SetYaw(rng.Range(-0.2f, 0.2f));
                P.Bodies.Add(rest);
                P.PathPts.Add(restAt);
                P.Places.Add((restAt, "rest"));
                L.PassagePlaces.Add((restAt, "rest", rest.FaceDir, restHalf, new Vector2(-rest.FaceDir.x, -rest.FaceDir.y)));
                if (j < 2)
                {
                    var outward = new Vector3(rest.FaceDir.x, 0, rest.FaceDir.y);
                    P.WayViews.Add(($"34_rest_{j}", restAt - outward * 7 + new Vector3(0, 1.7f, 0), restAt + new Vector3(0, 1, 0)));
                    var edge = restAt + outward * (Math.Min(rest.Half.x, rest.Half.y) - 1.5f);
                    P.WayViews.Add(($"35_view_{j}", edge + new Vector3(0, 1.7f, 0), edge + outward * 40 + new Vector3(0, -12, 0)));
                }

                // The next cycle starts 1.5 m inside the far edge of the rest terrace, 3 m back
                // across from its centre.
                at = new Vector3(restAt.x - gside * 3, restAt.y, restAt.z + restHalf.y - 1.5f);
            }

            // The beach at the pool's mouth.
            var beach = new Vector3(pool.Center.x + Mathf.Clamp(at.x - pool.Center.x, -pool.HalfWidth * 0.6f, pool.HalfWidth * 0.6f), bankY, mouthZ - 8);
            // The beach lies 8 m before the mouth at bank height, with its x held within 60
            // percent of the pool's half width.
            var beachLedge = Body.Segment(at, beach, 3.2f, 2, "beach ledge");
            beachLedge.Bevel = 0.2f; beachLedge.Rough = 0.15f;
            P.Bodies.Add(beachLedge);
            P.PathPts.Add(beach);

            // The path's height at z, along the path points while they advance.
            float PathY(float z)
            {
                // Linear interpolation on the first segment that advances in z and contains z.
                // Segments that go back in z are passed over, and a z past every segment takes the
                // last point's height.
                var pts = P.PathPts;
                if (z <= pts[0].z) return pts[0].y;
                float y = pts[pts.Count - 1].y;
                for (int i = 1; i < pts.Count; i++)
                {
                    if (pts[i].z >= pts[i - 1].z && z <= pts[i].z)
                    {
                        y = Mathf.Lerp(pts[i - 1].y, pts[i].y, Mathf.InverseLerp(pts[i - 1].z, pts[i].z, z));
                        break;
                    }
                }
                return y;
            }
            bool NearPath(Vector2 q, float rad)
            {
                // Near means within rad + 3 m of a path body's outer half size, within rad + 6 m
                // of the path line, or within rad + 7 m of the gorge x.
                foreach (var body in P.Bodies)
                {
                    if (!body.Path) continue;
                    if ((q - body.C).magnitude - Math.Max(body.Half.x, body.Half.y) < rad + 3) return true;
                }
                for (int i = 1; i < P.PathPts.Count; i++)
                {
                    var a = new Vector2(P.PathPts[i - 1].x, P.PathPts[i - 1].z);
                    var seg = new Vector2(P.PathPts[i].x, P.PathPts[i].z) - a;
                    float f = Mathf.Clamp01(Vector2.Dot(q - a, seg) / Mathf.Max(seg.sqrMagnitude, 0.0001f));
                    if ((q - (a + seg * f)).magnitude < rad + 6) return true;
                }
                return Math.Abs(q.x - riverX) < rad + 7;
            }
            (float d, Vector3 p) NearestPath(Vector2 q)
            {
                // Returns the distance to the path line and the 3D point on it, height included.
                float best = float.MaxValue;
                Vector3 bestP = P.PathPts[0];
                for (int i = 1; i < P.PathPts.Count; i++)
                {
                    var a = P.PathPts[i - 1]; var b = P.PathPts[i];
                    var a2 = new Vector2(a.x, a.z);
                    var seg = new Vector2(b.x, b.z) - a2;
                    float f = Mathf.Clamp01(Vector2.Dot(q - a2, seg) / Mathf.Max(seg.sqrMagnitude, 0.0001f));
                    float d = (q - (a2 + seg * f)).magnitude;
                    if (d < best) { best = d; bestP = Vector3.Lerp(a, b, f); }
                }
                return (best, bestP);
            }

            // Massifs on both flanks, kept off the path and the river.
            int massifs = 0;
            for (int s = -1; s <= 1; s += 2)
            {
                // Flank massifs are placed every 26 to 36 m on both sides, 66 to 84 m out.
                float z = startZ + rng.Range(0f, 12f);
                while (z < mouthZ + 6)
                {
                    float r = rng.Range(14f, 20f);
                    var q = new Vector2(s * rng.Range(66f, 84f), z);
                    // On the gorge side a massif is pushed past the river by its radius plus 9 m.
                    if (s == (int)side && Math.Abs(q.x - riverX) < r + 9) q.x = riverX + side * (r + 9);
                    if (!NearPath(q, r * 0.8f))
                    {
                        var massif = new Body
                        {
                            C = q, Half = new Vector2(r * rng.Range(0.8f, 1.1f), r * rng.Range(0.9f, 1.3f)), Round = r * 0.5f,
                            Top = PathY(z) + rng.Range(14f, 32f), Sheer = rng.Range(5f, 7f), SideSheer = rng.Range(1.6f, 2.4f),
                            FaceDir = new Vector2(-s, 0), Wobble = 3, Dome = rng.Range(4f, 9f), Rough = 1.8f, NoiseSeed = rng.Range(0f, 50f), Name = "flank massif",
                        };
                        massif.SetYaw(rng.Range(-0.5f, 0.5f));
                        P.Bodies.Add(massif);
                        massifs++;
                    }
                    z += rng.Range(26f, 36f);
                }
            }

            // Crags scattered beside the path, above or below it.
            int crags = 0;
            // Up to 120 draws for one crag per 22 m of passage. Crags are counted with the massifs
            // in the report.
            for (int tries = 0; tries < 120 && crags < Mathf.RoundToInt((mouthZ - startZ) / 22); tries++)
            {
                var q = new Vector2(rng.Range(-52f, 52f), rng.Range(startZ + 20, mouthZ - 6));
                float r = rng.Range(5f, 9f);
                if (NearPath(q, r)) continue;
                var near = NearestPath(q).p;
                // A crag more than 3 m before its nearest path point sits below the path; the
                // others rise above it.
                bool low = q.y < near.z - 3;
                float top = low ? near.y - rng.Range(5f, 11f) : near.y + rng.Range(4f, 12f);
                var crag = new Body
                {
                    C = q, Half = new Vector2(r * rng.Range(0.7f, 1.2f), r * rng.Range(0.7f, 1.2f)), Round = r * 0.45f,
                    Top = top, Sheer = rng.Range(4f, 7f), SideSheer = rng.Range(1.8f, 2.6f),
                    FaceDir = new Vector2(rng.Range(-1f, 1f), rng.Range(-1f, 1f)).normalized,
                    Wobble = 1.6f, Dome = rng.Range(1.5f, 3.5f), Rough = 1.2f, NoiseSeed = rng.Range(0f, 50f), Name = low ? "low crag" : "crag",
                };
                crag.SetYaw(rng.Range(0f, 3.14f));
                P.Bodies.Add(crag);
                crags++;
                massifs++;
            }

            // The gorge river from the pool's outlet down to the glen.
            float riverTop = mouthZ + 2, riverBottom = startZ + 14;
            // The gorge river leaves the pool on the gorge side and runs down to the glen through
            // five control points in decreasing z.
            float outX = pool.Center.x + side * pool.HalfWidth * 0.6f;
            P.River.Add(new Vector2(outX, riverTop));
            P.River.Add(new Vector2(Mathf.Lerp(outX, riverX, 0.7f), riverTop - 18));
            P.River.Add(new Vector2(riverX + rng.Range(-4f, 4f), Mathf.Lerp(riverTop, riverBottom, 0.45f)));
            P.River.Add(new Vector2(riverX * 0.8f, Mathf.Lerp(riverTop, riverBottom, 0.78f)));
            P.River.Add(new Vector2(glenX + side * 17, riverBottom));
            P.RiverZ0 = riverBottom;
            P.RiverZ1 = riverTop;

            // The river bed, falling in a few steps.
            float mouthY = bankY - 0.9f, floorY = bump - 0.6f;
            // One fall per 18 m of bed height, between 1 and 4; a 50 m drop gives 3.
            int falls = Mathf.Clamp(Mathf.RoundToInt((mouthY - floorY) / 18f), 1, 4);
            P.Bed.Add((riverTop, mouthY));
            for (int i = 1; i <= falls; i++)
            {
                float fz = Mathf.Lerp(riverTop, riverBottom, (i - 0.5f + rng.Range(-0.12f, 0.12f)) / falls);
                // Each fall is two bed points 1.5 m apart: above the fall the bed sits 0.6 m under
                // the straight grade, below it at the next level.
                float above = Mathf.Lerp(mouthY, floorY, (i - 1f) / falls) - 0.6f;
                float below = Mathf.Lerp(mouthY, floorY, (float)i / falls);
                P.Bed.Add((fz + 0.75f, above));
                P.Bed.Add((fz - 0.75f, below));
            }
            P.Bed.Add((riverBottom - 4, floorY));

            int cells = 0;
            L.PassageWay = new bool[g.W * g.H];
            for (int z = g.Jz(P.Z0 - 10); z <= g.Jz(P.Z1 + 12); z++)
                for (int x = g.Ix(P.X0 - 32); x <= g.Ix(P.X1 + 32); x++)
                {
                    float rx = g.Xof(x), rz = g.Zof(z);
                    float drift = 9 * c.N1.Sample(rx * 0.03f + 7, rz * 0.03f - 3);
                    // The write ramps in over 1.2 m past the drop rim front where one is cached,
                    // and otherwise over the 10 m before Z0.
                    float rimGate = c.DropRims != null && c.DropRims.TryGetValue(Mathf.RoundToInt(rx * 4), out var rim) ? Smooth(rim.x, rim.x + 1.2f, rz) : Smooth(P.Z0 - 10, P.Z0, rz);
                    // free fades out 22 m beyond the x limits (with drifting edges) and 8 m past
                    // Z1.
                    float free = Smooth(P.X0 - 22, P.X0 + 2, rx + drift) * (1 - Smooth(P.X1 - 2, P.X1 + 22, rx + drift)) * rimGate * (1 - Smooth(P.Z1, P.Z1 + 8, rz + drift * 0.5f));
                    if (free <= 0) continue;
                    var cz = Mathf.Clamp(rz, P.RiverZ0, P.RiverZ1);
                    // The base pocket follows the river bed, rising 0.18 m per metre away from the
                    // channel, but never above 6 m under the path; noise is added on top.
                    float pocket = Math.Min(BedAt(P, cz) - 1 + Math.Abs(rx - PassageRiverX(P, cz)) * 0.18f, PathY(rz) - 6) + 1.5f * c.N2.Sample(rx * 0.05f, rz * 0.05f);
                    float top = float.MinValue, open = float.MinValue, lip = float.MinValue;
                    foreach (var b in P.Bodies)
                    {
                        float h = BodyHeight(c, b, rx, rz, out float d, out float surface);
                        // Any body raises the pocket to its own height.
                        if (h > pocket) pocket = h;
                        if (b.Path)
                        {
                            if (h > open) open = h;
                            // Within 1 m of a path body's footprint, its flat surface plus 0.25 m
                            // caps the ground.
                            if (d <= 1 && surface + 0.25f > top) top = surface + 0.25f;
                            if (d > 0 && d <= 1.8f)
                            {
                                // Just outside the footprint a lip starts 0.15 m under the surface
                                // and falls 1.5 m per metre after 1 m.
                                float lv = surface - 0.15f - Math.Max(0, d - 1) * 1.5f;
                                if (lv > lip) lip = lv;
                            }
                        }
                    }
                    // Rock never rises over a walkway, and the lip then holds the walkway's edge
                    // up.
                    float h2 = top > float.MinValue ? Math.Min(pocket, top) : pocket;
                    if (top > float.MinValue) L.PassageWay[g.Idx(x, z)] = true;
                    if (lip > float.MinValue) h2 = Math.Max(h2, Math.Min(lip, top > float.MinValue ? top : lip));
                    h2 = GorgeCut(c, P, rx, rz, h2);
                    // Blends by free so the passage merges into the surrounding grid.
                    g[x, z] = Mathf.Lerp(g[x, z], h2, free);
                    cells++;
                }

            L.PassageZ0 = startZ; L.PassageZ1 = mouthZ;
            L.Waypoints.Clear();
            foreach (var (place, name) in P.Places)
            {
                // Only the glen and rest places become waypoints.
                if (name == "glen" || name == "rest") L.Waypoints.Add(place);
            }
            L.Report.Add($"passage way: {string.Join(" ", P.PathPts.ConvertAll(q => $"({q.x:F0},{q.y:F1},{q.z:F0})"))}");
            L.Report.Add($"passage: {P.Bodies.Count} rock bodies ({massifs} massifs), {P.Places.Count} places, {falls} falls in the gorge, {cells} cells");
            PassageViews(c, P);
        }

        static float BedAt(PassagePlan P, float z)
        {
            var a = P.Bed;
            if (z >= a[0].Item1) return a[0].Item2;
            for (int i = 1; i < a.Count; i++)
                if (z >= a[i].Item1) return Mathf.Lerp(a[i].Item2, a[i - 1].Item2, Mathf.InverseLerp(a[i].Item1, a[i - 1].Item1, z));
            return a[a.Count - 1].Item2;
        }

        static float PassageRiverX(PassagePlan P, float z)
        {
            var a = P.River;
            if (z >= a[0].y) return a[0].x;
            for (int i = 1; i < a.Count; i++)
                if (z >= a[i].y) { float f = Mathf.InverseLerp(a[i - 1].y, a[i].y, z); f = f * f * (3 - 2 * f); return Mathf.Lerp(a[i - 1].x, a[i].x, f); }
            return a[a.Count - 1].x;
        }

        // Keep the gorge as a narrow floor flanked by steep banks.
        static float GorgeCut(Ctx c, PassagePlan P, float x, float z, float h)
        {
            // Acts from 6 m below RiverZ0 to 1 m past RiverZ1, and only within 12 m of the
            // channel.
            if (z > P.RiverZ1 + 1 || z < P.RiverZ0 - 6) return h;
            float rx = PassageRiverX(P, z);
            float n = 0.8f * c.N1.Sample(x * 0.2f, z * 0.2f);
            float d = Math.Abs(x - rx) + n;
            if (d > 12) return h;
            float bed = BedAt(P, z);
            if (d < 3.6f) return bed;
            // Banks rise 1.6 m per metre from 3.6 m out, plus 3 m more per metre past 7 m; at 8 m
            // that is bed + 10.04.
            float target = bed + (d - 3.6f) * 1.6f + Math.Max(0, d - 7) * 3;
            // The cut only lowers h.
            float cut = Math.Min(h, target);
            // Within 9 m the ground stays at least 0.7 m above the bed, which leaves a 0.7 m lip
            // at the floor's edge.
            if (d < 9) cut = Math.Max(cut, bed + 0.7f);
            return cut;
        }

        static void PassageViews(Ctx c, PassagePlan P)
        {
            // The overview looks from 120 m on the side away from the gorge; the side view looks
            // from 75 m on the gorge side.
            var L = c.L;
            var g = c.G;
            Vector3 at(float x, float z, float up) => new Vector3(x, g.Sample(x, z) + up, z);
            foreach (var v in P.WayViews) L.Views.Add(v);
            var glen = P.Places[0].Item1;
            L.Views.Add(("30_entry_glen", glen + new Vector3(0, 1.7f, -13), glen + new Vector3(0, 2.5f, 12)));
            float mid = (P.Z0 + P.Z1) * 0.5f;
            L.Views.Add(("36_passage_overview", new Vector3(-P.Side * 120, g.Sample(0, mid) + 70, mid - 70), at(0, mid, 0)));
            var side = new Vector3(P.Side * 75, 0, mid - 25);
            side.y = Math.Max(g.Sample(side.x, side.z), g.Sample(0, mid)) + 30;
            L.Views.Add(("37_passage_side", side, at(-P.Side * 10, mid, 0)));
            L.Views.Add(("38_gorge", at(PassageRiverX(P, P.RiverZ0 + 20) - P.Side * 6, P.RiverZ0 + 12, 3),
                at(PassageRiverX(P, P.RiverZ0 + 45), P.RiverZ0 + 45, 4)));
        }

        sealed class ColumnField
        {
            /// <summary>
            /// Column size in metres; cells are indexed by floor(coordinate / Size).
            /// </summary>
            public float Size;
            public ulong Seed;
            public float Follow = 0.9f;
            public float MaxGradient = 6f;
            /// <summary>
            /// Caches every cell's (seed point, height, gradient) for the field's lifetime, filled
            /// lazily by ColumnCell.
            /// </summary>
            public readonly Dictionary<long, (Vector2, float, Vector2)> Cells = new Dictionary<long, (Vector2, float, Vector2)>();
        }

        sealed class Zones
        {
            /// <summary>
            /// Start z of the forest zone, fixed at 155 by Z.
            /// </summary>
            public float F1;
            public float V1;
            public float G1;
            public float Ga1;
            public float End;
            /// <summary>
            /// Height of the rock foot found by RockFoot, which is also the profile's approach key.
            /// </summary>
            public float ApproachY;
            /// <summary>
            /// Lower bound for mound z in Compose.
            /// </summary>
            public float F0 = 60f;
            public float FloorY = -55f;
        }

        sealed class Massif
        {
            /// <summary>
            /// Metres of fall per metre outside the half width, varied 0.8 to 1.2 times by noise.
            /// </summary>
            public float Flank;
            public float Seed;
            public string Name;
            /// <summary>
            /// Spine, Half and Crest run in parallel, one entry per spine point; MassifHeight
            /// interpolates all three by segment.
            /// </summary>
            public readonly List<Vector2> Spine = new List<Vector2>();
            public readonly List<float> Half = new List<float>();
            public readonly List<float> Crest = new List<float>();
            /// <summary>
            /// Scales the roughness; the outer walls use 2.2.
            /// </summary>
            public float Rugged = 1f;
            /// <summary>
            /// Each notch is (z, depth).
            /// </summary>
            public readonly List<Vector2> Notches = new List<Vector2>();
        }

        sealed class Cut
        {
            /// <summary>
            /// Half width of the flat floor around the line.
            /// </summary>
            public float Half;
            /// <summary>
            /// Bank rise per metre beyond the floor.
            /// </summary>
            public float Wall;
            /// <summary>
            /// Marks the chasm whose height RawT2 tracks for LastCut.
            /// </summary>
            public bool River;
            /// <summary>
            /// Line and Floor run in parallel, one floor height per line point.
            /// </summary>
            public readonly List<Vector2> Line = new List<Vector2>();
            public readonly List<float> Floor = new List<float>();
        }

        sealed class T2
        {
            /// <summary>
            /// z where the massif zone starts; RawT2 fades in over the 18 m before it.
            /// </summary>
            public float Z0;
            public float CapY0;
            /// <summary>
            /// Noise phase shared by the ridge steps, terrace steps and cliff bands.
            /// </summary>
            public float StepSeed;
            public float CapRate = 0.85f;
            public readonly List<Massif> Massifs = new List<Massif>();
            public readonly List<Cut> Cuts = new List<Cut>();
            public readonly List<Pillar> Needles = new List<Pillar>();
        }

        /// <summary>
        /// Per-attempt state shared by every pass. LastSteps and LastCut carry RawT2's side results
        /// back to ShapeColumns.
        /// </summary>
        sealed class Ctx
        {
            public GenInput In;
            public ulong Seed;
            public Rng Rng;
            public Noise2 N1;
            public Noise2 N2;
            public Noise2 N3;
            public MountainLayout L;
            public HeightGrid G;
            public float[] Levels;
            public float[] ProfZ;
            public float[] ProfY;
            public float RiverPhase;
            public float RiverPhase2;
            public float RiverX0;
            public float GorgeX;
            public T2 T2;
            public Zones Zn;
            /// <summary>
            /// Built lazily by EdgeSaddles; each entry is (z, depth).
            /// </summary>
            public List<Vector2> EdgeSaddles;
            /// <summary>
            /// Built lazily by DropRim, keyed by x in quarter metres; each entry is (front z,
            /// floor).
            /// </summary>
            public Dictionary<int, Vector2> DropRims;
            public float LastSteps;
            public float LastCut;
            public bool[] NoTerrace;
            public bool[] KeepClear;
            public bool[] Water;
            public PassagePlan Passage;
            /// <summary>
            /// Pillars Raw merges by maximum: the pillar field or, on the terrain 2.0 path, the
            /// needles.
            /// </summary>
            public List<Pillar> Pillars2 = new List<Pillar>();
            public List<Vector4> Mounds = new List<Vector4>();
            public List<Vector4> WaterBodies = new List<Vector4>();
        }

        // A rounded, rotated box of rock with a sloped top and sheer sides.
        sealed class Body
        {
            /// <summary>
            /// Centre in the x-z plane; Half holds the half sizes in the body's own frame.
            /// </summary>
            public Vector2 C;
            public Vector2 Half;
            /// <summary>
            /// Sin and Cos rotate world offsets into the body's frame; the defaults give no
            /// rotation.
            /// </summary>
            public float Sin;
            public float Cos = 1f;
            public float Top;
            /// <summary>
            /// Corner radius of the rounded box.
            /// </summary>
            public float Round = 1f;
            /// <summary>
            /// Metres of fall per metre outside the footprint.
            /// </summary>
            public float Sheer = 7f;
            public float Bevel = 0.4f;
            public float Wobble;
            public float Dome;
            public float Rough;
            public float NoiseSeed;
            /// <summary>
            /// Slope of the top per metre of offset from C.
            /// </summary>
            public Vector2 Tilt;
            /// <summary>
            /// Direction that gets the full Sheer when SideSheer is set.
            /// </summary>
            public Vector2 FaceDir;
            public float SideSheer;
            /// <summary>
            /// Marks walkable bodies, which cap the ground and get lips in Passage.
            /// </summary>
            public bool Path;
            public string Name;

            public void SetYaw(float yaw)
            {
                // Sets the rotation from a yaw angle in radians.
                Cos = Mathf.Cos(yaw);
                Sin = Mathf.Sin(yaw);
            }

            // A walkable strip from a to b, tilted to meet both ends' heights.
            public static Body Segment(Vector3 a, Vector3 b, float halfWidth, float extend, string name)
            {
                // Local z runs from a to b, and Half.y adds extend at both ends. Tilt makes the
                // top pass through a.y and b.y, since half the length times the grade is half the
                // rise. The length is floored at 0.5 m to avoid dividing by zero.
                var d = new Vector2(b.x - a.x, b.z - a.z);
                float len = Mathf.Max(0.5f, d.magnitude);
                var dir = d / len;
                return new Body
                {
                    C = new Vector2((a.x + b.x) * 0.5f, (a.z + b.z) * 0.5f),
                    Half = new Vector2(halfWidth, len * 0.5f + extend),
                    Top = (a.y + b.y) * 0.5f,
                    Tilt = dir * ((b.y - a.y) / len),
                    Round = Mathf.Min(halfWidth, 1.2f),
                    Path = true,
                    Name = name,
                    Sin = -dir.x,
                    Cos = dir.y,
                };
            }
        }

        sealed class PassagePlan
        {
            /// <summary>
            /// z range of the passage write.
            /// </summary>
            public float Z0;
            public float Z1;
            /// <summary>
            /// The gorge side, -1 or 1.
            /// </summary>
            public float Side;
            /// <summary>
            /// z range where RiverX follows the passage channel.
            /// </summary>
            public float RiverZ0;
            public float RiverZ1;
            /// <summary>
            /// Ground height at the pool mouth; ShapePool uses it as the bank.
            /// </summary>
            public float BankY;
            /// <summary>
            /// Walkable x limits, replaced in Passage.
            /// </summary>
            public float X0 = -95f;
            public float X1 = 95f;
            public readonly List<Body> Bodies = new List<Body>();
            public readonly List<Vector3> PathPts = new List<Vector3>();
            public readonly List<(Vector3, string)> Places = new List<(Vector3, string)>();
            /// <summary>
            /// River and Bed are ordered by decreasing z, as PassageRiverX and BedAt expect.
            /// </summary>
            public readonly List<Vector2> River = new List<Vector2>();
            public readonly List<(float, float)> Bed = new List<(float, float)>();
            public readonly List<(string, Vector3, Vector3)> WayViews = new List<(string, Vector3, Vector3)>();
        }
    }
}
