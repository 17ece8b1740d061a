/*
 * Tests the pile catalogue, PileBuilder and MorePilesPlugin against VanillaWorld, and also
 * ConfigLayout's section migration and its server check. Each PileTests case builds piles through
 * the Build helper and inspects the prefab tree, the merged meshes, the collider, the recipe and
 * the hover text. Some cases first damage an item prefab to force a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnolia.Mods;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using MorePiles;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in world is one per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PileTests
{
    /// <summary>
    /// Each item name once; the catalogue test expects two definitions, heap and flat, for every
    /// item.
    /// </summary>
    private static readonly IEnumerable<string> Items = PileDefinitions.All.Select(d => d.Item).Distinct();

    /// <summary>
    /// xUnit makes a new instance for every test, so every test starts from a world holding all
    /// items.
    /// </summary>
    public PileTests() => VanillaWorld.Create(Items);

    /// <summary>
    /// Single throws unless exactly one definition matches both the item and the flatness.
    /// </summary>
    private static PileEntry Build(string item, bool flat = false) =>
        new PileBuilder().Build(PileDefinitions.All.Single(d => d.Item == item && d.FlatTop == flat), PrefabManager.Instance.GetPrefab(item));

    /// <summary>
    /// Two Find steps are needed because Find looks only at direct children: first
    /// MorePiles_visual, then the child named after the material.
    /// </summary>
    private static Mesh Merged(PileEntry entry, string material) =>
        entry.Prefab.transform.Find("MorePiles_visual").Find(material).GetComponent<MeshFilter>().sharedMesh;

    [Fact]
    public void StartBuildsEveryPileAndSkipsAMissingItem()
    {
        // Sap is left out, so both its definitions fail; 118 minus 2 gives the 116 piles checked
        // below.
        VanillaWorld.Create(Items.Where(item => item != "Sap"));
        var plugin = new GameObject("BepInEx").AddComponent<MorePilesPlugin>();
        // A second Start must not build the piles again, and the counts below check that.
        VanillaWorld.Start();
        VanillaWorld.Start();
        Assert.Equal(116, plugin.Piles.Count);
        // 58 heaps, one per item other than Sap; flat piles never join the hammer table.
        Assert.Equal(58, PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Count);
        Assert.DoesNotContain(plugin.Piles, entry => entry.Definition.Item == "Sap");
        Assert.All(plugin.Piles.Where(entry => entry.Definition.FlatTop), entry => Assert.Same(entry.Prefab, PrefabManager.Instance.GetPrefab(entry.Definition.PrefabName)));
    }

    [Fact]
    public void NormalPileIsAHammerPieceOf50Items()
    {
        PileEntry entry = Build("Carrot");
        Piece piece = entry.Prefab.GetComponent<Piece>();
        Assert.Equal(50, entry.VisibleItems);
        // Eight vertices per visible carrot in the merged Carrot_mat mesh: 50 × 8 = 400.
        Assert.Equal(50 * 8, Merged(entry, "Carrot_mat").vertexCount);
        Assert.Contains(entry.Prefab, PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
        Assert.Equal(PieceManager.Instance.AddPieceCategory("More Piles"), piece.m_category);
        Assert.Equal("$item_carrot pile", piece.m_name);
        var cost = Assert.Single(piece.m_resources);
        Assert.Equal(("Carrot", 50, true), (cost.m_resItem.name, cost.m_amount, cost.m_recover));
        BoxCollider box = Assert.Single(entry.Prefab.GetComponents<BoxCollider>());
        Assert.Equal(entry.Bounds.size.y, box.size.y, 4);
        Assert.Equal(["MorePiles_visual", "Bottom", "snap", "snap", "snap", "snap", "Top"], entry.Prefab.transform.Cast<Transform>().Select(t => t.name));
        // Top sits on the collider's upper face, at the center plus half the height.
        Assert.Equal(box.center.y + box.size.y / 2, entry.Prefab.transform.Find("Top").localPosition.y, 4);
        Assert.True(entry.Prefab.GetComponent<ZNetView>().m_persistent);
    }

    [Fact]
    public void TrayAdds2WoodAndItsPlanksWithPostsOnlyUnderAFlatStack()
    {
        PileEntry heap = Build("Honey"), flat = Build("Honey", true);
        Assert.Equal(["Honey", "Wood"], heap.Prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name));
        Assert.Equal(2, heap.Prefab.GetComponent<Piece>().m_resources[1].m_amount);
        // Wood vertices come in 24-vertex parts: 9 for the heap's tray and 13 under the flat
        // stack, the 4 extra being the posts.
        Assert.Equal(9 * 24, Merged(heap, "wood").vertexCount);
        Assert.Equal(13 * 24, Merged(flat, "wood").vertexCount);
    }

    [Fact]
    public void FlatPileIsAPrefabWithAShortenedColliderUnlessOnATray()
    {
        PileEntry entry = Build("Carrot", true), tray = Build("Honey", true);
        Assert.Equal(60, entry.VisibleItems);
        Assert.Same(entry.Prefab, PrefabManager.Instance.GetPrefab("Alnolia_MorePiles_Carrot_Flat"));
        Assert.DoesNotContain(entry.Prefab, PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
        Assert.Equal(PieceManager.Instance.AddPieceCategory("More Piles"), entry.Prefab.GetComponent<Piece>().m_category);
        BoxCollider box = entry.Prefab.GetComponent<BoxCollider>();
        // The flat collider covers the lower 78% of the pile: for a pile 1 tall, size.y is 0.78
        // and its bottom stays at Bounds.min.y, so center.y is min.y + 0.39.
        Assert.Equal(entry.Bounds.size.y * .78f, box.size.y, 4);
        Assert.Equal(entry.Bounds.min.y, box.center.y - box.size.y / 2, 4);
        Assert.Equal(tray.Bounds.size.y, tray.Prefab.GetComponent<BoxCollider>().size.y, 4);
    }

    [Fact]
    public void BundleIsTiedAndItsLodListsEveryRenderer()
    {
        PileEntry heap = Build("Barley"), flat = Build("Barley", true);
        Assert.Equal(14 * 8, Merged(heap, "Barley_mat").vertexCount);
        // One rope tie of 231 vertices on the heap, and two ties on the flat bundle.
        Assert.Equal(231, Merged(heap, "rope").vertexCount);
        Assert.Equal(2 * 231, Merged(flat, "rope").vertexCount);
        Transform visual = flat.Prefab.transform.Find("MorePiles_visual");
        // A single LOD level whose renderer list holds both merged meshes, Barley_mat and rope.
        Assert.Equal(2, visual.GetComponent<LODGroup>().GetLODs().Single().renderers.Length);
    }

    [Fact]
    public void UnreadableItemMeshesBecomeChildObjects()
    {
        Mesh mesh = PrefabManager.Instance.GetPrefab("Onion").GetComponentInChildren<MeshFilter>().sharedMesh;
        mesh.UploadMeshData(true);
        PileEntry entry = Build("Onion");
        var filters = entry.Prefab.GetComponentsInChildren<MeshFilter>();
        // With the item mesh unreadable, each of the 32 visible onions becomes its own MeshFilter
        // that shares that same mesh.
        Assert.Equal(32, filters.Length);
        Assert.All(filters, filter => Assert.Same(mesh, filter.sharedMesh));
        // A squared diagonal over 0.01 means the bounds are more than 0.1 across, not a collapsed
        // point.
        Assert.True(entry.Bounds.size.sqrMagnitude > .01f);
    }

    [Fact]
    public void FailingPileThrowsAndLeavesNoClone()
    {
        // With Kale's model child removed there is no mesh to pile, and the failed build must not
        // leave a clone in the scene.
        Object.DestroyImmediate(PrefabManager.Instance.GetPrefab("Kale").transform.Find("model").gameObject);
        Assert.Contains("No usable item mesh", Assert.Throws<InvalidOperationException>(() => Build("Kale")).Message);
        Assert.False(GameObject.Find("Alnolia_MorePiles_Kale"));
        Build("Onion");
        Assert.Contains("rejected", Assert.Throws<InvalidOperationException>(() => Build("Onion")).Message);
        Object.DestroyImmediate(PrefabManager.Instance.GetPrefab("wood_stack"));
        // Once wood_stack is gone, Turnip's build fails and names the missing prefab.
        Assert.Contains("wood_stack", Assert.Throws<InvalidOperationException>(() => Build("Turnip")).Message);
    }

    [Fact]
    public void PlacedPileShowsItsItemAmountAndTray()
    {
        Hoverable honey = Object.Instantiate(Build("Honey").Prefab).GetComponent<Hoverable>();
        Hoverable carrot = Object.Instantiate(Build("Carrot", true).Prefab).GetComponent<Hoverable>();
        Assert.Equal("Honey pile", honey.GetHoverName());
        Assert.Equal("Honey pile\nStores 50 Honey\nOn a wooden tray (2 Wood)", honey.GetHoverText());
        // The flat pile shows 60 items but stores 50, and Carrot has no tray line.
        Assert.Equal("Carrot flat pile\nStores 50 Carrot", carrot.GetHoverText());
    }

    [Fact]
    public void CatalogueHasTwoVariantsOfEachItemUnderUniqueNames()
    {
        Assert.Equal(118, PileDefinitions.All.Count);
        Assert.Equal(118, PileDefinitions.All.Select(d => d.PrefabName).Distinct().Count());
        Assert.Equal(59, PileDefinitions.All.Count(d => d.FlatTop));
        // OrderBy sorts by enum value, so the expected list follows PileStyle's declaration order.
        Assert.Equal([PileStyle.Seeds, PileStyle.Eggs, PileStyle.Jars, PileStyle.Meat],
            PileDefinitions.All.Where(d => d.HasTray).Select(d => d.Style).Distinct().OrderBy(s => s));
    }
}

public class ConfigLayoutTests
{
    [Fact]
    public void MigrateMovesOrphansAndKeepsAnExistingValueOnAClash()
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, ["[Old]", "a = 1", "b = 3", "[New]", "b = 2", "[Other]", "c = 4"]);
        var config = new ConfigFile(path);
        // Old is renamed New: a moves across as New a 1, Old's b = 3 clashes with New's b = 2 and
        // is dropped, and Other is untouched.
        ConfigLayout.Migrate(config, section => section == "Old" ? "New" : section);
        // Read by reflection through AccessTools; with nothing bound, every entry read from the
        // file is held there.
        var orphaned = (Dictionary<ConfigDefinition, string>)AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config);
        Assert.Equal(["New a 1", "New b 2", "Other c 4"], orphaned.Select(e => $"{e.Key.Section} {e.Key.Key} {e.Value}").OrderBy(s => s));
        File.Delete(path);
    }

    [Fact]
    public void IsDedicatedOnlyForTheServerProcess()
    {
        // The real process name is restored in finally, so later tests see it unchanged.
        string name = Paths.ProcessName;
        try
        {
            Paths.ProcessName = "VALHEIM_SERVER";
            Assert.True(ConfigLayout.IsDedicated);
            Paths.ProcessName = "valheim";
            Assert.False(ConfigLayout.IsDedicated);
        }
        finally { Paths.ProcessName = name; }
    }
}
