/*
 * Starts the mod. Awake keeps the logger where other code reaches it, binds the settings and sets
 * up config reloading. It then applies every Harmony patch in this assembly and hands the same
 * Harmony instance to PatchGuard.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace HighSeatPlus
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HighSeatPlus : BaseUnityPlugin
    {
        public const string PluginGuid = "com.HighSeatPlus";
        public const string PluginName = "HighSeatPlus";
        public const string PluginVersion = "0.2.0";

        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            Settings.Bind(Config);
            ConfigReload.ConfigReloader.Setup(Config, Logger, true);
            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            PatchGuard.Guard.Install(harmony, Logger, Assembly.GetExecutingAssembly());
        }
    }
}
