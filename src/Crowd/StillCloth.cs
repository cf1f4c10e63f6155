using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Crowd;

// Everything in a player that simulates cloth, found by asking the player each time, so gear
// worn since the last stop is found too.
internal static class StillCloth
{
    /// <summary>
    /// Scratch lists shared by every call, emptied after each use.
    /// </summary>
    private static readonly List<MagicaCloth2.MagicaCloth> FoundMagica = new List<MagicaCloth2.MagicaCloth>();
    private static readonly List<Cloth> FoundUnity = new List<Cloth>();

    public static void Stop(FarPlayer far)
    {
        if (far.Player == null)
        {
            return;
        }
        // Destroyed gear is dropped first, so the lists do not keep dead entries across gear
        // changes.
        Prune(far.Cloths);
        Prune(far.Shelters);
        Prune(far.UnityCloths);
        // Passing true includes cloth on inactive children as well.
        far.Player.GetComponentsInChildren(true, FoundMagica);
        for (int i = 0; i < FoundMagica.Count; i++)
        {
            StopMagica(far, FoundMagica[i]);
        }
        FoundMagica.Clear();
        far.Player.GetComponentsInChildren(true, FoundUnity);
        for (int i = 0; i < FoundUnity.Count; i++)
        {
            StopUnity(far, FoundUnity[i]);
        }
        FoundUnity.Clear();
    }

    // With its wind shelter too, which works on the cloth while it is running.
    private static void StopMagica(FarPlayer far, MagicaCloth2.MagicaCloth cloth)
    {
        // Cloth that was already off is not recorded, so Start never turns on cloth that was off.
        if (!cloth.enabled)
        {
            return;
        }
        cloth.enabled = false;
        far.Cloths.Add(cloth);
        // A shelter is recorded only when its own cloth was stopped and the shelter itself was on.
        if (cloth.TryGetComponent(out PlayerClothWindShelter shelter) && shelter.enabled)
        {
            shelter.enabled = false;
            far.Shelters.Add(shelter);
        }
    }

    // Only cloths that were running are stopped, so only those are enabled again.
    private static void StopUnity(FarPlayer far, Cloth cloth)
    {
        if (!cloth.enabled)
        {
            return;
        }
        cloth.enabled = false;
        far.UnityCloths.Add(cloth);
    }

    public static void Start(FarPlayer far)
    {
        foreach (MagicaCloth2.MagicaCloth cloth in far.Cloths)
        {
            // Components destroyed while stopped are skipped here.
            if (cloth != null)
            {
                cloth.enabled = true;
            }
        }
        foreach (PlayerClothWindShelter shelter in far.Shelters)
        {
            if (shelter != null)
            {
                shelter.enabled = true;
            }
        }
        StartUnity(far);
        // The lists are emptied so that the next Stop records only what it disables.
        far.Cloths.Clear();
        far.Shelters.Clear();
    }

    // ClearTransformMotion keeps the restart from inventing a velocity from wherever the
    // attachment moved to while it was off.
    private static void StartUnity(FarPlayer far)
    {
        foreach (Cloth cloth in far.UnityCloths)
        {
            if (cloth != null)
            {
                cloth.enabled = true;
                cloth.ClearTransformMotion();
            }
        }
        far.UnityCloths.Clear();
    }

    private static void Prune<T>(List<T> parts) where T : Object
    {
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            // Unity's equality makes destroyed objects compare equal to null.
            if (parts[i] == null)
            {
                parts.RemoveAt(i);
            }
        }
    }
}
