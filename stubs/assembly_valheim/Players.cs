// Stand-in for the game's players and frame updaters (assembly_valheim): players with their
// animator, gear and network view, the game with its player profile, the main camera, and
// MonoUpdaters, which runs the game's own per-frame work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    public ZNetView m_nview;
    public Animator m_animator;
    public VisEquipment m_visEquipment;
    public long m_playerID;
    public GameObject m_placementGhost;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentsInChildren<Animator>(true) is { Length: > 0 } animators ? animators[0] : null;
        m_visEquipment = GetComponent<VisEquipment>();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;

    public static bool IsPlacementGhost(GameObject obj) =>
        m_localPlayer != null && m_localPlayer.m_placementGhost != null && obj == m_localPlayer.m_placementGhost;
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;

    // Shows gear as the game does: the item goes under the joint (the player itself when none is
    // given), then the LOD group is updated to take in the item's renderers.
    public void AttachItem(GameObject item, Transform joint)
    {
        item.transform.SetParent(joint != null ? joint : transform, false);
        UpdateLodgroup();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLodgroup()
    {
    }
}

public class PlayerClothWindShelter : MonoBehaviour
{
}

public class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

// The game's frame updater: each frame it runs the work the game spreads over its objects, such as
// each piece's support check about once a second.
public class MonoUpdaters : MonoBehaviour
{
    private const float SupportSeconds = 1f;

    private float m_nextSupport;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Time.time < m_nextSupport) return;
        m_nextSupport = Time.time + SupportSeconds;
        foreach (WearNTear piece in WearNTear.GetAllInstances().ToArray())
            if (piece != null) piece.UpdateSupport();
    }
}
