/*
 * Parts combined into one mesh drawn with one material, look and LOD level.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

internal sealed class Bucket
{
    public int Level;
    public Material Material;
    public int Look;
    public int Vertices;
    public readonly List<CombineInstance> Parts = new();
}
