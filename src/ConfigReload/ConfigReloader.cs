using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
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
    /// A file is read this long after its last change event, so a file still being written is
    /// not read half way.
    /// </summary>
    private const int QuietMilliseconds = 250;

    /// <summary>
    /// Kept here so the watchers and their timers live as long as the game.
    /// </summary>
    private static readonly List<IDisposable> Kept = new();

    public static void Setup(ConfigFile config, ManualLogSource logger, bool logReloads)
    {
        string path = config.ConfigFilePath;
        Timer quiet = new(_ => Changed(config, logger, logReloads));
        FileSystemWatcher watcher = new(Path.GetDirectoryName(path), Path.GetFileName(path));
        // An editor may write the file in place or write a copy and rename it over the file. Each
        // event starts the wait again.
        watcher.Changed += (_, _) => quiet.Change(QuietMilliseconds, Timeout.Infinite);
        watcher.Created += (_, _) => quiet.Change(QuietMilliseconds, Timeout.Infinite);
        watcher.Renamed += (_, _) => quiet.Change(QuietMilliseconds, Timeout.Infinite);
        watcher.EnableRaisingEvents = true;
        Kept.Add(watcher);
        Kept.Add(quiet);
    }

    // Runs on the timer's thread, so nothing may escape it.
    private static void Changed(ConfigFile config, ManualLogSource logger, bool logReloads)
    {
        // The lock keeps two checks from running at once.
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
