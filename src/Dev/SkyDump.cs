/*
 * Writes a text report of sky and lighting settings to skydump.txt after a two-second wait. Each
 * main segment, then each variant segment, goes through the local Do, which prints a profile's sun
 * and moon intensities, five gradients and global shader parameters. A profile already printed
 * gets only a back-reference through the shared seen set. The report ends with the day-night
 * manager's current state, when one exists, and the global render settings.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Dev;

/// <summary>Writes the day/night profiles of every map segment and variant to a file, for checking the sky.</summary>
public static class SkyDump
{
    /// <summary>
    /// Color keys print as time:#RRGGBB, then after "| a" the alpha keys as time:alpha, e.g.
    /// "0.00:#FF8800  1.00:#FFFFFF  | a 0.00:1.00".
    /// </summary>
    private static string G(Gradient g) => g == null ? "null" :
        string.Join("  ", g.colorKeys.Select(k => $"{k.time:F2}:#{ColorUtility.ToHtmlStringRGB(k.color)}")) +
        "  | a " + string.Join(" ", g.alphaKeys.Select(k => $"{k.time:F2}:{k.alpha:F2}"));

    public static IEnumerator Run(AutoDriver d)
    {
        yield return new WaitForSecondsRealtime(2f);
        var map = Singleton<MapHandler>.Instance;
        var sb = new StringBuilder();
        var seen = new System.Collections.Generic.HashSet<DayNightProfile>();
        void Do(string label, MapHandler.MapSegment s)
        {
            var p = s.dayNightProfile;
            // HashSet.Add returns false for a profile seen before, so a profile shared by several
            // segments is written out in full once.
            if (p == null || !seen.Add(p)) { sb.AppendLine(label + ": " + (p == null ? "no profile" : "(same as above) " + p.name)); return; }
            sb.AppendLine($"## {label}: {p.name}  sun {p.sunIntensity} moon {p.moonIntensity}");
            sb.AppendLine("  sun    " + G(p.sunGradient));
            sb.AppendLine("  top    " + G(p.skyTopGradient));
            sb.AppendLine("  mid    " + G(p.skyMidGradient));
            sb.AppendLine("  bottom " + G(p.skyBottomGradient));
            sb.AppendLine("  fog    " + G(p.fogGradient));
            if (p.globalShaderFloats != null) foreach (var f in p.globalShaderFloats) sb.AppendLine($"  float  {f.parameter} = {f.paramValue}");
            if (p.globalStaticShaderFloats != null) foreach (var f in p.globalStaticShaderFloats) sb.AppendLine($"  static {f.parameter} = {f.paramValue}");
            if (p.globalStaticShaderColors != null) foreach (var f in p.globalStaticShaderColors) sb.AppendLine($"  color  {f.parameter} = #{ColorUtility.ToHtmlStringRGBA(f.paramValue)}");
            // Animated floats print each curve key as time:value.
            if (p.animatedGlobalShaderFloats != null) foreach (var f in p.animatedGlobalShaderFloats)
                    sb.AppendLine($"  anim   {f.parameter} = " + string.Join(" ", f.paramValue.keys.Select(k => $"{k.time:F2}:{k.value:F2}")));
        }
        for (int i = 0; i < map.segments.Length; i++)
            Do($"segment {i} {map.segments[i].biome}", map.segments[i]);
        if (map.variantSegments != null)
            for (int i = 0; i < map.variantSegments.Length; i++)
                Do($"variant {i} {map.variantSegments[i].biome}", map.variantSegments[i]);
        var dn = DayNightManager.instance;
        // A missing sun light leaves its intensity and color blank.
        if (dn != null) sb.AppendLine($"day-night: timeOfDay {dn.timeOfDay} normalized {dn.timeOfDayNormalized:F3} sun {dn.sun?.intensity} {dn.sun?.color} dayStart {dn.dayStart} dayEnd {dn.dayEnd}");
        sb.AppendLine($"render: ambient {RenderSettings.ambientMode} sky {RenderSettings.ambientSkyColor} fog {RenderSettings.fog} {RenderSettings.fogColor} skybox {(RenderSettings.skybox != null ? RenderSettings.skybox.shader.name : "none")}");
        // The file is overwritten on each run.
        File.WriteAllText(Path.Combine(Shots.Folder, "skydump.txt"), sb.ToString());
        d.Note("sky dump written");
    }
}
