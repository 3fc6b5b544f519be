/*
 * Procedurally builds a sagging rope bridge between a plan's two end points as one combined mesh
 * plus a row of box colliders. Build derives a horizontal direction, a side vector and a sag depth
 * from the span. It then adds planks, under-ropes, hand ropes, vertical ties and paper streamers
 * to a shared MeshBuilder, emits it once, and adds the colliders. RopeTube sweeps a ring of
 * vertices along a point list, and Shide adds a short zigzag of double-sided paper quads. Plank
 * jitter, gaps and streamers are drawn from the passed Rng in a fixed order.
 */
using System.Collections.Generic;
using UnityEngine;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game;

/// <summary>Hanging rope bridge: sagging plank deck with occasional gaps, an under-rope
/// and a hand rope on each side, vertical ropes every third plank with occasional shide,
/// and thin box colliders along the deck for the player to walk on.</summary>
public static class RopeBridge
{
    const string Plank = "baked_arch_plank_tile", Rope = "baked_rope_tile", Paper = "paper";
    /// <summary>
    /// PostSide is the hand rope's sideways offset from the centre line and PostBack how far the
    /// ropes reach past each deck end. DeckRopeY is how far the under-ropes lift near the ends, and
    /// HandRopeY is the hand rope's height above the straight line between the end points.
    /// </summary>
    public const float PostSide = 0.85f, PostBack = 0.45f, DeckRopeY = 0.3f, HandRopeY = 1.2f;
    /// <summary>
    /// Raises the chance of a missing plank: each eligible plank is dropped with probability 0.02 +
    /// 0.08 * Hardness, which is 0.06 at the default.
    /// </summary>
    public static float Hardness = 0.5f;

    public static void Build(Transform parent, BridgePlan b, MaterialLibrary mats, int layer, Rng r)
    {
        var dir = b.To - b.From;
        var flatDir = new Vector3(dir.x, 0, dir.z);
        float len = flatDir.magnitude;
        // Spans under 2m horizontally build nothing, which also keeps the division below away from
        // zero.
        if (len < 2f) return;
        var d = flatDir / len;
        // Horizontal unit vector at right angles to the span; the side values -1 and 1 below place
        // ropes on either side of it.
        var perp = new Vector3(d.z, 0, -d.x);
        // Sag is 5.5% of the span, clamped: 10m gives 0.55, 3m gives 0.25 and 40m gives 1.6.
        float sag = Mathf.Clamp(len * 0.055f, 0.25f, 1.6f);

        // Parabolic deck curve: the drop 4*sag*t*(1-t) is zero at both ends and equals sag at t
        // 0.5.
        Vector3 Deck(float t) => Vector3.Lerp(b.From, b.To, t) - Vector3.up * (sag * 4f * t * (1f - t));

        var go = new GameObject("bridge_rope") { layer = layer };
        go.transform.SetParent(parent, false);

        var mb = new MeshBuilder();
        // About one plank per 0.34m, with at least four; a 10m span gets 29.
        int planks = Mathf.Max(4, Mathf.RoundToInt(len / 0.34f));
        int gapAt = -9;
        for (int i = 0; i < planks; i++)
        {
            float t = (i + 0.5f) / planks;
            var center = Deck(t) - Vector3.up * 0.04f;
            // Aligns each plank with the local deck slope using points just either side of t, then
            // adds a small random tilt; the jitter is drawn even for planks that become gaps.
            var plankRot = Quaternion.LookRotation((Deck(Mathf.Min(1, t + 0.01f)) - Deck(Mathf.Max(0, t - 0.01f))).normalized, Vector3.up)
                       * Quaternion.Euler(r.Range(-2f, 2f), r.Range(-4f, 4f), r.Range(-2.5f, 2.5f));
            // A gap can only occur away from the first and last three planks and at least five
            // planks after the previous gap; starting gapAt at -9 lets the first eligible plank
            // qualify.
            if (!(i > 2 && i < planks - 3 && i - gapAt > 4 && r.Chance(0.02f + 0.08f * Hardness)))
            {
                float pw = r.Range(1.42f, 1.56f);
                mb.Box(Plank, center + perp * r.Range(-0.04f, 0.04f), new Vector3(pw, 0.06f, r.Range(0.25f, 0.29f)),
                    plankRot, MeshBuilder.Gray(r.Range(0.78f, 0.95f)));
            }
            else gapAt = i;
        }

        var bankA = b.From - d * PostBack;
        var bankB = b.To + d * PostBack;
        float handSag = sag * 0.65f;
        foreach (var side in new[] { -1f, 1f })
        {
            // under-ropes run the full span
            var top = new List<Vector3>();
            var hand = new List<Vector3>();
            int seg = Mathf.Max(8, Mathf.RoundToInt(len / 0.5f));
            for (int k = 0; k <= seg; k++)
            {
                float t = (float)k / seg;
                var p = Vector3.Lerp(bankA, bankB, t);
                // The rope span reaches PostBack past each deck end, len + 0.9 in total, and tD
                // maps it onto the deck's 0..1 range; clamping holds the rope at end height beyond
                // the deck.
                float tD = Mathf.InverseLerp(PostBack / (len + 0.9f), 1f - PostBack / (len + 0.9f), t);
                float y = Mathf.Lerp(b.From.y, b.To.y, Mathf.Clamp01(tD)) - sag * 4f * Mathf.Clamp01(tD) * (1f - Mathf.Clamp01(tD));
                // under-ropes rise by DeckRopeY toward the ends
                float hang = Mathf.Lerp(DeckRopeY, 0f, Mathf.Clamp01(Mathf.Min(t, 1 - t) * (len + 0.9f) / HandRopeY));
                // hang fades from DeckRopeY at the ends to zero about HandRopeY metres inward, and
                // the sideways offset flares from 0.72 to 0.85 within the outer sixth of the span.
                top.Add(new Vector3(p.x, y - 0.03f + hang, p.z) + perp * side * (0.72f + 0.13f * (1 - Mathf.Clamp01(Mathf.Min(t, 1 - t) * 6f))));
                // The hand rope follows a straight line between the end heights, HandRopeY above
                // it, with a shallower sag of 0.65 times the deck's.
                float yH = Mathf.Lerp(b.From.y, b.To.y, t) + HandRopeY - handSag * 4f * t * (1 - t);
                hand.Add(new Vector3(p.x, yH, p.z) + perp * side * PostSide);
            }
            RopeTube(mb, top, 0.035f);
            RopeTube(mb, hand, 0.03f);
            // vertical ropes every third plank, shide on some of them
            for (int i = 1; i < planks; i += 3)
            {
                float t = (float)i / planks;
                // Converts the plank's deck position to the nearest hand rope sample, offset by
                // PostBack because the rope starts behind the deck; clamping keeps rounding inside
                // the list.
                int hi = Mathf.Clamp(Mathf.RoundToInt((t * len + PostBack) / (len + 0.9f) * seg), 0, seg);
                var h = hand[hi];
                var dp = Deck(t) + perp * side * 0.72f;
                // Each tie is a three-point tube from the hand rope down to the deck edge, bowed
                // 0.02 outward at its middle.
                RopeTube(mb, new() { h, Vector3.Lerp(h, dp, 0.5f) + perp * side * 0.02f, dp }, 0.012f, 5);
                // Planks 1, 10, 19 and so on get a streamer with 70% chance, and Chance is only
                // drawn for those planks.
                if (i % 9 == 1 && r.Chance(0.7f)) Shide(mb, h + Vector3.down * 0.05f, d, r);
            }
        }
        // All geometry goes out in this single Emit call, so everything must be added to mb before
        // this point.
        StructureBuilder.Emit(go.transform, "mesh", mb, mats, layer);

        // walkable colliders: thin box strips along the deck
        const float stripW = 1.4f;
        // About one strip per 0.9m, with at least four.
        int n = Mathf.Max(4, Mathf.CeilToInt(len / 0.9f));
        for (int i = 0; i < n; i++)
        {
            float t0 = (float)i / n, t1 = (float)(i + 1) / n;
            var s0 = Deck(t0); var s1 = Deck(t1); var s = s1 - s0;
            var strip = new GameObject("deck") { layer = layer };
            strip.transform.SetParent(go.transform, false);
            // Each strip is a chord between two deck samples, lowered 0.09 so its top sits 0.03
            // below the curve at the strip's ends, close to the plank tops at 0.01 below. The
            // extra 0.04 of length overlaps neighbouring strips at the joints.
            strip.transform.localPosition = (s0 + s1) * 0.5f - Vector3.up * 0.09f;
            strip.transform.localRotation = Quaternion.LookRotation(s.normalized, Vector3.up);
            strip.AddComponent<BoxCollider>().size = new Vector3(stripW, 0.12f, s.magnitude + 0.04f);
        }
    }

    static void RopeTube(MeshBuilder mb, List<Vector3> pts, float radius, int sides = 7)
    {
        float acc = 0;
        int lastRing = -1;
        for (int i = 0; i < pts.Count; i++)
        {
            var c = pts[i];
            var fwd = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
            if (i > 0) acc += (c - pts[i - 1]).magnitude;
            // Builds a side frame at each point from the central-difference direction;
            // near-vertical ropes switch the reference axis to Vector3.right so the cross product
            // does not vanish.
            var right = Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            var up = Vector3.Cross(right, fwd);
            int ring = mb.VertexCount;
            // sides + 1 vertices per ring duplicate the seam so u can run from 0 to 1; v tiles
            // every 0.22m of arc length, and shading brightens from 0.6 to 1 on upward normals.
            for (int j = 0; j <= sides; j++)
            {
                float a = j / (float)sides * Mathf.PI * 2f;
                var n = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                mb.Vert(c + n * radius, n, new Vector2((float)j / sides, acc / 0.22f), MeshBuilder.Gray(0.6f + 0.4f * Mathf.Max(0, n.y)));
            }
            if (lastRing >= 0)
                for (int j = 0; j < sides; j++)
                {
                    // Two triangles per side join the previous ring to this one; the first point
                    // only stores its ring.
                    mb.Tri(Rope, lastRing + j, ring + j, ring + j + 1);
                    mb.Tri(Rope, lastRing + j, ring + j + 1, lastRing + j + 1);
                }
            lastRing = ring;
        }
    }

    static void Shide(MeshBuilder mb, Vector3 top, Vector3 dir, Rng r)
    {
        var stagger = dir * 0.05f;
        for (int t = 0; t < 4; t++)
        {
            // Four 0.1m squares step down 0.11m each and shift 0.05 back and forth along the span
            // to form a zigzag.
            var c = top + Vector3.down * (0.06f + t * 0.11f) + (t % 2 == 0 ? stagger : -stagger);
            mb.Quad(Paper, c - dir * 0.05f + Vector3.up * 0.05f, c + dir * 0.05f + Vector3.up * 0.05f, c + dir * 0.05f - Vector3.up * 0.05f, c - dir * 0.05f - Vector3.up * 0.05f, MeshBuilder.Gray(1f));
            // The same square with reversed winding makes the paper visible from both sides.
            mb.Quad(Paper, c + dir * 0.05f + Vector3.up * 0.05f, c - dir * 0.05f + Vector3.up * 0.05f, c - dir * 0.05f - Vector3.up * 0.05f, c + dir * 0.05f - Vector3.up * 0.05f, MeshBuilder.Gray(1f));
        }
    }
}
