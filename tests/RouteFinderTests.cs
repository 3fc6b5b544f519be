/*
 * Checks MountainGenerator on a synthetic slot. Slot builds the external height grid and the face
 * lookup that the generator reads. The tests check that a seed gives a repeatable layout, that the
 * route forms an unbroken chain of links, and how generation ends when a wall blocks the way.
 */
using System.Linq;
using SakuraSanctuary.Gen;
using Xunit;

public class RouteFinderTests
{
    // A slot as SlotSurvey.ToInput hands it on: the start campfire's rock level with the start, the
    // end campfire's rock a plateau at the summit, the summit face met looking along +z. A wall of
    // vanilla rock across the slot leaves no way up.
    private static GenInput Slot(float wallZ = float.NaN)
    {
        var inp = new GenInput();
        // The grid covers inp.Length + 211 and starts all NaN, so cells the loop leaves alone read
        // as no vanilla rock.
        var ext = MountainGenerator.NewGrid(inp.Length + 211, float.NaN);
        for (int j = 0; j < ext.H; j++)
            for (int i = 0; i < ext.W; i++)
            {
                float z = ext.Zof(j);
                // Ground below z 33 is at 0, from Length − 30 on it is at Height, and a 10-unit
                // band from wallZ is 400 high; a NaN wallZ fails both comparisons, so there is no
                // wall.
                if (z <= 33f) ext[i, j] = 0f;
                else if (z >= inp.Length - 30f) ext[i, j] = inp.Height;
                else if (z >= wallZ && z <= wallZ + 10f) ext[i, j] = 400f;
            }
        // Outside the grid, External answers NaN.
        inp.External = (x, z) => ext.Contains(x, z) ? ext.Sample(x, z) : float.NaN;
        inp.FaceZ = (x, y) =>
        {
            // The scan walks +z from 260 in cell steps and answers the first z whose height
            // reaches y, or NaN if none does.
            for (float z = 260f; z < ext.Z1; z += ext.Cell)
                if (ext.Contains(x, z) && ext.Sample(x, z) >= y) return z;
            return float.NaN;
        };
        return inp;
    }

    [Fact]
    public void Generate_SameSeedGivesTheSameLayout()
    {
        var a = MountainGenerator.Generate(Slot(), 7);
        var b = MountainGenerator.Generate(Slot(), 7);
        // Two fresh slots with seed 7 must match in terrain, route, links and props.
        Assert.Equal(a.Terrain.Y, b.Terrain.Y);
        Assert.Equal(a.RoutePath, b.RoutePath);
        Assert.Equal(a.Links.Select(l => (l.From, l.To, l.Kind)), b.Links.Select(l => (l.From, l.To, l.Kind)));
        Assert.Equal(a.Props.Select(p => (p.Model, p.Pos)), b.Props.Select(p => (p.Model, p.Pos)));
    }

    [Fact]
    public void Generate_RouteChainsStartToEndWithinTheClimbAndLeavesRoomForAGrotto()
    {
        var inp = Slot();
        foreach (ulong seed in new ulong[] { 1, 2, 3 })
        {
            var L = MountainGenerator.Generate(inp, seed);
            // On failure, the message names the seed and where the route stuck.
            Assert.True(L.RouteValid, $"seed {seed}: stuck at {L.StuckAt}");
            Assert.Equal(L.StartPoint, L.Nodes[0].Pos);
            Assert.Equal(L.EndPoint, L.Nodes[L.Nodes.Count - 1].Pos);
            // at holds the node where the last link ended; each link must start there, so the
            // links chain from node 0 with no gap.
            int at = 0;
            foreach (var l in L.Links)
            {
                Assert.Equal(at, l.From);
                Assert.True(l.Climb <= inp.MaxClimb, $"seed {seed}: a {l.Climb:F1} m {l.Kind} at {L.Nodes[l.From].Pos}");
                // The climb a link records covers what it really rises.
                if (l.Kind == LinkKind.Climb)
                    Assert.True(L.Nodes[l.To].Pos.y - L.Nodes[l.From].Pos.y <= l.Climb + 0.01f);
                at = l.To;
            }
            // The chain must finish at the last node.
            Assert.Equal(L.Nodes.Count - 1, at);
            Assert.True(L.RouteMaxClimb <= inp.MaxClimb);
            Assert.NotNull(L.Grotto);
        }
    }

    [Fact]
    public void Generate_NoWayUpLeavesTheRouteUnprovedWhereItStopped()
    {
        // With seed 1, a 400-high wall over z 100 to 110 blocks every way up.
        var L = MountainGenerator.Generate(Slot(wallZ: 100f), 1);
        Assert.False(L.RouteValid);
        // StuckAt must lie between z 22 and the wall's face and be the route's last point.
        Assert.InRange(L.StuckAt.z, 22f, 100f);
        Assert.Equal(L.StuckAt, L.RoutePath[L.RoutePath.Count - 1]);
        // An unproved route gets no grotto.
        Assert.Null(L.Grotto);
    }
}
