/*
 * Hooks a BepInEx plugin into the game at load: Awake applies the gameplay patches through
 * ConfigLayout, then waits for Jotunn's vanilla prefabs. When they arrive, AddPiles turns each
 * catalogued definition and its item's prefab into a pile and keeps the successful ones in Piles.
 * It then unsubscribes, so a later raise of the event builds nothing a second time.
 */
using System;
using System.Collections.Generic;
using Alnolia.Mods;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace MorePiles
{
    [BepInPlugin(Guid, "MorePiles", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class MorePilesPlugin : BaseUnityPlugin
    {
        internal const string Guid = "Alnolia.MorePiles";
        internal readonly List<PileEntry> Piles = new();

        private void Awake()
        {
            ConfigLayout.PatchGameplay(new Harmony(Guid), typeof(MorePilesPlugin));
            PrefabManager.OnVanillaPrefabsAvailable += AddPiles;
        }

        /// <summary>Builds every pile once the game's prefabs exist; a pile that fails is logged and skipped.</summary>
        private void AddPiles()
        {
            PileBuilder builder = new();
            foreach (PileDefinition definition in PileDefinitions.All)
            {
                try { Piles.Add(builder.Build(definition, PrefabManager.Instance.GetPrefab(definition.Item))); }
                catch (Exception e) { Logger.LogError($"Skipped {definition.PrefabName}: {e.Message}"); }
            }
            Logger.LogInfo($"Added {Piles.Count} piles.");
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiles;
        }
    }
}
