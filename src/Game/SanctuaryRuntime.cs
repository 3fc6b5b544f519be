/*
 * Holds the sanctuary state shared across scene loads and decides, for each island scene, whether
 * the sanctuary replaces a map segment. OnSceneLoaded keeps a FINAL ASCENT stage built for the
 * same scene and otherwise clears the state. On island scenes it then rolls with Decide, measures
 * the slot and, if every check passes, calls TakeOver, which builds the sanctuary and points the
 * slot's MapHandler segment at its root. AfterInitializeMap must run after the map is initialized
 * to hide the replaced content and its weather. The FINAL ASCENT path uses BeginTfa, AbortTfa and
 * TfaPlayersHere instead, which share Current, TfaHere and OwnWeather with this path.
 */
using SakuraSanctuary.Gen;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace SakuraSanctuary.Game
{
    /// <summary>The live sanctuary state across scene loads, and the per-scene decision
    /// whether and where the sanctuary replaces a vanilla segment.</summary>
    public static class SanctuaryRuntime
    {
        /// <summary>
        /// Null when no sanctuary is live. It is set from TakeOver's result or by BeginTfa, and
        /// cleared on a generation failure, by AbortTfa, or by a scene load that does not match a
        /// built FINAL ASCENT stage.
        /// </summary>
        public static SanctuaryState Current { get; private set; }
        /// <summary>
        /// Frame of the current scene's slot. It is captured even when the sanctuary does not
        /// appear and reset to null on every scene load.
        /// </summary>
        public static SlotFrame LastFrame { get; private set; }
        /// <summary>
        /// Needs both a state and a live root; Unity's overloaded null check makes a destroyed root
        /// count as null.
        /// </summary>
        public static bool Active => Current != null && Current.Root != null;
        public static bool InSlot
        {
            get
            {
                if (!Active)
                    return false;
                // For a FINAL ASCENT stage the answer is the TfaHere flag, not the map's segment
                // number.
                if (Current.Tfa)
                    return TfaHere;
                // Otherwise the group is in the slot when the map's current segment equals the
                // generated slot's segment.
                return MapHandler.ExistsAndInitialized && MapHandler.CurrentSegmentNumber == SlotSegment;
            }
        }

        /// <summary>The one per-scene roll, on the lobby seed, so every player gets the same
        /// answer. Also sets SlotIndex.</summary>
        public static void Decide(string scene, SessionRules rules, out bool appears, out int slot)
        {
            // Mixes the scene name hash, a fixed tag hash and the lobby seed, so the roll depends
            // only on the scene and the lobby seed and comes out the same on every machine with
            // the same rules.
            var baseSeed = SakuraSanctuary.Core.Hash.Mix(SakuraSanctuary.Core.Hash.Fnv1a64(scene),
                                                         SakuraSanctuary.Core.Hash.Fnv1a64("SakuraSanctuary/roll"),
                                                         (uint)rules.Seed);
            // The top 24 bits of the 64-bit hash divided by 2^24 give a roll in [0, 1); for
            // example, top bits 0x800000 give 0.5.
            var roll = (baseSeed >> 40) / (float)(1 << 24);
            // Chance is clamped first, so a chance of 1 or more always appears and a chance of 0
            // or less never does.
            appears = roll < Mathf.Clamp01(rules.Chance);
            // Position 1 or 2 forces the slot; any other value picks 1 or 2 from bit 13 of the
            // same hash, so every player gets the same pick.
            slot = rules.Position switch {
                1 => 1,
                2 => 2,
                _ => ((baseSeed >> 13) & 1) == 0 ? 1 : 2,
            };
            // OnSceneLoaded and TakeOver read SlotIndex rather than the out value, so this
            // assignment is what they use.
            SlotIndex = slot;
            Plugin.Log.LogInfo($"Sakura Sanctuary roll for {scene}: {roll:F3} vs chance {rules.Chance:F2} -> {(appears ? $"appears as biome {slot + 1}" : "not this time")}");
        }

        /// <summary>
        /// Read by InSlot, and cleared by BeginTfa, AbortTfa and any scene load that drops the
        /// state.
        /// </summary>
        public static bool TfaHere;      // the stage is built and the group has entered it
        /// <summary>
        /// Reset to true when a scene load drops the state; set by TfaPlayersHere and by the FINAL
        /// ASCENT build.
        /// </summary>
        public static bool OwnWeather = true;

        /// <summary>The segment index of the generated slot.</summary>
        public static int SlotIndex { get; private set; } = 1;
        /// <summary>
        /// A direct cast to the Segment enum, so index 1 becomes the enum value 1.
        /// </summary>
        public static Segment SlotSegment => (Segment)SlotIndex;

        /// <summary>
        /// Installs a FINAL ASCENT state as Current; the group counts as outside the stage until
        /// TfaPlayersHere reports otherwise.
        /// </summary>
        internal static void BeginTfa(SanctuaryState s)
        {
            Current = s;
            LastFrame = s.Frame;
            TfaHere = false;
        }

        /// <summary>
        /// Drops the state after a failed staged build; destroying the objects is left to the
        /// caller.
        /// </summary>
        internal static void AbortTfa()
        {
            Current = null;
            TfaHere = false;
        }

        /// <summary>
        /// Called when the group enters or leaves the stage; it updates the flag InSlot reads and
        /// the weather mode.
        /// </summary>
        internal static void TfaPlayersHere(bool here, bool ownWeather)
        {
            TfaHere = here;
            OwnWeather = ownWeather;
            Plugin.Log.LogInfo($"FINAL ASCENT: group {(here ? "entered" : "left")} the Sakura stage (own weather {(ownWeather ? "on" : "off - Apocalypse")}).");
        }

        /// <summary>Island scene names contain "Level_" or "Island".</summary>
        public static bool IsIsland(string scene) => scene.Contains("Level_") || scene.Contains("Island");

        /// <summary>Called from the scene load hook, after the base game's own handling.</summary>
        public static void OnSceneLoaded(Scene scene)
        {
            // A live FINAL ASCENT state built for this exact scene survives the load; any other
            // state is discarded together with the presence and weather flags.
            if (Current != null && Current.Tfa && Current.Root != null && Current.Scene == scene.name)
            {
                // A FINAL ASCENT stage built for this scene stays; anything else is dropped.
            }
            else
            {
                Current = null;
                TfaHere = false;
                OwnWeather = true;
            }
            // The frame is re-measured further down, so a frame from the previous scene never
            // carries over.
            LastFrame = null;

            if (!IsIsland(scene.name))
                return;

            // On a FINAL ASCENT run linked to True Final Ascent the island is left to that path,
            // and the state has already been reset above.
            if (Plugin.TfaLinked && TfaBridge.IsFinalAscentRun)
            {
                Plugin.Log.LogInfo("FINAL ASCENT island: Sakura Sanctuary steps aside; True Final Ascent builds it only where the host picked it.");
                return;
            }

            // A non-null reason is logged and shown to players; the rules themselves may still be
            // usable, or null.
            var rules = SessionRules.ForIsland(out var reason);
            if (reason != null)
            {
                Plugin.Log.LogWarning(reason);
                Handshake.Notice(reason, 20f);
            }

            // Without a MapHandler there are no segments to measure or replace.
            var mh = Singleton<MapHandler>.Instance;
            if (mh == null)
            {
                Plugin.Log.LogWarning($"Scene {scene.name} has no MapHandler; staying vanilla.");
                return;
            }

            try
            {
                // Only logging is wrapped here, so a broken segment entry cannot stop the load.
                Plugin.Log.LogInfo($"{scene.name} biomes: {string.Join(", ", System.Linq.Enumerable.Select(mh.segments, sg => sg.biome.ToString()))}");
            }
            catch { /* logging only */ }

            // Without rules the roll is skipped and slot 1 stays, but the rules check below still
            // returns before any take-over.
            bool appears = true;
            SlotIndex = 1;
            if (rules != null)
                Decide(scene.name, rules, out appears, out _);
            // The dev override applies after the roll and is clamped to 1..2; for example, a value
            // of 5 gives slot 2.
            if (Plugin.DevMode && Plugin.DevSlot.Value > 0)
                SlotIndex = Mathf.Clamp(Plugin.DevSlot.Value, 1, 2);

            // Measure the slot anyway (without touching it), even when the sanctuary does
            // not appear this time.
            try
            {
                // The landing fire comes from the previous segment and the end fire from the
                // slot's own segment. SlotIndex therefore has to be at least 1 and less than the
                // segment count, otherwise the catch below logs the failure.
                LastFrame = SlotFrame.Capture(mh.segments[SlotIndex - 1].segmentCampfire.GetComponentInChildren<Campfire>(true),
                                              mh.segments[SlotIndex].segmentCampfire.GetComponentInChildren<Campfire>(true));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not measure the slot: {e.Message}");
            }

            // Dev survey, lab and move tests only want the measurement above, so they stop before
            // any take-over.
            if (Plugin.DevMode
                && (Plugin.AutoTest.Value == "survey" || Plugin.AutoTest.Value == "lab" || Plugin.AutoTest.Value == "move"))
            {
                Plugin.Log.LogInfo("Survey/lab mode: island stays vanilla.");
                return;
            }
            if (rules == null || !rules.Enabled)
            {
                Plugin.Log.LogInfo(rules == null ? "No sanctuary in this lobby." : "Sanctuary disabled by the (host's) config.");
                return;
            }
            // A dev slot override also forces the sanctuary to appear, whatever the roll.
            if (!appears && !(Plugin.DevMode && Plugin.DevSlot.Value > 0))
            {
                Plugin.Log.LogInfo($"Sakura Sanctuary not on {scene.name} this time (chance {rules.Chance:P0}): vanilla island.");
                return;
            }
            if (Plugin.ConflictingPlugin != null)
            {
                Plugin.Log.LogWarning($"Not replacing slot 2: {Plugin.ConflictingPlugin} is loaded.");
                return;
            }

            try
            {
                // The layout seed comes from Seeds.ForScene and is separate from the roll seed
                // that Decide uses.
                Current = TakeOver(scene, mh, Seeds.ForScene(scene.name, rules), rules);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Sakura Sanctuary generation failed, keeping the vanilla biome: {e}");
                if (Current?.Root != null)
                    Object.Destroy(Current.Root);
                Current = null;
            }
        }

        /// <summary>The take-over: measure the slot, generate and build the sanctuary, and
        /// hand the slot's segment the sanctuary root and a sky built from its own
        /// day/night profile.</summary>
        private static SanctuaryState TakeOver(Scene scene, MapHandler mh, ulong seed, SessionRules rules)
        {
            // Layout time is the elapsed time when generation ends; build time is the rest.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var vanilla = mh.segments[SlotIndex];
            var vanillaRoot = vanilla.segmentParent;
            var vanillaCampRoot = vanilla.segmentCampfire;
            // The sanctuary spans from the previous segment's campfire (the landing) to the slot's
            // own campfire.
            var landingCampRoot = mh.segments[SlotIndex - 1].segmentCampfire;
            if (vanillaRoot == null || vanillaCampRoot == null || landingCampRoot == null)
                throw new System.InvalidOperationException($"slot {SlotIndex + 1} incomplete (segment parent or campfire roots missing)");
            var startFire = landingCampRoot.GetComponentInChildren<Campfire>(true);
            var endFire = vanillaCampRoot.GetComponentInChildren<Campfire>(true);
            if (startFire == null || endFire == null)
                throw new System.InvalidOperationException("campfires not found");

            // Captured again from the checked fires and published as LastFrame before generation
            // can fail.
            var frame = SlotFrame.Capture(startFire, endFire);
            LastFrame = frame;

            // Measure the real environment under the frame, then plan, route and size.
            var env = SlotSurvey.Measure(scene, frame, mh);
            // The generator input combines the frame, the surveyed environment and the rules.
            var layout = MountainGenerator.Generate(SlotSurvey.ToInput(frame, env, rules), seed);
            foreach (var line in layout.Report)
                Plugin.Log.LogInfo($"  gen: {line}");
            // A layout with no valid route is still built; only a warning is logged.
            if (!layout.RouteValid)
                Plugin.Log.LogWarning("No provable route in this mountain (all fallbacks failed) - building it anyway; use items.");
            long layoutMs = sw.ElapsedMilliseconds;

            var root = new GameObject("SakuraSanctuary");
            // Created inactive so it can be filled without its children running yet; this method
            // never activates it.
            root.SetActive(false);
            // A new GameObject starts in the active scene, so it is moved into the island scene
            // and unloads with it.
            SceneManager.MoveGameObjectToScene(root, scene);
            // The root is placed at the frame start and turned to the frame rotation.
            root.transform.SetPositionAndRotation(frame.Start, frame.Rotation);

            var state = new SanctuaryState
            {
                Scene = scene.name,
                Seed = seed,
                Rules = rules,
                Root = root,
                VanillaParent = vanillaRoot,
                CampRoot = vanillaCampRoot,
                Biome = vanilla.biome,
                Frame = frame,
                Layout = layout,
                StartFire = startFire,
                EndFire = endFire,
                LayoutMs = layoutMs,
            };
            // Builds under state.Root and fills state.Report, which the final log line joins.
            SanctuaryBuilder.Build(state, env);
            state.BuildMs = sw.ElapsedMilliseconds - layoutMs;

            // The segment keeps its biome and campfire; it gets the sanctuary root and a sky
            // built from its own day/night profile.
            var biome = vanilla.biome;
            var dayNight = vanilla.dayNightProfile;
            // Biome and campfire are written back unchanged; only the parent and the sky are
            // swapped.
            vanilla._biome = biome;
            vanilla._segmentCampfire = vanillaCampRoot;
            var sky = SakuraSky.Build(dayNight, frame.Start.y - 25f);
            // Falls back to the segment's own profile when SakuraSky.Build returns null.
            vanilla._dayNightProfile = sky != null ? sky : dayNight;
            // From here the map uses the sanctuary root as the slot's content, while
            // state.VanillaParent still holds the old parent for AfterInitializeMap to hide.
            vanilla._segmentParent = root;
            vanilla.hasVariant = false;

            Plugin.Log.LogInfo($"Sakura Sanctuary built for {scene.name} (biome {biome}, seed {seed:X16}): " +
                               $"layout {layoutMs} ms, build {state.BuildMs} ms. Frame length {frame.Length:F1}, height {frame.Height:F1}. " +
                               string.Join("; ", state.Report));
            return state;
        }

        /// <summary>Runs after the map is initialized: adopts the kept vanilla pieces, hides
        /// the vanilla slot content and switches off its weather.</summary>
        public static void AfterInitializeMap()
        {
            // FINAL ASCENT states are skipped here; their VanillaParent is the stage's terrain.
            var s = Current;
            if (s == null || s.VanillaParent == null || s.Tfa)
                return;
            SanctuaryBuilder.AdoptVanillaPieces(s);
            // The kept pieces are adopted while the old parent is still active, then the parent is
            // hidden.
            s.VanillaParent.SetActive(false);
            StopSlotWeather(s);
            Plugin.Log.LogInfo($"Vanilla slot 2 content '{s.VanillaParent.name}' hidden.");
        }

        /// <summary>Switches off every active sibling of the slot's root that holds a wind
        /// chill zone or a storm visual, leaving the slot's own root and campfire root.</summary>
        private static void StopSlotWeather(SanctuaryState s)
        {
            // Weather objects are looked for among the siblings of the old slot root, under its
            // parent.
            var mapRoot = s.VanillaParent.transform.parent;
            if (mapRoot == null)
                return;
            var off = new System.Collections.Generic.List<string>();
            foreach (Transform child in mapRoot)
            {
                // The slot root and the campfire root are never switched off here.
                bool keep = child == s.VanillaParent.transform || child == s.CampRoot.transform;
                // Siblings that are already inactive are skipped, so they do not show in the log
                // list.
                if (keep || !child.gameObject.activeSelf)
                    continue;
                // The search includes inactive descendants, so a disabled storm visual or chill
                // zone still marks its sibling.
                bool wind = child.GetComponentInChildren<WindChillZone>(true) != null
                            || child.GetComponentInChildren<StormVisual>(true) != null;
                if (!wind)
                    continue;
                child.gameObject.SetActive(false);
                off.Add(child.name);
            }
            Plugin.Log.LogInfo($"Slot weather switched off: {(off.Count > 0 ? string.Join(", ", off) : "none found")}");
        }

    }

    public static class Seeds
    {
        /// <summary>
        /// With a lobby seed of 0 the layout depends only on the scene name, so every such lobby
        /// gets the same mountain for a given scene; otherwise the lobby seed is used directly.
        /// </summary>
        public static ulong ForScene(string scene, SessionRules rules)
        {
            if (rules.Seed == 0)
                return SakuraSanctuary.Core.Hash.Mix(SakuraSanctuary.Core.Hash.Fnv1a64(scene), SakuraSanctuary.Core.Hash.Fnv1a64("SakuraSanctuary"), 9);
            return (uint)rules.Seed;
        }
    }
}
