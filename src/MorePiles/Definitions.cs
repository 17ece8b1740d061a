/*
 * Lists every pile the mod can build. Each entry pairs an item prefab name with a visual style.
 * Every item is added twice, as a normal pile and as a flat-top pile, so each item has two
 * definitions that differ only in FlatTop and in the derived key and prefab name.
 */
using System.Collections.Generic;

namespace MorePiles
{
    /// <summary>
    /// Describes one pile variant. Item is the name of the source item prefab, and Style chooses
    /// the generated shape.
    /// </summary>
    internal sealed class PileDefinition(string item, PileStyle style, bool flatTop = false)
    { internal const int Capacity = 50; internal readonly string Item = item; internal readonly PileStyle Style = style; internal readonly bool FlatTop = flatTop;
      /// <summary>
      /// Only these four styles rest on a wooden tray, which adds 2 Wood to the cost.
      /// </summary>
      internal bool HasTray => Style is PileStyle.Seeds or PileStyle.Meat or PileStyle.Eggs or PileStyle.Jars;
      /// <summary>
      /// For example, "Carrot" flat gives "Carrot_Flat" and the prefab
      /// "Alnolia_MorePiles_Carrot_Flat", so the two variants never share a name.
      /// </summary>
      internal string Key => Item + (FlatTop ? "_Flat" : "");
      internal string PrefabName => "Alnolia_MorePiles_" + Key; }

    internal static class PileDefinitions
    {
        private static List<PileDefinition> Create()
        {
            List<PileDefinition> result = [];
            // The local Add function keeps the order stable: the normal variant comes first, then
            // the flat one, for each item in turn.
            void Add(PileStyle style, string[] items) { foreach (string item in items) { result.Add(new(item, style)); result.Add(new(item, style, true)); } }
            Add(PileStyle.Heap, ["Carrot", "Turnip", "Onion", "Poteitr"]);
            Add(PileStyle.Greens, ["Kale", "Fiddleheadfern", "FreshSeaweed"]);
            Add(PileStyle.Bundle, ["Barley", "Flax", "Dandelion", "Thistle"]);
            Add(PileStyle.Berries, ["Raspberry", "Blueberries", "Cloudberry", "Vineberry", "Lingonberry"]);
            Add(PileStyle.Mushrooms, ["Mushroom", "MushroomYellow", "MushroomJotunPuffs", "MushroomMagecap",
                "MushroomSmokePuff", "MushroomBzerker"]);
            Add(PileStyle.Seeds, ["CarrotSeeds", "TurnipSeeds", "OnionSeeds", "PoteitrSeeds", "KaleSeeds", "OatSeeds",
                "VineberrySeeds", "VineGreenSeeds", "BeechSeeds", "BirchSeeds", "FirCone", "PineCone", "Acorn",
                "Oat", "BarleyFlour", "OatFlour"]);
            Add(PileStyle.Eggs, ["ChickenEgg", "AsksvinEgg", "VoltureEgg"]);
            Add(PileStyle.Jars, ["Honey", "Sap"]);
            Add(PileStyle.Meat, ["RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat",
                "SerpentMeat", "FishRaw", "ChickenMeat", "HareMeat", "BugMeat", "AsksvinMeat",
                "VoltureMeat", "BoneMawSerpentMeat", "BjornMeat", "MooseMeat", "SealBlubber"]);
            return result;
        }
        /// <summary>
        /// Built once, when the class is first used, and shared as a read-only list.
        /// </summary>
        internal static readonly IReadOnlyList<PileDefinition> All = Create();
    }
}
