/*
 * Drives the local character along the generated route across the passage, one frame at a time,
 * and reports how far it got through notes and snapshots. Run takes the route cells from z 30 up
 * to just before the passage end, turns them into world points and notes the steep risers among
 * them. It then warps the character to the first point and loops, feeding move, look, jump and
 * primary inputs through InputOverride. Each pass advances a progress index, takes waypoint
 * snapshots and checks for death or a stall, then chooses between hopping a low step, climbing a
 * wall, sidestepping a blockage or walking ahead. InputOverride stays active for the whole loop
 * and is released in a finally block before the summary is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SakuraSanctuary.Game;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Dev
{
    /// <summary>
    /// Walks the local character along the generated route across the passage and reports how it went.
    /// </summary>
    public static class PathWalk
    {
        /// <summary>
        /// One decimal with the invariant culture, so 2.46 always prints as "2.5" whatever the
        /// machine's locale.
        /// </summary>
        private static string F(float v) => v.ToString("F1", CultureInfo.InvariantCulture);
        /// <summary>
        /// Vector3 is a struct, so only this copy loses its height; the result measures horizontal
        /// run alone.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        /// <summary>
        /// Names the collider by its parents rather than itself: no parent gives its own name, one
        /// parent gives the parent's name, and deeper objects give "grandparent/parent".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name
            : t.parent.parent == null ? t.parent.name
            : t.parent.parent.name + "/" + t.parent.name;

        /// <summary>
        /// Yields single frames and realtime waits, so it has to be stepped once per frame; every
        /// outcome is reported through d.Note rather than returned.
        /// </summary>
        public static IEnumerator Run(AutoDriver d, SanctuaryState s)
        {
            MountainLayout L = s.Layout;
            // A NaN PassageZ0 means no passage was generated; routes of fewer than 10 cells are
            // also skipped.
            if (float.IsNaN(L.PassageZ0) || L.RoutePath.Count < 10) { d.Note("passage walk: no passage on this seed"); yield break; }
            int first = -1, last = -1;
            for (int i = 0; i < L.RoutePath.Count; i++)
            {
                Vector3 p = L.RoutePath[i];
                // first is the first cell at z 30 or beyond; last is the latest cell at least 2 m
                // short of PassageZ1. With PassageZ1 = 80, a cell at z 79 cannot become last, and
                // the scan stops at the first cell past z 82.
                if (first < 0 && p.z >= 30f) first = i;
                if (p.z <= L.PassageZ1 - 2f) last = i;
                if (first >= 0 && p.z > L.PassageZ1 + 2f) break;
            }
            // At least two usable cells are needed, with last after first.
            if (first < 0 || last <= first) { d.Note("passage walk: route does not cross the passage"); yield break; }
            List<Vector3> W = new List<Vector3>(); for (int i = first; i <= last; i++) W.Add(s.Frame.ToWorld(L.RoutePath[i])); int goal = W.Count - 1;
            // Vertical steps between consecutive cells steep enough to count as a climb.
            {
                StringBuilder sbRise = new StringBuilder();
                for (int i = 1; i < W.Count; i++)
                {
                    float rise = W[i].y - W[i - 1].y;
                    float run = Flat(W[i] - W[i - 1]).magnitude;
                    // A riser must climb more than 0.6 m and more than 0.75 of its run: rise 1.0
                    // over run 1.2 counts (1.0 > 0.9), but over run 1.5 it does not (1.0 < 1.125).
                    if (rise > 0.6f && rise > 0.75f * run) sbRise.Append($" {F(rise)}@{s.Frame.ToLocal(W[i - 1])}");
                }
                d.Note($"passage walk: {W.Count} route cells from {L.RoutePath[first]} to {L.RoutePath[last]}; risers:{sbRise}");
            }
            Character c = Character.localCharacter;
            // Lifted 1.3 m above the first cell, then three real seconds pass before healing and
            // the start snapshot.
            DevTools.WarpLocal(W[0] + Vector3.up * 1.3f);
            yield return new WaitForSecondsRealtime(3f);
            DevTools.Heal();
            Shots.Take("40_walk_start_player", Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900, 60, traits: true);

            // Route cells nearest each waypoint the route passes, for the place snapshots.
            List<int> placeIdx = new List<int>();
            foreach (Vector3 wpLocal in L.Waypoints)
            {
                int bestI = -1; float best = float.MaxValue; Vector3 wp = s.Frame.ToWorld(wpLocal);
                // Distance is horizontal gap plus absolute height gap; a waypoint whose best score
                // is 6 or more is left out. Snapshots are consumed in waypoint order, so an index
                // lower than the one before it fires on the very next pass.
                for (int i = 0; i < W.Count; i++) { float dd = Flat(W[i] - wp).magnitude + Mathf.Abs(W[i].y - wp.y); if (dd < best) { best = dd; bestI = i; } }
                if (bestI >= 0 && best < 6f) placeIdx.Add(bestI);
            }
            int placeShots = 0;

            int cur = 0, climbs = 0, climbsOk = 0, retries = 0, falls = 0, shotsTaken = 0, hops = 0;
            float lastHop = 0f, lastSidestep = 0f; int sidesteps = 0;
            float start = Time.realtimeSinceStartup, minStamina = 1f;
            // Progress means cur increasing; lastProgressT marks when that last happened and
            // drives both the stall and sidestep checks.
            float lastProgressT = start, bestY = c.Center.y; int lastProgressK = 0;
            // Default outcome, replaced by each break that ends the walk early.
            string result = "reached the pool beach";
            StringBuilder log = new StringBuilder();
            try
            {
                InputOverride.Active = true;
                while (cur < goal)
                {
                    float now = Time.realtimeSinceStartup;
                    // Hard cap of 480 real seconds for the whole walk.
                    if (now - start > 480f) { result = "time limit (8 min)"; break; }
                    // Feet sit 1.05 m below Center; the same offset is used for every height
                    // comparison below.
                    Vector3 feet = c.Center - Vector3.up * 1.05f;
                    minStamina = Mathf.Min(minStamina, c.GetTotalStamina());
                    // Scans up to 14 cells ahead and keeps the furthest one within 1.7 m
                    // horizontally and 1.4 m vertically of the feet. The scan starts at cur, so
                    // progress never goes back: with cur 10 and cells 12 and 13 both near, cur
                    // becomes 13.
                    for (int i = cur; i <= Mathf.Min(cur + 14, goal); i++)
                        if (Flat(W[i] - feet).magnitude < 1.7f && Mathf.Abs(W[i].y - feet.y) < 1.4f) cur = i;
                    if (cur > lastProgressK) { lastProgressK = cur; lastProgressT = now; }
                    // Shots the route passes anyway, so nobody has to parse camera maths.
                    if (placeShots < placeIdx.Count && cur >= placeIdx[placeShots])
                    {
                        // Faces four cells ahead, or world forward if that is under 0.1 m; the
                        // scout view sits 6.5 m behind and 2.6 m above, looking 3 m ahead.
                        Vector3 ahead = Flat(W[Mathf.Min(cur + 4, goal)] - W[cur]);
                        if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
                        ahead.Normalize();
                        Vector3 eye = c.Center - ahead * 6.5f + Vector3.up * 2.6f;
                        Shots.Take($"41_place_{placeShots}_scout", eye, c.Center + ahead * 3f, 1600, 900, 60, traits: true);
                        Shots.Take($"41_place_{placeShots}_player", Camera.main.transform.position, Camera.main.transform.position + ahead * 10f, 1600, 900, 60, traits: true);
                        placeShots++;
                    }
                    if (c.data.dead || c.data.fullyPassedOut) { result = $"scout {(c.data.dead ? "died" : "passed out")} at {feet}"; break; }
                    // Eighteen seconds without cur rising counts as stuck.
                    if (now - lastProgressT > 18f)
                    {
                        // Stuck: report what is in front of the character at three heights.
                        Vector3 fwdD = Flat(W[Mathf.Min(cur + 2, goal)] - feet).normalized;
                        StringBuilder ahead = new StringBuilder();
                        // Casts 2 m toward the cell two ahead at three heights above the feet;
                        // only rays that hit terrain are reported.
                        foreach (float lift in new[] { 0.4f, 1.0f, 1.6f })
                        {
                            if (Physics.Raycast(feet + Vector3.up * lift, fwdD, out RaycastHit hh, 2f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                                ahead.Append($" {lift:F1}m:{hh.collider.name}({PathOf(hh.collider.transform)}) at {F(hh.distance)} m n.y {F(hh.normal.y)}");
                        }
                        result = $"stuck at {s.Frame.ToLocal(feet)} (path {cur}/{goal}, next {s.Frame.ToLocal(W[Mathf.Min(cur + 1, goal)])}); ahead:{ahead}";
                        Shots.Take("49_walk_stuck", Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900, 60, traits: true);
                        break;
                    }
                    // A steep step within the next few cells => a wall to climb: rise > 0.6 m
                    // AND rise > 0.75 of the horizontal run.
                    int wall = -1;
                    // Finds the first steep step among the next four cells, by the same rule as
                    // the risers above.
                    for (int i = cur + 1; i <= Mathf.Min(cur + 4, goal); i++)
                    {
                        float rise = W[i].y - W[i - 1].y, run = Flat(W[i] - W[i - 1]).magnitude;
                        if (rise > 0.6f && rise > 0.75f * run) { wall = i; break; }
                    }
                    // A wall whose cell is at most 1.3 m above the feet is walked over, with a
                    // jump once within 1.4 m, only while grounded and at most once every 0.9 s.
                    if (wall >= 0 && W[wall].y - feet.y <= 1.3f)
                    {
                        // Low step: just walk over it, jumping when close to it.
                        Vector3 step = Flat(W[wall] - feet);
                        if (step.sqrMagnitude > 0.01f) c.data.lookValues = HelperFunctions.DirectionToLook(step.normalized);
                        InputOverride.Move = Vector2.up; InputOverride.Sprint = false; InputOverride.UsePrimary = false;
                        if (step.magnitude < 1.4f && c.data.isGrounded && Time.realtimeSinceStartup - lastHop > 0.9f)
                        { InputOverride.Jump = true; lastHop = Time.realtimeSinceStartup; hops++; }
                        // Yields one frame and restarts the loop, so progress, stall and wall
                        // checks run again every frame.
                        yield return null;
                        continue;
                    }
                    if (wall >= 0)
                    {
                        // Head straight for the wall face first.
                        Vector3 toWall = Flat(W[wall] - feet);
                        // Walks until within 1.25 m of the wall cell; while airborne it falls
                        // through to the climb attempt instead.
                        if (toWall.magnitude > 1.25f && c.data.isGrounded)
                        {
                            c.data.lookValues = HelperFunctions.DirectionToLook(toWall.normalized);
                            InputOverride.Move = Vector2.up; InputOverride.Sprint = false; InputOverride.UsePrimary = false;
                            yield return null;
                            continue;
                        }
                        // Wait for stamina to recover before each attempt (up to 12 s).
                        float waitT = Time.realtimeSinceStartup;
                        // Stands still until stamina reaches 95% of max, giving up on the wait
                        // after 12 s.
                        InputOverride.Move = Vector2.zero;
                        while (c.GetTotalStamina() < 0.95f * c.GetMaxStamina() && Time.realtimeSinceStartup - waitT < 12f) yield return null;
                        climbs++;
                        // Top of the steep run.
                        float topY = W[wall].y;
                        // Extends topY through consecutive steep steps, up to four cells past the
                        // wall, stopping at the first gentle one.
                        for (int i = wall + 1; i <= Mathf.Min(wall + 4, goal); i++)
                        {
                            float rise = W[i].y - W[i - 1].y, run = Flat(W[i] - W[i - 1]).magnitude;
                            if (rise > 0.6f && rise > 0.75f * run) topY = W[i].y; else break;
                        }
                        // Falls back to the route direction when the character already stands on
                        // the wall cell.
                        Vector3 dir = toWall.sqrMagnitude > 0.01f ? toWall.normalized : Flat(W[Mathf.Min(wall + 1, goal)] - W[cur]).normalized;
                        if (Physics.Raycast(feet + Vector3.up * 1f, dir, out RaycastHit hit, 2.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                        {
                            Vector3 n = Flat(-hit.normal);
                            // Uses the inward face normal when it is not close to flat and within
                            // about 73 degrees of dir, so the character faces the surface
                            // squarely.
                            if (n.sqrMagnitude > 0.2f && Vector3.Dot(n.normalized, dir) > 0.3f) dir = n.normalized;
                        }
                        if (shotsTaken < 4)
                        {
                            Shots.Take($"42_climb_{shotsTaken++}_player", Camera.main.transform.position, Camera.main.transform.position + dir * 6f + Vector3.up * 3f, 1600, 900, 60, traits: true);
                        }
                        // Pitch is (height above feet minus 1.8) / 6, clamped: a 3 m top gives
                        // 0.2, 6 m gives 0.7 clamped to 0.45, and 0 m gives -0.3.
                        float climbPitch = Mathf.Clamp((topY - feet.y - 1.8f) / 6f, -0.35f, 0.45f);
                        c.data.lookValues = HelperFunctions.DirectionToLook((dir + Vector3.up * climbPitch).normalized);
                        InputOverride.Move = Vector2.up; InputOverride.UsePrimary = true;
                        // Jump on every other retry.
                        if (retries > 0 && retries % 2 == 1) InputOverride.Jump = true;
                        float t0 = Time.realtimeSinceStartup, y0 = feet.y; bool started = false;
                        while (Time.realtimeSinceStartup - t0 < 16f)
                        {
                            if (c.data.isClimbing) started = true;
                            minStamina = Mathf.Min(minStamina, c.GetTotalStamina());
                            float y = c.Center.y - 1.05f;
                            // The attempt ends when grip is lost after starting, when no grip
                            // comes within 1.2 s, or after 16 s; near the top the look drops to a
                            // slight 0.1 pitch.
                            if ((started && !c.data.isClimbing) || (!started && Time.realtimeSinceStartup - t0 > 1.2f)) break;
                            if (started && y > topY - 0.2f) c.data.lookValues = HelperFunctions.DirectionToLook((dir + Vector3.up * 0.1f).normalized);
                            yield return null;
                        }
                        // Primary is released and the character faces dir for 0.8 s so the final
                        // height reads after settling.
                        InputOverride.UsePrimary = false;
                        float t1 = Time.realtimeSinceStartup;
                        c.data.lookValues = HelperFunctions.DirectionToLook(dir);
                        while (Time.realtimeSinceStartup - t1 < 0.8f) yield return null;
                        float endY = c.Center.y - 1.05f;
                        // Success is judged against the wall cell's height, not topY; a drop of
                        // more than 1 m below the start counts as a fall.
                        bool topped = endY > W[wall].y - 0.6f;
                        if (topped) climbsOk++; else if (endY < y0 - 1f) falls++;
                        if (!topped) retries++;
                        log.Append($" [climb {climbs}: {(started ? "grip" : "no grip")}, {F(y0)}->{F(endY)} (top {F(topY)}) {(topped ? "ok" : "FAILED")}, {F(Time.realtimeSinceStartup - t0)} s, stamina {F(c.GetTotalStamina())}]");
                        // Retries are never reset by a success, so the seventh failed climb over
                        // the whole walk ends it.
                        if (retries > 6) { result = $"climb failed repeatedly near {s.Frame.ToLocal(W[wall])}"; Shots.Take("49_walk_climb_failed", Camera.main.transform.position, Camera.main.transform.position + dir * 6f + Vector3.up * 2f, 1600, 900, 60, traits: true); break; }
                        // Each attempt counts as progress, so the 18 s stall check restarts from
                        // here.
                        lastProgressT = Time.realtimeSinceStartup;
                        continue;
                    }
                    // No wall in sight, but no progress either after a while: sidestep
                    // whatever blocks the way in front.
                    if (c.data.isGrounded && now - lastProgressT > 2.5f && now - lastSidestep > 3f
                        && Physics.Raycast(feet + Vector3.up * 1f, Flat(W[Mathf.Min(cur + 1, goal)] - feet).normalized, out RaycastHit blk, 1f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    {
                        lastSidestep = now;
                        Vector3 blocking = Flat(blk.normal).normalized;
                        Vector3 goalDir = Flat(W[Mathf.Min(cur + 2, goal)] - feet).normalized;
                        c.data.lookValues = HelperFunctions.DirectionToLook(goalDir);
                        Vector3 leftAxis = Vector3.Cross(Vector3.up, goalDir);
                        // With goalDir along +z the cross product is +x, so a blocking normal
                        // leaning +x gives Move.x = 1; a small 0.2 forward push is kept, held for
                        // 0.6 s.
                        InputOverride.Move = new Vector2(Vector3.Dot(blocking, leftAxis) >= 0f ? 1f : -1f, 0.2f);
                        float t1 = Time.realtimeSinceStartup;
                        while (Time.realtimeSinceStartup - t1 < 0.6f) yield return null;
                        sidesteps++;
                        continue;
                    }
                    // Steer toward a point a few metres along the path.
                    Vector3 tgt = W[Mathf.Min((cur + 1), goal)]; float lookAhead = Flat(tgt - feet).magnitude;
                    // Pushes the steering target along the path until about 1.8 m of run has
                    // accumulated, stopping before any step that rises more than 0.6 m.
                    for (int i = cur + 2; i <= goal && lookAhead < 1.8f; i++) { lookAhead += Flat(W[i] - W[i - 1]).magnitude; if (W[i].y - W[i - 1].y > 0.6f) break; tgt = W[i]; }
                    Vector3 fwd = Flat(tgt - feet);
                    if (fwd.sqrMagnitude > 0.01f) c.data.lookValues = HelperFunctions.DirectionToLook(fwd.normalized);
                    InputOverride.Move = Vector2.up; InputOverride.Sprint = false; InputOverride.UsePrimary = false;
                    bestY = Mathf.Max(bestY, c.Center.y);
                    yield return null;
                }
            }
            finally { InputOverride.Release(); }
            // One more second passes after inputs are released before the end position is read.
            yield return new WaitForSecondsRealtime(1f);
            Vector3 end = s.Frame.ToLocal(c.Center - Vector3.up * 1.05f);
            // Keeps the report from claiming arrival when the walk ended short of the goal.
            if (cur < goal && result == "reached the pool beach") result = "stopped early";
            d.Note($"passage walk: {result}; path {cur}/{goal} cells, {F(Time.realtimeSinceStartup - start)} s, climbs {climbsOk}/{climbs} ok, {hops} hops, {sidesteps} sidesteps, falls {falls}, lowest stamina {F(minStamina)}, end {end}");
            d.Note("passage walk climbs:" + log);
            Shots.Take("43_walk_end_player", Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900, 60, traits: true);
        }
    }
}
