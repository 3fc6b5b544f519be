using System;
using System.IO;
using BepInEx.Bootstrap;
using Photon.Pun;
using SakuraSanctuary;
using SakuraSanctuary.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The host's part for the tests, as the example plays it: a fresh game folder, the engine
/// and game stand-ins, the plug-in loaded by the loader, then an island.</summary>
static class TestHost
{
    public static string Folder;

    /// <summary>Starts from nothing: an empty game folder (default settings, or the given .cfg text),
    /// a reset engine, an offline room, the plug-in (and the given plug-ins) loaded.</summary>
    public static void Boot(string settings = null, bool devFile = false, params Type[] others) => Boot(settings, devFile ? "" : null, others);

    /// <summary>The same, with the dev file holding the given text (no dev file when null).</summary>
    public static void Boot(string settings, string dev, params Type[] others)
    {
        Folder = Path.Combine(Path.GetTempPath(), "sakura-tests");
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        if (settings != null) File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Id + ".cfg"), settings);
        if (dev != null) File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "SakuraSanctuary.Dev.cfg"), dev);
        // A fresh engine forgets the plug-in's scene hook; its patches are taken off so that its
        // Awake patches the game once, as in a new process.
        new HarmonyLib.Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        // Its Awake sets these only when it finds the other plug-ins; a new process starts without.
        Plugin.TfaLinked = false;
        Plugin.ConflictingPlugin = null;
        EngineLoop.Reset();
        EngineLoop.GameFolder = Folder;
        PhotonNetwork.OfflineMode = true;
        GameStandIn.Install();
        var types = new Type[others.Length + 1];
        types[0] = typeof(Plugin);
        others.CopyTo(types, 1);
        Chainloader.Start(Folder, types);
    }

    private static SanctuaryState _shared;

    /// <summary>One island with the default settings, built once and shared by the tests that only
    /// look at it (a build takes tens of seconds); built anew after a test booted again.</summary>
    public static SanctuaryState Shared()
    {
        if (_shared == null || _shared.Root == null || SanctuaryRuntime.Current != _shared)
        {
            Boot();
            _shared = Island();
        }
        return _shared;
    }

    /// <summary>Loads island Level_N and runs its first seconds; answers the sanctuary, if any.</summary>
    public static SanctuaryState Island(int level = 17, float seconds = 2f)
    {
        SceneManager.LoadScene("Level_" + level);
        EngineLoop.Run(seconds);
        return SanctuaryRuntime.Current;
    }
}
