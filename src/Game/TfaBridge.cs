/*
 * Adapts the sakura biome to TrueFinalAscent. Register passes the biome definition to TfaBiomes,
 * and the measure and build callbacks convert each slot into a TfaStage before handing off to
 * SanctuaryTfa. Player presence goes to SanctuaryRuntime together with the slot's own-weather
 * flag.
 */
using TrueFinalAscent.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Game;

/// Everything that touches TrueFinalAscent's API lives behind this one type.
internal static class TfaBridge
{
    public const string Guid = "com.DortaTra.peak.truefinalascent";
    public static bool IsFinalAscentRun => TfaBiomes.IsFinalAscentRun;

    /// Registers the sakura biome, replacing Tropics and Roots at most once per run.
    public static bool Register() => TfaBiomes.Register(new TfaBiome
    {
        Id = "sakura",
        Version = "0.6.1-g9-m2",
        Replaces = new[] { "Tropics", "Roots" },
        MaxPerRun = 1,
        Names = new() { ["en"] = "Sakura Sanctuary", ["de"] = "Sakura-Heiligtum", ["cn"] = "樱花圣域" },
        Ink = new Color(1.0f, 0.62f, 0.76f),
        Measure = slot => SanctuaryTfa.Measure(Stage(slot)),
        Build = slot => SanctuaryTfa.Build(Stage(slot)),
        PlayersHere = (slot, here) => SanctuaryRuntime.TfaPlayersHere(here, slot.OwnWeatherAllowed),
    });

    /// <summary>
    /// SetSky writes back into the slot, so a sky chosen while staging lands on the slot itself.
    /// </summary>
    private static TfaStage Stage(TfaBiomeSlot slot) => new()
    {
        Root = slot.Root, EndGroup = slot.EndCampfireGroup, VanillaTerrain = slot.VanillaTerrain,
        Start = slot.StartCampfire, End = slot.EndCampfire, Seed = slot.Seed,
        Measured = slot.Measured, Sky = slot.Sky, SetSky = sky => slot.Sky = sky,
        OwnWeather = slot.OwnWeatherAllowed,
    };
}
