using System;
using HarmonyLib;
using UnityEngine;

namespace HighSeatPlus.Crowd;

// Runs after every MonoUpdaters.Update: decides a few times a second and steps every frame.
[HarmonyPatch(typeof(MonoUpdaters), nameof(MonoUpdaters.Update))]
internal static class CrowdTick
{
    private const float DecideSeconds = 0.25f;

    private static float _nextDecision;
    /// <summary>
    /// After one exception the tick stays off for the rest of the session.
    /// </summary>
    private static bool _broken;

    private static void Postfix()
    {
        if (_broken)
        {
            return;
        }
        try
        {
            Tick();
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    private static void Tick()
    {
        if (!Settings.SimplerFarPlayers.Value || !Drawing())
        {
            // Turning the setting off restores everyone on the next frame.
            CrowdList.RestoreAll();
            return;
        }
        float now = Time.time;
        if (now >= _nextDecision)
        {
            // The next decision is timed from now, not from the old deadline, so a long frame
            // never triggers several decisions back to back.
            _nextDecision = now + DecideSeconds;
            CrowdDecision.Decide(now);
        }
        CrowdList.StepAll(Time.deltaTime);
    }

    // Not in a world at all (main menu) or no one to appear differently to (dedicated server).
    private static bool Drawing() => ZNet.instance != null && Game.instance != null && !ZNet.instance.IsDedicated();

    private static void Fail(Exception error)
    {
        _broken = true;
        HighSeatPlus.Log.LogWarning(
            "Simpler far players stopped for this session after an error, everyone is drawn in full: " + error);
        // A second error here is dropped, because the first one is already logged.
        try
        {
            CrowdList.RestoreAll();
        }
        catch (Exception)
        {
        }
    }
}
