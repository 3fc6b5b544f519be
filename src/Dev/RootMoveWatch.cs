/*
 * Patches a set of Transform movers with one shared Harmony prefix that, while Watched is set,
 * logs a warning with the caller's stack trace whenever one of them runs on that transform.
 * Install has to run before anything is reported; it patches each listed method it can resolve and
 * skips, with a log line, any target that throws while patching. A private counter caps the output
 * at thirteen warnings.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Finds whatever snaps the boot sanctuary root back to the start: every transform move on it gets a stack trace in the log.
/// </summary>
internal static class RootMoveWatch
{
    /// <summary>
    /// While null the prefix returns at once; moves on any other transform are filtered out by
    /// reference comparison.
    /// </summary>
    public static Transform Watched;
    private static int _logged;

    public static void Install(Harmony h)
    {
        // Harmony fills __instance and __originalMethod by parameter name, so this one prefix can
        // tell which mover fired.
        var prefix = new HarmonyMethod(typeof(RootMoveWatch), nameof(Prefix));
        int n = 0;
        (string, Type[])[] targets =
        {
            ("set_position", null),
            ("set_localPosition", null),
            ("SetPositionAndRotation", new[] { typeof(Vector3), typeof(Quaternion) }),
            ("SetLocalPositionAndRotation", new[] { typeof(Vector3), typeof(Quaternion) }),
            ("SetParent", new[] { typeof(Transform), typeof(bool) }),
            ("set_parent", null),
            ("Translate", new[] { typeof(Vector3), typeof(Space) }),
        };
        foreach (var (name, args) in targets)
        {
            try
            {
                // A null argument list looks the method up by name alone; the others give exact
                // parameter types to pick one overload.
                var m = args == null
                    ? AccessTools.Method(typeof(Transform), name)
                    : AccessTools.Method(typeof(Transform), name, args);
                if (m == null) continue;
                h.Patch(m, prefix: prefix);
                n++;
            }
            catch (Exception e) { Plugin.Log.LogInfo($"root move watch: {name} not patched ({e.Message})"); }
        }
        Plugin.Log.LogInfo($"root move watch: {n} transform setters watched");
    }

    private static void Prefix(Transform __instance, MethodBase __originalMethod)
    {
        // Values 0 through 12 pass this check, so thirteen calls get logged.
        if (Watched == null || _logged > 12 || !ReferenceEquals(__instance, Watched)) return;
        _logged++;
        Plugin.Log.LogWarning($"root move watch: {__originalMethod.Name} on '{__instance.name}' (root now {Watched.position})\n" +
                              Environment.StackTrace);
    }
}
