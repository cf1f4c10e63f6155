/*
 * Checks what the plugin does at start: it binds both settings to the config file and patches game
 * methods with a guard finalizer. Edits made to the file on disk are reloaded, but the plugin's
 * own saves are not. The tests count "Reloaded the settings" lines in PluginFixture.Lines to see
 * whether a reload happened, sleeping while the watcher catches up. The last test checks that the
 * guard swallows a plugin fault and logs it once, while a fault in the game's own code still
 * throws.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using HighSeatPlus.Example;
using UnityEngine;
using Xunit;

namespace HighSeatPlus.Tests;

[Collection("Plugin")]
public sealed class StartTests
{
    /// <summary>
    /// Log prefix whose count shows whether a reload happened.
    /// </summary>
    private const string Reloaded = "Info: Reloaded the settings";

    [Fact]
    public void StartBindsBothSettingsAndPatchesTheGameWithTheGuard()
    {
        string text = File.ReadAllText(Host.ConfigFile);
        Assert.True(Settings.CombineBuildingMeshes.Value);
        Assert.Equal(true, Settings.SimplerFarPlayers.DefaultValue);
        Assert.Contains("[1 - General]", text);
        Assert.Contains("Combine building meshes = true", text);
        Assert.Contains("Simpler far players = ", text);
        // Each of these game methods must have a patch owned by the plugin and exactly one
        // finalizer, the guard.
        foreach (MethodBase method in new MethodBase[]
                 {
                     AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateSupport)),
                     AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
                     AccessTools.Method(typeof(MonoUpdaters), nameof(MonoUpdaters.Update)),
                     AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake))
                 })
        {
            Patches patches = Harmony.GetPatchInfo(method);
            Assert.Contains(HighSeatPlus.PluginGuid, patches.Owners);
            Assert.Single(patches.Finalizers);
        }
    }

    [Fact]
    public void AnEditOnDiskIsLoadedButTheOwnSaveIsNot()
    {
        string original = File.ReadAllText(Host.ConfigFile);
        try
        {
            // Changing the value on disk must reach the bound setting through a reload.
            Edit(original.Replace("Simpler far players = true", "Simpler far players = false"));
            Assert.False(Settings.SimplerFarPlayers.Value);
            // The plugin's own save writes exactly what is loaded.
            Assert.Equal(0, AfterSave(() => Settings.SimplerFarPlayers.Value = true));
            // A key no entry is bound to is an edit once, and then part of every save.
            Edit(File.ReadAllText(Host.ConfigFile) + "[2 - Other]\nUnused = 5\n");
            // The unbound key is carried into later saves, and those saves still cause no reload.
            Assert.Equal(0, AfterSave(() => Settings.SimplerFarPlayers.Value = false));
            Assert.Contains("Unused = 5", File.ReadAllText(Host.ConfigFile));
        }
        finally
        {
            // The original file and value come back even if an assert failed.
            Edit(original);
            Settings.SimplerFarPlayers.Value = true;
        }
    }

    [Fact]
    public void TheGuardSwallowsThePluginsFaultOnceButNotTheGames()
    {
        MethodInfo forget = AccessTools.Method(typeof(HeldCopies), nameof(HeldCopies.Forget));
        Harmony harmony = new("tests.fault");
        // The prefix throws whenever HeldCopies.Forget runs, which the warning below expects under
        // ZDOMan.HandleDestroyedZDO.
        harmony.Patch(forget, prefix: new HarmonyMethod(typeof(StartTests), nameof(Fault)));
        try
        {
            ZDOMan.instance.HandleDestroyedZDO(new ZDOID(5, 5));
            ZDOMan.instance.HandleDestroyedZDO(new ZDOID(5, 6));
            // Two faulting calls add only one warning.
            Assert.Equal(1, PluginFixture.Warnings("ZDOMan.HandleDestroyedZDO failed"));
        }
        finally
        {
            // Only patches made under the test's own id are removed.
            harmony.UnpatchAll("tests.fault");
        }
        GameObject broken = new("door without an animator");
        Door door = broken.AddComponent<Door>();
        // A door without an animator throws from the game's code, and the guard lets that
        // exception through.
        Assert.Throws<NullReferenceException>(() => door.SetState(1));
        UnityEngine.Object.Destroy(broken);
    }

    private static void Fault() => throw new InvalidOperationException("a fault in the plugin");

    // Writes the file as an editor would and waits for the reload.
    private static void Edit(string text)
    {
        int before = Count(Reloaded);
        File.WriteAllText(Host.ConfigFile, text);
        // The file is polled every 50 ms, up to 100 times, about 5 s, for the reload line.
        for (int i = 0; i < 100 && Count(Reloaded) == before; i++) Thread.Sleep(50);
        Assert.True(Count(Reloaded) > before, "the edit was not reloaded");
        Thread.Sleep(300);
    }

    // How many reloads follow a save made in code.
    private static int AfterSave(Action save)
    {
        int before = Count(Reloaded);
        save();
        // One second is allowed for any reload the save might cause. The difference in count is
        // returned.
        Thread.Sleep(1000);
        return Count(Reloaded) - before;
    }

    private static int Count(string prefix)
    {
        // The list is read under its own lock, because log lines can be appended while the count
        // runs.
        lock (PluginFixture.Lines) return PluginFixture.Lines.FindAll(line => line.StartsWith(prefix)).Count;
    }
}
