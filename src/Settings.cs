/*
 * Binds two switches, both on by default, under one General section; BepInEx writes each
 * description into the config file. Bind must run before either entry is read, because both stay
 * null until then.
 */
using BepInEx.Configuration;

namespace HighSeatPlus
{
    internal static class Settings
    {
        private const string General = "1 - General";

        public static ConfigEntry<bool> CombineBuildingMeshes;
        public static ConfigEntry<bool> SimplerFarPlayers;

        public static void Bind(ConfigFile config)
        {
            CombineBuildingMeshes = config.Bind(General, "Combine building meshes", true,
                "A building that has settled is drawn as a few combined meshes instead of one per piece; a piece that is placed, removed, damaged or repaired is split back out. Colliders and everything the game checks stay as they are.");
            SimplerFarPlayers = config.Bind(General, "Simpler far players", true,
                "Players beyond the nearest few are drawn without cloth and animate less often. Nobody is ever hidden, and party members and anyone near enough to fight are always drawn in full.");
        }
    }
}
