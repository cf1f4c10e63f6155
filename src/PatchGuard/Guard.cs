using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace PatchGuard;

/// <summary>
/// A finalizer on every method the plugin patched: an exception thrown by the plugin's own patches
/// is logged once per method and swallowed, so it never breaks the game. The game's own exceptions
/// go on as they were.
/// </summary>
internal static class Guard
{
    private static ManualLogSource _logger;
    private static Assembly _assembly;
    private static readonly HashSet<MethodBase> Logged = new();

    public static void Install(Harmony harmony, ManualLogSource logger, Assembly assembly)
    {
        _logger = logger;
        _assembly = assembly;
        HarmonyMethod finalizer = new(typeof(Guard).GetMethod(nameof(Finalizer), BindingFlags.Static | BindingFlags.NonPublic));
        // Copied first, because patching adds to what the instance has patched.
        foreach (MethodBase method in harmony.GetPatchedMethods().ToList())
        {
            harmony.Patch(method, finalizer: finalizer);
        }
    }

    /// <summary>
    /// Returning null swallows the exception; returning it lets it go on to the caller.
    /// </summary>
    private static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
    {
        if (__exception == null || !FromPlugin(__exception))
        {
            return __exception;
        }
        lock (Logged)
        {
            if (Logged.Add(__originalMethod))
            {
                _logger.LogWarning($"A patch on {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name} failed; the game goes on without it (logged once): {__exception}");
            }
        }
        return null;
    }

    // Whether the exception passed through a method of the plugin's assembly.
    private static bool FromPlugin(Exception exception)
    {
        StackFrame[] frames = new StackTrace(exception, false).GetFrames() ?? Array.Empty<StackFrame>();
        foreach (StackFrame frame in frames)
        {
            if (frame.GetMethod()?.DeclaringType?.Assembly == _assembly)
            {
                return true;
            }
        }
        return false;
    }
}
