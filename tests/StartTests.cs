/*
 * Boots with default settings and loads one island, checking that the written config holds
 * SpawnChance 1 and that the sanctuary, with a valid route, replaced the vanilla slot.
 */
using System.IO;
using SakuraSanctuary;
using SakuraSanctuary.Game;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsAndAnIslandGetsTheSanctuaryInPlaceOfTheVanillaSlot()
    {
        TestHost.Boot();
        var cfg = File.ReadAllText(Path.Combine(TestHost.Folder, "BepInEx", "config", Plugin.Id + ".cfg"));
        Assert.Contains("SpawnChance = 1", cfg);

        var s = TestHost.Island();
        Assert.NotNull(s);
        Assert.NotNull(s.Root);
        Assert.True(s.Layout.RouteValid);
        Assert.False(s.VanillaParent.activeSelf);
        Assert.True(s.Root.activeInHierarchy);
    }
}
