/*
 * Checks two dev features that a [Dev] section handed to TestHost.Boot switches on: the F7 to F11
 * hotkeys and the scripted survey run. Each key is tapped and then handled in one engine step. The
 * effects are read back from the player's position, MapHandler's current segment, and the files
 * written under Shots.Folder and Shots.ShotFolder. The survey test steps the loop until
 * EngineLoop.QuitRequested is set, with a cap on the number of steps.
 */
using System.IO;
using System.Linq;
using SakuraSanctuary;
using SakuraSanctuary.Dev;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class DevToolsTests
{
    /// <summary>
    /// Advances the loop once after the tap, so the press is handled before the caller checks its
    /// effect.
    /// </summary>
    static void Press(Key key)
    {
        Keyboard.current.Tap(key);
        EngineLoop.Step();
    }

    /// <summary>
    /// Distance from the player to a layout point, which is mapped to world space through the
    /// island's frame; the test reads a result under 2 as having arrived there.
    /// </summary>
    static float From(Vector3 local) => Vector3.Distance(Character.localCharacter.transform.position, SanctuaryRuntime.Current.Frame.ToWorld(local));

    [Fact]
    public void DevHotkeys_WarpJumpDumpAndShoot_OnlyWithHotkeysOn()
    {
        // With hotkeys off, F7 and F9 must leave the player where it stood and must write no f9
        // dump.
        TestHost.Boot(null, "[Dev]\nHotkeys = false\n");
        var s = TestHost.Island();
        Assert.NotNull(s);
        var at = Character.localCharacter.transform.position;
        Press(Key.F7);
        Press(Key.F9);
        Assert.Equal(at, Character.localCharacter.transform.position);
        Assert.False(File.Exists(Path.Combine(Shots.Folder, "f9_island.txt")));

        // The setting is switched on in the same session through Plugin.DevHotkeys, with no second
        // boot, and from here every key must have an effect.
        Plugin.DevHotkeys.Value = true;
        Press(Key.F7);
        // F7 warps to the layout's end point and F11 to its first route node.
        Assert.True(From(s.Layout.EndPoint) < 2f);
        Press(Key.F11);
        Assert.True(From(s.Layout.RouteNodes.First()) < 2f);
        Press(Key.F8);
        // F8 makes the sanctuary's slot segment the current one.
        Assert.Equal(SanctuaryRuntime.SlotSegment, MapHandler.CurrentSegmentNumber);
        Press(Key.F9);
        // F9 dumps the island as text and its heightmap as CSV; F10 writes one PNG per layout
        // view, each named after its view.
        Assert.True(File.Exists(Path.Combine(Shots.Folder, "f9_island.txt")));
        Assert.True(File.Exists(Path.Combine(Shots.Folder, "f9_heightmap.csv")));
        Press(Key.F10);
        Assert.All(s.Layout.Views, v => Assert.True(File.Exists(Path.Combine(Shots.ShotFolder, v.Name + ".png"))));
    }

    [Fact]
    public void AutoTest_SurveyRunsFromTheMainMenuToItsEnd_AndWritesItsFiles_EvenWhenAWaitTimesOut()
    {
        TestHost.Boot(null, "[Dev]\nAutoTest = survey\n");
        SceneManager.LoadScene("Title");
        // At most 3600 steps, stopping early once the run asks to quit; the assert below fails if
        // it never does.
        for (int i = 0; i < 30 * 120 && !EngineLoop.QuitRequested; i++) EngineLoop.Step();
        Assert.True(EngineLoop.QuitRequested);
        // The run's log must show that the segment step passed and must contain no failure, and
        // the slot 2 heightmap and top shot must both exist.
        var log = File.ReadAllText(Path.Combine(Shots.Folder, "autotest.txt"));
        Assert.Contains("ok: next segment active", log);
        Assert.DoesNotContain("FAILED", log);
        Assert.True(File.Exists(Path.Combine(Shots.Folder, "slot2_heightmap.csv")));
        Assert.True(File.Exists(Path.Combine(Shots.ShotFolder, "survey_slot2_top.png")));

        // With no main menu the first wait times out: the run still ends, logs it and quits.
        TestHost.Boot(null, "[Dev]\nAutoTest = survey\n");
        // The cap is raised to 6000 steps, which leaves room for the main-menu wait to run out.
        for (int i = 0; i < 30 * 200 && !EngineLoop.QuitRequested; i++) EngineLoop.Step();
        Assert.True(EngineLoop.QuitRequested);
        Assert.Contains("FAILED: System.TimeoutException: main menu", File.ReadAllText(Path.Combine(Shots.Folder, "autotest.txt")));
    }
}
