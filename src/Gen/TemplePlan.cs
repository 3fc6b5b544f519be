namespace SakuraSanctuary.Gen;

using System;
using System.Collections.Generic;
using System.Text;
using Core;
using UnityEngine;
using Rng = Core.Rng;
using V3 = UnityEngine.Vector3;

/// <summary>
/// The mountain's temple complex, planned over the finished terrain:
///
/// * SUMMIT COURTYARD. A wide level platform built up to the open rock around the
///   campfire, with hall, gate, corridors, lanterns, a pagoda terrace and a bell tower.
/// * CAMELLIA MAZE. On a steep summit face, a stage deck below the courtyard carries a
///   hedge maze with 3 m walls and traps along its way through.
/// * CLIFF GALLERIES (steep faces). Wooden tiers stepping left and right out of the
///   rock face from a foot terrace up to the summit, one of them broken.
/// * PILGRIMS' STAIR (laid-back slopes). A stone stair up the front slope instead.
/// * RIM PAGODA. A pagoda on a rock spur below the summit, where the most points below
///   can see it.
/// </summary>
public static class TemplePlan
{
    const float TierW = 9f, Shift = 3.6f, Depth = 4.4f;
    /// <summary>Maze wall height: three metres - a hedge the player must jump.</summary>
    public const float MazeWall = 3f;

    /// <returns>Rests, links and clearing volumes; barriers land in the layout directly.</returns>
    public static TempleResult Plan(MountainLayout L, GenInput inp, Rng r)
    {
        TempleResult res = new();

        Vector3 E = inp.EndLocal;
        // one level for the whole sacred ground: the campfire's own ground
        float ey = E.y;
        float x1 = E.x - 25f, x2 = E.x + 25f, z1 = E.z - 17f, z2 = E.z + 17f;
        // the natural rock crown under the platform: the courtyard sits just above it,
        // but never more than 1.5 m over the campfire's ground
        float naturalY = ey;
        for (float x = x1; x <= x2; x++)
            for (float z = z1; z <= z2; z++)
            {
                float u = inp.External(x, z);
                // NaN marks no rock at that point and is skipped.
                if (!float.IsNaN(u)) naturalY = Math.Max(naturalY, u);
            }
        // 0.12 m over the highest rock so no crown pokes through the courtyard, capped at 1.5 m
        // over the campfire so a tall spike cannot lift the whole complex; ey never drops below
        // the campfire's own ground.
        ey = Math.Min(naturalY + 0.12f, E.y + 1.5f);
        L.EndPoint = new V3(E.x, ey, E.z);
        L.Report.Add($"courtyard level {ey:F2} (campfire ground {E.y:F2}, rock peak {naturalY:F2})");
        float Ground(float x, float z)
        {
            float u = inp.External(x, z);
            // Ground height is the higher of terrain and external rock, so podiums and stairs
            // measure from whichever surface is on top.
            return float.IsNaN(u) ? L.Terrain.Sample(x, z) : Math.Max(u, L.Terrain.Sample(x, z));
        }

        // --- Podium: up to the rock, never drag down from under it ---
        Podium(L, Ground, x1, x2, z1, z2, ey, "courtyard");
        // keep the campfire spot clear
        res.Clear.Add((new V3(E.x - 3f, ey - 1f, E.z - 3f), new V3(E.x + 3f, ey + 4f, E.z + 3f)));

        // --- Main hall on a raised floor, steps at its front (-z) ---
        float hallZ = E.z + 31f;
        Podium(L, Ground, E.x - 15f, E.x + 15f, hallZ - 12f, hallZ + 12f, ey + 1.1f, "hall_podium");
        L.Structures.Add(new StructPiece("steps", new V3(E.x, ey + 0.55f, z2 + 0.9f),
            new V3(7f, 1.1f, 1.8f), "stone", collide: true) { Tag = "hall_steps" });
        L.Props.Add(new Placement("temple_hall", new V3(E.x, ey + 1.1f, hallZ), 0f));

        // --- The approach: through the north gate ---
        float gateZ = E.z - 11.4f, southZ = E.z + 11.4f;
        L.Props.Add(new Placement("temple_gate", new V3(E.x, ey, gateZ), 0f));
        // corridor ends asymmetric so the seam lands between pieces
        foreach (float s in new[] { -1f, 1f })
        {
            float cx0 = E.x + s * 13.2f;
            L.Props.Add(new Placement(s > 0 ? "temple_corridor_end" : "temple_corridor_end_l", new V3(cx0, ey, gateZ), 180f));
            L.Props.Add(new Placement(s > 0 ? "temple_corridor_end_l" : "temple_corridor_end", new V3(cx0, ey, southZ), 0f));
        }
        L.Props.Add(new Placement("temple_corridor_corner", new V3(E.x + 19.8f, ey, gateZ), 90f));
        L.Props.Add(new Placement("temple_corridor_corner", new V3(E.x - 19.8f, ey, gateZ), 180f));
        foreach (float s in new[] { -1f, 1f })
        {
            // a small torii at each end of the south corridor, a lantern beside it
            L.Props.Add(new Placement("torii_small", new V3(E.x + s * 19.8f, ey, southZ),
                s > 0 ? 90f : 270f, collide: false, group: 1));
            L.Props.Add(new Placement("lantern_stone", new V3(E.x + s * (19.8f - 2.2f), ey, southZ - 2.4f), 0f, 0.8f, group: 1));
        }
        // the courtyard side of a corridor run is open in ONE place per side
        float westDoor = r.Chance(0.5f) ? -1f : 1f;
        float westDoorZ = E.z + r.Range(-6f, 4f), otherDoorZ = E.z - r.Range(4f, 10f);
        foreach (float s in new[] { -1f, 1f })
        {
            float doorZ = s == westDoor ? westDoorZ : otherDoorZ;
            for (int i = 0; i < 2; i++)
            {
                // Corridor pieces are 9.6 m long, the first centred 6.6 m in from the gate line.
                float cz0 = gateZ + 1.8f + 4.8f + i * 9.6f;
                // Opens the piece whose centre lies within half a piece length of the door.
                bool open = Math.Abs(cz0 - doorZ) < 4.8f;
                L.Props.Add(new Placement(open ? "temple_corridor_open" : "temple_corridor",
                    new V3(E.x + s * 19.8f, ey, cz0), s > 0 ? 90f : 270f));
            }
        }

        // --- Courtyard furniture: lamps, sakura, hedge, bell, omikuji ---
        foreach (float cz in new[] { gateZ + 6.5f, southZ - 4.5f })
        {
            L.Props.Add(new Placement("lantern_stone", new V3(E.x - 4f, ey, cz), 90f));
            L.Props.Add(new Placement("lantern_stone", new V3(E.x + 4f, ey, cz), 270f));
        }
        // a pair of young sakura near the south corridor
        L.Props.Add(new Placement("sakura_young_0", new V3(E.x - 13.5f, ey, southZ - 4.6f), r.Range(0, 360f)));
        L.Props.Add(new Placement("sakura_young_1", new V3(E.x + 13.5f, ey, southZ - 4.6f), r.Range(0, 360f)));
        for (int i = 0; i < 8; i++)
        {
            float s = i % 2 == 0 ? -1f : 1f;
            // Eight bushes, four per side, 3.6 m apart along z.
            float cz = gateZ + 4f + (i / 2) * Shift;
            L.Props.Add(new Placement("bush_azalea", new V3(E.x + s * 16.6f, ey, cz), r.Range(0, 360f), r.Range(0.7f, 0.95f), collide: false, group: 1));
        }
        L.Props.Add(new Placement("suzu_frame", new V3(E.x, ey, southZ + 4.2f), 0f));
        L.Props.Add(new Placement("omikuji_stand", new V3(E.x + 7.5f, ey, southZ - 3f), 270f));
        // two small valuables hidden in the sacred ground
        L.LootSpots.Add(new V3(E.x + 5.5f, ey + 0.05f, E.z + 2.5f));
        L.LootSpots.Add(new V3(E.x - 6f, ey + 0.05f, E.z - 3f));

        // keep the gate passage clear
        res.Clear.Add((new V3(E.x - 2.6f, ey - 1f, gateZ - 6f), new V3(E.x + 2.6f, ey + 5f, gateZ + 6f)));

        // --- A pagoda on its own terrace beside the sacred ground, on the west door's side ---
        float dir = westDoor;
        {
            float px = E.x + dir * 38f, pz = westDoorZ;
            Podium(L, Ground, px - 9f, px + 9f, pz - 9f, pz + 9f, ey, "pagoda_terrace");
            // a walkway from the sacred ground's rim out to the terrace
            Podium(L, Ground, dir < 0 ? px + 9f : x2, dir < 0 ? x1 : px - 9f, pz - 4f, pz + 4f, ey, "pagoda_walk");
            float pagodaYaw = r.Pick(new[] { 0f, 90f, 180f, 270f });
            L.Props.Add(new Placement("temple_pagoda", new V3(px, ey, pz), pagodaYaw));
            PagodaReward(L, new V3(px, ey, pz), pagodaYaw);
        }

        // --- The bell tower on the other side, facing the courtyard ---
        {
            float bx = E.x - dir * 33f, bz = otherDoorZ;
            Podium(L, Ground, bx - 6f, bx + 6f, bz - 6f, bz + 6f, ey, "bell_terrace");
            Podium(L, Ground, dir > 0 ? bx + 6f : x2, dir > 0 ? x1 : bx - 6f, bz - 3f, bz + 3f, ey, "bell_walk");
            L.Props.Add(new Placement("temple_belltower", new V3(bx, ey, bz),
                dir > 0 ? 90f : 270f));
            L.Props.Add(new Placement("offering_box", new V3(E.x, ey + 1.1f, hallZ - 10.4f), 0f));
        }

        // --- Summit stage: a camellia maze in front of the courtyard's north edge ---
        // Only a steep face gets the stage; the cliff galleries lead up to it.
        float stageZ0 = z1, stageZ1 = stageZ0 - r.Range(30f, 38f);
        float gapX = E.x - 13f, gap2 = E.x + 13f;
        _faceFrom = L.ApproachY;
        var steep = SteepFace(inp, E);
        L.Report.Add(steep ? "summit: steep rock face -> cliff galleries and stage" : "summit: laid-back rock -> pilgrims' stair to the courtyard");
        if (steep)
            Stage(L, Ground, gapX, gap2, stageZ1, stageZ0, ey, r);

        // Two stone stairs down the back slope from the courtyard's south edge,
        // following the ground until they meet it.
        foreach (float dir_ in new[] { -1f, 1f })
        {
            StairPlan st = new() { Width = 2.6f, Style = "stone" };
            float sx = E.x + dir_ * 23.5f;
            st.Points.Add(new V3(sx, ey, z2 - 2f));
            for (float sz = z2 + 2f; sz < E.z + 80f; sz += 2f)
            {
                float v = Ground(sx + dir_ * 2f, sz);
                // A stair point sits on the ground where it is, but never more than 0.62 m drop
                // per metre from the courtyard and never above it.
                st.Points.Add(new V3(sx + dir_ * 2f, Mathf.Min(ey, Mathf.Max(v, ey - (sz - z2) * 0.62f)), sz));
                // Ends once the ground comes within 0.2 m of that slope, only after at least 8 m,
                // so a stair always leaves the courtyard edge.
                if (v >= ey - (sz - z2) * 0.62f - 0.2f && sz > z2 + 8f) break;
            }
            L.Stairs.Add(st);
            // a string of small torii along the path
            for (int i = 2; i < st.Points.Count - 1; i += 3)
                L.Props.Add(new Placement("torii_small", st.Points[i], 0f, collide: false, group: 1));
        }

        // --- The way up: cliff galleries on a steep face, a pilgrims' stair otherwise ---
        if (steep)
            Tower(L, inp, Ground, res, r);
        else
            Approach(L, inp, Ground, res, r, z1, ey);

        // --- A pagoda on a rock spur below the summit, where it shows ---
        {
            RimPagoda(L, Ground, res, E, ey, steep);
        }

        return res;
    }

    /// <summary>The reward spot in a pagoda: high on its terrace, beside the mast.</summary>
    static void PagodaReward(MountainLayout L, V3 at, float yaw)
    {
        // away points out from the pagoda's front for the given yaw.
        float r = yaw * Mathf.Deg2Rad;
        V3 away = new(-Mathf.Sin(r), 0f, -Mathf.Cos(r));
        // against the mast: under the first tier's eave, above the balustrade's eye
        L.RewardSpots.Add((at + away * 3.15f + V3.up * 19.86f, yaw + 90f));
    }

    // ================= Rock spur below the summit: pagoda with a view ==========

    /// <summary>A pagoda on a rock spur below the summit, placed where the most points
    /// below can see it, on a terrace with rocks under its edges.</summary>
    static void RimPagoda(MountainLayout L, Func<float, float, float> ext,
        TempleResult res, V3 E, float ey, bool steep)
    {
        // line of sight from a point below to the spot, over the rock
        bool Sees(V3 eye, V3 onRock)
        {
            float d = V3.Distance(eye, onRock);
            // Samples start 3 m from the eye and stop 10 m short of the target, so the eye's own
            // ground and the spur's rock never count as blocking.
            for (float t = 3f; t < d - 10f; t += 1.5f)
            {
                V3 p = V3.Lerp(eye, onRock, t / d);
                if (ext(p.x, p.z) > p.y) return false;
            }
            return true;
        }
        bool Blocked(float hx, float hz)
        {
            if (steep && Math.Abs(hx - E.x) < 19f) return true;           // the gallery's arch
            if (hx > res.TowerX0 - 8f && hx < res.TowerX1 + 8f && res.TowerX1 > res.TowerX0) return true;
            foreach (var (c0, c1) in res.Clear)
                if (hx > c0.x - 10f && hx < c1.x + 10f && hz > c0.z - 10f && hz < c1.z + 10f) return true;
            foreach (var s in L.Stairs)
                foreach (V3 p in s.Points)
                    if ((p.x - hx) * (p.x - hx) + (p.z - hz) * (p.z - hz) < 144f) return true;
            foreach (var st in L.Structures)
                if (hx + 8f > st.Min.x && hx - 8f < st.Max.x && hz + 8f > st.Min.z && hz - 8f < st.Max.z) return true;
            return false;
        }
        // Deterministic yaw jitter from -8 to +8 degrees, so the terrace rocks do not all sit
        // square while a seed still gives the same layout.
        float Jit(int k, float t) => ((k * 37 + (int)(t * 13f)) % 17) - 8f;

        List<V3> eyes = new();
        // Eyes stand 1.6 m over the terrain on a 35 m by 22.5 m grid from z 100 up to 110 m short
        // of the summit; points outside the terrain are skipped.
        for (float z = 100f; z <= E.z - 110f; z += 35f)
            for (float x = -45f; x <= 45f; x += 22.5f)
                if (L.Terrain.Contains(x, z)) eyes.Add(new V3(x, L.Terrain.Sample(x, z) + 1.6f, z));
        V3 at = V3.zero;
        int score = 0;
        for (float z = E.z - 100f; z <= E.z - 26f; z += 2f)
        {
            for (float x = E.x - 56f; x <= E.x + 56f; x += 2f)
            {
                // The 18 m band either side of the summit's axis is left for the way up and the
                // gallery arch.
                if (Math.Abs(x - E.x) < 18f || Blocked(x, z)) continue;
                float lo = float.MaxValue, hi = float.MinValue;
                for (float i = -7f; i <= 7f; i += 3.5f)
                    for (float j = -7f; j <= 7f; j += 3.5f)
                    {
                        float u = ext(x + i, z + j);
                        lo = Math.Min(lo, u); hi = Math.Max(hi, u);
                    }
                // a fairly flat spot 5 to 42 m below the courtyard
                if (hi < ey - 42f || hi > ey - 5f || hi - lo > 9f) continue;
                // aim at the pagoda's upper roof, 21 m over its terrace
                V3 top = new(x, hi + 0.3f + 21f, z);
                int n = 0;
                foreach (V3 eye in eyes) if (Sees(eye, top)) n++;
                // Ties go to the lower z, further out from the summit, and only for spots seen at
                // all; the first spot reaching a positive score wins outright over the zero start.
                if (n > score || (n == score && n > 0 && z < at.z)) { score = n; at = new(x, hi + 0.3f, z); }
            }
        }
        // Fewer than three eyes seeing the roof leaves no rim pagoda at all; nothing is added to
        // the layout in that case.
        if (score < 3)
        {
            L.Report.Add($"summit: no rock spur where a front pagoda would show (best {score}/{eyes.Count} views)");
            return;
        }
        // the terrace higher than the rock it grows from, so it never sinks in
        Podium(L, ext, at.x - 7f, at.x + 7f, at.z - 7f, at.z + 7f, at.y, "rim_pagoda_terrace");
        int massives = 0;
        for (int k = 0; k < 4; k++)
        {
            float a = k * Mathf.PI / 2f;
            Vector2 h = new(Mathf.Sin(a), Mathf.Cos(a));
            for (float w = -3.5f; w <= 3.5f; w += 7f)
            {
                // Two rocks per side, 3.5 m either side of the side's middle, 7 m out from the
                // terrace centre along that side's normal h.
                Vector2 m = new(at.x + h.x * 7f + h.y * w, at.z + h.y * 7f - h.x * w);
                float lo = ext(m.x + h.x * 2f, m.y + h.y * 2f);
                // drop is how far the terrace top stands over the ground 2 m beyond its edge; under
                // 3 m no rock is needed there.
                float drop = at.y - lo;
                if (drop < 3f) continue;
                string id = drop > 10.5f ? "rock_massive_1" : "rock_massive_0";
                float full = id == "rock_massive_1" ? 12f : 10f;
                // Scale to the drop: a 9 m drop with rock_massive_0 gives (9 - 0.8) / 10 = 0.82,
                // kept between 0.45 and 1.2.
                float scale = Mathf.Clamp((drop - 0.8f) / full, 0.45f, 1.2f);
                // Pulled 1.2 m back under the terrace and 0.6 m into the ground so the rock meets
                // both.
                V3 p = new(m.x - h.x * 1.2f, lo - 0.6f, m.y - h.y * 1.2f);
                float yaw = Mathf.Atan2(-h.x, -h.y) * Mathf.Rad2Deg + Jit(k, w);
                L.Props.Add(new Placement(id, p, yaw, scale));
                massives++;
            }
        }
        L.Props.Add(new Placement("temple_pagoda", at, 180f));
        PagodaReward(L, at, 180f);
        L.Props.Add(new Placement("lantern_stone", at + new V3(-4.6f, 0f, -4.8f), 0f, group: 1));
        L.Props.Add(new Placement("lantern_stone", at + new V3(4.6f, 0f, -4.8f), 0f, group: 1));
        L.Report.Add($"summit: front pagoda on a rock spur at {at} (seen from {score}/{eyes.Count} points below), {massives} rocks under its terrace");
    }

    // ================= The cliff face: galleries or nothing =====================

    /// <summary>Longest run of height along a column of the face where it stays steep
    /// (less than 1.6 m of depth change per 5 m of height).</summary>
    static float FaceRun(GenInput inp, V3 E, float x)
    {
        // from the rock's actual foot where it is known
        float y0 = float.IsNaN(_faceFrom) ? E.y - 100f : _faceFrom;
        float run = 0f, band = 0f, lastZ = float.NaN;
        for (float y = y0; y < E.y - 10f; y += 5f)
        {
            float faceZ = inp.FaceZ(x, y);
            if (float.IsNaN(faceZ)) { band = 0f; lastZ = float.NaN; continue; }
            // A 5 m height step counts as steep only while the face moves less than 1.6 m outward;
            // a gap in the face or a shallower step restarts the band at zero.
            band = (!float.IsNaN(lastZ) && faceZ - lastZ < 1.6f) ? band + 5f : 0f;
            lastZ = faceZ;
            run = Math.Max(run, band);
        }
        return run;
    }

    /// <summary>Set by <see cref="Plan"/> from the mountain's approach height. NaN before that.</summary>
    static float _faceFrom = float.NaN;

    // ================= Way up: steep face or laid-back slope ===============

    /// <summary>Whether the face has a steep stretch long enough for the cliff galleries.</summary>
    static bool SteepFace(GenInput inp, V3 E)
    {
        return GalleryX(inp, E, out _);
    }

    /// <summary>The column with the longest steep stretch; true if it runs at least 30 m.</summary>
    static bool GalleryX(GenInput inp, V3 E, out float bestX)
    {
        bestX = 0f;
        float best = 0f;
        for (float x = -34f; x <= 34f; x += 4f)
        {
            float d = FaceRun(inp, E, x);
            // Runs within 0.1 m count as equal, and then the column nearer x = 0 wins.
            if (d > best + 0.1f || (Math.Abs(d - best) < 0.1f && Math.Abs(x) < Math.Abs(bestX)))
            {
                best = d;
                bestX = x;
            }
        }
        // 30 m of steep face is the least that gets galleries; below that the summit takes the
        // pilgrims' stair.
        return best >= 30f;
    }

    /// <summary>The pilgrims' stair on a laid-back slope: from in front of the summit up
    /// to the courtyard's edge, following the ground and climbing at most 30 degrees,
    /// with a great torii at its foot and lanterns along it.</summary>
    static void Approach(MountainLayout L, GenInput inp, Func<float, float, float> ext,
        TempleResult res, Rng r, float courtFront, float top)
    {
        float cx = inp.EndLocal.x;
        float z0 = L.ZEnd - 4f;            // the stair's foot
        float ty = ext(cx, z0);
        StairPlan st = new() { Width = 4.2f, Style = "stone" };
        // a climbing flight from the stair's foot up to the courtyard's edge
        st.Points.Add(new V3(cx, ty, z0));
        float gain = Mathf.Tan(30f * Mathf.Deg2Rad);   // 30 degrees: open ground steps
        float z = z0, y = ty;
        while (z < courtFront - 0.5f)
        {
            z += 1f;
            // Each metre climbs at most tan 30 degrees, about 0.58 m, and never goes down.
            float ny = Mathf.Min(Mathf.Max(ext(cx, z), y), y + gain);
            // Climbs at full gain once the remaining distance is too short to reach the top
            // otherwise.
            if (courtFront - z < (top - ny) / gain) ny = Mathf.Min(top, y + gain);
            y = ny;
            st.Points.Add(new V3(cx, y, z));
        }
        st.Points.Add(new V3(cx, top, courtFront + 1f));   // the courtyard's own edge
        L.Stairs.Add(st);
        res.Entry = new V3(cx, ty, z0 - 2f);
        res.Rests.Add(res.Entry);
        res.Rests.Add(new V3(cx, top, courtFront + 2f));
        res.Links.Add((0, 1, LinkKind.Stairs, 0f));
        L.Props.Add(new Placement("torii_great", new V3(cx, ty, z0 + 1f), 0f, 0.8f));
        for (int i = 6; i < st.Points.Count - 2; i += 7)
        {
            V3 p = st.Points[i];
            L.Props.Add(new Placement("lantern_stone", p + new V3(-3f, 0f, 0f), 90f));
            L.Props.Add(new Placement("lantern_stone", p + new V3(3f, 0f, 0f), 270f));
        }
        res.Clear.Add((new V3(cx - 4f, ty - 2f, z0 - 6f), new V3(cx + 4f, top + 4f, courtFront + 2f)));
        L.Report.Add($"pilgrims' stair from ({cx:F0}, {ty:F1}, {z0:F0}) up {st.Points.Count} m to the courtyard at {top:F1}");
    }

    // ================= Geometry helpers =================

    static void Flatten(MountainLayout L, float x0, float x1, float z0, float z1, float y)
    {
        var g = L.Terrain;
        // The margin is 18 m on both x sides and the low z side but only 4 m past z1, so the
        // grading stays off the rock face behind.
        for (int j = g.Jz(z0 - 18f); j <= g.Jz(z1 + 4f); j++)
            for (int i = g.Ix(x0 - 18f); i <= g.Ix(x1 + 18f); i++)
            {
                float x = g.Xof(i), z = g.Zof(j);
                float dx = Math.Max(0f, Math.Max(x0 - x, x - x1));
                float dz = Math.Max(0f, Math.Max(z0 - z, z - z1));
                // The two sine terms wobble the distance by up to 3.8 m so the terrace edge is
                // irregular rather than a clean rectangle.
                float d = (float)Math.Sqrt(dx * dx + dz * dz) + 2.2f * (float)Math.Sin(x * 0.37f + z * 0.21f) + 1.6f * (float)Math.Sin(z * 0.53f - x * 0.17f);
                if (d <= 0f) { g[i, j] = y; continue; }
                if (d > 15f) continue;
                // A point 7 m out gets ceil(7/3) = 3 steps, 7.5 m below y; beyond 15 m nothing
                // changes.
                float want = y - Mathf.Ceil(d / 3f) * 2.5f;          // 2.5-m terraces, one per 3 m out
                if (want > g[i, j]) g[i, j] = want;                  // never drag a higher point down
            }
    }

    /// <summary>A stone platform whose top sits at <paramref name="top"/> and whose underside
    /// goes down far enough to bury the rock everywhere - so it reads as work, not a cliff face.</summary>
    static void Podium(MountainLayout L, Func<float, float, float> ext, float x0, float x1, float z0, float z1, float top, string tag)
    {
        // Swapped so callers can pass the corners in either order, as the pagoda and bell walkways
        // do depending on side.
        if (x1 < x0) (x0, x1) = (x1, x0);
        if (z1 < z0) (z0, z1) = (z1, z0);
        // Starts at top, so a podium always reaches at least 1.2 m down even over ground higher
        // than its top.
        float bottom = top;
        for (float x = x0; x <= x1 + 0.01f; x += 2f)
            for (float z = z0; z <= z1 + 0.01f; z += 2f)
                bottom = Math.Min(bottom, ext(x, z));
        // Buried 2 m below the lowest sampled ground, so no gap shows under any edge; sampling is
        // every 2 m.
        bottom = Math.Min(bottom - 2f, top - 1.2f);
        V3 c = new((x0 + x1) * 0.5f, (top + bottom) * 0.5f, (z0 + z1) * 0.5f);
        L.Structures.Add(new StructPiece("podium", c, new V3(x1 - x0, top - bottom, z1 - z0), "stone") { Tag = tag });
    }

    // ================= Summit stage: camellia maze over a low deck ==============

    /// <summary>The summit hedge maze on the stage: cells of about <see cref="Shift"/> metres
    /// with 3 m walls, its mouth at the <paramref name="gapX"/> end of the back edge and
    /// its exit towards the courtyard, with traps along the way through.</summary>
    static void Maze(MountainLayout L, Func<float, float, float> ext,
        float x0, float x1, float z0, float z1, float top, float gapX)
    {
        var rng = Rng.For(L.Seed, "maze");
        // the maze sits a little inside the stage's edges
        float ix0 = x0 + 0.5f, ix1 = x1 - 0.5f, iz0 = z0 + 0.5f, iz1 = z1 - 0.3f;
        // At least 3 cells each way; cell sizes stretch to fill the inset exactly, so cw and cd
        // are Shift or a little more.
        int nx = Mathf.Max(3, Mathf.FloorToInt((ix1 - ix0) / Shift));
        int nz = Mathf.Max(3, Mathf.FloorToInt((iz1 - iz0) / Shift));
        float cw = (ix1 - ix0) / nx, cd = (iz1 - iz0) / nz;
        // u[i,j]: wall on +x side of cell i,j. v[i,j]: wall on +z side of that same column.
        bool[,] u = new bool[nx, nz], v = new bool[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++) u[i, j] = v[i, j] = true;
        // carve a perfect maze by depth-first search from the mouth
        bool[,] seen = new bool[nx, nz];
        var stack = new Stack<(int, int)>();
        // The mouth column is where gapX falls, the exit column where the courtyard's end point
        // falls, both clamped into the grid.
        int sx = Mathf.Clamp(Mathf.FloorToInt((gapX - ix0) / cw), 0, nx - 1);
        int ex = Mathf.Clamp(Mathf.FloorToInt((L.EndPoint.x - ix0) / cw), 0, nx - 1);
        stack.Push((sx, 0)); seen[sx, 0] = true;
        while (stack.Count > 0)
        {
            var (i, jj) = stack.Peek();
            var nxt = new List<(int, int)>();
            if (i > 0 && !seen[i - 1, jj]) nxt.Add((i - 1, jj));
            if (i < nx - 1 && !seen[i + 1, jj]) nxt.Add((i + 1, jj));
            if (jj > 0 && !seen[i, jj - 1]) nxt.Add((i, jj - 1));
            if (jj < nz - 1 && !seen[i, jj + 1]) nxt.Add((i, jj + 1));
            if (nxt.Count == 0) { stack.Pop(); continue; }
            var (ni, nj) = nxt[rng.Range(0, nxt.Count)];
            // Removing the shared wall: u is indexed by the lower x cell, v by the lower z cell.
            if (ni != i) u[Math.Min(i, ni), jj] = false; else v[i, Math.Min(jj, nj)] = false;
            seen[ni, nj] = true;
            stack.Push((ni, nj));
        }
        // a few braids: knock out some extra inner walls so the maze has loops
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                // Only inner walls are braided; the last column and row hold no inner u or v wall.
                if (i < nx - 1 && u[i, j] && rng.Chance(0.12f)) u[i, j] = false;
                if (j < nz - 1 && v[i, j] && rng.Chance(0.12f)) v[i, j] = false;
            }
        // geometry: a perimeter ring and the inner walls
        int walls = 0;
        V3 Cell(int a, int b) => new(ix0 + (a + 0.5f) * cw, top, iz0 + (b + 0.5f) * cd);
        void Wall(V3 a, V3 b)
        {
            V3 m = (a + b) * 0.5f;
            float len = (b - a).magnitude + 0.3f;
            bool alongX = Math.Abs(b.x - a.x) > Math.Abs(b.z - a.z);
            L.Structures.Add(new StructPiece("mazewall",
                new V3(m.x, top + MazeWall / 2f, m.z),
                alongX ? new V3(len, MazeWall, 0.35f) : new V3(0.35f, MazeWall, len),
                "plaster") { Tag = "maze" });
            walls++;
        }
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                float x = ix0 + i * cw, x2 = x + cw, z = iz0 + j * cd, z2 = z + cd;
                if (i < nx - 1 && u[i, j]) Wall(new V3(x2, 0, z), new V3(x2, 0, z2));
                if (j < nz - 1 && v[i, j]) Wall(new V3(x, 0, z2), new V3(x2, 0, z2));
                if (i == 0) Wall(new V3(ix0, 0, z), new V3(ix0, 0, z2));
                if (i == nx - 1) Wall(new V3(ix1, 0, z), new V3(ix1, 0, z2));
                // The mouth column's back wall and the exit column's front wall are left out;
                // those are the way in and out.
                if (j == 0 && i != sx) Wall(new V3(x, 0, iz0), new V3(x2, 0, iz0));
                if (j == nz - 1 && i != ex) Wall(new V3(x, 0, iz1), new V3(x2, 0, iz1));
            }
        // the exit: BFS from the maze's mouth (gap end, z0) to the maze's own front
        // (the courtyard end, z1), any open wall between two cells counting
        var prev = new Dictionary<(int, int), (int, int)>();
        var bfs = new Queue<(int, int)>();
        bfs.Enqueue((sx, 0)); prev[(sx, 0)] = (-1, -1);
        while (bfs.Count > 0)
        {
            var (i, jj) = bfs.Dequeue();
            void Go(int ii, int kk, bool open)
            {
                if (open && !prev.ContainsKey((ii, kk))) { prev[(ii, kk)] = (i, jj); bfs.Enqueue((ii, kk)); }
            }
            // Stops once the exit cell is reached; prev then traces back the shortest way, as BFS
            // visits cells in order of distance.
            if (i == ex && jj == nz - 1) break;
            if (i > 0) Go(i - 1, jj, !u[i - 1, jj]);
            if (i < nx - 1) Go(i + 1, jj, !u[i, jj]);
            if (jj > 0) Go(i, jj - 1, !v[i, jj - 1]);
            if (jj < nz - 1) Go(i, jj + 1, !v[i, jj]);
        }
        var way = new List<(int, int)>();
        // The mouth's prev is (-1, -1), which ends the walk; the way is built from the exit back,
        // then reversed.
        for (var c = (ex, nz - 1); c.Item1 >= 0 && prev.ContainsKey(c); c = prev[c]) way.Add(c);
        way.Reverse();
        // the traps: one every second cell along the way through, cycling through three
        // kinds, turned along the direction the way leaves the cell
        int traps = 0;
        // Traps skip the first two and last two cells of the way, so the mouth and exit stay free;
        // a way of 4 cells or fewer gets none.
        for (int i = 2; i + 2 < way.Count; i += 2)
        {
            var (ti, tj) = way[i];
            var (mi, _) = way[i + 1];
            V3 c = Cell(ti, tj);
            // A trap faces 90 degrees when the way next moves in x, 0 when it moves in z.
            float along = mi != ti ? 90f : 0f;
            int atIndex = traps % 3;
            L.Traps.Add((atIndex, c, along, Mathf.Min(cw, cd)));
            traps++;
        }
        L.Report.Add($"summit maze: {nx} x {nz} cells on the stage, {walls} walls, way through {way.Count} cells, {traps} traps");
    }

    static void Stage(MountainLayout L, Func<float, float, float> ext, float x0, float x1, float z0, float z1, float top, Rng r)
    {
        // deck (a little thicker so the roughed-up mountain simplification can't punch through it)
        L.Structures.Add(new StructPiece("deck", new V3((x0 + x1) / 2, top - 0.35f, (z0 + z1) / 2), new V3(x1 - x0, 0.7f, z1 - z0), "wood") { Tag = "stage" });
        // the north door in the back rail, also the maze's mouth
        float a = r.Range(x0 + 4f, x1 - 4f);
        L.Structures.Add(new StructPiece("rail", new V3(x0 + 0.15f, top + 0.5f, (z0 + z1) / 2), new V3(0.3f, 1, z1 - z0), "wood_red"));
        L.Structures.Add(new StructPiece("rail", new V3(x1 - 0.15f, top + 0.5f, (z0 + z1) / 2), new V3(0.3f, 1, z1 - z0), "wood_red"));
        // the back rail in two runs, leaving the north door open at x=a
        L.Structures.Add(new StructPiece("rail", new V3((x0 + a - 1.4f) / 2, top + 0.5f, z0 + 0.15f), new V3(a - 1.4f - x0, 1, 0.3f), "wood_red"));
        L.Structures.Add(new StructPiece("rail", new V3((a + 1.4f + x1) / 2, top + 0.5f, z0 + 0.15f), new V3(x1 - a - 1.4f, 1, 0.3f), "wood_red"));
        // the hedge maze over the deck
        Maze(L, ext, x0, x1, z0, z1, top, a);
        // tall barriers down both sides of the stage and out from its front corners
        float bT = top + 4f, bb = top - 45f;
        L.Barriers.Add((new V3(x0 - 0.2f, (bT + bb) / 2, (z0 + z1) / 2), new V3(0.4f, bT - bb, z1 - z0 + 1f)));
        L.Barriers.Add((new V3(x1 + 0.2f, (bT + bb) / 2, (z0 + z1) / 2), new V3(0.4f, bT - bb, z1 - z0 + 1f)));
        L.Barriers.Add((new V3((x0 - 70f + x0) / 2, (bT + bb) / 2, z1 + 0.3f), new V3(70f, bT - bb, 0.4f)));
        L.Barriers.Add((new V3((x1 + x1 + 70f) / 2, (bT + bb) / 2, z1 + 0.3f), new V3(70f, bT - bb, 0.4f)));
        // maze walls along the courtyard's front edge beside the stage, out both ways,
        // until the rock rises above the wall
        int fence = 0;
        foreach (float dir in new[] { -1f, 1f })
            for (int i = 0; i < 9; i++)
            {
                float wx = dir < 0 ? x0 - i * Shift : x1 + i * Shift;
                float ox = wx + dir * Shift;
                float cx = (wx + ox) * 0.5f;
                float gy = Math.Min(ext(wx, z1 - 1.2f), ext(ox, z1 - 1.2f));
                // Stops the run once the rock is within 0.3 m of the 3 m wall top, as the rock
                // closes the edge beyond it.
                if (gy > top + 3f - 0.3f) break;            // the rock is higher than the wall
                // Lower ground is skipped but the run goes on, since the rock may come back up
                // further out.
                if (gy < top - 22f) continue;               // ground too far below for a wall
                float y0b = gy - 0.6f, y1b = top + 3f;
                L.Structures.Add(new StructPiece("mazewall", new V3(cx, (y0b + y1b) / 2, z1 - 0.2f),
                    new V3(Shift + 0.3f, y1b - y0b, 0.35f), "plaster") { Tag = "maze_fence" });
                fence++;
            }
        L.Report.Add($"summit maze: {fence} wall pieces close the courtyard's front edge beside the stage");
        // dense stage posts where the rock under the deck is well below it
        int sx = Mathf.Max(2, Mathf.RoundToInt((x1 - x0) / Shift)), sz = Mathf.Max(2, Mathf.RoundToInt((z1 - z0) / Shift));
        for (int i = 0; i <= sx; i++)
            for (int k = 0; k <= sz; k++)
            {
                float x = Mathf.Lerp(x0 + 0.5f, x1 - 0.5f, i / (float)sx), z = Mathf.Lerp(z0 + 0.5f, z1 - 0.5f, k / (float)sz);
                float lo = ext(x, z);
                // A post only where the rock lies more than 1.1 m under the deck; each post sinks
                // 0.5 m into the rock.
                if (lo > top - 0.7f - 0.4f) continue;
                float len = top - 0.7f - lo + 0.5f;
                L.Structures.Add(new StructPiece("post", new V3(x, lo - 0.5f + len / 2, z), new V3(0.75f, len, 0.75f), "wood"));
            }
        // beams under the deck, one level every 5.8 m down to the rock
        for (float y = top - 0.7f - 5.8f; y > top - 40f; y -= 5.8f)
        {
            float lo = Math.Max(ext(x0, z0 + 0.5f), ext(x1, z0 + 0.5f));
            // Beam levels stop once they would come within 1 m of the higher rock at the stage's
            // back corners.
            if (y < lo + 1f) break;
            L.Structures.Add(new StructPiece("beam", new V3((x0 + x1) / 2, y, z0 + 0.5f), new V3(x1 - x0, 0.55f, 0.95f), "wood") { Tag = "stage_beam" });
            L.Structures.Add(new StructPiece("beam", new V3(x0 + 0.5f, y, (z0 + z1) / 2), new V3(0.6f, 0.5f, z1 - z0), "wood", collide: false));
            L.Structures.Add(new StructPiece("beam", new V3(x1 - 0.5f, y, (z0 + z1) / 2), new V3(0.6f, 0.5f, z1 - z0), "wood", collide: false));
        }
    }

    // ================= Tower: cliff galleries ===

    /// <summary>Cliff galleries up the steep face: wooden tiers stepping left and right out
    /// of the rock from a foot terrace up to the summit, one of them broken.</summary>
    static void Tower(MountainLayout L, GenInput inp, Func<float, float, float> ext, TempleResult res, Rng r)
    {
        V3 E = inp.EndLocal;
        // the galleries stand over the face's longest steep stretch
        GalleryX(inp, inp.EndLocal, out float gx);
        // The galleries span TierW + Shift across, offset from the steepest column and jittered 2
        // m either way.
        float center = gx - 6.3f + r.Range(-2f, 2f);
        float x0 = center, x1 = center + TierW + Shift;
        // nearest point of the face at height y across the galleries' width
        float Face(float y)
        {
            float zr = float.NaN;
            for (float x = x0; x <= x1; x += 1.5f)
            {
                float z = inp.FaceZ(x, y);
                if (float.IsNaN(z)) continue;
                if (float.IsNaN(zr) || z < zr) zr = z;
            }
            return zr;
        }
        // the first height band below the summit where the face holds rock
        res.TowerX0 = x0; res.TowerX1 = x1;
        float down = float.NaN;
        // Looks for rock 55 to 35 m below the summit in 2 m steps.
        for (float y = E.y - 55f; y < E.y - 35f && float.IsNaN(down); y += 2f) down = Face(y);
        if (float.IsNaN(down)) down = 335f;
        float front = down;
        // the lowest gallery floor: the ground just in front of the face, kept
        // 68 to 86 m below the summit
        float floor = Mathf.Clamp(ext(x0 + (x1 - x0) / 2f, down - 4f), E.y - 86f, E.y - 68f);
        for (float y = E.y - 55f; y > floor; y -= 0.5f)
        {
            float zz = Face(y);
            if (float.IsNaN(zz)) break;
            front = Math.Min(front, zz);
        }
        // grade a flat strip in front of the face at the floor level
        Flatten(L, x0 - 7f, x1 + 7f, front - 17f, front - 0.3f, floor);
        // Face profile for the measurements below
        float top = E.y - 50f;
        var faceMap = new StringBuilder();
        for (float y = E.y - 55f; y < inp.EndLocal.y - 8f; y += 0.5f)
        {
            float zz = Face(y);
            if (Mathf.Repeat(y, 5f) < 0.25f) faceMap.Append($" {y:F0}:{(float.IsNaN(zz) ? "-" : zz.ToString("F0"))}");
            // The gallery top ends where the face is lost or leans back more than 9 m behind the
            // reference depth.
            if (float.IsNaN(zz) || zz > down + 9f) break;
            top = y;
        }
        L.Report.Add($"summit face profile (y:z) at x {x0:F0}..{x1:F0}:{faceMap} | mid {down:F1}");
        res.FaceFootZ = front;
        // cliff galleries: tiers from the foot to the top, each at most a climb apart
        float climbStep = Math.Min(inp.MaxClimb - 1.1f, 6.4f);          // floor-to-floor of the tiers
        // At least 10 m is assumed, so there is always at least one tier.
        int ntier = Mathf.CeilToInt(Math.Max(10f, top - floor) / climbStep);
        float step = Math.Max(10f, top - floor) / ntier;
        L.Report.Add($"cliff galleries at x {x0:F0}..{x1:F0}: foot {floor:F1} (z {front:F1}), top {top:F1}, {ntier} tiers of {step:F2} m");
        // a foot terrace in front of the face and a torii the climb passes under
        float gateZ = front;
        float podZ1 = gateZ, podZ0 = gateZ - 7f, podTop = floor + 0.4f;
        L.Structures.Add(new StructPiece("podium", new V3((x0 + x1) / 2f, podTop - 2f, (podZ0 + podZ1) / 2f),
            new V3(x1 - x0 + 4f, 4f, podZ1 - podZ0), "stone") { Tag = "gallery_base" });
        res.Entry = new V3((x0 + x1) / 2f, podTop, podZ0 + 1.5f);
        res.Rests.Add(res.Entry);
        L.Props.Add(new Placement("torii_small", new V3((x0 + x1) / 2f, podTop, podZ0 + 0.8f), 180f, 1.2f, collide: false));

        // one tier is broken; the tiers alternate sides
        int brokenTier = r.Range(2, Math.Max(3, ntier - 1));
        bool firstLeft = r.Chance(0.5f);
        float lastY = podTop;
        // Tiers are spaced again from the terrace top, 0.4 m over the floor, so the last tier
        // still lands on top.
        step = (top - podTop) / ntier;
        for (int i = 1; i <= ntier; i++)
        {
            float tierY = podTop + i * step;
            float tx0 = firstLeft ? x0 : x0 + Shift, tx1 = tx0 + TierW;
            // depth from the rock this tier's middle band actually meets, or the tier
            // clips clean off it and roofs open air
            float zr = Face((lastY + tierY) / 2f);
            // With no rock at this height the tier moves 0.5 m further back per tier from the
            // foot.
            if (float.IsNaN(zr)) zr = front + (i - 1) * 0.5f;
            float zNearFace = zr + 0.4f, zFar = zr - Depth;
            float thick = tierY - lastY;
            V3 pc = new((tx0 + tx1) / 2f, lastY + thick / 2f, (zFar + zNearFace) / 2f);
            // the tier's body fills from the previous floor up to this one
            L.Structures.Add(new StructPiece("tier", pc - new V3(0, 0.04f, 0), new V3(TierW, thick - 0.08f, zNearFace - zFar), "wood_dark") { Tag = "tier" + i, Broken = i == brokenTier });
            L.Structures.Add(new StructPiece("deck", new V3(pc.x, tierY - 0.2f, pc.z - 0.33f), new V3(TierW + 0.6f, 0.4f, zNearFace - zFar + 0.54f), "wood") { Tag = "deck" + i });
            L.Structures.Add(new StructPiece("eave", new V3(pc.x, tierY - 0.9f, zFar - 0.9f), new V3(TierW + 1.2f, 0.6f, 1.6f), "roof", collide: false));
            L.Structures.Add(new StructPiece("rail", new V3(pc.x, tierY + 0.45f, zFar + 0.05f), new V3(TierW, 0.9f, 0.2f), "wood_red"));
            // pilgrim route: zigzag sides, the top tier's rest in the middle
            float zRest = zFar + 1.8f;
            // Rests alternate ends of each tier so the route zigzags; the top tier's rest is
            // centred for the exit to the summit.
            float xRest = i == ntier ? (tx0 + tx1) / 2f : firstLeft ? tx0 + 1.6f : tx1 - 1.6f;
            res.Rests.Add(new V3(xRest, tierY, zRest));
            // Each rest links to the one before, the first tier's to the entry; the climb height
            // is the tier's thickness.
            res.Links.Add((res.Rests.Count - 2, res.Rests.Count - 1, LinkKind.Structure, thick));
            firstLeft = !firstLeft;
            lastY = tierY;
        }
        L.Report.Add($"broken gallery: tier {brokenTier}");
        // a last rest on the ground beyond the top tier
        V3 summit = res.Rests[^1];
        res.Clear.Add((new V3(x0 - 1f, floor - 1f, podZ0 - 2f), new V3(x1 + 1f, top + 3f, podZ1 + 6f)));
        float egZ = summit.z + 6f;
        // The last rest sits on the ground 6 m past the top tier, reached by a plain path.
        res.Rests.Add(new V3(summit.x, ext(summit.x, egZ), egZ));
        res.Links.Add((res.Rests.Count - 2, res.Rests.Count - 1, LinkKind.Walk, 0f));
    }

}
