using System.Collections.Generic;
using BepInEx.Bootstrap;
using HighSeatPlus.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HighSeatPlus.Tests;

// The plugin is loaded once for the whole run, as the host loads it; every test class joins this
// collection.
public sealed class PluginFixture
{
    public PluginFixture()
    {
        // A fresh config folder, so every run starts from the defaults.
        BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "highseatplus-tests-" + System.Guid.NewGuid().ToString("N"));
        Host.Start();
        HighSeatPlus.Log.LogEvent += (level, text) => { lock (Lines) Lines.Add(level + ": " + text); };
    }

    // Every line the plugin logged, as "Level: text".
    public static readonly List<string> Lines = new();

    public static int Warnings(string containing)
    {
        lock (Lines) return Lines.FindAll(line => line.StartsWith("Warning") && line.Contains(containing)).Count;
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}
