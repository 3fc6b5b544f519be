/*
 * Starts and checks a run of another plugin that this code reaches only through reflection by type
 * name. Start writes static setup values on that plugin's types, asks it to swap the Tropics
 * segment for "sakura" and loads the island with the serialized run settings. Run waits up to 120
 * s for the Sakura stage to become active, then logs its layout and network views. It then jumps
 * to Tropics, warps the local player onto the route, takes four screenshots and reports what
 * ground lies under the start point.
 */
using System.Collections;
using UnityEngine;
using SakuraSanctuary.Game;

namespace SakuraSanctuary.Dev;

public static class TfaRun
{
    /// <summary>
    /// Looks for a static property first and falls back to a static field, writing to it with a
    /// null target. A missing type or member throws InvalidOperationException instead of being
    /// skipped.
    /// </summary>
    static void Set(string type, string member, object value)
    {
        var t = HarmonyLib.AccessTools.TypeByName("TrueFinalAscent." + type)
            ?? throw new System.InvalidOperationException("TFA type " + type + " missing");
        var p = HarmonyLib.AccessTools.Property(t, member);
        if (p != null)
        {
            p.SetValue(null, value);
            return;
        }
        var f = HarmonyLib.AccessTools.Field(t, member)
            ?? throw new System.InvalidOperationException("TFA member " + type + "." + member + " missing");
        f.SetValue(null, value);
    }

    public static void Start(AutoDriver d, AirportCheckInKiosk kiosk)
    {
        // The lookup also acts as an install check: it throws before any setup value is written.
        var t = HarmonyLib.AccessTools.TypeByName("TrueFinalAscent.FinalAscentSetup")
            ?? throw new System.InvalidOperationException("TFA not installed");
        Set("FinalAscentSetupWindow", "Confirmed", true);
        Set("FinalAscentSetupWindow", "DailyRun", false);
        Set("FinalAscentSetup", "ChainOn", false);
        Set("FinalAscentSetup", "RandomVariants", true);
        Set("FinalAscentSetup", "ChosenSeed", 4242);
        Set("FinalAscentDifficulty", "Chosen", 0);
        // The swap is read back with SerializeSwaps so the note shows the plugin's own view of it.
        HarmonyLib.AccessTools.Method(t, "SetSwap").Invoke(null, new object[] { "Tropics", "sakura" });
        string swapString = (string)HarmonyLib.AccessTools.Method(t, "SerializeSwaps").Invoke(null, null);
        d.Note($"TFA: FINAL ASCENT with swaps '{swapString}', seed 4242");
        // The settings are serialized only after all the setup values above have been written.
        kiosk.LoadIslandMaster(1337, RunSettings.GetSerializedRunSettings());
    }

    public static IEnumerator Run(AutoDriver d)
    {
        // The final-ascent flag is read only when the plugin is linked, because && short-circuits.
        d.Note($"TFA run: linked {Plugin.TfaLinked}, final ascent {Plugin.TfaLinked && TfaBridge.IsFinalAscentRun}");
        yield return d.WaitFor(() => SanctuaryRuntime.Active, 120, "Sakura stage built by TFA");
        var s = SanctuaryRuntime.Current;
        d.Note($"stage: tfa {s.Tfa}, frame length {s.Frame.Length:F1} height {s.Frame.Height:F1} side {s.Frame.EndLocal.x:F1}, " +
               $"route valid {s.Layout.RouteValid}, rests {s.Layout.Nodes.Count}, max climb {s.Layout.RouteMaxClimb:F1}");
        Vector3 endLayoutWorld = s.Frame.ToWorld(s.Layout.EndPoint);
        // The distance between the layout end point and the campfire shows whether the two agree.
        d.Note($"end campfire {s.EndFire.transform.position}, layout end point {endLayoutWorld} " +
               $"(off {(endLayoutWorld - s.EndFire.transform.position).magnitude:F1} m); root active {s.Root.activeInHierarchy}, parent '{s.Root.transform.parent?.name}'");

        var photonViews = s.Root.GetComponentsInChildren<Photon.Pun.PhotonView>(true);
        int numViews = 0;
        int numNoNumber = 0;
        foreach (var pv in photonViews)
        {
            numViews++;
            // Photon uses ViewID 0 for a view that has no number assigned yet.
            if (pv.ViewID == 0)
            {
                numNoNumber++;
            }
        }
        d.Note($"photon views under our root: {numViews}, still without number {numNoNumber}");

        d.Note($"before the jump: segment {MapHandler.CurrentSegmentNumber}, PlayersHere {SanctuaryRuntime.TfaHere}");
        MapHandler.JumpToSegment(Segment.Tropics);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == Segment.Tropics, 30, "segment Tropics");
        var local = Character.localCharacter;
        // Uses the fifth rest node when there are more than four nodes, or otherwise a point 30 m
        // forward of the start in layout space. The point is raised 1.5 m before conversion to
        // world space.
        Vector3 beyond = s.Layout.Nodes.Count > 4 ? s.Layout.Nodes[4].Pos : s.Layout.StartPoint + new Vector3(0f, 0f, 30f);
        Vector3 start = s.Frame.ToWorld(beyond + new Vector3(0f, 1.5f, 0f));
        // RpcTarget.All sends the warp to every client, including this one.
        local.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, start, false);
        float t0 = Time.time;
        // Polls every frame for up to 25 s of scaled game time, unlike the realtime waits used
        // elsewhere.
        while (!SanctuaryRuntime.TfaHere && Time.time - t0 < 25f)
        {
            yield return null;
        }
        d.Note($"PlayersHere after the warp: {SanctuaryRuntime.TfaHere} ({Time.time - t0:F1}s), own weather {SanctuaryRuntime.OwnWeather}, InSlot {SanctuaryRuntime.InSlot}, " +
               $"root active {s.Root.activeInHierarchy}, temple active {SanctuaryBuilder.TempleRoot != null && SanctuaryBuilder.TempleRoot.activeInHierarchy}");
        yield return new WaitForSecondsRealtime(4f);
        var frame = s.Frame;
        float length = frame.Length;
        float height = frame.Height;
        // Camera and target points are given in layout space, so they follow the stage's frame.
        Shots.Take("tfa_from_start", frame.ToWorld(new Vector3(0f, 25f, -15f)),
            frame.ToWorld(new Vector3(0f, height * 0.4f, length * 0.6f)), 1600, 900, 60f, true);
        Shots.Take("tfa_side", frame.ToWorld(new Vector3(-380f, height * 0.6f, length * 0.5f)),
            frame.ToWorld(new Vector3(0f, height * 0.4f, length * 0.5f)), 1600, 900, 60f, true);
        // DirToWorld turns the offset as a direction only, which is then added to the campfire's
        // world position.
        Shots.Take("tfa_end", s.EndFire.transform.position + frame.DirToWorld(new Vector3(8f, 6f, -14f)),
            s.EndFire.transform.position, 1600, 900, 60f, true);
        Shots.Take("tfa_above_end", frame.ToWorld(new Vector3(0f, height + 60f, length + 60f)),
            frame.ToWorld(new Vector3(0f, height * 0.5f, length * 0.4f)), 1600, 900, 60f, true);
        yield return new WaitForSecondsRealtime(3f);
        // Casts 30 m down from 1 m above the warp point. IsChildOf then tells whether the ground
        // belongs to the stage's root.
        bool ground = Physics.Raycast(start + Vector3.up, Vector3.down, out RaycastHit gh,
            30f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        d.Note($"ground under the start point: {(ground ? gh.collider.name + " (ours " + gh.collider.transform.IsChildOf(s.Root.transform) + ")" : "none")}, " +
               $"scout at {Character.localCharacter.Center}");
    }
}
