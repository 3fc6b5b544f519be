/*
 * Tests the text round trip of SessionRules, how a guest gets the host's published rules, the roll
 * in SanctuaryRuntime.Decide, and the Handshake banner. All tests except the first boot through
 * their own Boot, using a temp folder separate from TestHost's.
 */
using System.IO;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using SakuraSanctuary;
using SakuraSanctuary.Game;
using UnityEngine;
using Xunit;

public class SessionRulesTests
{
    // The program as the loader starts it: a fresh engine, an offline room, the plug-in loaded.
    private static void Boot()
    {
        var game = Path.Combine(Path.GetTempPath(), "sakura-rules-tests");
        if (Directory.Exists(game)) Directory.Delete(game, true);   // default settings every time
        EngineLoop.Reset();
        PhotonNetwork.OfflineMode = true;
        Chainloader.Start(game, typeof(Plugin));
    }

    [Fact]
    public void SessionRules_SurviveToStringAndParse()
    {
        // Every field gets a value away from its default, such as a negative seed or a fractional
        // chance, so a field lost by ToString or Parse would show.
        var rules = new SessionRules { Enabled = false, Seed = -123456, Chance = 0.37f, Position = 2,
                                       Difficulty = 1.35f, WindHazards = false, BridgeHazards = true, Offerings = false };
        var back = SessionRules.Parse(rules.ToString());
        Assert.Equal((false, -123456, 0.37f, 2, 1.35f, false, true, false),
                     (back.Enabled, back.Seed, back.Chance, back.Position, back.Difficulty, back.WindHazards, back.BridgeHazards, back.Offerings));
        // A text that is not a full rules string parses to null.
        Assert.Null(SessionRules.Parse("sakura2"));
    }

    [Fact]
    public void SessionRules_GuestGetsTheHostsPublishedRules()
    {
        Boot();
        PhotonNetwork.JoinRoomOnline();
        Plugin.FixedSeed.Value = 4242;
        EngineLoop.Step();                                   // the host's Handshake publishes his rules
        PhotonNetwork.SetMasterClient(PhotonNetwork.AddPlayer("Hana", null));
        Plugin.FixedSeed.Value = 7;                          // this machine, now a guest, has its own setting

        // As a guest, ForIsland answers the host's published seed 4242, not the local 7, with no
        // reason given.
        var rules = SessionRules.ForIsland(out var reason);
        Assert.Null(reason);
        Assert.Equal(4242, rules.Seed);
    }

    [Fact]
    public void SessionRules_GuestGetsNoneWhenTheHostPublishedNothing()
    {
        Boot();
        // The new master client publishes no rules; one step lets the plug-in see that.
        PhotonNetwork.SetMasterClient(PhotonNetwork.AddPlayer("Vanilla host", null));
        EngineLoop.Step();

        // With nothing published, the rules are null and a reason is given.
        Assert.Null(SessionRules.ForIsland(out var reason));
        Assert.NotNull(reason);
    }

    [Fact]
    public void SanctuaryRuntime_RollIsTheSameForTheSameSceneAndSeedAndFollowsTheChance()
    {
        Boot();
        SanctuaryRuntime.Decide("Level_3", new SessionRules { Seed = 99, Chance = 0.5f }, out var appears, out var slot);
        SanctuaryRuntime.Decide("Level_3", new SessionRules { Seed = 99, Chance = 0.5f }, out var again, out var againSlot);
        // The same scene and seed must give the same appearance and slot.
        Assert.Equal((appears, slot), (again, againSlot));
        // Over 20 scenes, chance 0 never shows the sanctuary and chance 1 always does.
        for (int level = 0; level < 20; level++)
        {
            SanctuaryRuntime.Decide("Level_" + level, new SessionRules { Seed = 99, Chance = 0f }, out var never, out _);
            SanctuaryRuntime.Decide("Level_" + level, new SessionRules { Seed = 99, Chance = 1f }, out var always, out _);
            Assert.False(never);
            Assert.True(always);
        }
    }

    [Fact]
    public void Handshake_NamesThePlayerWhoseTagDiffers()
    {
        Boot();
        PhotonNetwork.JoinRoomOnline();
        // One player carries the local tag and the other carries a different one.
        PhotonNetwork.AddPlayer("Aiko", new Hashtable { [Handshake.PlayerKey] = Handshake.LocalTag });
        PhotonNetwork.AddPlayer("Bruno", new Hashtable { [Handshake.PlayerKey] = "0.5.0/8" });
        // Clearing GUI.Shown leaves only what this frame showed.
        GUI.Shown.Clear();
        EngineLoop.Step();

        var banner = string.Join("\n", GUI.Shown);
        Assert.Contains("Bruno (other version 0.5.0/8)", banner);
        Assert.DoesNotContain("Aiko", banner);
        // The local player must also have published its own tag.
        Assert.Equal(Handshake.LocalTag, PhotonNetwork.LocalPlayer.CustomProperties[Handshake.PlayerKey]);
    }
}
