/*
 * Builds a generated mountain's water onto a fresh root and checks the meshes, falls and sounds
 * that WaterBuilder makes. It also checks that the surface sits in clefts unless NoErode is set.
 * Built boots, generates a layout from a fixed seed and returns the sound points that Build
 * answers. WantsPush restates FallPush's placement rule, so the test can predict which falls get a
 * push.
 */
using System.Collections.Generic;
using System.Linq;
using SakuraSanctuary.Game;
using SakuraSanctuary.Gen;
using UnityEngine;
using Xunit;

public class WaterTests
{
    // A generated mountain's water, built onto a root as the sanctuary builder does.
    private static (MountainLayout L, GameObject root, List<Vector3> sounds) Built(ulong seed = 0x5A4BUL)
    {
        TestHost.Boot();
        var L = MountainGenerator.Generate(new GenInput(), seed);
        var root = new GameObject("SakuraSanctuary");
        // Build's answer is the list of sound positions, later matched against each fall's foot.
        var sounds = WaterBuilder.Build(L, root.transform, MaterialLibrary.Build(L.Theme), 0, new List<string>());
        return (L, root, sounds);
    }

    // FallPush's own rule: a drop of 2.5 m or more with no route point beside its face.
    private static bool WantsPush(MountainLayout L, Vector3 top, Vector3 foot, float width)
    {
        // A drop under 2.5 never gets a push.
        if (top.y - foot.y < 2.5f) return false;
        var a = new Vector2(top.x, top.z);
        var d = new Vector2(foot.x, foot.z) - a;
        foreach (var rp in L.RoutePath)
        {
            // Route points more than 1.5 below the foot or above the top are skipped.
            if (rp.y < foot.y - 1.5f || rp.y > top.y + 1.5f) continue;
            var q = new Vector2(rp.x, rp.z);
            // along projects the point onto the fall's ground line, clamped to 0..1; it is 0 when
            // top and foot share x and z.
            float along = d.sqrMagnitude < 0.001f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, d) / d.sqrMagnitude);
            // A route point nearer than half the width plus 2.5 means no push; for example, a
            // width of 4 gives a limit of 4.5.
            if (Vector2.Distance(a + d * along, q) < width * 0.5f + 2.5f) return false;
        }
        return true;
    }

    [Fact]
    public void Water_RiverPoolsAndFallsAreBuiltUnderTheRoot_EachTallFallFlowsAndPushes_EveryFootIsHeard()
    {
        var (L, root, sounds) = Built();
        Assert.NotEmpty(L.Water.Falls);
        Assert.NotEmpty(L.Water.Pools);

        var surface = root.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "water_surface");
        Assert.True(surface.sharedMesh.vertexCount > 0);
        Assert.NotNull(surface.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Contains(root.GetComponentsInChildren<MeshFilter>(), f => f.name == "water_surface_pool" && f.sharedMesh.vertexCount > 0);

        var falls = root.GetComponentsInChildren<Transform>().Where(t => t.name == "Waterfall").ToList();
        // There is one Waterfall object per generated fall.
        Assert.Equal(L.Water.Falls.Count, falls.Count);
        var pushes = root.GetComponentsInChildren<FallPush>();
        var flows = falls.Select(f => f.GetComponentInChildren<FallFlow>()).ToList();
        Assert.All(flows, Assert.NotNull);
        int tall = 0;
        foreach (var (top, foot, width) in L.Water.Falls)
        {
            // The strip sits midway along the face.
            var mid = new Vector2(top.x + foot.x, top.z + foot.z) * 0.5f;
            // A push belongs to a fall when its local x and z lie within 0.01 of the fall's
            // midpoint.
            bool pushed = pushes.Any(p => Vector2.Distance(new Vector2(p.transform.localPosition.x, p.transform.localPosition.z), mid) < 0.01f);
            bool wants = WantsPush(L, top, foot, width);
            // A fall has a push exactly when the rule says it should.
            Assert.Equal(wants, pushed);
            if (wants) tall++;
            Assert.Contains(foot, sounds);
        }
        // At least one tall fall, so the push check above was not empty.
        Assert.True(tall > 0);

        // The cascades run: their uvs move from frame to frame.
        var mesh = flows[0].GetComponent<MeshFilter>().sharedMesh;
        // The uv array is a copy, so it can be compared after 0.5 s.
        var before = mesh.uv;
        EngineLoop.Run(0.5f);
        Assert.NotEqual(before[0].y, mesh.uv[0].y);
    }

    [Fact]
    public void Water_LaysTheSurfaceIntoCleftsUnlessNoErode()
    {
        var (L, _, _) = Built();
        var g = L.Terrain;
        var p = L.Pool;
        float Highest(bool noErode)
        {
            // The flag is static; finally resets it, so later builds are not affected even when an
            // assert throws.
            WaterBuilder.NoErode = noErode;
            try
            {
                var root = new GameObject("SakuraSanctuary");
                WaterBuilder.Build(L, root.transform, MaterialLibrary.Current, 0, new List<string>());
                var mesh = root.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "water_surface").sharedMesh;
                float worst = 0f;
                foreach (var v in mesh.vertices)
                {
                    // The log pool's basin is meant to be deep.
                    if (p != null && Mathf.Abs(v.x - p.Center.x) <= p.HalfWidth + 1f && v.z >= p.Center.z - p.HalfLength - 4f && v.z <= p.Center.z + p.HalfLength + 1f) continue;
                    // worst is how far the highest surface vertex stands above the terrain at its
                    // grid cell.
                    worst = Mathf.Max(worst, v.y - g[g.Ix(v.x), g.Jz(v.z)]);
                }
                return worst;
            }
            finally { WaterBuilder.NoErode = false; }
        }
        // With erosion, no vertex stands more than 1.5 above the ground; with NoErode, some vertex
        // does.
        Assert.True(Highest(false) <= 1.5f + 1e-3f);
        Assert.True(Highest(true) > 1.5f);
    }
}
