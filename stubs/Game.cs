// Stand-in for the game (Valheim): the components and fields that the mod sets and reads, its
// localization, and the game's start: the vanilla content that the mod clones and reads, made in
// code, then Jotunn's signal that it is there.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
    }

    public sealed class SharedData
    {
        public string m_name;
        public Sprite[] m_icons = [];
    }
}

public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }
    [System.Flags] public enum UsageTagFlags { CreativeNoCost = 1, Storage = 2, ModAny = 4 }

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount, m_amountPerLevel;
        public bool m_recover;
    }

    public string m_name, m_description;
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public GameObject m_destroyedLootPrefab;
    public Requirement[] m_resources = [];
    public bool m_enabled, m_groundPiece, m_groundOnly, m_cultivatedGroundOnly, m_notOnWood, m_notOnFloor, m_noInWater, m_waterPiece,
        m_clipGround, m_clipEverything, m_noClipping, m_canBeRemoved, m_allowedInDungeons, m_allowedInDeepSnow;
    public float m_spaceRequirement, m_returnResourceHeightOffset;
    public int m_comfort;
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = [];
}

public sealed class CraftingStation : MonoBehaviour { }

public sealed class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots = [];
    public bool m_noRoofWear, m_noSupportWear, m_supports, m_autoCreateFragments;
    public float m_health;
}

public sealed class ZNetView : MonoBehaviour { public bool m_persistent; }

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public sealed class Localization
{
    public static Localization instance { get; } = new();
    internal readonly Dictionary<string, string> Words = [];

    /// <summary>Replaces each $token it knows by its word; the others stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => Words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

/// <summary>The game's start, as far as the mod sees it.</summary>
public static class VanillaWorld
{
    /// <summary>
    /// Empties the scene and Jotunn's managers, then makes wood_stack, wood_pole with its "New"
    /// model, the rope material, Wood and an item for each name.
    /// </summary>
    public static void Create(IEnumerable<string> items)
    {
        GameObject.SceneRoots.Clear();
        PrefabManager.Cache.Objects.Clear();
        PrefabManager.Instance = new();
        PieceManager.Instance = new();
        var stack = new GameObject("wood_stack");
        stack.AddComponent<Piece>(); stack.AddComponent<WearNTear>(); stack.AddComponent<ZNetView>(); stack.AddComponent<BoxCollider>();
        Model(stack, "log", new Vector3(1, .5f, 1), "wood");
        var pole = new GameObject("wood_pole");
        Model(pole, "New", new Vector3(.2f, 2, .2f), "wood");
        PrefabManager.Cache.Objects.AddRange([stack, pole, new Material { name = "rope" }]);
        foreach (string name in items.Append("Wood")) PrefabManager.Cache.Objects.Add(Item(name));
    }

    /// <summary>Tells the mods, through Jotunn, that the vanilla prefabs are there.</summary>
    public static void Start() => PrefabManager.InvokeOnVanillaPrefabsAvailable();

    /// <summary>An item prefab: its ItemDrop, named "$item_" and the lower-case name, and a small box model.</summary>
    public static GameObject Item(string name)
    {
        var item = new GameObject(name);
        var drop = item.AddComponent<ItemDrop>();
        string token = "item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_name = "$" + token;
        drop.m_itemData.m_shared.m_icons = [new Sprite { name = name }];
        Localization.instance.Words[token] = name;
        Model(item, "model", new Vector3(.1f, .08f, .2f), name + "_mat");
        return item;
    }

    /// <summary>A child of parent with a box mesh of that size and one material.</summary>
    private static void Model(GameObject parent, string name, Vector3 size, string material)
    {
        var model = new GameObject(name);
        model.transform.SetParent(parent.transform, false);
        var mesh = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size,
            new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f))).ToArray() };
        mesh.triangles = [0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5];
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = material };
    }
}
