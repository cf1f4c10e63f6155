// Stand-in for Unity's player loop: the engine calls Awake when a behaviour is added to an active
// object, Start before its first Update, Update once a frame on enabled behaviours of active
// objects and OnDestroy when it is destroyed. The host drives frames through Frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class PlayerLoop
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static readonly List<MonoBehaviour> Live = new();
    private static readonly HashSet<MonoBehaviour> Awoken = new();
    private static readonly HashSet<MonoBehaviour> Started = new();

    // Advances the clock by deltaTime and runs one frame.
    public static void Frame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        foreach (MonoBehaviour behaviour in Live.ToArray())
        {
            if (behaviour == null || !behaviour.isActiveAndEnabled || !Awoken.Contains(behaviour)) continue;
            if (Started.Add(behaviour)) Call(behaviour, "Start");
            if (behaviour != null && behaviour.isActiveAndEnabled) Call(behaviour, "Update");
        }
        Animator.EvaluateAll(deltaTime);
    }

    // Runs frames for the given seconds of game time.
    public static void Run(float seconds, float deltaTime = 1f / 30f)
    {
        for (float done = 0f; done < seconds; done += deltaTime) Frame(deltaTime);
    }

    internal static void Added(Component component)
    {
        if (component is not MonoBehaviour behaviour) return;
        Live.Add(behaviour);
        if (behaviour.gameObject.activeInHierarchy) Wake(behaviour);
    }

    internal static void WakeAll(GameObject root)
    {
        if (!root.activeInHierarchy) return;
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(false))
            if (!Awoken.Contains(behaviour)) Wake(behaviour);
    }

    internal static void Removed(Component component)
    {
        if (component is not MonoBehaviour behaviour || !Live.Remove(behaviour)) return;
        // Only a behaviour that woke gets OnDestroy, as in Unity.
        if (Awoken.Remove(behaviour)) Call(behaviour, "OnDestroy");
        Started.Remove(behaviour);
    }

    private static void Wake(MonoBehaviour behaviour)
    {
        Awoken.Add(behaviour);
        Call(behaviour, "Awake");
    }

    private static void Call(MonoBehaviour behaviour, string message)
    {
        for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            MethodInfo method = type.GetMethod(message, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) continue;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return;
        }
    }
}

public static class Debug
{
    public static void LogException(Exception exception) => Console.WriteLine(exception);
}
