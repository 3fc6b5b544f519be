using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev
{
    /// <summary>
    /// Automated verification tour of the sanctuary. "Working as before" is not the same as "correct as designed",
    /// so every stall, every item and every water piece gets stood in front of once, with numbers printed for
    /// the things the eyes cannot see (downward speed under a parasol, shrine walking distance, frame times).
    /// This is the rehearsal of the video capture: same code path, same close-ups, deterministic instead of
    /// hand-dragged. Run it after any change in the water system or the temple, and keep the shots: they are
    /// the honest "does it run and does it look right" record.
    /// </summary>
    public static class TourRun
    {
        static string F(float v) => v.ToString("F2", CultureInfo.InvariantCulture);

        public static bool LookOnly, ItemsOnly;

        public static IEnumerator Run(AutoDriver d)
        {
            var s = SanctuaryRuntime.Current;
            // Without a sanctuary this run there is nothing to tour; the reason is logged instead.
            if (s == null) { d.Note("tour: no sanctuary this run"); yield break; }
            var slot = SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            // Waits up to 30 s for the slot to become the current segment.
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, $"slot {slot} active");
            // A further 3 s lets the segment settle before anything is read or warped.
            yield return new WaitForSecondsRealtime(3f);

            if (ItemsOnly) { yield return ItemTest(d, s); yield break; }
            if (LookOnly) { yield return WaterShots(d, s); yield break; }
            yield return ShrineWalk(d, s);
            yield return WaterShots(d, s);
            yield return PathWalk.Run(d, s);
            yield return Perf(d, s);
            yield return ItemTest(d, s);
        }

        /// <summary>
        /// Every new item is walked up to, interacted with, its hand-held pose shot against the light, and one use
        /// taken so the hunger/drowsy/injury numbers are printed. Walks are capped so a failed lookup is a line in the
        /// log, not a hung run.
        /// </summary>
        static IEnumerator ItemTest(AutoDriver d, SanctuaryState s)
        {
            var me = Character.localCharacter;
            var layout = s.Layout;
            foreach (var f in SakuraItems.Report) d.Note(f);
            // Every stall the script recognises that is set out on this route gets one shot from the path side.
            var built = new HashSet<string>();
            foreach (var p in layout.Props)
            {
                // Only these stall models are shot; anything else in the props is skipped.
                if (System.Array.IndexOf(new[] { "dango_plate", "chaya", "wagasa_rack", "omamori_stand", "firefly_jar", "tanuki", "daruma" }, p.Model) < 0) continue;
                // One shot per model, so a stall placed twice is shot only at its first placement.
                if (!built.Add(p.Model)) continue;
                var toward = Quaternion.Euler(0f, p.Yaw, 0f) * Vector3.back;   // out towards whoever walks this path
                // Bigger stalls get a farther, higher camera: the tea house 5.5 m back and 1 m up,
                // racks 3.4 m, small pieces 2.2 m.
                float dist = p.Model == "chaya" ? 5.5f : p.Model == "wagasa_rack" || p.Model == "omamori_stand" ? 3.4f : 2.2f;
                float rise = p.Model == "chaya" ? 1.0f : p.Model == "wagasa_rack" || p.Model == "omamori_stand" ? 0.9f : 0.35f;
                var aim = p.Pos + Vector3.up * rise;
                // The camera is lifted by 0.3 of its distance, so at 5.5 m it sits 1.65 m above
                // the aim point.
                Shots.Take("90_item_" + p.Model + "_a", s.Frame.ToWorld(aim + toward * dist + Vector3.up * dist * 0.3f), s.Frame.ToWorld(aim));
            }
            d.Note($"stalls built: {string.Join(", ", built)}; furin hung {Object.FindObjectsByType<Furin>(FindObjectsSortMode.None).Length}");
            var af = me.refs.afflictions;
            // One third along the route is used as the test spot for all drops and warps below.
            var at = s.Frame.ToWorld(layout.RoutePath[layout.RoutePath.Count / 3]);
            DevTools.WarpLocal(at + Vector3.up * 0.5f);
            yield return new WaitForSecondsRealtime(1.5f);
            // Hunger is raised first so eating has something to lower; the value before eating is
            // read after this.
            af.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.4f, false, true, true, false, false);
            // Extra stamina is cleared so any value logged after eating comes from the dango.
            me.data.extraStamina = 0f;
            float hunger = af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
            yield return UseAtStall<DangoPlate>(d, me, "dango");
            Shots.Take("93_dango_held", me.Center + me.data.lookDirection_Flat * 1.6f + Vector3.up * 0.4f, me.Center + Vector3.up * 0.3f);
            yield return DrinkHeld(me);
            d.Note($"dango eaten: hunger {F(hunger)} -> {F(af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger))}, extra stamina {F(me.data.extraStamina)}, now holding {HeldName(me)}");
            // Drowsiness is raised first so the matcha has something to lower.
            af.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.4f, false, true, true, false, false);
            float drowsy = af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);
            yield return UseAtStall<MatchaStand>(d, me, "matcha");
            Shots.Take("93_matcha_held", me.Center + me.data.lookDirection_Flat * 1.6f + Vector3.up * 0.4f, me.Center + Vector3.up * 0.3f);
            yield return DrinkHeld(me);
            d.Note($"matcha drunk: drowsy {F(drowsy)} -> {F(af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy))}, now holding {HeldName(me)}");
            yield return UseAtStall<CharmStand>(d, me, "omamori");
            yield return UseAtStall<FireflyJar>(d, me, "firefly cage");
            var cage = me.data.currentItem;
            // The cage is used once and given time, so whether its lights are on reflects the use.
            if (cage != null) { cage.FinishCastPrimary(); yield return new WaitForSecondsRealtime(1.5f); }
            Shots.Take("94_firefly_held", me.Center + me.data.lookDirection_Flat * 1.6f + Vector3.up * 0.3f, me.Center + Vector3.up * 0.2f);
            bool lit = cage != null && cage.GetComponentsInChildren<Light>(false).Any(l => l.enabled);
            d.Note($"firefly cage: lit {lit}");
            yield return UseAtStall<UmbrellaRack>(d, me, "umbrella");
            yield return Shots.Screen("95_hotbar", me.Head + Vector3.up * 0.05f, me.Head + me.data.lookDirection_Flat * 10f);
            var parasol = me.data.currentItem != null ? me.data.currentItem.GetComponent<Parasol>() : null;
            if (parasol != null)
            {
                parasol.ToggleOpen();
                yield return new WaitForSecondsRealtime(1f);
                Shots.Take("96_umbrella_open", me.Center + me.data.lookDirection_Flat * 2.4f + Vector3.up * 0.8f, me.Center + Vector3.up * 0.6f);
                yield return Shots.Screen("96_umbrella_view", me.Head, me.Head + me.data.lookDirection_Flat * 10f);
                // A 20 m drop with the parasol open; the vertical speed after 2.5 s is logged,
                // then 5 s more lets the landing injury show.
                DevTools.WarpLocal(at + Vector3.up * 20f);
                yield return new WaitForSecondsRealtime(2.5f);
                float fall = me.data.avarageVelocity.y;
                yield return new WaitForSecondsRealtime(5f);
                d.Note($"umbrella: open {parasol.isOpen} (UmbrellaUp {ShrineItems.UmbrellaUp}), fall speed {F(fall)} m/s after 2.5 s from 20 m, injury {F(af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury))}");
                // The storm: petals should land on it now, not on the climber's face.
                PetalStorm.Trigger(14f);
                yield return new WaitForSecondsRealtime(12f);
                var face2 = Object.FindAnyObjectByType<PetalFace>();
                d.Note($"umbrella in storm: face cover {(face2 != null ? F(face2.Amount) : "n/a")}, drowsy {F(af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy))}");
                // Closed again and healed so the 14 m drop that follows tests the charm alone.
                parasol.ToggleOpen();
                yield return new WaitForSecondsRealtime(5f);
                DevTools.Heal();
            }
            else d.Note($"umbrella: not a parasol in hand ({HeldName(me)})");

            // A 14 m drop with no parasol open; the injury logged after it is read as the charm's
            // effect.
            DevTools.WarpLocal(at + Vector3.up * 14f);
            yield return new WaitForSecondsRealtime(4f);
            d.Note($"omamori: 14 m drop injury {F(af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury))}; slots after {Slots(me)}");
            DevTools.Heal();
            var tanuki = Object.FindAnyObjectByType<Tanuki>();
            if (tanuki != null)
            {
                var before = HeldName(me);
                tanuki.Interact(me);
                yield return new WaitForSecondsRealtime(2.5f);
                d.Note($"tanuki: {before} -> {HeldName(me)}");
            }
            yield return UseAtStall<DarumaShrine>(d, me, "daruma");
            Shots.Take("97_daruma_held", me.Center + me.data.lookDirection_Flat * 2f + Vector3.up * 0.4f, me.Center + Vector3.up * 0.2f);
            var daruma = Object.FindAnyObjectByType<DarumaShrine>();
            bool shrineGone = daruma != null && !daruma.transform.parent.GetComponentInChildren<Renderer>().enabled;
            // Items are counted before and after reaching the temple so any change the daruma
            // causes there shows as two numbers.
            int before2 = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Length;
            DevTools.WarpLocal(s.Frame.ToWorld(layout.EndPoint) + new Vector3(3f, 1f, 0f));
            yield return new WaitForSecondsRealtime(3f);
            int after = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Length;
            d.Note($"daruma: shrine empty {shrineGone}, at the temple: items {before2} -> {after}, holding {HeldName(me)}, slots {Slots(me)}");
            yield return Shots.Screen("98_hotbar_end", me.Head, me.Head + me.data.lookDirection_Flat * 10f);
        }

        /// <summary>
        /// Walk up to the nearest stall of a type, stop facing it, and interact. Logs what arrived and whether the
        /// interaction took (hand item or loss line). A one-shot already used this attempt reports as such.
        /// </summary>
        static IEnumerator UseAtStall<T>(AutoDriver d, Character me, string label) where T : ShrineThing
        {
            var stall = Object.FindAnyObjectByType<T>();
            if (stall == null) { d.Note($"{label}: no stall"); yield break; }
            stall.Interact(me);
            // 2.5 s real time gives the interaction time to put an item in hand before it is
            // logged.
            yield return new WaitForSecondsRealtime(2.5f);
            d.Note($"{label}: took -> holding {HeldName(me)}; slots {Slots(me)}");
        }

        /// <summary>Uses whatever is in hand once and gives it time to take effect.</summary>
        static IEnumerator DrinkHeld(Character me)
        {
            var held = me.data.currentItem;
            // Nothing in hand means nothing to use; the wait is skipped too.
            if (held == null) yield break;
            held.FinishCastPrimary();
            yield return new WaitForSecondsRealtime(2f);
        }

        static string HeldName(Character me) => me.data.currentItem != null ? me.data.currentItem.GetName() + " [" + me.data.currentItem.name + "]" : "nothing";

        static string Slots(Character me) => string.Join(" | ", me.player.itemSlots.Select(sl => sl == null || sl.IsEmpty() ? "-" : sl.prefab.GetName()));

        /// <summary>
        /// Walk from the shrine approach towards the shrine with forward input held, then report whether the
        /// climber arrived on foot, grounded and alive, and how far it got.
        /// </summary>
        static IEnumerator ShrineWalk(AutoDriver d, SanctuaryState s)
        {
            if (!s.Layout.ShrineApproach.HasValue || !s.Layout.ShrineCenter.HasValue)
            {
                d.Note("shrine walk: skipped, no suitable clearing on this seed");
                yield break;
            }
            var approach = s.Frame.ToWorld(s.Layout.ShrineApproach.Value);
            var shrine = s.Frame.ToWorld(s.Layout.ShrineCenter.Value);
            // Flattened so height difference between approach and shrine does not tilt the walking
            // direction.
            var direction = Vector3.ProjectOnPlane(shrine - approach, Vector3.up).normalized;
            var goal = shrine - direction * 2.5f;
            DevTools.WarpLocal(approach + Vector3.up * 1.3f);
            yield return new WaitForSecondsRealtime(2.5f);
            DevTools.Heal();
            var c = Character.localCharacter;
            var start = c.Center;
            float t0 = Time.realtimeSinceStartup;
            try
            {
                c.data.lookValues = HelperFunctions.DirectionToLook(direction);
                InputOverride.Active = true;
                InputOverride.Move = Vector2.up;
                InputOverride.Sprint = false;
                // Stops after 5 s real time, or once the goal lies no more than 0.35 m further
                // along the walking direction; walking past it also ends the loop.
                while (Time.realtimeSinceStartup - t0 < 5f && Vector3.Dot(Vector3.ProjectOnPlane(goal - c.Center, Vector3.up), direction) > 0.35f)
                    yield return null;
            }
            finally
            {
                // Released in finally so the held forward input cannot stay on if the coroutine is
                // stopped early.
                InputOverride.Release();
            }
            // A short wait after release lets the climber settle before grounded and distance are
            // read.
            yield return new WaitForSecondsRealtime(0.6f);
            float moved = Vector3.ProjectOnPlane(c.Center - start, Vector3.up).magnitude;
            float remaining = Vector3.ProjectOnPlane(goal - c.Center, Vector3.up).magnitude;
            // Passes only within 1 m of a goal set 2.5 m short of the shrine centre, standing and
            // alive.
            bool ok = remaining < 1f && c.data.isGrounded && !c.data.dead;
            d.Note($"shrine walk: {(ok ? "OK" : "FAILED")} moved {F(moved)} m, remaining {F(remaining)} m, grounded {c.data.isGrounded}");
            Shots.Take("22_shrine_walk", Camera.main.transform.position, shrine + Vector3.up * 1.5f);
        }

        /// <summary>
        /// Where the cascade actually is: the three tallest falls, each shot from the front, both sides, above the
        /// start and at the foot, then the pool, one look per reference water material on the live surface, and
        /// the river bank.
        /// </summary>
        static IEnumerator WaterShots(AutoDriver d, SanctuaryState s)
        {
            // Tallest first by height difference between start and foot; at most three are shot,
            // fewer when the layout has fewer falls.
            var falls = s.Layout.Water.Falls.OrderByDescending(f => f.Item1.y - f.Item2.y).Take(3).ToList();
            int index = 0;
            foreach (var pair in falls)
            {
                var top = pair.Item1;
                var bottom = pair.Item2;
                float width = pair.Item3;
                var along = bottom - top; along.y = 0f;
                // A fall that drops almost straight down has no horizontal direction; forward is
                // used instead so the normalise below does not produce a zero vector.
                if (along.sqrMagnitude < 0.01f) along = Vector3.forward;
                along.Normalize();
                var across = Vector3.Cross(Vector3.up, along);
                float drop = top.y - bottom.y;
                var middle = (top + bottom) * 0.5f;
                // The camera stands back at least 10 m, and for taller falls 0.9 of the drop, so a
                // 30 m fall is shot from 27 m away.
                float range = Mathf.Max(10f, drop * 0.9f);
                // The climber is put near the foot first and given time, so the area around the
                // fall is loaded before the shots.
                DevTools.WarpLocal(s.Frame.ToWorld(bottom + along * 6f + Vector3.up * 2f));
                yield return new WaitForSecondsRealtime(2.5f);
                Shots.Take($"w{index}_front", s.Frame.ToWorld(middle + along * range + Vector3.up * 2f), s.Frame.ToWorld(middle));
                Shots.Take($"w{index}_side", s.Frame.ToWorld(middle + across * range * 0.8f + along * 3f), s.Frame.ToWorld(middle));
                Shots.Take($"w{index}_side2", s.Frame.ToWorld(middle - across * range * 0.8f + along * 3f), s.Frame.ToWorld(middle));
                // From above and behind the start: the level the water leaves from.
                Shots.Take($"w{index}_top", s.Frame.ToWorld(top - along * 4f + Vector3.up * 3f), s.Frame.ToWorld(bottom + along * 4f));
                // The foot end, where the water lands.
                Shots.Take($"w{index}_foot", s.Frame.ToWorld(bottom + along * 5f + across * 2f + Vector3.up * 1.6f), s.Frame.ToWorld(bottom + Vector3.up * 2f));
                d.Note($"water shot {index}: fall {drop:F1} m, width {width:F1} m at {bottom}");
                index++;
            }

            // Pool: from the beach and from above.
            var pool = s.Layout.Pool;
            if (pool != null)
            {
                var p = pool.Center;
                Shots.Take("pool_from_beach", s.Frame.ToWorld(p + new Vector3(0f, 3f, -pool.HalfLength - 8f)), s.Frame.ToWorld(p + new Vector3(0f, 2f, pool.HalfLength)));
                Shots.Take("pool_from_above", s.Frame.ToWorld(p + new Vector3(pool.HalfWidth + 4f, 14f, -4f)), s.Frame.ToWorld(p));
            }

            // The water's own inspector controls, copied from each stock reference water material in turn onto the
            // live surface, with one look at the pool and the river for each; the live set is put back afterwards.
            var surface = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).FirstOrDefault(r => r.name == "water_surface");
            var river = s.Layout.Water.River;
            if (surface != null && pool != null)
            {
                var live = surface.sharedMaterial;
                // A copy of the live set, taken before any reference material overwrites it; the
                // live material itself is changed in place, so this copy is the only way back.
                var mine = new Material(live);
                var poolC = pool.Center;
                // The empty name stands for the live set itself and is shot first, before anything
                // is copied, so it is tagged "ours".
                foreach (var from in new[] { "", "M_WaterTest", "M_Water_Onsen", "M_Water_forest" })
                {
                    if (from != "")
                    {
                        var src = FindMaterial(from);
                        if (src == null) continue;
                        live.CopyPropertiesFromMaterial(src);
                        // The reference materials carry their own radial mask and vertex offset;
                        // both are zeroed so the look is judged on the whole surface and without
                        // the surface being moved.
                        if (live.HasProperty("_UseRadialMask")) live.SetFloat("_UseRadialMask", 0f);
                        live.DisableKeyword("_USERADIALMASK_ON");
                        if (live.HasProperty("_VertexOffset")) live.SetFloat("_VertexOffset", 0f);
                    }
                    var tag = from == "" ? "ours" : from;
                    // One frame so the changed properties are rendered before the shot is taken.
                    yield return null;
                    Shots.Take("look_" + tag + "_pool", s.Frame.ToWorld(poolC + new Vector3(-3f, 4f, -pool.HalfLength - 9f)), s.Frame.ToWorld(poolC + new Vector3(0f, 0f, pool.HalfLength * 0.5f)));
                    // The river look samples ten points past the middle, so it needs enough points
                    // for that index to exist; 30 leaves room.
                    if (river.Count > 30)
                    {
                        var p = river[river.Count / 2];
                        Shots.Take("look_" + tag + "_river", s.Frame.ToWorld(p + new Vector3(4f, 3f, -4f)), s.Frame.ToWorld(river[river.Count / 2 + 10]));
                    }
                }
                // The working copy taken before the loop is copied back here, so the live surface
                // ends on its own set after every reference look has been written onto it.
                live.CopyPropertiesFromMaterial(mine);
            }
            // The stream bank, from above the bank and from low beside the water.
            if (river.Count > 20)
            {
                var p = river[river.Count / 3];
                Shots.Take("river_bank", s.Frame.ToWorld(p + new Vector3(6f, 2.2f, -3f)), s.Frame.ToWorld(river[river.Count / 3 + 8]));
                Shots.Take("river_low", s.Frame.ToWorld(p + new Vector3(1.5f, 0.6f, -2f)), s.Frame.ToWorld(river[river.Count / 3 + 8] + Vector3.up * 0.3f));
            }
        }

        /// <summary>
        /// Whole-area frame pacing: each landmark is reached and sampled over a few seconds, worst frame included.
        /// </summary>
        static IEnumerator Perf(AutoDriver d, SanctuaryState s)
        {
            var landmarks = new[]
            {
                ("shore", s.Layout.StartPoint + new Vector3(0f, 1.5f, 4f)),
                ("forest", Pick(s, 0.18f)), ("valley", Pick(s, 0.35f)), ("gorge", Pick(s, 0.55f)),
                ("gardens", Pick(s, 0.75f)), ("temple", s.Layout.EndPoint + new Vector3(4f, 1.5f, -6f)),
            };
            foreach (var (name, pos) in landmarks)
            {
                DevTools.WarpLocal(s.Frame.ToWorld(pos) + Vector3.up * 1.2f);
                yield return new WaitForSecondsRealtime(3f);
                int frames = 0;
                float t0 = Time.realtimeSinceStartup, worst = 0f;
                // Frames are counted for 4 s of real time after a 3 s settle; the worst single
                // frame is kept alongside.
                while (Time.realtimeSinceStartup - t0 < 4f) { frames++; worst = Mathf.Max(worst, Time.unscaledDeltaTime); yield return null; }
                // Average frame time over the sample, so 240 frames in 4 s gives about 16.7 ms and
                // 60 fps.
                float avg = (Time.realtimeSinceStartup - t0) / frames;
                d.Note($"perf {name,-8} {1f / avg:F0} fps avg ({avg * 1000f:F1} ms), worst frame {worst * 1000f:F0} ms, {Screen.width}x{Screen.height}");
            }
        }

        static Vector3 Pick(SanctuaryState s, float t)
        {
            var nodes = s.Layout.Nodes;
            // t picks a fraction along the node list; with 11 nodes, 0.35 gives index 4. The clamp
            // keeps it in range, but an empty list still fails.
            return nodes[Mathf.Clamp(Mathf.RoundToInt(t * (nodes.Count - 1)), 0, nodes.Count - 1)].Pos;
        }

        /// <summary>
        /// Local play-run: slot active, the climber put down at the shore campfire, result announced.
        /// </summary>
        public static IEnumerator Play(AutoDriver d)
        {
            var s = SanctuaryRuntime.Current;
            if (s == null) { d.Note("play: no sanctuary"); yield break; }
            var slot = SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, $"slot {slot} active");
            yield return new WaitForSecondsRealtime(4f);
            DevTools.WarpLocal(s.Frame.ToWorld(s.Layout.StartPoint + new Vector3(0f, 1.5f, 3f)));
            d.Note("play ready: you are at the Shore campfire, the sanctuary is ahead");
        }

        /// <summary>A shared material by name (maps own the ground/bark/stone materials; the scene has them loaded).</summary>
        internal static Material FindMaterial(string n)
        {
            // Searches every loaded material including ones not in the scene; the first with an
            // exact name match wins, and null means none is loaded.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>()) if (m != null && m.name == n) return m;
            return null;
        }

        /// <summary>Set one shader property if the shader has it: live tuning must never throw on a foreign shader.</summary>
        internal static void SetFloatIfPresent(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
    }
}
