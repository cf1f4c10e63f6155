/*
 * Checks that settled building pieces in one cell are drawn by a combined mesh while their own
 * renderers are forced off. Each test places pieces through Host and runs Settle seconds of
 * simulated time. It then reads the combined meshes near the spot, the count of forced-off pieces,
 * and each piece's PieceEntry from PieceRegistry. The tests cover grouping by cell and LOD kind,
 * reopening when a piece changes, pieces that are never or not yet combined, the vertex cap,
 * fragments, and the shutdown after an error. Pieces are removed in finally, and changed settings
 * or static flags are put back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HighSeatPlus.Example;
using HighSeatPlus.Meshes;
using UnityEngine;
using Xunit;

namespace HighSeatPlus.Tests;

// Each test builds in its own cell along z = -248, away from the other jobs' bases.
[Collection("Plugin")]
public sealed class MeshTests
{
    /// <summary>
    /// Simulated seconds given for touched pieces to settle and their group to be built.
    /// </summary>
    private const float Settle = 7f;
    /// <summary>
    /// Counts prefab names given out by Own, so each such piece gets a different prefab hash.
    /// </summary>
    private static int _prefabs;

    [Fact]
    public void SettledPiecesOfOneCellAreDrawnByOneCombinedGroupUntilTheSettingIsOff()
    {
        Vector3 at = new(-152f, 0f, -248f);
        // Two floors 2 m apart and a wall raised 0.5 m and moved 1 m along z, all in one cell.
        WearNTear[] pieces = { Host.Place(Host.Floor, at), Host.Place(Host.Floor, at + new Vector3(2f, 0f, 0f)), Host.Place(Host.Wall, at + new Vector3(0f, 0.5f, 1f)) };
        try
        {
            Host.Run(Settle);
            MeshFilter combined = Assert.Single(Host.CombinedNear(at));
            Assert.Same(Host.PieceMaterial, combined.GetComponent<MeshRenderer>().sharedMaterial);
            // Three boxes of 8 corners, moved to where the pieces stand, relative to the cell centre (-152, 8, -248).
            Assert.Equal(24, combined.sharedMesh.vertexCount);
            Assert.True(combined.sharedMesh.bounds.min == new Vector3(-1f, -8f, -1f));
            Assert.True(combined.sharedMesh.bounds.max == new Vector3(3f, -5.5f, 1.125f));
            // All three pieces have their own renderers forced off while the combined mesh draws
            // them.
            Assert.Equal(3, Host.ForcedOff(pieces));
            Settings.CombineBuildingMeshes.Value = false;
            // Turning the setting off removes the combined mesh within 0.1 s and hands every piece
            // its renderers back.
            Host.Run(0.1f);
            Assert.Empty(Host.CombinedNear(at));
            Assert.Equal(0, Host.ForcedOff(pieces));
        }
        finally
        {
            // The setting is turned back on in finally so later tests combine again.
            Settings.CombineBuildingMeshes.Value = true;
            Remove(pieces);
        }
    }

    [Fact]
    public void TouchedMembersAreShownOnTheirOwnUntilSettledAndRemovedOnesLeave()
    {
        Vector3 at = new(-136f, 0f, -248f);
        WearNTear a = Host.Place(Host.Floor, at), b = Host.Place(Host.Floor, at + new Vector3(2f, 0f, 0f));
        try
        {
            Host.Run(Settle);
            // The group and its build are kept, so the test can tell a reused build from a new
            // one.
            CellGroup group = Entry(a).Group;
            GroupBuild build = group.Build;
            // A health change within the same look changes nothing.
            b.RPC_HealthChanged(0L, 90f);
            // Both pieces stay forced off, so the group was not opened.
            Assert.Equal(2, Host.ForcedOff(new[] { a, b }));
            // A highlight opens the group; once settled the kept build is shown again without a remesh.
            a.Highlight();
            Assert.Equal(0, Host.ForcedOff(new[] { a, b }));
            Assert.Empty(Host.CombinedNear(at));
            Host.Run(Settle);
            // After settling, the same build object is shown again.
            Assert.Same(build, group.Build);
            Assert.Equal(2, Host.ForcedOff(new[] { a, b }));
            // Damage into the worn look is rebuilt with the worn model.
            b.RPC_HealthChanged(0L, 50f);
            Assert.Equal(0, Host.ForcedOff(new[] { a, b }));
            Host.Run(Settle);
            // The worn look brings a new build, and the worn model's renderer is the one forced
            // off.
            Assert.NotSame(build, group.Build);
            Assert.True(b.m_worn.GetComponentsInChildren<MeshRenderer>()[0].forceRenderingOff);
            Assert.Equal(2, Host.ForcedOff(new[] { a, b }));
            Object.Destroy(b.gameObject);
            // Destroying b removes its entry at once, and a is shown on its own until the group is
            // rebuilt.
            Assert.Equal(new[] { Entry(a) }, group.Members);
            Assert.Equal(0, Host.ForcedOff(new[] { a }));
            Host.Run(1f);
            // One floor box is left, so the rebuilt mesh has 8 vertices.
            Assert.Equal(8, Assert.Single(Host.CombinedNear(at)).sharedMesh.vertexCount);
            Object.Destroy(a.gameObject);
            // Losing the last member discards the group and its combined mesh.
            Assert.True(group.Discarded);
            Assert.Empty(Host.CombinedNear(at));
        }
        finally
        {
            Remove(a, b);
        }
    }

    [Fact]
    public void OtherCellsAndLodKindsGoToOtherGroupsWithFallingLodHeights()
    {
        Vector3 at = new(-120f, 0f, -248f);
        // The second floor is 16 m along x, which puts it in another cell. The pillar shares the
        // first floor's cell but has a different LOD kind.
        WearNTear floor = Host.Place(Host.Floor, at), far = Host.Place(Host.Floor, at + new Vector3(16f, 0f, 0f)), pillar = Host.Place(Host.Pillar, at + new Vector3(2f, 0f, 2f));
        try
        {
            Host.Run(Settle);
            Assert.Equal(3, new[] { floor, far, pillar }.Select(piece => Entry(piece).Group).Distinct().Count());
            Assert.Equal(1, Entry(pillar).Key.Lod);
            LOD[] lods = Entry(pillar).Group.Build.Root.GetComponent<LODGroup>().GetLODs();
            Assert.Equal(2, lods.Length);
            // The first LOD must switch at a larger screen height than the second.
            Assert.True(lods[0].screenRelativeTransitionHeight > lods[1].screenRelativeTransitionHeight);
            // A detail reach beyond the cull reach still gives a lower cull height.
            GroupLod.Fill(lods, 50f, 10f, 0f);
            Assert.True(lods[1].screenRelativeTransitionHeight < lods[0].screenRelativeTransitionHeight);
        }
        finally
        {
            Remove(floor, far, pillar);
        }
    }

    [Fact]
    public void PiecesThatCannotDrawTheSameAreNeverCombinedAndChangingOnesWait()
    {
        Vector3 at = new(-104f, 0f, -248f);
        List<WearNTear> never = new();
        // Each piece in never breaks one combining rule: an Animator, a mirrored scale, a
        // transparent queue, an unknown shader, a second material, or line topology.
        WearNTear odd = Own(at);
        odd.gameObject.AddComponent<Animator>();
        never.Add(odd);
        WearNTear mirrored = Host.Place(Host.Floor, at + new Vector3(2f, 0f, 0f));
        mirrored.transform.localScale = new Vector3(-1f, 1f, 1f);
        never.Add(mirrored);
        // Render queue 3000 is Unity's transparent queue.
        Material glass = new(Shader.Find("Custom/Piece")) { renderQueue = 3000 };
        foreach (Material[] materials in new[] { new[] { glass }, new[] { new Material(Shader.Find("Custom/Unknown")) }, new[] { Host.PieceMaterial, Host.PieceMaterial } })
        {
            // The z offset is 2 × never.Count − 4. With 2, 3 and 4 pieces already listed, the
            // three pieces land at z 0, 2 and 4, at x −2.
            WearNTear piece = Host.Place(Host.Floor, at + new Vector3(-2f, 0f, 2f * never.Count - 4f));
            Model(piece).sharedMaterials = materials;
            never.Add(piece);
        }
        WearNTear lines = Own(at + new Vector3(4f, 0f, 0f));
        Mesh mesh = Host.BoxMesh(Vector3.one);
        // Submesh 1 becomes a two-index line list, so one of the two materials draws lines.
        mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 1);
        Model(lines).GetComponent<MeshFilter>().sharedMesh = mesh;
        Model(lines).sharedMaterials = new[] { Host.PieceMaterial, Host.PieceMaterial };
        never.Add(lines);
        // These two can change look, through a property block or an Ashlands material value, so
        // they wait and are retried later instead of being left out.
        WearNTear blocked = Host.Place(Host.Floor, at + new Vector3(4f, 0f, 4f)), glowing = Host.Place(Host.Floor, at + new Vector3(-4f, 0f, 4f));
        MaterialPropertyBlock block = new();
        block.SetFloat(1, 1f);
        Model(blocked).SetPropertyBlock(block);
        glowing.SetAshlandsMaterialValue(1f);
        try
        {
            Host.Run(Settle);
            // LeftOut pieces are never given a group.
            foreach (WearNTear piece in never) Assert.True(Entry(piece).LeftOut && Entry(piece).Group == null);
            foreach (WearNTear piece in new[] { blocked, glowing })
                Assert.True(!Entry(piece).LeftOut && Entry(piece).Group == null && Entry(piece).RetryAt > Time.time);
            Assert.Empty(Host.CombinedNear(at));
            Assert.Equal(0, Host.ForcedOff(never.Append(blocked).Append(glowing)));
        }
        finally
        {
            // Glowing's entry in MaterialMan is keyed by the game object's instance id and is
            // removed so it does not outlive the piece.
            MaterialMan.instance.m_blocks.Remove(glowing.gameObject.GetInstanceID());
            Remove(never.Append(blocked).Append(glowing).ToArray());
        }
    }

    [Fact]
    public void AGroupOverTheVertexCapWaitsWithItsPiecesOnTheirOwn()
    {
        Vector3 at = new(-88f, 0f, -248f);
        // Adding 3,000,000 to the running vertex total makes the first new group exceed the cap.
        // Finally subtracts it again.
        PropertyInfo vertices = typeof(CellGroups).GetProperty(nameof(CellGroups.Vertices));
        vertices.SetValue(null, CellGroups.Vertices + 3_000_000);
        WearNTear floor = Host.Place(Host.Floor, at);
        try
        {
            Host.Run(Settle);
            CellGroup group = Entry(floor).Group;
            Assert.Null(group.Build);
            // A group over the cap has no build and stays quiet for more than 10 s, while its
            // piece is drawn on its own.
            Assert.True(group.QuietUntil > Time.time + 10f);
            Assert.Equal(0, Host.ForcedOff(new[] { floor }));
            Assert.Contains(PluginFixture.Lines, line => line.StartsWith("Info: Combined building meshes reached"));
        }
        finally
        {
            vertices.SetValue(null, CellGroups.Vertices - 3_000_000);
            Remove(floor);
        }
    }

    [Fact]
    public void APieceDrawnByAVisibleGroupStillBreaksIntoFragments()
    {
        Vector3 at = new(-72f, 0f, -248f);
        WearNTear floor = Host.Place(Host.Floor, at);
        try
        {
            Host.Run(Settle);
            // The piece is hidden behind a visible group, yet it still breaks into one fragment.
            Assert.Equal(1, Host.ForcedOff(new[] { floor }));
            Assert.Equal(1, Fragments(floor));
            // While the group is hidden, the piece's own (forced off) renderers decide: none.
            Entry(floor).Group.Build.SetShown(false);
            Assert.Equal(0, Fragments(floor));
        }
        finally
        {
            Remove(floor);
        }
    }

    [Fact]
    public void AnErrorHandsEveryPieceBackAndStopsTheFeatureLoggedOnce()
    {
        Vector3 at = new(-56f, 0f, -248f);
        // A self-laid floor is used, so its mesh can be swapped for a box the test controls.
        WearNTear first = Own(at), second = null;
        Mesh mesh = Host.BoxMesh(Vector3.one);
        Model(first).GetComponent<MeshFilter>().sharedMesh = mesh;
        FieldInfo failed = typeof(CombinedMeshes).GetField("_failed", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            Host.Run(Settle);
            Assert.Equal(1, Host.ForcedOff(new[] { first }));
            // The mesh can no longer be read, so the rebuild a new member brings fails.
            mesh.UploadMeshData(true);
            second = Host.Place(Host.Floor, at + new Vector3(2f, 0f, 0f));
            // Two seconds are added to Settle to give the new member's rebuild time to run and
            // fail.
            Host.Run(Settle + 2f);
            Assert.False(CombinedMeshes.Active);
            // After the error the feature is inactive, both pieces draw themselves, and the
            // warning is logged once.
            Assert.Equal(0, Host.ForcedOff(new[] { first, second }));
            Assert.Empty(Host.CombinedNear(at));
            Assert.Equal(1, PluginFixture.Warnings("Combined building meshes stopped after an error"));
        }
        finally
        {
            // The failed rebuild left its pooled buckets filled; they are emptied as a finished rebuild would.
            typeof(GroupBuilder).GetMethod("Release", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // _failed is cleared so the feature can run in later tests.
            failed.SetValue(null, false);
            Remove(first, second);
        }
    }

    // A floor laid out from itself: its ZDO names a prefab the scene does not hold.
    private static WearNTear Own(Vector3 at)
    {
        WearNTear piece = Host.Place(Host.Floor, at);
        // ++_prefabs makes each name, and so each hash, distinct between calls.
        piece.m_nview.GetZDO().m_prefab = ("mesh test " + ++_prefabs).GetStableHashCode();
        return piece;
    }

    // The renderer of the piece's shown look.
    private static MeshRenderer Model(WearNTear piece) => piece.GetComponentsInChildren<MeshRenderer>()[0];

    private static PieceEntry Entry(WearNTear piece)
    {
        // The helper fails the test if the piece was never registered.
        Assert.True(PieceRegistry.TryGet(piece, out PieceEntry entry));
        return entry;
    }

    private static int Fragments(WearNTear piece)
    {
        // Fragments are counted in a 2 m half-extent box on the effect layer. At most 8 fit the
        // buffer, and they are destroyed so the next count starts empty.
        Destructible.CreateFragments(piece.gameObject, true);
        Collider[] hits = new Collider[8];
        int count = Physics.OverlapBoxNonAlloc(piece.transform.position, Vector3.one * 2f, hits, Quaternion.identity, LayerMask.GetMask("effect"));
        for (int i = 0; i < count; i++) Object.Destroy(hits[i].gameObject);
        return count;
    }

    private static void Remove(params WearNTear[] pieces)
    {
        foreach (WearNTear piece in pieces)
            if (piece != null) Object.Destroy(piece.gameObject);
        // The null check allows for a piece that was never placed. The 0.1 s run lets the destroys
        // and their unregistering take effect.
        Host.Run(0.1f);
    }
}
