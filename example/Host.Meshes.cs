// The host's side of combined building meshes: the damage looks a piece carries (its model under
// "new", thinner copies under "worn" and "broken", shown by health), and what is drawn near a
// place: the shown combined groups under the plugin's container.
using System.Collections.Generic;
using HighSeatPlus.Meshes;
using UnityEngine;

namespace HighSeatPlus.Example;

public static partial class Host
{
    private static readonly string[] LookNames = { "new", "worn", "broken" };

    // The combined mesh filters of the shown groups whose cell centre is within a cell of the place.
    public static List<MeshFilter> CombinedNear(Vector3 place)
    {
        List<MeshFilter> found = new();
        Transform container = CombinedMeshes.Container;
        for (int i = 0; container != null && i < container.childCount; i++)
        {
            Transform root = container.GetChild(i);
            if (root.gameObject.activeSelf && Vector3.Distance(root.position, place) < CellGroups.CellSize)
                found.AddRange(root.GetComponentsInChildren<MeshFilter>());
        }
        return found;
    }

    // How many of the pieces' own renderers are forced off.
    public static int ForcedOff(IEnumerable<WearNTear> pieces)
    {
        int count = 0;
        foreach (WearNTear piece in pieces)
            if (piece != null)
                foreach (MeshRenderer renderer in piece.GetComponentsInChildren<MeshRenderer>(true))
                    if (renderer.forceRenderingOff) count++;
        return count;
    }

    private static void AddLooks(GameObject root, Vector3 size)
    {
        for (int i = 0; i < LookNames.Length; i++)
        {
            GameObject look = new(LookNames[i]) { layer = root.layer };
            look.transform.SetParent(root.transform, false);
            AddModel(look, "model", new Vector3(size.x * (1f - i * 0.1f), size.y, size.z));
            look.SetActive(i == 0);
        }
    }

    private static void SetLooks(WearNTear wear)
    {
        for (int i = 0; i < wear.transform.childCount; i++)
        {
            GameObject child = wear.transform.GetChild(i).gameObject;
            if (child.name == LookNames[0]) wear.m_new = child;
            else if (child.name == LookNames[1]) wear.m_worn = child;
            else if (child.name == LookNames[2]) wear.m_broken = child;
        }
    }
}
