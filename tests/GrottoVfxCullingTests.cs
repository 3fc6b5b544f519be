/*
 * Boots a host, builds the island, and checks two runtime pieces on it. The first is the grotto's
 * particle effects, including a spore cloud that touching a mushroom sets off. The second is
 * SceneCulling, which switches LOD renderers off far from the camera and back on near it. Each
 * check warps the local character and runs the engine loop for a fixed time before asserting.
 */
using System.Linq;
using SakuraSanctuary;
using SakuraSanctuary.Game;
using UnityEngine;
using Xunit;

public class GrottoVfxCullingTests
{
    [Fact]
    public void GrottoVfx_TheBuiltGrottoHasItsEffects_AndTheSporeCloudPlaysWhenTheMushroomIsTouched()
    {
        TestHost.Boot(devFile: true);
        Plugin.AutoTest.Value = "grotto";   // the grotto's own test hook: its spore mushroom is always live
        var s = TestHost.Island();
        Assert.NotNull(s);
        var H = GrottoBuilder.Holder;
        Assert.NotNull(H);
        Assert.NotNull(H.GetComponent<GrottoVfx>());
        var systems = H.GetComponentsInChildren<ParticleSystem>(true);
        // The drips play from the start; the spore cloud stays still until it is triggered.
        Assert.Contains(systems, p => p.name == "grotto_drips" && p.isPlaying);
        var cloud = systems.Single(p => p.name == "grotto_spores");
        Assert.False(cloud.isPlaying);

        var mushroom = H.transform.Find("grotto_spore_mushroom");
        // One unit above the mushroom is close enough to count as touching it.
        Character.localCharacter.WarpPlayerRPC(mushroom.position + Vector3.up, false);
        // The cap shivers for two seconds, then lets the cloud go.
        EngineLoop.Run(3f);
        Assert.True(cloud.isPlaying);
        // A particle count above zero shows the cloud really emitted, not just that it was flagged
        // as playing.
        Assert.True(cloud.particleCount > 0);
    }

    [Fact]
    public void SceneCulling_HidesInstancesFarFromTheCamera_ShowsThemNear_AndHidesNothingThatIsSeen()
    {
        TestHost.Boot();
        var s = TestHost.Island();
        Assert.NotNull(s);
        var sc = s.Root.GetComponent<SceneCulling>();
        var me = Character.localCharacter;
        var groups = s.Root.GetComponentsInChildren<LODGroup>();
        Assert.NotEmpty(groups);
        var prop = groups.First(g => g.name.StartsWith("sakura_"));
        // The sample prop's renderers are gathered from all of its LOD levels, with null entries
        // dropped.
        var rends = prop.GetLODs().SelectMany(l => l.renderers).Where(r => r != null).ToList();

        // Far off the mountain, beyond what any LOD still draws.
        me.WarpPlayerRPC(s.Frame.ToWorld(new Vector3(0f, 50f, -40000f)), false);
        EngineLoop.Run(0.6f);
        Assert.All(rends, r => Assert.False(r.enabled));
        // From far off, Verify must report at least as many hidden instances as there are LOD
        // groups.
        Assert.True(sc.Verify(Camera.main.transform.position).hidden >= groups.Length);

        // Beside it again.
        me.WarpPlayerRPC(prop.transform.position + s.Frame.DirToWorld(new Vector3(0f, 1f, -4f)), false);
        EngineLoop.Run(0.6f);
        Assert.All(rends, r => Assert.True(r.enabled));
        // A wrong count of zero means nothing the camera can see was left hidden.
        Assert.Equal(0, sc.Verify(Camera.main.transform.position).wrong);

        // And halfway up the route, looking round.
        me.WarpPlayerRPC(s.Frame.ToWorld(s.Layout.RoutePath[s.Layout.RoutePath.Count / 2] + Vector3.up * 1.2f), false);
        EngineLoop.Run(0.6f);
        Assert.Equal(0, sc.Verify(Camera.main.transform.position).wrong);
    }
}
