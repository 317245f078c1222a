// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its Info,
// Logger and Config, and the chainloader that loads every plug-in DLL in BepInEx/plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }

        /// <summary>The loader loads a dependency first when it is there; a missing one is no error.</summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            // The Flags argument is ignored here, so a missing hard dependency is skipped like a
            // soft one, unlike BepInEx, which does not load a plug-in whose hard dependency is
            // missing.
            this.DependencyGUID = DependencyGUID;
        }
    }

    public class PluginInfo
    {
        /// <summary>
        /// This PluginInfo carries only Location, unlike BepInEx's, which also holds the plug-in's
        /// Metadata and its Instance.
        /// </summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
        public static string PluginPath { get { return Path.Combine(GameRootPath, "BepInEx", "plugins"); } }

        internal static void SetGameRoot(string path) { GameRootPath = Path.GetFullPath(path); }
    }

    /// <summary>Loads the plug-ins, dependencies first, onto one manager object that lives for the whole game.</summary>
    public static class Chainloader
    {
        public static void Start(string gameRootPath)
        {
            Paths.SetGameRoot(gameRootPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var log = new ManualLogSource("BepInEx");
            var plugins = new Dictionary<string, Type>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
            {
                try
                {
                    foreach (var t in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                    {
                        var meta = t.GetCustomAttribute<BepInPlugin>();
                        if (meta != null) plugins[meta.GUID] = t;
                    }
                }
                catch (Exception e) { log.LogError("Could not load " + dll + ": " + e.Message); }
            }
            log.LogInfo(plugins.Count + " plugins to load");

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = new HashSet<string>();
            void Load(string guid)
            {
                if (!plugins.TryGetValue(guid, out var type) || !loaded.Add(guid)) return;
                foreach (var dep in type.GetCustomAttributes<BepInDependency>()) Load(dep.DependencyGUID);
                var meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                manager.AddComponent(type);
            }
            foreach (var guid in plugins.Keys.ToList()) Load(guid);
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data); }
    }
}
