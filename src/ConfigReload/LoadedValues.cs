/*
 * Tells whether a config file's text holds exactly the values a ConfigFile has loaded. Matches
 * parses the text into section/key pairs and compares them, by count and by ordinal value, with
 * the bound entries' serialized values plus the ConfigFile's non-public orphaned entries, which
 * are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace ConfigReload;

internal static class LoadedValues
{
    private static readonly PropertyInfo Orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);

    public static bool Matches(ConfigFile config, string content)
    {
        Dictionary<ConfigDefinition, string> onDisk = Parse(content);
        Dictionary<ConfigDefinition, string> loaded = Loaded(config);
        // Null means the orphans could not be read; equal counts plus every parsed key being found
        // below prove the two key sets are equal.
        if (loaded == null || onDisk.Count != loaded.Count)
        {
            return false;
        }
        foreach (KeyValuePair<ConfigDefinition, string> pair in onDisk)
        {
            if (!loaded.TryGetValue(pair.Key, out string current) || !string.Equals(current, pair.Value, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    // OrphanedEntries holds the file's lines that belong to no bound entry: without them, every
    // such line would read as an edit.
    private static Dictionary<ConfigDefinition, string> Loaded(ConfigFile config)
    {
        if (Orphans?.GetValue(config) is not Dictionary<ConfigDefinition, string> extra)
        {
            return null;
        }
        Dictionary<ConfigDefinition, string> all = new(extra);
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
        {
            // A bound entry's serialized value replaces an orphan with the same definition.
            all[pair.Key] = pair.Value.GetSerializedValue();
        }
        return all;
    }

    private static Dictionary<ConfigDefinition, string> Parse(string content)
    {
        Dictionary<ConfigDefinition, string> values = new();
        string section = "";
        foreach (string raw in content.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                // Lines before any header fall in the empty section.
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            int eq = line.IndexOf('=');
            // Skips lines with no '=' or with an empty key, and a repeated key keeps its last
            // value; for example ' Speed = 2 ' under [Move] gives (Move, Speed) = "2".
            if (eq > 0)
            {
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
        return values;
    }
}
