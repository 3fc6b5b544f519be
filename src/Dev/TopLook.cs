using System;
using System.Collections;
using System.Text;
using UnityEngine;
using SakuraSanctuary.Game;

namespace SakuraSanctuary.Dev
{
    /// <summary>
    /// Jumps to the second segment and shoots the ground around its campfire from a fixed set
    /// of viewpoints. It then lights that fire, waits for the transition into the next segment
    /// and shoots the same views again. When the mod is running, it also logs height profiles
    /// beyond the courtyard and takes views of the exit.
    /// </summary>
    public static class TopLook
    {
        public static IEnumerator Run(AutoDriver d)
        {
            var mh = Zorro.Core.Singleton<MapHandler>.Instance;
            var seg = Segment.SEGMENT_2;
            MapHandler.JumpToSegment(seg);
            // Waits up to 30 s for the jump to take effect before anything reads segment
            // positions.
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == seg, 30f,
                "segment 1");
            // Extra real-time settle after arriving. Realtime waits keep counting even if the
            // game's time scale changes.
            yield return new WaitForSecondsRealtime(8f);
            // The mode tag goes into every note and file name, so mod and vanilla runs of the same
            // view sit side by side.
            var mod = SanctuaryRuntime.Current != null;
            var mode = mod ? "mod" : "vanilla";
            var midCamp = mh.segments[0].segmentCampfire.GetComponentInChildren<Campfire>(true)
                .transform.position;    // the fire of the first segment
            var last = mh.segments[1].segmentCampfire.GetComponentInChildren<Campfire>(true)
                .transform.position;    // the fire this run lights
            // This is the horizontal unit direction from the first fire to the second, with height
            // dropped. If both fires share x and z it comes out zero, and every offset along it
            // collapses onto the fire.
            var dir = new Vector3(last.x - midCamp.x, 0, last.z - midCamp.z).normalized;
            // Up crossed with dir gives the horizontal direction 90° to the right of dir.
            var side = Vector3.Cross(Vector3.up, dir);

            // Which segment roots are active at this point.
            for (var i = 0; i < mh.segments.Length; i++)
            {
                var root = mh.segments[i].segmentParent as GameObject;
                d.Note(mode + ": segment " + i + " '"
                    + (root != null ? root.name : "-") + "' active "
                    + (root != null && root.activeInHierarchy));
            }

            // Parks the player 3 m back from the fire and 1.5 m up while the fixed views are shot.
            DevTools.WarpLocal(last + Vector3.up * 1.5f + dir * -3f);
            yield return new WaitForSecondsRealtime(2f);

            // The eye and target points are computed once from the fire's position. The same list
            // is shot again after the transition, so before and after images match frame for
            // frame.
            var views = new (string Name, Vector3 Eye, Vector3 Look)[]
            {
                ("ahead", last + Vector3.up * 2f - dir * 4f, last + dir * 60 + Vector3.up * 10),
                ("ahead_up", last + Vector3.up * 2f - dir * 4f, last + dir * 60 + Vector3.up * 60),
                ("from_next", last + dir * 180 + Vector3.up * 25, last - Vector3.up * 15),
                ("from_next_low", last + dir * 120 + side * 30 - Vector3.up * 20,
                    last - Vector3.up * 30 + dir * 20),
                ("side", last + side * 140 + Vector3.up * 30 + dir * 40, last + dir * 50 - Vector3.up * 10),
                ("behind_high", last - dir * 30 + Vector3.up * 40, last + dir * 90 - Vector3.up * 10),
            };
            foreach (var (name, eye, at) in views)
            {
                // Gives each camera move 0.8 s to settle before the capture.
                yield return new WaitForSecondsRealtime(0.8f);
                Shots.Take("top_" + mode + "_" + name, eye, at, 1200, 680, 65f, true);
            }
            d.Note(mode + ": " + views.Length + " top views");

            // Now play it: be standing at the second fire when it lights, which hands the run
            // over to the next segment. The player is set down a few metres in front of it.
            var ch = Character.localCharacter;
            var midSegment = mh.segments[1];
            var campfire = midSegment.segmentCampfire.GetComponentInChildren<Campfire>(true);
            // Stands 3.5 m in front of the fire on the first segment's side, which is the same
            // spot the screen captures use later.
            DevTools.WarpLocal(last - dir * 3.5f + Vector3.up * 1.3f);
            yield return new WaitForSecondsRealtime(3f);
            DevTools.Heal();
            // Triggers the lighting directly as if this character had finished the interaction.
            campfire.Interact_CastFinished(ch);
            yield return d.WaitFor(() => campfire.state == Campfire.FireState.Lit, 10f,
                "campfire lit");
            var litAt = Time.realtimeSinceStartup;
            // Waits at most 180 s for segment 3. On timeout it does not fail; the note below
            // records the elapsed time and the segment actually reached.
            while (MapHandler.CurrentSegmentNumber != Segment.SEGMENT_3
                && Time.realtimeSinceStartup - litAt < 180f)
            {
                // Heals every frame so the player survives the transition wait.
                DevTools.Heal();
                yield return null;
            }
            // Lets the new segment finish loading before its state is logged and shot.
            yield return new WaitForSecondsRealtime(8f);
            var old = midSegment.segmentParent as GameObject;
            d.Note(mode + ": after lighting " + (Time.realtimeSinceStartup - litAt).ToString("F0")
                + " s: segment " + MapHandler.CurrentSegmentNumber + ", old segment active "
                + (old != null && old.activeInHierarchy)
                + ", scout at " + (ch.Center - last).ToString()
                + " from the fire, grounded " + ch.data.isGrounded);
            foreach (var (name, eye, at) in views)
            {
                yield return new WaitForSecondsRealtime(0.8f);
                Shots.Take("top_" + mode + "_after_" + name, eye, at, 1200, 680, 65f, true);
            }

            // The ground beyond the courtyard, from the engine's own reading: for a few offsets
            // across, the height of the first solid hit every four metres, and whether it
            // belongs to our build or to the game.
            var s = SanctuaryRuntime.Current != null ? SanctuaryRuntime.Current.Frame : null;
            if (s != null)
            {
                var exit = SanctuaryRuntime.Current.Layout.EndPoint;
                foreach (var xx in new[] { -24f, -12f, 0f, 12f, 24f })
                {
                    var profile = new StringBuilder();
                    // Steps 4 m from the exit out to 120 m, which gives 31 samples per row.
                    for (var z = exit.z; z <= exit.z + 120; z += 4f)
                    {
                        // Each ray starts 120 above the exit height and reaches 400 down, so it
                        // covers from +120 to −280 around the exit.
                        var hits = Physics.RaycastAll(s.ToWorld(new Vector3(xx, exit.y + 120, z)),
                            Vector3.down, 400, (int)HelperFunctions.terrainMapMask,
                            QueryTriggerInteraction.Ignore);
                        var bit = "-";
                        if (hits.Length > 0)
                        {
                            // RaycastAll returns hits in no set order, so they are sorted to find
                            // the nearest, topmost hit.
                            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                            var h = hits[0];
                            // Height is measured relative to the exit in local space. "s" marks a
                            // collider under the runtime root or temple root; anything else is
                            // marked "v".
                            bit = ((s.ToLocal(h.point).y - exit.y).ToString("F0"))
                                + (h.collider.transform.IsChildOf(
                                    SanctuaryRuntime.Current.Root.transform)
                                        || SanctuaryBuilder.TempleRoot != null
                                            && h.collider.transform.IsChildOf(
                                                SanctuaryBuilder.TempleRoot.transform)
                                    ? "s" : "v");
                        }
                        profile.Append(" " + (z - exit.z).ToString("F0") + ":" + bit);
                    }
                    d.Note(mode + " ahead profile x " + xx.ToString("F0") + " (height over the courtyard, "
                        + "s=ours v=game):" + profile);
                }
                var probes = new[]
                {
                    ("exit_hallback", new Vector3(0, exit.y + 6, exit.z + 46),
                        new Vector3(0, exit.y - 5, exit.z + 90)),
                    ("exit_left", new Vector3(-22, exit.y + 4, exit.z + 14),
                        new Vector3(-26, exit.y - 10, exit.z + 70)),
                    ("exit_right", new Vector3(22, exit.y + 4, exit.z + 14),
                        new Vector3(26, exit.y - 10, exit.z + 70)),
                    ("exit_high", new Vector3(0, exit.y + 40, exit.z - 20),
                        new Vector3(0, exit.y - 10, exit.z + 70)),
                };
                foreach (var (name, eye, at) in probes)
                {
                    // These captures run back to back, with no settle wait between them.
                    Shots.Take("top_" + mode + "_" + name, s.ToWorld(eye), s.ToWorld(at),
                        1200, 680, 70f, true);
                }
            }

            // Four standpoints in front of the fire, each looking away from it in its own
            // direction, captured from the screen.
            var backs = new (string Name, Vector3 Dir)[]
            {
                ("back", -dir + Vector3.down * 0.35f), ("left", -side + Vector3.down * 0.2f),
                ("right", side + Vector3.down * 0.2f), ("ahead", dir + Vector3.up * 0.1f),
            };
            foreach (var (name, away) in backs)
            {
                // Every capture uses the same standpoint; only the direction it looks changes.
                var vantage = last - dir * 3.5f + Vector3.up * 1.3f;
                yield return Shots.Screen("top_" + mode + "_after_eye_" + name,
                    vantage, vantage + away * 20f);
            }

            d.Note(mode + ": done after the transition");
        }
    }
}
