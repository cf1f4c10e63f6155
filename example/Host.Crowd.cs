// The host's players: made as the game spawns them, with a network view owned by their own peer,
// an animator on the visual, and a cape of cloth with its wind shelter shown as gear.
using MagicaCloth2;
using UnityEngine;

namespace HighSeatPlus.Example;

public static partial class Host
{
    // A player at the position. The local player's view is owned by this session and becomes
    // Player.m_localPlayer; any other is owned by its own peer, numbered by its player id.
    public static Player MakePlayer(long playerId, Vector3 position, bool local = false)
    {
        GameObject root = new("Player");
        // Made inactive, so the player wakes with its parts in place, as a spawned prefab does.
        root.SetActive(false);
        root.transform.position = position;
        long owner = local ? SessionId : playerId;
        root.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID(owner, ++_nextId), m_owner = owner, m_position = position };
        GameObject visual = new("Visual");
        visual.transform.SetParent(root.transform, false);
        visual.AddComponent<Animator>();
        GameObject skirt = new("Skirt");
        skirt.transform.SetParent(visual.transform, false);
        skirt.AddComponent<Cloth>();
        root.AddComponent<VisEquipment>().m_isPlayer = true;
        Player player = root.AddComponent<Player>();
        player.m_playerID = playerId;
        root.SetActive(true);
        if (local) Player.m_localPlayer = player;
        player.m_visEquipment.AttachItem(MakeCape(), null);
        return player;
    }

    // A cape as the game's prefab has it: cloth with the wind shelter beside it.
    public static GameObject MakeCape()
    {
        GameObject cape = new("Cape");
        cape.AddComponent<MagicaCloth>();
        cape.AddComponent<PlayerClothWindShelter>();
        return cape;
    }
}
