// Stand-in for BepInEx.Bootstrap.Chainloader, the loader itself: started on a game folder with
// the plug-in classes to load, it lists them all, sorts them by their dependencies and puts each
// on its own GameObject kept across scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Takes the plugin types as arguments and drops any type without the attribute or with a GUID
    /// already taken. It then drops, round after round, every plugin whose hard dependency is gone.
    /// Finally it orders the rest depth-first so that present dependencies load first. BepInEx
    /// instead scans plugin assemblies on disk, checks dependency versions and adds every plugin to
    /// one manager GameObject; this stub puts each plugin on its own GameObject.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start(string gameFolder, params Type[] pluginTypes)
        {
            Paths.GameRootPath = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "plugins"));
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            var log = new ManualLogSource("BepInEx");
            PluginInfos.Clear();

            var found = new Dictionary<string, PluginInfo>();
            foreach (var type in pluginTypes)
            {
                var info = PluginInfo.Of(type);
                if (info == null) log.LogWarning($"{type.FullName} has no BepInPlugin attribute; skipped");
                else if (found.ContainsKey(info.Metadata.GUID)) log.LogWarning($"Skipping a second plugin with GUID {info.Metadata.GUID}");
                else found[info.Metadata.GUID] = info;
            }
            // A plug-in whose hard dependency is missing is not loaded, nor are those that need it.
            bool dropped = true;
            while (dropped)
            {
                dropped = false;
                foreach (var info in found.Values.ToList())
                {
                    var missing = info.Dependencies.FirstOrDefault(d =>
                        (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !found.ContainsKey(d.DependencyGUID));
                    if (missing == null) continue;
                    log.LogError($"Could not load [{info.Metadata.Name}]: it needs {missing.DependencyGUID}, which is missing");
                    found.Remove(info.Metadata.GUID);
                    dropped = true;
                }
            }

            // Depth-first order: every dependency that is present (hard or soft) loads first.
            var order = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (order.Contains(info) || !visiting.Add(info.Metadata.GUID)) return;
                foreach (var d in info.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(info);
            }
            foreach (var info in found.Values) Visit(info);

            foreach (var info in order) PluginInfos[info.Metadata.GUID] = info;
            log.LogMessage($"{order.Count} plugin{(order.Count == 1 ? "" : "s")} to load");
            foreach (var info in order)
            {
                log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try { info.Instance = (BaseUnityPlugin)go.AddComponent(info.Type); }
                catch (Exception e) { log.LogError($"Error loading [{info.Metadata.Name}]: {e}"); }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
