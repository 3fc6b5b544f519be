/*
 * Runs the plug-in's in-game jobs against a booted host and checks the state they change. Most
 * tests reuse the island from TestHost.Shared. Those that need their own settings, a fresh
 * creature state or the final-ascent plug-in boot again and load their own island. Each test moves
 * the world forward only by stepping EngineLoop, tapping keys and warping the local character.
 */
using System.Diagnostics;
using System.Linq;
using Photon.Pun;
using SakuraSanctuary;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The jobs the README's start runs: the F6 warp, the fog's pace, a hazard, a creature, the
/// sound and the final-ascent stage, each through the plug-in as the host starts it.</summary>
public class JobsTests
{
    /// <summary>
    /// The tap is followed by one engine step, so the plug-in's per-frame update has seen the key
    /// before the caller checks its effect.
    /// </summary>
    static void Press(Key key)
    {
        Keyboard.current.Tap(key);
        EngineLoop.Step();
    }

    [Fact]
    public void HostWarp_F6BringsTheScoutToTheCampfire_NotWithTheSettingOffOrAsAGuest()
    {
        var s = TestHost.Shared();
        var me = Character.localCharacter;
        var fire = s.StartFire.transform.position;         // the last campfire before the sanctuary
        // Starts the scout one unit above the route's end point, turned from layout to world space
        // by the frame, so a working warp has a distance to close.
        me.WarpPlayerRPC(s.Frame.ToWorld(s.Layout.EndPoint + Vector3.up), false);
        float Away() => Vector3.Distance(me.transform.position, fire);

        Plugin.HostWarpKey.Value = false;
        Press(Key.F6);
        // With the warp setting off, F6 must leave the scout more than 20 units from the fire.
        Assert.True(Away() > 20f);
        Plugin.HostWarpKey.Value = true;
        // Another player becomes master client, so this machine is a guest; F6 must then still do
        // nothing even with the setting on.
        PhotonNetwork.SetMasterClient(PhotonNetwork.AddPlayer("Hana", null));
        Press(Key.F6);
        Assert.True(Away() > 20f);

        PhotonNetwork.OfflineMode = true;                    // alone again, the host
        Press(Key.F6);
        // Within 2 units of the fire counts as arrived.
        Assert.True(Away() < 2f);
    }

    [Fact]
    public void FogPace_InTheSanctuaryTheFogMovesAtItsMultiplier_OutsideAtVanillaSpeed()
    {
        TestHost.Shared();
        var fog = Object.FindFirstObjectByType<OrbFogHandler>();
        MapHandler.JumpToSegment(Segment.Beach);
        EngineLoop.Run(1.1f);
        // The baseline is read after 1.1 s in a segment outside the sanctuary.
        float vanilla = fog.speed;

        MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
        EngineLoop.Step();
        // Compared to 5 decimals; for example, a baseline of 0.3 and a multiplier of 2 must give
        // 0.6.
        Assert.Equal(vanilla * Plugin.FogSpeed.Value, fog.speed, 5);
        MapHandler.JumpToSegment(Segment.Beach);
        EngineLoop.Step();
        // Back outside, the speed must be the baseline again one frame later, so a multiplier that
        // stacked or stayed would fail here.
        Assert.Equal(vanilla, fog.speed, 5);
    }

    [Fact]
    public void SlickMoss_AScoutWalkingOntoAWetBrinkSlips()
    {
        var moss = TestHost.Shared().Root.GetComponentsInChildren<SlickMoss>().First();
        var me = Character.localCharacter;
        var across = moss.transform.right;
        // Any slip locks every patch for 3 s, counted from 0 in a fresh game.
        EngineLoop.Run(Mathf.Max(0f, 3.1f - Time.time));
        // The scout starts 1.2 radii from the patch centre against its right axis, 0.2 up, and
        // walks to 3 units past the centre, so the path crosses the whole patch.
        me.WarpPlayerRPC(moss.transform.position - across * moss.Radius * 1.2f + Vector3.up * 0.2f, false);
        me.WalkTo(moss.transform.position + across * 3f);
        EngineLoop.Run(0.8f);
        Assert.InRange(me.data.fallSeconds, 1.6f, 2.5f);       // knocked down by the slip
    }

    [Fact]
    public void Nopperabo_CatchesItsTargetAndHuntsAgainAfterItsCooldown()
    {
        // A fresh boot and island keep the passed-out scout and the changed catch count away from
        // the shared island.
        TestHost.Boot();
        var s = TestHost.Island();
        var me = Character.localCharacter;
        MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
        // Index Count / 2 picks the route's middle point, for example point 50 of 100; the 2 s run
        // lets the warp settle before the hunt.
        me.WarpPlayerRPC(s.Frame.ToWorld(s.Layout.RoutePath[s.Layout.RoutePath.Count / 2] + Vector3.up), false);
        EngineLoop.Run(2f);
        int caught = Nopperabo.Caught;
        // DevHunt must accept the local scout; the loop that follows has no time bound of its own.
        Assert.True(Nopperabo.DevHunt(me));
        while (Nopperabo.Hunting) EngineLoop.Step();
        // One hunt adds exactly one catch.
        Assert.Equal(caught + 1, Nopperabo.Caught);
        Assert.True(me.data.passedOut);

        // Awake again, the lone scout is hunted anew within the longest cooldown, 240 s x 1.6.
        EngineLoop.Run(8f);
        // The scout is cleared of all status after 8 s, so the next hunt starts from a scout with
        // no afflictions.
        me.refs.afflictions.ClearAllStatus();
        // The 400 s bound lies above the longest cooldown, 240 × 1.6 = 384 s, so the assert fails
        // only when no new hunt starts at all.
        for (float until = Time.time + 400f; !Nopperabo.Hunting; EngineLoop.Step())
            Assert.True(Time.time < until, "no hunt after the catch");
    }

    [Fact]
    public void TempleCats_PettingACatGivesItsStaminaBonusOnce()
    {
        var cat = TestHost.Shared().Root.GetComponentsInChildren<TempleCats.Cat>().First();
        var me = Character.localCharacter;
        me.WarpPlayerRPC(cat.transform.position + cat.transform.forward, false);
        // Stamina of 0.5 leaves room for the bonus to show.
        me.data.currentStamina = 0.5f;

        Assert.True(me.InteractNearest("cat_"));
        Assert.Equal(0.5f + TempleCats.PetBonus, me.data.currentStamina, 5);
        // The second petting still succeeds as an interaction but leaves stamina at 0.5 +
        // PetBonus, so the bonus is paid once.
        Assert.True(me.InteractNearest("cat_"));
        Assert.Equal(0.5f + TempleCats.PetBonus, me.data.currentStamina, 5);
    }

    [Fact]
    public void Sound_ClipsHoldSamples_AndTheAmbienceFollowsItsVolumes()
    {
        // Own audio settings: ambient 0.5, water 1.5, wind 2.
        TestHost.Boot("[Audio]\nAmbientVolume = 0.5\nWaterVolume = 1.5\nWindVolume = 2\n");
        var s = TestHost.Island();
        foreach (var clip in new[] { SanctuaryAudio.Wind, SanctuaryAudio.Stream, SanctuaryAudio.Bell, SanctuaryAudio.Purr })
        {
            // GetData fills interleaved channels, so the buffer holds samples × channels values.
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            // A peak absolute sample above 0.05 shows the clip holds sound, not silence.
            Assert.True(data.Max(Mathf.Abs) > 0.05f, clip.name);
        }

        // In the sanctuary, up the route where the wind blows.
        MapHandler.JumpToSegment(SanctuaryRuntime.SlotSegment);
        // The first route point more than 40 up and more than 90 short of the end point in z.
        var high = s.Layout.RoutePath.First(p => p.y > 40f && p.z < s.Layout.EndPoint.z - 90f);
        Character.localCharacter.WarpPlayerRPC(s.Frame.ToWorld(high + Vector3.up), false);
        EngineLoop.Run(3f);
        var sources = s.Root.GetComponent<SanctuaryAmbience>().GetComponentsInChildren<AudioSource>();
        var wind = sources.Single(a => a.name == "wind");
        var water = sources.Where(a => a.name.StartsWith("water")).ToList();
        Assert.All(water, a => Assert.True(a.isPlaying));
        // Each water volume must be ambient × water × 0.18 or 0.2 × 0.45 within 1e-5; for example,
        // 0.5 × 1.5 × 0.2 × 0.45 = 0.0675 and with 0.18 it is 0.06075.
        Assert.All(water, a => Assert.Contains(new[] { 0.18f, 0.2f }, k => Mathf.Abs(a.volume - 0.5f * 1.5f * k * 0.45f) < 1e-5f));
        Assert.True(wind.volume > 0f);

        float before = wind.volume;
        Plugin.WindVolume.Value = 1f;
        EngineLoop.Step();
        // Halving the wind setting from 2 to 1 must halve the volume one frame later.
        Assert.Equal(before / 2f, wind.volume, 3);

        Plugin.Ambience.Value = false;
        // With ambience off, after 1.1 s every wind and water source must be at zero.
        EngineLoop.Run(1.1f);
        Assert.All(sources.Where(a => a.name == "wind" || a.name.StartsWith("water")), a => Assert.Equal(0f, a.volume));
    }

    [Fact]
    public void FinalAscent_TheRunRegistersMeasuresAndBuildsTheStage_AndTheGroupEnteringIsNoticed()
    {
        // The final-ascent plug-in is loaded alongside, and the plug-in must have linked to it.
        TestHost.Boot(null, false, typeof(TrueFinalAscent.TfaPlugin));
        Assert.True(Plugin.TfaLinked);
        // The run starts before the island loads, so the island is built as the final-ascent
        // stage.
        TrueFinalAscent.Api.TfaBiomes.StartFinalAscentRun();
        TestHost.Island();
        // The stage generates on a worker thread; frames run until it is shown.
        var clock = Stopwatch.StartNew();
        // The wait is bounded by 60 s of real time from the stopwatch, not by engine time.
        while (SanctuaryRuntime.Current?.Root == null || !SanctuaryRuntime.Current.Root.activeSelf)
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "the stage was not built");
            EngineLoop.Step();
        }
        EngineLoop.Run(0.5f);
        var s = SanctuaryRuntime.Current;
        Assert.True(s.Tfa);
        Assert.True(s.Layout.RouteValid);
        Assert.False(s.VanillaParent.activeSelf);
        // Before the scout enters, TfaHere is still false.
        Assert.False(SanctuaryRuntime.TfaHere);

        // Warping to the route's middle point must set both TfaHere and InSlot one frame later.
        Character.localCharacter.WarpPlayerRPC(s.Frame.ToWorld(s.Layout.RoutePath[s.Layout.RoutePath.Count / 2] + Vector3.up), false);
        EngineLoop.Step();
        Assert.True(SanctuaryRuntime.TfaHere);
        Assert.True(SanctuaryRuntime.InSlot);
    }
}
