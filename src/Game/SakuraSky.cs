/*
 * A pink day-night profile is derived from a basis profile: a copy is made, its moon dimmed, its
 * four sky and sun gradients replaced with fixed colour keys, and its fog shader parameters
 * overwritten. Make keeps each basis gradient's mode and alpha keys, so only the colours change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Game;

/// Sakura Sky: a copy of the game's day-night profile tuned toward pink --
/// a creamy peach sun, lavender sky tops, pink middles and peach horizons,
/// dimmer moonlight and a pink valley fog.
public static class SakuraSky
{
  /// <summary>
  /// Any string that does not parse yields magenta.
  /// </summary>
  private static Color H(string hex) =>
    ColorUtility.TryParseHtmlString("#" + hex, out Color c) ? c : Color.magenta;

  // a gradient of the given colour keys, keeping the basis' mode and alpha
  private static Gradient Make(Gradient basis, params (float t, string hex)[] keys)
  {
    // Without a basis gradient, blend mode and fully opaque alpha are used.
    var g = new Gradient { mode = basis != null ? basis.mode : GradientMode.Blend };
    var colors = new GradientColorKey[keys.Length];
    for (int i = 0; i < keys.Length; i++)
      colors[i] = new GradientColorKey(H(keys[i].hex), keys[i].t);
    g.SetKeys(colors, basis != null ? basis.alphaKeys
      : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
    return g;
  }

  public static DayNightProfile Build(DayNightProfile basis, float valleyFogHeight)
  {
    if (basis == null) return null;
    // Changes go to the copy, leaving the basis profile unchanged.
    DayNightProfile p = Object.Instantiate(basis);
    p.name = "Sakura Profile";
    p.moonIntensity = basis.moonIntensity * 0.45f;
    // All four gradients start and end with the same night colour at 0.19 and 0.88, and the colour
    // holds at those end keys outside that range.
    p.sunGradient = Make(basis.sunGradient,
      (0.19f, "271735"), (0.24f, "FF7A75"), (0.3f, "FFAE8C"), (0.37f, "FFF0E2"),
      (0.67f, "FFE6D6"), (0.76f, "FFC4B8"), (0.81f, "F08CAA"), (0.88f, "271835"));
    p.skyTopGradient = Make(basis.skyTopGradient,
      (0.19f, "0C002F"), (0.24f, "8664D6"), (0.34f, "A592EE"), (0.62f, "AC96F0"),
      (0.77f, "B08AF0"), (0.85f, "A479FC"), (0.88f, "0C002F"));
    p.skyMidGradient = Make(basis.skyMidGradient,
      (0.19f, "271735"), (0.24f, "FF8EA6"), (0.3f, "FFB8B0"), (0.38f, "FF74B8"),
      (0.66f, "FF70B6"), (0.78f, "FFB0C4"), (0.83f, "E07CA6"), (0.88f, "271835"));
    p.skyBottomGradient = Make(basis.skyBottomGradient,
      (0.19f, "483C8C"), (0.21f, "C26FFF"), (0.3f, "FFB9A8"), (0.41f, "FFB4CC"),
      (0.68f, "FFAFC8"), (0.78f, "FFB2AE"), (0.85f, "FF80C4"), (0.88f, "483C8C"));
    var floats = new List<ShaderParameters>
    {
      new ShaderParameters { parameter = DayNightManager.ShaderParams.BandFogAmount, paramValue = 0.3f },
      new ShaderParameters { parameter = DayNightManager.ShaderParams.SkyFogAmount, paramValue = 0.7f },
    };
    // These assignments replace the arrays outright, so any shader parameters the basis carried
    // are dropped.
    p.globalShaderFloats = floats.ToArray();
    p.globalStaticShaderFloats = new[]
    {
      new ShaderParameters { parameter = DayNightManager.ShaderParams.FogHeight, paramValue = valleyFogHeight },
      new ShaderParameters { parameter = DayNightManager.ShaderParams.FogHeightOffset, paramValue = 0f },
    };
    p.globalStaticShaderColors = new[]
    {
      new ShaderParametersColors { parameter = DayNightManager.ShaderParams.FogColor,
                                   paramValue = new Color(1f, 0.72f, 0.85f, 0f) },
    };
    // An empty array leaves no animated shader floats from the basis.
    p.animatedGlobalShaderFloats = new AnimatedShaderParameters[0];
    return p;
  }
}
