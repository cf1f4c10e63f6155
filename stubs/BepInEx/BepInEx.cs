// Stand-in for the BepInEx mod loader: plugins with their own logger and config file, and the
// loader's list of loaded plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // The folder config files go to: the BEPINEX_CONFIG_PATH environment variable, else
        // BepInEx/config under the working folder. The host may set it before loading plugins.
        public static string ConfigPath { get; set; } =
            Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") is { Length: > 0 } path
                ? path
                : System.IO.Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Loads the plugins of the given assemblies, in order, as components of the loader's own
        // object; Unity then calls each plugin's Awake.
        public static void Start(params Assembly[] pluginAssemblies)
        {
            _manager ??= new GameObject("BepInEx_Manager");
            foreach (Assembly assembly in pluginAssemblies)
                foreach (Type type in assembly.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(BepInPlugin), false))
                        _manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        // Each line also goes to this event, so a host can read what a plugin logged.
        public event Action<string, string> LogEvent;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(level, data?.ToString());
        }
    }
}
