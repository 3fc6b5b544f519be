/*
 * Sets the mod up at load time and hooks three game methods. Awake binds the player settings,
 * reads developer switches from a separate file, and scans the other loaded plugins for known
 * conflict words. It then tries to register with the optional final-ascent plugin, applies every
 * Harmony patch in the assembly and attaches the runtime components. Its results are kept as
 * internal statics (Log, the config entries, ConflictingPlugin, TfaLinked, DevMode) that the rest
 * of the assembly can read. The patch methods hand off to SanctuaryRuntime after the map is
 * initialized, after a progress point's title is produced, and after a spawner rolls its objects.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SakuraSanctuary.Game;
using SakuraSanctuary.Gen;
using UnityEngine;

namespace SakuraSanctuary
{
    /// <summary>
    /// The class-level attribute lets PatchAll in Plugin.Awake find these methods, and each method
    /// names its own target.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// Runs after the game's InitializeMap has finished, so the runtime works on the completed
        /// vanilla map. There is no Active check here, so SanctuaryRuntime decides what to do.
        /// </summary>
        [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
        [HarmonyPostfix]
        static void AfterInitializeMap()
        {
            SanctuaryRuntime.AfterInitializeMap();
        }

        /// <summary>
        /// Postfix on the getter of localizedTitle: the vanilla localization still runs first, and
        /// only the finished string is replaced.
        /// </summary>
        [HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint), "localizedTitle", MethodType.Getter)]
        [HarmonyPostfix]
        static void Title(MountainProgressHandler.ProgressPoint __instance, ref string __result)
        {
            // Active is tested first, so Current is only read once the runtime reports itself
            // active. A point is renamed only when its biome equals the sanctuary's biome and
            // Current.Tfa is not set. Other points keep their vanilla title.
            if (SanctuaryRuntime.Active && !SanctuaryRuntime.Current.Tfa
                && __instance.biome == SanctuaryRuntime.Current.Biome)
                __result = "SAKURA";
        }

        // Extra treasure inside the sanctuary: when a Luggage inside this biome rolls
        // its contents, one of them is swapped for the sanctuary's own loot pick.
        [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
        [HarmonyPostfix]
        static void SakuraLoot(Spawner __instance, ref List<GameObject> __result)
        {
            // Leaves the roll alone for spawners that are not Luggage and for a null or empty
            // result, where there is no slot to swap. It also leaves it alone whenever the runtime
            // is inactive.
            if (!(__instance is Luggage) || __result == null || __result.Count == 0
                || !SanctuaryRuntime.Active) return;
            // The null-conditional covers a missing Current as well as a missing Root. Without a
            // root there is no way to place the luggage inside the sanctuary, so the vanilla roll
            // stays.
            var root = SanctuaryRuntime.Current?.Root;
            // IsChildOf walks the whole parent chain, so luggage nested at any depth under the
            // sanctuary root qualifies, while luggage elsewhere on the map is untouched.
            if (root == null || !__instance.transform.IsChildOf(root.transform)) return;
            var extra = SakuraItems.LootPick();
            // A null pick means no replacement this time, and the list is returned exactly as
            // vanilla rolled it.
            if (extra == null) return;
            // The int overload of Random.Range excludes its upper bound, so for three rolled items
            // one of indices 0, 1 or 2 is overwritten. The list keeps its length, so the luggage
            // still spawns the same number of objects.
            __result[UnityEngine.Random.Range(0, __result.Count)] = extra;
        }
    }

    /// <summary>
    /// The soft dependency lets BepInEx load the final-ascent plugin first when it is installed
    /// without requiring it. LinkTrueFinalAscent then checks for it at runtime.
    /// </summary>
    [BepInEx.BepInPlugin(Id, Name, Version)]
    [BepInEx.BepInDependency("com.CptPICHU.peak.truefinalascent",
        BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the BepInEx GUID and the Harmony instance id, and lets the conflict scan skip
        /// this plugin.
        /// </summary>
        public const string Id = "meldevex.SakuraSanctuary";
        public const string Name = "Sakura Sanctuary";
        public const string Version = "0.6.1";
        public const int GeneratorVersion = 9;

        /// <summary>
        /// Words matched case-insensitively against each other plugin's GUID and name. A hit is
        /// reported in the load log as making this mod inactive.
        /// </summary>
        private static readonly string[] Conflicts = { "PLL", "AllBiomes", "TerrainRandomiser", "TerrainCustomiser", "PeakWorkshop", "LostCity" };

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Null means no conflict was found. Otherwise it holds a display name, possibly with a
        /// reason added by LinkTrueFinalAscent, and each later assignment replaces the earlier one.
        /// </summary>
        internal static string ConflictingPlugin;
        /// <summary>
        /// True only when TfaBridge.Register returned true without throwing.
        /// </summary>
        internal static bool TfaLinked;

        // Dev tooling (self-test, dev hotkeys) is only enabled when
        // config/SakuraSanctuary.Dev.cfg exists.
        internal static bool DevMode;

        /// <summary>
        /// Player settings bound in Awake. Their descriptions say which ones follow the host's
        /// value in multiplayer.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<int> FixedSeed;
        internal static BepInEx.Configuration.ConfigEntry<float> SpawnChance;
        internal static BepInEx.Configuration.ConfigEntry<BiomePosition> Position;
        internal static BepInEx.Configuration.ConfigEntry<float> Difficulty;
        internal static BepInEx.Configuration.ConfigEntry<bool> BridgeHazards;
        internal static BepInEx.Configuration.ConfigEntry<bool> WindHazards;
        internal static BepInEx.Configuration.ConfigEntry<float> FogSpeed;
        internal static BepInEx.Configuration.ConfigEntry<bool> AdditionalLoot;
        internal static BepInEx.Configuration.ConfigEntry<bool> HostWarpKey;
        internal static BepInEx.Configuration.ConfigEntry<Quality> Graphics;
        internal static BepInEx.Configuration.ConfigEntry<float> PetalDensity;
        internal static BepInEx.Configuration.ConfigEntry<float> ViewDistance;
        internal static BepInEx.Configuration.ConfigEntry<bool> DepthPriming;
        internal static BepInEx.Configuration.ConfigEntry<bool> SoftTextures;
        internal static BepInEx.Configuration.ConfigEntry<bool> Ambience;
        internal static BepInEx.Configuration.ConfigEntry<float> AmbientVolume;
        internal static BepInEx.Configuration.ConfigEntry<float> WaterVolume;
        internal static BepInEx.Configuration.ConfigEntry<float> WindVolume;
        internal static BepInEx.Configuration.ConfigEntry<float> TempleVolume;
        internal static BepInEx.Configuration.ConfigEntry<bool> KeepVanillaMusic;
        /// <summary>
        /// Bound to the separate dev config file rather than the main config.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> AutoTest;
        internal static BepInEx.Configuration.ConfigEntry<int> AutoTestLevel;
        internal static BepInEx.Configuration.ConfigEntry<bool> AutoTestQuit;
        internal static BepInEx.Configuration.ConfigEntry<bool> DevHotkeys;
        internal static BepInEx.Configuration.ConfigEntry<bool> ShowRoute;
        internal static BepInEx.Configuration.ConfigEntry<int> DevSlot;

        private void Awake()
        {
            // Log and Instance are set before anything else, so the conflict scan, the
            // final-ascent link and the closing log line can all use Log.
            Log = Logger;
            Instance = this;
            // Bind returns the saved value when the key already exists and the given default
            // otherwise. Entries with an AcceptableValueRange are clamped by BepInEx to that
            // range, for example SpawnChance to 0..1.
            Enabled = Config.Bind("General", "Enabled", true,
                "Replace the second biome (Tropics / Roots) with Sakura Sanctuary. " +
                "In multiplayer the host's value counts.");
            FixedSeed = Config.Bind("General", "FixedSeed", 0,
                "0 = a new mountain with every daily island (the same for everyone on it). " +
                "Any other number always builds that one variant. Host.");
            SpawnChance = Config.Bind("General", "SpawnChance", 1f, new BepInEx.Configuration.ConfigDescription(
                "Chance that an island gets the sanctuary at all (0..1). " +
                "Decided per island, the same for everyone in the lobby. Host.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            Position = Config.Bind("General", "Position", BiomePosition.SecondBiome,
                "Where the sanctuary appears: SecondBiome = instead of Tropics/Roots " +
                "(tested). ThirdBiome / Auto (2nd or 3rd per island) are experimental. Host.");
            Difficulty = Config.Bind("Gameplay", "Difficulty", 1f, new BepInEx.Configuration.ConfigDescription(
                "Scales the climbing stamina cost on the sanctuary's cliffs (1 = as designed). Host.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.6f, 1.6f)));
            BridgeHazards = Config.Bind("Gameplay", "BridgeHazards", true,
                "Worn plank bridges creak and break once too many scouts have crossed them; " +
                "broken temple boards fall when stood on. Host.");
            WindHazards = Config.Bind("Gameplay", "WindHazards", true,
                "Gusts on the exposed upper cliffs push climbers sideways " +
                "(announced by rising wind and flying petals). Host.");
            FogSpeed = Config.Bind("Gameplay", "FogSpeedMultiplier", 0.75f, new BepInEx.Configuration.ConfigDescription(
                "How fast the rising fog closes in during the sanctuary, compared with vanilla. " +
                "Host's fog is what everyone sees.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 2f)));
            AdditionalLoot = Config.Bind("Gameplay", "ShrineOfferings", true,
                "Small shrines along the way hold a suitcase or an offering box with food. Host.");
            HostWarpKey = Config.Bind("Host", "F6WarpToSanctuaryGate", true,
                "F6 (host only): bring every scout to the Shore campfire, the last one before the sanctuary.");
            Graphics = Config.Bind("Visuals", "GraphicsQuality", Quality.High,
                "Vegetation density, falling petals, small decoration and draw distance. " +
                "Climbing routes and collisions are identical on every level.");
            PetalDensity = Config.Bind("Visuals", "SakuraPetalDensity", 1f, new BepInEx.Configuration.ConfigDescription(
                "Multiplier for the falling cherry petals.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            ViewDistance = Config.Bind("Visuals", "ViewDistanceMultiplier", 1f, new BepInEx.Configuration.ConfigDescription(
                "Multiplier for the distance at which detail is hidden.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 2f)));
            DepthPriming = Config.Bind("Visuals", "DepthPriming", true,
                "Inside the sakura biome the graphics card draws a quick depth pass first, so the stacked " +
                "blossom crowns are shaded only once (much smoother when looking up the mountain, same picture). " +
                "Turn off only if you see graphics glitches.");
            SoftTextures = Config.Bind("Visuals", "PeakStyleTextures", true,
                "Softer textures closer to PEAK's painted look (the fine grain of the rock, wood and bark melts " +
                "a few metres away). Off = the full detail.");
            Ambience = Config.Bind("Audio", "Ambience", true,
                "The sanctuary's own sounds: wind in the blossoms, water, creaking wood, wind chimes at the temple.");
            AmbientVolume = Config.Bind("Audio", "AmbientVolume", 1f, new BepInEx.Configuration.ConfigDescription(
                "Master volume of the sanctuary's sounds.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            WaterVolume = Config.Bind("Audio", "WaterVolume", 1f, new BepInEx.Configuration.ConfigDescription(
                "Streams and waterfalls.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            WindVolume = Config.Bind("Audio", "WindVolume", 1f, new BepInEx.Configuration.ConfigDescription(
                "Wind in the trees and on the cliffs.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            TempleVolume = Config.Bind("Audio", "TempleAmbienceVolume", 1f, new BepInEx.Configuration.ConfigDescription(
                "Wind chimes and the temple bell.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            KeepVanillaMusic = Config.Bind("Audio", "KeepVanillaMusic", false,
                "Play the replaced biome's climb music (Tropics/Roots or Alpine/Mesa) inside the sanctuary too. " +
                "Off by default: it does not fit the cherry blossoms.");
            // Dev mode depends only on whether this file exists in the BepInEx config folder.
            var devFile = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "SakuraSanctuary.Dev.cfg");
            DevMode = System.IO.File.Exists(devFile);
            // With saveOnInit false and SaveOnConfigSet following DevMode, the bindings below do
            // not create the file on a normal install. That install therefore stays out of dev
            // mode on the next launch too.
            var dev = new BepInEx.Configuration.ConfigFile(devFile, false, Info.Metadata) { SaveOnConfigSet = DevMode };
            // An empty value turns the auto test off, and that is the default.
            AutoTest = dev.Bind("Dev", "AutoTest", "",
                "'' = off. 'survey' = dump the vanilla slot. 'tour' = screenshots of the sanctuary + route probes. " +
                "'play' = leave me at the Shore campfire.");
            AutoTestLevel = dev.Bind("Dev", "Level", 17, "Island (Level_N) used by AutoTest.");
            AutoTestQuit = dev.Bind("Dev", "Quit", true, "Quit the game when the auto test is done.");
            DevHotkeys = dev.Bind("Dev", "Hotkeys", true,
                "F7 warp to temple, F8 jump to slot 2 (host), F9 dump, F10 screenshot tour, F11 next route node.");
            DevSlot = dev.Bind("Dev", "Slot", 0,
                "Force the sanctuary into segment 1 (2nd biome) or 2 (3rd biome), ignoring the chance. 0 = normal rules.");
            ShowRoute = dev.Bind("Dev", "ShowRoute", false,
                "Draw the planned climbing route (rest spots, climbs, jumps) as coloured markers.");
            // These generator and builder switches are read once from the dev file into static
            // fields. Outside dev mode they are never bound, and the fields keep whatever values
            // their own classes give them.
            if (DevMode) Gen.MountainGenerator.Terrain2 = dev.Bind("Dev", "Terrain2", true,
                "false = the 0.1.x pillar field (A/B tests only).").Value;
            if (DevMode) Game.MistBuilder.NoStrata = dev.Bind("Dev", "NoStrata", false,
                "true = no mist strata (A/B tests only).").Value;
            if (DevMode) Gen.MountainGenerator.NoEdgeFix = dev.Bind("Dev", "NoEdgeFix", false,
                "true = the 0.2.5 map edge (A/B tests only).").Value;
            if (DevMode) Game.WaterBuilder.NoErode = dev.Bind("Dev", "NoWaterErode", false,
                "true = water over clefts as in 0.2.2 (A/B tests only).").Value;

            // Detection only: never react by bolting other mods on automatically.
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                // Skips this plugin itself, whose own GUID would otherwise be scanned.
                if (info.Metadata.GUID == Id) continue;
                // GUID and name are joined with a space, so a conflict word found in either one
                // counts.
                var key = info.Metadata.GUID + " " + info.Metadata.Name;
                // When several plugins match, the name of the last one found is kept.
                foreach (var c in Conflicts)
                    if (key.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0) ConflictingPlugin = info.Metadata.Name;
            }
            // Runs after the scan, so any message it sets replaces a conflict recorded by the
            // scan.
            LinkTrueFinalAscent();
            var harmony = new HarmonyLib.Harmony(Id);
            // PatchAll applies every class marked with HarmonyPatch in this assembly, including
            // Patches above.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Dev-only probe: records which objects move each frame; left out of perf runs.
            if (DevMode && AutoTest.Value.Trim().ToLowerInvariant() != "perf")
                Dev.RootMoveWatch.Install(harmony);
            // Forwards every scene load to the runtime and ignores the load mode.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, _) => SanctuaryRuntime.OnSceneLoaded(scene);
            // The runtime components share the plugin's own GameObject.
            gameObject.AddComponent<Handshake>();
            gameObject.AddComponent<HostWarp>();
            gameObject.AddComponent<FogPace>();
            gameObject.AddComponent<PocketCharms>();
            if (DevMode)
            {
                gameObject.AddComponent<Dev.DevTools>();
                // AutoDriver needs both dev mode and a non-empty AutoTest value.
                if (!string.IsNullOrEmpty(AutoTest.Value)) gameObject.AddComponent<Dev.AutoDriver>();
            }
            // One line sums up the load and adds the conflict, the final-ascent link and dev mode
            // only when they apply.
            Log.LogInfo(Name + " " + Version + " loaded" +
                (ConflictingPlugin != null ? " (inactive: " + ConflictingPlugin + " rewrites the map)" : "") +
                (TfaLinked ? " (FINAL ASCENT biome registered with True Final Ascent)" : "") +
                (DevMode ? " [dev mode]" : ""));
        }

        // Registers the biome with True Final Ascent 2.10+. The plugin's Instance may not
        // be attached yet, so fall back to finding its loaded assembly directly.
        private static void LinkTrueFinalAscent()
        {
            // If the plugin is not installed, this returns without touching ConflictingPlugin or
            // TfaLinked.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.CptPICHU.peak.truefinalascent", out var tfa))
                return;
            // The live instance's assembly is used first. Otherwise the loop keeps the assembly
            // whose simple name matches, the last one if more than one is loaded.
            var asm = tfa.Instance != null ? tfa.Instance.GetType().Assembly : null;
            if (asm == null)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "TrueFinalAscent") asm = a;
            // The biome API (TrueFinalAscent.Api.*) was added in 2.10. An older TFA is
            // present but offers no integration, so say so instead of failing silently.
            if (asm?.GetType("TrueFinalAscent.Api.TfaBiomes") == null)
            {
                // An older plugin with no biome API is recorded as the conflict together with its
                // version, so the load log explains why there is no link.
                ConflictingPlugin = tfa.Metadata.Name + " " + tfa.Metadata.Version
                    + " (no biome API yet: update it to 2.10 or newer)";
                return;
            }
            // Register's return value decides TfaLinked. An exception leaves it false and only its
            // message is logged as a warning.
            try { TfaLinked = Game.TfaBridge.Register(); }
            catch (Exception e) { Log.LogWarning("Could not register with True Final Ascent: " + e.Message); }
            // A false return and a caught exception both end here and record the failed
            // registration as the conflict.
            if (!TfaLinked) ConflictingPlugin = tfa.Metadata.Name + " (biome registration failed)";
        }

        /// <summary>
        /// The order fixes the numeric values, with Auto as 0, even though SecondBiome is the
        /// configured default.
        /// </summary>
        public enum BiomePosition { Auto, SecondBiome, ThirdBiome }
        /// <summary>
        /// Quality levels for GraphicsQuality, ordered from Low to Ultra. High is the bound
        /// default.
        /// </summary>
        public enum Quality { Low, Medium, High, Ultra }
    }
}
