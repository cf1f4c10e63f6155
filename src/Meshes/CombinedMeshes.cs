/*
 * Runs the combining work once a frame from a single component. Tick compares the setting, and
 * whether this is a dedicated server, with Active, and calls TurnOn or TurnOff only when the two
 * differ. While active, Work inspects pending pieces, settles queued groups and sweeps built
 * groups. Any exception escaping Tick goes to Fail, which sets _failed for good: Update then does
 * nothing, Attach adds no new component, and TurnOff clears every group and the registry.
 * OnDestroy tears down the shared static state only for the instance that Awake recorded last.
 */
using System;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// Drives the combined building meshes once a frame: turns them on and off with the setting, and hands
// every piece back to the game after an error.
internal sealed class CombinedMeshes : MonoBehaviour
{
    public const float SettleSeconds = 5f;

    private const int InspectPerFrame = 16;
    private const int GroupsPerFrame = 8;
    private const int VerticesPerFrame = 24_000;
    private const int SweepPartsPerFrame = 48;
    private const string ContainerName = "HighSeatPlus combined meshes";

    private static CombinedMeshes _instance;
    private static bool _failed;

    public static bool Active { get; private set; }
    public static Transform Container { get; private set; }

    public static void Attach(GameObject host)
    {
        if (_instance == null && !_failed) host.AddComponent<CombinedMeshes>();
    }

    public static void Fail(Exception error)
    {
        if (_failed) return;
        // Set before TurnOff runs, so Update stops ticking and a second Fail returns at once.
        _failed = true;
        HighSeatPlus.Log.LogWarning($"Combined building meshes stopped after an error; every piece is drawn by the game again. {error}");
        try { TurnOff(); }
        catch (Exception e) { HighSeatPlus.Log.LogWarning($"Could not hand every piece back: {e.Message}"); }
    }

    private void Awake() => _instance = this;

    private void Update()
    {
        if (_failed) return;
        try { Tick(); }
        catch (Exception e) { Fail(e); }
    }

    private void Tick()
    {
        // A dedicated server draws nothing, so nothing is combined there.
        var active = Settings.CombineBuildingMeshes.Value && (ZNet.instance == null || !ZNet.instance.IsDedicated());
        // Switching only on a change means AddAll and Clear run once per switch, not every frame.
        if (active != Active)
        {
            if (active) TurnOn();
            else TurnOff();
        }
        if (Active) Work(Time.time);
    }

    /// <summary>
    /// LOD cutoffs are refreshed first, then up to 16 pending pieces are inspected, then up to 8
    /// queued groups share one 24,000-vertex budget, and last about 48 parts are swept.
    /// </summary>
    private static void Work(float now)
    {
        if (GroupLod.Refresh(now)) CellGroups.RefreshLods();
        PieceRegistry.ProcessPending(now, InspectPerFrame);
        CellGroups.Process(now, GroupsPerFrame, VerticesPerFrame);
        CellGroups.Sweep(SweepPartsPerFrame);
    }

    private static void TurnOn()
    {
        // The container survives TurnOff, so turning back on reuses it; only OnDestroy destroys
        // it.
        if (Container == null) Container = new GameObject(ContainerName).transform;
        Active = true;
        PieceRegistry.AddAll();
    }

    private static void TurnOff()
    {
        Active = false;
        CellGroups.Clear();
        PieceRegistry.Clear();
    }

    private void OnDestroy()
    {
        // Awake overwrites _instance, so an older component that is destroyed later leaves the
        // shared state alone.
        if (_instance != this) return;
        _instance = null;
        try { TurnOff(); }
        catch (Exception e) { HighSeatPlus.Log.LogWarning($"Combined building meshes did not close cleanly: {e.Message}"); }
        if (Container != null) Destroy(Container.gameObject);
        Container = null;
        GroupLod.Reset();
        RenderRules.Clear();
        LodLayouts.Clear();
    }
}
