using System.Collections;

namespace SakuraSanctuary.Dev;

/// <summary>
/// The check run of 0.6.0's fixes (modes fix060, fix060grotto, fix060look): the chain ropes, lianas,
/// petal storm and wagasa (FixTest), the grotto (GrottoTest) and the look up the mountain
/// (LookUpProbe). GrottoOnly and LookOnly narrow it to one part.
/// </summary>
public static class Fix060Test
{
    public static bool GrottoOnly;
    public static bool LookOnly;

    public static IEnumerator Run(AutoDriver d)
    {
        if (!GrottoOnly && !LookOnly) { d.Note("fix060: fixes"); yield return FixTest.Run(d); }
        if (!LookOnly) { d.Note("fix060: grotto"); yield return GrottoTest.Run(d); }
        if (!GrottoOnly) { d.Note("fix060: look"); yield return LookUpProbe.Run(d); }
    }
}
