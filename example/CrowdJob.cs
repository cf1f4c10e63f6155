// Simpler far players: the local player and fifteen others around x = 500, z = 500, three of them
// near and the rest 40 to 80 m away, the farthest in the local player's party.
using System;
using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace HighSeatPlus.Example;

public static class CrowdJob
{
    /// <summary>
    /// The others get ids 2001 to 2015, one per loop index.
    /// </summary>
    private const long FirstOther = 2001;
    /// <summary>
    /// 2015 belongs to index 14, the last and farthest player: 40 + 40 * 11 / 11 = 80 m.
    /// </summary>
    private const long PartyMember = FirstOther + 14;
    private static readonly Vector3 Center = new(500f, 0f, 500f);

    private static readonly List<Player> Others = new();

    public static void Run()
    {
        Vector3 cameraWas = Host.Camera.transform.position;
        // The camera sits 2 m up and 3 m behind the centre, among the near players, and goes back
        // to where it was at the end.
        Host.Camera.transform.position = Center + new Vector3(0f, 2f, -3f);
        Player self = Host.MakePlayer(Host.LocalPlayerId, Center, true);
        for (int i = 0; i < 15; i++)
        {
            // The first three stand at 4, 6 and 8 m. The rest spread linearly from 40 m at index 3
            // to 80 m at index 14; index 8 gives 40 + 40 * 5 / 11, about 58 m.
            float distance = i < 3 ? 4f + 2f * i : 40f + 40f * (i - 3) / 11f;
            Others.Add(Host.MakePlayer(FirstOther + i, Around(i, distance)));
        }
        Party.Api.PartyApi.FormParty(Host.LocalPlayerId, PartyMember);
        Step("arrived, 1 s", 1f);
        Step("5 s", 4f);
        // Whoever is simple after 5 s is walked to 6 m, at its own angle, to show them coming back
        // to full.
        List<Player> walked = Others.Where(Simple).ToList();
        foreach (Player player in walked) player.transform.position = Around(Others.IndexOf(player), 6f);
        Step($"simple players {string.Join(" and ", walked.Select(player => player.GetPlayerID()))} walked within 6 m, 2 s more", 2f);
        // Needs at least one simple player at this point, or First throws.
        Player far = Others.First(Simple);
        GameObject cape = Host.MakeCape();
        far.m_visEquipment.AttachItem(cape, null);
        Console.WriteLine($"crowd: a cape shown on simple player {far.GetPlayerID()}: its cloth enabled {cape.GetComponent<MagicaCloth>().enabled}, "
                          + $"its wind shelter enabled {cape.GetComponent<PlayerClothWindShelter>().enabled}");
        foreach (Player player in Others) UnityEngine.Object.Destroy(player.gameObject);
        UnityEngine.Object.Destroy(self.gameObject);
        Others.Clear();
        Party.Api.PartyApi.LeaveParty(Host.LocalPlayerId);
        Party.Api.PartyApi.LeaveParty(PartyMember);
        // Object.Destroy takes effect at the end of a frame, so frames run before the camera goes
        // back.
        Host.Run(0.3f);
        Host.Camera.transform.position = cameraWas;
    }

    private static Vector3 Around(int index, float distance)
    {
        // Steps of 2.4 rad spread the players around the circle: index 1 is at 2.4 rad, index 2 at
        // 4.8 rad.
        float angle = index * 2.4f;
        return Center + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * distance;
    }

    /// <summary>
    /// A player counts as simple when it has an animator that is turned off.
    /// </summary>
    private static bool Simple(Player player) => player.m_animator != null && !player.m_animator.enabled;

    // Runs the seconds, then prints what the others look like: simple players, stopped cloth, and
    // how often the stepped and the full animators were evaluated over the last second.
    private static void Step(string when, float seconds)
    {
        // The last second is measured on its own. With one second, Run(0) runs no wait first.
        Host.Run(seconds - 1f);
        int[] before = Others.Select(player => player.m_animator.updateCount).ToArray();
        Host.Run(1f);
        // The difference of each animator's update count over that one second.
        int[] rates = Others.Select((player, i) => player.m_animator.updateCount - before[i]).ToArray();
        List<int> stepped = Enumerable.Range(0, Others.Count).Where(i => Simple(Others[i])).ToList();
        int cloths = Others.Sum(player => player.GetComponentsInChildren<MagicaCloth>(true).Count(cloth => !cloth.enabled)
                                          + player.GetComponentsInChildren<Cloth>(true).Count(cloth => !cloth.enabled));
        int shelters = Others.Sum(player => player.GetComponentsInChildren<PlayerClothWindShelter>(true).Count(shelter => !shelter.enabled));
        Player party = Others.First(player => player.GetPlayerID() == PartyMember);
        Console.WriteLine($"crowd: after {when}: {stepped.Count} of {Others.Count} players simple{Ids(stepped, i => Others[i].GetPlayerID(), "")}, "
                          + $"{cloths} cloths and {shelters} wind shelters stopped, {stepped.Count} animators stepped"
                          + $"{Ids(stepped, i => rates[i], " updates in the last second")}, full ones {rates.Where((rate, i) => !stepped.Contains(i)).Max()} updates; "
                          + $"party member {PartyMember} at {Vector3.Distance(party.transform.position, Center):0} m "
                          + (Simple(party) ? "simple" : "in full"));
    }

    /// <summary>
    /// An empty list gives "". Ids 2004 and 2005 with no tail give " (2004, 2005)".
    /// </summary>
    private static string Ids<T>(List<int> indices, Func<int, T> value, string tail) =>
        indices.Count == 0 ? "" : " (" + string.Join(", ", indices.Select(value)) + tail + ")";
}
