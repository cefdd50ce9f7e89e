// Stand-in for the mod loader (BepInEx 5): its folders, the plug-in base class and attributes, the chainloader that
// loads plug-ins into the running game, its log, and its Harmony fork's PatchAll(Type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // The loader's folders, all under the game folder.
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");

        internal static void SetGameRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            foreach (string path in new[] { ConfigPath, PluginPath, PatcherPluginPath }) Directory.CreateDirectory(path);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Each plug-in gets a log of its own name and its settings file, BepInEx/config/<GUID>.cfg.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Loads the plug-in types in the order given into the game in `gameFolder`: every one is listed first, then
        // each is created on the one hidden manager object.
        public static void Start(string gameFolder, params Type[] plugins)
        {
            Paths.SetGameRoot(gameFolder);
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (Type type in plugins)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            }
            foreach (Type type in plugins)
            {
                PluginInfo info = PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID];
                log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                catch (Exception e) { log.LogError($"Error loading [{info.Metadata.Name}]: {e}"); }
            }
            log.LogInfo($"Chainloader startup complete. {PluginInfos.Count} plugins loaded.");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        // Lines such as "[Info   :Name] text" on the console.
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace HarmonyLib
{
    // The loader's Harmony fork patches one class with PatchAll(Type); Lib.Harmony does the same through its class
    // processor.
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
