using System;
using System.Collections;
using System.Collections.Generic;
using Peak;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Coroutine builder: yields between phases so a caller can spread the work over frames.
    /// </summary>
    public static class SanctuaryBuilder
    {
        /// <summary>The summit temple's root, a child of the camp root.</summary>
        public static GameObject TempleRoot;

        /// <summary>
        /// Runs every phase in one call by draining the coroutine, so the whole build happens
        /// within the current frame.
        /// </summary>
        public static void Build(SanctuaryState s, SlotEnvironment env)
        {
            var e = BuildSteps(s, env);
            while (e.MoveNext()) { }
        }

        /// <summary>
        /// Invisible colliders the whole way down both sides of the mountain, just outside the
        /// environment's x extent, plus the summit maze's invisible walls.
        /// </summary>
        static void Bounds(MountainLayout L, SlotEnvironment env, Transform root, List<string> rep)
        {
            // The edge-fix switch skips the side barriers and the maze walls together.
            if (MountainGenerator.NoEdgeFix) return;
            var b = new GameObject("SakuraBounds") { layer = 0 };
            b.transform.SetParent(root, false);
            // The walls span z from 20 to just past the grid column that holds the end point, two
            // units beyond it.
            float zLo = 20, zHi = MountainGenerator.GZ1(L.EndPoint.z) + 2f;
            float set = 17f;
            // One wall per side, 17 units outside the environment's x extent, for example XMin -40
            // gives a wall at -57.
            foreach (float x in new[] { env.XMin - set, env.XMax + set })
            {
                var c = b.AddComponent<BoxCollider>();
                // Centred halfway up the end point's height and raised by 120, the 600 extra
                // height reaches well below the start and above the summit.
                c.center = new Vector3(x, L.EndPoint.y * 0.5f + 120f, (zLo + zHi) * 0.5f);
                c.size = new Vector3(2f, L.EndPoint.y + 600f, zHi - zLo);
            }
            rep.Add($"bounds: invisible barriers on the frame walls' crests at x {env.XMin - set:F0} and {env.XMax + set:F0}");

            // The maze is closed too; its walls ride the temple root when there is one.
            if (L.Barriers.Count > 0)
            {
                var g = new GameObject("SakuraMazeBounds") { layer = 0 };
                // Parenting to the temple root keeps the maze walls in place when the summit
                // pieces are moved as one.
                g.transform.SetParent(TempleRoot != null ? TempleRoot.transform : root, false);
                foreach ((Vector3 c, Vector3 s) in L.Barriers)
                {
                    var col = g.AddComponent<BoxCollider>();
                    col.center = c;
                    col.size = s;
                }
                rep.Add($"bounds: {L.Barriers.Count} invisible walls round the summit maze");
            }
        }

        /// <summary>
        /// Floating logs on the start's pool, where the river ends in a basin that is wide
        /// and long enough and has no rock or roof close above the water.
        /// </summary>
        static void OpenerLogs(SanctuaryState s, MaterialLibrary mats, int layer, List<string> rep)
        {
            var wp = s.Layout.Water; var g = s.Layout.Terrain; var wy = s.Layout.WaterY;
            if (wp.River.Count < 6 || wy == null) return;
            var end = wp.River[wp.River.Count - 1];
            // A river ending beyond z 110 has no back pool at the start, so no logs are placed.
            if (end.z > 110f) return;                       // mainland start, no back pool

            // The narrowest basin that fits a log is 5.6 m in whole cells, for example 3 cells
            // when a cell is 2 m.
            int d = Mathf.CeilToInt(5.6f / g.Cell);
            // The basin's widest row near the river's end.
            int ci = g.Ix(end.x), bestJ = -1, bestW = 0;
            // Only rows from 10 m before the river's end to 4 m past it are searched.
            for (int j = g.Jz(end.z - 10); j <= g.Jz(end.z + 4); j++)
            {
                (int a0, int b0) = Basin(j, ci);
                if (b0 - a0 + 1 > bestW) { bestW = b0 - a0 + 1; bestJ = j; }
            }
            // A bestJ of -1 means no row around the end column lay inside the pond.
            if (bestJ < 0 || bestW < d)
            {
                rep.Add($"opener logs: none (the start's pool is only {bestW * g.Cell:F1} m wide)");
                return;
            }

            // Grow row by row from the widest row while the overlap stays wide enough.
            (int i0, int i1) = Basin(bestJ, ci);
            (int j0, int j1) = (bestJ, bestJ);
            // Growth stops at a 16 m run of rows so the pool stays near the river's end.
            int cap = Mathf.RoundToInt(16f / g.Cell);
            for (bool grew = true; grew && j1 - j0 < cap;)
            {
                grew = false;
                foreach (int j in new[] { j1 + 1, j0 - 1 })
                {
                    (int na0, int nb0) = Basin(j, (i0 + i1) / 2);
                    int lo = Mathf.Max(na0, i0), hi = Mathf.Min(nb0, i1);
                    if (hi - lo + 1 >= d && j1 - j0 < cap) { i0 = lo; i1 = hi; if (j > j1) j1 = j; else j0 = j; grew = true; }
                }
            }
            // The 0.7 m inset on each side and the 1.5 m trim at the low end keep logs off the
            // banks.
            float xa = g.Xof(i0) + 0.7f, xb = g.Xof(i1) - 0.7f;
            float zLo = g.Zof(j0) + 1.5f, zHi = g.Zof(j1);
            // The colliders built earlier are only seen by the raycasts after this sync.
            Physics.SyncTransforms();
            float cx = (xa + xb) * 0.5f, half = 2.4f;
            // The longest run along z with nothing solid close above the water.
            float bestLo = 0f, bestHi = -1f, runStart = float.NaN;
            for (float u = zLo; u <= zHi + 0.01f; u += 0.5f)
            {
                bool open = ClearAbove(u);
                if (open && float.IsNaN(runStart)) runStart = u;
                // A run closes on the first blocked step or on the last step, so a run that
                // reaches zHi is also counted.
                if (!float.IsNaN(runStart) && (!open || u + 0.5f > zHi + 0.01f))
                {
                    // A run closed by a blocked step ends one 0.5 m step before that step.
                    float runEnd = open ? u : u - 0.5f;
                    if (runEnd - runStart > bestHi - bestLo) { bestLo = runStart; bestHi = runEnd; }
                    runStart = float.NaN;
                }
            }
            // If no step was open, bestHi stays at -1, the length comes out negative and no logs
            // are placed.
            zLo = bestLo + 0.6f;
            zHi = bestHi - 0.3f;
            // Logs need at least 6 m of clear water along z.
            if (zHi - zLo < 6f)
            {
                rep.Add($"opener logs: none (the start's pool is only {zHi - zLo:F1} m long)");
                return;
            }
            var mid = new Vector3((xa + xb) / 2, end.y, (zLo + zHi) / 2);
            float hw = (xb - xa) / 2;
            var poolL = new LogPool
            {
                Center = mid, Water = end.y,
                HalfWidth = hw, HalfLength = (zHi - zLo) / 2,
                // Two lanes when the pool is wide.
                Lanes = hw * 2 >= 9.6f ? 2 : 1,
                Speed = 0.5f,
                ShortLogs = true,
            };
            poolL.Near = mid + new Vector3(0, 0, -poolL.HalfLength - 1f);
            poolL.Far = mid + new Vector3(0, 0, poolL.HalfLength + 1f);
            // The anchor sits 1.6 m above the higher of the end point and the point three before
            // it, and just past the pool's far end.
            var anchor = new Vector3(mid.x, Mathf.Max(wp.River[Mathf.Max(0, wp.River.Count - 4)].y, end.y) + 1.6f, mid.z + poolL.HalfLength + 1.2f);
            LogRiver.Build(s, poolL, anchor, mats, layer, rep).name = "LogRiver_opener";
            rep.Add($"opener logs: {poolL.Lanes} lane(s) on {hw * 2:F1} x {zHi - zLo:F1} m of the start's pool at {mid}");

            // A cell belongs to the pond when its water agrees with the river's end and with the
            // rows two cells either side, and the ground lies below the surface.
            bool InBasin(int i, int j)
            {
                if (!g.In(i, j)) return false;
                float w = wy[g.Idx(i, j)];
                // NaN water means no water at the cell, and the ground must lie at least 0.2 below
                // the surface.
                if (float.IsNaN(w) || Mathf.Abs(w - end.y) > 0.35f || g[i, j] > w - 0.2f) return false;
                // Checks only the rows two cells before and after, which steps dj over -2 and +2
                // and skips the row itself.
                for (int dj = -2; dj <= 2; dj += 4)
                {
                    if (!g.In(i, j + dj)) return false;
                    float w2 = wy[g.Idx(i, j + dj)];
                    if (float.IsNaN(w2) || Mathf.Abs(w2 - w) > 0.35f) return false;
                }
                return true;
            }

            // The pond's span in one row around a column; (1, 0) is the empty-width sentinel.
            (int a, int b) Basin(int row, int col)
            {
                // The sentinel (1, 0) gives a width of 0, which never beats bestW and never passes
                // the width check.
                if (!InBasin(col, row)) return (1, 0);
                int lo = col, hi = col;
                while (InBasin(lo - 1, row)) lo--;
                while (InBasin(hi + 1, row)) hi++;
                return (lo, hi);
            }

            // No solid surface above the water's edge under the log's centre and both ends.
            bool ClearAbove(float z)
            {
                foreach (float x in new[] { cx - half, cx, cx + half })
                {
                    // Casts down from 25 above the water over 45 units; any solid hit higher than
                    // 0.3 below the surface counts as a roof or a rock.
                    if (Physics.Raycast(s.Frame.ToWorld(new Vector3(x, end.y + 25f, z)), Vector3.down, out RaycastHit rh,
                        45f, -1, QueryTriggerInteraction.Ignore) && s.Frame.ToLocal(rh.point).y > end.y - 0.3f) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Builds the whole sanctuary, yielding between phases.
        /// </summary>
        public static IEnumerator BuildSteps(SanctuaryState s, SlotEnvironment env)
        {
            var L = s.Layout;
            var report = s.Report;
            // Falls back to layer 0 when the scene has no "Map" layer.
            int layer = LayerMask.NameToLayer("Map");
            if (layer < 0) layer = 0;

            var mats = MaterialLibrary.Build(L.Theme);
            // Shrine items get the material library before any builder that may place them.
            ShrineItems.Init(s, mats, layer, s.Root.transform);
            // The mountain's hardness drives the rope bridges, gusts and storms.
            RopeBridge.Hardness = L.Hardness;
            WindGusts.Hardness = L.Hardness;
            PetalStorm.Hardness = L.Hardness;
            foreach (string m in mats.Report) Plugin.Log.LogDebug("material " + m);

            SanctuaryAudio.Make();
            // Prop templates are rediscovered per build.
            PropBuilder.ResetTemplates();
            BridgeWear.NewRun();
            Omikuji.NewRun();
            Furin.NewRun();
            KoiSwim.Pool = L.Pool;

            var root = s.Root.transform;
            var phys = s.Frame.GroundMaterial;
            // Everything the summit adds builds under one child of the camp root.
            TempleRoot = new GameObject("SakuraTemple") { layer = layer };
            // World-position-stays parenting, followed by an explicit pose at the frame's start,
            // so the temple follows the slot frame.
            TempleRoot.transform.SetParent(s.CampRoot.transform, true);
            TempleRoot.transform.SetPositionAndRotation(s.Frame.Start, s.Frame.Rotation);
            // The predicate marks the summit ground, less than 40 below the end point and within
            // 75 m of it across, as ground that belongs to the temple root.
            TerrainBuilder.Build(L, env, root, mats, layer, phys, report, TempleRoot.transform,
                v => v.y > L.EndPoint.y - 40f
                     && new Vector2(v.x - L.EndPoint.x, v.z - L.EndPoint.z).sqrMagnitude < 75f * 75f);
            Bounds(L, env, root, report);
            yield return null;

            // Summit pieces go under the temple root, the rest under the sanctuary root;
            // bridges always stay in the valley.
            var summit = new MountainLayout();
            var valley = new MountainLayout();
            // A stair is summit only when its first point is; an empty stair goes to the valley.
            foreach (var p in L.Structures) (IsSummit(p.Center, L) ? summit : valley).Structures.Add(p);
            foreach (var p in L.Props) (IsSummit(p.Pos, L) ? summit : valley).Props.Add(p);
            foreach (var p in L.Stairs) (p.Points.Count > 0 && IsSummit(p.Points[0], L) ? summit : valley).Stairs.Add(p);
            foreach (var p in L.Bridges) valley.Bridges.Add(p);
            StructureBuilder.Build(valley, root, mats, layer, phys, s.Seed, report);
            // The seed is XORed so summit structures do not repeat the valley's random choices.
            StructureBuilder.Build(summit, TempleRoot.transform, mats, layer, phys, s.Seed ^ 2019UL, report);
            yield return null;

            var landmarks = new List<GameObject>();
            PropBuilder.Build(valley, root, mats, layer, report, landmarks);
            yield return null;
            PropBuilder.Build(summit, TempleRoot.transform, mats, layer, report, landmarks);
            yield return null;

            GrottoBuilder.Build(s, mats, layer, root, report);
            MazeTraps.Build(s, mats, layer, TempleRoot.transform);
            yield return null;
            WaterBuilder.Env = env;
            var sounds = WaterBuilder.Build(L, root, mats, layer, report);
            yield return null;
            MistBuilder.Build(L, root, layer, report);
            Hanaikada.Build(L, root, layer, report);
            Atmosphere.Build(L, root, layer, report);
            CritterBuilder.Build(s, mats, layer, root, report);
            Kusari.Build(s, mats, layer, root, report);
            // Logs on the layout's pool, anchored at the top of a fall that lands at the pool's far end.
            if (L.Pool != null)
            {
                var fallTop = L.Pool.Center + new Vector3(0, 20, L.Pool.HalfLength + 1.5f);
                // When several falls match, the last one sets the anchor; with none, the anchor
                // stays 20 above the pool's far end.
                foreach ((Vector3 top, Vector3 bottom, _) in L.Water.Falls)
                    if (Mathf.Abs(bottom.y - L.Pool.Water) < 0.2f && Mathf.Abs(bottom.z - (L.Pool.Center.z + L.Pool.HalfLength)) < 2f)
                        fallTop = top;
                LogRiver.Build(s, L.Pool, fallTop, mats, layer, report);
            }

            // Runs after the water, grotto and structures are built, so its raycasts see them.
            OpenerLogs(s, mats, layer, report);

            // Loot last.
            LootBuilder.Build(L, s, report);
            yield return null;

            // Performance options: instancing, and particle systems that sleep when far away and unseen.
            PerfOptions.Reset();
            PerfOptions.Instancing(mats.All);
            int nPs = 0;
            if (PerfOptions.On("particles"))
                foreach (var ps in s.Root.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps.GetComponent<ParticleSleep>() == null) { ps.gameObject.AddComponent<ParticleSleep>(); nPs++; }
            report.Add($"perf: instancing {PerfOptions.On("instancing")}, batching {PerfOptions.On("batching")}, " +
                $"{nPs} particle systems sleep when far and unseen");

            var amb = s.Root.AddComponent<SanctuaryAmbience>();
            amb.Init(s, sounds);
            var pf = s.Root.AddComponent<PetalFall>(); pf.Init(s);
            s.Root.AddComponent<Breeze>();
            s.Root.AddComponent<YozakuraNight>().Init(s);
            s.Root.AddComponent<PetalFace>().Init();
            s.Root.AddComponent<CampBackpack>().Init(s);
            s.Root.AddComponent<GhostNight>().Init(s, mats, layer);
            s.Root.AddComponent<Nopperabo>().Init(s, mats, layer);
            s.Root.AddComponent<TempleCats>().Init(s, mats, layer);
            s.Root.AddComponent<CarryRunner>().Init(s);
            s.Root.AddComponent<FallCatcher>().Init(s);
            s.Root.AddComponent<SceneCulling>().Init(s);
            s.Root.AddComponent<DepthPriming>();
            s.Root.AddComponent<Lianas>().Init(s);
            var gw = s.Root.AddComponent<GroundWatch>();
            gw.Label = "the sanctuary root";
            gw.Root = true;
            s.Root.AddComponent<PetalStorm>().Init(s);
            s.Root.AddComponent<StormBranches>().Init(s, mats, layer);

            if (L.Forage.Count > 0) s.Root.AddComponent<ForageSpawner>().Init(s);
            if (s.Rules.WindHazards && L.WindFaces.Count > 0) s.Root.AddComponent<WindGusts>().Init(s);
            if (Plugin.DevMode && Plugin.ShowRoute.Value) Dev.RouteGizmos.Build(s);

            // Adopt comes after all the building because it raycasts onto the new ground.
            Adopt(s);
            report.Add($"seed {L.Seed:X16} variant [{L.Variant}], route valid {L.RouteValid}, {L.Nodes.Count} rests, max climb {L.RouteMaxClimb:F1} m");
        }

        /// <summary>Near the end point and not far below it: the summit.</summary>
        static bool IsSummit(Vector3 p, MountainLayout L) => p.z > L.EndPoint.z - 75f && p.y > L.EndPoint.y - 40f;

        /// <summary>
        /// Kept as a seam for the camp work; does nothing.
        /// </summary>
        public static void AdoptVanillaPieces(SanctuaryState s)
        {
        }

        /// <summary>
        /// Fits the vanilla camp to the generated mountain: hides its Props and Rocks groups,
        /// sets the remaining pieces and the end campfire onto our ground, moves the amulet
        /// statue when TFA is absent and restyles the WallTop rocks with the ground material.
        /// </summary>
        static void Adopt(SanctuaryState s)
        {
            var camp = s.CampRoot.transform;
            int hidden = 0, moved = 0;
            foreach (Transform child in camp)
            {
                // The temple root is a camp child too, so it has to be skipped here or it would be
                // treated as vanilla.
                if (child.gameObject == TempleRoot) continue;          // the sanctuary's, never vanilla's
                if (child.name == "Props" || child.name == "Rocks")
                {
                    child.gameObject.SetActive(false);
                    hidden++;
                }
            }
            // One physics sync for the whole courtyard before the raycasts below.
            Physics.SyncTransforms();
            // Only grandchildren are grounded, and WallTop groups keep their place and are only
            // restyled.
            foreach (Transform child in camp)
            {
                if (child.gameObject.activeSelf && child.gameObject != TempleRoot && !child.name.StartsWith("WallTop"))
                    foreach (Transform leaf in child)
                        if (Ground(leaf, s)) moved++;
            }
            if (s.EndFire != null && Ground(s.EndFire.transform, s))
                s.Report.Add($"end campfire set onto the courtyard at {s.Frame.ToLocal(s.EndFire.transform.position)}");

            // Without TFA the vanilla amulet statue is moved onto the summit.
            if (!s.Tfa)
            {
                try
                {
                    var amulet = s.VanillaParent.GetComponentInChildren<PropSpawner_AmuletStatues>(true);
                    if (amulet != null && amulet.transform.childCount > 0)
                    {
                        var statue = amulet.transform.GetChild(0);
                        var spot = StatueSpot(s);
                        statue.SetParent(s.Root.transform, true);
                        statue.position = s.Frame.ToWorld(spot);
                        // Yaw 180 is used only when the layout pins no statue.
                        statue.rotation = s.Frame.Rotation * Quaternion.Euler(0, s.Layout.Statue.HasValue ? s.Layout.StatueYaw : 180, 0);
                        statue.gameObject.SetActive(true);
                        s.Report.Add($"amulet statue moved to {spot}");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("amulet statue: " + ex.Message); }
            }

            // The WallTop pieces' rock materials become the sanctuary's ground material.
            int edited = 0;
            // With no current library or no ground material, the WallTop rocks keep their look.
            var rock = MaterialLibrary.Current?.Get("ground");
            if (rock != null)
                foreach (Transform child in camp)
                    if (child.name.StartsWith("WallTop"))
                        foreach (var r in child.GetComponentsInChildren<Renderer>(true))
                        {
                            // sharedMaterials returns a copy, so it has to be assigned back for
                            // the change to take effect.
                            var mats = r.sharedMaterials;
                            bool changed = false;
                            for (int i = 0; i < mats.Length; i++)
                                if (mats[i] != null && mats[i].name.StartsWith("M_Rock"))
                                { mats[i] = rock; changed = true; }
                            if (changed) { r.sharedMaterials = mats; edited++; }
                        }

            s.Report.Add($"campfire root: {hidden} jungle groups hidden, {moved} pieces set onto the courtyard, {edited} summit rock pieces restyled");

            // Dev: log every vanilla camp renderer with its materials and bounds.
            if (Plugin.DevMode) foreach (var r in camp.GetComponentsInChildren<Renderer>(false))
            {
                // Skips the temple's renderers, which are the sanctuary's own and not vanilla.
                if (TempleRoot != null && r.transform.IsChildOf(TempleRoot.transform)) continue;   // our own art
                string path = r.name;
                for (var q = r.transform.parent; q != null && q != camp; q = q.parent)
                    path = q.name + "/" + path;
                Plugin.Log.LogInfo($"[camp] {path} mats [{string.Join(",", System.Linq.Enumerable.Select(r.sharedMaterials, (m) => m != null ? m.name + ":" + m.shader.name : "null"))}] size {r.bounds.size} center {r.bounds.center}");
            }
        }

        /// <summary>
        /// Drops one vanilla camp piece onto our ground under its origin, keeping the piece's
        /// own resting offset measured from its renderers' lowest point (clamped). Returns
        /// false when nothing of ours is under the point.
        /// </summary>
        static bool Ground(Transform item, SanctuaryState s)
        {
            var p = item.position;
            var hits = Physics.RaycastAll(p + Vector3.up * 12f, Vector3.down, 40f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            foreach (var h in hits)
                if (!h.collider.transform.IsChildOf(item)
                    && (h.collider.transform.IsChildOf(TempleRoot.transform) || h.collider.transform.IsChildOf(s.Root.transform)))
                    top = Math.Max(top, h.point.y);
            if (float.IsNegativeInfinity(top)) return false;        // keep vanilla when nothing is ours
            float lowest = float.PositiveInfinity;
            foreach (var r in item.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (r.bounds.size.sqrMagnitude < 0.0001f) continue;     // degenerate
                // Renderers whose centre is more than 20 from the origin belong to something else,
                // so they would skew the offset.
                if (Math.Abs(r.bounds.center.y - p.y) > 20f) continue;  // far from the piece itself
                lowest = Math.Min(lowest, r.bounds.min.y);
            }
            // The origin's height above the lowest renderer is kept, clamped to the range -0.5 to
            // 3, for example an origin 1.2 above its base lands 1.22 above the ground.
            float drop = float.IsPositiveInfinity(lowest) ? 0f : Mathf.Clamp(p.y - lowest, -0.5f, 3f);
            item.position = new Vector3(p.x, top + drop + 0.02f, p.z);
            return true;
        }

        /// <summary>
        /// Where the summit statue goes: the layout's pinned spot, else beside the temple gate,
        /// the pavilion or the great torii, else a fallback ahead of the start.
        /// </summary>
        static Vector3 StatueSpot(SanctuaryState s)
        {
            var L = s.Layout;
            if (L.Statue.HasValue) return L.Statue.Value + new Vector3(0, 0.05f, 0);
            if (L.Props.Exists(p => p.Model == "temple_gate"))
                return L.EndPoint + new Vector3(0, 0.15f, 6.2f);
            foreach (var pr in L.Props) if (pr.Model == "pavilion") return pr.Pos + new Vector3(4.5f, 0.15f, 0);
            foreach (var pr in L.Props) if (pr.Model == "torii_great") return pr.Pos + new Vector3(6, 0.15f, 2);
            // The fallback sits 4 right of the start point and 70 ahead of it, at the start's
            // height.
            return L.StartPoint + new Vector3(4, 0, 70f);
        }
    }
}
