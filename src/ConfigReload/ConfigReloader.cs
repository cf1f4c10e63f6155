using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ConfigReload;

/// <summary>
/// Loads an edit of the config file on disk into the settings while the game runs. A file that
/// holds exactly what is loaded, such as the plugin's own save, is not reloaded.
/// </summary>
internal static class ConfigReloader
{
    /// <summary>
    /// Kept here so the watchers live as long as the game.
    /// </summary>
    private static readonly List<FileSystemWatcher> Watchers = new();

    public static void Setup(ConfigFile config, ManualLogSource logger, bool logReloads)
    {
        string path = config.ConfigFilePath;
        FileSystemWatcher watcher = new(Path.GetDirectoryName(path), Path.GetFileName(path));
        // An editor may write the file in place or write a copy and rename it over the file.
        watcher.Changed += (_, _) => Changed(config, logger, logReloads);
        watcher.Created += (_, _) => Changed(config, logger, logReloads);
        watcher.Renamed += (_, _) => Changed(config, logger, logReloads);
        watcher.EnableRaisingEvents = true;
        Watchers.Add(watcher);
    }

    // Runs on the watcher's thread, so nothing may escape it.
    private static void Changed(ConfigFile config, ManualLogSource logger, bool logReloads)
    {
        // One change often raises several events; the lock lets them run one at a time.
        lock (config)
        {
            try
            {
                string content = File.ReadAllText(config.ConfigFilePath);
                if (LoadedValues.Matches(config, content))
                {
                    return;
                }
                config.Reload();
                if (logReloads)
                {
                    logger.LogInfo("Reloaded the settings from " + config.ConfigFilePath);
                }
            }
            catch (Exception e)
            {
                logger.LogWarning("Could not reload the settings from " + config.ConfigFilePath + ": " + e.Message);
            }
        }
    }
}
