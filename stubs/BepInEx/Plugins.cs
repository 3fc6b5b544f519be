// Stand-in for the BepInEx loader's plug-in types (BaseUnityPlugin, BepInPlugin, BepInDependency,
// PluginInfo, Paths): a plug-in is a MonoBehaviour that finds its metadata, log and settings here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public Type Type { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        internal static PluginInfo Of(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            return meta == null ? null : new PluginInfo
            {
                Metadata = meta, Type = type,
                Dependencies = type.GetCustomAttributes<BepInDependency>(),
            };
        }
    }

    /// <summary>The folders of the game the loader was started on.</summary>
    public static class Paths
    {
        internal static string GameRootPath;

        public static string BepInExRootPath =>
            Path.Combine(GameRootPath ?? UnityEngine.EngineLoop.GameFolder, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>A plug-in: its metadata comes from its BepInPlugin attribute, its log is named
    /// after it and its settings live in config/&lt;GUID&gt;.cfg.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var type = GetType();
            // Without a BepInPlugin attribute this stub names the log and config file after the
            // type, where BepInEx throws an InvalidOperationException instead.
            var meta = type.GetCustomAttribute<BepInPlugin>();
            Info = meta != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) && info.Type == type
                ? info : PluginInfo.Of(type);
            Logger = new ManualLogSource(meta?.Name ?? type.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? type.Name) + ".cfg"), true, meta);
        }
    }
}
