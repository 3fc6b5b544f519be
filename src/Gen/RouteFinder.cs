using System;
using System.Collections.Generic;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>
    /// Proves the climb. A cheapest-path search over the terrain grid from the start to the
    /// temple's entry, in which a climb (the rise between two places to stand) never exceeds the
    /// input's MaxClimb, no single drop is deeper than MaxDrop, and water and chasms are crossed
    /// only by fording, a jump, a rope bridge or the log pool's logs; then on through the temple's
    /// own rests and links to the end. It writes the route's rests and links, the walked line, a
    /// few alternate ways and dead ends, the rope bridges and lianas over the gaps they cross, and
    /// marks the cells the decorator must keep clear.
    /// </summary>
    public static class RouteFinder
    {
        /// <summary>How a step enters a cell.</summary>
        enum Step : byte { Walk, Ford, Face, Jump, Rope, Logs }

        // A rest at least every this many metres walked.
        const float RestEvery = 10f;
        // A chasm lies at least GapDepth under both rims; it is jumped up to JumpGap across and
        // roped up to RopeGap.
        const float GapDepth = 4f, JumpGap = 4f, RopeGap = 16f;
        // The search ends this near the temple's entry; alternate ways and dead ends keep this far
        // off the ways already laid.
        const float EntryReach = 4.5f, Apart = 6f;
        // As the grotto's reachability: a drop deeper than this is not taken.
        const float MaxDrop = 8f;

        struct Label
        {
            public int Cell, Parent;
            public float Cost, Acc, Climb;
            public Step How;
        }

        sealed class Field
        {
            public HeightGrid G;
            // The walkable height: the terrain, or the vanilla rock where it stands higher.
            public float[] Y;
            // Flatter than 50 degrees: a place to stand and rest.
            public bool[] Stand;
            // Never entered: no height, beyond the walls, in a temple clearing or in deep water.
            public bool[] Shut;
            // River and pools: waded, and bridged by the decorator.
            public bool[] Wet;
            public float MaxClimb, WalkRise;
            // The log pool's crossing, from the near shore's cell to the ledge's.
            public int LogFrom = -1, LogTo = -1;
            public float LogY;

            public Vector3 Pos(int k) => new Vector3(G.Xof(k % G.W), Y[k], G.Zof(k / G.W));
        }

        /// <summary>Finds and writes the route; RouteValid says whether it reached the end, StuckAt
        /// where it stopped when not.</summary>
        public static void Solve(MountainLayout L, GenInput inp, TempleResult temple, Rng r, bool[] keepClear)
        {
            var f = Measure(L, inp, temple);
            var g = f.G;
            Vector3 entry = temple.Entry;
            var labels = new List<Label>();
            int from = g.Idx(g.Ix(L.StartPoint.x), g.Jz(L.StartPoint.z));
            // The start stands off the grid; the ground between is the game's own.
            float startDy = f.Y[from] - L.StartPoint.y, startRun = Flat(L.StartPoint, f.Pos(from));
            int found = -1, best = -1;
            if (!f.Shut[from] && Fits(f, KindOf(f, startDy, startRun), startDy))
                found = Search(f, labels, from,
                    k => f.Stand[k] && Flat(f.Pos(k), entry) <= EntryReach
                        && Fits(f, KindOf(f, entry.y - f.Y[k], Flat(f.Pos(k), entry)), entry.y - f.Y[k]),
                    entry, null, false, float.PositiveInfinity, out best);
            L.RouteValid = found >= 0;
            var path = best < 0 ? new List<Label>() : Trace(labels, found >= 0 ? found : best);

            int Node(Vector3 p, string note)
            {
                L.Nodes.Add(new RouteNode { Id = L.Nodes.Count, Pos = p, Zone = L.ZoneAt(p.z, p.y), Main = true, Note = note });
                return L.Nodes.Count - 1;
            }
            void Link(int a, int b, LinkKind kind, float climb, float gap) =>
                L.Links.Add(new RouteLink { From = a, To = b, Kind = kind, Climb = climb, Gap = gap, Main = true });

            int cur = Node(L.StartPoint, "start");
            L.RoutePath.Add(L.StartPoint);
            int curCell = -1, ropes = 0, jumps = 0, fords = 0;
            bool logs = false;
            if (path.Count > 0)
            {
                int foot = Node(f.Pos(from), "foot of the way");
                var kind = KindOf(f, startDy, startRun);
                Link(cur, foot, kind, kind == LinkKind.Climb ? startDy : 0f, 0f);
                cur = foot;
                curCell = from;
            }
            // Closes the run since the last rest with a rest at this cell.
            void Close(int cell, LinkKind kind, float climb, string note)
            {
                if (cell == curCell) return;
                int n = Node(f.Pos(cell), note);
                bool across = kind == LinkKind.Jump || kind == LinkKind.Bridge || kind == LinkKind.Logs;
                Link(cur, n, kind, climb, across ? Flat(f.Pos(curCell), f.Pos(cell)) : 0f);
                cur = n;
                curCell = cell;
            }
            LinkKind? run = null;
            float walked = 0f;
            for (int s = 1; s < path.Count; s++)
            {
                var st = path[s];
                int prev = path[s - 1].Cell;
                L.RoutePath.Add(f.Pos(st.Cell));
                switch (st.How)
                {
                    case Step.Ford:
                        if (run == LinkKind.Walk) Close(prev, LinkKind.Walk, 0f, "bank");
                        if (run != LinkKind.Bridge) fords++;
                        run = LinkKind.Bridge;
                        break;
                    case Step.Walk:
                        // Out of the water onto the far bank: the ford is one link, bridged later.
                        if (run == LinkKind.Bridge) { Close(st.Cell, LinkKind.Bridge, 0f, "across the water"); run = null; walked = 0f; break; }
                        run = LinkKind.Walk;
                        walked += Flat(f.Pos(prev), f.Pos(st.Cell));
                        if (walked >= RestEvery) { Close(st.Cell, LinkKind.Walk, 0f, "rest"); run = null; walked = 0f; }
                        break;
                    case Step.Face:
                        if (run == LinkKind.Walk || run == LinkKind.Bridge) Close(prev, run.Value, 0f, "foot of a face");
                        run = LinkKind.Climb;
                        walked = 0f;
                        // A face ends on the first place to stand; it went up or down as a whole.
                        if (f.Stand[st.Cell])
                        {
                            bool up = f.Y[st.Cell] > f.Y[curCell];
                            Close(st.Cell, up ? LinkKind.Climb : LinkKind.Drop, st.Climb,
                                up ? $"top of a {st.Climb:F1} m climb" : "foot of a drop");
                            run = null;
                        }
                        break;
                    default:
                        if (run != null) Close(prev, run.Value, 0f, "rim");
                        run = null;
                        walked = 0f;
                        LinkKind kind = st.How == Step.Jump ? LinkKind.Jump : st.How == Step.Rope ? LinkKind.Bridge : LinkKind.Logs;
                        if (st.How == Step.Rope)
                        {
                            L.Bridges.Add(new BridgePlan { From = f.Pos(prev), To = f.Pos(st.Cell), Style = "rope", Main = true });
                            ropes++;
                        }
                        if (st.How == Step.Jump) jumps++;
                        if (st.How == Step.Logs) logs = true;
                        Close(st.Cell, kind, st.Climb, st.How == Step.Jump ? "over a gap" : st.How == Step.Rope ? "over a rope bridge" : "over the logs");
                        break;
                }
            }
            if (run != null && path.Count > 0) Close(path[path.Count - 1].Cell, run.Value, path[path.Count - 1].Climb, L.RouteValid ? "before the temple" : "stuck");

            if (L.RouteValid)
            {
                float dy = entry.y - f.Y[curCell];
                var kind = KindOf(f, dy, Flat(f.Pos(curCell), entry));
                int en = Node(entry, "temple entry");
                Link(cur, en, kind, kind == LinkKind.Climb ? dy : 0f, 0f);
                L.RoutePath.Add(entry);
                // The temple's rests follow its entry, so its links index them from there.
                for (int q = 1; q < temple.Rests.Count; q++) Node(temple.Rests[q], "temple");
                foreach (var (a, b, how, climb) in temple.Links) Link(en + a, en + b, how, climb, 0f);
                int end = Node(L.EndPoint, "end");
                Link(en + Math.Max(0, temple.Rests.Count - 1), end, LinkKind.Walk, 0f, 0f);
            }
            else
                L.StuckAt = path.Count > 0 ? f.Pos(path[path.Count - 1].Cell) : L.StartPoint;
            foreach (var l in L.Links)
            {
                L.RouteMaxClimb = Math.Max(L.RouteMaxClimb, l.Climb);
                if (l.Kind == LinkKind.Climb) L.RouteClimbs++;
            }

            if (L.RouteValid) Branches(L, f, path, r, labels);

            // The ways stay free: a cell either side of every point walked.
            var lines = new List<List<Vector3>> { L.RoutePath };
            lines.AddRange(L.AltRoutes);
            lines.AddRange(L.DeadEnds);
            foreach (var line in lines)
                foreach (var p in line)
                {
                    if (!g.Contains(p.x, p.z)) continue;
                    int i = g.Ix(p.x), j = g.Jz(p.z);
                    for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                            if (g.In(i + di, j + dj)) keepClear[g.Idx(i + di, j + dj)] = true;
                }
            L.Report.Add(L.RouteValid
                ? $"route: proved, {L.Nodes.Count} rests, {L.RouteClimbs} climbs, max climb {L.RouteMaxClimb:F1} m of {inp.MaxClimb:F1}, " +
                  $"{jumps} jumps, {ropes} rope bridges, {fords} fords{(logs ? ", over the logs" : "")}; " +
                  $"{L.AltRoutes.Count} alternate ways, {L.DeadEnds.Count} dead ends, {L.Lianas.Count} lianas"
                : $"route: stuck at {L.StuckAt} after {L.RoutePath.Count} cells, max climb {L.RouteMaxClimb:F1} m of {inp.MaxClimb:F1}");
        }

        /// <summary>Heights, footing, water and the cells never entered.</summary>
        static Field Measure(MountainLayout L, GenInput inp, TempleResult temple)
        {
            var g = L.Terrain;
            int n = g.W * g.H;
            var f = new Field
            {
                G = g, Y = new float[n], Stand = new bool[n], Shut = new bool[n], Wet = new bool[n],
                MaxClimb = inp.MaxClimb,
                // As the grotto's reachability: flat ground forgives a step of one and a half 50
                // degree cells.
                WalkRise = Mathf.Tan(50 * Mathf.Deg2Rad) * g.Cell * 1.5f,
            };
            for (int j = 0; j < g.H; j++)
                for (int i = 0; i < g.W; i++)
                {
                    int k = g.Idx(i, j);
                    float x = g.Xof(i), ext = inp.External(x, g.Zof(j));
                    f.Y[k] = float.IsNaN(ext) ? g[i, j] : Math.Max(g[i, j], ext);
                    f.Shut[k] = float.IsNaN(f.Y[k]) || x < inp.WallXMin + 1f || x > inp.WallXMax - 1f;
                }
            float upCos = Mathf.Cos(50 * Mathf.Deg2Rad);
            for (int j = 0; j < g.H; j++)
                for (int i = 0; i < g.W; i++)
                {
                    // Central differences, one-sided at the border, as HeightGrid.Normal.
                    int i0 = Math.Max(i - 1, 0), i1 = Math.Min(i + 1, g.W - 1);
                    int j0 = Math.Max(j - 1, 0), j1 = Math.Min(j + 1, g.H - 1);
                    float sx = (f.Y[g.Idx(i1, j)] - f.Y[g.Idx(i0, j)]) / ((i1 - i0) * g.Cell);
                    float sz = (f.Y[g.Idx(i, j1)] - f.Y[g.Idx(i, j0)]) / ((j1 - j0) * g.Cell);
                    f.Stand[g.Idx(i, j)] = 1f / Mathf.Sqrt(1f + sx * sx + sz * sz) >= upCos;
                }

            var w = L.Water;
            for (int q = 0; q < w.River.Count; q++) Disc(g, w.River[q], w.Width[q] * 0.5f + 0.6f, f.Wet);
            foreach (var (p, rad) in w.Pools) Disc(g, p, rad, f.Wet);
            if (L.Pool is { } pool && pool.HalfWidth > 0 && pool.HalfLength > 0)
            {
                // The log pool is deep: never waded, only crossed on its logs.
                float hw = pool.HalfWidth, hl = pool.HalfLength;
                for (int j = g.Jz(pool.Center.z - hl * 1.2f); j <= g.Jz(pool.Center.z + hl * 1.2f); j++)
                    for (int i = g.Ix(pool.Center.x - hw * 1.2f); i <= g.Ix(pool.Center.x + hw * 1.2f); i++)
                    {
                        float dx = Math.Abs(g.Xof(i) - pool.Center.x) / hw, dz = Math.Abs(g.Zof(j) - pool.Center.z) / hl;
                        if (Mathf.Pow(Mathf.Pow(dx, 4) + Mathf.Pow(dz, 4), 0.25f) <= 1.1f) f.Shut[g.Idx(i, j)] = true;
                    }
                if (g.Contains(pool.Near.x, pool.Near.z) && g.Contains(pool.Far.x, pool.Far.z))
                {
                    f.LogFrom = g.Idx(g.Ix(pool.Near.x), g.Jz(pool.Near.z));
                    f.LogTo = g.Idx(g.Ix(pool.Far.x), g.Jz(pool.Far.z));
                    f.LogY = pool.Near.y;
                }
            }

            // The temple's clearings stay clear of the way too, but for the ground at its entry.
            foreach (var (lo, hi) in temple.Clear)
                for (int j = g.Jz(lo.z); j <= g.Jz(hi.z); j++)
                    for (int i = g.Ix(lo.x); i <= g.Ix(hi.x); i++)
                    {
                        int k = g.Idx(i, j);
                        float x = g.Xof(i), z = g.Zof(j);
                        if (x < lo.x || x > hi.x || z < lo.z || z > hi.z || f.Y[k] < lo.y - 2f || f.Y[k] > hi.y) continue;
                        if (Flat(f.Pos(k), temple.Entry) > EntryReach) f.Shut[k] = true;
                    }
            return f;
        }

        static void Disc(HeightGrid g, Vector3 c, float radius, bool[] mark)
        {
            int rr = Mathf.CeilToInt(radius / g.Cell);
            int ci = g.Ix(c.x), cj = g.Jz(c.z);
            for (int j = cj - rr; j <= cj + rr; j++)
                for (int i = ci - rr; i <= ci + rr; i++)
                    if (g.In(i, j) && new Vector2(g.Xof(i) - c.x, g.Zof(j) - c.z).magnitude <= radius)
                        mark[g.Idx(i, j)] = true;
        }

        /// <summary>
        /// A* over the cells. Each label keeps the climb made since the last place to stand, and a
        /// cell keeps every label that no other beats on both cost and climb. Returns the goal's
        /// label, or -1 with best at the label that came nearest the target.
        /// </summary>
        static int Search(Field f, List<Label> labels, int from, Func<int, bool> goal, Vector3? target,
            float[] extra, bool walkOnly, float reach, out int best)
        {
            var g = f.G;
            var front = new List<int>[f.Y.Length];
            var dead = new List<bool>();
            var open = new SortedSet<(float, int)>();
            Vector3 origin = f.Pos(from);
            labels.Clear();
            float H(int k) => target is { } t ? Flat(f.Pos(k), t) : 0f;
            void Offer(int parent, int to, Step how, float cost, float acc, float climb)
            {
                var here = front[to] ??= new List<int>();
                foreach (int o in here)
                    if (labels[o].Cost <= cost + 0.01f && labels[o].Acc <= acc + 0.05f) return;
                here.RemoveAll(o =>
                {
                    bool beaten = labels[o].Cost >= cost && labels[o].Acc >= acc;
                    if (beaten) dead[o] = true;
                    return beaten;
                });
                labels.Add(new Label { Cell = to, Parent = parent, Cost = cost, Acc = acc, Climb = climb, How = how });
                dead.Add(false);
                here.Add(labels.Count - 1);
                open.Add((cost + H(to), labels.Count - 1));
            }
            Offer(-1, from, Step.Walk, 0f, 0f, 0f);
            best = 0;
            float nearest = float.MaxValue;
            while (open.Count > 0)
            {
                var top = open.Min;
                open.Remove(top);
                int li = top.Item2;
                if (dead[li]) continue;
                var at = labels[li];
                if (goal != null && goal(at.Cell)) { best = li; return li; }
                float h = H(at.Cell);
                if (h < nearest) { nearest = h; best = li; }
                int i = at.Cell % g.W, j = at.Cell / g.W;
                float y0 = f.Y[at.Cell];
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        if (di == 0 && dj == 0 || !g.In(i + di, j + dj)) continue;
                        int to = g.Idx(i + di, j + dj);
                        if (f.Shut[to] || Flat(f.Pos(to), origin) > reach) continue;
                        float dh = f.Y[to] - y0;
                        float run = g.Cell * (di != 0 && dj != 0 ? 1.4142f : 1f);
                        float add = (extra != null ? extra[to] : 0f) + (f.Wet[to] ? 4f : 0f);
                        if (f.Stand[at.Cell] && f.Stand[to] && Math.Abs(dh) <= f.WalkRise)
                        {
                            if (walkOnly && f.Wet[to]) continue;
                            Offer(li, to, f.Wet[to] ? Step.Ford : Step.Walk, at.Cost + run + 0.5f * Math.Max(0f, dh) + add, 0f, 0f);
                            continue;
                        }
                        if (walkOnly) continue;
                        // Up or down a face: the rise adds up until the next place to stand.
                        float climb = at.Acc + Math.Max(0f, dh);
                        if (climb > f.MaxClimb || -dh > MaxDrop) continue;
                        Offer(li, to, Step.Face, at.Cost + run + 2f + 3f * Math.Abs(dh) + add, f.Stand[to] ? 0f : climb, climb);
                    }
                if (walkOnly || !f.Stand[at.Cell]) continue;
                // Over a chasm: from a rim straight out to the nearest place to stand across it.
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        if (di == 0 && dj == 0) continue;
                        float stepLen = g.Cell * (di != 0 && dj != 0 ? 1.4142f : 1f);
                        float low = float.MaxValue;
                        for (int s = 2; s * stepLen <= RopeGap; s++)
                        {
                            if (!g.In(i + di * s, j + dj * s)) break;
                            float mid = f.Y[g.Idx(i + di * (s - 1), j + dj * (s - 1))];
                            if (!(mid < y0 - 1.5f)) break;
                            low = Math.Min(low, mid);
                            int to = g.Idx(i + di * s, j + dj * s);
                            float y1 = f.Y[to];
                            if (f.Shut[to] || !f.Stand[to] || y1 < y0 - 3f || y1 > y0 + 1f || low > Math.Min(y0, y1) - GapDepth) continue;
                            float gap = s * stepLen;
                            bool jump = gap <= JumpGap;
                            Offer(li, to, jump ? Step.Jump : Step.Rope,
                                at.Cost + gap + (jump ? 3f : 12f) + (extra != null ? extra[to] : 0f), 0f, Math.Max(0f, y1 - y0));
                            break;
                        }
                    }
                // Across the log pool on its logs, then up onto the ledge.
                if (at.Cell == f.LogFrom && !f.Shut[f.LogTo] && f.Y[f.LogTo] - f.LogY <= f.MaxClimb)
                    Offer(li, f.LogTo, Step.Logs, at.Cost + Flat(f.Pos(at.Cell), f.Pos(f.LogTo)) + 4f, 0f, Math.Max(0f, f.Y[f.LogTo] - f.LogY));
            }
            return -1;
        }

        static List<Label> Trace(List<Label> labels, int li)
        {
            var path = new List<Label>();
            for (; li >= 0; li = labels[li].Parent) path.Add(labels[li]);
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Alternate ways, which leave the route and join it again further up, with the gaps they
        /// cross hung with lianas or rope bridges; and dead ends, short walks off the route to a
        /// spot of their own.
        /// </summary>
        static void Branches(MountainLayout L, Field f, List<Label> path, Rng r, List<Label> labels)
        {
            var g = f.G;
            int n = f.Y.Length, m = path.Count;
            var near = new bool[n];
            foreach (var st in path) Disc(g, f.Pos(st.Cell), Apart, near);
            var extra = new float[n];
            for (int t = 0; t < 2 && m >= 60; t++)
            {
                int i0 = r.Range(m / 8, m / 2), i1 = Math.Min(m - 1, i0 + r.Range(m / 6, m / 3));
                while (i0 < i1 && !f.Stand[path[i0].Cell]) i0++;
                while (i1 > i0 && !f.Stand[path[i1].Cell]) i1--;
                if (i1 - i0 < 20) continue;
                Vector3 a = f.Pos(path[i0].Cell), b = f.Pos(path[i1].Cell);
                // Keeping to the ways already laid costs, but for near the two ends.
                for (int k = 0; k < n; k++)
                    extra[k] = near[k] && Flat(f.Pos(k), a) > 10f && Flat(f.Pos(k), b) > 10f ? 6f : 0f;
                int goalCell = path[i1].Cell;
                int got = Search(f, labels, path[i0].Cell, k => k == goalCell, b, extra, false, float.PositiveInfinity, out _);
                if (got < 0) continue;
                var alt = Trace(labels, got);
                int off = 0;
                foreach (var st in alt) if (!near[st.Cell]) off++;
                if (off < Math.Max(8, alt.Count / 4)) continue;
                var line = new List<Vector3>();
                for (int s = 0; s < alt.Count; s++)
                {
                    line.Add(f.Pos(alt[s].Cell));
                    if (alt[s].How != Step.Rope) continue;
                    Vector3 p = f.Pos(alt[s - 1].Cell), q = f.Pos(alt[s].Cell);
                    if (r.Chance(0.5f)) L.Lianas.Add((p, q));
                    else L.Bridges.Add(new BridgePlan { From = p, To = q, Style = "rope" });
                }
                L.AltRoutes.Add(line);
                foreach (var p in line) Disc(g, p, Apart, near);
            }

            var mainLine = new List<Vector3>();
            foreach (var st in path) mainLine.Add(f.Pos(st.Cell));
            int wanted = r.Range(1, 4);
            for (int t = 0; t < wanted && m >= 20; t++)
            {
                int at = path[r.Range(m / 10, m * 9 / 10)].Cell;
                if (!f.Stand[at]) continue;
                Search(f, labels, at, null, null, null, true, 30f, out _);
                // The tip: the spot walked to that lies furthest off the route, within reason.
                int tip = -1;
                float far = 10f;
                for (int li = 0; li < labels.Count; li++)
                {
                    int c = labels[li].Cell;
                    if (near[c]) continue;
                    float d = float.MaxValue;
                    var p = f.Pos(c);
                    foreach (var q in mainLine) d = Math.Min(d, Flat(p, q));
                    if (d > far && d < 26f) { far = d; tip = li; }
                }
                if (tip < 0) continue;
                var line = new List<Vector3>();
                foreach (var st in Trace(labels, tip)) line.Add(f.Pos(st.Cell));
                if (line.Count < 3) continue;
                L.DeadEnds.Add(line);
                foreach (var p in line) Disc(g, p, Apart, near);
            }
        }

        /// <summary>A step of dy over a run between two places to stand: walked where it is
        /// no steeper than 50 degrees, else climbed or dropped.</summary>
        static LinkKind KindOf(Field f, float dy, float run) =>
            Math.Abs(dy) <= Math.Max(f.WalkRise, run * Mathf.Tan(50 * Mathf.Deg2Rad)) ? LinkKind.Walk
            : dy > 0 ? LinkKind.Climb : LinkKind.Drop;

        static bool Fits(Field f, LinkKind kind, float dy) =>
            kind == LinkKind.Walk || kind == LinkKind.Climb && dy <= f.MaxClimb || kind == LinkKind.Drop && -dy <= MaxDrop;

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
