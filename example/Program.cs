// The host's part, as the game and BepInEx would do it: make the vanilla content, load the plugin,
// start the game, then show what the mod added.
using System;
using System.Linq;
using Jotunn.Managers;
using MorePiles;
using UnityEngine;

VanillaWorld.Create(PileDefinitions.All.Select(d => d.Item).Distinct());
var plugin = new GameObject("BepInEx_Manager").AddComponent<MorePilesPlugin>();
VanillaWorld.Start();

var morePiles = PieceManager.Instance.AddPieceCategory("More Piles");
var hammer = PieceManager.Instance.GetPieceTable("Hammer").m_pieces;
var shown = plugin.Piles.ToDictionary(entry => entry.Definition.PrefabName, entry => entry.VisibleItems);
foreach (GameObject prefab in hammer)
{
    Piece piece = prefab.GetComponent<Piece>();
    string cost = string.Join(" + ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
    Console.WriteLine($"{prefab.name}: {Localization.instance.Localize(piece.m_name)}, {(piece.m_category == morePiles ? "More Piles" : piece.m_category.ToString())}, costs {cost}, shows {shown[prefab.name]} items");
}
Console.WriteLine($"{hammer.Count} pieces on the Hammer");
Console.WriteLine($"{PileDefinitions.All.Count(d => d.FlatTop && PrefabManager.Instance.GetPrefab(d.PrefabName))} flat prefabs registered");
GameObject placed = UnityEngine.Object.Instantiate(hammer.First(p => p.name == "Alnolia_MorePiles_Honey"));
Console.WriteLine("Hover text of a placed pile:\n" + placed.GetComponent<Hoverable>().GetHoverText());
