/*
 * Builds islands through TestHost and checks two host-facing results. First, slot 2's layout
 * report must record a steep summit with cliff galleries, and maze traps must be counted. Second,
 * a grotto bounce mushroom must throw a character dropped onto it upward.
 */
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;
using Xunit;

public class HostStandInTests
{
    [Fact]
    public void AnIslandWhoseSlotEndsInASteepFace_GetsTheCliffGalleriesTheStageAndTheMazeTraps()
    {
        TestHost.Boot();
        var s = TestHost.Island(2);
        Assert.NotNull(s);
        Assert.Contains("summit: steep rock face -> cliff galleries and stage", s.Layout.Report);
        Assert.Contains(s.Layout.Report, l => l.StartsWith("cliff galleries at"));
        Assert.True(MazeTraps.Built > 0);
        // The Built counter must equal the number of MazeTraps objects in the scene, and the
        // island report must quote that same number.
        Assert.Equal(MazeTraps.Built, Object.FindObjectsByType<MazeTraps>(FindObjectsSortMode.None).Length);
        Assert.Contains($"maze traps: {MazeTraps.Built} (logs, spikes, darts)", s.Report);
    }

    [Fact]
    public void AScoutDroppedOntoAGrottoBounceMushroom_IsThrownUp()
    {
        TestHost.Boot();
        Assert.NotNull(TestHost.Island());
        // The highest collision modifier under the grotto holder is taken as the pad; the
        // character must end up more than 3 units above its 2-unit drop point.
        var pad = GrottoBuilder.Holder.GetComponentsInChildren<CollisionModifier>().OrderByDescending(m => m.transform.position.y).First();
        var me = Character.localCharacter;
        var drop = pad.transform.position + Vector3.up * 2f;
        me.WarpPlayerRPC(drop, false);
        EngineLoop.Run(1f);
        Assert.True(me.transform.position.y > drop.y + 3f);
    }
}
