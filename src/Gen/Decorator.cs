/*
 * Dresses a generated mountain layout with props, bridges, loot spots, forage, views, chains,
 * vents and other markers. Decorate runs a fixed sequence of passes over one shared state object.
 * Each pass reads the layout's route, nodes, links and passage places, the height grid, and the
 * keep-clear and water masks. Most passes test and record circular footprints in one shared list,
 * so a pass only sees what earlier passes reserved, and the call order decides who gets a
 * contested spot. Several passes draw from their own seeded streams while the rest share the
 * stream passed in. The last passes prune props off the route and bridge spans, cut terrain under
 * decks and move props onto the built mesh, and totals are written to the layout's report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SakuraSanctuary.Core;

namespace SakuraSanctuary.Gen;

/// <summary>
/// Everything that makes it a FOREST: the cherry catalogue (giant ancients,
/// classic, twin, weeping, cascade, windswept, cliff, young), in groves
/// beside routes and as lone monarchs on clearings and over drops, plus
/// dressing for the climb: hokora, torii, lanterns, stone markers, bamboo,
/// azalea, a shrine with its ema rack, bridges, wayside goods and loot spots.
/// </summary>
public static class Decorator
{
    /// <summary>
    /// Per-call state handed to every pass: the MountainLayout and its HeightGrid, the shared Rng,
    /// the two masks passed in, the two route masks built in Decorate, the footprint list, the
    /// Noise2 and the GenInput. One instance lives for one Decorate call.
    /// </summary>
    private sealed class D
    {
        public MountainLayout L = null!;
        public HeightGrid G = null!;
        public Rng R = null!;
        /// <summary>
        /// The keepClear mask from the caller. IsClear returns its negation, so a true entry marks
        /// a cell that must stay open.
        /// </summary>
        public bool[] Clear = null!;
        public bool[] Water = null!;
        /// <summary>
        /// Cells within the widened footprint that Decorate builds around each route point.
        /// FootprintOnWay reads it when given a margin, and so does OnRoute.
        /// </summary>
        public bool[] Route = null!;
        /// <summary>
        /// Only the cells the route points themselves fall in. It is read where no margin is
        /// wanted: FootprintOnWay with margin 0, PassageWalls and Loot.
        /// </summary>
        public bool[] RouteCore = null!;
        /// <summary>Placed footprints: x and z of the centre, the radius in y.</summary>
        public readonly List<Vector3> Occupied = new List<Vector3>();
        public Noise2 N = null!;
        public GenInput In = null!;
    }

    /// <summary>
    /// Column-stack heights and widths, paired by index: rock_columns_k is ColumnH[k] tall and
    /// ColumnW[k] wide. PassageWalls picks the tallest entry that fits the drop plus 1.5 m.
    /// </summary>
    private static readonly float[] ColumnH = { 6f, 9f, 12f, 15f };
    private static readonly float[] ColumnW = { 5.5f, 7f, 8f, 9f };

    /// <summary>Crag rocks per crag kind: model, height and width.</summary>
    private static readonly (string asset, float height, float width)[] Fractured = {
        ("rock_fractured_0", 12f, 5.2f), ("rock_overhang_0", 8f, 9f), ("rock_fractured_1", 16f, 6.5f) };
    /// <summary>
    /// PassageWalls uses this set for any crag kind other than 0 and 1.
    /// </summary>
    private static readonly (string asset, float height, float width)[] Massive = {
        ("rock_massive_0", 10f, 12.5f), ("rock_massive_1", 12f, 14f), ("rock_buttress_0", 16f, 7f) };

    /// <summary>Collider half-cross-section and height of a placed model,
    /// scaled like the asset.</summary>
    internal static (float side, float height) ColliderExtent(Placement p)
    {
        // The prefix tests run most-specific first: rock_massive, rock_overhang and rock_buttress
        // come before the catch-all rock_ test, and sakura_ancient comes before sakura_. A model
        // gets the first match, so rock_massive_1 at scale 1.2 gives a side of 7.8 and a height of
        // 14.4.
        string m = p.Model; float s = p.Scale;
        if (m.StartsWith("rock_massive")) return (6.5f * s, 12f * s);
        if (m.StartsWith("rock_overhang")) return (4.5f * s, 8f * s);
        if (m.StartsWith("rock_buttress")) return (3.5f * s, 16f * s);
        if (m.StartsWith("rock_fractured") || m.StartsWith("rock_columns")) return (3.2f * s, 14f * s);
        // Generic rocks, boulders and any name containing "stone" share one small extent.
        // Lantern_stone and stone_slabs therefore land here as well.
        if (m.StartsWith("rock_") || m.StartsWith("boulder") || m.Contains("stone")) return (1.6f * s, 3f * s);
        if (m.StartsWith("sakura_ancient")) return (2.6f * s, 12f * s);
        // Ordinary cherries, trees, bamboo and pines get a thin trunk 10 m tall, times the scale.
        if (m.StartsWith("sakura_") || m.StartsWith("tree") || m.Contains("bamboo") || m.Contains("pine")) return (0.7f * s, 10f * s);
        // A zero side marks a model with no solid extent. ClearBridges never removes such a prop.
        return (0f, 0f);
    }

    /// <summary>
    /// Builds the two route masks, then runs each pass once in a fixed order. Order matters because
    /// Free only sees footprints already recorded. Passage dressing and walls go first, then
    /// bridges, network dressing, hero trees, the summit, the forest and the scatter passes. Route
    /// clearing, bridge clearing and mesh settling run last so that they act on everything placed
    /// before them.
    /// </summary>
    public static void Decorate(MountainLayout L, GenInput inp, Rng r, bool[] keepClear, bool[] water, Noise2 n)
    {
        var a = new D
        {
            L = L,
            G = L.Terrain,
            R = r,
            Clear = keepClear,
            Water = water,
            N = n,
            In = inp
        };
        // Route cells along the route line with a radius-two footprint
        a.Route = new bool[a.G.W * a.G.H];
        a.RouteCore = new bool[a.G.W * a.G.H];
        foreach (var q in L.RoutePath)
        {
            // Each route point marks its own cell in RouteCore, but only when the point lies on
            // the grid. Within the five-by-five block of cells around it, each in-grid cell that
            // passes the distance test below is marked in Route.
            int i = a.G.Ix(q.x), j = a.G.Jz(q.z);
            if (a.G.Contains(q.x, q.z)) a.RouteCore[a.G.Idx(i, j)] = true;
            for (int dj = -2; dj <= 2; dj++)
                for (int di = -2; di <= 2; di++)
                {
                    int k = i + di, m = j + dj;
                    if (k < 0 || m < 0 || k >= a.G.W || m >= a.G.H)
                        continue;
                    // The test compares the squared cell offset times the squared cell size with
                    // 6.5, about 2.55 m. With a 1 m cell, offset (2,1) at 5 passes and (2,2) at 8
                    // does not. With 2 m cells, (1,0) at 4 passes and (1,1) at 8 fails. Once the
                    // cell exceeds 2.55 m, only the centre cell is marked.
                    if ((di * di + dj * dj) * a.G.Cell * a.G.Cell <= 6.5f)
                        a.Route[a.G.Idx(k, m)] = true;
                }
        }
        // The passage passes run before anything else, so their places claim footprints before the
        // grove and scatter passes look for space.
        PassageDress(a);
        PassageWalls(a);
        PassageGrowth(a);
        RouteDressing(a);
        RoutePlaces(a);
        // UntangleBridges and RopeBridgePosts run right after this pass. Bridges that Gardens adds
        // later are therefore neither untangled nor given posts.
        BridgesOverWater(a);
        UntangleBridges(a);
        RopeBridgePosts(a);
        NetworkDress(a);
        KusariArches(a);
        // Hero trees and the summit record their wide footprints before Forest fills the grove, so
        // the grove packs around them.
        HeroTrees(a);
        SummitDress(a);
        Forest(a);
        // The forest rest sits in the grove, not under one of its trees.
        if (L.ForestRest is { } rest)
            L.Props.RemoveAll(p => p.Model.StartsWith("sakura_") &&
                (p.Pos.x - rest.x) * (p.Pos.x - rest.x)
                + (p.Pos.z - rest.z) * (p.Pos.z - rest.z) < 144f);
        // Gorge and every later pass run after the forest-rest removal above, so cherries they add
        // near the rest are not taken out.
        Gorge(a);
        Gardens(a);
        MassifGroves(a);
        Scatter(a);
        ForestFloor(a);
        // Petals runs after every pass that plants cherries, so the petal grid covers all of them.
        Petals(a);
        ThemePass(a);
        // ItemsPass keeps goods away from the loot spots gathered so far. Loot then trims that
        // list and adds to it.
        ItemsPass(a);
        SlickMossPass(a);
        Loot(a);
        Wind(a);
        // These three prune and adjust. Small solid pieces leave the route, then solid things
        // leave bridge spans and terrain under decks is lowered. Only then are props settled
        // against the mesh, so settling sees the lowered cells.
        KeepRouteFree(a);
        ClearBridges(a);
        SettleOnMesh(a);
        int cherries = 0;
        foreach (var p in L.Props)
            if (p.Model.StartsWith("sakura_"))
                cherries++;
        // The counts are taken after every pruning pass, so they describe what is finally left.
        L.Report.Add($"decor: {L.Props.Count} props ({cherries} cherry trees), {L.Bridges.Count} bridges, {L.LootSpots.Count} loot spots");
        // Census by fifth of the mountain: where the cherry trees really landed.
        var fifths = new int[5];
        foreach (var p in L.Props)
        {
            if (!p.Model.StartsWith("sakura_")) continue;
            // The bin is z divided by a fifth of EndPoint.z, clamped to 0..4. With EndPoint.z at
            // 500, a tree at z 230 lands in bin 2. A tree below z 0 or past the summit lands in
            // the first or last bin.
            fifths[Mathf.Clamp((int)(p.Pos.z / (L.EndPoint.z / 5f)), 0, 4)]++;
        }
        L.Report.Add("cherry census by fifth of the mountain (start to summit): "
            + string.Join(" / ", fifths));
    }

    /// <summary>
    /// Ground level at a spot: the terrain mesh and any heightfield outside it
    /// (the neighbouring patch), whichever is higher.
    /// </summary>
    private static float Ground(D d, float x, float z)
    {
        // Sample reads our grid. External gives NaN where no outside heightfield exists, and then
        // the grid alone counts.
        float g = d.G.Sample(x, z);
        float ext = d.In.External(x, z);
        return float.IsNaN(ext) ? g : Mathf.Max(g, ext);
    }
    /// <summary>
    /// True when the keepClear mask is false at the spot's cell.
    /// </summary>
    private static bool IsClear(D d, float x, float z) => !d.Clear[d.G.Idx(d.G.Ix(x), d.G.Jz(z))];
    private static bool IsWater(D d, float x, float z) => d.Water[d.G.Idx(d.G.Ix(x), d.G.Jz(z))];
    /// <summary>
    /// On the grid and not covered by the neighbouring heightfield. A grid cell where the outside
    /// heightfield exists still counts as not ours.
    /// </summary>
    private static bool OnOurTerrain(D d, float x, float z) =>
        d.G.Contains(x, z) && float.IsNaN(d.In.External(x, z));
    private static float SlopeAt(D d, float x, float z) => d.G.Slope(d.G.Ix(x), d.G.Jz(z));

    /// <summary>
    /// Is this radius clear of everything already placed?
    /// </summary>
    private static bool Free(D d, float x, float z, float radius)
    {
        // Two circles overlap when the distance between centres is below the sum of their radii,
        // so touching is allowed. For example, a recorded radius of 2 at the origin and a query of
        // radius 1 at (3, 0) gives 9 < 9, which is false, so the spot is free. The scan is linear
        // in the number of footprints.
        foreach (var o in d.Occupied)
        {
            float dx = o.x - x, dz = o.z - z;
            float want = o.y + radius;
            if (dx * dx + dz * dz < want * want)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Packs the radius into y so that one Vector3 holds the whole footprint.
    /// </summary>
    private static void Occupy(D d, float x, float z, float radius) =>
        d.Occupied.Add(new Vector3(x, radius, z));

    /// <summary>
    /// Keeps 2 m inside the input's wall bounds, tested on x only.
    /// </summary>
    private static bool InsideWalls(D d, float x) =>
        x > d.In.WallXMin + 2f && x < d.In.WallXMax - 2f;

    /// <summary>Places a model on the ground (lowered by the sink) and records
    /// its footprint when it has a radius.</summary>
    private static void Put(D d, string model, float x, float z, float yaw, float scale,
        bool collide, byte group, float radius, float tilt = 0f, float sink = 0.15f)
    {
        // The height comes from Ground when the prop is placed. Later changes to the terrain only
        // reach the prop through ClearBridges and SettleOnMesh. A prop with radius 0 leaves no
        // footprint and never blocks a later spot.
        float y = Ground(d, x, z) - sink;
        d.L.Props.Add(new Placement(model, new Vector3(x, y, z), yaw, scale, collide, group, tilt));
        if (radius > 0f) Occupy(d, x, z, radius);
    }

    /// <summary>
    /// Builds a cherry name from an archetype and a variant number drawn from the shared stream, so
    /// each call advances d.R.
    /// </summary>
    private static string Tree(D d, string arch) => $"sakura_{arch}_{d.R.Range(0, 2)}";

    /// <summary>Drops rope bridges that run through another bridge (main ones
    /// keep their place), then the hanging vines a bridge deck passes through.</summary>
    private static void UntangleBridges(D d)
    {
        // Deck height at fraction t along a bridge. Rope bridges sag along the parabola 4t(1-t),
        // which reaches the full sag at mid-span; arch bridges rise by 1.2·sin(πt). The sag is
        // 5.5% of the horizontal span, clamped to 0.25..1.6. A 20 m rope sags 1.1 m at its middle,
        // and a 40 m rope hits the 1.6 cap.
        Vector3 Deck(BridgePlan b, float t)
        {
            float sag = Mathf.Clamp(
                new Vector2(b.To.x - b.From.x, b.To.z - b.From.z).magnitude * 0.055f, 0.25f, 1.6f);
            float dip = b.Style == "rope" ? sag : 0f;
            return Vector3.Lerp(b.From, b.To, t) - Vector3.up * (dip * 4f * t * (1f - t))
                + Vector3.up * (b.Style == "arch" ? 1.2f * Mathf.Sin(t * Mathf.PI) : 0f);
        }
        // Samples the middle of bridge a (t from 0.15 to 0.85) against all 21 samples of bridge b.
        // A pair counts as tangled when the samples are under 2.5 m apart horizontally and b's
        // deck lies between 3 m below and 2.5 m above a's. The outer 15% at each end of a is never
        // tested.
        bool Tangled(BridgePlan a, BridgePlan b)
        {
            for (int i = 3; i <= 17; i++)
            {
                var pa = Deck(a, i / 20f);
                for (int j = 0; j <= 20; j++)
                {
                    var pb = Deck(b, j / 20f);
                    if ((new Vector2(pa.x - pb.x, pa.z - pb.z)).sqrMagnitude < 2.5f * 2.5f &&
                        pb.y > pa.y - 3f && pb.y < pa.y + 2.5f)
                        return true;
                }
            }
            return false;
        }
        var bridges = d.L.Bridges;
        int dropped = 0;
        // Walks from the end of the list so RemoveAt(i) never shifts an index not yet visited.
        // Only non-main rope bridges can be dropped. Each is compared with every other bridge
        // except rope bridges at a higher index. So of two tangled ropes, the later one in the
        // list is the one dropped.
        for (int i = bridges.Count - 1; i >= 0; i--)
        {
            if (bridges[i].Style != "rope" || bridges[i].Main) continue;
            for (int j = 0; j < bridges.Count; j++)
            {
                if (j == i) continue;
                if (bridges[j].Style == "rope" && j > i) continue;
                if (!Tangled(bridges[i], bridges[j])) continue;
                d.L.Report.Add($"  untangle: rope {bridges[i].From}->{bridges[i].To} " +
                    $"(span {Vector3.Distance(bridges[i].From, bridges[i].To):F1}) vs " +
                    $"{bridges[j].Style} {bridges[j].From}->{bridges[j].To} " +
                    $"(span {Vector3.Distance(bridges[j].From, bridges[j].To):F1})");
                bridges.RemoveAt(i);
                dropped++;
                // One clash is enough, so the loop moves on to the next bridge.
                break;
            }
        }
        if (dropped > 0) d.L.Report.Add($"bridges: {dropped} rope bridge(s) taken out that ran through another bridge");

        // Vines that hang where a bridge passes: a ribbon through a deck reads false.
        int vinesCut = 0;
        // Vines are tested after the ropes are dropped, so only surviving bridges cut them. Each
        // vine is sampled at 17 points (t from 0.1 to 0.9) on a curve that is 2.5 m above the
        // root-to-tail chord at its ends and dips to 1 m above it at mid-span. A sample within 3 m
        // horizontally of a deck sample lying from 3.5 m below to 2.5 m above removes the vine.
        for (int i = d.L.Lianas.Count - 1; i >= 0; i--)
        {
            var (rootV, tailV) = d.L.Lianas[i];
            bool clash = false;
            for (int k = 2; k <= 18 && !clash; k++)
            {
                float t = k / 20f;
                var p = Vector3.Lerp(rootV, tailV, t) + Vector3.up * (2.5f - 4f * t * (1f - t) * 1.5f);
                foreach (var b in bridges)
                {
                    for (int j = 0; j <= 20 && !clash; j++)
                    {
                        var dp = Deck(b, j / 20f);
                        if ((new Vector2(p.x - dp.x, p.z - dp.z)).sqrMagnitude < 9f
                            && dp.y > p.y - 3.5f && dp.y < p.y + 2.5f)
                            clash = true;
                    }
                }
            }
            if (clash) { d.L.Lianas.RemoveAt(i); vinesCut++; }
        }
        d.L.Report.Add($"lianas: {d.L.Lianas.Count} hanging vines across chasms" +
            (vinesCut > 0 ? $" ({vinesCut} taken out, a bridge crosses there)" : ""));
    }

    /// <summary>A pair of posts at each end of every rope bridge.</summary>
    private static void RopeBridgePosts(D d)
    {
        // Spans under 2 m horizontally get no posts. The vector side is the span direction turned
        // a quarter turn. Each end gets two posts, 0.45 m beyond the end along the span and 0.85 m
        // to either side, four per bridge. The posts are added directly at the end's height less 5
        // cm, and each records a 0.8 m footprint.
        foreach (var b in d.L.Bridges)
        {
            if (b.Style != "rope") continue;
            var span = new Vector3(b.To.x - b.From.x, 0f, b.To.z - b.From.z);
            if (span.sqrMagnitude < 4f) continue;
            var dir = span.normalized;
            var side = new Vector3(dir.z, 0f, -dir.x);
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            foreach (var (end, outward) in new[] { (b.From, -dir), (b.To, dir) })
                foreach (float s in new[] { -1f, 1f })
                {
                    var p = end + outward * 0.45f + side * s * 0.85f;
                    // The post on the negative side is turned half a turn relative to its partner.
                    d.L.Props.Add(new Placement("bridge_post", new Vector3(p.x, end.y - 0.05f, p.z),
                        yaw + (s > 0f ? 0f : 180f), 1f, true, 0, 0f));
                    Occupy(d, p.x, p.z, 0.8f);
                }
        }
    }

    /// <summary>The great torii where the way reaches the forest floor, and
    /// lanterns beside the main way at intervals, alternating sides.</summary>
    private static void RouteDressing(D d)
    {
        var L = d.L;
        bool torii = false;
        // With a passage, the great torii stands 8.5 m short of the first waypoint in z, at yaw 0.
        // Otherwise the node loop below places it at the first node that qualifies.
        bool passage = !float.IsNaN(L.PassageZ0) && L.Waypoints.Count > 0;
        if (passage)
        {
            var w = L.Waypoints[0];
            Put(d, "torii_great", w.x, w.z - 8.5f, 0f, 1f, true, 0, 4f);
            torii = true;
        }
        int side = 1;
        float walked = 0f;
        for (int i = 1; i < L.Nodes.Count; i++)
        {
            var a = L.Nodes[i - 1].Pos;
            var b = L.Nodes[i].Pos;
            // Only main nodes up to z 330 take part. Skipped nodes add nothing to the walked
            // distance.
            if (!L.Nodes[i].Main || b.z > 330f) continue;
            var f = new Vector3(b.x - a.x, 0f, b.z - a.z);
            float len = f.magnitude;
            if (len < 0.5f) continue;
            f /= len;
            var across = new Vector3(f.z, 0f, -f.x);
            // && binds tighter than ||. The torii goes at the first main node past z 60 that is
            // either below y -42 or, in a lifted forest, past z 66. It faces along the segment
            // just walked.
            if (!torii && b.z > 60f && (b.y < -42f || L.ForestLifted && b.z > 66f))
            {
                Put(d, "torii_great", b.x, b.z, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 1f, true, 0, 4f);
                torii = true;
            }
            walked += len;
            // No lanterns go within the passage band plus 2 m, but walked keeps growing there. The
            // first node after the passage therefore usually gets a lantern straight away.
            if (passage && b.z > L.PassageZ0 - 2f && b.z < L.PassageZ1 + 2f) continue;
            // A lantern is tried whenever more than 13 m have been walked, up to 20 m past
            // ZValley. walked resets and the side flips before the spot is tested. A refused spot
            // therefore waits another 13 m and still moves the next lantern to the other side.
            if (walked > 13f && b.z < L.ZValley + 20f)
            {
                walked = 0f;
                var p = b + across * (2.6f * side);
                side = -side;
                if (Free(d, p.x, p.z, 1f) && SlopeAt(d, p.x, p.z) < 30f && !IsWater(d, p.x, p.z)
                    && OnOurTerrain(d, p.x, p.z))
                    Put(d, b.z < L.ZForest ? "lantern_stone" : d.R.Chance(0.5f) ? "lantern_moss" : "lantern_post",
                        p.x, p.z, Mathf.Atan2(-across.x * side, -across.z * side) * Mathf.Rad2Deg, 1f, true, 0, 1f);
            }
        }
        // The report notes when no torii was placed.
        L.Report.Add(torii ? "forest torii placed" : "forest torii: route never reached the floor?");
    }

    /// <summary>A main bridge wherever the route crosses the river, and up to
    /// two more arch bridges over it at random points.</summary>
    private static void BridgesOverWater(D d)
    {
        var L = d.L;
        var river = L.Water.River;
        if (river.Count == 0) return;
        // lastZ keeps main crossings at least 20 m apart in z.
        float lastZ = -999f;
        for (int n = 1; n < L.Nodes.Count; n++)
        {
            var a = L.Nodes[n - 1].Pos;
            var b = L.Nodes[n].Pos;
            // Each link is sampled about every 0.8 m. The first in-grid water sample far enough
            // from the last crossing is tried. After a bridge is added the loop breaks to the next
            // link, so a link gets at most one main bridge.
            int steps = Mathf.CeilToInt(Vector3.Distance(a, b) / 0.8f);
            for (int s = 1; s < steps; s++)
            {
                var p = Vector3.Lerp(a, b, (float)s / steps);
                if (!d.G.Contains(p.x, p.z) || !IsWater(d, p.x, p.z) || Math.Abs(p.z - lastZ) < 20f) continue;
                // Finds the nearest river point by brute force. Its neighbours give the river's
                // direction, clamped at the ends of the list.
                int nearest = 0;
                float best = float.MaxValue;
                for (int i = 0; i < river.Count; i++)
                {
                    float dd = (river[i] - p).sqrMagnitude;
                    if (dd < best) { best = dd; nearest = i; }
                }
                var along = river[Math.Min(nearest + 1, river.Count - 1)] - river[Math.Max(nearest - 1, 0)];
                along.y = 0f;
                along.Normalize();
                var across = new Vector3(along.z, 0f, -along.x);
                // The half-span is half the local width plus 2.2 m; Water.Width is indexed like
                // River. A 6 m wide river gives an 10.4 m bridge, centred on the river point
                // rather than on the route sample.
                float half = L.Water.Width[nearest] * 0.5f + 2.2f;
                var c = river[nearest];
                var from = c - across * half;
                var to = c + across * half;
                from.y = Ground(d, from.x, from.z);
                to.y = Ground(d, to.x, to.z);
                // Banks more than 2.5 m apart in height reject only this sample. Later samples on
                // the same link can still try.
                if (Math.Abs(from.y - to.y) > 2.5f) continue;
                L.Bridges.Add(new BridgePlan
                {
                    From = from, To = to,
                    Style = c.z < L.ZForest ? "stone_arch" : "arch_dark",
                    Main = true
                });
                // The footprint covers the whole span plus a metre, so nothing later is placed on
                // or beside the deck.
                Occupy(d, c.x, c.z, half + 1f);
                lastZ = p.z;
                break;
            }
        }
        // Two random tries for extra arches at river points from the middle half of the list. A
        // try that fails any test is simply lost.
        for (int k = 0; k < 2; k++)
        {
            int i = d.R.Range(river.Count / 4, river.Count * 3 / 4);
            var c = river[i];
            // Checking 9 m free keeps these arches away from the main crossings' footprints and
            // from each other.
            if (!Free(d, c.x, c.z, 9f)) continue;
            var along = river[Math.Min(i + 1, river.Count - 1)] - river[Math.Max(i - 1, 0)];
            along.y = 0f;
            along.Normalize();
            var across = new Vector3(along.z, 0f, -along.x);
            float half = L.Water.Width[i] * 0.5f + 2f;
            var from = c - across * half;
            var to = c + across * half;
            from.y = Ground(d, from.x, from.z);
            to.y = Ground(d, to.x, to.z);
            // Extra arches get a tighter bank-height limit than main crossings: 2 m.
            if (Math.Abs(from.y - to.y) > 2f) continue;
            L.Bridges.Add(new BridgePlan { From = from, To = to, Style = "arch" });
            Occupy(d, c.x, c.z, half + 1f);
        }
    }

    /// <summary>
    /// Keeps bridge spans clear: rocks and trunks standing in a deck's way are
    /// taken out, and terrain rising into a deck is cut back below it.
    /// </summary>
    private static void ClearBridges(D d)
    {
        var L = d.L;
        if (L.Bridges.Count == 0) return;
        // Crossing structure is never taken out.
        string[] keep = { "bridge", "rope", "post", "kusari", "lantern_string",
            "plank", "beam", "torii", "shimenawa", "float_log", "koi" };
        // A prop is removed when all of these hold. Its model contains no keep word, and its
        // collider extent is positive. For some bridge, its projection falls in the middle of the
        // span (t from 0.06 to 0.94). It stands within its side plus 1.8 m of the deck line. Its
        // vertical range, from 1 m below its base to its height above, overlaps the band from 2 m
        // below to 2.5 m above the line between the bridge ends.
        int removed = L.Props.RemoveAll(p =>
        {
            foreach (var k in keep) if (p.Model.Contains(k)) return false;
            var (side, height) = ColliderExtent(p);
            if (side <= 0f) return false;
            var at = new Vector2(p.Pos.x, p.Pos.z);
            foreach (var b in L.Bridges)
            {
                var fromV = new Vector2(b.From.x, b.From.z);
                var along = new Vector2(b.To.x, b.To.z) - fromV;
                // For a degenerate span every prop projects to t 0, which the range test then
                // skips.
                float t = along.sqrMagnitude < 0.001f ? 0f
                    : Mathf.Clamp01(Vector2.Dot(at - fromV, along) / along.sqrMagnitude);
                if (t < 0.06f || t > 0.94f) continue;
                if (Vector2.Distance(fromV + along * t, at) > side + 1.8f) continue;
                // The deck height here is a straight interpolation between the ends, without the
                // sag or rise used in UntangleBridges.
                float ds = Mathf.Lerp(b.From.y, b.To.y, t);
                if (p.Pos.y - 1f < ds + 2.5f && p.Pos.y + height > ds - 2f)
                    return true;
            }
            return false;
        });
        // Terrain under the middle of a deck is cut back below it.
        var G = d.G;
        int cut = 0;
        foreach (var b in L.Bridges)
        {
            Vector2 from = new Vector2(b.From.x, b.From.z);
            var along = new Vector2(b.To.x, b.To.z) - from;
            float len = along.magnitude;
            // Spans shorter than 3 m get no cut.
            if (len < 3f) continue;
            var dir = along / len;
            var side = new Vector2(-dir.y, dir.x);
            // Samples every half cell from 12% to 88% of the span, 2.2 m to each side. Any cell
            // higher than 1.2 m below the deck line is set to 1.8 m below it. With ends at 10 and
            // 12 m, the line is 11 at mid-span: a cell at 10.5 drops to 9.2, while one at 9.5
            // stays.
            for (float t = len * 0.12f; t <= len * 0.88f; t += G.Cell * 0.5f)
                for (float w = -2.2f; w <= 2.2f; w += G.Cell * 0.5f)
                {
                    Vector2 p = from + dir * t + side * w;
                    if (!G.Contains(p.x, p.y)) continue;
                    int i = G.Ix(p.x), j = G.Jz(p.y);
                    float want = Mathf.Lerp(b.From.y, b.To.y, t / len);
                    if (G[i, j] > want - 1.2f)
                    {
                        // This writes straight into the shared height grid, so Ground and
                        // SettleOnMesh see the lowered cells afterwards.
                        G[i, j] = want - 1.8f;
                        cut++;
                    }
                }
        }
        if (removed > 0 || cut > 0)
            L.Report.Add($"bridges kept clear: {removed} rocks or trunks taken out of a bridge's span, {cut} cells of rock under a deck cut back");
    }

    /// <summary>
    /// Props standing on our own terrain are moved to the height the built mesh
    /// really has there. Structures, crags and props set at their own height
    /// keep their place.
    /// </summary>
    private static void SettleOnMesh(D d)
    {
        var L = d.L;
        int moved = 0;
        float worst = 0f;
        // Structures and rocks that carry their own placement are left alone.
        string[] keep = { "rock_columns", "rock_fractured", "rock_massive", "rock_overhang",
            "rock_buttress", "rock_arch", "bridge", "temple", "torii", "koi", "float_log",
            "kusari", "lantern_string", "senbon", "shimenawa_ring", "ivy_curtain", "root_curtain",
            "chaya", "rope" };
        for (int i = 0; i < L.Props.Count; i++)
        {
            var p = L.Props[i];
            bool bespoke = false;
            // Names are matched by prefix, so a kept word must start the model name.
            foreach (var k in keep) if (p.Model.StartsWith(k)) { bespoke = true; break; }
            if (bespoke) continue;
            if (!d.G.Contains(p.Pos.x, p.Pos.z)) continue;
            float ext = d.In.External(p.Pos.x, p.Pos.z);
            float mesh = d.G.Sample(p.Pos.x, p.Pos.z);
            // Props standing on the neighbouring heightfield keep their place.
            if (!float.IsNaN(ext) && ext > mesh - 0.5f)
                continue;
            // Only props whose base sits from 1.2 m below to 0.3 m above the grid height move. A
            // prop Put with the usual 0.15 m sink qualifies; one staged higher or deeper keeps its
            // height.
            float aboveMesh = p.Pos.y - mesh;
            // Props staged well above or below the ground keep their own height.
            if (aboveMesh < -1.2f || aboveMesh > 0.3f) continue;
            // The shift is the difference between the built mesh and the grid sample at the spot,
            // so the prop's sink below the ground is kept. A prop at 19.85 over a grid height of
            // 20 where the mesh reads 20.3 rises by 0.3 to 20.15.
            float want = d.G.SampleMesh(p.Pos.x, p.Pos.z) - mesh;
            if (Math.Abs(want) < 0.05f) continue;
            p.Pos = new Vector3(p.Pos.x, p.Pos.y + want, p.Pos.z);
            // Placement is a value type here (it is used as Placement? with .Value), so the
            // changed copy must be written back into the list.
            L.Props[i] = p;
            moved++;
            worst = Mathf.Max(worst, Mathf.Abs(want));
        }
        L.Report.Add($"settled on the terrain mesh: {moved} props moved (largest {worst:F2} m)");
    }

    /// <summary>Removes small solid pieces (jizo, hokora, lanterns, markers,
    /// statues, stands) that stand on the player's route.</summary>
    private static void KeepRouteFree(D d)
    {
        var L = d.L;
        int removed = L.Props.RemoveAll(p =>
        {
            if (!p.Collide) return false;
            // Small solid things only.
            if (!(p.Model.StartsWith("jizo_") || p.Model.StartsWith("hokora_")
                || p.Model.StartsWith("lantern_post") || p.Model.StartsWith("lantern_stone")
                || p.Model.StartsWith("stone_marker") || p.Model.StartsWith("kitsune_")
                || p.Model.StartsWith("tanuki") || p.Model.StartsWith("daruma")
                || p.Model.StartsWith("omamori_stand") || p.Model.StartsWith("ema_rack")))
                return false;
            // The clearance radius is 1 m, or the scale when that is larger, so a jizo at scale
            // 0.8 still uses 1 m.
            float rad = 1f * Math.Max(1f, p.Scale);
            foreach (var q in L.RoutePath)
            {
                // Only main route points within 2.5 m in height count, so a piece on a ledge above
                // or below the route stays. Alternate routes are not checked.
                if (Math.Abs(q.y - p.Pos.y) >= 2.5f) continue;
                if ((q.x - p.Pos.x) * (q.x - p.Pos.x) + (q.z - p.Pos.z) * (q.z - p.Pos.z) < rad * rad)
                    return true;
            }
            return false;
        });
        if (removed > 0)
            L.Report.Add($"route kept free: {removed} small solid pieces taken off the route");
    }

    /// <summary>
    /// Walks from a pad centre along dir in 0.5 m steps up to 19.5 m. It keeps the last point whose
    /// ground is no more than 1.2 m below the centre, then steps back 0.8 m. If the edge drops at
    /// 6.5 m, the walk keeps 6.0 m and returns a point 5.2 m out at that kept point's ground
    /// height. If the ground never drops, the end is 18.7 m out.
    /// </summary>
    private static Vector3 Edge(D d, Vector3 top, Vector3 dir)
    {
        Vector3 keep = top;
        for (float t = 0f; t < 20f; t += 0.5f)
        {
            Vector3 p = top + dir * t;
            float gy = Ground(d, p.x, p.z);
            if (gy < top.y - 1.2f) break;
            keep = new Vector3(p.x, gy, p.z);
        }
        return keep - dir * 0.8f;
    }

    private static void Forest(D d)
    {
        // Two giants, each on open ground beside the way with a shrine at its feet.
        PlaceGiant(d, 70f, d.L.ZForest - 15f);
        PlaceGiant(d, d.L.ZForest + 5f, d.L.ZValley - 5f);

        // Main grove past the start clearing.
        for (int attempt = 0; attempt < 9000; attempt++)
        {
            // Candidates come from x -150..178 and z 58..ZValley+20. Each of the 9000 attempts
            // either places one tree or is dropped.
            float x = d.R.Range(-150f, 178f);
            float z = d.R.Range(58f, d.L.ZValley + 20f);
            if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || OnWay(d, x, z)) continue;
            float y = Ground(d, x, z);
            var zone = d.L.ZoneAt(z, y);
            // Noise below -0.22 leaves gaps between groves.
            if (d.N.Sample(x * 0.022f + 3f, z * 0.022f - 5f) < -0.22f) continue;
            // In the passage the grove thins out by noise.
            if (InPassage(d, z) && d.N.Sample(x * 0.045f - 11f, z * 0.045f + 7f) < 0.12f) continue;
            // Nobody on a drop steeper than this: a sapling on a cliff is a fantasy.
            if (SlopeAt(d, x, z) > 32f) continue;
            // The Threshold zone keeps every surviving candidate; elsewhere about 55% pass.
            float density = zone == Zone.Threshold ? 1f : 0.55f;
            if (d.R.Value() > density) continue;
            float v = d.R.Value();
            string arch;
            float need;
            // Each archetype carries its spacing need. Threshold: classic 58%, young 20%, twin
            // 12%, weeping 10%. Elsewhere: classic 40%, weeping 22%, young 18%, twin 20%.
            if (zone == Zone.Threshold)
            {
                if (v < 0.58f) { arch = "classic"; need = 6.5f; }
                else if (v < 0.78f) { arch = "young"; need = 3.2f; }
                else if (v < 0.9f) { arch = "twin"; need = 6f; }
                else { arch = "weeping"; need = 5.5f; }
            }
            else
            {
                if (v < 0.4f) { arch = "classic"; need = 6.5f; }
                else if (v < 0.62f) { arch = "weeping"; need = 5.5f; }
                else if (v < 0.8f) { arch = "young"; need = 3.2f; }
                else { arch = "twin"; need = 6f; }
            }
            bool clear = IsClear(d, x, z);
            // On ground flagged to stay clear, only young trees may go. They are also
            // non-colliding there, because the clear flag is passed as collide.
            if (!clear && arch != "young") continue;
            // Spacing is checked at three quarters of the need, but the recorded footprint is
            // scaled. A classic needs 4.875 m free and, at scale 1.1, records 5.36 m.
            if (!Free(d, x, z, need * 0.75f)) continue;

            float scale = d.R.Range(0.85f, 1.15f);
            // About a quarter of the trees go in group 2, the rest in group 1.
            byte group = (byte)(d.R.Value() < 0.25f ? 2 : 1);
            Put(d, Tree(d, arch), x, z, d.R.Range(0f, 360f), scale, clear, group, need * 0.75f * scale);
        }

        // Bamboo groves along both banks of the river
        var riverPts = d.L.Water.River;
        // Every ninth river point between ZForest and ZValley+18 is used. On each bank, at 55%
        // odds, a grove is set 3 to 7 m past the water's edge and jittered ±3 m in z.
        for (int i = 0; i < riverPts.Count; i += 9)
        {
            var q = riverPts[i];
            if (q.z < d.L.ZForest || q.z > d.L.ZValley + 18f) continue;
            for (int side = -1; side <= 1; side += 2)
            {
                if (d.R.Value() < 0.45f) continue;
                float off = d.L.Water.Width[i] * 0.5f + d.R.Range(3f, 7f);
                float x = q.x + side * off, z = q.z + d.R.Range(-3f, 3f);
                if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || SlopeAt(d, x, z) > 30f) continue;
                if (!Free(d, x, z, 2.5f)) continue;
                Put(d, "bamboo_grove", x, z, d.R.Range(0f, 360f), d.R.Range(0.85f, 1.2f),
                    IsClear(d, x, z), 1, 2.5f);
            }
        }

        // Up to three small wayside shrines beside the nodes, each with an offering spot
        int wayside = 0;
        // Nodes 2, 5, 8 and so on are used if they lie between z 70 and ZValley, outside the
        // passage. This stops once three shrines stand. Each node gets eight tries within 7 m.
        for (int node = 2; node < d.L.Nodes.Count && wayside < 3; node += 3)
        {
            var p = d.L.Nodes[node].Pos;
            if (p.z < 70f || p.z > d.L.ZValley || InPassage(d, p.z)) continue;
            for (int tries = 0; tries < 8; tries++)
            {
                var off = d.R.InCircle(7f);
                float x = p.x + off.x, z = p.z + off.y;
                if (!OnOurTerrain(d, x, z) || !IsClear(d, x, z) || SlopeAt(d, x, z) > 18f) continue;
                if (IsWater(d, x, z) || !Free(d, x, z, 2.2f)) continue;
                // The shrine faces the route.
                float yaw = Mathf.Atan2(p.x - x, p.z - z) * Mathf.Rad2Deg;
                Put(d, "shrine_small", x, z, yaw, 1f, true, 0, 2.2f);
                // The offering spot lies 1.6 m from the shrine along its yaw, which points toward
                // the node.
                d.L.LootSpots.Add(new Vector3(x + Mathf.Sin(yaw * Mathf.Deg2Rad) * 1.6f,
                    Ground(d, x, z) + 0.1f, z + Mathf.Cos(yaw * Mathf.Deg2Rad) * 1.6f));
                wayside++;
                break;
            }
        }
    }

    /// <summary>One of the catalogue's giants on open ground, with a shrine at
    /// its feet and an offering spot. No-op if nothing in range qualifies.</summary>
    private static void PlaceGiant(D d, float z0, float z1)
    {
        // Up to 400 random spots in x -90..120. A spot must be on our dry, clear ground under 15°,
        // have 12 m free, lie outside the passage, and be 10 to 26 m horizontally from the nearest
        // node. The first spot that passes gets the tree, and the function returns.
        for (int attempt = 0; attempt < 400; attempt++)
        {
            float x = d.R.Range(-90f, 120f);
            float z = d.R.Range(z0, z1);
            if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || !IsClear(d, x, z)
                || SlopeAt(d, x, z) > 15f || !Free(d, x, z, 12f) || InPassage(d, z))
                continue;
            // Beside a way, not under one.
            float near = float.MaxValue;
            foreach (var n in d.L.Nodes)
                near = Math.Min(near, new Vector2(n.Pos.x - x, n.Pos.z - z).magnitude);
            if (near > 26f || near < 10f) continue;
            // The tree uses a 0.4 m sink and a fixed 11 m footprint, independent of its scale.
            Put(d, $"sakura_giant_{d.R.Range(0, 2)}", x, z, d.R.Range(0f, 360f),
                d.R.Range(0.95f, 1.1f), true, 0, 11f, 0f, 0.4f);
            // The shrine goes 7.5 m off at a random angle. Its yaw is the direction from the
            // shrine to the trunk plus 180°. It gets no Free check, so the tree's 11 m footprint
            // does not keep it away.
            var off = d.R.Range(0f, 6.28f);
            float sx = x + Mathf.Cos(off) * 7.5f, sz = z + Mathf.Sin(off) * 7.5f;
            if (OnOurTerrain(d, sx, sz) && SlopeAt(d, sx, sz) < 20f)
            {
                Put(d, "shrine_small", sx, sz, Mathf.Atan2(x - sx, z - sz) * Mathf.Rad2Deg + 180f,
                    0.9f, true, 0, 1.8f);
                // The loot spot is the shrine's own centre, 10 cm above the ground.
                d.L.LootSpots.Add(new Vector3(sx, Ground(d, sx, sz) + 0.1f, sz));
            }
            return;
        }
    }

    /// <summary>
    /// Cliff cherries at the brinks of drops, leaning out over them, then up to
    /// five small torii a short walk off the way, each with an offering spot.
    /// </summary>
    private static void Gorge(D d)
    {
        var g = d.G;
        int cliffs = 0, marks = 0;
        // Up to 46 cliff cherries from 6000 random spots between ZForest+40 and ZEnd.
        for (int attempt = 0; attempt < 6000 && cliffs < 46; attempt++)
        {
            float x = d.R.Range(-130f, 160f);
            float z = d.R.Range(d.L.ZForest + 40f, d.L.ZEnd);
            if (!OnOurTerrain(d, x, z) || IsWater(d, x, z)) continue;
            int i = g.Ix(x), j = g.Jz(z);
            // The standing spot itself must be gentle, under 20°.
            if (g.Slope(i, j) > 20f) continue;
            Vector3 outward = Vector3.zero;
            float here = g[i, j];
            // Checks eight directions at 2.5 m. Each whose ground lies more than 4 m below adds
            // its unit vector. Drops on three neighbouring sides sum to about 2.41 in length.
            // Drops on two opposite sides cancel, and the spot is dropped, as is a spot with no
            // drop.
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                float sx = x + Mathf.Cos(a) * 2.5f, sz = z + Mathf.Sin(a) * 2.5f;
                if (Ground(d, sx, sz) < here - 4f)
                    outward += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            if (outward.sqrMagnitude < 0.5f) continue;
            outward.Normalize();

            bool clear = IsClear(d, x, z);
            if (!Free(d, x, z, 4.5f)) continue;
            float yaw = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg;
            float y = Ground(d, x, z);
            var zone = d.L.ZoneAt(z, y);
            // High up the brink trees are mostly windswept
            string arch = zone >= Zone.Gardens && d.R.Chance(0.6f) ? "windswept"
                : d.R.Chance(0.25f) ? "rock" : "cliff";

            // Only clear spots are planted. For a spot that is not clear, a chance is still drawn
            // from the shared stream, which shifts every later draw from it.
            if (clear || !d.R.Chance(0.7f))
            {
                // The tree stands a little back from the brink it leans over.
                if (clear)
                {
                    // The tree is set 0.6 m back from the brink along -outward and yawed outward.
                    // The first 20 trees get group 0, later ones group 1.
                    Put(d, Tree(d, arch), x - outward.x * 0.6f, z - outward.z * 0.6f,
                        yaw, d.R.Range(0.85f, 1.1f), true, (byte)(cliffs >= 20 ? 1 : 0), 4.5f);
                    cliffs++;
                }
            }
        }
        // Small torii in clear spots a short walk off the way
        for (int attempt = 0; attempt < 3000 && marks < 5; attempt++)
        {
            float x = d.R.Range(-120f, 150f);
            float z = d.R.Range(d.L.ZForest + 20f, d.L.ZEnd - 10f);
            if (!OnOurTerrain(d, x, z) || !IsClear(d, x, z) || IsWater(d, x, z) || SlopeAt(d, x, z) > 12f || !Free(d, x, z, 3f))
                continue;
            float near = float.MaxValue;
            foreach (var n in d.L.Nodes)
                near = Math.Min(near, Vector3.Distance(n.Pos, new Vector3(x, Ground(d, x, z), z)));
            if (near < 14f || near > 40f) continue;
            float yaw = d.R.Range(0f, 360f);
            Put(d, "torii_small", x, z, yaw, d.R.Range(0.9f, 1.15f), true, 1, 3f);
            // The offering spot lies 1.8 m out along the torii's random yaw.
            d.L.LootSpots.Add(new Vector3(x + Mathf.Sin(yaw * Mathf.Deg2Rad) * 1.8f,
                Ground(d, x, z) + 0.1f, z + Mathf.Cos(yaw * Mathf.Deg2Rad) * 1.8f));
            marks++;
        }
    }

    /// <summary>
    /// Level pads high on the mountain become small gardens: a pavilion or a
    /// shrine, a cherry, a pine bonsai and a stone lantern around it, plank or
    /// arch bridges between nearby pads of similar height, and a giant cherry
    /// on the highest pad.
    /// </summary>
    private static void Gardens(D d)
    {
        var g = d.G;
        var pads = new List<Vector3>();
        // Every second cell in each direction from ZGorge-10 to ZEnd is a pad candidate if it is
        // ours, inside the walls, at least 38% of the summit's height and under 12°.
        for (int j = g.Jz(d.L.ZGorge - 10f); j <= g.Jz(d.L.ZEnd); j += 2)
        {
            for (int i = 0; i < g.W; i += 2)
            {
                float x = g.Xof(i), z = g.Zof(j);
                if (!OnOurTerrain(d, x, z)) continue;
                if (!InsideWalls(d, x)) continue;
                float y = g[i, j];
                if (y < d.L.EndPoint.y * 0.38f) continue;
                if (g.Slope(i, j) > 12f) continue;
                // Level within 7 m of the centre
                bool level = true;
                // Level means none of eight points 7 m out rises more than 0.6 m over the centre.
                // Lower ground around the centre is allowed, which is what lets pillar tops
                // qualify.
                for (int k = 0; k < 8 && level; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    if (Ground(d, x + Mathf.Cos(a) * 7f, z + Mathf.Sin(a) * 7f) > y + 0.6f)
                        level = false;
                }
                if (!level) continue;
                // A pad within 16 m of an earlier one is dropped, so the scan order decides which
                // pad of a cluster survives.
                bool dup = false;
                foreach (var p in pads)
                    if (new Vector2(p.x - x, p.z - z).magnitude < 16f) { dup = true; break; }
                if (!dup) pads.Add(new Vector3(x, y, z));
            }
        }
        int placed = 0;
        foreach (var c in pads)
        {
            // Only the first seven pads are dressed, and placed counts a pad even when it was not
            // free.
            if (placed >= 7) break;
            placed++;
            if (Free(d, c.x, c.z, 3f))
            {
                bool clear = IsClear(d, c.x, c.z);
                // Every third dressed pad (the 3rd and 6th) gets a shrine, the others a pavilion.
                // Either is placed only on clear ground.
                string model = placed % 3 == 0 ? "shrine_small" : "pavilion";
                if (clear)
                    Put(d, model, c.x, c.z, d.R.Range(0f, 360f), 1f, true, 0,
                        model == "pavilion" ? 4.5f : 2.2f);
                // Around it: a cherry, a pine bonsai and a stone lantern.
                for (int k = 0; k < 3; k++)
                {
                    // Slot 0 is a cherry (windswept or weeping), slot 1 a pine bonsai and slot 2 a
                    // stone lantern, each at a random spot within 8 m. Cherries skip ground that
                    // must stay clear. The other two still go there but do not collide.
                    var off = d.R.InCircle(8f);
                    float xx = c.x + off.x, zz = c.z + off.y;
                    if (!OnOurTerrain(d, xx, zz) || SlopeAt(d, xx, zz) > 25f || !Free(d, xx, zz, 2f)) continue;
                    string m = k == 1 ? "pine_bonsai"
                        : k == 0 ? Tree(d, d.R.Chance(0.5f) ? "windswept" : "weeping")
                        : "lantern_stone";
                    bool cl = IsClear(d, xx, zz);
                    if (!cl && m.StartsWith("sakura")) continue;
                    Put(d, m, xx, zz, d.R.Range(0f, 360f), d.R.Range(0.9f, 1.1f), cl, 1,
                        m == "lantern_stone" ? 0.8f : 3.5f);
                }
                // The loot spot sits at a fixed offset of 2.5 m in x and 1.5 m in z, at pad
                // height.
                d.L.LootSpots.Add(new Vector3(c.x + 2.5f, c.y + 0.1f, c.z + 1.5f));
            }
        }
        // Bridges between nearby pads of similar height.
        for (int a = 0; a < pads.Count; a++)
        for (int b = a + 1; b < pads.Count; b++)
        {
            // Each pad pair 12 to 34 m apart horizontally with heights within 6 m gets a bridge at
            // 55% odds. The ends come from Edge, walking out from each pad toward the other. These
            // bridges record no footprint.
            float dd = new Vector2(pads[a].x - pads[b].x, pads[a].z - pads[b].z).magnitude;
            if (dd < 12f || dd > 34f) continue;
            if (Math.Abs(pads[a].y - pads[b].y) > 6f) continue;
            if (d.R.Value() < 0.45f) continue;
            Vector3 dir = (pads[b] - pads[a]); dir.y = 0f; dir.Normalize();
            var ends = (Edge(d, pads[a], dir), Edge(d, pads[b], -dir));
            // Plank bridges draw a capacity from the stream; arch bridges keep 0.
            bool plank = d.R.Chance(0.5f);
            d.L.Bridges.Add(new BridgePlan
            {
                From = ends.Item1, To = ends.Item2,
                Style = plank ? "plank" : "arch",
                Capacity = plank ? d.R.Range(1, 3) : 0
            });
        }
        // A monarch over the highest pad
        if (pads.Count > 0)
        {
            // The giant goes on the highest pad, offset up to 4 m, at scale 0.85 with an 8 m
            // footprint. It is skipped if 6 m is not free there.
            Vector3 hub = pads[0];
            foreach (var p in pads) if (p.y > hub.y) hub = p;
            var off = new Vector2(d.R.Range(-4f, 4f), d.R.Range(-4f, 4f));
            if (Free(d, hub.x + off.x, hub.z + off.y, 6f))
                Put(d, $"sakura_giant_{d.R.Range(0, 2)}", hub.x + off.x, hub.z + off.y,
                    d.R.Range(0f, 360f), 0.85f, IsClear(d, hub.x + off.x, hub.z + off.y), 0, 8f,
                    0f, 0.4f);
        }
        d.L.Report.Add($"gardens: {pads.Count} pillar tops, {placed} dressed");
    }

    /// <summary>
    /// Cherries on the massifs' flats, facing out over a step lip where there
    /// is one.
    /// </summary>
    private static void MassifGroves(D d)
    {
        // Without a crag-kind function there are no massifs, and nothing is planted.
        if (d.L.CragKind == null) return;
        int planted = 0, atLips = 0;
        var rejected = new int[6];
        float zLo = d.L.ZValley - 25f, zHi = d.L.ZEnd - 12f;
        // Up to 38 trees from 24000 attempts between ZValley-25 and ZEnd-12. rejected counts
        // failures in the order of the tests, for the report.
        for (int attempt = 0; attempt < 24000 && planted < 38; attempt++)
        {
            float x = d.R.Range(-110f, 140f), z = d.R.Range(zLo, zHi);
            if (!OnOurTerrain(d, x, z) || !InsideWalls(d, x) || IsWater(d, x, z))
                { rejected[0]++; continue; }
            // Noise below -0.05 leaves gaps between groves.
            if (d.N.Sample(x * 0.035f + 71f, z * 0.035f - 19f) < -0.05f) { rejected[1]++; continue; }
            if (SlopeAt(d, x, z) > 26f) { rejected[2]++; continue; }
            bool clear = IsClear(d, x, z);
            // The tree's whole footing must be off the ways.
            for (int k = 0; k < 4 && clear; k++)
            {
                // Four points 1.5 m out, at quarter turns, must also be clear. The loop stops at
                // the first point that is not.
                float a = k * Mathf.PI / 2f;
                clear = IsClear(d, x + Mathf.Cos(a) * 1.5f, z + Mathf.Sin(a) * 1.5f);
            }
            if (!clear) { rejected[3]++; continue; }
            if (!Free(d, x, z, 3.6f)) { rejected[4]++; continue; }
            // Half the spots without a lip are skipped.
            float y = Ground(d, x, z);
            Vector3 outward = Vector3.zero;
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                // A lip is any of eight directions whose ground 3 m out is more than 3 m lower.
                // The summed directions give the lean, and spots with no lip pass only half the
                // time.
                if (Ground(d, x + Mathf.Cos(a) * 3f, z + Mathf.Sin(a) * 3f) < y - 3f)
                    outward += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            bool lip = outward.sqrMagnitude > 0.5f;
            if (!lip && d.R.Chance(0.5f)) { rejected[5]++; continue; }
            float yaw = lip ? Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg
                : d.R.Range(0f, 360f);
            var zone = d.L.ZoneAt(z, y);
            bool high = zone >= Zone.Gardens;
            // Lip trees in the Gardens zone or above: windswept 50%, cliff 25%, weeping 25%. Lower
            // lip trees: cliff or weeping at even odds. Trees with no lip: classic 45%, then twin
            // and weeping about 27.5% each.
            string arch = lip
                ? (high && d.R.Chance(0.5f) ? "windswept" : d.R.Chance(0.5f) ? "cliff" : "weeping")
                : (d.R.Chance(0.45f) ? "classic" : d.R.Chance(0.5f) ? "twin" : "weeping");
            // These trees always collide. The first 16 go in group 0, later ones in group 1.
            Put(d, Tree(d, arch), x, z, yaw, d.R.Range(0.85f, 1.12f), true, (byte)(planted >= 16 ? 1 : 0), 3.6f);
            planted++;
            if (lip) atLips++;
        }
        d.L.Report.Add($"massif groves: {planted} cherries on the massifs ({atLips} at step lips); rejected: off/wall/water {rejected[0]}, between groves {rejected[1]}, steep {rejected[2]}, on a way {rejected[3]}, crowded {rejected[4]}, no lip {rejected[5]}");
    }

    /// <summary>
    /// Scatters river stones, boulders, undergrowth and flowers off the ways.
    /// </summary>
    private static void Scatter(D d)
    {
        // 7000 random spots from z 56 to ZEnd, off the passage way. One roll, v, picks what goes
        // at each spot.
        for (int attempt = 0; attempt < 7000; attempt++)
        {
            float x = d.R.Range(-160f, 190f);
            float z = d.R.Range(56f, d.L.ZEnd);
            if (!OnOurTerrain(d, x, z)) continue;
            if (OnWay(d, x, z)) continue;
            bool water = IsWater(d, x, z);
            float slope = SlopeAt(d, x, z);
            float v = d.R.Value();
            bool clear = IsClear(d, x, z);

            if (water)
            {
                // In water, one spot in five gets a river rock sunk 0.4 m.
                if (v < 0.2f && Free(d, x, z, 1f))
                    Put(d, $"rock_river_{d.R.Range(0, 3)}", x, z, d.R.Range(0f, 360f),
                        d.R.Range(0.6f, 1.2f), true, 1, 1f, sink: 0.4f);
                continue;
            }

            if (slope > 40f) continue;
            // v under 0.22 gives a boulder, but only on clear ground. It is group 1 when scaled
            // above 1.1, else group 2. The radius and sink follow the scale: s 1.5 gives a 3.3 m
            // footprint and a 0.525 m sink, with a random tilt of up to 8°.
            if (v < 0.22f && Free(d, x, z, 2.5f))
            {
                float s = d.R.Range(0.7f, 1.6f);
                if (clear)
                    Put(d, $"rock_boulder_{d.R.Range(0, 4)}", x, z, d.R.Range(0f, 360f), s,
                        true, (byte)(s > 1.1f ? 1 : 2), 2.2f * s, d.R.Range(-8f, 8f), 0.35f * s);
            }
            else if (v < 0.55f && slope < 30f && Free(d, x, z, 1.2f))
            {
                // A boulder roll whose 2.5 m check fails falls through to this branch. One that
                // passes the check on ground that is not clear places nothing. Azalea has 60%
                // odds, fern the rest, and neither collides.
                Put(d, d.R.Chance(0.6f) ? "bush_azalea" : "fern_clump", x, z,
                    d.R.Range(0f, 360f), d.R.Range(0.7f, 1.3f), false, 2, 0.9f);
            }
            else if (v < 0.62f && z < d.L.ZValley && slope < 20f && Free(d, x, z, 0.6f))
            {
                // v from 0.55 to 0.62 below ZValley on gentle ground gives flowers. They are
                // checked against 0.6 m but record no footprint.
                Put(d, "grass_flowers", x, z, d.R.Range(0f, 360f), d.R.Range(0.8f, 1.2f),
                    false, 2, 0f);
            }
        }
    }

    /// <summary>
    /// Paints petal cover onto the petal grid: a falloff around every placed
    /// cherry, wider for the larger trees.
    /// </summary>
    private static void Petals(D d)
    {
        var G = d.L.Petals;
        foreach (var p0 in d.L.Props)
        {
            var p = p0;
            if (!p.Model.StartsWith("sakura_")) continue;
            // The base spread depends on the name: ancient 17 m, giant 13, shidare 9, young 3.5,
            // and 7 for any other cherry. It is then multiplied by 1.7 and by the scale, so a
            // classic at scale 1 spreads to 11.9 m.
            float size = p.Model.Contains("ancient") ? 17f : p.Model.Contains("giant") ? 13f :
                p.Model.Contains("shidare") ? 9f : p.Model.Contains("young") ? 3.5f : 7f;
            size *= 1.7f;                                  // the cover is wider than the crown
            size *= p.Scale;
            // r bounds a square of cells around the trunk. Cells beyond the spread are skipped.
            int r = Mathf.CeilToInt(size / G.Cell);
            int i0 = G.Ix(p.Pos.x), j0 = G.Jz(p.Pos.z);
            for (int dj = -r; dj <= r; dj++)
                for (int di = -r; di <= r; di++)
                {
                    int i = i0 + di, j = j0 + dj;
                    if (!G.In(i, j)) continue;
                    float t = Mathf.Sqrt(di * di + dj * dj) * G.Cell / size;
                    if (t > 1f) continue;
                    // Cover falls off as 1-t² with distance, times 0.75 plus a quarter of the
                    // noise. A cell 6 m from that classic has t ≈ 0.5 and gets about 0.75 before
                    // the noise factor. Max keeps the strongest tree at each cell, so overlapping
                    // trees do not add up.
                    float v = (1f - t * t) * (0.75f + 0.25f * d.N.Sample(i * 0.37f, j * 0.37f));
                    G[i, j] = Math.Max(G[i, j], Mathf.Clamp01(v));
                }
        }
    }

    /// <summary>
    /// Loot spots: none without offerings, at most sixteen kept from the other
    /// passes, then up to twelve more beside main nodes that have none near.
    /// </summary>
    private static void Loot(D d)
    {
        // Without offerings, every loot spot gathered by earlier passes is removed too.
        if (!d.In.Offerings)
        {
            d.L.LootSpots.Clear();
            return;
        }
        // Trims from the end, keeping the sixteen spots added first, which follow the order the
        // passes ran in.
        while (d.L.LootSpots.Count > 16)
            d.L.LootSpots.RemoveAt(d.L.LootSpots.Count - 1);
        // A separate stream keyed on the seed, so adding spots here does not shift the shared
        // stream.
        var r = Rng.For(d.L.Seed, "route-luggage");
        var taken = new List<Vector3>(d.L.LootSpots);
        int added = 0;
        foreach (var node in d.L.Nodes)
        {
            // Main nodes from z 70 to 45 m short of the summit, until twelve spots have been
            // added.
            if (!node.Main || node.Pos.z < 70f || node.Pos.z > d.L.EndPoint.z - 45f || added >= 12) continue;
            bool near = false;
            // A node with any spot within 26 m, measured in 3D, counts as already served.
            foreach (var q in taken)
                if ((q - node.Pos).sqrMagnitude < 26f * 26f) { near = true; break; }
            if (near) continue;
            for (int tries = 0; tries < 18; tries++)
            {
                // Eighteen tries at 1.6 to 5 m from the node. A spot must be dry, under 20°, have
                // 0.8 m free, lie off the route core and be within 1.6 m of the node's height.
                // Each new spot also serves later nodes through taken, and records no footprint.
                float a = r.Range(0f, 6.2832f);
                float rr = r.Range(1.6f, 5f);
                float x = node.Pos.x + Mathf.Cos(a) * rr;
                float z = node.Pos.z + Mathf.Sin(a) * rr;
                if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || SlopeAt(d, x, z) > 20f
                    || !Free(d, x, z, 0.8f) || OnRouteCore(d, x, z)) continue;
                float y = Ground(d, x, z);
                if (Mathf.Abs(y - node.Pos.y) > 1.6f) continue;
                var p = new Vector3(x, y, z);
                d.L.LootSpots.Add(p);
                taken.Add(p);
                added++;
                break;
            }
        }
        if (added > 0)
            d.L.Report.Add($"route luggage: {added} suitcases at rests beside the way");
    }

    /// <summary>Wind faces at the main climbs high on the mountain, blowing
    /// from the top of the climb out over its foot.</summary>
    private static void Wind(D d)
    {
        foreach (var link in d.L.Links)
        {
            // Only main climb links whose From node lies in the Gardens zone or above. Each adds
            // its midpoint and the horizontal direction from the To node toward the From node.
            // When the two nodes stand one above the other, Vector3.back is used.
            if (link.Kind != LinkKind.Climb || !link.Main) continue;
            var a = d.L.Nodes[link.From].Pos;
            if (d.L.ZoneAt(a.z, a.y) < Zone.Gardens) continue;
            var b = d.L.Nodes[link.To].Pos;
            var f = new Vector3(a.x - b.x, 0f, a.z - b.z);
            d.L.WindFaces.Add(((a + b) * 0.5f, f.sqrMagnitude > 0.01f ? f.normalized : Vector3.back));
        }
    }

    /// <summary>
    /// The forest floor: root fans at the grown cherries, then wayside hokora,
    /// fallen logs, stumps, sunken paving and moss mounds in noise clusters,
    /// then drifts of silver grass.
    /// </summary>
    private static void ForestFloor(D d)
    {
        var L = d.L;
        // This pass has its own stream and cluster noise keyed on the seed, so it does not shift
        // the shared stream.
        var rFloor = Rng.For(L.Seed, "forest-floor");
        var clusters = new Noise2(Hash.Mix(L.Seed, "forest-floor-clusters"));
        // Nothing is placed in the last 60 m before the summit.
        float zEnd = L.EndPoint.z - 60f;
        int trees = 0, logs = 0, stumps = 0, paving = 0, mounds = 0, hokoras = 0;

        // Root fans around the grown cherries, three around a giant.
        var monarchs = new List<Placement>();
        // The trees are copied first because Put appends to Props, and a List cannot change while
        // foreach walks it.
        foreach (var p in L.Props)
            if (p.Model.StartsWith("sakura_classic") || p.Model.StartsWith("sakura_giant")
                || p.Model.StartsWith("sakura_twin") || p.Model.StartsWith("sakura_weeping"))
                monarchs.Add(p);
        foreach (var pl in monarchs)
        {
            var p = pl;
            if (p.Pos.z > zEnd || !OnOurTerrain(d, p.Pos.x, p.Pos.z)) continue;
            // Giants get three fans; other large cherries get one at 75%.
            int n = p.Model.StartsWith("sakura_giant") ? 3 : rFloor.Chance(0.75f) ? 1 : 0;
            float bearing = rFloor.Range(0f, 360f);
            for (int k = 0; k < n; k++)
            {
                // Fans spread evenly from a random bearing with ±25° jitter, so the three fans of
                // a giant sit about 120° apart.
                float yaw = bearing + k * 360f / Math.Max(1, n) + rFloor.Range(-25f, 25f);
                float a = yaw * Mathf.Deg2Rad;
                float rr = 2.6f * p.Scale;
                // The check point lies 2.6 m times the scale out along the bearing, but the fan is
                // placed at the trunk and turned to the bearing. Its radius is 0, so it records no
                // footprint.
                float x = p.Pos.x + Mathf.Cos(a) * rr, z = p.Pos.z - Mathf.Sin(a) * rr;
                if (OnWay(d, x, z) || !IsClear(d, x, z) || IsWater(d, x, z)) continue;
                Put(d, $"root_sprawl_{1 + rFloor.Range(0, 2)}", p.Pos.x, p.Pos.z, yaw,
                    p.Scale * rFloor.Range(0.85f, 1.05f), true, 1, 0f, sink: 0.06f);
                trees++;
            }
        }

        // The floor proper: a jittered grid, each point kept by a chance that
        // rises with the cluster noise.
        var sums = new int[6];
        // A 3 m grid jittered by up to 1.2 m. sums tallies the first test each point fails.
        for (float z = 56f; z < zEnd; z += 3f)
        {
            for (float x = -150f; x < 180f; x += 3f)
            {
                float px = x + rFloor.Range(-1.2f, 1.2f), pz = z + rFloor.Range(-1.2f, 1.2f);
                if (!OnOurTerrain(d, px, pz)) { sums[0]++; continue; }
                if (!InsideWalls(d, px) || IsWater(d, px, pz) || OnWay(d, px, pz)) { sums[1]++; continue; }
                if (!IsClear(d, px, pz)) { sums[2]++; continue; }
                float slope = SlopeAt(d, px, pz);
                if (slope > 34f) { sums[3]++; continue; }
                // cluster maps the noise to 0.5+0.5n. The keep chance is 0.08+0.32·cluster²: 0.16
                // at cluster 0.5 and 0.40 at cluster 1.
                float cluster = 0.5f + 0.5f * clusters.Sample(px * 0.045f, pz * 0.045f);
                if (rFloor.Value() > 0.08f + 0.32f * cluster * cluster) { sums[4]++; continue; }
                sums[5]++;
                {
                // One roll picks a kind, but each branch has its own slope and space limits. A
                // roll that fails those limits falls through to the next branch. So a roll of 0.03
                // on 20° ground skips the hokora and the log and can still become a stump or a
                // mound.
                float roll = rFloor.Value();
                // Wayside hokora: a lone stone shrine under the trees with a
                // stone lantern beside it.
                if (roll < 0.04f && slope < 18f && Free(d, px, pz, 1.4f))
                {
                    float hy = rFloor.Range(0f, 360f);
                    Put(d, "hokora_stone", px, pz, hy, rFloor.Range(0.8f, 1f), true, 1, 1.8f, sink: 0.08f);
                    // The lantern goes 1.6 m off at the hokora's yaw plus 90°, using x = cos and z
                    // = -sin of that angle. It is skipped where that point is on the way, not
                    // clear or crowded.
                    float lr = (hy + 90f) * Mathf.Deg2Rad;
                    float lx = px + Mathf.Cos(lr) * 1.6f, lz = pz - Mathf.Sin(lr) * 1.6f;
                    if (!OnWay(d, lx, lz) && IsClear(d, lx, lz) && Free(d, lx, lz, 0.5f))
                        Put(d, "lantern_stone", lx, lz, hy, 0.8f, true, 1, 0.5f);
                    hokoras++;
                }
                else if (roll < 0.2f && slope < 16f && Free(d, px, pz, 2.2f))
                {
                    Put(d, "mossy_log", px, pz, rFloor.Range(0f, 360f), rFloor.Range(0.85f, 1.15f),
                        true, 1, 2.6f, sink: 0.12f + 0.04f * slope / 16f);
                    logs++;
                }
                else if (roll < 0.34f && slope < 28f && Free(d, px, pz, 1.6f))
                {
                    Put(d, "root_sprawl_0", px, pz, rFloor.Range(0f, 360f), rFloor.Range(0.8f, 1.1f),
                        true, 1, 2.4f, sink: 0.08f);
                    stumps++;
                }
                else if (roll < 0.56f && slope < 14f && Free(d, px, pz, 1.2f))
                {
                    Put(d, $"stone_slabs_{rFloor.Range(0, 2)}", px, pz, rFloor.Range(0f, 360f),
                        rFloor.Range(0.9f, 1.15f), true, 1, 1.8f, sink: 0.1f);
                    paving++;
                }
                else if (Free(d, px, pz, 1.2f))
                {
                    // Any remaining point with 1.2 m free becomes a moss mound.
                    Put(d, $"moss_mound_{rFloor.Range(0, 2)}", px, pz, rFloor.Range(0f, 360f),
                        rFloor.Range(0.75f, 1.2f), true, 1, 2f);
                    mounds++;
                }
                }
            }
        }

        // Silver grass in drifts that thicken as the noise rises.
        int grass = 0;
        // Silver grass uses a 2.2 m grid and its own noise. Below a drift of 0.02 there is none;
        // above it the chance is (drift-0.02)·2.2, times 0.6 under the bamboo theme. A drift of
        // 0.3 gives 0.62, or 0.37 with bamboo.
        var susuki = new Noise2(Hash.Mix(L.Seed, "susuki-drifts"));
        for (float z = 56f; z < zEnd; z += 2.2f)
        {
            for (float x = -150f; x < 180f; x += 2.2f)
            {
                float px = x + rFloor.Range(-0.9f, 0.9f), pz = z + rFloor.Range(-0.9f, 0.9f);
                if (!OnOurTerrain(d, px, pz) || !InsideWalls(d, px) || IsWater(d, px, pz) || OnWay(d, px, pz)) continue;
                if (SlopeAt(d, px, pz) > 30f) continue;
                float drift = susuki.Sample(px * 0.03f, pz * 0.03f);
                float scale = L.Theme == "bamboo" ? 0.6f : 1f;
                if (drift < 0.02f) continue;
                if (rFloor.Value() > (drift - 0.02f) * 2.2f * scale) continue;
                // Grass checks 0.4 m of space but records none, so tussocks can bunch up.
                if (!Free(d, px, pz, 0.4f)) continue;
                Put(d, "susuki_grass", px, pz, rFloor.Range(0f, 360f), rFloor.Range(0.8f, 1.2f),
                    false, 1, 0f, sink: 0.05f);
                grass++;
            }
        }
        L.Report.Add($"silver grass: {grass} tussocks in drifts");

        L.Report.Add($"forest floor: {trees} root fans at trees, {logs} fallen logs, " +
            $"{stumps} stumps, {paving} sunken paving, {mounds} moss mounds, {hokoras} wayside hokora");
    }

    /// <summary>
    /// Hero trees: up to four ancient o-zakura on rises well off the ways, up
    /// to five weeping giants at cliff rims, cherries to forage under them, and
    /// the statue beside the first ancient when there is no grotto.
    /// </summary>
    private static void HeroTrees(D d)
    {
        var L = d.L;
        // Placements draw from this stream. Forage uses another stream, set just before Fruit is
        // first called.
        var rHero = Rng.For(L.Seed, "hero-trees");
        Rng rc;
        int cherries;
        var lines = new List<Vector3>(L.RoutePath);
        foreach (var alt in L.AltRoutes) lines.AddRange(alt);
        float NearWay(float cx, float cz)
        {
            float best = float.MaxValue;
            // Checks every second point of the main and alternate routes and returns the
            // horizontal distance to the nearest.
            for (int i = 0; i < lines.Count; i += 2)
            {
                float dx = lines[i].x - cx, dz = lines[i].z - cz;
                float d2 = dx * dx + dz * dz;
                if (d2 < best) best = d2;
            }
            return Mathf.Sqrt(best);
        }
        // A hero spot must be ours and dry, off the passage way, no steeper than the given slope,
        // free for the given radius, and more than 55 m from either end in z.
        bool Ok(float gx, float gz, float slope, float free) =>
            OnOurTerrain(d, gx, gz) && !IsWater(d, gx, gz) && !OnWay(d, gx, gz)
            && SlopeAt(d, gx, gz) <= slope && Free(d, gx, gz, free)
            && gz > 55f && gz < L.EndPoint.z - 55f;

        // Ancient o-zakura: the breadth AROUND the spot matters more than the
        // spot itself, so candidates rank by how far they stand over their ring.
        var ozakura = new List<(float score, float x, float z)>();
        // A 6 m grid. Candidates must be 13 to 70 m from the nearest way.
        for (float gz = 60f; gz < L.EndPoint.z - 55f; gz += 6f)
        for (float gx = -150f; gx <= 180f; gx += 6f)
        {
            if (!Ok(gx, gz, 18f, 11f)) continue;
            float near = NearWay(gx, gz);
            if (near < 13f || near > 70f) continue;
            float here = Ground(d, gx, gz), ringSum = 0f; int samples = 0;
            // Takes the mean ground on a ring of twelve points 22 m out, 30° apart; at least six
            // of them must be on the grid. The spot must stand a metre or more above that mean.
            for (int k = 0; k < 12; k++)
            {
                float a = k * 0.5236f;
                float x = gx + Mathf.Cos(a) * 22f, z = gz + Mathf.Sin(a) * 22f;
                if (!d.G.Contains(x, z)) continue;
                ringSum += Ground(d, x, z); samples++;
            }
            if (samples < 6) continue;
            float delta = here - ringSum / samples;
            if (delta < 1f) continue;
            // The score adds up to 3 at random and subtracts 5 cm per metre from the way. A spot 4
            // m above its ring and 30 m from the way scores between 2.5 and 5.5.
            ozakura.Add((delta + rHero.Range(0f, 3f) - near * 0.05f, gx, gz));
        }
        ozakura.Sort((a, b) => b.score.CompareTo(a.score));
        var placedOzakura = new List<Vector2>();
        foreach (var (score, x, z) in ozakura)
        {
            // Up to four trees, each at least 70 m from the others and with 11 m still free. Each
            // records a 14 m footprint with a 0.7 m sink.
            if (placedOzakura.Count >= 4) break;
            bool tooClose = false;
            foreach (var q in placedOzakura)
                if ((q - new Vector2(x, z)).sqrMagnitude < 70f * 70f)
                { tooClose = true; break; }
            if (tooClose || !Free(d, x, z, 11f)) continue;
            Put(d, $"sakura_ancient_{rHero.Range(0, 2)}", x, z, rHero.Range(0f, 360f),
                rHero.Range(0.9f, 1.05f), true, 0, 14f, 0f, 0.7f);
            placedOzakura.Add(new Vector2(x, z));
        }

        // Weeping giants at cliff rims: spots ranked by the deepest drop close by.
        var rims = new List<(float delta, float x, float z)>();
        // A 4 m grid, 4 to 45 m from a way. The deepest drop among eight points 6 m out must reach
        // 7 m.
        for (float gz = 52f; gz < L.EndPoint.z - 45f; gz += 4f)
        for (float gx = -150f; gx <= 180f; gx += 4f)
        {
            if (!Ok(gx, gz, 16f, 6f)) continue;
            float near = NearWay(gx, gz);
            // Near a way, but not on it
            if (near < 4f || near > 45f) continue;
            float here = Ground(d, gx, gz), drop = 0f;
            for (int k = 0; k < 8; k++)
            {
                float a = k * 0.785f;
                float x = gx + Mathf.Cos(a) * 6f, z = gz + Mathf.Sin(a) * 6f;
                if (OnOurTerrain(d, x, z)) drop = Math.Max(drop, here - Ground(d, x, z));
            }
            if (drop < 7f) continue;
            // Drops count up to 25 m, plus up to 4 at random, less 10 cm per metre from the way.
            rims.Add((Math.Min(drop, 25f) + rHero.Range(0f, 4f) - near * 0.1f, gx, gz));
        }
        rims.Sort((a, b) => b.delta.CompareTo(a.delta));
        var placedRims = new List<Vector2>();
        // Scatters up to the given number of forage cherries at radius r0 to r1 around a tree,
        // with at most six tries per item. It reads rc and cherries, which are assigned before its
        // first call.
        void Fruit(Vector2 c, int trees, float r0, float r1)
        {
            int n = 0;
            for (int tries = 0; n < trees && tries < trees * 6; tries++)
            {
                float a = rc.Range(0f, 6.2832f), rr = rc.Range(r0, r1);
                float x = c.x + Mathf.Cos(a) * rr, z = c.y + Mathf.Sin(a) * rr;
                if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || SlopeAt(d, x, z) > 28f) continue;
                L.Forage.Add((new Vector3(x, Ground(d, x, z) + 0.12f, z), "SakuraSakuranbo"));
                n++; cherries++;
            }
        }
        foreach (var (delta, x0, z0) in rims)
        {
            // Up to five weeping giants, 45 m from each other and 25 m from any ancient.
            if (placedRims.Count >= 5) break;
            bool tooClose = false;
            foreach (var q in placedRims)
                if ((q - new Vector2(x0, z0)).sqrMagnitude < 45f * 45f)
                { tooClose = true; break; }
            foreach (var q in placedOzakura)
                if ((q - new Vector2(x0, z0)).sqrMagnitude < 25f * 25f)
                { tooClose = true; break; }
            if (tooClose || !Free(d, x0, z0, 6f)) continue;
            Put(d, $"sakura_shidare_{rHero.Range(0, 2)}", x0, z0, rHero.Range(0f, 360f),
                rHero.Range(0.9f, 1.1f), true, 0, 8f, 0f, 0.4f);
            placedRims.Add(new Vector2(x0, z0));
        }

        // Cherries under the ancients, and the statue beside the first of them
        // when there is no grotto.
        rc = Rng.For(L.Seed, "cherries");
        // Both locals that Fruit reads are set here. The cherry stream is keyed on the seed alone,
        // so the forage layout does not depend on how many draws the hero stream made.
        cherries = 0;
        foreach (var c in placedOzakura)
            Fruit(c, 4, 3.5f, 8f);
        // Only when there is no grotto. Twelve points at 30° steps, 5.5 m around the first
        // ancient, are tried; the first that is dry, off the way and under 14° takes the statue.
        // The statue is yawed along the line from trunk to statue. The loop ends once a statue is
        // set, and does not run if one was already set.
        if (L.Grotto == null && placedOzakura.Count > 0)
        for (int attempt = 0; attempt < 12 && L.Statue == null; attempt++)
        {
            var c = placedOzakura[0];
            float a = attempt * 0.5236f;
            float x = c.x + Mathf.Cos(a) * 5.5f, z = c.y + Mathf.Sin(a) * 5.5f;
            if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || OnWay(d, x, z) || SlopeAt(d, x, z) > 14f) continue;
            L.Statue = new Vector3(x, Ground(d, x, z), z);
            L.StatueYaw = Mathf.Atan2(x - c.x, z - c.y) * Mathf.Rad2Deg;
        }

        foreach (var c in placedRims)
            Fruit(c, 2, 2.5f, 5f);
        L.Report.Add($"cherries: {cherries} under the great trees");
        L.Report.Add($"hero trees: {placedOzakura.Count} ancient o-zakura ({ozakura.Count} spots), " +
            $"{placedRims.Count} weeping giants at cliff rims ({rims.Count} rims)");
    }

    /// <summary>
    /// The wayside goods: a daruma, dango plates, a chaya, wagasa racks,
    /// omamori stands, firefly jars and sometimes a tanuki beside the ways;
    /// any kind that found no spot tries the rests and glens, then the first
    /// alternate route.
    /// </summary>
    private static void ItemsPass(D d)
    {
        var L = d.L;
        // A separate stream keyed on the seed.
        var r = Rng.For(L.Seed, "items-pass");
        // A main route of fewer than 20 points gets no goods. OnWaySpot clamps indices to
        // 3..Count-4 and reads two points either side.
        if (L.RoutePath.Count < 20) return;
        var counts = new Dictionary<string, int>();
        var fails = new Dictionary<string, int>();
        var lines = new List<List<Vector3>> { L.RoutePath };
        lines.AddRange(L.AltRoutes);
        lines.AddRange(L.DeadEnds);

        // These tallies feed the two report lines at the end: placements per model, and rejections
        // per reason.
        void Miss(string m) { fails[m] = fails.TryGetValue(m, out var c) ? c + 1 : 1; }
        void Hit(string m) { counts[m] = counts.TryGetValue(m, out var c) ? c + 1 : 1; }
        // Horizontal distance to the nearest point of any main, alternate or dead-end line,
        // checked point by point.
        float NearWay(Vector3 at)
        {
            float best = float.MaxValue;
            foreach (var line in lines)
                foreach (var q in line)
                {
                    float dx = q.x - at.x, dz = q.z - at.z, dd = dx * dx + dz * dz;
                    if (dd < best) best = dd;
                }
            return Mathf.Sqrt(best);
        }
        // A spot must be on our terrain, clear of the ways, dry, gentle, free
        // and away from every loot spot; the good turns to face the given point.
        bool Drop(Vector3 at, float towardX, float towardZ, float radius,
            out Vector3 p, out float yaw)
        {
            p = at; yaw = 0f;
            // Goods with a radius of 0.7 m or less count as small. Small goods may sit 1.2 m plus
            // their radius from a line point and on slopes up to 20°. Larger goods need 1.8 m plus
            // their radius and at most 14°.
            bool strict = radius <= 0.7f;
            if (!OnOurTerrain(d, at.x, at.z)) { Miss("terrain"); return false; }
            // A spot is rejected for the way only when its cell is on the carved way and a line
            // point is that close. Off the carved way, nearness is not checked.
            if (OnWay(d, at.x, at.z) && NearWay(at) < radius + (strict ? 1.2f : 1.8f))
            { Miss("way"); return false; }
            if (IsWater(d, at.x, at.z)) { Miss("water"); return false; }
            if (SlopeAt(d, at.x, at.z) > (strict ? 20f : 14f)) { Miss("slope"); return false; }
            if (!Free(d, at.x, at.z, radius)) { Miss("occupied"); return false; }
            // Loot spots keep radius plus 1.1 m of clearance, measured horizontally.
            foreach (var q in L.LootSpots)
                if ((q.x - at.x) * (q.x - at.x) + (q.z - at.z) * (q.z - at.z)
                    < (radius + 1.1f) * (radius + 1.1f)) { Miss("suitcase"); return false; }
            var toward = new Vector3(towardX, 0f, towardZ) - at;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.back;
            // The yaw is taken from the direction from the given point to the spot. Vector3.back
            // is used when the two coincide.
            yaw = Mathf.Atan2(-toward.x, -toward.z) * Mathf.Rad2Deg;
            return true;
        }

        void Settle(string model, Vector3 p, float yaw, float radius, float sink)
        {
            // Goods wider than 0.7 m collide; smaller ones do not. All use scale 1 and group 0,
            // and every placement is tallied.
            Put(d, model, p.x, p.z, yaw, 1f, radius > 0.7f, 0, radius, 0f, sink);
            Hit(model);
        }
        // A spot beside a way at a 0-1 fraction of its length, tried at growing
        // offsets on either side.
        bool OnWaySpot(List<Vector3> way, float frac, string model, float radius, float sink)
        {
            // Offsets smaller than the radius plus 1.6 are skipped. A daruma (0.5) starts at 2.8
            // m, and a chaya (2.4) can only use 4.6, 5.8 or 7.2 m.
            float[] offs = { 2f, 2.8f, 3.6f, 4.6f, 5.8f, 7.2f };
            for (int tries = 0; tries < 10; tries++)
            {
                // The index is frac ±0.07 of the line, clamped to 3..Count-4. On a 100-point line,
                // frac 0.3 picks an index from 23 to 37.
                int i = Mathf.Clamp((int)((frac + r.Range(-0.07f, 0.07f)) * way.Count), 3, way.Count - 4);
                var c = way[i];
                if (c.z < 40f || c.z > L.EndPoint.z - 40f) { Miss("z"); continue; }
                // The direction runs from two points before to two after. A random side is tried
                // first at every offset, then the other side.
                var fwd = way[i + 2] - way[i - 2]; fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) continue;
                fwd.Normalize();
                float side = r.Chance(0.5f) ? 1f : -1f;
                foreach (var s in new[] { side, -side })
                    foreach (float o in offs)
                    {
                        if (o < radius + 1.6f) continue;
                        var p = c + new Vector3(fwd.z, 0f, -fwd.x) * (s * o);
                        // The ground at the spot must be within 1.3 m of the way point's height.
                        if (Math.Abs(Ground(d, p.x, p.z) - c.y) > 1.3f) { Miss("height"); continue; }
                        if (Drop(p, c.x, c.z, radius, out Vector3 at, out float yaw))
                        { Settle(model, at, yaw, radius, sink); return true; }
                    }
            }
            return false;
        }
        // A spot on a ring around a point, facing it.
        bool RingSpot(Vector3 c, float r0, float r1, string model, float radius, float sink)
        {
            // Thirty random tries on the ring. The ground must be within 1.3 m of the centre's
            // height.
            for (int tries = 0; tries < 30; tries++)
            {
                float a = r.Range(0f, 6.283f);
                float rr = r.Range(r0, r1);
                var p = new Vector3(c.x + Mathf.Cos(a) * rr, 0f, c.z + Mathf.Sin(a) * rr);
                if (Math.Abs(Ground(d, p.x, p.z) - c.y) > 1.3f) { Miss("height"); continue; }
                if (Drop(p, c.x, c.z, radius, out Vector3 at, out float yaw))
                { Settle(model, at, yaw, radius, sink); return true; }
            }
            return false;
        }

        // Daruma at a dead end, else along the main way.
        bool placed = false;
        // The daruma goes at the first dead end of at least three points whose tip ring takes it.
        // Otherwise it goes on the main way, 12 to 22% along.
        foreach (var dead in L.DeadEnds)
        {
            if (dead.Count >= 3 && RingSpot(dead[dead.Count - 1], 1.6f, 2.8f,
                "daruma", 0.5f, 0.02f))
            { placed = true; break; }
        }
        if (!placed)
            OnWaySpot(L.RoutePath, r.Range(0.12f, 0.22f), "daruma", 0.5f, 0.02f);

        // Dango plates at every rest and two along the main way.
        foreach (var (center, kind, _, _, _) in L.PassagePlaces)
            if (kind == "rest")
                RingSpot(center, 2.5f, 5.5f, "dango_plate", 0.6f, 0.04f);
        // These two plates are tried whatever happened at the rests.
        OnWaySpot(L.RoutePath, 0.3f, "dango_plate", 0.6f, 0.04f);
        OnWaySpot(L.RoutePath, 0.62f, "dango_plate", 0.6f, 0.04f);

        // A chaya along the main way, then wagasa racks, omamori stands and jars.
        foreach (var frac in new[] { 0.45f, 0.35f, 0.55f, 0.28f, 0.65f, 0.75f })
            if (OnWaySpot(L.RoutePath, frac, "chaya", 2.4f, 0.06f)) break;
        // Three racks under hanafubuki, two otherwise. Odd-numbered racks go on a random alternate
        // route when one exists. Each rack gets three tries, moving 8% further along each time.
        int wagasa = L.Theme == "hanafubuki" ? 3 : 2;
        for (int i = 0; i < wagasa; i++)
            for (int tries = 0; tries < 3; tries++)
            {
                var line = i % 2 == 1 && L.AltRoutes.Count > 0
                    ? L.AltRoutes[r.Range(0, L.AltRoutes.Count)] : L.RoutePath;
                if (OnWaySpot(line, 0.18f + i * 0.28f + tries * 0.08f, "wagasa_rack", 1.4f, 0.05f))
                    break;
            }
        // An omamori stand at the shrine, if a shrine centre was recorded. Then one more on the
        // main way, at the first of 86, 80 or 74% that works.
        if (L.ShrineCenter is { } sCenter)
            RingSpot(sCenter, 2.5f, 4.5f, "omamori_stand", 1f, 0.05f);
        foreach (var frac in new[] { 0.86f, 0.8f, 0.74f })
            if (OnWaySpot(L.RoutePath, frac, "omamori_stand", 1f, 0.05f)) break;
        // Four jars under misty or lanterns, two otherwise. Each jar uses an alternate route at
        // 40% odds.
        int jars = L.Theme == "misty" || L.Theme == "lanterns" ? 4 : 2;
        for (int i = 0; i < jars; i++)
            OnWaySpot(L.AltRoutes.Count > 0 && r.Chance(0.4f)
                ? L.AltRoutes[r.Range(0, L.AltRoutes.Count)]
                : L.RoutePath, r.Range(0.2f, 0.85f), "firefly_jar", 0.5f, 0.02f);
        // A tanuki, three times in four.
        if (r.Chance(0.75f))
        {
            foreach (var frac in new[] { 0.6f, 0.7f, 0.5f, 0.8f })
                if (OnWaySpot(L.RoutePath, frac, "tanuki", 0.9f, 0.04f)) break;
        }

        // Any kind still missing tries the rests and glens, then the first
        // alternate route (or the main way).
        foreach (var spot in new[] {
            ("chaya", 2.4f, 0.06f), ("wagasa_rack", 1.4f, 0.05f),
            ("omamori_stand", 1f, 0.05f), ("firefly_jar", 0.5f, 0.02f),
            ("dango_plate", 0.6f, 0.04f) })
        {
            // A kind with no placement at all tries the rests and glens, then the first alternate
            // route, or the main way when there is none. Daruma and tanuki have no such second
            // try.
            if (counts.ContainsKey(spot.Item1)) continue;
            foreach (var (center, kind, _, _, _) in L.PassagePlaces)
            {
                if (kind is not ("rest" or "glen")) continue;
                if (center.z <= 40f || center.z >= L.EndPoint.z - 40f) continue;
                if (RingSpot(center, 2f, 7f, spot.Item1, spot.Item2, spot.Item3)) break;
            }
            if (counts.ContainsKey(spot.Item1)) continue;
            foreach (var frac in new[] { 0.3f, 0.5f, 0.7f, 0.4f, 0.6f })
            {
                var line = L.AltRoutes.Count > 0 ? L.AltRoutes[0] : L.RoutePath;
                if (OnWaySpot(line, frac, spot.Item1, spot.Item2, spot.Item3)) break;
            }
        }
        var parts = new List<string>();
        foreach (var kv in counts) parts.Add($"{kv.Value} {kv.Key}");
        L.Report.Add($"shrine goods: {string.Join(", ", parts)}");
        var missed = new List<string>();
        foreach (var kv in fails) missed.Add($"{kv.Key} {kv.Value}");
        L.Report.Add($"shrine goods misses: {string.Join(", ", missed)}");
    }

    /// <summary>
    /// Pilgrim chains down the high end of climbs whose face drops sheer (no
    /// ledge below the top), then one or two rock arches over level stretches
    /// of the ways.
    /// </summary>
    private static void KusariArches(D d)
    {
        var L = d.L;
        // A separate stream keyed on the seed.
        var r = Rng.For(L.Seed, "kusari-arches");
        // Main climbs first.
        var climbs = new List<RouteLink>(L.Links);
        // The sort puts main links first.
        climbs.Sort((a, b) => b.Main.CompareTo(a.Main));
        foreach (var l in climbs)
        {
            // At most ten chains in all.
            if (L.Kusari.Count >= 10) break;
            if (l.Kind != LinkKind.Climb) continue;
            var aN = L.Nodes[l.From].Pos;
            var bN = L.Nodes[l.To].Pos;
            // lo and hi are the lower and the upper node. Climbs under 3.5 m, or whose top lies
            // outside z 45..EndPoint.z-30, are skipped.
            var lo = aN.y < bN.y ? aN : bN; var hi = aN.y < bN.y ? bN : aN;
            if (hi.y - lo.y < 3.5f || hi.z < 45f || hi.z > L.EndPoint.z - 30f) continue;
            var outw = new Vector2(lo.x - hi.x, lo.z - hi.z);
            if (outw.sqrMagnitude < 0.01f) continue;
            outw.Normalize();
            // Walk out from the top to the edge of its face.
            var wall = new Vector2(hi.x, hi.z);
            // From the top node, steps out toward the lower node in 0.25 m steps up to 5.75 m
            // while the ground stays within 1 m of the top. wall is the last such step. Its ground
            // is the chain's top, and the face must still drop 3.5 m to the lower node.
            for (float t = 0.25f; t < 6f; t += 0.25f)
            {
                var step = new Vector2(hi.x, hi.z) + outw * t;
                if (Ground(d, step.x, step.y) < hi.y - 1f) break;
                wall = step;
            }
            float footY = Ground(d, wall.x, wall.y);
            if (footY - lo.y < 3.5f) continue;
            // A ledge part way down gets no chain.
            bool hasLedge = false;
            // Ground 0.5 to 2.5 m beyond the edge, between 1.2 m above the lower node and 1.2 m
            // below the top and under 35°, is a ledge. A climb with a ledge gets no chain.
            for (float t = 0.5f; t < 3f; t += 0.5f)
            {
                var s = wall + outw * t;
                float gy = Ground(d, s.x, s.y);
                if (gy > lo.y + 1.2f && gy < footY - 1.2f && SlopeAt(d, s.x, s.y) < 35f)
                { hasLedge = true; break; }
            }
            if (hasLedge) continue;
            bool near = false;
            // Chains keep 12 m apart horizontally.
            foreach (var k in L.Kusari)
                if (new Vector2(k.Item1.x - wall.x, k.Item1.z - wall.y).sqrMagnitude < 12f * 12f)
                { near = true; break; }
            if (near) continue;
            // Each chain stores the top edge point, the outward direction and the bottom height.
            L.Kusari.Add((new Vector3(wall.x, footY, wall.y), outw, lo.y));
        }
        // One arch, or two at even odds.
        int arches = r.Chance(0.5f) ? 2 : 1, placedArch = 0;
        var archSpots = new List<Vector3>();
        // Arch spots along the main way and the alternates.
        var lines = new List<List<Vector3>> { L.RoutePath };
        lines.AddRange(L.AltRoutes);
        var cands = new List<(float score, Vector3 t, Vector3 fwd, int variant)>();
        foreach (var pts in lines)
        {
            // Every third point from the fifth to the fifth-last. The way must cover at least 1 m
            // horizontally between the points three back and three ahead, and rise no more than
            // 2.5 m between them.
            for (int j = 4; j < pts.Count - 4; j += 3)
            {
                var t = pts[j];
                if (t.z < 60f || t.z > L.EndPoint.z - 60f || IsWater(d, t.x, t.z)) continue;
                var fwd = pts[j + 3] - pts[j - 3];
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 1.0f || Math.Abs(pts[j + 3].y - pts[j - 3].y) > 2.5f) continue;
                fwd.Normalize();
                var side = new Vector3(fwd.z, 0f, -fwd.x);
                // Variant 0 reaches 7 m each side and stands 10 m high; variant 1 reaches 9 m and
                // stands 12.5 m.
                int variant = r.Range(0, 2);
                float span = variant == 0 ? 7f : 9f;
                float archHeight = variant == 0 ? 10f : 12.5f;
                // Both feet need free, dry ground near the way's height, off the ways.
                bool ok = true;
                float got = 0f;
                // Each foot must be ours, dry and 2.5 m free, with ground from 2 m below to 5 m
                // above the way point. No cell of a five-by-five grid at 1.1 m steps around it may
                // be on the carved way. got sums how far the feet stand off the way's height.
                foreach (float s in new[] { -1f, 1f })
                {
                    var endPoint = t + side * (span * s);
                    if (!OnOurTerrain(d, endPoint.x, endPoint.z) || IsWater(d, endPoint.x, endPoint.z)
                        || !Free(d, endPoint.x, endPoint.z, 2.5f)) { ok = false; break; }
                    float ey = Ground(d, endPoint.x, endPoint.z);
                    if (ey < t.y - 2f || ey > t.y + 5f) { ok = false; break; }
                    got += Math.Abs(ey - t.y);
                    for (float off = -2.2f; off <= 2.2f && ok; off += 1.1f)
                        for (float u = -2.2f; u <= 2.2f && ok; u += 1.1f)
                            if (OnWay(d, endPoint.x + side.x * off + fwd.x * u,
                                endPoint.z + side.z * off + fwd.z * u)) ok = false;
                }
                if (!ok) continue;
                // No ground rising into the opening between the feet.
                for (float across = -span + 3.5f; across <= span - 3.5f && ok; across += 1.5f)
                    if (Ground(d, t.x + side.x * across, t.z + side.z * across) > t.y + 2.5f) ok = false;
                // And nothing standing taller than the arch anywhere under it.
                for (float across = -span; across <= span && ok; across += 3f)
                    for (float along = -4f; along <= 4f && ok; along += 4f)
                    {
                        // Points every 3 m across the span, at 4 m before, at and 4 m after the
                        // way point, must not rise more than a metre above the arch's top over the
                        // way point.
                        var q = t + side * across + fwd * along;
                        if (d.G.Contains(q.x, q.z) && Ground(d, q.x, q.z) > t.y + archHeight + 1f) ok = false;
                    }
                if (!ok) continue;
                // The score is up to 4 at random minus got, so arches whose feet sit nearest the
                // way's height rank first. Feet 1 m and 3 m off score between -4 and 0.
                cands.Add((r.Range(0f, 4f) - got, t, fwd, variant));
            }
        }
        cands.Sort((a, b) => b.score.CompareTo(a.score));
        foreach (var (_, t, fwd, variant) in cands)
        {
            // Up to the chosen count, 90 m apart, with both feet still free at the time of
            // placing.
            if (placedArch >= arches) break;
            bool near = false;
            foreach (var q in archSpots)
                if ((q - t).sqrMagnitude < 90f * 90f) { near = true; break; }
            if (near) continue;
            // The foot offset (7 or 9 m), the same value as span above.
            float footOffset = variant == 0 ? 7f : 9f;
            var across = new Vector3(fwd.z, 0f, -fwd.x);
            if (!Free(d, t.x + across.x * footOffset, t.z + across.z * footOffset, 2.5f)
                || !Free(d, t.x - across.x * footOffset, t.z - across.z * footOffset, 2.5f)) continue;
            // The arch spans the way, aligned with it.
            Put(d, $"rock_arch_{variant}", t.x, t.z,
                Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 1f, true, 0, 0f, 0f, 0.3f);
            // The arch itself records no footprint (radius 0). Only its two feet are occupied, at
            // 3.2 m, leaving the opening between them unreserved.
            Occupy(d, t.x + across.x * footOffset, t.z + across.z * footOffset, 3.2f);
            Occupy(d, t.x - across.x * footOffset, t.z - across.z * footOffset, 3.2f);
            archSpots.Add(t);
            placedArch++;
        }
        L.Report.Add($"kusari and arches: {L.Kusari.Count} pilgrim chains on the climbs, " +
            $"{placedArch} rock arches over the ways ({cands.Count} spots)");
    }

    /// <summary>
    /// Dressing along the whole network: one senbon torii tunnel on a long
    /// level run, with fox statues at its entry and lanterns at its exit;
    /// lanterns, jizo and hokora beside the ways at intervals; and a hokora or
    /// jizo with a loot spot and forage at each dead end.
    /// </summary>
    private static void NetworkDress(D d)
    {
        var L = d.L;
        // A separate stream keyed on the seed.
        var r = Rng.For(L.Seed, "network-dress");
        // The whole active network: main way plus every alternate.
        var lines = new List<List<Vector3>> { new List<Vector3>(L.RoutePath) };
        lines.AddRange(L.AltRoutes);

        int gates = 0, gateways = 0, hints = 0, dead = 0;
        // Dressing stops 40 m before the summit.
        float atLower = L.EndPoint.z - 40f;
        // Level runs at least 9 m long, longest first.
        var synthLinks = new List<(List<Vector3> line, int a, int b)>();
        foreach (var pts in lines)
        {
            int run = -1;
            for (int j = 1; j < pts.Count; j++)
            {
                var cur = pts[j];
                // A step extends a level run when it is under 2.2 m long and rises under 0.55 m.
                // It must also lie between z 40 and atLower, on our ground, dry and under 20°. A
                // run opens at the point before the first good step and closes at the first bad
                // step or at the line's end. Runs of 9 m or more are kept.
                bool ok = (cur - pts[j - 1]).magnitude < 2.2f
                    && Math.Abs(cur.y - pts[j - 1].y) < 0.55f
                    && cur.z < atLower && cur.z > 40f && OnOurTerrain(d, cur.x, cur.z)
                    && !IsWater(d, cur.x, cur.z) && SlopeAt(d, cur.x, cur.z) < 20f;
                if (ok && run < 0) run = j - 1;
                if (!ok || j == pts.Count - 1)
                {
                    if (run >= 0)
                    {
                        float len = 0f;
                        for (int k = run + 1; k <= j - 1; k++) len += (pts[k] - pts[k - 1]).magnitude;
                        if (len >= 9f) synthLinks.Add((pts, run, j - 1));
                        run = -1;
                    }
                }
            }
        }
        // Runs are ordered longest first by point count, not by metres.
        synthLinks.Sort((a, b) => (b.b - b.a).CompareTo(a.b - a.a));
        var used = new List<Vector3>();
        // Only 60% of maps get a tunnel, and at most one is built.
        bool wantTunnels = r.Chance(0.6f);
        foreach (var s in synthLinks)
        {
            if (gateways >= 1) break;
            if (!wantTunnels) break;
            var pts = s.line; int ia = s.a, ib = s.b;
            var mid = pts[(ia + ib) / 2];
            bool dupMid = false;
            // A run whose middle lies within 50 m of a built tunnel's middle is skipped.
            foreach (var q in used)
                if ((q - mid).sqrMagnitude < 50f * 50f) { dupMid = true; break; }
            if (dupMid) continue;
            float sinceGate = 0f, tunnelLen = 0f; int tunnelGates = 0;
            const float tunstep = 0.25f;
            int propsBefore = L.Props.Count;
            Vector3 gFrom = Vector3.zero, gTo = Vector3.zero;
            Vector3 gOut = Vector3.forward, gOutTo = Vector3.forward;
            // Walks the run in 0.25 m steps and places a gate each time 2 m have passed. The 14 m
            // total is checked once per segment.
            for (int i = ia + 1; i <= ib && tunnelLen < 14f; i++)
            {
                var pa = pts[i - 1];
                var pb = pts[i];
                float len = (pb - pa).magnitude;
                for (float t = 0f; t < len; t += tunstep)    // a gate every 2 m, over at most 14 m
                {
                    sinceGate += tunstep; tunnelLen += tunstep;
                    if (sinceGate < 2f) continue;
                    sinceGate = 0f;
                    // The direction runs from up to three points back to two ahead, clamped to the
                    // run.
                    var p = Vector3.Lerp(pa, pb, t / Math.Max(len, 0.01f));
                    var back = pts[Math.Max(ia, i - 3)];
                    var ahead = pts[Math.Min(ib, i + 2)];
                    var fwd = new Vector3(ahead.x - back.x, 0f, ahead.z - back.z);
                    if (fwd.sqrMagnitude < 0.01f) continue;
                    fwd.Normalize();
                    var outw = new Vector3(fwd.z, 0f, -fwd.x);
                    // Both posts need ground near the way's height.
                    float gyL = Ground(d, p.x - outw.x * 1.1f, p.z - outw.z * 1.1f);
                    float gyR = Ground(d, p.x + outw.x * 1.1f, p.z + outw.z * 1.1f);
                    // Both posts, 1.1 m to each side, must find ground within 0.7 m of the way.
                    // The gate sits at the lower of the two less 5 cm, and records no footprint.
                    if (Math.Abs(gyL - p.y) > 0.7f || Math.Abs(gyR - p.y) > 0.7f)
                        continue;
                    L.Props.Add(new Placement("senbon_torii",
                        new Vector3(p.x, Mathf.Min(gyL, gyR) - 0.05f, p.z),
                        Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, r.Range(0.97f, 1.03f), true, 1, 0f));
                    // The first and last gates give the tunnel's entry and exit, with their
                    // directions.
                    if (tunnelGates == 0) { gFrom = p; gOut = fwd; }
                    gTo = p; gOutTo = fwd;
                    tunnelGates++;
                    gates++;
                }
            }
            // With fewer than four gates, everything added since propsBefore is removed, since
            // only gates were appended in between. The count is rolled back and the next run is
            // tried.
            if (tunnelGates < 4) { L.Props.RemoveRange(propsBefore, L.Props.Count - propsBefore); gates -= tunnelGates; continue; }
            gateways++;
            used.Add(mid);
            // Fox statues flanking the entry, stone lanterns flanking the exit
            int twin = 0;
            // The entry pair looks back out of the tunnel (-gOut) and the exit pair looks forward.
            // Each piece stands 1.4 m out from the end gate and 1.9 m to a side, only where the
            // ground is within 0.8 m of the way.
            foreach (var (here, nom) in new[] { (gFrom, -gOut), (gTo, gOutTo) })
            {
                var across = new Vector3(nom.z, 0f, -nom.x);
                foreach (float side in new[] { -1f, 1f })
                {
                    var at = here + nom * 1.4f + across * side * 1.9f;
                    if (OnOurTerrain(d, at.x, at.z) && !IsWater(d, at.x, at.z) && SlopeAt(d, at.x, at.z) < 25f
                        && Math.Abs(Ground(d, at.x, at.z) - here.y) <= 0.8f)
                    {
                        if (twin == 0)
                        {
                            // Fox statues are turned 180° from the outward direction, then offset
                            // by 12° in opposite senses for the two sides. twin 0 is the entry and
                            // twin 1 the exit.
                            float face = Mathf.Atan2(nom.x, nom.z) * Mathf.Rad2Deg + 180f - side * 12f;
                            Put(d, "kitsune_statue", at.x, at.z, face, 0.85f, true, 1, 0.7f, sink: 0.05f);
                        }
                        else
                            Put(d, "lantern_stone", at.x, at.z,
                                Mathf.Atan2(-across.x * side, -across.z * side) * Mathf.Rad2Deg, 0.8f, true, 1, 0.5f, sink: 0.05f);
                    }
                }
                twin++;
            }
        }
        var hintKinds = L.Theme == "lanterns"
            ? new[] { "lantern_post", "lantern_stone" }
            // Stone markers are placed as stone hokora.
            : new[] { "lantern_post", "jizo_group", "stone_marker", "lantern_stone" };
        // The spacing is 16 m under the lanterns theme and 30 m otherwise, scaled by
        // 0.8+0.6·Hardness. At hardness 0.5, 30 m becomes 33 m.
        float hintSpacing = (L.Theme == "lanterns" ? 16f : 30f) * (0.8f + 0.6f * L.Hardness);
        foreach (var line in lines)
        {
            float walked = 0f;
            for (int i = 1; i < line.Count; i++)
            {
                walked += (line[i] - line[i - 1]).magnitude;
                // walked resets only after a placement, so after a refused point the next point
                // tries again.
                if (walked < hintSpacing) continue;
                if (line[i].z > atLower || line[i].z < 56f) continue;
                var f = line[Math.Min(line.Count - 1, i + 2)] - line[Math.Max(0, i - 2)];
                f.y = 0f;
                if (f.sqrMagnitude < 0.01f) continue;
                f.Normalize();
                var outw = new Vector3(f.z, 0f, -f.x);
                float sgn = r.Chance(0.5f) ? 1f : -1f;
                // A hint goes 2.6 m to a random side. It must be ours, off the carved way, under
                // 22°, 1.2 m free and within 1.2 m of the way's height.
                var p = line[i] + outw * sgn * 2.6f;
                if (!OnOurTerrain(d, p.x, p.z) || OnWay(d, p.x, p.z)
                    || SlopeAt(d, p.x, p.z) > 22f || !Free(d, p.x, p.z, 1.2f)
                    || Math.Abs(Ground(d, p.x, p.z) - line[i].y) > 1.2f) continue;
                string kind = hintKinds[r.Range(0, hintKinds.Length)];
                // A stone_marker draw is placed as a hokora_stone.
                if (kind == "stone_marker") kind = "hokora_stone";
                float face = Mathf.Atan2(-outw.x * sgn, -outw.z * sgn) * Mathf.Rad2Deg;
                Put(d, kind, p.x, p.z, face + 180f, kind == "jizo_group" ? 0.8f : 1f, true, 1, 1.2f, sink: 0.06f);
                hints++;
                walked = 0f;
            }
        }
        // Offerings at every dead end: a small hokora or jizo, a loot spot and
        // a little forage, the end of the road marked for the players.
        foreach (var dline in L.DeadEnds)
        {
            // Ends of fewer than three points are skipped. The direction runs from the third-last
            // point to the tip, and is forward when the two coincide.
            if (dline.Count < 3) continue;
            var tip = dline[dline.Count - 1];
            var f = dline[dline.Count - 1] - dline[dline.Count - 3];
            f.y = 0f;
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f.Normalize();
            var at = tip + f * 1.2f;
            // The shrine stands 1.2 m beyond the tip. If that point is off our terrain or more
            // than 1 m from the tip's height, it stands on the tip instead.
            if (!OnOurTerrain(d, at.x, at.z) || Math.Abs(Ground(d, at.x, at.z) - tip.y) > 1f) at = tip;
            float face = Mathf.Atan2(-f.x, -f.z) * Mathf.Rad2Deg;
            // A stone hokora at 60%, otherwise a jizo group.
            bool stone = r.Chance(0.6f);
            Put(d, stone ? "hokora_stone" : "jizo_group", at.x, at.z, face + 180f,
                stone ? 0.9f : 0.75f, true, 1, 1.4f, sink: 0.06f);
            var across = new Vector3(f.z, 0f, -f.x);
            // The loot spot goes 0.4 m back from the tip and 1.1 m to one side. Three forage items
            // go within 1.5 m across and 0.5 to 1.5 m back. None of these record footprints.
            var spot = tip - f * 0.4f + across * 1.1f;
            L.LootSpots.Add(new Vector3(spot.x, Ground(d, spot.x, spot.z) + 0.05f, spot.z));
            for (int k = 0; k < 3; k++)
            {
                var p2 = tip + across * r.Range(-1.5f, 1.5f) - f * r.Range(0.5f, 1.5f);
                L.Forage.Add((new Vector3(p2.x, Ground(d, p2.x, p2.z) + 0.12f, p2.z),
                    r.Chance(0.5f) ? "Napberry" : "Mushroom Normie"));
            }
            dead++;
        }

        L.Report.Add($"network dressing: {gateways} torii tunnels ({gates} gates), " +
            $"{hints} way hints, {dead} dead-end rewards");
    }

    /// <summary>Is this spot on the passage's carved way?</summary>
    private static bool OnWay(D d, float x, float z)
    {
        var ways = d.L.PassageWay;
        // With no passage way mask, or off the grid, nothing counts as on the way.
        if (ways == null || !d.G.Contains(x, z)) return false;
        return ways[d.G.Idx(d.G.Ix(x), d.G.Jz(z))];
    }

    /// <summary>
    /// A NaN PassageZ0 means there is no passage. Otherwise the passage band is widened by 4 m at
    /// each end.
    /// </summary>
    private static bool InPassage(D d, float z) =>
        !float.IsNaN(d.L.PassageZ0) && z > d.L.PassageZ0 - 4f && z < d.L.PassageZ1 + 4f;

    /// <summary>
    /// Dresses the passage's places: trees, a shimenawa rock, lanterns and
    /// undergrowth in glens; ivy on the walls of clefts; cliff cherries, root
    /// curtains and a hokora on ledges; and at rests trees, the shrine with its
    /// lantern, ema rack, omikuji stand and fence, jizo, path stones and flowers.
    /// </summary>
    private static void PassageDress(D d)
    {
        var L = d.L;
        if (L.PassagePlaces.Count == 0) return;
        var rPass = Rng.For(L.Seed, "passage-dress");
        // Yaw in degrees of a horizontal direction stored as (x, z) in a Vector2.
        float Yaw(Vector2 dir) => Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
        int props = 0;
        int clefts = 0, ledges = 0, rests = 0;
        // Places through Put and counts every prop for the report.
        void PassProp(string model, Vector3 p, float yaw, float scale, bool collide, byte group,
            float radius, float sink = 0.15f)
        {
            Put(d, model, p.x, p.z, yaw, scale, collide, group, radius, 0f, sink);
            props++;
        }
        // allowWay lets rest furniture stand on the carved way.
        bool PassSpot(Vector3 p, float radius, bool allowWay = false) =>
            OnOurTerrain(d, p.x, p.z) && !IsWater(d, p.x, p.z)
            && (allowWay || !OnWay(d, p.x, p.z)) && Free(d, p.x, p.z, radius);
        // Each place carries a centre, a kind, a direction along it, b and an outward side vector.
        // b.x is used as the extent across the place and b.y as the extent along it.
        foreach (var (center, kind, dir, b, side2) in L.PassagePlaces)
        {
            var fwd = new Vector3(dir.x, 0f, dir.y);
            var perp = new Vector3(fwd.z, 0f, -fwd.x);
            var outward = new Vector3(side2.x, 0f, side2.y);
            switch (kind)
            {
                case "glen":
                {
                    // Trees along both sides of the glen.
                    for (int k = 0; k < 7; k++)
                    {
                        // Seven tries, alternating sides: 1.5 to 4 m inside the edge across, and
                        // at least 3 m inside each end along. Weeping 35%; classic about 45.5%,
                        // because a second draw must fall under 0.7; twin the rest.
                        float side = k % 2 == 0 ? -1f : 1f;
                        var p = center + perp * side * (b.x - rPass.Range(1.5f, 4f))
                            + fwd * rPass.Range(-b.y + 3f, b.y - 3f);
                        p.y = Ground(d, p.x, p.z);
                        if (!OnOurTerrain(d, p.x, p.z) || SlopeAt(d, p.x, p.z) > 22f
                            || !Free(d, p.x, p.z, 4f)) continue;
                        var model = rPass.Value() < 0.35f ? "weeping"
                            : rPass.Value() < 0.7f ? "classic" : "twin";
                        PassProp(Tree(d, model), p, rPass.Range(0f, 360f),
                            rPass.Range(0.95f, 1.2f), true, 0, 4.5f);
                    }
                    // One shimenawa rock at the side of the glen.
                    for (int k = 0; k < 6; k++)
                    {
                        float side = k % 2 == 0 ? 1f : -1f;
                        // Up to six tries, 3.2 m inside the edge and within the middle 80% of the
                        // length. The first acceptable spot takes the rock, turned toward the
                        // glen's centre line, and the loop ends.
                        var p = center + perp * side * (b.x - 3.2f)
                            + fwd * rPass.Range(-b.y * 0.4f, b.y * 0.4f);
                        if (!PassSpot(p, 2.4f)) continue;
                        if (SlopeAt(d, p.x, p.z) > 18f) continue;
                        PassProp("shimenawa_rock", p, Yaw(new Vector2(-perp.x * side, -perp.z * side)),
                            rPass.Range(0.9f, 1.15f), true, 0, 2.4f, 0.3f);
                        break;
                    }
                    // Lanterns in a pair: the avenue lit.
                    var lit = center - fwd * 8.5f;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // The pair stands 9.7 m behind the centre along the glen and 4.6 m to each
                        // side, both yawed 180° from the glen's direction.
                        var p = lit + perp * side * 4.6f - fwd * 1.2f;
                        if (!OnOurTerrain(d, p.x, p.z) || !Free(d, p.x, p.z, 0.8f)) continue;
                        PassProp("lantern_stone", p, Yaw(dir) + 180f, 1.05f, true, 0, 0.8f);
                    }
                    // Undergrowth along the glen's sides.
                    for (int k = 0; k < 10; k++)
                    {
                        float side = k % 2 == 0 ? -1f : 1f;
                        // Ten tries around the glen's edge, from 1 m inside to 2 m beyond it,
                        // anywhere along its length.
                        var p = center + perp * side * (b.x + rPass.Range(-1f, 2f))
                            + fwd * rPass.Range(-b.y, b.y);
                        if (!OnOurTerrain(d, p.x, p.z) || SlopeAt(d, p.x, p.z) > 35f
                            || !Free(d, p.x, p.z, 0.9f)) continue;
                        PassProp(rPass.Chance(0.55f) ? "fern_clump" : "bush_azalea",
                            p, rPass.Range(0f, 360f), rPass.Range(0.9f, 1.4f), false, 1, 0.9f);
                    }
                    break;
                }
                case "cleft":
                {
                    clefts++;
                    // Ivy where a cleft wall rises at least 3.5 m, ferns at its foot.
                    for (int k = 0; k < 4; k++)
                    {
                        float side = k % 2 == 0 ? -1f : 1f;
                        // Four samples 3.6 m out, alternating sides. From each, looks up to 5.5 m
                        // further out for ground more than 3 m above the sample's floor.
                        var p = center + fwd * rPass.Range(-b.y * 0.7f, b.y * 0.7f) + outward * side * 3.6f;
                        var wall = p;
                        float floor = Ground(d, p.x, p.z);
                        for (float t = 0f; t < 6f; t += 0.5f)
                        {
                            var q = p + outward * side * t;
                            if (Ground(d, q.x, q.z) > floor + 3f) { wall = q; break; }
                        }
                        if (wall == p) continue;
                        // The ivy sits 1.2 m past the first high point and needs 3.5 m of rise
                        // there. Its scale is rise/9 clamped to 0.6..1.1, so a 7.2 m wall gives
                        // 0.8. It is added directly at ground plus 5 cm, with no sink and no
                        // footprint, yawed back toward the cleft.
                        var ivy = wall + outward * side * 1.2f;
                        ivy.y = Ground(d, ivy.x, ivy.z);
                        if (ivy.y - floor < 3.5f) continue;
                        float yaw = Yaw(-side2 * side);
                        L.Props.Add(new Placement($"ivy_curtain_{k % 3}", ivy + Vector3.up * 0.05f, yaw,
                            Mathf.Clamp((ivy.y - floor) / 9f, 0.6f, 1.1f), false, 1, 0f));
                        props++;
                        var foot = p + outward * side * 0.6f;
                        if (OnOurTerrain(d, foot.x, foot.z))
                            PassProp("fern_clump", foot, rPass.Range(0f, 360f), rPass.Range(0.9f, 1.3f), false, 1, 0f);
                    }
                    break;
                }
                case "ledge":
                {
                    ledges++;
                    // Where a wall rises behind the ledge: a root curtain on it,
                    // and a cliff cherry beside the middle one.
                    for (int k = 0; k < 3; k++)
                    {
                        // Three points spaced 0.55·b.y along the ledge, 2.8 m out. Each looks up
                        // to 8.5 m further out for ground 5 m above the ledge centre and puts its
                        // curtain 1.5 m beyond that point.
                        var p = center + fwd * (b.y * (k - 1) * 0.55f) + outward * 2.8f;
                        float gy = Ground(d, center.x, center.z);
                        var q = p;
                        bool behind = false;
                        for (float back = 0f; back < 9f; back += 0.5f)
                        {
                            var at = p + outward * back;
                            if (Ground(d, at.x, at.z) > gy + 5f) { q = at + outward * 1.5f; behind = true; break; }
                        }
                        if (behind)
                        {
                            q.y = Ground(d, q.x, q.z);
                            float yv = Yaw(-side2);
                            // The middle point also gets a cliff cherry when 3 m is free. The
                            // cherry does not collide.
                            if (k == 1 && Free(d, q.x, q.z, 3f))
                            {
                                Put(d, $"sakura_cliff_{rPass.Range(0, 2)}", q.x, q.z, yv,
                                    rPass.Range(0.9f, 1.1f), false, 0, 3f, 0f, 0.3f);
                                props++;
                            }
                            // The curtain's scale is rise/11 clamped to 0.5..0.95. The variant
                            // cycles with the ledge count.
                            L.Props.Add(new Placement($"root_curtain_{(k + ledges) % 3}", q, yv,
                                Mathf.Clamp((q.y - gy) / 11f, 0.5f, 0.95f), false, 0, 0f));
                            props++;
                        }
                    }
                    // A hokora goes on odd-numbered ledges (the first, the third and so on), since
                    // ledges was already incremented.
                    if (ledges % 2 == 1)
                    {
                        var p = center + fwd * (b.y * 0.5f) + outward * 3.6f;
                        if (PassSpot(p, 1.4f) && SlopeAt(d, p.x, p.z) < 16f)
                            PassProp("hokora_stone", p, Yaw(-side2), 0.85f, true, 0, 1.4f, 0.08f);
                    }
                    for (int k = 0; k < 5; k++)
                    {
                        var p = center + fwd * rPass.Range(-b.y, b.y) + outward * rPass.Range(3.3f, 4.2f);
                        if (!OnOurTerrain(d, p.x, p.z) || !Free(d, p.x, p.z, 0.8f)) continue;
                        PassProp(rPass.Chance(0.5f) ? "bush_azalea" : "fern_clump", p,
                            rPass.Range(0f, 360f), rPass.Range(0.8f, 1.2f), false, 1, 0.8f);
                    }
                    break;
                }
                case "rest":
                {
                    var back = -fwd;
                    // The head of the rest stays free.
                    var head = center + fwd * (Math.Min(b.x, b.y) - 1.5f);
                    // The head is reserved with a 4.5 m footprint before anything else, so later
                    // furniture and later passes keep it open. It lies min(b.x, b.y)-1.5 m ahead
                    // of the centre.
                    Occupy(d, head.x, head.z, 4.5f);
                    var rear = center + back * (b.y * 0.55f);
                    // Trees alternate sides from rest to rest: weeping on even rests, classic on
                    // odd ones.
                    float side = rests % 2 == 0 ? 1f : -1f;
                    var tp = rear + perp * side * (b.x * 0.55f);
                    if (PassSpot(tp, 4f, true))
                        PassProp(Tree(d, rests % 2 == 0 ? "weeping" : "classic"), tp,
                            rPass.Range(0f, 360f), rPass.Range(1.15f, 1.35f), true, 0, 4.5f);
                    // The first rest holds the shrine.
                    if (rests == 0)
                    {
                        // The shrine goes 0.6·b.y behind the centre and a quarter of b.x toward
                        // -perp, facing along the rest. The lantern beside it is placed without a
                        // spot check.
                        var sp = center + back * (b.y * 0.6f) - perp * (b.x * 0.25f);
                        if (PassSpot(sp, 2.4f, true))
                        {
                            PassProp("shrine_small", sp, Yaw(dir), 1.15f, true, 0, 2.4f);
                            var lp = sp + fwd * 2.2f + perp * 1.6f;
                            PassProp("lantern_stone", lp, Yaw(dir), 0.9f, true, 0, 0.6f);
                            var ema = sp + perp * 2.8f + fwd * 0.4f;
                            if (PassSpot(ema, 1.6f, true) && SlopeAt(d, ema.x, ema.z) < 14f)
                                PassProp("ema_rack", ema, Yaw(dir), 1f, true, 0, 1.6f, 0.05f);
                            // The first of four fixed offsets that is free and under 16° takes the
                            // omikuji stand.
                            foreach (var off in new[] { -perp * 2.6f + fwd * 0.6f, -perp * 2.2f + fwd * 1.8f,
                                perp * 1.2f + fwd * 2.6f, fwd * 3.2f })
                            {
                                var op = sp + off;
                                if (PassSpot(op, 0.9f, true) && SlopeAt(d, op.x, op.z) < 16f)
                                {
                                    PassProp("omikuji_stand", op, Yaw(dir), 1f, true, 0, 0.9f, 0.05f);
                                    break;
                                }
                            }
                            var fence = sp + back * 1.7f;
                            if (OnOurTerrain(d, fence.x, fence.z) && !OnWay(d, fence.x, fence.z)
                                && SlopeAt(d, fence.x, fence.z) < 18f)
                                PassProp("bamboo_fence", fence, Yaw(dir), 1f, true, 1, 0f, 0.05f);
                            // The loot spot is 1.6 m ahead of the shrine. The shrine approach and
                            // centre set here are read by ItemsPass. RoutePlaces runs later and
                            // replaces them if it places its own shrine.
                            L.LootSpots.Add(new Vector3(sp.x + fwd.x * 1.6f, Ground(d, sp.x, sp.z) + 0.1f,
                                sp.z + fwd.z * 1.6f));
                            L.ShrineApproach = new Vector3(center.x, Ground(d, center.x, center.z), center.z);
                            L.ShrineCenter = new Vector3(sp.x, Ground(d, sp.x, sp.z), sp.z);
                        }
                    }
                    if (rests >= 1)
                    {
                        // From the second rest on, a jizo group goes behind the centre, to
                        // alternating sides.
                        var jp = center + back * (b.y * 0.55f) + perp * (rests % 2 == 0 ? -1f : 1f) * (b.x * 0.2f);
                        if (PassSpot(jp, 1.6f, true) && SlopeAt(d, jp.x, jp.z) < 14f)
                            PassProp("jizo_group", jp, Yaw(dir), 1.1f, true, 0, 1.6f, 0.08f);
                    }
                    // Path stones up the middle of the rest.
                    for (float t = 1.5f; t < Math.Min(b.x, b.y) - 2f; t += 1.6f)
                    {
                        // Path stones every 1.6 m, from 1.5 m up to 2 m short of min(b.x, b.y),
                        // only under 12°. They record no footprint.
                        var p = center + fwd * t;
                        if (SlopeAt(d, p.x, p.z) < 12f)
                            Put(d, "path_stones", p.x, p.z, Yaw(dir), 0.65f, false, 0, 0f, 0f, 0.04f);
                    }
                    // Flowers and ferns round the rim, away from its head.
                    for (int k = 0; k < 8; k++)
                    {
                        float a = rPass.Range(0f, 6.28f);
                        // Eight tries on an ellipse with radius b.x-1 along world x and b.y-1
                        // along world z, skipping points within 5 m of the head.
                        var p = center + new Vector3(Mathf.Cos(a) * (b.x - 1f), 0f, Mathf.Sin(a) * (b.y - 1f));
                        if ((p - head).magnitude < 5f) continue;
                        if (!OnOurTerrain(d, p.x, p.z) || !Free(d, p.x, p.z, 0.8f)) continue;
                        PassProp(rPass.Chance(0.5f) ? "grass_flowers" : "fern_clump", p,
                            rPass.Range(0f, 360f), rPass.Range(0.8f, 1.2f), false, 2, 0f);
                    }
                    rests++;
                    break;
                }
                default:
                    break;
            }
        }
        L.Report.Add($"passage dressing: {props} props ({clefts} clefts, {ledges} ledges, {rests} rests)");
    }

    /// <summary>Is any of six points on a circle of this radius on the way?</summary>
    private static bool NearWay(D d, float x, float z, float r)
    {
        for (float a = 0f; a < 6.28f; a += 1.05f)
            if (OnWay(d, x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r)) return true;
        return false;
    }

    /// <summary>How far the ground rises within 2.5 m of this spot.</summary>
    private static float WallFoot(D d, float x, float z)
    {
        // The highest rise among eight points at 45° steps. hi starts at 0, so downhill ground
        // gives 0, never a negative value.
        float here = Ground(d, x, z), hi = 0f;
        for (float a = 0f; a < 6.28f; a += 0.785f)
            hi = Mathf.Max(hi, Ground(d, x + Mathf.Cos(a) * 2.5f, z + Mathf.Sin(a) * 2.5f) - here);
        return hi;
    }

    /// <summary>Growth in the passage: plants in noise clusters (denser at the
    /// way's edges and at wall feet) with mushrooms, berries and roots to
    /// forage, and cliff cherries on rises overhanging the way.</summary>
    private static void PassageGrowth(D d)
    {
        var L = d.L;
        // Without a carved way or a passage there is nothing to grow.
        if (L.PassageWay == null || float.IsNaN(L.PassageZ0)) return;
        var r = Rng.For(L.Seed, "passage-growth");
        var clusters = new Noise2(Hash.Mix(L.Seed, "growth-clusters"));
        int plants = 0, edges = 0, canopy = 0, forage = 0;
        // Hardness 0 allows 75 forage items, 0.5 allows 57 and 1 allows 39.
        int forageCap = Mathf.RoundToInt(60f * (1.25f - 0.6f * L.Hardness));
        string[] mushrooms = { "Mushroom Normie", "Mushroom Cluster", "Mushroom Chubby", "Mushroom Lace",
            "Mushroom Normie Poison", "Mushroom Glow" };
        // The mushroom weights sum to 1 and are read as cumulative bands.
        float[] mushW = { 0.3f, 0.25f, 0.15f, 0.12f, 0.1f, 0.08f };
        // Walks the cumulative weights. v = 0.5 passes Normie (up to 0.3) and stops at Cluster (up
        // to 0.55). If rounding leaves v above the total, Normie is returned.
        string PickMushroom()
        {
            float v = r.Value();
            float acc = 0f;
            for (int i = 0; i < mushrooms.Length; i++)
            {
                acc += mushW[i];
                if (v <= acc) return mushrooms[i];
            }
            return mushrooms[0];
        }
        string[] berries = { "Kingberry Purple", "Kingberry Yellow", "Napberry", "Clusterberry Red", "Kingberry Green" };
        // A 1.6 m grid over the passage band ±4 m and x ±95, jittered by up to 0.7 m.
        for (float gz = L.PassageZ0 - 4f; gz < L.PassageZ1 + 4f; gz += 1.6f)
        {
            for (float gx = -95f; gx < 95f; gx += 1.6f)
            {
                float x = gx + r.Range(-0.7f, 0.7f);
                float z = gz + r.Range(-0.7f, 0.7f);
                if (!OnOurTerrain(d, x, z) || !InsideWalls(d, x) || IsWater(d, x, z) || OnWay(d, x, z)
                    || SlopeAt(d, x, z) > 36f) continue;
                float cluster = 0.5f + 0.5f * clusters.Sample(x * 0.07f, z * 0.07f);
                // Near the edge means a way cell on a circle of 1.6 m or 2.4 m.
                bool edge = NearWay(d, x, z, 1.6f) || NearWay(d, x, z, 2.4f);
                float foot = WallFoot(d, x, z);
                // Edge spots take 62%. Other spots take 0.18+0.55·cluster, plus 0.25 at a wall
                // foot over 3 m. At cluster 0.5 that is 0.455, or 0.705 at a wall foot.
                float chance = edge ? 0.62f : 0.18f + 0.55f * cluster + (foot > 3f ? 0.25f : 0f);
                if (r.Value() > chance) continue;
                float t = r.Value();
                string model;
                float scale;
                // At the edge: fern 35%, susuki 30%, flowers 20%, and smaller azaleas 15%. At a
                // wall foot: fern 45%, azalea 30%, mushrooms 15%, flowers 10%. In the open:
                // flowers, susuki, fern and azalea 20% each, then mushrooms and bamboo 10% each.
                if (edge)
                {
                    model = t < 0.35f ? "fern_clump" : t < 0.65f ? "susuki_grass" : t < 0.85f ? "grass_flowers" : "bush_azalea";
                    scale = model == "bush_azalea" ? r.Range(0.6f, 0.85f) : r.Range(0.75f, 1.2f);
                    edges++;
                }
                else if (foot > 3f)
                {
                    model = t < 0.45f ? "fern_clump" : t < 0.75f ? "bush_azalea" : t < 0.9f ? "mushrooms" : "grass_flowers";
                    scale = r.Range(0.9f, 1.5f);
                }
                else
                {
                    model = t < 0.2f ? "grass_flowers" : t < 0.4f ? "susuki_grass" : t < 0.6f ? "fern_clump"
                        : t < 0.8f ? "bush_azalea" : t < 0.9f ? "mushrooms" : "bamboo_grove";
                    scale = model == "bamboo_grove" ? r.Range(0.8f, 1.1f) : r.Range(0.85f, 1.35f);
                }
                // Bamboo keeps off the way's edge.
                if (model == "bamboo_grove" && (NearWay(d, x, z, 3f) || !Free(d, x, z, 2.4f))) continue;
                // Flowers and mushrooms go in group 2, the rest in group 1.
                byte group = (byte)(model == "grass_flowers" || model == "mushrooms" ? 2 : 1);
                // Plants record no footprint; only bamboo on clear ground collides.
                Put(d, model, x, z, r.Range(0f, 360f), scale, model == "bamboo_grove" && IsClear(d, x, z), group, 0f);
                plants++;
                // Once the cap is reached, plants still go in but forage stops.
                if (forage >= forageCap) continue;
                float y = Ground(d, x, z);
                // && binds tighter than ||, so mushroom clumps always try and any other wall-foot
                // plant tries 4% of the time. Each try gives one to three items of one kind within
                // 0.7 m, each counted against the cap.
                if (model == "mushrooms" || foot > 3f && r.Value() < 0.04f)
                {
                    int count = r.Range(1, 4);
                    string item = PickMushroom();
                    for (int k = 0; k < count && forage < forageCap; forage++, k++)
                    {
                        var off = r.InCircle(0.7f);
                        L.Forage.Add((new Vector3(x + off.x, Ground(d, x + off.x, z + off.y) + 0.12f, z + off.y), item));
                    }
                }
                else if (model == "bush_azalea" && !edge && r.Value() < 0.18f)
                {
                    // Berries come on about 18% of non-edge azaleas: one or two items, raised 0.55
                    // m times the scale above the ground.
                    string item = berries[r.Range(0, berries.Length)];
                    for (int count = r.Range(1, 3), k = 0; k < count && forage < forageCap; forage++, k++)
                    {
                        var off = r.InCircle(0.5f);
                        L.Forage.Add((new Vector3(x + off.x, y + 0.55f * scale, z + off.y), item));
                    }
                }
                else if (foot > 5f && r.Value() < 0.015f)
                {
                    // At walls over 5 m, 1.5% of plants leave a root (60%) or honeycomb.
                    L.Forage.Add((new Vector3(x, y + 0.1f, z), r.Value() < 0.6f ? "MedicinalRoot" : "Item_Honeycomb"));
                    forage++;
                }
            }
        }
        // Cherries on rises that overhang the way by 3-12 m, leaning over it.
        var placed = new List<Vector2>();
        // A 2.5 m grid over the passage and x ±60. Spots must be off the way by at least 1.5 m and
        // under 25°.
        for (float z = L.PassageZ0; z < L.PassageZ1; z += 2.5f)
        {
            for (float x = -60f; x < 60f; x += 2.5f)
            {
                if (!OnOurTerrain(d, x, z) || OnWay(d, x, z) || NearWay(d, x, z, 1.5f)) continue;
                float y = Ground(d, x, z);
                if (SlopeAt(d, x, z) > 25f) continue;
                var toward = Vector2.zero;
                bool found = false;
                // Twelve angles 0.52 rad apart at radii of 2 to 5 m. The first way cell 3 to 12 m
                // below sets the lean.
                for (float a = 0f; a < 6.28f && !found; a += 0.52f)
                {
                    for (float rr = 2f; rr <= 5f; rr++)
                    {
                        float px = x + Mathf.Cos(a) * rr;
                        float pz = z + Mathf.Sin(a) * rr;
                        if (!OnWay(d, px, pz)) continue;
                        float drop = y - Ground(d, px, pz);
                        if (drop < 3f || drop > 12f) continue;
                        toward = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        found = true;
                        break;
                    }
                }
                if (!found) continue;
                bool tooClose = false;
                foreach (var q in placed)
                    if ((q - new Vector2(x, z)).sqrMagnitude < 9f * 9f) { tooClose = true; break; }
                // Canopy trees keep 9 m from each other and need 2.5 m free.
                if (tooClose || !Free(d, x, z, 2.5f)) continue;
                float yaw = Mathf.Atan2(toward.x, toward.y) * Mathf.Rad2Deg;
                // Cliff 55%, then weeping and windswept about 22.5% each. The yaw follows the lean
                // ±15°, and these trees do not collide.
                string model = r.Value() < 0.55f ? $"sakura_cliff_{r.Range(0, 2)}"
                    : r.Value() < 0.5f ? $"sakura_weeping_{r.Range(0, 2)}"
                    : $"sakura_windswept_{r.Range(0, 2)}";
                Put(d, model, x, z, yaw + r.Range(-15f, 15f), r.Range(0.9f, 1.2f), false, 0, 2.5f, 0f, 0.3f);
                placed.Add(new Vector2(x, z));
                canopy++;
            }
        }
        L.Report.Add($"passage growth: {plants} ground plants ({edges} at the way's edges), {canopy} canopy trees over the ways, {forage} forage items");
    }

    /// <summary>Does a footprint of this half-width, reaching out along o,
    /// touch the way or the route (the route core only without a margin)?</summary>
    private static bool FootprintOnWay(D d, float x, float z, Vector2 o, float halfWidth, float reach, float margin = 1f)
    {
        // Samples a rectangle: across ±(halfWidth+0.5) in 0.6 m steps, and along o from 0.5 m
        // behind to reach+margin ahead in 0.5 m steps. Any sample on the carved way counts. So
        // does any sample on the widened route mask when the margin is positive, or on the route
        // core when it is zero.
        var side = new Vector2(o.y, -o.x);
        for (float s = -halfWidth - 0.5f; s <= halfWidth + 0.5f; s += 0.6f)
            for (float t = -0.5f; t <= reach + margin; t += 0.5f)
            {
                var p = new Vector2(x, z) + side * s + o * t;
                if (OnWay(d, p.x, p.y)) return true;
                if (d.G.Contains(p.x, p.y)
                    && (margin > 0f ? d.Route : d.RouteCore)[d.G.Idx(d.G.Ix(p.x), d.G.Jz(p.y))])
                    return true;
            }
        return false;
    }

    /// <summary>How far a crag model leans out past its base.</summary>
    private static float Reach(string model)
    {
        // Overhangs and buttresses lean farthest; unlisted models, column stacks included, get 2.2
        // m.
        if (model.StartsWith("rock_overhang") || model.StartsWith("rock_buttress")) return 3.8f;
        if (model.StartsWith("rock_massive")) return 3.3f;
        if (model.StartsWith("rock_fractured")) return 2.4f;
        return 2.2f;
    }

    private static bool OnRoute(D d, float x, float z) =>
        d.G.Contains(x, z) && d.Route[d.G.Idx(d.G.Ix(x), d.G.Jz(z))];

    private static bool OnRouteCore(D d, float x, float z) =>
        d.G.Contains(x, z) && d.RouteCore[d.G.Idx(d.G.Ix(x), d.G.Jz(z))];

    /// <summary>Rock crags on steep ground from the passage up the mountain:
    /// column stacks sized to the drop, or the crag kind's own rocks; set back
    /// as relief where the way runs just below, and never on the route's
    /// footprint.</summary>
    private static void PassageWalls(D d)
    {
        var L = d.L;
        if (L.PassageWay == null || float.IsNaN(L.PassageZ0)) return;
        var G = d.G;
        var r = Rng.For(L.Seed, "passage-walls");
        var cand = new List<(int i, int j)>();
        // Steep cells off the way.
        for (int j = G.Jz(Math.Min(L.PassageZ0 - 2f, 45f)); j <= G.Jz(L.EndPoint.z - 22f); j++)
            for (int i = 1; i < G.W - 1; i++)
            {
                // Cells on the carved way and the border rows are skipped, since central
                // differences need a neighbour on each side.
                if (L.PassageWay[G.Idx(i, j)] || j < 1 || j >= G.H - 1) continue;
                float gx = (G[i + 1, j] - G[i - 1, j]) / (2f * G.Cell);
                float gz = (G[i, j + 1] - G[i, j - 1]) / (2f * G.Cell);
                // A squared gradient under 9 is skipped, so only cells rising more than 3 m per
                // metre (about 72°) are candidates.
                if (gx * gx + gz * gz < 9f) continue;
                cand.Add((i, j));
            }
        // A Fisher-Yates shuffle on the pass's own stream, so candidates are tried in a seeded
        // random order rather than in scan order.
        for (int i = cand.Count - 1; i > 0; i--)
        {
            int k = r.Range(0, i + 1);
            (cand[i], cand[k]) = (cand[k], cand[i]);
        }
        var placed = new List<Vector2>();
        int relief = 0, standalone = 0;
        foreach (var (i, j) in cand)
        {
            float x = G.Xof(i), z = G.Zof(j);
            if (!OnOurTerrain(d, x, z)) continue;
            if (InPassage(d, z) && !InsideWalls(d, x)) continue;
            // Outside the passage band, a crag may stand up to 25 m beyond the walls. Inside the
            // band it must be within them.
            if (x < d.In.WallXMin - 25f || x > d.In.WallXMax + 25f) continue;
            // CragDensity, where given, is the chance of keeping a spot.
            if (L.CragDensity != null && r.Value() > L.CragDensity(x, z)) continue;
            bool tooClose = false;
            foreach (var q in placed)
                if ((q - new Vector2(x, z)).sqrMagnitude < 6.5f * 6.5f) { tooClose = true; break; }
            if (tooClose) continue;
            float dx = (G[i + 1, j] - G[i - 1, j]) / (2f * G.Cell);
            float dz = (G[i, j + 1] - G[i, j - 1]) / (2f * G.Cell);
            // dir points downhill. lo and hi are sampled 2.5 m downhill and uphill, and the drop
            // between them must reach 5 m.
            var dir = new Vector2(-dx, -dz).normalized;   // down the slope
            float lo = Ground(d, x + dir.x * 2.5f, z + dir.y * 2.5f);
            float hi = Ground(d, x - dir.x * 2.5f, z - dir.y * 2.5f);
            float drop = hi - lo;
            if (drop < 5f) continue;
            // Nothing up the slope on the way or the route core, and the foot is dry.
            if (OnWay(d, x - dir.x * 2.5f, z - dir.y * 2.5f) || OnWay(d, x - dir.x * 1.3f, z - dir.y * 1.3f)
                || OnRouteCore(d, x, z) || OnRouteCore(d, x - dir.x * 1.3f, z - dir.y * 1.3f)
                || OnRouteCore(d, x - dir.x * 2.5f, z - dir.y * 2.5f)
                || IsWater(d, x + dir.x * 2.5f, z + dir.y * 2.5f)) continue;
            // A way just below makes the crag relief beside it.
            bool asRelief = false;
            // A way cell 0.5 to 4 m downhill makes the crag relief set into the slope.
            for (float u = 0.5f; u <= 4f && !asRelief; u += 0.5f)
                asRelief = OnWay(d, x + dir.x * u, z + dir.y * u);
            int col = 0;
            // Takes the tallest column not exceeding the drop plus 1.5 m. A 10 m drop allows 6 and
            // 9 m, so it gets rock_columns_1, 9 m high and 7 m wide.
            for (int c = 0; c < ColumnH.Length; c++)
                if (ColumnH[c] <= drop + 1.5f) col = c;
            string asset = $"rock_columns_{col}";
            float height = ColumnH[col], width = ColumnW[col];
            int kind = L.CragKind != null ? L.CragKind(x, z) : 0;
            if (kind != 0 && !asRelief)
            {
                var set = kind == 1 ? Fractured : Massive;
                // The first rock that fits the drop plus 3 m is taken, and each later one that
                // fits replaces it at even odds. With none fitting, the first is used. Relief
                // crags keep the column stack.
                int pick = -1;
                for (int k = 0; k < set.Length; k++)
                    if (set[k].height <= drop + 3f && (pick < 0 || r.Value() < 0.5f))
                        pick = k;
                if (pick < 0) pick = 0;
                (asset, height, width) = set[pick];
            }
            // The scale stretches the rock to the drop plus half a metre, within 0.75..1.3. The 9
            // m column on a 10 m drop scales to about 1.17.
            float scale = Mathf.Clamp((drop + 0.5f) / height, 0.75f, 1.3f);
            // Wide rocks keep their own width apart.
            if (kind != 0 && !asRelief && width * scale > 9f)
            {
                bool crowded = false;
                float keep = width * scale * 0.8f;
                foreach (var q in placed)
                    if ((q - new Vector2(x, z)).sqrMagnitude < keep * keep) { crowded = true; break; }
                if (crowded) continue;
            }
            // A crag topping out over the slope must not stand above the route.
            if (!asRelief && lo - 0.6f + height * scale > hi - 0.3f)
            {
                bool blocked = false;
                for (float u = 1f; u <= 4.5f && !blocked; u += 0.5f)
                    blocked = OnRoute(d, x - dir.x * u, z - dir.y * u);
                if (blocked) continue;
            }
            // Relief is set 1.9 m back uphill. A standalone crag sits 0.2 m downhill of the cell.
            float back = asRelief ? 1.9f : -0.2f;
            float halfW = width * scale * 0.5f;
            // Relief tests a footprint with no reach against the route core only. A standalone
            // crag tests its lean (at least 2.4 m) plus a metre against the widened route.
            if (asRelief ? FootprintOnWay(d, x, z, dir, halfW, 0f, 0f)
                : FootprintOnWay(d, x, z, dir, halfW, Math.Max(2.4f, Reach(asset) * scale + 0.2f), 1f))
            {
                // A column stack may still stand as relief, set back.
                if (asRelief || !asset.StartsWith("rock_columns")) continue;
                asRelief = true;
                back = 1.9f;
                if (FootprintOnWay(d, x, z, dir, halfW, 0f, 0f)) continue;
            }
            // The base is 0.6 m below the low sample, with the yaw facing uphill and ±8° jitter.
            // Crags go straight into Props with no footprint in Occupied, so later Free checks do
            // not see them. placed only spaces crags from each other.
            var pos = new Vector3(x - dir.x * back, lo - 0.6f, z - dir.y * back);
            float yaw = Mathf.Atan2(-dir.x, -dir.y) * Mathf.Rad2Deg;
            L.Props.Add(new Placement(asset, pos, yaw + r.Range(-8f, 8f), scale, true, 0, 0f));
            placed.Add(new Vector2(x, z));
            if (asRelief) relief++; else standalone++;
        }
        L.Report.Add($"cliff crags: {placed.Count} weathered rock pieces ({relief} as relief beside the way, {standalone} standing out)");
    }

    /// <summary>
    /// Places along the main way through the forest: stepping stones at link
    /// ends and along walking links, one shrine clearing beside the way with a
    /// stone path to it, boulder groups off to the sides, and root and ivy
    /// curtains over drops on the open ground.
    /// </summary>
    private static void RoutePlaces(D d)
    {
        var L = d.L;
        // True when every grid-step sample in a square of the given radius is ours, inside the
        // walls, dry and, when asked, clear. The spread between its lowest and highest ground must
        // also be within relief.
        bool Footprint(float x, float z, float radius, bool clear, float relief)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            for (float dz = -radius; dz <= radius + 0.01f; dz += d.G.Cell)
                for (float dx = -radius; dx <= radius + 0.01f; dx += d.G.Cell)
                {
                    float px = x + dx, pz = z + dz;
                    if (!OnOurTerrain(d, px, pz) || !InsideWalls(d, px) || IsWater(d, px, pz)
                        || clear && !IsClear(d, px, pz))
                        return false;
                    float y = Ground(d, px, pz);
                    lo = Math.Min(lo, y);
                    hi = Math.Max(hi, y);
                }
            return hi - lo <= relief;
        }
        var rPlace = Rng.For(L.Seed, "route-places");
        int stones = 0, rocks = 0, lips = 0, shrines = 0;
        // Starting points far away, so the first distance tests always pass.
        var lastStrew = new Vector3(10000f, 0f, 0f);
        var lastRock = lastStrew;
        foreach (var link in L.Links)
        {
            if (!link.Main) continue;
            var a = L.Nodes[link.From].Pos;
            var b = L.Nodes[link.To].Pos;
            // Only main links ending between z 64 and ZValley+5, outside the passage.
            if (b.z < 64f || b.z > L.ZValley + 5f || InPassage(d, b.z)) continue;
            var f = new Vector3(b.x - a.x, 0f, b.z - a.z);
            float dist = f.magnitude;
            if (dist < 0.5f) continue;
            f /= dist;
            var across = new Vector3(f.z, 0f, -f.x);
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // A stepping stone at the link's end where the ground is level.
            if (link.Kind != LinkKind.Logs && Vector3.Distance(b, lastStrew) > 3f
                && Math.Abs(Ground(d, b.x, b.z) - b.y) < 0.35f
                && Footprint(b.x, b.z, 0.7f, false, 0.5f))
            {
                // A stepping stone goes at the link's end when the link is not logs and the node
                // lies within 0.35 m of the ground. The 0.7 m square must vary under 0.5 m, and
                // the last stone must be over 3 m away.
                Put(d, "rock_river_2", b.x, b.z, yaw, 0.65f, false, 0, 0f, 0f, 0.04f);
                lastStrew = b;
                stones++;
            }
            // Path stones along walking links, tilted with the ground.
            if (link.Kind == LinkKind.Walk)
            {
                // Along walk links, a path stone every 3.2 m. Points within 2.6 m of the last
                // stone are skipped, as are uneven squares and ground changing more than 0.65 m
                // over 2 m.
                for (float u = 1f; u < dist; u += 3.2f)
                {
                    var p = a + f * u;
                    if (Vector3.Distance(p, lastStrew) < 2.6f || !Footprint(p.x, p.z, 0.7f, false, 0.5f)) continue;
                    float behind = Ground(d, p.x - f.x, p.z - f.z);
                    float ahead = Ground(d, p.x + f.x, p.z + f.z);
                    if (Math.Abs(ahead - behind) > 0.65f) continue;
                    // The tilt follows the ground across 2 m: ground 0.4 m higher ahead gives
                    // -11.3°.
                    float tilt = -Mathf.Atan2(ahead - behind, 2f) * Mathf.Rad2Deg;
                    Put(d, "path_stones", p.x, p.z, yaw, 0.65f, false, 0, 1.3f, tilt, 0.04f);
                    lastStrew = p;
                    stones++;
                }
            }

            // One shrine clearing beside the way, reached over level ground.
            if (shrines == 0 && b.z > 100f && b.z < L.ZValley)
            {
                // The first main link ending between z 100 and ZValley tries both sides, 6.5 m
                // out. A side needs 5 m free and a clear 2.5 m square varying under 0.8 m. A walk
                // from 1 to 6 m across must also have no half-metre step changing height by more
                // than 0.45 m.
                for (int side = -1; side <= 1 && shrines == 0; side += 2)
                {
                    var p = b + across * (side * 6.5f);
                    if (!Free(d, p.x, p.z, 5f) || !Footprint(p.x, p.z, 2.5f, true, 0.8f)) continue;
                    bool okp = true;
                    float prevY = b.y;
                    for (float at = 1f; at <= 6f; at += 0.5f)
                    {
                        var op = b + across * (side * at);
                        if (!OnOurTerrain(d, op.x, op.z) || IsWater(d, op.x, op.z)) { okp = false; break; }
                        float gy = Ground(d, op.x, op.z);
                        if (Math.Abs(gy - prevY) > 0.45f) { okp = false; break; }
                        prevY = gy;
                    }
                    if (!okp) continue;
                    // faceYaw points from the shrine to the node. The shrine is turned 180° from
                    // it; the lantern keeps it.
                    float faceYaw = Mathf.Atan2(b.x - p.x, b.z - p.z) * Mathf.Rad2Deg;
                    Put(d, "shrine_small", p.x, p.z, faceYaw + 180f, 1.2f, true, 0, 5f);
                    var far = p + f * 1.9f - across * side * 1.5f;
                    Put(d, "lantern_moss", far.x, far.z, faceYaw, 1.1f, false, 0, 0f);
                    var deep = p - f * 2f;
                    Put(d, "fern_clump", deep.x, deep.z, yaw, 1.5f, false, 1, 0f);
                    // A stone path from the way out to the shrine.
                    for (float reach = 1f; reach < 6f; reach++)
                    {
                        // Stones go 1 to 5 m from the node toward the shrine, only under 20°. Each
                        // step reserves 1.8 m, so nothing later blocks the path.
                        var q = b + across * (side * reach);
                        Occupy(d, q.x, q.z, 1.8f);
                        if (SlopeAt(d, q.x, q.z) < 20f)
                            Put(d, "rock_river_2", q.x, q.z, yaw, 0.6f, false, 0, 0f, 0f, 0.03f);
                    }
                    // The view looks from 2 m back along the way, 1.7 m up, to an eye point 1.8 m
                    // above the shrine. The shrine approach and centre set here replace any set by
                    // PassageDress.
                    var eye = new Vector3(p.x, Ground(d, p.x, p.z) + 1.8f, p.z);
                    L.ShrineApproach = b;
                    L.ShrineCenter = eye - Vector3.up * 1.8f;
                    L.Views.Add(("21_shrine_rest", b + Vector3.up * 1.7f - f * 2f, eye));
                    L.Report.Add($"route place shrine: approach {b}, centre {p.x:F1}/{p.z:F1}");
                    shrines++;
                }
            }

            // Boulder groups off to the side with undergrowth at their feet.
            if (Vector3.Distance(b, lastRock) >= 12f && rocks < 12)
            {
                // At most twelve groups, each at least 12 m along the way from the last. The first
                // side whose 10 to 15 m offset has 6 m free and a clear 5 m square varying under
                // 10 m takes the group.
                for (int side = -1; side <= 1; side += 2)
                {
                    var c = b + across * (side * rPlace.Range(10f, 15f));
                    if (!Free(d, c.x, c.z, 6f) || !Footprint(c.x, c.z, 5f, true, 10f)) continue;
                    // Boulder variants cycle through four by count, at scale 1.8 with a 1.1 m
                    // sink.
                    Put(d, $"rock_boulder_{rocks % 4}", c.x, c.z, rPlace.Range(0f, 360f), 1.8f, true, 0, 6f,
                        rPlace.Range(-8f, 8f), 1.1f);
                    rocks++;
                    lastRock = b;
                    var foot = c - across * side * 3.2f;
                    Put(d, "fern_clump", foot.x, foot.z, yaw, 1.5f, false, 1, 0f);
                    Put(d, "bush_azalea", foot.x + f.x, foot.z + f.z, yaw, 1.2f, false, 1, 0f);
                    // The second rock group also frames a view from 2 m back along the way.
                    if (rocks == 2)
                    {
                        var eye = b - f * 2f;
                        eye.y = Ground(d, eye.x, eye.z) + 1.7f;
                        L.Views.Add(("20_forest_route", eye, new Vector3(c.x, Ground(d, c.x, c.z) + 2f, c.z)));
                    }
                    break;
                }
            }
        }
        // Root and ivy curtains hanging over drops on the open ground.
        for (int j = d.G.Jz(75f); j < d.G.Jz(L.ZValley + 25f); j += 4)
        {
            // Every fourth cell in x from -65 to 65 and in z from 75 to ZValley+25, up to 28 lips.
            for (int i = d.G.Ix(-65f); i < d.G.Ix(65f) && lips < 28; i += 4)
            {
                float x = d.G.Xof(i), z = d.G.Zof(j);
                if (!OnOurTerrain(d, x, z) || !IsClear(d, x, z) || IsWater(d, x, z) || InPassage(d, z)) continue;
                float y = Ground(d, x, z);
                // The first of eight directions (45° steps, x = sin and z = cos) whose ground 2 m
                // out is at least 4 m lower takes the lip, provided 2.7 m is free. It gets a root
                // curtain scaled drop/10 within 0.5..0.9 and an ivy curtain 8 cm above it, both
                // facing that way, and then reserves 3 m.
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    if (!d.G.Contains(x + dir.x * 3f, z + dir.z * 3f)) continue;
                    float drop = y - Ground(d, x + dir.x * 2f, z + dir.z * 2f);
                    if (drop < 4f || !Free(d, x, z, 2.7f)) continue;
                    float scale = Mathf.Clamp(drop / 10f, 0.5f, 0.9f);
                    L.Props.Add(new Placement($"root_curtain_{lips % 3}", new Vector3(x, y, z),
                        a * Mathf.Rad2Deg, scale, false, 0, 0f));
                    L.Props.Add(new Placement($"ivy_curtain_{lips % 3}", new Vector3(x, y + 0.08f, z),
                        a * Mathf.Rad2Deg, 1f, false, 1, 0f));
                    Occupy(d, x, z, 3f);
                    lips++;
                    break;
                }
            }
        }
        L.Report.Add($"route places: {stones} stone runs, {rocks} rock groups, {lips} root/ivy lips, {shrines} accessible shrine clearing(s)");
    }

    /// <summary>Slick moss patches on the ways at the brinks of the deepest
    /// drops, more with hardness, each sized to the level ground it lies on.</summary>
    private static void SlickMossPass(D d)
    {
        var L = d.L;
        var r = Rng.For(L.Seed, "slick-moss");
        // Hardness 0 wants 3 patches, 0.3 wants 5 and 1 wants 10.
        int want = 3 + Mathf.RoundToInt(Mathf.Clamp01(L.Hardness) * 7f);
        var lines = new List<List<Vector3>> { L.RoutePath };
        lines.AddRange(L.AltRoutes);
        var brinks = new List<(float score, Vector3 at, Vector2 outward)>();
        foreach (var line in lines)
        {
            // Every second point, except the first and last two, that lies on a carved-way cell,
            // ours, dry and under 30°. It must also lie more than 55 m from the start and 45 m
            // from the summit in z.
            for (int k = 2; k < line.Count - 2; k += 2)
            {
                var p = line[k];
                if (p.z < 55f || p.z > L.EndPoint.z - 45f || !OnOurTerrain(d, p.x, p.z)
                    || !OnWay(d, p.x, p.z) || IsWater(d, p.x, p.z) || SlopeAt(d, p.x, p.z) > 30f) continue;
                float here = Ground(d, p.x, p.z);
                float drop = 0f;
                var outward = Vector2.zero;
                // The deepest drop over eight directions at 3, 5 and 7 m, with its direction,
                // marks a brink when it reaches 4.5 m.
                for (int s = 0; s < 8; s++)
                {
                    float a = s * Mathf.PI / 4f;
                    var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    foreach (float dist in new[] { 3f, 5f, 7f })
                    {
                        float x = p.x + dir.x * dist;
                        float z = p.z + dir.y * dist;
                        if (!d.G.Contains(x, z)) continue;
                        float dd = here - Ground(d, x, z);
                        if (dd > drop) { drop = dd; outward = dir; }
                    }
                }
                if (drop < 4.5f) continue;
                // Drops count up to 30 m, plus up to 8 at random.
                brinks.Add((Math.Min(drop, 30f) + r.Range(0f, 8f), p, outward));
            }
        }
        brinks.Sort((a, b) => b.score.CompareTo(a.score));
        var placed = new List<Vector3>();
        foreach (var (_, at, outward) in brinks)
        {
            if (placed.Count >= want) break;
            bool near = false;
            foreach (var q in placed)
                if ((q - at).sqrMagnitude < 24f * 24f) { near = true; break; }
            // Patches keep 24 m apart and need 0.5 m free.
            if (near || !Free(d, at.x, at.z, 0.5f)) continue;
            int variant = r.Range(0, 3);
            float size = new[] { 1.7f, 2.1f, 1.4f }[variant];
            float y = Ground(d, at.x, at.z);
            float fit = 0f;
            // The largest scale is tried first. Twelve points on an ellipse, size·scale in x and
            // 80% of that in z, must all be within 0.6 m of the centre's height. Variant 1 (2.1)
            // at 1.05 probes about 2.2 m out. If none of the four scales fit, the patch is
            // skipped.
            foreach (float scale in new[] { 1.05f, 0.85f, 0.7f, 0.55f })
            {
                bool flat = true;
                for (int c = 0; c < 12 && flat; c++)
                {
                    float a = c * Mathf.PI / 6f;
                    float rr = size * scale;
                    float x = at.x + Mathf.Cos(a) * rr;
                    float z = at.z + Mathf.Sin(a) * rr * 0.8f;
                    flat = d.G.Contains(x, z) && Math.Abs(Ground(d, x, z) - y) < 0.6f;
                }
                if (flat) { fit = scale; break; }
            }
            if (fit <= 0f) continue;
            float yaw = Mathf.Atan2(outward.x, outward.y) * Mathf.Rad2Deg;
            // Placed with no footprint, non-colliding, sunk 2 cm and facing the drop.
            Put(d, $"slick_moss_{variant}", at.x, at.z, yaw, fit, false, 1, 0f, 0f, 0.02f);
            placed.Add(at);
        }
        L.Report.Add($"slick moss: {placed.Count} wet patches at the brink ({brinks.Count} brinks on the ways, hardness {L.Hardness:F2})");
    }

    /// <summary>The summit plateau: an ancient cherry at the front rim with
    /// the deepest drop, then trees, garden pieces and lanterns on level ground
    /// around the summit clearing.</summary>
    private static void SummitDress(D d)
    {
        var L = d.L;
        var E = L.EndPoint;
        var r = Rng.For(L.Seed, "summit");
        // A box around the summit point, ±36 m in x and from 26 m before to 28 m past it in z, is
        // left undressed.
        bool Reserved(float x, float z) => Math.Abs(x - E.x) < 36f && z > E.z - 26f && z < E.z + 28f;
        // Summit ground is read only from the outside heightfield. The spot must have one and be
        // within 35 m of the summit's height, and its four neighbours 2 m away must span under 1.6
        // m.
        bool Level(float x, float z, out float y)
        {
            y = d.In.External(x, z);
            if (float.IsNaN(y) || Math.Abs(y - E.y) > 35f) return false;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var (ox, oz) in new[] { (2f, 0f), (-2f, 0f), (0f, 2f), (0f, -2f) })
            {
                float h = d.In.External(x + ox, z + oz);
                if (float.IsNaN(h)) return false;
                lo = Math.Min(lo, h);
                hi = Math.Max(hi, h);
            }
            return hi - lo < 1.6f;
        }
        int trees = 0, garden = 0;
        float bestDrop = 0f, bestX = 0f, bestZ = 0f;
        // The front rim is scanned on a 3 m grid from 60 to 10 m before the summit, more than 16 m
        // from its x, with 12 m free. The drop is measured to the ground 9 m further toward the
        // start, taken as 30 m where there is none. The deepest spot wins, and its drop must
        // exceed 5 m.
        for (float z = E.z - 60f; z < E.z - 10f; z += 3f)
        {
            for (float x = E.x - 80f; x <= E.x + 80f; x += 3f)
            {
                if (Reserved(x, z) || Math.Abs(x - E.x) < 16f || !Level(x, z, out float y) || !Free(d, x, z, 12f)) continue;
                float below = d.In.External(x, z - 9f);
                float drop = float.IsNaN(below) ? 30f : y - below;
                if (drop > bestDrop)
                {
                    bestDrop = drop;
                    bestX = x;
                    bestZ = z;
                }
            }
        }
        if (bestDrop > 5f)
        {
            Put(d, $"sakura_ancient_{r.Range(0, 2)}", bestX, bestZ, r.Range(0f, 360f), 0.9f, true, 0, 14f, 0f, 0.7f);
            trees++;
        }
        // A 5 m grid over x ±150 and z from 80 m before to 95 m past the summit, jittered ±2 m.
        for (float z = E.z - 80f; z < E.z + 95f; z += 5f)
        {
            for (float x = E.x - 150f; x <= E.x + 150f; x += 5f)
            {
                float px = x + r.Range(-2f, 2f);
                float pz = z + r.Range(-2f, 2f);
                if (Reserved(px, pz) || !Level(px, pz, out _)) continue;
                float n = d.N.Sample(px * 0.035f + 21f, pz * 0.035f - 9f);
                float v = r.Value();
                // Noise above 0.15 with v under 0.22 tries a tree: classic 55%, weeping and twin
                // 22.5% each. A tree that finds no space leaves the spot empty. Otherwise, v under
                // 0.3 gives an azalea where the noise is positive, else a moss mound or a fern; v
                // from 0.3 to 0.31 gives a lantern.
                if (n > 0.15f && v < 0.22f)
                {
                    string arch = r.Chance(0.55f) ? "classic" : r.Chance(0.5f) ? "weeping" : "twin";
                    if (Free(d, px, pz, 5.5f))
                    {
                        Put(d, Tree(d, arch), px, pz, r.Range(0f, 360f), r.Range(0.95f, 1.25f), true, 0, 5.5f, 0f, 0.3f);
                        trees++;
                    }
                }
                else if (v < 0.3f)
                {
                    string model = n > 0f ? "bush_azalea" : r.Chance(0.6f) ? $"moss_mound_{r.Range(0, 2)}" : "fern_clump";
                    if (Free(d, px, pz, 1.6f))
                    {
                        Put(d, model, px, pz, r.Range(0f, 360f), r.Range(0.8f, 1.3f), false, 1, 1.6f, 0f, 0.1f);
                        garden++;
                    }
                }
                else if (v < 0.31f && Free(d, px, pz, 1.2f))
                {
                    Put(d, "lantern_stone", px, pz, r.Range(0f, 360f), 1f, true, 1, 1.2f, 0f, 0.05f);
                    garden++;
                }
            }
        }
        L.Report.Add($"summit: {trees} trees (front rim drop {bestDrop:F0} m), {garden} garden pieces on the plateau");
    }

    /// <summary>Theme touches: bamboo in place of some cherries, lantern
    /// strings over the ways, the shimenawa and a suzu frame at the largest
    /// giant, steaming vents with hot springs, bamboo shoots and koi.</summary>
    private static void ThemePass(D d)
    {
        var L = d.L;
        var r = Rng.For(L.Seed, "theme-pass");
        int changes = 0;
        // About 30% of classic, young and twin cherries outside the last 60 m become bamboo groves
        // in place. They keep collide and group but get no new footprint. One extra grove goes 4.5
        // m out at the first of four random angles that passes.
        if (L.Theme == "bamboo")
        {
            for (int i = 0; i < L.Props.Count; i++)
            {
                var p = L.Props[i];
                if (!(p.Model.StartsWith("sakura_classic") || p.Model.StartsWith("sakura_young")
                    || p.Model.StartsWith("sakura_twin")) || p.Pos.z > L.EndPoint.z - 60f || !r.Chance(0.3f)) continue;
                L.Props[i] = new Placement("bamboo_grove", p.Pos, r.Range(0f, 360f), r.Range(0.9f, 1.25f), p.Collide, p.Group, 0f);
                changes++;
                for (int k = 0; k < 4; k++)
                {
                    float a = r.Range(0f, 6.28f);
                    float x = p.Pos.x + Mathf.Cos(a) * 4.5f;
                    float z = p.Pos.z + Mathf.Sin(a) * 4.5f;
                    if (!OnOurTerrain(d, x, z) || OnWay(d, x, z) || !IsClear(d, x, z) || IsWater(d, x, z)
                        || SlopeAt(d, x, z) > 28f) continue;
                    Put(d, "bamboo_grove", x, z, r.Range(0f, 360f), r.Range(0.8f, 1.15f), true, 1, 2f);
                    changes++;
                    break;
                }
            }
        }
        // Lantern strings across the ways at intervals where both sides are level.
        bool lanterns = L.Theme == "lanterns";
        // The main route, plus the alternates under the lanterns theme, gets a string every 22 or
        // 40 m walked.
        var lines = new List<List<Vector3>> { new List<Vector3>(L.RoutePath) };
        if (lanterns) lines.AddRange(L.AltRoutes);
        float spacing = lanterns ? 22f : 40f;
        foreach (var line in lines)
        {
            float walked = 0f;
            for (int q = 2; q < line.Count - 2; q++)
            {
                walked += (line[q] - line[q - 1]).magnitude;
                if (walked < spacing || line[q].z < 40f || line[q].z > L.EndPoint.z - 40f) continue;
                var fwd = line[q + 2] - line[q - 2];
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) continue;
                fwd.Normalize();
                var side = new Vector3(fwd.z, 0f, -fwd.x);
                var t = line[q];
                float left = Ground(d, t.x - side.x * 3.5f, t.z - side.z * 3.5f);
                float right = Ground(d, t.x + side.x * 3.5f, t.z + side.z * 3.5f);
                // Both sides, 3.5 m out, must be dry and within 1.2 m of the way's height. The
                // string sits at the lower side less 10 cm, yawed along the way, with no
                // footprint.
                if (Math.Abs(left - t.y) > 1.2f || Math.Abs(right - t.y) > 1.2f
                    || IsWater(d, t.x - side.x * 3.5f, t.z - side.z * 3.5f)
                    || IsWater(d, t.x + side.x * 3.5f, t.z + side.z * 3.5f)) continue;
                L.Props.Add(new Placement("lantern_string", new Vector3(t.x, Math.Min(left, right) - 0.1f, t.z),
                    Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 1f, true, 1, 0f));
                changes++;
                walked = 0f;
            }
        }
        // The largest giant becomes the sacred tree.
        Placement? sacred = null;
        // The giant with the largest scale outside the last 60 m. On a tie, the first one found is
        // kept.
        foreach (var p in L.Props)
            if (p.Model.StartsWith("sakura_giant") && p.Pos.z < L.EndPoint.z - 60f
                && (sacred == null || p.Scale > sacred.Value.Scale))
                sacred = p;
        if (sacred is { } g)
        {
            L.Goshinboku = g.Pos;
            // The ring hangs 2.6 m times the scale up the trunk and is 1.45 times the tree's
            // scale.
            L.Props.Add(new Placement("shimenawa_ring", g.Pos + Vector3.up * 2.6f * g.Scale, r.Range(0f, 360f),
                1.45f * g.Scale, false, 0, 0f));
            // 36 tries at angles 0.52 rad apart, on rings of 5.5, 7 and 8.5 m (k/12 is integer
            // division). The first that passes gets a frame turned toward the trunk.
            for (int k = 0; k < 36; k++)
            {
                float a = k * 0.52f;
                float rr = 5.5f + k / 12 * 1.5f;
                float x = g.Pos.x + Mathf.Sin(a) * rr;
                float z = g.Pos.z - Mathf.Cos(a) * rr;
                if (!OnOurTerrain(d, x, z) || OnWay(d, x, z) || IsWater(d, x, z) || SlopeAt(d, x, z) > 16f
                    || !Free(d, x, z, 1.2f)) continue;
                float yaw = Mathf.Atan2(g.Pos.x - x, g.Pos.z - z) * Mathf.Rad2Deg;
                Put(d, "suzu_frame", x, z, yaw, 1f, true, 0, 1.6f, 0f, 0.05f);
                changes++;
                break;
            }
        }
        // Hot springs: up to five vents ringed with stones beside the ways.
        if (L.Onsen)
        {
            var ways = new List<List<Vector3>> { new List<Vector3>(L.RoutePath) };
            ways.AddRange(L.AltRoutes);
            // Up to 60 tries for up to five vents. Each tries 3.5 to 5.5 m to a random side of a
            // random way point at least four points from either end and 50 m from the ends in z.
            // Vents keep 30 m apart.
            for (int tries = 0; tries < 60 && L.Vents.Count < 5; tries++)
            {
                var way = ways[r.Range(0, ways.Count)];
                if (way.Count < 10) continue;
                int i = r.Range(4, way.Count - 4);
                var c = way[i];
                if (c.z < 50f || c.z > L.EndPoint.z - 50f) continue;
                var fwd = way[i + 2] - way[i - 2];
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) continue;
                fwd.Normalize();
                var side = new Vector3(fwd.z, 0f, -fwd.x) * (r.Chance(0.5f) ? 1f : -1f);
                var p = c + side * r.Range(3.5f, 5.5f);
                if (!OnOurTerrain(d, p.x, p.z) || OnWay(d, p.x, p.z) || IsWater(d, p.x, p.z)
                    || SlopeAt(d, p.x, p.z) > 14f || !Free(d, p.x, p.z, 1.6f)) continue;
                bool near = false;
                foreach (var v in L.Vents)
                    if ((v - p).sqrMagnitude < 30f * 30f) { near = true; break; }
                if (near) continue;
                p.y = Ground(d, p.x, p.z);
                // Seven small river stones go about 1 m around the vent with no footprints, then
                // one 1.6 m footprint covers the ring.
                for (int k = 0; k < 7; k++)
                {
                    float a = k / 7f * 6.283f + r.Range(-0.2f, 0.2f);
                    Put(d, $"rock_river_{r.Range(0, 3)}", p.x + Mathf.Cos(a) * 1f, p.z + Mathf.Sin(a) * 1f,
                        r.Range(0f, 360f), r.Range(0.35f, 0.5f), true, 1, 0f);
                }
                Occupy(d, p.x, p.z, 1.6f);
                L.Vents.Add(p);
                changes++;
            }
        }
        // Bamboo shoots beside some groves.
        int shoots = L.Theme == "bamboo" ? 6 : 3;
        int found = 0;
        foreach (var p in L.Props)
        {
            if (found >= shoots) break;
            if (p.Model != "bamboo_grove" || p.Pos.z < 50f || p.Pos.z > L.EndPoint.z - 50f) continue;
            for (int k = 0; k < 8; k++)
            {
                float a = r.Range(0f, 6.28f);
                float x = p.Pos.x + Mathf.Cos(a) * 3.5f;
                float z = p.Pos.z + Mathf.Sin(a) * 3.5f;
                if (!OnOurTerrain(d, x, z) || IsWater(d, x, z) || SlopeAt(d, x, z) > 14f) continue;
                bool near = false;
                foreach (var c in L.Critters)
                    if ((c.Item1 - new Vector3(x, 0f, z)).sqrMagnitude < 30f * 30f) { near = true; break; }
                if (near) break;
                L.Critters.Add((new Vector3(x, Ground(d, x, z), z), "takenoko"));
                found++;
                break;
            }
        }
        // Seven koi at the pool centre, 0.5 m under the water level, cycling through three
        // variants.
        if (L.Pool != null)
        {
            for (int k = 0; k < 7; k++)
                L.Props.Add(new Placement($"koi_{k % 3}", new Vector3(L.Pool.Center.x, L.Pool.Water - 0.5f, L.Pool.Center.z),
                    r.Range(0f, 360f), r.Range(0.8f, 1.2f), false, 1, 0f));
        }
        L.Report.Add($"theme pass ({L.Theme}{(L.Onsen ? " + hot springs" : "")}): {changes} changes");
    }
}
