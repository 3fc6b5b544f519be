using System.Collections;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// The low crown breaking off in a storm: four branches dropped near the scout, then one
/// straight onto her, and what it costs. Her health is set full before each drop.
/// </summary>
public static class BranchTest
{
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current; if (s == null) yield break;
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(6f);

        var me = Character.localCharacter;

        // A tree crown a quarter of the way along the route. The terrain is taken from under it.
        var (treeCentre, treeRadius) = StormBranches.DevCrown(s.Frame.ToWorld(s.Layout.RoutePath[s.Layout.RoutePath.Count / 4]));
        var spot = treeCentre;
        int gMask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Ray from 2 m above the crown centre, 30 m down, terrain layer only. On a hit the scout
        // stands 1 m above the ground; on a miss she goes to the crown centre itself.
        if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out var gh, 30f, gMask)) spot = gh.point + Vector3.up * 1f;
        DevTools.WarpLocal(spot);
        yield return new WaitForSecondsRealtime(2f);
        // The storm is unsuspended and triggered for 60 s. The last step suspends it again,
        // whatever it was before.
        PetalStorm.Suspended = false;
        PetalStorm.Trigger(60f);
        yield return new WaitForSecondsRealtime(7f);

        int beside = 0;
        for (int i = 0; i < 4; i++)
        {
            DevTools.Heal();
            // beside counts only drops for which DevDrop returned true.
            if (StormBranches.DevDrop(me)) beside++;
            yield return new WaitForSecondsRealtime(0.3f);
            // Both shots are taken only on the first drop: 0.3 s after it, then 2.5 s later.
            if (i == 0) Shots.Take("branch_falling", me.Center + new Vector3(5f, 2f, 5f), me.Center + Vector3.up * 2f, 1600, 900, 60f, true);
            yield return new WaitForSecondsRealtime(2.5f);
            if (i == 0) Shots.Take("branch_lying", me.Center + new Vector3(3.5f, 2.5f, 3.5f), me.Center + Vector3.down * 0.5f, 1600, 900, 60f, true);
        }
        d.Note($"branch: crown radius {treeRadius:F1}, {beside}/4 dropped beside the scout, {StormBranches.Dropped} fell, hits {StormBranches.Hits}");

        // One placed straight on her, so the hit, the pain and the getting back are watched too.
        int hits0 = StormBranches.Hits;
        float inj0 = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        StormBranches.DevDropOn(me);
        yield return new WaitForSecondsRealtime(3f);
        d.Note($"branch on the scout: hit {StormBranches.Hits - hits0}, injury {inj0:F2} -> {me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury):F2}, knocked down {me.data.fallSeconds:F1} s left / passed out {me.data.passedOut}");
        yield return Shots.Screen("branch_player", me.Center + Vector3.up * 0.4f, me.Center + new Vector3(2f, -1f, 2f));

        PetalStorm.Suspended = true;
    }
}
