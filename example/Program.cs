// The start: loads the plugin as the mod loader would, starts a client game scene, builds a small
// world that every job acts on, runs frames and prints one line per job.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace HighSeatPlus.Example;

public static class Program
{
    public static void Main()
    {
        Host.Start();
        Console.WriteLine($"start: config file {Host.ConfigFile}");
        Console.WriteLine($"start: \"{Settings.CombineBuildingMeshes.Definition.Key}\" = {Settings.CombineBuildingMeshes.Value}, "
                          + $"\"{Settings.SimplerFarPlayers.Definition.Key}\" = {Settings.SimplerFarPlayers.Value}");
        int patched = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(HighSeatPlus.PluginGuid));
        Console.WriteLine($"start: {patched} game methods patched by the plugin");
        ConfigReload();
        DeltaJob.Run();
        SupportJob.Run();
        MeshJob.Run();
        CrowdJob.Run();
    }

    // Turns a setting off on disk, as a user editing the file would, and waits for it to arrive.
    private static void ConfigReload()
    {
        string text = File.ReadAllText(Host.ConfigFile);
        File.WriteAllText(Host.ConfigFile, text.Replace("Simpler far players = true", "Simpler far players = false"));
        for (int i = 0; i < 50 && Settings.SimplerFarPlayers.Value; i++) System.Threading.Thread.Sleep(100);
        Console.WriteLine($"config reload: edited on disk, \"Simpler far players\" is now {Settings.SimplerFarPlayers.Value}");
        Settings.SimplerFarPlayers.Value = true;
        Host.Run(0.1f);
    }
}
