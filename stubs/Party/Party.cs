// Stand-in for the Party mod: a plugin "com.Party" whose API answers whether two players share a
// party, from the parties the host forms.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Party
{
    [BepInPlugin("com.Party", "Party", "1.0.0")]
    public class PartyPlugin : BaseUnityPlugin
    {
    }
}

namespace Party.Api
{
    public static class PartyApi
    {
        private static readonly Dictionary<long, int> PartyOf = new();
        private static int _nextParty;

        // Puts the given players into one new party, taking them out of any party they were in.
        public static void FormParty(params long[] players)
        {
            int party = ++_nextParty;
            foreach (long player in players) PartyOf[player] = party;
        }

        public static void LeaveParty(long player) => PartyOf.Remove(player);

        public static bool AreInSameParty(long a, long b) =>
            PartyOf.TryGetValue(a, out int first) && PartyOf.TryGetValue(b, out int second) && first == second;
    }
}
