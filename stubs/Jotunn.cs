// Stand-in for Jotunn, the library that the mod registers its prefabs and pieces with (Jotunn,
// Jotunn.Managers, Jotunn.Entities): the members the mod calls, keeping prefabs, pieces, piece
// tables and categories in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        public GameObject Prefab { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
    }

    public sealed class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }
        public string Category { get; set; }
        public string[] Usage { get; set; } = [];
        public CustomPiece(GameObject prefab, string pieceTable, bool fixReference) => (PiecePrefab, PieceTable) = (prefab, pieceTable);
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; } = new();
        /// <summary>Raised once the game's own prefabs can be read and cloned.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = [];

        internal static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A copy of the prefab baseName under a new name, or null when there is no such prefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (!original) return null;
            GameObject clone = Object.Instantiate(original);
            clone.name = name;
            return clone;
        }

        /// <summary>An added prefab of that name, else the game's own.</summary>
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) && prefab ? prefab : Cache.GetPrefab<GameObject>(name);

        /// <summary>Refuses a prefab whose name it already holds.</summary>
        public bool AddPrefab(CustomPrefab prefab) => prefabs.TryAdd(prefab.Prefab.name, prefab.Prefab);

        /// <summary>The game's loaded objects, found by type and name.</summary>
        public static class Cache
        {
            internal static readonly List<Object> Objects = [];
            public static T GetPrefab<T>(string name) where T : Object => Objects.OfType<T>().FirstOrDefault(o => o && o.name == name);
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; internal set; } = new();
        private readonly List<string> categories = [];
        private readonly Dictionary<string, PieceTable> tables = [];
        private readonly HashSet<string> pieces = [];

        /// <summary>The category of that name, made after the game's own when it is new.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!categories.Contains(name)) categories.Add(name);
            return (Piece.PieceCategory)(Enum.GetValues(typeof(Piece.PieceCategory)).Length + categories.IndexOf(name));
        }

        public PieceTable GetPieceTable(string name) => tables.TryGetValue(name, out PieceTable table) ? table : tables[name] = new PieceTable();

        /// <summary>Puts the piece on its table with its category; refuses a prefab name it already holds.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (!pieces.Add(piece.PiecePrefab.name)) return false;
            piece.PiecePrefab.GetComponent<Piece>().m_category = AddPieceCategory(piece.Category);
            GetPieceTable(piece.PieceTable).m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }
}
