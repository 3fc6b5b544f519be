/*
 * Runs an unattended test session: starting from Unity's Start, Run steps Body, which waits for
 * the title menu, starts solo play, waits for the airport, sends the island load and then hands
 * off to the test routine that matches the configured mode. Run drives Body and every enumerator
 * it yields through its own stack, so a throw anywhere, including a WaitFor timeout, ends the
 * session at one place. Note stamps each message with real time, logs it and buffers it in _log.
 * Finish then writes the buffer to autotest.txt and may quit the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Drives a full unattended run: main menu to airport to the target island, then
/// runs the selected test mode (the survey mode measures the slot, dumps heightmaps and takes screenshots).
/// The run log is written to autotest.txt in the Shots folder.
/// </summary>
public sealed class AutoDriver : MonoBehaviour
{
    /// <summary>
    /// Holds every Note line in order. It is only written to disk by Finish, which runs once Run's
    /// loop ends, whether the run completed or failed.
    /// </summary>
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Set only by the play and playgrotto modes. It stops Finish from quitting, so the game stays
    /// open after those modes.
    /// </summary>
    private bool _keepRunning;

    private static string Scene => SceneManager.GetActiveScene().name;

    private void Start() => StartCoroutine(Run());

    public void Note(string s)
    {
        Plugin.Log.LogInfo("[AutoTest] " + s);
        // The time is right-aligned to 7 characters with one decimal, so 12.345 seconds becomes "
        // 12.3s  " followed by the message.
        _log.AppendLine($"{Time.realtimeSinceStartup,7:F1}s  {s}");
    }

    /// <summary>
    /// Polls cond once per frame. It throws TimeoutException if cond is still false after timeout
    /// real seconds. Because Run steps this enumerator itself, the throw reaches Run's catch and
    /// ends the session.
    /// </summary>
    public IEnumerator WaitFor(Func<bool> cond, float timeout, string what)
    {
        float t0 = Time.realtimeSinceStartup;
        while (!cond())
        {
            // The timeout is checked only after cond has returned false, so a condition that
            // becomes true on the last frame still counts as success.
            if (Time.realtimeSinceStartup - t0 > timeout)
                throw new TimeoutException(what);
            yield return null;
        }
        Note($"ok: {what} ({Time.realtimeSinceStartup - t0:F1}s)");
    }

    private IEnumerator Run()
    {
        // The top of the stack is the innermost running enumerator. When it finishes it is popped,
        // and its parent resumes from the yield that started it.
        var stack = new Stack<IEnumerator>();
        stack.Push(Body());
        while (stack.Count > 0)
        {
            var body = stack.Peek();
            bool more;
            // Any exception aborts the whole run: it is noted with its full text, the loop breaks,
            // and Finish still writes the log.
            try { more = body.MoveNext(); }
            catch (Exception e) { Note("FAILED: " + e); break; }
            // The continue steps the parent again in the same frame, so finishing a nested routine
            // costs no extra frame.
            if (!more) { stack.Pop(); continue; }
            // Nested enumerators such as WaitFor are stepped here too, so an exception thrown
            // inside one of those is caught by this try as well.
            if (body.Current is IEnumerator nested) { stack.Push(nested); continue; }
            // Plain yield values such as null or WaitForSecondsRealtime go to Unity, which resumes
            // this coroutine when they complete.
            yield return body.Current;
        }
        Finish();
    }

    private IEnumerator Body()
    {
        // The mode is trimmed and lower-cased, so " Survey " selects the same case as "survey".
        string mode = Plugin.AutoTest.Value.Trim().ToLowerInvariant();
        Note($"auto test '{mode}' on Level_{Plugin.AutoTestLevel.Value}");

        // 1. main menu
        yield return WaitFor(() =>
            Scene == "Title" && UnityEngine.Object.FindFirstObjectByType<MainMenu>() != null
            && !LoadingScreenHandler.loading, 180f, "main menu");
        yield return new WaitForSecondsRealtime(2f);

        // 2. solo, straight into the airport
        UnityEngine.Object.FindFirstObjectByType<MainMenu>().PlaySoloClicked();
        // Up to 180 s for the Airport scene, a Photon room and the local character, with no
        // loading screen showing.
        yield return WaitFor(() =>
            Scene == "Airport" && PhotonNetwork.InRoom && Character.localCharacter != null
            && !LoadingScreenHandler.loading, 180f, "airport");
        yield return new WaitForSecondsRealtime(2f);

        // 3. go to the target island (we are master: BeginIslandLoadRPC everyone)
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
        // This throw is caught by Run and recorded as FAILED before the log is written.
        if (kiosk == null) throw new InvalidOperationException("no check-in kiosk in the airport");
        // ForeignPool is installed before the island load is sent, so it is in place while the
        // island loads.
        if (mode == "itemspool") ForeignPool.Install(this);
        // In tfa mode TfaRun.Start takes the place of the direct RPC. Every other mode, itemspool
        // included, sends BeginIslandLoadRPC with the configured level name.
        if (mode == "tfa") TfaRun.Start(this, kiosk);
        else kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All,
            "Level_" + Plugin.AutoTestLevel.Value, 0, RunSettings.GetSerializedRunSettings());
        // tfa gets 600 s to reach the island and all other modes get 240 s.
        yield return WaitFor(() =>
            GameHandler.IsInGameplayScene && MapHandler.ExistsAndInitialized && Character.localCharacter != null
            && !LoadingScreenHandler.loading, mode == "tfa" ? 600f : 240f, "island");
        yield return new WaitForSecondsRealtime(4f);

        Note($"island {Scene}, sanctuary active: {SakuraSanctuary.Game.SanctuaryRuntime.Active}");
        // Variant modes set a static flag on the test class before calling its Run. These flags
        // are never reset here, so they stay set for the rest of the process.
        switch (mode)
        {
            case "survey": yield return SurveyRun(); break;
            case "lab": yield return MaterialLab.Run(this); break;
            case "water": yield return WaterSurvey.Run(this); break;
            case "move": yield return MovementLab.Run(this); break;
            case "tour": yield return TourRun.Run(this); break;
            case "look": TourRun.LookOnly = true; yield return TourRun.Run(this); break;
            case "items": TourRun.ItemsOnly = true; yield return TourRun.Run(this); break;
            case "itemspool": TourRun.ItemsOnly = true; yield return TourRun.Run(this); break;
            case "vanilla": yield return VanillaTour.Run(this); break;
            case "skydump": yield return SkyDump.Run(this); break;
            case "holes": yield return SummitHoles.Run(this); break;
            case "slip": yield return SlipTest.Run(this); break;
            case "night": yield return NightTest.Run(this); break;
            case "kusari": yield return KusariTest.Run(this); break;
            case "icon": yield return IconShots.Run(this); break;
            case "gpu": yield return PerfRun.GpuCheck(this); break;
            case "cull": yield return CullTest.Run(this); break;
            case "fixes": yield return FixTest.Run(this); break;
            case "logs": yield return LogTest.Run(this); break;
            case "lootcook": yield return LootCookTest.Run(this); break;
            case "waterlook": yield return WaterLook.Run(this); break;
            case "terraincheck": yield return TerrainCheck.Run(this); break;
            case "branch": yield return BranchTest.Run(this); break;
            case "clearance": yield return ClearanceTest.Run(this); break;
            case "lookup": yield return LookUpProbe.Run(this); break;
            case "sweep": yield return SweepTest.Run(this); break;
            case "plush": yield return PlushTest.Run(this); break;
            case "backpack": yield return BackpackCheck.Run(this); break;
            case "ghosts": yield return NightGhostTest.Run(this); break;
            case "items031": yield return Items031Test.Run(this); break;
            case "cats": yield return CatTest.Run(this); break;
            case "statue": yield return StatueCheck.Run(this); break;
            case "tfa": yield return TfaRun.Run(this); break;
            case "flanks": yield return FlankShots.Run(this); break;
            case "grotto": yield return GrottoTest.Run(this); break;
            case "fix060": yield return Fix060Test.Run(this); break;
            case "fix060grotto": Fix060Test.GrottoOnly = true; yield return Fix060Test.Run(this); break;
            case "fix060look": Fix060Test.LookOnly = true; yield return Fix060Test.Run(this); break;
            case "toplook": yield return TopLook.Run(this); break;
            case "under": yield return UnderCheck.Run(this); break;
            case "sweepcheck": SweepTest.ChecksOnly = true; yield return SweepTest.Run(this); break;
            case "edges": SweepTest.EdgesOnly = true; yield return SweepTest.Run(this); break;
            case "sway": CullTest.OnlyClip = true; yield return CullTest.Run(this); break;
            case "shaders": yield return ShaderDump.Run(this); break;
            case "itemdump": yield return ItemDump.Run(this); break;
            case "perf": yield return PerfRun.Run(this); break;
            // Body only resumes after TourRun.Play has finished, so _keepRunning is set after the
            // play routine ends and before Finish runs.
            case "play": yield return TourRun.Play(this); _keepRunning = true; break;
            case "sounddump": yield return SoundDump.Run(this); break;
            case "playgrotto": yield return GrottoTest.Play(this); _keepRunning = true; break;
            // An unknown mode is only noted; Finish still runs and may quit.
            default: Note("unknown mode " + mode); break;
        }
    }

    // --------------------------------------------------------- survey mode
    private IEnumerator SurveyRun()
    {
        // runtime may be null. The note uses ?. for it, and the height maps and camera shots below
        // are skipped when it is null.
        var runtime = SakuraSanctuary.Game.SanctuaryRuntime.LastFrame;
        int slot = SakuraSanctuary.Game.SanctuaryRuntime.SlotIndex;
        Note($"survey of segment {slot} (biome {slot + 1}), " +
             $"frame length {runtime?.Length:F1} height {runtime?.Height:F1}");

        var handler = MapHandler.Instance;
        // Temporarily enable the campfires around the slot while measuring.
        var sanctuaries = new[] { handler.segments[slot - 1].segmentCampfire, handler.segments[slot].segmentCampfire };
        // Segments slot - 1 and slot are read, so slot must be at least 1 and below the segment
        // count; otherwise the indexing throws and Run records FAILED.
        var prev = new bool[sanctuaries.Length];
        for (int i = 0; i < sanctuaries.Length; i++) { prev[i] = sanctuaries[i].activeSelf; sanctuaries[i].SetActive(true); }
        // Measure runs in the same frame as the enable and restore steps, with no yield in
        // between, so the forced campfire state lasts only for the measurement.
        var env = SakuraSanctuary.Game.SlotSurvey.Measure(SceneManager.GetActiveScene(), runtime, handler);
        for (int i = 0; i < sanctuaries.Length; i++) sanctuaries[i].SetActive(prev[i]);
        // The external rock samples go to a CSV whose name carries the slot number, for example
        // "slot2".
        Survey.ExternalCsv("slot" + slot, env.External);
        Note($"external rock samples: {env.ExternalSamples}");

        Survey.WriteAll("beach");
        if (runtime != null) Survey.HeightMap("beach", runtime, -300, 300, -150, runtime.Length + 250, 4f);
        Shots.Take("survey_beach_player", Camera.main.transform.position,
            Camera.main.transform.position + Camera.main.transform.forward * 10f);

        // Hop to the slot's segment; for slot 2 pass through segment 1 first.
        if (slot == 2)
        {
            // Slot 2 is reached by first jumping to Tropics and waiting 6 s, then jumping on to
            // the slot.
            MapHandler.JumpToSegment(Segment.Tropics);
            yield return WaitFor(() => MapHandler.CurrentSegmentNumber == Segment.Tropics, 30, "segment 1 active");
            yield return new WaitForSecondsRealtime(6f);
        }
        // The slot index is converted through byte into the Segment enum, so slot 2 selects
        // segment value 2.
        MapHandler.JumpToSegment((Segment)(byte)slot);
        yield return WaitFor(() => MapHandler.CurrentSegmentNumber == (Segment)(byte)slot, 30, "slot active");
        yield return new WaitForSecondsRealtime(8f);

        Survey.WriteAll("slot2");
        var rt = runtime;
        if (rt != null)
        {
            Survey.HeightMap("slot2", rt, -300, 300, -150, rt.Length + 250, 3f);
            // The camera positions are frame-local points turned into world space by ToWorld. For
            // example, with L = 600 and H = 200, survey_slot2_from_start sits at (0, 25, -15) and
            // looks at (0, 80, 360).
            float L = rt.Length, H = rt.Height;
            Shots.Take("survey_slot2_from_start",
                rt.ToWorld(new Vector3(0, 25, -15)), rt.ToWorld(new Vector3(0, H * 0.4f, L * 0.6f)));
            Shots.Take("survey_slot2_side_left",
                rt.ToWorld(new Vector3(-380, H * 0.6f, L * 0.5f)), rt.ToWorld(new Vector3(0, H * 0.4f, L * 0.5f)));
            Shots.Take("survey_slot2_side_right",
                rt.ToWorld(new Vector3(380, H * 0.6f, L * 0.5f)), rt.ToWorld(new Vector3(0, H * 0.4f, L * 0.5f)));
            // The camera is placed 1 unit short of its target along z, so the view direction is
            // close to straight down but not exactly vertical.
            Shots.Take("survey_slot2_top",
                rt.ToWorld(new Vector3(0, H + 420, L * 0.5f - 1)), rt.ToWorld(new Vector3(0, 0, L * 0.5f)));
            Shots.Take("survey_slot2_from_end",
                rt.ToWorld(new Vector3(0, H + 25, L + 15)), rt.ToWorld(new Vector3(0, 0, L * 0.3f)));
            Shots.Take("survey_slot2_front_low",
                rt.ToWorld(new Vector3(0, -40, -280)), rt.ToWorld(new Vector3(0, H * 0.4f, L * 0.4f)));
            // This offset is added in world axes rather than frame-local ones, so the view of the
            // end fire does not turn with the frame.
            Shots.Take("survey_end_fire",
                rt.End + new Vector3(8, 6, -12), rt.End);
        }

        // Next segment.
        MapHandler.JumpToSegment((Segment)(byte)(slot + 1));
            // Up to 30 s for the jump to the segment after the slot.
            yield return WaitFor(() => MapHandler.CurrentSegmentNumber == (Segment)(byte)(slot + 1), 30, "next segment active");
        yield return new WaitForSecondsRealtime(8f);

        Survey.WriteAll("alpine");
        if (rt != null)
        {
            // This alpine height map covers from 150 before the frame's end to 400 past it, so it
            // overlaps the end of the slot.
            Survey.HeightMap("alpine", rt, -300, 300, rt.Length - 150, rt.Length + 400, 4f);
            // The camera sits 12 units above the frame end and 20 back along Forward. It looks at
            // a point 120 ahead and 40 up.
            Shots.Take("survey_alpine_from_slot2_end",
                rt.End + new Vector3(0, 12, 0) - rt.Forward * 20,
                rt.End + rt.Forward * 120 + Vector3.up * 40);
        }
    }

    private void Finish()
    {
        try
        {
            // The folder is created first, since WriteAllText does not create folders. Any failure
            // only produces a warning, so the quit step below still runs.
            System.IO.Directory.CreateDirectory(Shots.Folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Shots.Folder, "autotest.txt"), _log.ToString());
        }
        catch (Exception e) { Plugin.Log.LogWarning("autotest log failed: " + e.Message); }
        // The application quits only when AutoTestQuit is on and no play mode asked to keep
        // running.
        if (!_keepRunning && Plugin.AutoTestQuit.Value)
        {
            // This note is added after the file has been written, so "quitting" reaches the plugin
            // log but not autotest.txt.
            Note("quitting");
            Application.Quit();
        }
    }
}
