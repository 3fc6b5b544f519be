using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using SakuraSanctuary.Core;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Game;

/// <summary>
/// One slot's own frame: its endpoints and the horizontal direction between them.
/// </summary>
/// <remarks>
/// Every scale and every test in the generator is relative to <see cref="Length"/> and
/// <see cref="Height"/>, so the same generator code lays out a short walk and a long climb.
/// <see cref="ToWorld"/> is the general transform from slot-local to world space.
/// </remarks>
public sealed class SlotFrame
{
    public Vector3 Start;
    public Vector3 End;
    public Vector3 Forward;           // horizontal, unit, start -> end
    public float Length;              // horizontal, start -> end
    public float Height;              // end.y - start.y
    /// <summary>Lateral offset of the shrine from the Z axis, in the frame's own `x` units.</summary>
    /// <remarks>Zero on a straight line.</remarks>
    public float EndSide;
    public PhysicsMaterial GroundMaterial;
    /// <summary>Name of the collider under each campfire, for the record below.</summary>
    public string StartGround, EndGround;

    public Quaternion Rotation { get { return Quaternion.LookRotation(Forward, Vector3.up); } }

    public Vector3 ToWorld(Vector3 local) { return Start + Rotation * local; }
    public Vector3 ToLocal(Vector3 world) { return Quaternion.Inverse(Rotation) * (world - Start); }
    public Vector3 DirToWorld(Vector3 local) { return Rotation * local; }
    public Vector3 EndLocal { get { return ToLocal(End); } }

    /// <remarks>
    /// Asks PhysX where the ground under each campfire is, rather than trusting the
    /// fire's own height.
    /// </remarks>
    public static SlotFrame Capture(Campfire startFire, Campfire endFire)
    {
        // The transforms the campfires were just placed at may not have reached the
        // physics scene yet.
        Physics.SyncTransforms();

        Vector3 start = Ground(startFire, out Collider sg);
        Vector3 end   = Ground(endFire,   out Collider eg);

        SlotFrame f = FromPoints(start, end, sg != null ? sg.sharedMaterial : null);
        f.StartGround = sg != null ? sg.name : "(none)";
        f.EndGround   = eg != null ? eg.name : "(none)";
        return f;
    }

    /// <summary>
    /// A frame over two *known* points.
    /// </summary>
    public static SlotFrame FromPoints(Vector3 start, Vector3 end, PhysicsMaterial ground)
    {
        SlotFrame f = new SlotFrame { Start = start, End = end, GroundMaterial = ground,
            StartGround = "(given)", EndGround = "(given)" };
        Vector3 d = f.End - f.Start;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        f.Length = flat.magnitude;
        // When the endpoints are almost directly above each other, Forward falls back to world +Z
        // so the Rotation stays defined.
        f.Forward = f.Length > 0.01f ? flat / f.Length : Vector3.forward;
        f.Height = d.y;
        return f;
    }

    /// <summary>
    /// The ground under a campfire: the nearest hit of a ray cast down from 4 m above it
    /// that is neither a campfire nor a character. Falls back to the fire's own position.
    /// </summary>
    public static Vector3 Ground(Campfire fire, out Collider hit)
    {
        hit = null;
        RaycastHit[] hits = Physics.RaycastAll(
            fire.transform.position + Vector3.up * 4f, Vector3.down, 40f,
            ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order; sorting makes the first hit that passes the
        // filters the highest ground.
        Array.Sort(hits, delegate (RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });
        foreach (RaycastHit cand in hits)
        {
            // Skip the fire itself, any other campfire and any character.
            if (cand.collider.transform.IsChildOf(fire.transform)) continue;
            if (cand.collider.GetComponentInParent<Campfire>() != null) continue;
            if (cand.collider.GetComponentInParent<Character>() != null) continue;
            hit = cand.collider;
            return cand.point;
        }
        // A campfire that somehow has no ground must still be standable on.
        return fire.transform.position;
    }
}

/// <summary>The slot's own scenery, read from the world before anything is built.</summary>
public sealed class SlotEnvironment
{
    /// <summary>
    /// Heights of the slot's own stone around its endpoints, relative to the start's height.
    /// </summary>
    public SakuraSanctuary.Gen.HeightGrid External;
    public Transform[] KeepRoots;          // the campfires' own rock, which IS this slot's stone
    public Func<float, float, float> FaceZ;
    public int ExternalSamples;
    public long Ms;

    // Defaults; replaced by the scene's own edge walls where they are found.
    public float XMin = -128.8f, XMax = 154f;
}

/// <summary>
/// What the slot looks like from the outside, measured once before the first block is laid.
/// </summary>
/// <remarks>
/// Three things come out of one sweep of the world: the edge walls, the stone around the
/// endpoints, and the rockface the slot sits against.
/// </remarks>
public static class SlotSurvey
{
    /// <summary>
    /// This buffer is shared by the grid sweep and the FaceZ delegate. Each caller reads it right
    /// after its own raycast, and anything past 32 hits is dropped.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    public static SlotEnvironment Measure(Scene scene, SlotFrame f, MapHandler mh)
    {
        // The stone under the two segment campfires that bound the slot.
        return Measure(scene, f, new[]
        {
            mh.segments[SanctuaryRuntime.SlotIndex - 1].segmentCampfire.transform,
            mh.segments[SanctuaryRuntime.SlotIndex].segmentCampfire.transform,
        });
    }

    public static SlotEnvironment Measure(Scene scene, SlotFrame f, Transform[] keepRoots)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        SlotEnvironment env = new SlotEnvironment();
        EdgeWalls(scene, f, env);
        Physics.SyncTransforms();

        // Both the grid and FaceZ use only the terrain mask, so colliders outside it are never
        // seen, even under a kept root.
        int mask = (int)HelperFunctions.terrainMapMask;
        Transform[] keep = env.KeepRoots = keepRoots;
        Func<Collider, bool> isStone = delegate(Collider c)
        {
            if (c == null || c.isTrigger) return false;
            Transform t = c.transform;
            foreach (Transform r in keep) if (t.IsChildOf(r))
            {
                // Only walls and round rocks under a kept root count as stone;
                // anything under Rocks, Props or a Campfire does not.
                bool stone = false;
                // The walk up from the collider stops at the kept root. An excluded ancestor
                // anywhere on the way wins over a Wall or Rock name found on the same path.
                for (Transform p = t; p != null && p != r; p = p.parent)
                {
                    if (p.name == "Rocks" || p.name == "Props"
                        || p.GetComponent<Campfire>() != null) return false;
                    if (p.name.StartsWith("Wall") || p.name.Contains("Rock_Round")
                        || p.name.Contains("RockFinal")) stone = true;
                }
                return stone;
            }
            return false;
        };

        HeightGrid grid = MountainGenerator.NewGrid(f.Length + 211, float.NaN);
        int samples = 0;
        for (int j = 0; j < grid.H; j++)
        {
            float zL = grid.Zof(j);
            // Only the rows around the endpoints are sampled, not the middle of the slot.
            if (zL > 135f && zL < f.Length - 140f) continue;
            // Rows are in increasing z, so the loop stops once it is past 140 m beyond the end.
            if (zL > f.Length + 140f) break;
            for (int i = 0; i < grid.W; i++)
            {
                Vector3 w = f.ToWorld(new Vector3(grid.Xof(i), 0f, zL));
                // Each ray starts 700 m above the start height and runs 1400 m, so it covers ±700
                // m around Start.y.
                int n = Physics.RaycastNonAlloc(new Vector3(w.x, f.Start.y + 700f, w.z),
                    Vector3.down, Hits, 1400f, mask, QueryTriggerInteraction.Ignore);
                float top = float.NegativeInfinity;
                for (int h = 0; h < n; h++) if (isStone(Hits[h].collider) && Hits[h].point.y > top)
                    top = Hits[h].point.y;
                if (float.IsNegativeInfinity(top)) continue;
                // Heights are stored relative to Start.y; a cell with no stone stays NaN.
                grid[i, j] = top - f.Start.y;
                samples++;
            }
        }
        env.External = grid;
        env.ExternalSamples = samples;

        // The rockface: the local z at which a ray fired forward from z = 260 meets the
        // slot's stone, NaN if it meets none within 200 m.
        // Keyed per 0.5 m cell rather than full-precision float equality.
        Dictionary<ValueTuple<int, int>, float> cache = new Dictionary<ValueTuple<int, int>, float>();
        env.FaceZ = delegate(float x, float y) {
            // With x = 1.26, key x is RoundToInt(2.52) = 3, the same as for x = 1.4. Nearby
            // queries share one result.
            ValueTuple<int, int> key = new ValueTuple<int, int>(Mathf.RoundToInt(x * 2f), Mathf.RoundToInt(y * 2f));
            float hit;
            if (cache.TryGetValue(key, out hit)) return hit;

            Vector3 w = f.ToWorld(new Vector3(x, y, 260f));
            Vector3 dir = f.DirToWorld(Vector3.forward);
            int n = Physics.RaycastNonAlloc(w, dir, Hits, 200f, mask, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            for (int h = 0; h < n; h++) if (isStone(Hits[h].collider) && Hits[h].distance < best)
                best = Hits[h].distance;
            // A ray that starts inside stone may not report a hit there, so a face is measured
            // only from z = 260 outward.
            float res = float.IsPositiveInfinity(best) ? float.NaN : 260 + best;
            cache[key] = res;
            return res;
        };

        env.Ms = sw.ElapsedMilliseconds;
        Plugin.Log.LogInfo($"Slot survey: {samples} vanilla rock samples, walls x {env.XMin:F1}..{env.XMax:F1}, {env.Ms} ms");
        return env;
    }

    private static void EdgeWalls(Scene scene, SlotFrame f, SlotEnvironment env)
    {
        double left = double.MinValue, right = double.MaxValue;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root.name != "Misc") continue;
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (!c.name.Contains("EdgeWall")) continue;
                Bounds b = c.bounds;
                // Bounds are world-axis aligned, so "along Z" here means world Z and not the
                // slot's own forward.
                if (b.size.z < b.size.x) continue;     // only walls that run along Z
                // Walls are sorted by side using world x against Start.x. The nearest wall on each
                // side is kept: the largest max.x on the left, the smallest min.x on the right.
                if (b.center.x < f.Start.x) left = Math.Max(left, b.max.x);
                else right = Math.Min(right, b.min.x);
            }
        }
        // A side with no wall found keeps its default.
        if (left > double.MinValue) env.XMin = f.ToLocal(new Vector3((float)left, f.Start.y, f.Start.z)).x;
        if (right < double.MaxValue) env.XMax = f.ToLocal(new Vector3((float)right, f.Start.y, f.Start.z)).x;
    }

    /// <summary>The whole input bundle for the generator; no decision is made here.</summary>
    public static GenInput ToInput(SlotFrame f, SlotEnvironment env, SessionRules rules)
    {
        HeightGrid ext = env.External;
        return new GenInput
        {
            Length = f.Length,
            Height = f.Height,
            EndLocal = f.EndLocal,
            WallXMin = env.XMin,
            WallXMax = env.XMax,
            External = (x, z) => ext.Contains(x, z) ? ext.Sample(x, z) : float.NaN,
            FaceZ = env.FaceZ,
            MaxClimb = 7.6f,
            Difficulty = rules.Difficulty,
            Offerings = rules.Offerings,
            ReportExpertLine = Plugin.DevMode,
        };
    }
}
