/*
 * Takes day and night shots of fixed sanctuary views. After switching to the slot segment, it
 * builds a list of camera eye and target points from the layout, converted to world space through
 * state.Frame. For 11:00 and then 22:30 it sets the clock, waits 10 s and notes the light blend.
 * It then warps the player near each view for a Shots.Take image, and finishes with Shots.Screen
 * for the way and ancient views.
 */
using System.Collections;
using System.Collections.Generic;
using SakuraSanctuary.Game;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary.Dev;

public static class NightTest
{
    // Day and night shots of the sanctuary: the stone lantern, the ancient
    // sakura, the way, the courtyard and an overview, at 11:00 and 22:30.
    public static IEnumerator Run(AutoDriver d)
    {
        var state = SanctuaryRuntime.Current;
        if (state == null) { d.Note("night: no sanctuary"); yield break; }

        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, timeout: 30f, what: "slot active");
        yield return new WaitForSecondsRealtime(4f);

        var layout = state.Layout;
        var views = new List<(string name, Vector3 eye, Vector3 at)>();
        {
            // Uses only the first stone lantern prop.
            foreach (var p in layout.Props)
                if (p.Model == "lantern_stone")
                {
                    var pos = state.Frame.ToWorld(p.Pos);
                    // The prop yaw gives a layout-space backward vector, and the frame rotation
                    // turns it into world space, so the eye sits 4 behind and 2 up.
                    var back = Quaternion.Euler(0f, p.Yaw, 0f) * Vector3.back;
                    views.Add(("lantern", pos + state.Frame.Rotation * (back * 4f) + Vector3.up * 2f,
                        pos + Vector3.up * 1.2f));
                    break;
                }
            foreach (var p in layout.Props)
                if (p.Model.StartsWith("sakura_ancient"))
                {
                    var pos = state.Frame.ToWorld(p.Pos);
                    // Horizontal direction from the tree toward the start point; the eye is 32 out
                    // and 6 up, looking at a point 11 up the trunk.
                    var out_ = state.Frame.ToWorld(layout.StartPoint) - pos; out_.y = 0; out_.Normalize();
                    views.Add(("ancient", pos + out_ * 32f + Vector3.up * 6f, pos + Vector3.up * 11f));
                    break;
                }
            // Middle route point and the one 12 entries on, so 40 points give indices 20 and 32.
            var ri = layout.RoutePath.Count / 2;
            var a = state.Frame.ToWorld(layout.RoutePath[ri]);
            var b = state.Frame.ToWorld(layout.RoutePath[ri + 12]);
            views.Add(("way", a + Vector3.up * 1.7f, b + Vector3.up * 1.2f));
            var courtyard = state.Frame.ToWorld(layout.EndPoint);
            var forward = state.Frame.Rotation * Vector3.forward;
            // The eye is 14 back along the frame's forward and 3 up from the end point.
            views.Add(("courtyard", courtyard - forward * 14f + Vector3.up * 3f, courtyard + Vector3.up * 2f));
            views.Add(("overview", state.Frame.ToWorld(layout.StartPoint) - forward * 40f + Vector3.up * 40f,
                state.Frame.ToWorld(new Vector3(0f, 120f, 200f))));
        }

        var day = DayNightManager.instance;
        foreach (var (time, tag) in new[] { (11f, "day"), (22.5f, "night") })
        {
            day.timeOfDay = time;
            yield return new WaitForSecondsRealtime(10f);
            d.Note($"night: time {time}, sun blend {day.dayNightBlend:F2}, yozakura {YozakuraNight.Night:F2}");
            foreach (var (name, eye, at) in views)
            {
                // The player stands 1.4 below each eye, with 1.2 s to settle before the shot.
                DevTools.WarpLocal(eye + Vector3.down * 1.4f);
                yield return new WaitForSecondsRealtime(1.2f);
                Shots.Take($"n_{name}_{tag}", eye, at, 1600, 900, 60f);
            }
            // A second pass for just the way and ancient views, seen from that lowered position.
            foreach (var (name, eye, at) in views)
                if (name is "way" or "ancient")
                    yield return Shots.Screen($"ns_{name}_{tag}", eye + Vector3.down * 1.4f, at);
        }
    }
}
