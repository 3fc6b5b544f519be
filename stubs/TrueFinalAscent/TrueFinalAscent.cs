// Stand-in for the soft-dependency plug-in True Final Ascent: its BepInEx plug-in class and its
// biome API (TrueFinalAscent.Api). In a final-ascent run it gives each registered biome a segment
// of the island that it replaces, has the host measure the slot, runs the biome's build, installs
// its sky and tells it when the local scout enters and leaves the stage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    [BepInPlugin(Guid, "True Final Ascent", "2.10.0")]
    public class TfaPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.CptPICHU.peak.truefinalascent";
        internal static ManualLogSource Log = new ManualLogSource("True Final Ascent");

        private void Awake()
        {
            Log = Logger;
            Api.TfaBiomes.Clear();
            if (!_hooked) SceneManager.sceneLoaded += (scene, mode) => { if (FinalAscentSetupWindow.Confirmed && !Api.TfaBiomes.IsFinalAscentRun) Api.TfaBiomes.StartFinalAscentRun(); };
            _hooked = true;
            Logger.LogInfo("True Final Ascent 2.10.0 loaded (biome API)");
        }
        private static bool _hooked;
    }

    /// <summary>The run's setup, as its window leaves it: the next island loaded starts a final ascent once confirmed.</summary>
    public static class FinalAscentSetupWindow { public static bool Confirmed, DailyRun; }
    public static class FinalAscentDifficulty { public static int Chosen; }
    public static class FinalAscentSetup
    {
        public static bool ChainOn, RandomVariants;
        public static int ChosenSeed;
        /// <summary>Vanilla stage name to the biome id that takes its place.</summary>
        private static readonly Dictionary<string, string> Swaps = new Dictionary<string, string>();
        public static void SetSwap(string stage, string biomeId) => Swaps[stage] = biomeId;
        public static string SerializeSwaps() => string.Join(";", Swaps.Select(kv => kv.Key + "=" + kv.Value));
    }
}

namespace TrueFinalAscent.Api
{
    /// <summary>A biome another plug-in offers for final-ascent runs.</summary>
    public class TfaBiome
    {
        public string Id;
        public string Version;
        /// <summary>The vanilla biomes (by name) whose segment it may take.</summary>
        public string[] Replaces;
        public int MaxPerRun = 1;
        public Dictionary<string, string> Names;
        public Color Ink;
        /// <summary>Run on the host: a text every player builds the stage from.</summary>
        public Func<TfaBiomeSlot, string> Measure;
        /// <summary>The staged build, run as a coroutine to its end.</summary>
        public Func<TfaBiomeSlot, IEnumerator> Build;
        /// <summary>Called with true when the local scout enters the stage, false when he leaves.</summary>
        public Action<TfaBiomeSlot, bool> PlayersHere;
    }

    /// <summary>The segment a biome was given, and what it builds from.</summary>
    public class TfaBiomeSlot
    {
        public GameObject Root;
        public Campfire StartCampfire;
        public Campfire EndCampfire;
        public GameObject EndCampfireGroup;
        public GameObject VanillaTerrain;
        public ulong Seed;
        public string Measured;
        /// <summary>The slot's day/night profile; the one left here after the build is installed.</summary>
        public DayNightProfile Sky;
        public bool OwnWeatherAllowed = true;
    }

    public static class TfaBiomes
    {
        private static readonly List<TfaBiome> Registered = new List<TfaBiome>();
        private static MapHandler _placedOn;
        private static bool _hooked;

        public static bool IsFinalAscentRun { get; private set; }

        /// <summary>A fresh load of the plug-in: no biomes, no run.</summary>
        internal static void Clear()
        {
            Registered.Clear();
            IsFinalAscentRun = false;
            _placedOn = null;
        }

        /// <summary>Accepts a biome with an id (not yet taken), a measurement and a build.</summary>
        public static bool Register(TfaBiome biome)
        {
            if (biome == null || string.IsNullOrEmpty(biome.Id) || biome.Measure == null || biome.Build == null
                || Registered.Exists(b => b.Id == biome.Id))
                return false;
            Registered.Add(biome);
            TfaPlugin.Log.LogInfo($"Biome '{biome.Id}' {biome.Version} registered (replaces {string.Join("/", biome.Replaces ?? new string[0])})");
            return true;
        }

        /// <summary>Starts a final-ascent run: the loaded island (and each one loaded after) gives
        /// the registered biomes their segments.</summary>
        public static void StartFinalAscentRun()
        {
            IsFinalAscentRun = true;
            if (!_hooked)
            {
                SceneManager.sceneLoaded += (scene, mode) => Place();
                _hooked = true;
            }
            Place();
        }

        private static void Place()
        {
            var mh = Singleton<MapHandler>.Instance;
            if (!IsFinalAscentRun || mh == null || mh == _placedOn || mh.segments == null) return;
            _placedOn = mh;
            var taken = new HashSet<int>();
            foreach (var biome in Registered)
            {
                int uses = 0;
                for (int i = 1; i < mh.segments.Length && uses < biome.MaxPerRun; i++)
                {
                    var seg = mh.segments[i];
                    if (seg == null || taken.Contains(i) || (biome.Replaces != null && Array.IndexOf(biome.Replaces, seg.biome.ToString()) < 0))
                        continue;
                    var slot = new TfaBiomeSlot
                    {
                        Root = new GameObject("FinalAscent_" + biome.Id),
                        StartCampfire = mh.segments[i - 1].segmentCampfire?.GetComponentInChildren<Campfire>(true),
                        EndCampfire = seg.segmentCampfire?.GetComponentInChildren<Campfire>(true),
                        EndCampfireGroup = seg.segmentCampfire,
                        VanillaTerrain = seg.segmentParent,
                        Seed = SeedFor(SceneManager.GetActiveScene().name, i),
                        Sky = seg.dayNightProfile,
                    };
                    if (slot.StartCampfire == null || slot.EndCampfire == null)
                    {
                        TfaPlugin.Log.LogWarning($"Segment {i} ({seg.biome}) has no campfires; '{biome.Id}' not placed there");
                        UnityEngine.Object.Destroy(slot.Root);
                        continue;
                    }
                    taken.Add(i);
                    uses++;
                    string title = biome.Names != null && biome.Names.TryGetValue("en", out var en) ? en : biome.Id;
                    TfaPlugin.Log.LogInfo($"FINAL ASCENT: {title} takes segment {i} ({seg.biome}), seed {slot.Seed:X16}");
                    slot.Root.AddComponent<TfaStage>().Begin(biome, slot, seg);
                }
            }
        }

        private static ulong SeedFor(string scene, int segment)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in scene + "/" + segment) { h ^= c; h *= 1099511628211UL; }
            return h;
        }
    }

    /// <summary>One stage on its slot's root: measures (host), builds, installs the result in the
    /// segment, then watches whether the local scout is on the stretch between its campfires.</summary>
    internal sealed class TfaStage : MonoBehaviour
    {
        private TfaBiome _biome;
        private TfaBiomeSlot _slot;
        private MapHandler.MapSegment _segment;
        private bool _built;
        private bool _here;

        internal void Begin(TfaBiome biome, TfaBiomeSlot slot, MapHandler.MapSegment segment)
        {
            _biome = biome;
            _slot = slot;
            _segment = segment;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                try { _slot.Measured = _biome.Measure(_slot); }
                catch (Exception e) { TfaPlugin.Log.LogError($"'{_biome.Id}' could not measure its slot: {e}"); }
            }
            IEnumerator build;
            try { build = _biome.Build(_slot); }
            catch (Exception e) { TfaPlugin.Log.LogError($"'{_biome.Id}' build failed: {e}"); yield break; }
            while (true)
            {
                try
                {
                    if (build == null || !build.MoveNext()) break;
                }
                catch (Exception e)
                {
                    TfaPlugin.Log.LogError($"'{_biome.Id}' build failed: {e}");
                    yield break;
                }
                yield return build.Current;
            }
            // The segment now shows the stage under its sky; the vanilla terrain is put away.
            _segment._segmentParent = _slot.Root;
            if (_slot.Sky != null) _segment._dayNightProfile = _slot.Sky;
            if (_slot.VanillaTerrain != null) _slot.VanillaTerrain.SetActive(false);
            _built = true;
            TfaPlugin.Log.LogInfo($"FINAL ASCENT: '{_biome.Id}' stage ready");
        }

        private void Update()
        {
            if (!_built || _slot.StartCampfire == null || _slot.EndCampfire == null) return;
            var c = Character.localCharacter;
            bool here = false;
            if (c != null)
            {
                Vector3 a = _slot.StartCampfire.transform.position, ab = _slot.EndCampfire.transform.position - a;
                float along = Vector3.Dot(c.Center - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f);
                here = along > 0f && along <= 1f;
            }
            if (here == _here) return;
            _here = here;
            _biome.PlayersHere?.Invoke(_slot, here);
        }
    }
}
